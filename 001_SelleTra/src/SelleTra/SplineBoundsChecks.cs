/*
 * A command that runs rail spline capture, recentring and placement end to end and reports the
 * outcome in the editor. It builds a Spline from an embedded profile and displaces it far from the
 * origin, then expects a captured width of 60 and depth of 38 and a curve centred on 0,0. It then
 * wraps the profile in a selection element and checks three things: RailProfiles.Selected rewrites
 * its width, Section centres the box on the insertion point, and width and depth swap once zQ is
 * 90. The first failed check throws and stops the rest.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.Xml.Linq;
using Licensing;

namespace SelleTra
{
    public class SplineBoundsChecks
    {
        /// <summary>
        /// Uses an absolute tolerance of 1e-6. The ArgumentException message carries the label, the
        /// actual value and the expected value for the catch in Run to print.
        /// </summary>
        private static void AssertClose(double actual, double expected, string label)
        {
            if (Math.Abs(actual - expected) > 1e-6) throw new ArgumentException(label + UiText.StringTable.GetCachedString678() + actual.ToString() + UiText.StringTable.GetCachedString354() + expected.ToString());
        }

        [CommandMethod("JSDTESTSPLINEBOUNDS")]
        public void Run()
        {
            // Returns silently when the license check fails or no document is active, since all
            // output goes through the document's Editor.
            if (!LicenseManager.CheckLicense()) return;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                XElement profile = XElement.Parse(UiText.StringTable.alI());
                using (Spline spline = SplineConverter.ToSpline(RailSplineData.Read(profile.Element(UiText.StringTable.aAm()))))
                {
                    // The large displacement means the expected width, depth and centring show the
                    // result does not depend on where the spline was drawn.
                    spline.TransformBy(Matrix3d.Displacement(new Vector3d(100000, 200000, 0)));
                    XElement captured = RailProfiles.Capture(spline, UiText.StringTable.alZ());
                    AssertClose((double)captured.Attribute(UiText.StringTable.GetCachedString534()), 60.0, UiText.StringTable.alz());
                    AssertClose((double)captured.Attribute(UiText.StringTable.GetString927()), 38.0, UiText.StringTable.aMA());
                    using (Curve curve = RailProfiles.Curve(captured))
                    {
                        Extents3d extents = SplineConverter.GetBounds(curve);
                        // When min plus max sums to zero on each axis, the box is centred on the
                        // origin.
                        AssertClose(extents.MinPoint.X + extents.MaxPoint.X, 0.0, UiText.StringTable.aMa());
                        AssertClose(extents.MinPoint.Y + extents.MaxPoint.Y, 0.0, UiText.StringTable.aMB());
                    }
                }
                // The width attribute starts at 61.8, so the next check shows that Selected
                // replaced it with the measured 60.
                XElement sel = new XElement(UiText.StringTable.GetString878(),
                    new XAttribute(UiText.StringTable.zQ(), 0), new XAttribute(UiText.StringTable.QU(), 0), new XAttribute(UiText.StringTable.GetString899(), 0), new XAttribute(UiText.StringTable.GetCachedString534(), 61.8),
                    new XElement(UiText.StringTable.GetString1040(), new XElement(UiText.StringTable.GetString896(), profile)));
                RailProfiles.Selected(sel, UiText.StringTable.GetString896());
                AssertClose((double)sel.Attribute(UiText.StringTable.GetCachedString534()), 60.0, UiText.StringTable.aMb());
                // Placed at (1000, 2000) along the world X and Y axes at scale 1, the box centre
                // should land on the insertion point.
                using (Curve curve = (Curve)RailProfiles.Section(sel, UiText.StringTable.GetString896(), new Point3d(1000, 2000, 0), Vector3d.XAxis, Vector3d.YAxis, 1.0))
                {
                    Extents3d box = SplineConverter.GetBounds(curve);
                    AssertClose((box.MinPoint.X + box.MaxPoint.X) / 2.0, 1000.0, UiText.StringTable.aMC());
                    AssertClose((box.MinPoint.Y + box.MaxPoint.Y) / 2.0, 2000.0, UiText.StringTable.aMc());
                    AssertClose(box.MaxPoint.X - box.MinPoint.X, 60.0, UiText.StringTable.aMD());
                }
                // With zQ at 90, the expected width and depth trade places, while the QU value of
                // 7 must come through Selected unchanged.
                sel.SetAttributeValue(UiText.StringTable.zQ(), 90);
                sel.SetAttributeValue(UiText.StringTable.QU(), 7);
                RailProfiles.Selected(sel, UiText.StringTable.GetString896());
                AssertClose((double)sel.Attribute(UiText.StringTable.GetCachedString534()), 38.0, UiText.StringTable.aMd());
                AssertClose((double)sel.Attribute(UiText.StringTable.GetString927()), 60.0, UiText.StringTable.aME());
                AssertClose((double)sel.Attribute(UiText.StringTable.QU()), 7.0, UiText.StringTable.aMe());
                doc.Editor.WriteMessage(UiText.StringTable.aMF());
            }
            catch (System.Exception ex)
            {
                // Any exception, including a failed assertion, ends the run, and its message is
                // printed after a string-table prefix.
                doc.Editor.WriteMessage(UiText.StringTable.aMf() + ex.Message);
            }
        }
    }
}
