/*
 * Turns a stair's XML settings and its model into AutoCAD entities for up to three rail sides,
 * each entity paired by index with a layer name in the caller's lists. BuildRail first clears old
 * review entries, then for each enabled side draws the level rail, gets rail paths and cuts them
 * at corner and extra stations into RailPiece objects. Each piece carries a Make delegate that
 * samples cross sections. In a second pass every piece gets caps at its corners from GetCornerCap,
 * is swept and sliced into a solid, has profiles subtracted, and adds outlines and a label.
 * Failures become CornerReview entries, and a simpler fallback is then tried.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using NorvaRo;
using SelleTra;
using Licensing;
using Stairs;
using UiText;

namespace App.FieldReset
{
    /// <summary>
    /// Every method that emits geometry goes through AddEntity, so the entities and layers lists
    /// stay the same length and matched by index.
    /// </summary>
    internal static class RailBuilder
    {
        /// <summary>
        /// Centre of the axis-aligned bounds. For example, min (0,0,0) and max (10,4,2) give
        /// (5,2,1). Curves take their bounds from SplineConverter.GetBounds and other entities use
        /// GeometricExtents.
        /// </summary>
        private static Point3d GetCenter(Entity entity)
        {
            Extents3d extents = entity is Curve curve ? SplineConverter.GetBounds(curve) : entity.GeometricExtents;
            return extents.MinPoint + (extents.MaxPoint - extents.MinPoint) / 2.0;
        }

        /// <summary>
        /// Takes the normal of the section's plane and flips it to agree with the given travel
        /// direction. For example, normal (0,0,1) with direction (0,0,-3) has a dot product of -1
        /// and returns (0,0,-1). Start and End of a piece therefore both point forward along the
        /// rail.
        /// </summary>
        private static Vector3d GetSectionNormal(Entity entity, Vector3d direction)
        {
            using (Plane plane = entity.GetPlane())
            {
                Vector3d normal = plane.Normal.GetNormal();
                return normal.DotProduct(direction) < 0.0 ? -normal : normal;
            }
        }

        /// <summary>
        /// The rollback in BuildRail removes the same index from both lists, so the two lists must
        /// only ever be extended together here.
        /// </summary>
        private static void AddEntity(
            List<Entity> entities,
            List<string> layers,
            Entity entity,
            string layer)
        {
            entities.Add(entity);
            layers.Add(layer);
        }

        /// <summary>
        /// Writes the message against each corner that bounds the piece. A piece with no corner
        /// gets an entry at a made-up StationPoint halfway along it, so the message is still
        /// recorded. For example, stations 200 to 800 give station 500, with a key built from the
        /// start station.
        /// </summary>
        private static void ReportPieceFault(XElement stair, RailPiece piece, string message)
        {
            if (piece.Before != null)
            {
                CornerReview.AddComponentEntry(
                    stair, piece.Before,
                    piece.Key, message, false);
            }
            if (piece.After != null)
            {
                CornerReview.AddComponentEntry(
                    stair, piece.After,
                    piece.Key, message, false);
            }
            if (piece.Before == null && piece.After == null)
            {
                CornerReview.AddComponentEntry(
                    stair,
                    new StationPoint
                    {
                        Station = (piece.StartStation + piece.EndStation) / 2,
                        Key = StringTable.xE() + piece.StartStation.ToString(StringTable.GetCachedString707(), CultureInfo.InvariantCulture)
                    },
                    piece.Key + StringTable.xe(),
                    message,
                    false);
            }
        }

        /// <summary>
        /// Entities that are already disposed are skipped, so a list that was partly cleaned up can
        /// be passed again.
        /// </summary>
        private static void DisposeAll(IEnumerable<Entity> entities)
        {
            foreach (Entity entity in entities)
                if (!entity.IsDisposed)
                    entity.Dispose();
        }

        /// <summary>
        /// With only set to null, every side is built, all review entries are cleared and corner
        /// annotations are added. Otherwise only that key is built, only its entries are cleared,
        /// and no annotations are drawn.
        /// </summary>
        internal static void BuildRail(Database database, SelleTra.Model model, XElement stair, List<Entity> entities, List<string> layers, string only)
        {
            XElement settings = stair.Element(StringTable.GetString878());
            XElement matchingSet = CornerReview.FindMatchingSet(database, stair);
            // Whether CornerReview found a matching set is stored on the settings element as a
            // boolean attribute.
            settings.SetAttributeValue(StringTable.xF(), matchingSet != null);
            XElement cornerRecord = CornerReview.PickCornerRecord(database, stair);
            // The stored value is the larger of two readings from the corner record, each
            // defaulting to 40; for example 35 and 55 store 55. GetCornerCap later reads this
            // attribute back as its clearance, again with default 40.
            if (cornerRecord != null)
                settings.SetAttributeValue(StringTable.OQ(),
                    Math.Max(Workflow.ReadDouble(cornerRecord, StringTable.GetCachedString534(), 40), Workflow.ReadDouble(cornerRecord, StringTable.GetString927(), 40)));

            // Only corners that are not rounded are kept. They split the rail into pieces, decide
            // piece and corner letters, and receive review entries.
            List<StationPoint> corners = CornerReview.FindRoundedCorners(model).Where(point => !point.Rounded).ToList();
            if (only == null)
                CornerReview.RemoveComponentEntries(stair, null);
            else
                CornerReview.RemoveComponentEntries(stair, only);
            // These two calls run before levelStair is cloned below, so anything they write into
            // stair is carried into the copy.
            FlightCombiner.ApplyRailParts(database, stair, corners);

            RadiusLimiter.ApplyRadiusFailures(model, stair);

            // XElement's copy constructor makes a deep copy. The three attributes below change
            // only the copy used for level and side drawing; the piece loop still reads the
            // untouched settings.
            XElement levelStair = new XElement(stair);
            XElement levelSettings = levelStair.Element(StringTable.GetString878());
            levelSettings.SetAttributeValue(StringTable.xf(), true);
            levelSettings.SetAttributeValue(StringTable.GetString945(), false);
            levelSettings.SetAttributeValue(StringTable.NT(), false);
            // Clamped to 2..20 with default 4, and the cast truncates. For example, 30 gives 20, 1
            // gives 2 and 7.9 gives 7.
            model.SectionsPerTread = Math.Max(2, Math.Min(20, (int)Workflow.ReadDouble(settings, StringTable.xG(), 4)));

            // Keys are handled in this order. A key's index in this array also sets the horizontal
            // offset of its piece labels.
            string[] keys = { StringTable.GetString896(), StringTable.GetString1056(), StringTable.GetString1057() };

            for (int index = 0; index < keys.Length; index++)
            {
                string key = keys[index];
                if (only != null && only != key)
                    continue;

                // Picks which enabled flag to read for each key; the first key uses its own string
                // as the flag name. A missing flag counts as enabled.
                string enabledName = key == StringTable.GetString1056()
                    ? StringTable.GetString879()
                    : key == StringTable.GetString1057()
                        ? StringTable.GetString881()
                        : StringTable.GetString896();
                if (!Workflow.ReadBool(settings, enabledName, true))
                    continue;

                // First stage: side pieces when the side is active, otherwise the level rail. On
                // failure the error goes to every corner, or to the plan midpoint when there are
                // none. The rail is then redrawn from a stripped copy. A failure of that retry is
                // only reported, and the loop still goes on to the path stage.
                try
                {
                    if (RailBuilder2.IsSideActive(settings, key))
                        RailBuilder2.DrawRailPieces(database, model, levelStair, key, entities, layers);
                    else
                        EmitLevelRail(database, model, levelStair, entities, layers, key);
                }
                catch (Exception ex)
                {
                    foreach (StationPoint corner in corners)
                        CornerReview.AddComponentEntry(stair, corner, key, StringTable.xg() + ex.Message, false);
                    if (corners.Count == 0)
                        CornerReview.AddComponentEntry(stair,
                            new StationPoint
                            {
                                Station = model.Plan.Length / 2, Key = StringTable.xH()
                            },
                            key + StringTable.xe(), StringTable.xg() + ex.Message, false);
                    // The retry copy is taken from levelStair, so it keeps the level overrides and
                    // loses only what StripDecorations resets.
                    XElement fallbackStair = new XElement(levelStair);
                    StripDecorations(fallbackStair);
                    try { EmitLevelRail(database, model, fallbackStair, entities, layers, key); }
                    catch (Exception fallbackEx)
                    {
                        foreach (StationPoint corner in corners)
                            CornerReview.AddComponentEntry(stair, corner, key,
                                StringTable.xh() + fallbackEx.Message, false);
                    }
                }

                // An active side takes its paths from RailBuilder2. The first key takes them from
                // HandrailDesign when Needs holds. Anything else gets one path over the whole plan
                // length, built from RailPieceCommands.Centre.
                List<HandrailDesign.Path> paths;
                try
                {
                    paths = RailBuilder2.IsSideActive(settings, key)
                        ? RailBuilder2.BuildHandrailPaths(model, stair, key)
                        : key == StringTable.GetString896() && HandrailDesign.Needs(stair)
                            ? HandrailDesign.Paths(model, stair)
                            : new List<HandrailDesign.Path>
                            {
                                new HandrailDesign.Path
                                {
                                    Start = 0,
                                    End = model.Plan.Length,
                                    Vertices = RailPieceCommands.Centre(database, model, stair, key)
                                }
                            };
                }
                catch (Exception ex)
                {
                    foreach (StationPoint corner in corners)
                        CornerReview.AddComponentEntry(stair, corner, key, StringTable.xI() + ex.Message, false);
                    if (corners.Count == 0)
                        CornerReview.AddComponentEntry(stair,
                            new StationPoint
                            {
                                Station = model.Plan.Length / 2, Key = StringTable.xH()
                            },
                            key + StringTable.xe(), StringTable.xI() + ex.Message, false);
                    // This retry copies the original stair, not levelStair. If the retry also
                    // throws, continue skips every remaining step for this key, including pieces
                    // and labels.
                    XElement fallbackStair = new XElement(stair);
                    StripDecorations(fallbackStair);
                    try
                    {
                        paths = key == StringTable.GetString896()
                            ? HandrailDesign.Paths(model, fallbackStair)
                            : new List<HandrailDesign.Path>
                            {
                                new HandrailDesign.Path
                                {
                                    Start = 0,
                                    End = model.Plan.Length,
                                    Vertices = RailPieceCommands.Centre(database, model, fallbackStair, key)
                                }
                            };
                    }
                    catch { continue; }
                }

                // Holds only the pieces whose sections were built. The finally below disposes
                // their sections whatever happens afterwards.
                List<RailPiece> pieces = new List<RailPiece>();
                try
                {
                    foreach (HandrailDesign.Path path in paths)
                    {
                        // Stations are compared with vertex X values, so the path's X extent is
                        // the station range it covers.
                        double low = path.Vertices.Min(vertex => vertex.Point.X);
                        double high = path.Vertices.Max(vertex => vertex.Point.X);
                        // Split points are the corner stations plus the extra stations
                        // RailPieceCommands gives for this key.
                        IEnumerable<double> stations = corners.Select(point => point.Station)
                            .Concat(RailPieceCommands.Stations(stair, key));
                        // The third key builds only over the ranges from RailSplits.SolidRanges;
                        // the other keys use one range covering the whole path.
                        List<double[]> ranges = key == StringTable.GetString1057()
                            ? RailSplits.SolidRanges(database, model, stair)
                            : new List<double[]> { new[] { low, high } };
                        // Each range is first clipped to the path's extent. For example, low 0,
                        // high 3000 and range [500, 4000] give [500, 3000] before it is split at
                        // the stations.
                        foreach (double[] range in ranges)
                            foreach (double[] span in
                                     PolylineMath.SplitSegments(Math.Max(low, range[0]), Math.Min(high, range[1]),
                                         stations))
                            {
                                // Spans shorter than 0.001 are dropped, so a station that falls on
                                // a range end does not make an empty piece.
                                if (span[1] - span[0] < 0.001) continue;
                                // A corner is attached to a piece end when its station is within
                                // 0.001 of that end; when several match, the first one in the list
                                // wins.
                                RailPiece piece = new RailPiece
                                {
                                    Key = key, StartStation = span[0], EndStation = span[1],
                                    Before = corners.FirstOrDefault(point => Math.Abs(point.Station - span[0]) < 0.001),
                                    After = corners.FirstOrDefault(point => Math.Abs(point.Station - span[1]) < 0.001)
                                };

                                try
                                {
                                    piece.Vertices = TrimVertices(path.Vertices, piece.StartStation, piece.EndStation);
                                    // For each corner that bounds the piece, every pair of
                                    // consecutive path vertices sharing the corner's X, a vertical
                                    // step at that station, adds a review entry for the corner.
                                    foreach (StationPoint corner in new[] { piece.Before, piece.After }.Where(point => point != null))
                                        for (int vertexIndex = 1; vertexIndex < path.Vertices.Count; vertexIndex++)
                                            if (Math.Abs(path.Vertices[vertexIndex].Point.X - path.Vertices[vertexIndex - 1].Point.X) < 0.001 &&
                                                Math.Abs(path.Vertices[vertexIndex].Point.X - corner.Station) < 0.001)
                                                CornerReview.AddComponentEntry(
                                                    stair, corner, key, StringTable.xi(), false);

                                    // Works on a copy, so setting the attribute here does not
                                    // change the settings that later steps read.
                                    XElement sectionSettings = new XElement(settings);
                                    sectionSettings.SetAttributeValue(StringTable.xf(), true);
                                    // && binds tighter than ||, so this is (first key and
                                    // HandrailDesign.Needs) or an active side.
                                    if (key == StringTable.GetString896() && HandrailDesign.Needs(stair) ||
                                        RailBuilder2.IsSideActive(settings, key))
                                    {
                                        // Handrail samples are computed once for the piece's
                                        // sub-path. The closure captures them, so every later Make
                                        // call with another profile or offset reuses them.
                                        HandrailDesign.Path sub = new HandrailDesign.Path
                                        {
                                            Start = piece.StartStation, End = piece.EndStation,
                                            Vertices = piece.Vertices
                                        };
                                        List<HandrailDesign.HandrailSample> samples = HandrailDesign.SampleHandrail(
                                            model, sectionSettings, sub, new double[0]);
                                        // Make takes a profile element, an offset, a width, a
                                        // height and a flag, and returns new section entities that
                                        // the caller must dispose. For the third key, one
                                        // attribute is raised by another on a copy of the profile
                                        // before building.
                                        piece.Make = (profile, offset, width, height, flag) =>
                                        {
                                            XElement copy = new XElement(profile);
                                            if (key == StringTable.GetString1057())
                                                copy.SetAttributeValue(StringTable.GetString876(),
                                                    Workflow.ReadDouble(copy, StringTable.GetString876(), 0) + Workflow.ReadDouble(copy, StringTable.yd(), 0));
                                            return HandrailDesign.BuildProfileEntities(model, copy, sub, samples, offset, width, height, flag, key);
                                        };
                                    }
                                    else
                                        piece.Make = (profile, offset, width, height, flag) =>
                                        {
                                            XElement copy = new XElement(profile);
                                            copy.SetAttributeValue(StringTable.xf(), true);
                                            return RailOutput.BuildRail(model, copy, piece.Vertices,
                                                key, offset, width, height, flag, piece.StartStation, piece.EndStation);
                                        };

                                    // At least two sections are needed because the end directions
                                    // come from the first two and the last two section centres.
                                    piece.Sections = piece.Make(sectionSettings, 0, 0, 0, false);
                                    if (piece.Sections.Count < 2)
                                        throw new ArgumentException(StringTable.xJ());
                                    // First and Last are the end section centres. Start and End
                                    // are the end section normals, flipped to point along the
                                    // rail.
                                    piece.First = GetCenter(piece.Sections.First());
                                    piece.Last = GetCenter(piece.Sections.Last());

                                    piece.Start = GetSectionNormal(piece.Sections.First(), GetCenter(piece.Sections[1]) - piece.First);
                                    piece.End = GetSectionNormal(piece.Sections.Last(),
                                        piece.Last - GetCenter(piece.Sections[piece.Sections.Count - 2]));

                                    pieces.Add(piece);
                                }
                                catch (Exception ex)
                                {
                                    // A failed piece is left out of pieces, so neighbouring pieces
                                    // later find no partner at that corner and fall back to an
                                    // open cap.
                                    if (piece.Sections != null) DisposeAll(piece.Sections);
                                    ReportPieceFault(stair, piece, ex.Message);
                                }
                            }
                    }

                    // This runs as a second pass because GetCornerCap needs both pieces that meet
                    // at a corner, so every piece has to exist first.
                    foreach (RailPiece piece in pieces)
                    {
                        // Marks where this piece's entities begin, so a failure can remove exactly
                        // what this piece added.
                        int firstEntity = entities.Count;
                        CapPlane before = GetCornerCap(model, stair, settings, corners, pieces, piece, true);
                        CapPlane after = GetCornerCap(model, stair, settings, corners, pieces, piece, false);

                        // Thickness is the larger of the profile depth and a per-key reading,
                        // which defaults to 50.
                        double thick = Math.Max(RailProfiles.Depth(settings, key),
                            Workflow.ReadDouble(settings, key == StringTable.GetString896()
                                ? StringTable.GetCachedString534()
                                : key == StringTable.GetString1056()
                                    ? StringTable.xK()
                                    : StringTable.xj(), 50));
                        // A piece between two corners that is shorter than thick plus the gap gets
                        // both corners flagged and open caps at min(length/3, thick) instead of
                        // joints. For example, length 40 and thick 50 put each cap 13.33 in from
                        // its end.
                        if (piece.Before != null && piece.After != null &&
                            piece.EndStation - piece.StartStation < thick + Workflow.ReadDouble(settings, StringTable.xk(), 0))
                        {
                            CornerReview.AddComponentEntry(stair, piece.Before, key, StringTable.xL(), false);
                            CornerReview.AddComponentEntry(stair, piece.After, key,
                                StringTable.xL(), false);
                            before = OpenCap(piece, true, Math.Min((piece.EndStation - piece.StartStation) / 3, thick));
                            after = OpenCap(piece, false, Math.Min((piece.EndStation - piece.StartStation) / 3, thick));
                        }

                        try
                        {
                            if (Workflow.ReadBool(settings, StringTable.GetString945(), true))
                                AddEntity(entities, layers, BuildPieceSolid(piece, settings, key, before, after, thick),
                                    StringTable.me() + key.ToUpperInvariant() + StringTable.GetString814());

                            // Outlines come from the main sections and, when a replacement profile
                            // is selected, from that profile's sections too. The profile sections
                            // are disposed once they have been projected.
                            if (Workflow.ReadBool(settings, StringTable.NT(), true))
                            {
                                AddProjectedOutlines(piece.Sections, piece, before, after, entities, layers,
                                    StringTable.me() + key.ToUpperInvariant() + StringTable.Nx());
                                XElement profile = ProfileXmlEditor.ReplaceSelectedRoute(settings, key);
                                if (profile != null)
                                {
                                    profile.SetAttributeValue(StringTable.xf(), true);
                                    List<Entity> profileSections = piece.Make(profile, 0, 0, 0, false);
                                    try
                                    {
                                        AddProjectedOutlines(
                                            profileSections, piece, before, after, entities, layers,
                                            StringTable.me() + key.ToUpperInvariant() + StringTable.Nx());
                                    }
                                    finally
                                    {
                                        DisposeAll(profileSections);
                                    }
                                }
                            }

                            // Offset for the recess sections is -depth/2 plus one reading plus
                            // half the recess height. For example, depth 60, reading 0 and height
                            // 8 give -30 + 0 + 4 = -26. Width defaults to 30 and height to 8.
                            if (key == StringTable.GetString896() && Workflow.ReadBool(settings, StringTable.GetString898(), false))
                            {
                                List<Entity> recessSections = piece.Make(settings,
                                    -RailProfiles.Depth(settings, key) / 2 + Workflow.ReadDouble(settings, StringTable.GetString900(), 0) + Workflow.ReadDouble(settings, StringTable.KO(), 8) / 2,
                                    Workflow.ReadDouble(settings, StringTable.KN(), 30),
                                    Workflow.ReadDouble(settings, StringTable.KO(), 8),
                                    false);
                                try
                                {
                                    if (Workflow.ReadBool(settings, StringTable.GetString945(), true))
                                        AddEntity(entities, layers,
                                            SweepAndSlice(recessSections, piece.Start, piece.End, before, after, thick, (int)Workflow.ReadDouble(settings, StringTable.Qu(), 2)),
                                            StringTable.qa());
                                    if (Workflow.ReadBool(settings, StringTable.NT(), true))
                                        AddProjectedOutlines(recessSections, piece, before, after, entities, layers, StringTable.qB());
                                }
                                finally
                                {
                                    DisposeAll(recessSections);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Removes in reverse order so the indices still to be visited stay
                            // valid. The layers list is cut in step with the entities list.
                            for (int entityIndex = entities.Count - 1; entityIndex >= firstEntity; entityIndex--)
                            {
                                entities[entityIndex].Dispose();
                                entities.RemoveAt(entityIndex);
                                layers.RemoveAt(entityIndex);
                            }

                            ReportPieceFault(
                                stair, piece,
                                StringTable.xl() + ex.Message);
                            // Fallback builds only the solid, with open caps at corner ends and no
                            // caps at free ends, each min(thick, length/3) in. It adds no outlines
                            // and no recess.
                            try
                            {
                                before = piece.Before == null ? null : OpenCap(piece, true,
                                    Math.Min(thick, (piece.EndStation - piece.StartStation) / 3));
                                after = piece.After == null ? null : OpenCap(piece, false,
                                    Math.Min(thick, (piece.EndStation - piece.StartStation) / 3));
                                if (Workflow.ReadBool(settings, StringTable.GetString945(), true))
                                    AddEntity(entities, layers,
                                        BuildPieceSolid(piece, settings, key, before, after, thick),
                                        StringTable.me() + key.ToUpperInvariant() + StringTable.GetString814());
                            }
                            catch (Exception fallbackEx)
                            {
                                ReportPieceFault(
                                    stair, piece, StringTable.xM() + fallbackEx.Message);
                            }
                        }

                        // Labels sit right of the plan in one column per key, 1100 apart, one row
                        // per piece, 45 apart. For example, stair origin (0,0), plan length 4000,
                        // key index 1 and piece index 2 give (6200, -320).
                        DBText label = new DBText();
                        label.Position = new Point3d(
                            Workflow.ReadDouble(stair, StringTable.GetString65(), 0) + model.Plan.Length + 1100 + Array.IndexOf(keys, key) * 1100,
                            Workflow.ReadDouble(stair, StringTable.GetString66(), 0) - 230 - pieces.IndexOf(piece) * 45,
                            0);
                        label.Height = 20;
                        // The letter is 'A' plus the number of corners at or before the piece
                        // start. A piece before any corner reads A, and a piece after one corner
                        // reads B. The two lengths are the station length and the cut length after
                        // capping.
                        label.TextString = string.Concat(new[]
                        {
                            key,
                            StringTable.xm(),
                            ((char)(65 + corners.Count(point => point.Station <= piece.StartStation + 0.001))).ToString(),
                            StringTable.xN(),
                            (piece.EndStation - piece.StartStation).ToString(StringTable.GetString346()),
                            StringTable.xn(),
                            MeasureCutLength(piece, before, after).ToString(StringTable.GetString346()),
                            StringTable.GetString347()
                        });
                        // The label is added even when the piece's solid failed, because it
                        // follows the try/catch.
                        AddEntity(entities, layers, label,
                            StringTable.me() + key.ToUpperInvariant() + StringTable.xO());
                    }
                }
                finally
                {
                    foreach (RailPiece piece in pieces)
                        if (piece.Sections != null)
                            DisposeAll(piece.Sections);
                }
            }

            // Corner annotations are drawn only when all sides are built, not when a single key is
            // redone.
            if (only == null)
                AddCornerAnnotations(model, stair, corners, entities, layers);
        }

        /// <summary>
        /// Adds up the distances between consecutive section centres, then moves each end to where
        /// its cap plane cuts the line from First along Start or from Last along End. For an end
        /// cap built by OpenCap at distance d, the term works out to -d. The result is clamped at
        /// 0.
        /// </summary>
        private static double MeasureCutLength(RailPiece piece, CapPlane before, CapPlane after)
        {
            double length = 0.0;
            for (int index = 1; index < piece.Sections.Count; index++)
            {
                length += GetCenter(piece.Sections[index]).DistanceTo(GetCenter(piece.Sections[index - 1]));
            }
            // A cap plane nearly parallel to the end direction, with |dot| at or below 1e-7, is
            // ignored and leaves that end unadjusted.
            if (before != null && Math.Abs(piece.Start.DotProduct(before.Normal)) > 1e-7)
            {
                // Solves First + t·Start on the plane and subtracts t. For example, Start (1,0,0)
                // and a plane 10 ahead along it, normal (1,0,0), give t = 10, which shortens the
                // length by 10.
                length -= (before.Point - piece.First).DotProduct(before.Normal) / piece.Start.DotProduct(before.Normal);
            }
            if (after != null && Math.Abs(piece.End.DotProduct(after.Normal)) > 1e-7)
            {
                length += (after.Point - piece.Last).DotProduct(after.Normal) / piece.End.DotProduct(after.Normal);
            }
            return Math.Max(0.0, length);
        }

        /// <summary>
        /// Starts from JunctionRadii.Trim. When the piece starts at the path's first X, the leading
        /// vertices that share that X are put back in front, copied with point and bulge, up to the
        /// trimmed first point; the same is done at the end. A vertical run at the path's end
        /// survives trimming this way.
        /// </summary>
        private static List<RailVertex> TrimVertices(List<RailVertex> vertices, double start, double end)
        {
            List<RailVertex> trimmed = JunctionRadii.Trim(vertices, start, end);

            if (Math.Abs(start - vertices.First().Point.X) < 0.001)
            {
                List<RailVertex> leading = new List<RailVertex>();
                foreach (RailVertex vertex in vertices)
                {
                    if (Math.Abs(vertex.Point.X - start) > 0.001)
                        break;
                    if (vertex.Point.GetDistanceTo(trimmed.First().Point) < 0.001)
                        break;
                    leading.Add(new RailVertex { Point = vertex.Point, Bulge = vertex.Bulge });
                }
                trimmed.InsertRange(0, leading);
            }
            if (Math.Abs(end - vertices.Last().Point.X) < 0.001)
            {
                List<RailVertex> trailing = new List<RailVertex>();
                for (int index = vertices.Count - 1; index >= 0; index--)
                {
                    RailVertex vertex = vertices[index];
                    if (Math.Abs(vertex.Point.X - end) > 0.001 || vertex.Point.GetDistanceTo(trimmed.Last().Point) < 0.001)
                        break;
                    // Inserting at the front keeps the trailing vertices in their path order while
                    // the loop walks backwards.
                    trailing.Insert(0, new RailVertex { Point = vertex.Point, Bulge = vertex.Bulge });
                }
                trimmed.AddRange(trailing);
            }

            return trimmed;
        }

        /// <summary>
        /// Changes the given element in place, so callers pass a copy. Four settings attributes are
        /// zeroed, one is set false and one is set to 2, and a child element of the stair is
        /// removed when present.
        /// </summary>
        private static void StripDecorations(XElement stair)
        {
            XElement settings = stair.Element(StringTable.GetString878());
            foreach (string name in new[]
                     {
                         StringTable.GetCachedString697(),
                         StringTable.xo(),
                         StringTable.xP(),
                         StringTable.Qa()
                     })
                settings.SetAttributeValue(name, 0);
            settings.SetAttributeValue(StringTable.xp(), false);
            settings.SetAttributeValue(StringTable.py(), 2);
            if (stair.Element(StringTable.GetString1017()) != null)
                stair.Element(StringTable.GetString1017()).Remove();
        }

        /// <summary>
        /// Emits into local lists and appends to the caller's lists only on success. On failure the
        /// partial entities are disposed and the exception rethrown, so the caller's lists get the
        /// whole level rail or none of it.
        /// </summary>
        private static void EmitLevelRail(Database database, SelleTra.Model model, XElement stair, List<Entity> entities, List<string> layers,
            string key)
        {
            List<Entity> emitted = new List<Entity>();
            List<string> emittedLayers = new List<string>();
            try
            {
                RailOutput.Emit(database, model, stair, emitted, emittedLayers, key);
                entities.AddRange(emitted);
                layers.AddRange(emittedLayers);
            }
            catch
            {
                DisposeAll(emitted);
                throw;
            }
        }

        /// <summary>
        /// Sweeps the piece and then subtracts at most one profile cutter, either the selected
        /// replacement profile or the core, plus an optional recess. Any exception disposes the
        /// solid before rethrowing, so the caller gets a finished solid or nothing.
        /// </summary>
        private static Solid3d BuildPieceSolid(RailPiece piece, XElement settings, string key, CapPlane before, CapPlane after, double thick)
        {
            Solid3d solid = SweepAndSlice(piece.Sections, piece.Start, piece.End, before, after, thick,
                (int)Workflow.ReadDouble(settings, StringTable.Qu(), 2));
            try
            {
                XElement profile = ProfileXmlEditor.ReplaceSelectedRoute(settings, key);
                if (profile != null)
                {
                    profile.SetAttributeValue(StringTable.xf(), true);
                    SubtractProfile(solid, piece.Make(profile, 0, 0, 0, false), piece, thick);
                }
                else if (key == StringTable.GetString896() && Workflow.ReadDouble(settings, StringTable.QV(), 0) > 0)
                {
                    // The core is cut when no profile is selected and a settings reading equals 1,
                    // or when the selected profile's attribute matches the expected string.
                    if (RailProfiles.Selected(settings, key) == null
                        ? Workflow.ReadDouble(settings, StringTable.GetString891(), 0) == 1
                        : (string)RailProfiles.Selected(settings, key).Attribute(StringTable.Qv()) == StringTable.QW())
                    {
                        double clearance = Workflow.ReadDouble(settings, StringTable.GetCachedString534(), 50);
                        // Core width and height are clearance - 2·wall. For example, clearance 50
                        // and wall 5 give 40 by 40. A wall of 25 or more at clearance 50 leaves no
                        // core and throws.
                        if (Workflow.ReadDouble(settings, StringTable.QV(), 0) * 2 >= clearance)
                            throw new ArgumentException(StringTable.xQ());
                        SubtractProfile(solid,
                            piece.Make(settings, 0,
                                clearance - 2 * Workflow.ReadDouble(settings, StringTable.QV(), 0),
                                clearance - 2 * Workflow.ReadDouble(settings, StringTable.QV(), 0),
                                true),
                            piece, thick);
                    }
                }

                if (key == StringTable.GetString896())
                {
                    if (Workflow.ReadBool(settings, StringTable.GetString898(), false) || Workflow.ReadBool(settings, StringTable.QX(), false))
                    {
                        if (Workflow.ReadBool(settings, StringTable.Qx(), false))
                        {
                            double recessDepth = Workflow.ReadDouble(settings, StringTable.Qy(), 8);
                            double recessWidth = Workflow.ReadDouble(settings, StringTable.QY(), 30);
                            // The recess must be shallower than the profile depth. When the other
                            // recess flag is on, that recess's width and depth must also fit
                            // within this one, with 0.001 tolerance.
                            if (recessDepth >= RailProfiles.Depth(settings, key) ||
                                Workflow.ReadBool(settings, StringTable.GetString898(), false) &&
                                (Workflow.ReadDouble(settings, StringTable.KN(), 30) > recessWidth + 0.001 ||
                                 Workflow.ReadDouble(settings, StringTable.GetString900(), 0) + Workflow.ReadDouble(settings, StringTable.KO(), 8) > recessDepth + 0.001))
                                throw new ArgumentException(StringTable.xq());
                            // The offset is -D/2 + r/2 - 0.005 and the height is r + 0.01, so in
                            // offset terms the cutter spans from -D/2 - 0.01 to -D/2 + r.
                            SubtractProfile(solid,
                                piece.Make(settings, -RailProfiles.Depth(settings, key) / 2 + recessDepth / 2 - 0.005, recessWidth, recessDepth + 0.01, false),
                                piece, thick);
                        }
                    }
                }
                return solid;
            }
            catch
            {
                solid.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Puts the plane distance inward from the piece end along the rail. The normal points into
        /// the piece: Start at the start and -End at the end. For example, First (0,0,0), Start
        /// (1,0,0) and distance 20 give point (20,0,0) and normal (1,0,0). Open tells SweepAndSlice
        /// not to extend past it.
        /// </summary>
        private static CapPlane OpenCap(RailPiece piece, bool atStart, double distance)
        {
            Point3d point = atStart ? piece.First : piece.Last;
            Vector3d direction = atStart ? piece.Start : piece.End;
            return new CapPlane
            {
                Point = point + direction * (atStart ? distance : -distance),
                Normal = direction * (atStart ? 1 : -1),
                Open = true
            };
        }

        /// <summary>
        /// Returns null for an end with no corner. Style 2 and style 1 corners get open caps. Any
        /// other style gets a shared joint plane from a fillet of the two meeting pieces. Missing
        /// neighbours or a failed fit fall back to an open cap.
        /// </summary>
        private static CapPlane GetCornerCap(
            SelleTra.Model model, XElement stair, XElement settings,
            List<StationPoint> corners,
            List<RailPiece> pieces, RailPiece piece, bool atStart)
        {
            StationPoint corner = atStart ? piece.Before : piece.After;
            if (corner == null)
                return null;
            int style = CornerReview.GetCornerStyle(settings, corner);
            // Any outstanding entry for this corner and piece that is not flagged YF forces an
            // open cap, except at a style 1 corner that is not overridden, whose own entry stays
            // unflagged. For that reason entries are cleared at the start of BuildRail.
            if (!(style == 1 && !CornerReview.IsCornerOverridden(settings, corner)) &&
                CornerReview.GetComponentItems(stair).Any(item =>
                    (string)item.Attribute(StringTable.GetString17()) == corner.Key &&
                    (string)item.Attribute(StringTable.YE()) == piece.Key &&
                    !Workflow.ReadBool(item, StringTable.YF(), false)))
            {
                // Distance is min(length/3, max(margin, depth/2)). For example, length 300, margin
                // 10 and depth 60 give min(100, 30) = 30.
                return OpenCap(piece, atStart, Math.Min((piece.EndStation - piece.StartStation) / 3,
                    Math.Max(Workflow.ReadDouble(settings, StringTable.Oq(), 10), RailProfiles.Depth(settings, piece.Key) / 2)));
            }
            double gap = Workflow.ReadDouble(settings, StringTable.xk(), 0);
            double margin = Workflow.ReadDouble(settings, StringTable.Oq(), 10);
            double clearance = Workflow.ReadDouble(settings, StringTable.OQ(), 40);
            if (style == 2)
            {
                // This entry is written with its last argument true, unlike the other entries
                // here.
                CornerReview.AddComponentEntry(stair, corner, piece.Key, StringTable.xR(), true);
                // Style 2 keeps the piece short by max(margin, gap/2). For example, margin 10 and
                // gap 6 give 10.
                return OpenCap(piece, atStart, Math.Max(margin, gap / 2));
            }
            if (style == 1)
            {
                if (!CornerReview.IsCornerOverridden(settings, corner))
                {
                    CornerReview.AddComponentEntry(stair, corner, piece.Key, StringTable.xr(), false);
                    // For example, clearance 40 and margin 10 put the cap 30 in from the piece
                    // end.
                    return OpenCap(piece, atStart, clearance / 2 + margin);
                }
                // The direction points into the piece: along Outgoing at a piece start and against
                // Incoming at a piece end.
                Vector3d direction = (atStart ? corner.Outgoing : corner.Incoming) * (atStart ? 1 : -1);
                // The origin is the plan point at the corner, moved sideways by a settings reading
                // along Incoming × Z. The sign flips with model.Clockwise so the offset stays on
                // the same side of the rail.
                Point3d origin = model.Plan.At(corner.Station) + corner.Incoming.CrossProduct(Vector3d.ZAxis) *
                                 (model.Clockwise ? -1 : 1) * Workflow.ReadDouble(settings, StringTable.GetString876(), 0);
                return new CapPlane
                {
                    Point = origin + direction * (clearance / 2 + margin),
                    Normal = direction,
                    Open = true
                };
            }
            // Both pieces meeting at the corner are needed for a joint. Only pieces that built
            // sections are in the list, so one failed neighbour forces an open cap.
            RailPiece incoming = pieces.FirstOrDefault(other => other.After != null && other.After.Key == corner.Key);
            RailPiece outgoing = pieces.FirstOrDefault(other => other.Before != null && other.Before.Key == corner.Key);
            if (incoming == null || outgoing == null)
            {
                CornerReview.AddComponentEntry(stair, corner, piece.Key, StringTable.xS(), false);
                return OpenCap(piece, atStart, Math.Max(margin, clearance / 2));
            }
            try
            {
                Vector3d incomingDirection = incoming.End;
                Vector3d outgoingDirection = outgoing.Start;
                // ComputeFillet returns six numbers, the joint point followed by the joint normal,
                // from the incoming end and the outgoing start.
                double[] fillet = PolylineMath.ComputeFillet(
                    new[] { incoming.Last.X, incoming.Last.Y, incoming.Last.Z },
                    new[] { incomingDirection.X, incomingDirection.Y, incomingDirection.Z },
                    new[] { outgoing.First.X, outgoing.First.Y, outgoing.First.Z },
                    new[] { outgoingDirection.X, outgoingDirection.Y, outgoingDirection.Z });
                Point3d point = new Point3d(fillet[0], fillet[1], fillet[2]);
                Vector3d normal = new Vector3d(fillet[3], fillet[4], fillet[5]);
                // The joint is used only when the two end sections, projected onto it, match.
                if (!SectionsMeetOnPlane(incoming.Sections.Last(), incoming.End, outgoing.Sections.First(), outgoing.Start, point, normal))
                    throw new ArgumentException(StringTable.xs());
                // The end-side normal is flipped so each piece's normal points into itself. Each
                // cap is then set back gap/2 along its own normal, which leaves the two caps a
                // full gap apart; a gap of 6 puts each 3 from the joint. Open stays false, so
                // SweepAndSlice extends through it.
                normal *= atStart ? 1 : -1;
                return new CapPlane
                {
                    Point = point + normal * (gap / 2),
                    Normal = normal
                };
            }
            catch (Exception ex)
            {
                // The exception message itself becomes the review entry, and the piece gets an
                // open cap at max(margin, clearance/2).
                CornerReview.AddComponentEntry(stair, corner, piece.Key, ex.Message, false);
                return OpenCap(piece, atStart, Math.Max(margin, clearance / 2));
            }
        }

        /// <summary>
        /// Projects 257 evenly spaced samples of each end section along its travel direction onto
        /// the joint plane. It is true only if every projected point of each curve lies within 0.15
        /// of the other's projected polyline, checked in both directions. A section that is not a
        /// Curve gives false.
        /// </summary>
        private static bool SectionsMeetOnPlane(Entity first, Vector3d firstDirection, Entity second, Vector3d secondDirection, Point3d origin, Vector3d normal)
        {
            Curve firstCurve = first as Curve;
            Curve secondCurve = second as Curve;
            if (firstCurve == null || secondCurve == null)
                return false;
            Func<Curve, Vector3d, List<Point3d>> project = (curve, direction) =>
            {
                double denominator = direction.DotProduct(normal);
                // A direction lying in the plane cannot be projected onto it, so this throws
                // instead of dividing by nearly zero.
                if (Math.Abs(denominator) < 1e-7)
                    throw new ArgumentException(StringTable.apy());
                List<Point3d> projected = new List<Point3d>();
                for (int step = 0; step <= 256; step++)
                {
                    Point3d sample =
                        curve.GetPointAtParameter(curve.StartParam + (curve.EndParam - curve.StartParam) * step / 256.0);
                    // Moves the sample along the direction by the signed distance to the plane
                    // divided by the cosine, which lands it exactly on the plane.
                    projected.Add(sample + direction * ((origin - sample).DotProduct(normal) / denominator));
                }
                return projected;
            };
            List<Point3d> firstPoints = project(firstCurve, firstDirection);
            List<Point3d> secondPoints = project(secondCurve, secondDirection);
            foreach (List<Point3d> points in new[] { firstPoints, secondPoints })
            {
                List<Point3d> others = points == firstPoints ? secondPoints : firstPoints;
                foreach (Point3d point in points)
                {
                    double nearest = double.MaxValue;
                    for (int index = 1; index < others.Count; index++)
                    {
                        Vector3d segment = others[index] - others[index - 1];
                        double lengthSquared = segment.DotProduct(segment);
                        // The fraction is clamped to 0..1, which gives the nearest point on the
                        // segment itself. A segment of zero length uses its start point.
                        double fraction = lengthSquared < 1e-12
                            ? 0
                            : Math.Max(0, Math.Min(1, (point - others[index - 1]).DotProduct(segment) / lengthSquared));
                        nearest = Math.Min(nearest, point.DistanceTo(others[index - 1] + segment * fraction));
                    }
                    if (nearest > 0.15)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Clones or projects sections into the caller's lists, so the caller keeps ownership of
        /// sections and can dispose them. Inner sections lying behind a cap plane, more than 0.001
        /// on its negative side, are skipped. End sections at a cap are projected onto the cap
        /// plane along the piece direction.
        /// </summary>
        private static void AddProjectedOutlines(
            List<Entity> sections, RailPiece piece, CapPlane before,
            CapPlane after, List<Entity> entities, List<string> layers, string layer)
        {
            for (int index = 0; index < sections.Count; index++)
            {
                Entity section = sections[index];
                Point3d center = GetCenter(section);
                if (
                    index != 0 && before != null && (center - before.Point).DotProduct(before.Normal) < -0.001)
                    continue;
                if (
                    index != sections.Count - 1 && after != null && (center - after.Point).DotProduct(after.Normal) < -0.001)
                    continue;
                CapPlane cap = index == 0 ? before : index == sections.Count - 1 ? after : null;
                // End sections with a cap that are not Curves add nothing.
                if (cap == null)
                    AddEntity(entities, layers, (Entity)section.Clone(), layer);
                else if (section is Curve curve)
                    using (Plane plane = new Plane(cap.Point, cap.Normal))
                        AddEntity(entities, layers,
                            curve.GetProjectedCurve(plane, index == 0 ? piece.Start : piece.End), layer);
            }
        }

        /// <summary>
        /// Works on clones, which the finally always disposes. For each joint cap that is not open,
        /// a copy of the end section is pushed past the end by thick·2/cosine + 20, so the sweep
        /// crosses the slanted plane before slicing. For example, thick 50 and cosine 0.5 give 220.
        /// </summary>
        private static Solid3d SweepAndSlice(List<Entity> sections, Vector3d startDirection,
            Vector3d endDirection, CapPlane before, CapPlane after, double thick, int smoothing)
        {
            List<Entity> list = sections.Select(section => (Entity)section.Clone()).ToList();
            try
            {
                if (before != null && !before.Open)
                {
                    Entity first = (Entity)list.First().Clone();
                    double cosine = Math.Abs(startDirection.DotProduct(before.Normal));
                    // Below a cosine of 0.05 the extension would be extremely long, so the cap is
                    // rejected.
                    if (cosine < 0.05)
                        throw new ArgumentException(StringTable.xT());
                    first.TransformBy(Matrix3d.Displacement(-startDirection * (thick * 2 / cosine + 20)));
                    list.Insert(0, first);
                }

                if (after != null && !after.Open)
                {
                    Entity last = (Entity)list.Last().Clone();
                    double cosine = Math.Abs(endDirection.DotProduct(after.Normal));
                    if (cosine < 0.05)
                        throw new ArgumentException(StringTable.xT());
                    last.TransformBy(Matrix3d.Displacement(endDirection * (thick * 2 / cosine + 20)));
                    list.Add(last);
                }

                // The solid is swept through every section and its centre, then sliced at each cap
                // plane, open or not. A result of volume 0.001 or less counts as a failure.
                Solid3d solid = RailSolidBuilder.Build(list,
                    list.Select(GetCenter).ToList(), smoothing);
                try
                {
                    if (before != null)
                        using (Plane plane = new Plane(before.Point, before.Normal))
                            solid.Slice(plane);
                    if (after != null)
                        using (Plane plane = new Plane(after.Point, after.Normal))
                            solid.Slice(plane);
                    if (solid.MassProperties.Volume <= 0.001)
                        throw new ArgumentException(StringTable.xt());
                    return solid;
                }
                catch
                {
                    solid.Dispose();
                    throw;
                }
            }
            finally
            {
                DisposeAll(list);
            }
        }

        /// <summary>
        /// Takes ownership of the sections list: it adds two clones to it and disposes all of its
        /// entries when it finishes. The ends are pushed out by thick·50 + 50, which is 2550 for
        /// thick 50, so the cutter reaches past both ends of the solid.
        /// </summary>
        private static void SubtractProfile(Solid3d solid, List<Entity> sections, RailPiece piece, double thick)
        {
            try
            {
                Entity first = (Entity)sections.First().Clone();
                first.TransformBy(Matrix3d.Displacement(-piece.Start * (thick * 50 + 50)));
                sections.Insert(0, first);
                Entity last = (Entity)sections.Last().Clone();
                last.TransformBy(Matrix3d.Displacement(piece.End * (thick * 50 + 50)));
                sections.Add(last);
                using (Solid3d cutter = RailSolidBuilder.Build(sections, sections.Select(GetCenter).ToList(), 2))
                {
                    solid.BooleanOperation(BooleanOperationType.BoolSubtract, cutter);
                }
            }
            finally
            {
                DisposeAll(sections);
            }
        }

        /// <summary>
        /// Draws a mark for each corner, 700 below the stair's Y reading at a forward-mapped X: two
        /// legs 130 long and a tick 100 across the bisector. The tick is left out when the legs
        /// point in opposite directions and the bisector vanishes. Two text items follow.
        /// </summary>
        private static void AddCornerAnnotations(SelleTra.Model model, XElement stair, List<StationPoint> corners, List<Entity> entities, List<string> layers)
        {
            double baseY = Workflow.ReadDouble(stair, StringTable.GetString66(), 0) - 700;
            foreach (StationPoint corner in corners)
            {
                double x = MirrorHelpers.ForwardOffset(stair, corner.Station);
                Point3d point = new Point3d(x, baseY, 0);
                Point3d incomingEnd = point - corner.Incoming * 130;
                Point3d outgoingEnd = point + corner.Outgoing * 130;
                AddEntity(entities, layers, new Line(incomingEnd, point), StringTable.xU());
                AddEntity(entities, layers, new Line(point, outgoingEnd), StringTable.xU());
                Vector3d bisector = corner.Incoming + corner.Outgoing;
                if (bisector.Length > 0.001)
                {
                    Vector3d across = bisector.GetNormal().CrossProduct(Vector3d.ZAxis) * 50;
                    AddEntity(entities, layers, new Line(point - across, point + across), StringTable.xU());
                }
                AddEntity(entities, layers,
                    new DBText
                    {
                        Position = point + new Vector3d(20, -100, 0),
                        Height = 18,
                        TextString = StringTable.xu() +
                                     Workflow.ReadDouble(stair.Element(StringTable.GetString878()), StringTable.xk(), 0).ToString(StringTable.GetString346()) +
                                     StringTable.GetString347()
                    },
                    StringTable.xU());
                AddEntity(entities, layers,
                    new DBText
                    {
                        Position = point + new Vector3d(20, 100, 0),
                        Height = 20,
                        TextString = string.Concat(new[]
                        {
                            StringTable.xV(),
                            ((char)(65 + corners.IndexOf(corner))).ToString(),
                            StringTable.xv(),
                            (corner.Angle * 180 / Math.PI).ToString(StringTable.Wn()),
                            StringTable.xW(),
                            ((char)(66 + corners.IndexOf(corner))).ToString()
                        })
                    },
                    StringTable.xU());
            }
        }

        /// <summary>
        /// Holds one rail piece between two stations. First and Last are the end section centres,
        /// and Start and End are the end normals pointing along the rail. Sections is owned by the
        /// piece and disposed by BuildRail.
        /// </summary>
        private sealed class RailPiece
        {
            internal string Key;
            internal double StartStation;
            internal double EndStation;
            internal StationPoint Before;
            internal StationPoint After;
            internal List<RailVertex> Vertices;
            internal List<Entity> Sections;
            /// <summary>
            /// Arguments are profile, offset, width, height and flag. Each call returns new
            /// entities that the caller must dispose.
            /// </summary>
            internal Func<XElement, double, double, double, bool, List<Entity>> Make;
            internal Point3d First;
            internal Point3d Last;
            internal Vector3d Start;
            internal Vector3d End;
        }

        /// <summary>
        /// A plane where a piece ends. The normal points into the piece. Open is true for a cap set
        /// back from the piece end, which the sweep does not extend past, and false for a joint
        /// plane, which it does.
        /// </summary>
        private sealed class CapPlane
        {
            internal Point3d Point;
            internal Vector3d Normal;
            internal bool Open;
        }
    }
}
