/*
 * Builds ruled rail solids from a cross-section profile placed along two 3D paths, then checks
 * that each solid has volume and that cuts between sections have the expected area. Run takes the
 * profile from a picked spline or ellipse, or from a built-in XML default, then calls RunBend four
 * times: helix and wave paths, each at normal and compact size. RunBend places and orients
 * sections with SamplePath, lofts them through RailSolidBuilder.Ruled, and cuts the solid midway
 * between chosen section pairs. Check counts every assertion in a shared static counter and throws
 * on failure, and the static stage names the run under way for the failure message.
 */
using System;
using System.Collections.Generic;

namespace SelleTra;

public class NativeRailBendChecks {
    private static int checks;
    private static string stage;
    /// <summary>
    /// Counts every call, passing or not, then throws ArgumentException, which Run catches and
    /// reports.
    /// </summary>
    private static void Check(bool condition, string message) {
        checks++;
        if (!condition)
            throw new ArgumentException(message); }
    private static System.Xml.Linq.XElement DefaultSpline() { return System.Xml.Linq.XElement.Parse(UiText.StringTable.alI()); }
    /// <summary>
    /// Gives the path point, unit tangent and section frame at fraction 0..1 along either path.
    /// side is horizontal and right of the heading, and up is Z tilted back by the pitch, so side,
    /// up and tangent are mutually perpendicular.
    /// </summary>
    private static void SamplePath(double fraction, bool wave, double size, out Autodesk.AutoCAD.Geometry.Point3d origin, out Autodesk.AutoCAD.Geometry.Vector3d tangent, out Autodesk.AutoCAD.Geometry.Vector3d side,
    out Autodesk.AutoCAD.Geometry.Vector3d up) {
        double x, y, z, dx, dy, dz;
        Autodesk.AutoCAD.Geometry.Vector3d heading; double pitch;
        if (wave) {
            // Wave path: x runs from 0 to 2.6·size with sine undulations in y and z, and dx, dy,
            // dz are derivatives with respect to x.
            double distance = fraction * size * 2.6;
            x = distance;
            y = size * 0.28 * Math.Sin(distance / (size * 0.43));
            z = size * 0.1 * Math.Sin(distance / (size * 0.64));
            dx = 1;
            // 0.28 / 0.43, the derivative amplitude of the y sine; 0.15625 below is likewise 0.1 /
            // 0.64 for z.
            dy = 0.6511627906976745 * Math.Cos(distance / (size * 0.43));
            dz = 0.15625 * Math.Cos(distance / (size * 0.64));
        } else {
            // Helix path: half a turn of radius size, rising 90 per radian, so z ends at 90π.
            double angle = Math.PI * fraction;
            x = size * Math.Cos(angle);
            y = size * Math.Sin(angle);
            z = 90 * angle;
            dx = -size * Math.Sin(angle);
            dy = size * Math.Cos(angle);
            dz = 90; }
        origin = new Autodesk.AutoCAD.Geometry.Point3d(x, y, z);
        heading = new Autodesk.AutoCAD.Geometry.Vector3d(dx, dy, 0).GetNormal();
        pitch = Math.Atan2(dz, Math.Sqrt(dx * dx + dy * dy));
        tangent = new Autodesk.AutoCAD.Geometry.Vector3d(dx, dy, dz).GetNormal();
        side = new Autodesk.AutoCAD.Geometry.Vector3d(heading.Y, -heading.X, 0);
        // This up is perpendicular to the tangent, which equals heading·cos(pitch) + Z·sin(pitch).
        up = Autodesk.AutoCAD.Geometry.Vector3d.ZAxis * Math.Cos(pitch) - heading * Math.Sin(pitch); }
    private static void RunBend(System.Xml.Linq.XElement spline, bool wave, bool compact = false) {
        List<Autodesk.AutoCAD.DatabaseServices.Entity> sections = [];
        // 97 sections on the wave, 120 on the helix.
        int count = wave ? 97 : 120;
        double size;
        using (Autodesk.AutoCAD.DatabaseServices.Curve curve = SelleTra.RailProfiles.Curve(spline)) {
            Autodesk.AutoCAD.DatabaseServices.Extents3d extents = curve.GeometricExtents;
            // Path size scales with the profile's extent diagonal but has a floor: 10× or at least
            // 700 normally, 2.5× or at least 180 when compact. Example: a diagonal of 40 gives 700
            // normally and 180 compact.
            size = compact ? Math.Max(180, (extents.MaxPoint - extents.MinPoint).Length * 2.5) : Math.Max(700, (extents.MaxPoint - extents.MinPoint).Length * 10); }
        // The template wraps a copy of the profile element, and RailProfiles.Section places it for
        // each section.
        var template = new System.Xml.Linq.XElement(UiText.StringTable.GetString878(), new System.Xml.Linq.XAttribute(UiText.StringTable.zQ(), 37), new System.Xml.Linq.XAttribute(UiText.StringTable.QU(), 7),
        new System.Xml.Linq.XAttribute(UiText.StringTable.GetString899(), -3), new System.Xml.Linq.XElement(UiText.StringTable.GetString1040(), new System.Xml.Linq.XElement(UiText.StringTable.GetString896(), new System.Xml.Linq.XElement(spline))));
        try {
            for (int n = 0; n < count; n++) {
                // Fraction n/(count − 1) puts the first section at the path start and the last at
                // its end.
                SamplePath(n / ((double)count - 1), wave, size, out Autodesk.AutoCAD.Geometry.Point3d origin, out Autodesk.AutoCAD.Geometry.Vector3d tangent, out Autodesk.AutoCAD.Geometry.Vector3d side,
                out Autodesk.AutoCAD.Geometry.Vector3d up);
                // On the wave only, sections swell by up to 15% in a Gaussian bump centred on
                // section 47; at n = 50 the factor is 1 + 0.15·e⁻¹ ≈ 1.055.
                double scale = wave ? 1 + 0.15 * Math.Exp(-Math.Pow((n - 47) / 3d, 2)) : 1;
                sections.Add(SelleTra.RailProfiles.Section(template, UiText.StringTable.GetString896(), origin, side, up, scale)); }
            using Autodesk.AutoCAD.DatabaseServices.Solid3d solid = SelleTra.RailSolidBuilder.Ruled(sections);
            Check(solid.MassProperties.Volume > 1, UiText.StringTable.ali());
            // Probes every 23rd section below the last one, at 23, 46, 69 and 92, plus 115 on the
            // helix, each half a section before and after.
            for (int v = 23; v < count - 1; v += 23)
                foreach (double w in new[] { v - .5, v + .5 }) {
                SamplePath(w / (count - 1), wave, size, out Autodesk.AutoCAD.Geometry.Point3d point, out Autodesk.AutoCAD.Geometry.Vector3d normal, out Autodesk.AutoCAD.Geometry.Vector3d sideAxis, out Autodesk.AutoCAD.Geometry.Vector3d upAxis);
                // w lies halfway between sections floor(w) and floor(w) + 1; for w = 22.5 these
                // are sections 22 and 23.
                int index = (int)Math.Floor(w);
                using Autodesk.AutoCAD.Geometry.Plane plane = new Autodesk.AutoCAD.Geometry.Plane(point, normal);
                using Autodesk.AutoCAD.DatabaseServices.Region cut = solid.GetSection(plane);
                using var lowerRegion = SelleTra.RailSolidBuilder.RegionOf(sections[index]);
                using var upperRegion = SelleTra.RailSolidBuilder.RegionOf(sections[index + 1]);
                double expected = (lowerRegion.Area + upperRegion.Area) / 2;
                // Passes only if the plane normal to the path cuts the solid and the cut area is
                // within ±10% of the mean of the two neighbouring section areas.
                Check(cut != null && cut.Area > expected * .9 && cut.Area < expected * 1.1, UiText.StringTable.alJ() + v + UiText.StringTable.alj() + w + UiText.StringTable.aCz()); } }
        finally { foreach (var section in sections) section.Dispose(); } }
    [Autodesk.AutoCAD.Runtime.CommandMethod("JSDTESTSPLINEBENDS")]
    public void Run() {
        if (!Licensing.LicenseManager.CheckLicense()) return;
        Autodesk.AutoCAD.ApplicationServices.Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null) return;
        // stage is set before prompting, so a failure before the first RunBend is also labelled.
        checks = 0; stage = UiText.StringTable.alK(); try {
            System.Xml.Linq.XElement spline;
            // Pressing Enter without a pick (AllowNone) takes the built-in profile; any status
            // other than None or OK returns without running.
            Autodesk.AutoCAD.EditorInput.PromptEntityOptions options = new Autodesk.AutoCAD.EditorInput.PromptEntityOptions(UiText.StringTable.alk()) { AllowNone = true };
            options.SetRejectMessage(UiText.StringTable.alL());
            options.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Spline), false);
            options.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Ellipse), false);
            Autodesk.AutoCAD.EditorInput.PromptEntityResult result = document.Editor.GetEntity(options);
            if (result.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.None) {
                spline = DefaultSpline();
            } else if (result.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK) {
                using Autodesk.AutoCAD.DatabaseServices.Transaction transaction = document.Database.TransactionManager.StartTransaction();
                using Autodesk.AutoCAD.DatabaseServices.Curve curve = (Autodesk.AutoCAD.DatabaseServices.Curve)transaction.GetObject(result.ObjectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead).Clone();
                // Cloned so the transform acts on a copy, then mapped from world into current UCS
                // coordinates before capture.
                curve.TransformBy(document.Editor.CurrentUserCoordinateSystem.Inverse());
                spline = SelleTra.RailProfiles.Capture(curve, UiText.StringTable.all());
            } else return;
            stage = UiText.StringTable.alM(); RunBend(spline, false);
            stage = UiText.StringTable.alm(); RunBend(spline, true);
            stage = UiText.StringTable.alN(); RunBend(spline, false, true);
            stage = UiText.StringTable.aln(); RunBend(spline, true, true);
            // Reports how many checks ran.
            document.Editor.WriteMessage(UiText.StringTable.alO(), checks);
        } catch (System.Exception failure) { document.Editor.WriteMessage(UiText.StringTable.alo(), stage, failure.Message); } } }
