/*
 * Builds the stair model for one flight or one landing of a straight stair from its XML elements
 * and the drawing database. BuildStraightModel reads and validates the settings. For flights 3 and
 * 4 it makes a single landing step along the fold line; for flights 1 and 2 it turns the flight's
 * placed parts into steps and plan segments. Plan curves come from the two polyline builders and
 * are moved to Z 0. The height profile is a development clipped to the flight's range by
 * ClipDevelopment. Handles found by Refs are matched to steps by height.
 */
using UiText;
using Stairs;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using IxteRo;
using NorvaRo;
using Development = NorvaRo.Development;
using SelleTra;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace App.FieldReset
{
    internal static class StairPlanBuilder
    {
        /// <summary>
        /// Tolerance in drawing units for development coordinates and for treating two points as
        /// the same.
        /// </summary>
        private const double EPS = 1e-05;

        /// <summary>
        /// Maps the part's start (Horizontal, Vertical), and the point Length further along its
        /// tangent, to world space at the part's elevation; the polyline takes the start's world Z
        /// as its elevation.
        /// </summary>
        internal static Polyline BuildRoutePolyline(StraightSettings s, Point3d origin, PartPlacement part)
        {
            Point3d a = SelleTra.StraightStair.ToWorldPoint(s, origin, part.Horizontal, part.Vertical, part.Part.Elevation);
            Point3d b = SelleTra.StraightStair.ToWorldPoint(s, origin,
                part.Horizontal + part.Part.TangentX * part.Length, part.Vertical + part.Part.TangentY * part.Length, part.Part.Elevation);
            Polyline pl = new Polyline(2);
            pl.AddVertexAt(0, new Point2d(a.X, a.Y), 0, 0, 0);
            pl.AddVertexAt(1, new Point2d(b.X, b.Y), 0, 0, 0);
            pl.Elevation = a.Z;
            return pl;
        }

        /// <summary>
        /// GetFoldLine returns x0, y0, x1, y1 in stair coordinates, and both ends are placed at
        /// landing height. The caller here disposes the result after cloning it.
        /// </summary>
        internal static Polyline BuildHandlePolyline(StraightSettings s, Point3d origin, string handle, bool inner)
        {
            double[] line = StairCalculator.GetFoldLine(s, handle, inner);
            Polyline pl = new Polyline(2);
            double z = StraightGeometry.LandingHeight(s);
            Point3d a = SelleTra.StraightStair.ToWorldPoint(s, origin, line[0], line[1], z);
            Point3d b = SelleTra.StraightStair.ToWorldPoint(s, origin, line[2], line[3], z);
            pl.AddVertexAt(0, new Point2d(a.X, a.Y), 0, 0, 0);
            pl.AddVertexAt(1, new Point2d(b.X, b.Y), 0, 0, 0);
            pl.Elevation = a.Z;
            return pl;
        }

        /// <summary>
        /// Only the last point is compared, so only consecutive points within EPS collapse into
        /// one.
        /// </summary>
        private static void AddUnique(List<Point2d> points, Point2d point)
        {
            if (points.Count == 0 || points.Last().GetDistanceTo(point) > EPS) points.Add(point);
        }

        // Splits every section into single segments and joins neighbouring
        // segments where their lines intersect.
        private static List<Section> LinkSegments(Development source)
        {
            List<Section> segments = new List<Section>();
            foreach (Section section in source.Sections)
            {
                for (int i = 0; i + 1 < section.Points.Count; i++)
                    segments.Add(new Section
                    {
                        Landing = section.Landing,
                        FFLTread = section.FFLTread,
                        Points = new List<Point2d> { section.Points[i], section.Points[i + 1] }
                    });
            }
            List<Point2d> links = new List<Point2d>();
            // Each neighbouring pair, across section boundaries too, is joined where their
            // infinite lines intersect. Example: (0,0)-(1,0) followed by (2,1)-(2,3) gives
            // denominator 2 and t 2, so the link is (2,0) and the pieces become (0,0)-(2,0) and
            // (2,0)-(2,3).
            for (int i = 0; i + 1 < segments.Count; i++)
            {
                Point2d p0 = segments[i].Points[0], p1 = segments[i].Points[1];
                Point2d q0 = segments[i + 1].Points[0], q1 = segments[i + 1].Points[1];
                double u1x = p1.X - p0.X, u1y = p1.Y - p0.Y;
                double u2x = q1.X - q0.X, u2y = q1.Y - q0.Y;
                double denominator = u1x * u2y - u1y * u2x;
                // Parallel lines have no intersection. They are accepted only when the next piece
                // starts on the current line, with a tolerance scaled by the current piece's
                // length, and then the current end point becomes the link.
                if (Math.Abs(denominator) < 1E-9)
                {
                    double crossDistance = (q0.X - p0.X) * u1y - (q0.Y - p0.Y) * u1x;
                    if (Math.Abs(crossDistance) > 1E-6 * Math.Max(1, Math.Sqrt(u1x * u1x + u1y * u1y)))
                        throw new ArgumentException(StringTable.ajg());
                    links.Add(p1);
                    continue;
                }
                double t = ((q0.X - p0.X) * u2y - (q0.Y - p0.Y) * u2x) / denominator;
                links.Add(new Point2d(p0.X + u1x * t, p0.Y + u1y * t));
            }
            // The first piece keeps its start and the last piece keeps its end; every other end
            // moves to the shared link, so neighbours meet exactly.
            for (int i = 0; i < segments.Count; i++)
            {
                if (i > 0) segments[i].Points[0] = links[i - 1];
                if (i < links.Count) segments[i].Points[1] = links[i];
            }
            return segments;
        }

        /// <summary>
        /// Cuts the development to the horizontal range x0..x1 and shifts it so that x0 maps to 0.
        /// Width is the source's full extent and only decides end padding. With covering set, the
        /// sections are first rebuilt by LinkSegments.
        /// </summary>
        internal static Development ClipDevelopment(Development source, double x0, double x1, double width, bool covering = false)
        {
            Development clip = new Development();
            foreach (Section section in covering ? LinkSegments(source) : source.Sections)
            {
                List<Point2d> clipped = new List<Point2d>();
                for (int i = 0; i + 1 < section.Points.Count; i++)
                {
                    Point2d a = section.Points[i], b = section.Points[i + 1];
                    double ax = Math.Max(x0, a.X), bx = Math.Min(x1, b.X);
                    // A piece that runs backwards in X while reaching into the open range cannot
                    // be clipped by X, so it is rejected.
                    if (b.X < a.X - EPS && b.X > x0 + EPS && a.X < x1 - EPS)
                        throw new ArgumentException(StringTable.ajH());
                    // Pieces outside the range end here, and so do vertical or backward ones, so
                    // the slope below never divides by zero or by less than EPS.
                    if (bx <= ax + EPS) continue;
                    double slope = (b.Y - a.Y) / (b.X - a.X);
                    AddUnique(clipped, new Point2d(ax - x0, a.Y + (ax - a.X) * slope));
                    AddUnique(clipped, new Point2d(bx - x0, a.Y + (bx - a.X) * slope));
                }
                if (clipped.Count > 1) clip.Sections.Add(new Section
                {
                    Landing = section.Landing,
                    FFLTread = section.FFLTread,
                    Points = clipped
                });
            }
            for (int i = 0; i + 1 < source.Stepped.Count; i++)
            {
                Point2d a = source.Stepped[i], b = source.Stepped[i + 1];
                // Vertical risers in the stepped outline are kept whole when their X lies in the
                // range, ends included, so a rise at a boundary survives the clip.
                if (Math.Abs(b.X - a.X) < EPS)
                {
                    if (a.X >= x0 - EPS && a.X <= x1 + EPS)
                    {
                        AddUnique(clip.Stepped, new Point2d(a.X - x0, a.Y));
                        AddUnique(clip.Stepped, new Point2d(b.X - x0, b.Y));
                    }
                    continue;
                }
                double ax = Math.Max(x0, a.X), bx = Math.Min(x1, b.X);
                if (bx <= ax + EPS) continue;
                double slope = (b.Y - a.Y) / (b.X - a.X);
                AddUnique(clip.Stepped, new Point2d(ax - x0, a.Y + (ax - a.X) * slope));
                AddUnique(clip.Stepped, new Point2d(bx - x0, a.Y + (bx - a.X) * slope));
            }
            // A clip range reaching beyond the stair's own extent is padded
            // with level landing sections at the height of the nearest end.
            if (x0 < 0 && source.Sections.Count > 0)
            {
                double pady = source.Sections[0].Points[0].Y;
                clip.Sections.Insert(0, new Section
                {
                    Landing = true,
                    Points = new List<Point2d> { new Point2d(0, pady), new Point2d(-x0, pady) }
                });
                clip.Stepped.Insert(0, new Point2d(0, pady));
            }
            // Example: x0 -200, x1 3000 and width 2800 give a front pad from 0 to 200 and an end
            // pad from 3000 to 3200, at the first and last section heights.
            if (x1 > width && source.Sections.Count > 0)
            {
                double pady = source.Sections.Last().Points.Last().Y;
                clip.Sections.Add(new Section
                {
                    Landing = true,
                    Points = new List<Point2d> { new Point2d(width - x0, pady), new Point2d(x1 - x0, pady) }
                });
                AddUnique(clip.Stepped, new Point2d(x1 - x0, pady));
            }
            return clip;
        }

        /// <summary>
        /// Collects the start Z and link text of each linked curve under n that resolves, is not
        /// erased and lies either on this role's layer for the flight or on the flight-only layer.
        /// Links that fail to resolve are skipped rather than thrown. Objects are only opened for
        /// read.
        /// </summary>
        private static List<(double Z, string Handle)> Refs(
            Database db, XElement n, string kind, int flight)
        {
            List<(double Z, string Handle)> result = new List<(double, string)>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            foreach (XElement link in n.Element(StringTable.GetString61()).Elements(StringTable.GetString62()))
            {
                ObjectId id;
                try { id = LiveRecords.Resolve(db, link.Value); }
                catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                if (id.IsNull || id.IsErased) continue;
                Curve curve = tr.GetObject(id, OpenMode.ForRead) as Curve;
                if (curve == null || curve.Layer != StringTable.me() + kind + StringTable.oZ() + flight
                    && curve.Layer != StringTable.ajh() + flight) continue;
                result.Add((curve.StartPoint.Z, link.Value));
            }
            return result;
        }

        /// <summary>
        /// Any failure after the model is created disposes it before rethrowing; on success the
        /// caller owns the model and its cloned plan curves.
        /// </summary>
        internal static Model BuildStraightModel(Database db, XElement m, XElement c)
        {
            StraightSettings s = StraightStair.ReadSettings(c);
            StraightGeometry.Validate(s);
            // A combinable stair is built from a copy of m with the flight attribute forced to 1,
            // which leaves the caller's element unchanged.
            if (FlightCombiner.IsStraightStairElement(m) && FlightCombiner.IsCombinable(db, m))
            {
                m = new XElement(m);
                m.SetAttributeValue(StringTable.GetString51(), 1);
            }
            int flight = (int)Workflow.ReadDouble(m, StringTable.GetString51(), 1);
            string kind = (string)m.Attribute(StringTable.GetCachedString550());
            Point3d origin = new Point3d(
                Workflow.ReadDouble(c, StringTable.GetString65(), 0), Workflow.ReadDouble(c, StringTable.GetString66(), 0), Workflow.ReadDouble(c, StringTable.GetString67(), 0));
            bool inner = kind.EndsWith(StringTable.GetString954()) || kind.EndsWith(StringTable.oz());
            List<(double Z, string Handle)> refs = Refs(db, c, kind, flight);
            string fallback = c.Element(StringTable.GetString61()).Elements(StringTable.GetString62())
                .Select(p => p.Value).FirstOrDefault();
            // Picks the first reference whose curve starts within 0.001 of z; otherwise it uses
            // the first link of c, which is null when c has none.
            string choose(double z) => refs.Where(p => Math.Abs(p.Z - z) < 0.001)
                .Select(p => p.Handle).FirstOrDefault() ?? fallback;
            Model model = new Model
            {
                StraightReference = true,
                PlanId = (string)m.Attribute(StringTable.GetString966()),
                Role = kind,
                Clockwise = s.Side == 0,
                FinishThickness = s.Finish,
                FinishRear = s.Back,
                SteelThickness = s.Steel,
                HasSteelTreads = s.IncludeSteel,
                HasSteelRisers = s.IncludeSteelRisers,
                SteelRiserThickness = s.RiserSteelThickness,
                RiserTopGap = s.RiserTopGap,
                RiserBottomGap = s.RiserBottomGap,
                RiserSetback = s.RiserSetback,
                RiserFinishDepth = s.RiserFinishDepth,
                ReferencePosition = kind.EndsWith(StringTable.oz())
                    ? 0
                    : (inner ? s.SInnerPosition : s.SOuterPosition),
                Width = inner ? s.SInnerWidth : s.SOuterWidth,
                Steps = new List<Step>(),
                Plan = new Route()
            };
            try
            {
                // Flight 3 is the inner landing and flight 4 the outer. Both are allowed only for
                // settings Kind 1 and the two role prefixes, and they override the width and
                // reference position chosen above.
                if (flight >= 3)
                {
                    if (flight > 4 || s.Kind != 1
                        || (!kind.StartsWith(StringTable.GetCachedString551()) && !kind.StartsWith(StringTable.GetString795())))
                        throw new ArgumentException(StringTable.ajI());
                    bool containerInner = flight == 3;
                    model.Width = containerInner ? s.SInnerWidth : s.SOuterWidth;
                    model.ReferencePosition = containerInner ? s.SInnerPosition : s.SOuterPosition;
                    using (Polyline side = BuildHandlePolyline(s, origin, kind, containerInner))
                    {
                        double length = side.Length;
                        // The clone is kept and moved down by the polyline's elevation so that
                        // plan curves lie at Z 0. The length was read beforehand, and a
                        // translation does not change it.
                        Curve plan = (Curve)side.Clone();
                        plan.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, -side.Elevation)));
                        model.Plan.Parts.Add(new RoutePart { Curve = plan, Length = length });
                        model.Plan.Length = length;
                        model.BaseZ = origin.Z + s.Base + StraightGeometry.LandingHeight(s);
                        model.Steps.Add(new Step
                        {
                            Length = length,
                            Z = model.BaseZ,
                            Handle = choose(model.BaseZ),
                            Landing = true,
                            Kind = StringTable.GetCachedString420()
                        });
                        model.Development = Develop.BuildDevelopment(model.Steps, 0, 0, 1);
                        model.CleatViewLeft = MirrorHelpers.IsLeftOfLine(
                            plan.EndPoint.X - plan.StartPoint.X,
                            plan.EndPoint.Y - plan.StartPoint.Y,
                            0,
                            containerInner ? -1 : 1,
                            true);
                    }
                    LivePathExtensions.Apply(model, m, true);
                    LivePitch.Apply(model, m);
                    RadiusLimiter.ApplyRadiusLimits(model, m);
                    return model;
                }
                // Flights other than 1 and 2 are rejected here, and settings of Kind 0 have only
                // flight 1.
                if (flight < 1 || flight > 2
                    || (s.Kind == 0 && flight != 1))
                    throw new ArgumentException(StringTable.aji());
                List<StraightPart> parts = StraightGeometry.Build(s)
                    .Where(p => p.Flight == flight).ToList();
                double rise = StraightGeometry.Rise(s);
                // The development's end rises work as follows. Flight 1 starts with a rise and
                // flight 2 does not. The end rise is dropped when flight 1 leads into a landing
                // (Kind not 0) or an FFL tread is included. Example: Kind 1 without an FFL tread
                // gives flight 1 a rise then 0, and flight 2 gives 0 then a rise.
                double initial = flight == 1 ? rise : 0;
                double final = (flight == 1 && s.Kind != 0)
                               || s.IncludeFFLTread ? 0 : rise;
                model.Initial = initial;
                model.Final = final;
                // Flight 2 starts at landing height. Finished height splits the total: for
                // example, Height 2800 with landing height 1200 gives 1200 for flight 1 and 1600
                // for flight 2.
                model.BaseZ = origin.Z + s.Base + (flight == 2 ? StraightGeometry.LandingHeight(s) : 0);
                model.FinishedHeight = s.Kind == 0
                    ? s.Height
                    : (flight == 1
                        ? StraightGeometry.LandingHeight(s)
                        : s.Height - StraightGeometry.LandingHeight(s));
                // The development covers all parts of the flight and is then clipped to the
                // flight's range along the route. The summed part lengths serve as its full width,
                // so range ends beyond that width get padded.
                Development full = Develop.BuildDevelopment(parts.Select(p => new Step
                {
                    Length = p.Length,
                    Z = origin.Z + s.Base + p.Elevation,
                    Landing = p.Landing || p.FFLTread,
                    FFLTread = p.FFLTread,
                    Kind = StringTable.GetCachedString420()
                }).ToList(), initial, final, 1);
                double[] axis = StairCalculator.GetFlightRange(s, kind, flight);
                model.Development = ClipDevelopment(full, axis[0], axis[1],
                    parts.Sum(p => p.Length));
                // Each placed segment adds a flattened plan piece and a step at its absolute
                // height, and that step's handle is chosen by matching the height.
                foreach (PartPlacement part in StairCalculator.BuildFlightSegments(s, kind, flight))
                {
                    using (Polyline pl = BuildRoutePolyline(s, origin, part))
                    {
                        Curve plan = (Curve)pl.Clone();
                        plan.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, -pl.Elevation)));
                        model.Plan.Parts.Add(new RoutePart { Curve = plan, Length = part.Length });
                    }
                    model.Steps.Add(new Step
                    {
                        Length = part.Length,
                        Z = origin.Z + s.Base + part.Part.Elevation,
                        NosingShift = part.NosingShift,
                        Handle = choose(origin.Z + s.Base + part.Part.Elevation),
                        Landing = part.Part.Landing || part.Part.FFLTread,
                        FFLTread = part.Part.FFLTread,
                        Kind = StringTable.GetCachedString420()
                    });
                }
                // Plan length sums the placed segment lengths rather than measuring the curves.
                model.Plan.Length = model.Plan.Parts.Sum(p => p.Length);
                // The cleat side is judged on the first part that is neither a landing nor an FFL
                // tread. First throws if there is none, and the catch below then disposes the
                // model.
                StraightPart flightPart = parts.First(p => !p.Landing && !p.FFLTread);
                model.CleatViewLeft = MirrorHelpers.IsLeftOfLine(flightPart.TangentX, flightPart.TangentY, flightPart.OuterX - flightPart.InnerX, flightPart.OuterY - flightPart.InnerY, inner);
                // Only flights 1 and 2 go through flight combining before the shared live
                // adjustments.
                FlightCombiner.CombineFlights(db, model, m, c);
                LivePathExtensions.Apply(model, m, true);
                LivePitch.Apply(model, m);
                RadiusLimiter.ApplyRadiusLimits(model, m);
                return model;
            }
            catch { model.Dispose(); throw; }
        }
    }
}
