/*
 * Turns flat stair profile curves into 3D solids. Both methods take parallel lists in which
 * layers[i] names the role of items[i]. Each matching curve must form exactly one region, which is
 * extruded into a Solid3d; the solid is added to the same lists under a new layer name. Only the
 * entries present at the start are scanned, so solids added during a pass are never processed
 * again. Any failure throws and ends the pass, but solids added before it stay in the lists.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Licensing;

namespace SelleTra
{
    public static class LiveStairSolids
    {
        public static void Add(List<Entity> items, List<string> layers, double finish, double steel,
            bool treadSolid = true, object settings = null)
        {
            // A rounded (tapered) solid can be a visibly useless zero-thickness sliver.
            if (settings != null && (finish <= 0 || !treadSolid) &&
                (StairOptions.Flag(settings, "TreadRoundingSolidOutside") ||
                 StairOptions.Flag(settings, "TreadRoundingOutside")))
            {
                // With the rounding flag set, thickness must be positive and tread solids enabled;
                // otherwise the whole call fails before any solid is made.
                throw new ArgumentException("Tread rounding solid outside requires tread finish/timber thickness > 0. Rounded zero-thickness solids are disabled.");
            }

            // The count is taken before the loop because solids are appended to items while it
            // runs.
            int count = items.Count;
            for (int i = 0; i < count; i++)
            {
                // Finish layers take the finish thickness, RAIL and LANDINGSTEEL take the steel
                // thickness, and every other layer gets 0 and is skipped.
                double thickness = layers[i] == "TREADFINISH" || layers[i] == "LANDINGFINISH"
                    ? finish
                    : (layers[i] == "RAIL" || layers[i] == "LANDINGSTEEL" ? steel : 0);
                if (thickness <= 0) continue;
                if (!treadSolid && (layers[i] == "TREADFINISH" || layers[i] == "LANDINGFINISH")) continue;

                using (var curves = new DBObjectCollection { (DBObject)items[i] })
                {
                    var regions = Region.CreateFromCurves(curves);
                    try
                    {
                        // A profile that is open or splits into several pieces gives zero or
                        // several regions; both are rejected.
                        if (regions.Count != 1) throw new ArgumentException("The profile must create exactly one region before 3D height can be assigned.");
                        var solid = new Solid3d();
                        try
                        {
                            // The extrusion goes downward: with finish 20, a tread at elevation
                            // 1000 becomes a solid from 1000 down to 980.
                            solid.CreateExtrudedSolid((Entity)regions[0], new Vector3d(0, 0, -thickness), new SweepOptions());
                            if (layers[i] == "TREADFINISH" && items[i] is Polyline tread)
                                TreadRounding.Apply(solid, tread, thickness, settings);
                            if (layers[i] == "RAIL" || layers[i] == "LANDINGSTEEL")
                            {
                                BoltHoleTool.SetSurface(solid, ((Polyline)items[i]).Elevation, steel);
                                StairBuilder2.BuildStair(solid, (Polyline)items[i], steel);
                            }
                            items.Add(solid);
                            // Example: a RAIL entry gains a solid on layer RAIL_SOLID.
                            layers.Add(layers[i] + "_SOLID");
                        }
                        catch
                        {
                            // The solid is disposed only on failure; once added to items, the list
                            // owns it.
                            solid.Dispose();
                            throw;
                        }
                    }
                    finally
                    {
                        // Regions are temporary and are disposed whether or not the extrusion
                        // succeeded.
                        foreach (DBObject region in regions) region.Dispose();
                    }
                }
            }
        }
        public static void RiserFinishes(List<Entity> items, List<string> layers, double depth, bool solids,
            Func<int, Vector3d> backingVector)
        {
            // With solids off, nothing is checked or added, even when depth is not positive.
            if (!solids) return;
            if (depth <= 0) throw new ArgumentException("BackRiserFinishDepth must be greater than zero.");

            int count = items.Count;
            for (int i = 0; i < count; i++)
            {
                if (layers[i] != "BACKRISERFINISH") continue;

                // The backing vector is chosen per index by the caller and sets both the direction
                // and the length of the extrusion.
                var vector = backingVector(i);
                if (vector.Length < 1.0e-7) throw new ArgumentException("Back-riser finish is missing its backing vector.");

                using (var curves = new DBObjectCollection { (DBObject)items[i] })
                {
                    var regions = Region.CreateFromCurves(curves);
                    try
                    {
                        if (regions.Count != 1) throw new ArgumentException("Back-riser finish must create exactly one region.");
                        var solid = new Solid3d();
                        try
                        {
                            solid.CreateExtrudedSolid((Entity)regions[0], vector, new SweepOptions());
                            // Rejects near-empty results, for example a vector lying in the
                            // profile's own plane.
                            if (solid.MassProperties.Volume <= 1.0e-8) throw new ArgumentException("Generated solid must have nonzero volume.");
                            items.Add(solid);
                            layers.Add("RISERSOLID");
                        }
                        catch
                        {
                            solid.Dispose();
                            throw;
                        }
                    }
                    finally
                    {
                        foreach (DBObject region in regions) region.Dispose();
                    }
                }
            }
        }
    }
}
