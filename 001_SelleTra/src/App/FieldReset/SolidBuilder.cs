/*
 * Builds 3D infill solids for a section and adds two copies of each: one laid flat in an elevation
 * drawing and one placed at its station along a plan path. AddSolidInfill is the entry point. It
 * either hands off to AddBlockInfill, which places the stored block's entities unchanged, or gets
 * solids from LoadInfillSolids, which extrudes a profile or explodes the stored block through
 * CollectSolids. Each solid is raised by a computed rise, then cut to a window for the elevation
 * copy, or aligned to the plan tangent and trimmed by envelope solids for the plan copy. Results
 * go into the caller's entities list, with a kind string added to kinds in the same order, and the
 * caller owns everything added there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using IxteRo;
using NorvaRo;
using Development = IxteRo.Development;
using SelleTra;
using UiText;

namespace App.FieldReset
{
    internal static class SolidBuilder
    {
        /// <summary>
        /// Adds copies of the solids an entity holds, exploding block references
        /// down to their solids.
        /// </summary>
        private static void CollectSolids(Entity entity, List<Solid3d> solids, int depth)
        {
            // Any entity reached at depth 17 throws, even a solid, so block references nested too
            // deeply stop the recursion with an ArgumentException.
            if (depth > 16)
                throw new ArgumentException(StringTable.aKJ());

            if (entity is Solid3d solid)
            {
                // A clone is stored so the list owns its solids independently of the source, which
                // the callers dispose afterwards.
                solids.Add((Solid3d)solid.Clone());
                return;
            }

            BlockReference reference = entity as BlockReference;
            // Any entity that is neither a solid nor a block reference aborts the whole
            // collection, so one stray curve inside a block makes the infill fail.
            if (reference == null)
                throw new ArgumentException(StringTable.aKj());

            DBObjectCollection parts = new DBObjectCollection();
            try
            {
                // Explode fills parts with new objects that are not in the database, and nested
                // block references among them are recursed one level deeper.
                reference.Explode(parts);
                foreach (DBObject part in parts)
                {
                    Entity child = part as Entity;
                    if (child != null)
                        CollectSolids(child, solids, depth + 1);
                }
            }
            finally
            {
                // All exploded parts are disposed, solids included, because only clones were kept;
                // the finally also runs when recursion throws partway.
                foreach (DBObject part in parts)
                    part.Dispose();
            }
        }

        /// <summary>
        /// The infill's solids: its profile extruded about its mid-plane, or the
        /// solids of its stored block.
        /// </summary>
        private static List<Solid3d> LoadInfillSolids(Database database, XElement infill)
        {
            // On any failure the catch below disposes the solids already added, so the caller gets
            // either a non-empty list it owns or an exception.
            List<Solid3d> solids = new List<Solid3d>();
            try
            {
                // An attribute compared with a fixed string picks profile extrusion; a missing
                // attribute casts to null and takes the stored-block branch.
                if ((string)infill.Attribute(StringTable.YE()) == StringTable.GetCachedString700())
                {
                    using (Curve profile = RailProfiles.Curve(infill.Element(StringTable.aKG())))
                    using (Region region = SectionInfills.RegionOf(profile))
                    {
                        Solid3d solid = new Solid3d();
                        try
                        {
                            // Thickness defaults to 12 when the attribute is absent.
                            double thickness = Workflow.ReadDouble(infill, StringTable.GetString927(), 12);
                            solid.CreateExtrudedSolid(region, Vector3d.ZAxis * thickness, new SweepOptions());
                            // Shifting by half the thickness centres the solid on z = 0; with
                            // thickness 12 it spans z -6 to 6.
                            solid.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, -thickness / 2)));
                            solids.Add(solid);
                        }
                        catch
                        {
                            // The solid is not yet in the list, so it is disposed here; the outer
                            // catch only covers solids already added.
                            solid.Dispose();
                            throw;
                        }
                    }
                }
                else
                {
                    // The lookup key comes from three attributes, and any missing one is null.
                    IxteRo.Infill key = new IxteRo.Infill
                    {
                        Name = (string)infill.Attribute(StringTable.GetCachedString533()),
                        Block = (string)infill.Attribute(StringTable.GetString1027()),
                        File = (string)infill.Attribute(StringTable.GetCachedString663())
                    };

                    List<Entity> entities;
                    try
                    {
                        entities = Store.Entities(database, key);
                    }
                    catch
                    {
                        // The reload fallback is used only when a file path is given and exists;
                        // otherwise the original lookup failure becomes an ArgumentException.
                        if (string.IsNullOrEmpty(key.File) || !File.Exists(key.File))
                            throw new ArgumentException(StringTable.aKK());

                        // Reloading yields a new key, and its block name is written back into the
                        // infill XML, so later lookups through the same element use it.
                        key = Store.LoadInfill(database, key.File);
                        infill.SetAttributeValue(StringTable.GetString1027(), key.Block);
                        entities = Store.Entities(database, key);
                    }

                    try
                    {
                        // Each stored entity is reduced to solid clones, starting at depth 0.
                        foreach (Entity entity in entities)
                            CollectSolids(entity, solids, 0);
                    }
                    finally
                    {
                        // The entities from Store are disposed whether or not collection succeeds,
                        // since only clones stay in solids.
                        foreach (Entity entity in entities)
                            entity.Dispose();
                    }
                }

                // An empty result is an error, which guarantees AddSolidInfill can take Min and
                // Max over the list without an empty sequence.
                if (solids.Count == 0)
                    throw new ArgumentException(StringTable.aKk());

                return solids;
            }
            catch
            {
                foreach (Solid3d solid in solids)
                    solid.Dispose();

                throw;
            }
        }

        /// <summary>
        /// Places the infill's stored block as it is: once flat in the elevation and
        /// once at its station along the plan.
        /// </summary>
        private static void AddBlockInfill(Database database, Model model, XElement section,
            XElement infill, IxteRo.Placement placement, SectionInfills.InfillBoundary top,
            List<Entity> entities, List<string> kinds)
        {
            // Same key and reload-on-failure as LoadInfillSolids, but the stored entities are
            // placed as they are, without being reduced to solids.
            IxteRo.Infill key = new IxteRo.Infill
            {
                Name = (string)infill.Attribute(StringTable.GetCachedString533()),
                Block = (string)infill.Attribute(StringTable.GetString1027()),
                File = (string)infill.Attribute(StringTable.GetCachedString663())
            };

            List<Entity> blocks;
            try
            {
                blocks = Store.Entities(database, key);
            }
            catch
            {
                key = Store.LoadInfill(database, key.File);
                infill.SetAttributeValue(StringTable.GetString1027(), key.Block);
                blocks = Store.Entities(database, key);
            }

            try
            {
                double station = placement.Station;
                double rise;
                // Rise is the vertical shift. By default it is the pitch curve's Y at the station
                // minus the section's vertical offset. When the flag is set it is the top boundary
                // at (horizontal offset + station) minus that offset, e.g. offset 100 and station
                // 40 read top.At(140).
                using (Development pitch = Workflow.Pitch(model, section, false))
                {
                    if (!Workflow.ReadBool(infill, StringTable.ajX(), false))
                        rise = pitch.At(station).Y - Workflow.ReadDouble(section, StringTable.GetString66(), 0);
                    else
                        rise = top.At(Workflow.ReadDouble(section, StringTable.GetString65(), 0) + station)
                            - Workflow.ReadDouble(section, StringTable.GetString66(), 0);
                }

                // The tangent is flattened to XY and normalised so the placement stays level on
                // sloped plan paths.
                Point3d origin = model.Plan.At(station);
                Vector3d tangent = model.Plan.Tangent(station);
                tangent = new Vector3d(tangent.X, tangent.Y, 0).GetNormal();
                // The origin is pushed sideways by a distance from a child element of the section.
                // For tangent (1,0,0), tangent × Z is (0,-1,0), and Clockwise negates it.
                origin += tangent.CrossProduct(Vector3d.ZAxis) * (model.Clockwise ? -1 : 1)
                    * Workflow.ReadDouble(section.Element(StringTable.GetString878()), StringTable.GetString876(), 0);

                foreach (Entity block in blocks)
                {
                    // The elevation copy moves within the XY plane: X by horizontal offset plus
                    // station, Y by vertical offset plus rise.
                    Entity elevation = (Entity)block.Clone();
                    elevation.TransformBy(Matrix3d.Displacement(new Vector3d(
                        Workflow.ReadDouble(section, StringTable.GetString65(), 0) + station,
                        Workflow.ReadDouble(section, StringTable.GetString66(), 0) + rise, 0)));
                    entities.Add(elevation);
                    kinds.Add(StringTable.SW());

                    Entity placed = (Entity)block.Clone();
                    // AlignCoordinateSystem maps the block's X to the plan tangent, its Y to world
                    // up and its Z to tangent × Z. Its base is raised to BaseZ + rise plus an
                    // extra infill offset.
                    placed.TransformBy(Matrix3d.AlignCoordinateSystem(
                        Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                        new Point3d(origin.X, origin.Y,
                            model.BaseZ + rise + Workflow.ReadDouble(infill, StringTable.ajY(), 0)),
                        tangent, Vector3d.ZAxis, tangent.CrossProduct(Vector3d.ZAxis)));
                    entities.Add(placed);
                    kinds.Add(StringTable.Sw());
                }
            }
            finally
            {
                // Only clones were added to entities, so the looked-up originals are disposed even
                // if placement throws.
                foreach (Entity block in blocks)
                    block.Dispose();
            }
        }

        /// <summary>
        /// Places the infill's solids at their station: a flat copy cut to the
        /// window for the elevation, and a copy along the plan trimmed between the
        /// top and bottom boundaries, step by step where the balustrade asks for it.
        /// </summary>
        internal static void AddSolidInfill(Database database, Model model, XElement section,
            XElement balustrade, XElement infill, IxteRo.Placement placement,
            SectionInfills.InfillBoundary top, SectionInfills.InfillBoundary bottom, Region window,
            List<Entity> entities, List<string> kinds)
        {
            // When this flag is set, the stored block is placed as is, skipping the window cut and
            // envelope trimming below.
            if (Workflow.ReadBool(infill, StringTable.ajx(), false))
            {
                AddBlockInfill(database, model, section, infill, placement, top, entities, kinds);
                return;
            }

            List<Solid3d> solids = LoadInfillSolids(database, infill);
            try
            {
                // The extents span all solids together, so every solid gets the same shift and
                // they keep their relative positions.
                double minY = solids.Min(s => s.GeometricExtents.MinPoint.Y);
                double maxY = solids.Max(s => s.GeometricExtents.MaxPoint.Y);
                double minZ = solids.Min(s => s.GeometricExtents.MinPoint.Z);
                double maxZ = solids.Max(s => s.GeometricExtents.MaxPoint.Z);
                double station = placement.Station;
                double along = Workflow.ReadDouble(section, StringTable.GetString65(), 0) + station;
                double offset = Workflow.ReadDouble(section, StringTable.GetString66(), 0);
                double topGap = Workflow.ReadDouble(balustrade, StringTable.aat(), 0);
                double bottomGap = Workflow.ReadDouble(balustrade, StringTable.aau(), 0);
                // Levels are relative to the section's vertical offset and pulled inward by the
                // gaps, e.g. top.At(along) 1100, offset 100 and top gap 20 give topLevel 980.
                double bottomLevel = bottom.At(along) - offset + bottomGap;
                double topLevel = top.At(along) - offset - topGap;
                // The flag hangs the solids from the top level, otherwise they stand on the bottom
                // level; maxY 900 with topLevel 980 gives rise 80.
                double rise = Workflow.ReadBool(infill, StringTable.ajX(), false)
                    ? topLevel - maxY
                    : bottomLevel - minY;
                // The 0.1 floor keeps the cutter and envelope depths positive for flat solids.
                double thickness = Math.Max(0.1, maxZ - minZ);
                double width = placement.Width;

                Point3d origin = model.Plan.At(station);
                Vector3d tangent = model.Plan.Tangent(station);
                tangent = new Vector3d(tangent.X, tangent.Y, 0).GetNormal();
                Vector3d normal = tangent.CrossProduct(Vector3d.ZAxis) * (model.Clockwise ? -1 : 1);
                origin += normal * Workflow.ReadDouble(section.Element(StringTable.GetString878()), StringTable.GetString876(), 0);

                foreach (Solid3d solid in solids)
                {
                    // The elevation copy, cut to the window.
                    using (Solid3d elevation = (Solid3d)solid.Clone())
                    using (Solid3d opening = new Solid3d())
                    {
                        // The copy's Z is centred on 0 so the window cutter built next encloses it
                        // symmetrically.
                        elevation.TransformBy(Matrix3d.Displacement(new Vector3d(along, offset + rise, -(minZ + maxZ) / 2)));

                        using (Region outline = (Region)window.Clone())
                        {
                            // The window is moved to z = -thickness - 20 and extruded thickness *
                            // 2 + 40, spanning ±(thickness + 20) around the centred solid
                            // (±thickness / 2).
                            outline.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, -thickness - 20)));
                            opening.CreateExtrudedSolid(outline, Vector3d.ZAxis * (thickness * 2 + 40), new SweepOptions());
                        }

                        elevation.BooleanOperation(BooleanOperationType.BoolIntersect, opening);
                        // A copy with volume at or under 0.001 lay outside the window and is
                        // dropped; the using disposes the cut copy, so a clone is added instead.
                        if (elevation.MassProperties.Volume > 0.001)
                        {
                            entities.Add((Entity)elevation.Clone());
                            kinds.Add(StringTable.SW());
                        }
                    }

                    // The copy placed along the plan.
                    Solid3d placed = (Solid3d)solid.Clone();
                    try
                    {
                        // Centring Z first makes the thickness straddle the plan line once Z is
                        // mapped onto tangent × Z.
                        placed.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, -(minZ + maxZ) / 2)));
                        placed.TransformBy(Matrix3d.AlignCoordinateSystem(
                            Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                            new Point3d(origin.X, origin.Y, model.BaseZ + rise),
                            tangent, Vector3d.ZAxis, tangent.CrossProduct(Vector3d.ZAxis)));

                        // A balustrade value equal to 1 selects trimming step by step; any other
                        // value uses one envelope.
                        if (Workflow.ReadDouble(balustrade, StringTable.GetString1007(), 0) == 1)
                        {
                            Solid3d merged = null;
                            try
                            {
                                // Start is the running distance where the current step begins.
                                double start = 0;
                                foreach (Step step in model.Steps)
                                {
                                    // The range station ± (width/2 + thickness + 5) is clipped to
                                    // each step. Station 500, width 200 and thickness 10 give 385
                                    // to 615, so a 0–450 step yields 385–450 and a 450–900 step
                                    // yields 450–615.
                                    double from = Math.Max(start, station - width / 2 - thickness - 5);
                                    double to = Math.Min(start + step.Length, station + width / 2 + thickness + 5);
                                    start += step.Length;

                                    // Steps that miss the range give to - from of zero or less and
                                    // are skipped.
                                    if (to - from < 0.001)
                                        continue;

                                    // Each envelope covers only this step's span and gets the
                                    // step's height above BaseZ.
                                    using (Solid3d envelope = SectionInfills.BuildInfillSolid(model, section, top, bottom,
                                        thickness + 40, topGap, bottomGap, from, to, step.Z - model.BaseZ))
                                    {
                                        Solid3d piece = (Solid3d)placed.Clone();
                                        try
                                        {
                                            piece.BooleanOperation(BooleanOperationType.BoolIntersect, envelope);
                                            if (piece.MassProperties.Volume > 0.001)
                                            {
                                                // The first non-empty piece becomes merged and piece
                                                // is nulled so the finally below does not dispose
                                                // it; later pieces are united into it and then
                                                // disposed.
                                                if (merged == null)
                                                {
                                                    merged = piece;
                                                    piece = null;
                                                }
                                                else
                                                {
                                                    merged.BooleanOperation(BooleanOperationType.BoolUnite, piece);
                                                }
                                            }
                                        }
                                        finally
                                        {
                                            if (piece != null)
                                                piece.Dispose();
                                        }
                                    }
                                }

                                // If no step overlapped the infill, the stepped trim fails with an
                                // ArgumentException.
                                if (merged == null)
                                    throw new ArgumentException(StringTable.aKL());

                                // Merged replaces placed and is nulled so the outer finally does
                                // not dispose the result.
                                placed.Dispose();
                                placed = merged;
                                merged = null;
                            }
                            finally
                            {
                                if (merged != null)
                                    merged.Dispose();
                            }
                        }
                        else
                        {
                            // One envelope covers the whole range, with null in place of a step
                            // height.
                            using (Solid3d envelope = SectionInfills.BuildInfillSolid(model, section, top, bottom,
                                thickness + 40, topGap, bottomGap,
                                station - width / 2 - thickness - 5, station + width / 2 + thickness + 5, null))
                            {
                                placed.BooleanOperation(BooleanOperationType.BoolIntersect, envelope);
                            }
                        }

                        // A trimmed solid with no real volume is not added and is disposed by the
                        // finally below.
                        if (placed.MassProperties.Volume > 0.001)
                        {
                            // RebuildSection receives the plan origin at BaseZ; after it runs the
                            // solid goes to entities, and nulling placed hands ownership to the
                            // caller.
                            Licensing.StairBuilder2.RebuildSection(placed, new Point3d(origin.X, origin.Y, model.BaseZ),
                                tangent, infill, width, thickness);
                            entities.Add(placed);
                            kinds.Add(StringTable.Sw());
                            placed = null;
                        }
                    }
                    finally
                    {
                        if (placed != null)
                            placed.Dispose();
                    }
                }
            }
            finally
            {
                // The loaded solids served only as templates for clones and are disposed even when
                // placement throws.
                foreach (Solid3d solid in solids)
                    solid.Dispose();
            }
        }
    }
}
