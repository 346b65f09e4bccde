/*
 * Runs a self-test command for curved rail cross-sections. Each stage builds an ellipse or spline,
 * captures it as profile XML and checks the rebuilt shape against the source. The checks cover the
 * rebuilt points, a rotated and stretched section, the region area, a Y-stretch and an extruded
 * solid. The static counter and stage label are shared by every check. Run resets them, and its
 * single catch reports the last stage label with the exception message.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SelleTra
{
    public class NativeRailSectionChecks
    {
        /// <summary>
        /// Counts every Require call, passed or not, so the success message can report how many
        /// checks ran.
        /// </summary>
        private static int checks;
        /// <summary>
        /// Set before each stage, so a failure message names the step that was running when it
        /// threw.
        /// </summary>
        private static string stage;

        /// <summary>
        /// Throws ArgumentException on a failed check, which ends the whole run through the catch
        /// in Run.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            checks++;
            if (!condition)
            {
                throw new ArgumentException(message);
            }
        }

        private static void CheckRoundTrip(Curve curve, string kind)
        {
            // The reference offset g is the midpoint of the X and Y extents, at the start point's
            // Z. The sampled points below are shifted by g before comparison, so the rebuilt curve
            // is expected to be centred on that midpoint.
            Extents3d f = curve.GeometricExtents;
            Vector3d g = new Vector3d(
                (f.MinPoint.X + f.MaxPoint.X) / 2,
                (f.MinPoint.Y + f.MaxPoint.Y) / 2,
                curve.StartPoint.Z);
            // Round-trips the capture through text, so the checks run against a parsed copy rather
            // than the captured element itself.
            XElement h = XElement.Parse(RailProfiles.Capture(curve, UiText.StringTable.GetString3883()).ToString());
            Require((string)h.Attribute(UiText.StringTable.GetString1707()) == kind, UiText.StringTable.GetString3884());
            using (Curve j = RailProfiles.Curve(h))
            {
                // For the ellipse kind, the rebuilt curve must be an Ellipse; any other kind must
                // come back as a Spline.
                Require((kind == UiText.StringTable.GetString2673() ? (((object)j) is Ellipse) : (((object)j) is Spline)), UiText.StringTable.GetString3885());
                // Samples 161 points, k = 0..160 inclusive, evenly in parameter, over the source
                // curve.
                for (int k = 0; k <= 160; k++)
                {
                    Point3d l = curve.GetPointAtParameter(curve.StartParam + ((curve.EndParam - curve.StartParam) * k / 160.0)) - g;
                    Require(j.GetClosestPointTo(l, false).DistanceTo(l) < 1e-6, UiText.StringTable.GetString3886());
                }
                // Wraps a copy of the captured element in a section with 37 as its angle attribute
                // and passes 1.4 as the last Section argument. The loop below checks the result
                // against j rotated by 37 degrees and then stretched in Y by 1.4.
                using (Curve m = (Curve)RailProfiles.Section(
                    new XElement(UiText.StringTable.GetString878(),
                        new XAttribute(UiText.StringTable.GetString2684(), 37),
                        new XElement(UiText.StringTable.GetString1040(),
                            new XElement(UiText.StringTable.GetString896(), new XElement(h)))),
                    UiText.StringTable.GetString896(), Point3d.Origin, Vector3d.XAxis,
                    Vector3d.YAxis, 1.4))
                {
                    double n = 37 * Math.PI / 180.0;
                    for (int o = 0; o <= 80; o++)
                    {
                        Point3d p = j.GetPointAtParameter(j.StartParam + ((j.EndParam - j.StartParam) * o / 80.0));
                        // Counterclockwise rotation by n radians. For p = (1, 0), q = cos 37° ≈
                        // 0.799 and r ≈ 0.602, and the Y stretch then gives 0.842.
                        double q = p.X * Math.Cos(n) - p.Y * Math.Sin(n);
                        double r = p.X * Math.Sin(n) + p.Y * Math.Cos(n);
                        Point3d s = new Point3d(q, r * 1.4, 0);
                        Require(m.GetClosestPointTo(s, false).DistanceTo(s) < 1e-6, UiText.StringTable.GetString3887());
                    }
                }
                using (Region t = RailSolidBuilder.RegionOf(j))
                {
                    // A minimum area rules out a degenerate region, and the later comparisons
                    // scale from this area.
                    Require(t.Area > .001, UiText.StringTable.GetString3888());
                    using (Curve v = Licensing.SplineConverter.StretchY2(j, 1.4))
                    using (Region w = RailSolidBuilder.RegionOf(v))
                    {
                        // A Y-only stretch by 1.4 must scale the area by exactly 1.4, within a
                        // relative tolerance of 1e-6.
                        Require(Math.Abs(w.Area - (t.Area * 1.4)) < t.Area * 1e-6, UiText.StringTable.GetString3889());
                    }
                    // Two clones are made because the ruled solid needs separate bottom and top
                    // profiles; j itself stays unchanged.
                    List<Entity> u = new List<Entity>
                    {
                        (Entity)((RXObject)j).Clone(),
                        (Entity)((RXObject)j).Clone()
                    };
                    try
                    {
                        u[1].TransformBy(Matrix3d.Displacement(Vector3d.ZAxis * 300));
                        using (Solid3d x = RailSolidBuilder.Ruled(u))
                        {
                            // The ruled solid between identical profiles 300 apart is a prism, so
                            // its volume should be area times 300. The check allows 1% of the area
                            // as error.
                            Require(Math.Abs(x.MassProperties.Volume - (t.Area * 300)) < t.Area * .01,
                                UiText.StringTable.GetString3890());
                            int y = 0;
                            using (var aa = new Autodesk.AutoCAD.BoundaryRepresentation.Brep(x))
                            {
                                using (Autodesk.AutoCAD.BoundaryRepresentation.BrepFaceEnumerator ab = aa.Faces.GetEnumerator())
                                {
                                    while (ab.MoveNext())
                                    {
                                        // Each face object from the enumerator is disposed as soon
                                        // as it has been counted.
                                        using (ab.Current)
                                        {
                                            y++;
                                        }
                                    }
                                }
                            }
                            // Caps the face count at 63, so a solid split into many small faces
                            // fails the check.
                            Require(y < 64, UiText.StringTable.GetString3891());
                        }
                    }
                    finally
                    {
                        // The clones are disposed here even when a check throws, because they are
                        // not owned by any database.
                        foreach (Entity ak in u)
                        {
                            ak.Dispose();
                        }
                    }
                }
            }
        }

        [CommandMethod("JSDTESTCURVEDSECTIONS")]
        public void Run()
        {
            // Does nothing without a valid license or an active document.
            if (!Licensing.LicenseManager.CheckLicense())
            {
                return;
            }
            Document d = Application.DocumentManager.MdiActiveDocument;
            if (d == null)
            {
                return;
            }
            checks = 0;
            stage = UiText.StringTable.GetString3892();
            try
            {
                using (Ellipse e = Licensing.SplineConverter.CreateEllipse(80, 45))
                {
                    CheckRoundTrip(e, UiText.StringTable.GetString2673());
                }
                stage = UiText.StringTable.GetString3893();
                // This ellipse is taller than it is wide, unlike the first one, so both
                // orientations are tested.
                using (Ellipse f = Licensing.SplineConverter.CreateEllipse(35, 70))
                {
                    CheckRoundTrip(f, UiText.StringTable.GetString2673());
                }
                stage = UiText.StringTable.GetString3894();
                RailSplineData g = new RailSplineData();
                g.Degree = 3;
                g.Rational = false;
                // Ten points of degree 3 need 14 knots. The interior knots 1 and 2 are each
                // repeated three times, which makes three Bézier segments. The last point repeats
                // the first, which closes the outline.
                g.Closed = true;
                g.Periodic = false;
                g.Points = new[]
                {
                    new[] {-30.0, -15.0}, new[] {-55.0, 0.0}, new[] {-30.0, 25.0},
                    new[] {0.0, 25.0}, new[] {30.0, 25.0}, new[] {55.0, 0.0},
                    new[] {30.0, -15.0}, new[] {10.0, -15.0}, new[] {-10.0, -15.0},
                    new[] {-30.0, -15.0}
                };
                g.Knots = new[]
                {
                    0.0, 0.0, 0.0, 0.0, 1.0, 1.0, 1.0, 2.0, 2.0, 2.0, 3.0, 3.0, 3.0, 3.0
                };
                g.Weights = new double[0];
                using (Spline h = Licensing.SplineConverter.ToSpline(g))
                {
                    CheckRoundTrip(h, UiText.StringTable.GetString2674());
                }
                stage = UiText.StringTable.GetString3895();
                // A fit spline through five points, built with chord parameterization and a 1e-8
                // fit tolerance; the true flag is passed as the constructor's periodic argument.
                using (Spline i = new Spline(new Point3dCollection(new[]
                {
                    new Point3d(-30, 0, 0), new Point3d(-20, 20, 0),
                    new Point3d(20, 20, 0), new Point3d(30, 0, 0),
                    new Point3d(0, -15, 0)
                }), true, KnotParameterizationEnum.Chord, 3, 1e-8))
                {
                    CheckRoundTrip(i, UiText.StringTable.GetString2674());
                }
                stage = UiText.StringTable.GetString3896();
                using (Ellipse j = Licensing.SplineConverter.CreateEllipse(80, 50))
                using (Ellipse k = Licensing.SplineConverter.CreateEllipse(40, 20))
                {
                    // The inner ellipse is moved by (3, −2), so the route element must record 3
                    // and −2. The second comparison adds 2 because −2 + 2 = 0.
                    k.TransformBy(Matrix3d.Displacement(new Vector3d(3, -2, 0)));
                    XElement r = App.FieldReset.ProfileXmlEditor.CaptureWithOffset(j, k, UiText.StringTable.GetString3897(), UiText.StringTable.GetString141());
                    XElement l = App.FieldReset.ProfileXmlEditor.GetRouteElement(r);
                    Require(Math.Abs(Workflow.ReadDouble(l, UiText.StringTable.GetString2676(), 0) - 3) < 1e-6 &&
                        Math.Abs(Workflow.ReadDouble(l, UiText.StringTable.GetString2677(), 0) + 2) < 1e-6,
                        UiText.StringTable.GetString3898());
                    App.FieldReset.ProfileXmlEditor.VerifyDisjointRegions(r);
                }
                stage = UiText.StringTable.GetString3899();
                g = new RailSplineData();
                g.Degree = 3;
                g.Rational = false;
                // This is the same outline without its bottom edge. Its seven points and 11 knots
                // give two Bézier segments, from (−30, −15) round to (30, −15). The line then
                // supplies the missing bottom edge.
                g.Closed = false;
                g.Periodic = false;
                g.Points = new[]
                {
                    new[] {-30.0, -15.0}, new[] {-55.0, 0.0}, new[] {-30.0, 25.0},
                    new[] {0.0, 25.0}, new[] {30.0, 25.0}, new[] {55.0, 0.0},
                    new[] {30.0, -15.0}
                };
                g.Knots = new[] { 0.0, 0.0, 0.0, 0.0, .5, .5, .5, 1.0, 1.0, 1.0, 1.0 };
                g.Weights = new double[0];
                using (Spline m = Licensing.SplineConverter.ToSpline(g))
                using (Line n = new Line(new Point3d(30, -15, 0), new Point3d(-30, -15, 0)))
                {
                    List<Curve> o = Licensing.SplineConverter.JoinCurves(new Curve[] { m, n });
                    try
                    {
                        // The spline and line share both endpoints, so joining them must yield
                        // exactly one closed curve.
                        Require(o.Count == 1, UiText.StringTable.GetString3900());
                        CheckRoundTrip(o[0], UiText.StringTable.GetString2674());
                    }
                    finally
                    {
                        // The joined curves are disposed in the finally block, whether the checks
                        // pass or not.
                        foreach (Curve u in o)
                        {
                            u.Dispose();
                        }
                    }
                }

                // Reached only when no check has thrown.
                d.Editor.WriteMessage(UiText.StringTable.GetString3901(), checks);
            }
            catch (System.Exception q)
            {
                d.Editor.WriteMessage(UiText.StringTable.GetString3902(), stage, q.Message);
            }
        }
    }
}
