/*
 * Builds the steel landing of a straight stair as an AutoCAD solid, with its front and rear edges
 * folded into stringer returns. BuildFoldedStair hands the plain cases to StraightStair. Otherwise
 * it extrudes the landing outline downward by the steel thickness and works out a fold direction,
 * edge line, cutter depth and return length for each side. StairSteelBuilder then cuts the folds,
 * with GetTreadEndpoints and GetFoldDirection supplying the edge lines and directions. Results are
 * appended to two caller-owned lists, one for entities and one for their descriptions, in matching
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelleTra;
using App.FieldReset;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using UiText;

namespace Licensing
{
    static class StairSolidBuilder
    {
        /// <summary>
        /// Returns the edge line of a part's steel landing at a given height, shifted along the
        /// part's tangent. direction is the world-space unit vector of that tangent, taken as the
        /// difference of two transformed points. The shift is offset minus riser setback minus
        /// riser finish depth, so with offset 0, setback 20 and finish depth 10 both points move 30
        /// units against direction. Both endpoints share the Z of the start point.
        /// </summary>
        internal static void GetTreadEndpoints(StraightSettings settings, StraightPart part, Point3d basePoint, double height, double offset, out Point3d start, out Point3d end, out Vector3d direction)
        {
            Point3d[] corners = StraightStair.ComputeSteelLandingCorners(settings, part, basePoint, false);
            direction = (StraightStair.ToWorldPoint(settings, basePoint, part.TangentX, part.TangentY, 0.0) - StraightStair.ToWorldPoint(settings, basePoint, 0.0, 0.0, 0.0)).GetNormal();
            double num = settings.RiserSetback + settings.RiserFinishDepth;
            start = new Point3d(corners[0].X, corners[0].Y, basePoint.Z + settings.Base + height) + direction * (offset - num);
            end = new Point3d(corners[1].X, corners[1].Y, start.Z) + direction * (offset - num);
        }

        /// <summary>
        /// Maps a fold mode and a side to -1, 0 or 1, where 0 means no fold. Flags 1 to 3 force 0,
        /// 1 and -1 whatever the mode, flag 0 takes a default from the mode, and values outside 0
        /// to 3 throw ArgumentException.
        /// </summary>
        internal static int GetFoldDirection(int straightMode, bool isFront, int foldFlag)
        {
            if (foldFlag < 0 || foldFlag > 3)
            {
                throw new ArgumentException(StringTable.GetString4037());
            }
            if (foldFlag == 1)
            {
                return 0;
            }
            if (foldFlag == 2)
            {
                return 1;
            }
            if (foldFlag == 3)
            {
                return -1;
            }
            // Defaults: mode 3 folds both sides one way, mode 2 folds only the rear, mode 1 folds
            // only the front the other way, mode 0 folds neither, and any other mode folds the
            // front -1 and the rear 1.
            switch (straightMode)
            {
                case 3:
                    return 1;
                case 2:
                    if (!isFront)
                    {
                        return 1;
                    }
                    return 0;
                case 1:
                    if (!isFront)
                    {
                        return 0;
                    }
                    return -1;
                case 0:
                    return 0;
                default:
                    if (!isFront)
                    {
                        return 1;
                    }
                    return -1;
            }
        }

        /// <summary>
        /// Appends the landing outline and steel solid, plus an optional finish solid and cleats,
        /// to the two lists. It throws when the profile rejects the landing length and rise, or
        /// when the fold cuts leave almost no volume. Enumerable.First also throws when no part of
        /// the expected kind is in straightPartList.
        /// </summary>
        internal static void BuildFoldedStair(StraightSettings straightSettings, List<StraightPart> straightPartList, Point3d basePoint, List<Entity> solidObjectsList, List<string> solidDescriptionsList)
        {
            // Modes 1 and 2 with no per-landing fold flags and no explicit return lengths are left
            // to the standard landing steel.
            if (straightSettings.FoldMode > 0 && straightSettings.FoldMode <= 2 && straightSettings.LandingFrontFold == 0 && straightSettings.LandingRearFold == 0 && straightSettings.LandingFrontReturn == 0.0 && straightSettings.LandingRearReturn == 0.0)
            {
                StraightStair.EmitLandingSteel(straightSettings, straightPartList, basePoint, solidObjectsList, solidDescriptionsList);
                return;
            }
            ProfileDimensions finishedMassGeometry = TrayModel.ReadSettings(straightSettings);
            double rise = StraightGeometry.Rise(straightSettings);
            // Height of the steel top at the landing: the landing height less the finish
            // thickness.
            double heightNose = StraightGeometry.LandingHeight(straightSettings) - straightSettings.Finish;
            // The front edge comes from the first landing part of flight 1, and the rear edge from
            // the first non-landing part of flight 2.
            StraightPart topFlightPart = Enumerable.First<StraightPart>((IEnumerable<StraightPart>)straightPartList, LandingFlightPredicates.LandingPredicate ?? (LandingFlightPredicates.LandingPredicate = new Func<StraightPart, bool>(LandingFlightPredicates.Instance.IsLandingPart)));
            StraightPart lowerFlightPart = Enumerable.First<StraightPart>((IEnumerable<StraightPart>)straightPartList, LandingFlightPredicates.FlightPredicate ?? (LandingFlightPredicates.FlightPredicate = new Func<StraightPart, bool>(LandingFlightPredicates.Instance.IsFlightPart)));
            Point3d frontStart = default;
            Point3d frontEnd = default;
            Vector3d frontDirection;
            // Initial edges. Mode 4 offsets both by the computed base length, with the rear offset
            // further by two steel thicknesses plus the bolt clearance. Other modes use the front
            // and rear setting values. Later steps may replace these points.
            GetTreadEndpoints(straightSettings, topFlightPart, basePoint, heightNose, straightSettings.FoldMode == 4 ? TrayModel.ComputeBaseLength(straightSettings) : -straightSettings.SFront, out frontStart, out frontEnd, out frontDirection);
            Point3d rearStart = default;
            Point3d rearEnd = default;
            Vector3d rearDirection;
            GetTreadEndpoints(straightSettings, lowerFlightPart, basePoint, heightNose, straightSettings.FoldMode == 4 ? TrayModel.ComputeBaseLength(straightSettings) + 2.0 * straightSettings.Steel + straightSettings.BoltClearance : -(straightSettings.Back - straightSettings.SBack), out rearStart, out rearEnd, out rearDirection);
            using (Polyline landingOutline = StraightStair.BuildLandingPolygon(straightSettings, basePoint, heightNose, true))
            {
                using (Region landingRegion = SectionInfills.RegionOf(landingOutline))
                {
                    Solid3d landingSolid = new Solid3d();
                    try
                    {
                        // The plate extends downward from the outline, so its top lies at the
                        // outline elevation.
                        landingSolid.CreateExtrudedSolid((Entity)landingRegion, -Vector3d.ZAxis * straightSettings.Steel, new SweepOptions());
                        finishedMassGeometry.ValidateProfile(straightSettings.LandingLength, rise, true);
                        int frontFold = GetFoldDirection(straightSettings.FoldMode, true, straightSettings.LandingFrontFold);
                        int rearFold = GetFoldDirection(straightSettings.FoldMode, false, straightSettings.LandingRearFold);
                        // Return length per side: a positive explicit value wins. Otherwise the
                        // front uses the profile front in mode 3, the profile drop in higher
                        // modes, 50 in mode 0, and the rise less the riser bottom gap in the
                        // remaining modes. The rear uses the rise-dependent rear offset above mode
                        // 2, 50 in mode 0, and otherwise the rise less the riser top gap.
                        double topLandingReturn = ((straightSettings.LandingFrontReturn > 0.0) ? straightSettings.LandingFrontReturn : ((straightSettings.FoldMode > 2) ? ((straightSettings.FoldMode != 3) ? finishedMassGeometry.Drop : finishedMassGeometry.Front) : ((straightSettings.FoldMode == 0) ? 50.0 : (rise - straightSettings.RiserBottomGap))));
                        double rearReturn = ((straightSettings.LandingRearReturn > 0.0) ? straightSettings.LandingRearReturn : ((straightSettings.FoldMode > 2) ? finishedMassGeometry.RearOffset(rise) : ((straightSettings.FoldMode == 0) ? 50.0 : (rise - straightSettings.RiserTopGap))));
                        double frontCutterDepth;
                        double rearCutterDepth;
                        double frontReturnLength;
                        double rearReturnLength;
                        // With a fold flag set, or in modes up to 2, the edge is taken from the
                        // calculated landing outline instead. The front uses rows 1 and 0, and the
                        // rear uses rows 3 and 4, or 4 and 5 when Kind is 1. The direction vectors
                        // from GetTreadEndpoints are kept.
                        if (straightSettings.LandingFrontFold != 0 || straightSettings.FoldMode <= 2)
                        {
                            double[,] landingPoints = StairCalculator.BuildOutline(straightSettings);
                            frontStart = StraightStair.ToWorldPoint(straightSettings, basePoint, landingPoints[1, 0], landingPoints[1, 1], heightNose);
                            frontEnd = StraightStair.ToWorldPoint(straightSettings, basePoint, landingPoints[0, 0], landingPoints[0, 1], heightNose);
                        }
                        if (straightSettings.LandingRearFold != 0 || straightSettings.FoldMode <= 2)
                        {
                            double[,] rearLandingPoints = StairCalculator.BuildOutline(straightSettings);
                            int rearIndex = ((straightSettings.Kind == 1) ? 4 : 3);
                            rearStart = StraightStair.ToWorldPoint(straightSettings, basePoint, rearLandingPoints[rearIndex, 0], rearLandingPoints[rearIndex, 1], heightNose);
                            rearEnd = StraightStair.ToWorldPoint(straightSettings, basePoint, rearLandingPoints[rearIndex + 1, 0], rearLandingPoints[rearIndex + 1, 1], heightNose);
                        }
                        // A side folding in the positive direction is cut from one thickness below
                        // the edge and gets its return lengthened by one thickness; a negative
                        // fold keeps both unchanged.
                        frontCutterDepth = ((frontFold >= 0) ? (0.0 - finishedMassGeometry.Thickness) : 0.0);
                        rearCutterDepth = ((rearFold >= 0) ? (0.0 - finishedMassGeometry.Thickness) : 0.0);
                        frontReturnLength = topLandingReturn + ((frontFold > 0) ? finishedMassGeometry.Thickness : 0.0);
                        rearReturnLength = rearReturn + ((rearFold > 0) ? finishedMassGeometry.Thickness : 0.0);
                        // Mode 1 with an automatic front fold moves the front edge to the
                        // zero-offset tread line and cuts to the riser setback plus finish depth.
                        // Mode 2 does the same for the rear and removes the added thickness from
                        // an automatic return.
                        if (straightSettings.FoldMode == 1 && straightSettings.LandingFrontFold == 0)
                        {
                            GetTreadEndpoints(straightSettings, topFlightPart, basePoint, heightNose, 0.0, out frontStart, out frontEnd, out frontDirection);
                            frontCutterDepth = straightSettings.RiserSetback + straightSettings.RiserFinishDepth;
                        }
                        if (straightSettings.FoldMode == 2 && straightSettings.LandingRearFold == 0)
                        {
                            GetTreadEndpoints(straightSettings, lowerFlightPart, basePoint, heightNose, 0.0, out rearStart, out rearEnd, out rearDirection);
                            rearCutterDepth = straightSettings.RiserSetback + straightSettings.RiserFinishDepth;
                            if (straightSettings.LandingRearReturn == 0.0)
                            {
                                rearReturnLength = rearReturn;
                            }
                        }
                        if (frontFold != 0)
                        {
                            StairSteelBuilder.CutSteelStringer(landingSolid, landingOutline, frontStart, frontEnd, frontDirection, frontFold < 0, finishedMassGeometry.BendRadius + finishedMassGeometry.Thickness, finishedMassGeometry.Thickness, frontCutterDepth, frontReturnLength);
                        }
                        if (rearFold != 0)
                        {
                            // The rear direction is reversed so the rear fold is cut facing the
                            // opposite way from the front.
                            StairSteelBuilder.CutSteelStringer(landingSolid, landingOutline, rearStart, rearEnd, -rearDirection, rearFold < 0, finishedMassGeometry.BendRadius + finishedMassGeometry.Thickness, finishedMassGeometry.Thickness, rearCutterDepth, rearReturnLength);
                        }
                        // A near-empty result means the cuts consumed the plate.
                        if (landingSolid.MassProperties.Volume <= 0.001)
                        {
                            throw new ArgumentException(StringTable.GetString4038());
                        }
                        // Cleats follow the front edge and direction.
                        if (TrayModel.IsHoleDropEnabled(straightSettings))
                        {
                            CleatBuilder.AddCleats(straightSettings, landingOutline, frontStart, frontEnd, frontDirection, StringTable.GetCachedString383(), false, solidObjectsList, solidDescriptionsList);
                        }
                        // In mode 3 with tread finishes enabled, the finish solid is extruded
                        // upward from the same outline, and the steel is subtracted from it so the
                        // two do not overlap. The clone used for the subtraction is disposed
                        // straight after.
                        if (straightSettings.FoldMode == 3 && !straightSettings.NoTreadFinishes && straightSettings.FinishedTreadSolid)
                        {
                            Solid3d finishSolid = new Solid3d();
                            try
                            {
                                finishSolid.CreateExtrudedSolid((Entity)landingRegion, Vector3d.ZAxis * straightSettings.Finish, new SweepOptions());
                                using (Solid3d steelCopy = (Solid3d)landingSolid.Clone())
                                {
                                    finishSolid.BooleanOperation(BooleanOperationType.BoolSubtract, steelCopy);
                                }
                                solidObjectsList.Add((Entity)finishSolid);
                                solidDescriptionsList.Add(StringTable.GetString1548());
                                // Nulling the reference after handing the solid to the list stops
                                // the finally block from disposing an entity that the caller now
                                // owns.
                                finishSolid = null;
                            }
                            finally
                            {
                                if (finishSolid != null)
                                {
                                    finishSolid.Dispose();
                                }
                            }
                        }
                        // A clone is stored because the outline itself is disposed when its using
                        // block ends.
                        solidObjectsList.Add((Entity)(Polyline)landingOutline.Clone());
                        solidDescriptionsList.Add(StringTable.GetString4039());
                        BoltHoleTool.SetSurface(landingSolid, landingOutline.Elevation, straightSettings.Steel);
                        solidObjectsList.Add((Entity)landingSolid);
                        solidDescriptionsList.Add(StringTable.GetString1552());
                        // Ownership passes to the list, so the finally block skips disposal; on
                        // any earlier exception the unfinished solid is disposed.
                        landingSolid = null;
                        return;
                    }
                    finally
                    {
                        if (landingSolid != null)
                        {
                            landingSolid.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cached predicate delegates for picking parts: IsLandingPart accepts landing parts of
        /// flight 1, and IsFlightPart accepts non-landing parts of flight 2.
        /// </summary>
        [Serializable]
        private sealed class LandingFlightPredicates
        {
            public static Func<StraightPart, bool> LandingPredicate;
            public static Func<StraightPart, bool> FlightPredicate;
            public static readonly LandingFlightPredicates Instance = new LandingFlightPredicates();

            public LandingFlightPredicates()
            {
            }

            internal bool IsLandingPart(StraightPart p)
            {
                if (p.Landing)
                {
                    return p.Flight == 1;
                }
                return false;
            }

            internal bool IsFlightPart(StraightPart p)
            {
                if (!p.Landing)
                {
                    return p.Flight == 2;
                }
                return false;
            }
        }
    }
}
