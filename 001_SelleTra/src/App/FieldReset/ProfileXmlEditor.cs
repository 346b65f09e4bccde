/*
 * Builds and edits XML rail profiles, each a head outline that may hold a nested inner profile
 * under the child named by StringTable.aAA(). Profiles come from curves the user picks in the
 * drawing (PickProfileCurves, then CaptureWithOffset) or from an existing profile offset by a
 * distance (OffsetProfile). ReplaceSelectedRoute copies a stored inner element into a library
 * slot. Whenever an inner profile is nested under a head, VerifyDisjointRegions runs and throws
 * ArgumentException if the two loops touch or the inner one is not enclosed. Elements it produces
 * carry an "original" attribute set to true.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using SelleTra;
using Licensing;
using UiText;

namespace App.FieldReset
{
    internal static class ProfileXmlEditor
    {
        /// <summary>
        /// Walks two levels down: first the child named by StringTable.aAA(), then that child's
        /// child named by StringTable.GetString1058(). It returns null for a null profile, for a
        /// missing first-level child, and also when only the second-level child is missing.
        /// </summary>
        internal static XElement GetRouteElement(XElement profile)
        {
            return profile != null && profile.Element(StringTable.aAA()) != null
                ? profile.Element(StringTable.aAA()).Element(StringTable.GetString1058()) : null;
        }

        /// <summary>
        /// Every edit goes to a deep copy, so the caller's library is never changed. When the
        /// selected profile has no inner element, null is returned before any copy is made.
        /// </summary>
        internal static XElement ReplaceSelectedRoute(XElement library, string key)
        {
            XElement route = GetRouteElement(RailProfiles.Selected(library, key));
            if (route == null) return null;
            XElement copy = new XElement(library);
            XElement slot = copy.Element(StringTable.GetString1040()).Element(key);
            // Clearing the slot first means it ends up with exactly one child, the flagged copy of
            // the route.
            slot.RemoveNodes();
            XElement added = new XElement(route);
            added.SetAttributeValue("original", true);
            slot.Add(added);
            return copy;
        }

        /// <summary>
        /// Without a soffit, the result is just the captured head tagged with file. With a soffit,
        /// the soffit is captured as name + "_soffit". It is then passed to
        /// DimensionLabels.OffsetBy with the difference between the two bounding-box centres. For
        /// example, head X 0..100 and soffit X 30..50 give (30+50-0-100)/2 = -10, which is the
        /// soffit centre 40 minus the head centre 50.
        /// </summary>
        internal static XElement CaptureWithOffset(Curve head, Curve soffit, string name, string file)
        {
            XElement captured = RailProfiles.Capture(head, name);
            captured.SetAttributeValue(StringTable.yB(), file);
            captured.SetAttributeValue("original", true);
            if (soffit == null) return captured;
            // Compares the lowest Z of each curve's extents. A gap over 0.001 throws before
            // anything is nested.
            if (Math.Abs(head.GeometricExtents.MinPoint.Z - soffit.GeometricExtents.MinPoint.Z) > 0.001)
                throw new System.ArgumentException(
                    "The head and soffit profiles are not level with each other.");
            XElement inner = RailProfiles.Capture(soffit, name + "_soffit");
            Extents3d bA = SplineConverter.GetBounds(head);
            Extents3d bB = SplineConverter.GetBounds(soffit);
            DimensionLabels.OffsetBy(inner, (bB.MinPoint.X + bB.MaxPoint.X - bA.MinPoint.X - bA.MaxPoint.X) / 2,
                (bB.MinPoint.Y + bB.MaxPoint.Y - bA.MinPoint.Y - bA.MaxPoint.Y) / 2);
            captured.Add(new XElement(StringTable.aAA(), inner));
            // This must run after the Add, because the check reads the inner profile back through
            // GetRouteElement.
            VerifyDisjointRegions(captured);
            return captured;
        }

        /// <summary>
        /// Rebuilds both curves from the XML and checks two things: the curves must not intersect,
        /// and the inner region must lie wholly inside the head region. A profile with no inner
        /// element passes without checks.
        /// </summary>
        internal static void VerifyDisjointRegions(XElement profile)
        {
            XElement route = GetRouteElement(profile);
            if (route == null) return;
            using (Curve headCurve = RailProfiles.Curve(profile))
            using (Curve soffitCurve = RailProfiles.Curve(route))
            {
                Point3dCollection overlap = new Point3dCollection();
                // Any intersection point, whether touching or crossing, is rejected before the
                // area test.
                headCurve.IntersectWith(soffitCurve, Intersect.OnBothOperands, overlap, IntPtr.Zero, IntPtr.Zero);
                if (overlap.Count > 0)
                    throw new System.ArgumentException(
                        "The soffit lies against the head. Set the correct Offset by Y from the tread.");
                // The boolean operation alters cut and band, so they are clones; head and soffit
                // keep their areas for the comparison below.
                using (Region head = SelleTra.RailSolidBuilder.RegionOf(headCurve))
                using (Region soffit = SelleTra.RailSolidBuilder.RegionOf(soffitCurve))
                using (Region cut = (Region)head.Clone())
                using (Region band = (Region)soffit.Clone())
                {
                    double band_area = soffit.Area;
                    cut.BooleanOperation(BooleanOperationType.BoolIntersect, band);
                    // The intersection must equal the soffit area within max(0.0001, area × 1e-8).
                    // The soffit must also exceed 0.001 in area, and the head must be more than
                    // 0.001 larger. For example, a soffit of area 50 lying half outside leaves a
                    // cut area of 25, which throws.
                    if (band_area <= 0.001 || head.Area - band_area <= 0.001
                        || Math.Abs(cut.Area - band_area) > Math.Max(0.0001, band_area * 0.00000001))
                        throw new System.ArgumentException(
                            "The soffit must be one closed loop enclosed by its head.");
                }
            }
        }

        /// <summary>
        /// Works on a copy with any old inner element removed, the offset stored in the
        /// StringTable.QV() attribute, and the "original" flag set. When the StringTable.Qv()
        /// attribute equals StringTable.QW(), the inner element is built from attributes: the
        /// StringTable.GetCachedString697() value is reduced by offset, and two other values are
        /// copied, defaulting to 0. Otherwise the head curve itself is offset.
        /// </summary>
        internal static XElement OffsetProfile(XElement profile, double offset)
        {
            XElement copy = new XElement(profile);
            if (copy.Element(StringTable.aAA()) != null)
                copy.Element(StringTable.aAA()).Remove();
            copy.SetAttributeValue(StringTable.QV(), offset);
            copy.SetAttributeValue("original", true);
            if (DimensionLabels.NormalizeKind(copy) == StringTable.zg())
                copy.SetAttributeValue(StringTable.yB(), StringTable.GetString141());
            if ((string)copy.Attribute(StringTable.Qv()) == StringTable.QW())
            {
                XElement tread = new XElement(StringTable.GetString1058(),
                    new XAttribute(StringTable.GetCachedString533(), StringTable.aAf()),
                    new XAttribute(StringTable.Qv(), StringTable.QW()),
                    new XAttribute(StringTable.GetCachedString697(),
                        DimensionLabels.SubtractChecked(
                            SelleTra.Workflow.ReadDouble(copy, StringTable.GetCachedString697(), 0), offset)),
                    new XAttribute(StringTable.zM(), SelleTra.Workflow.ReadDouble(copy, StringTable.zM(), 0)),
                    new XAttribute(StringTable.zm(), SelleTra.Workflow.ReadDouble(copy, StringTable.zm(), 0)));
                copy.Add(new XElement(StringTable.aAA(), tread));
                VerifyDisjointRegions(copy);
                return copy;
            }
            // Only the curve branch needs a positive offset; the attribute branch above accepts
            // any value.
            if (offset <= 0) throw new System.ArgumentException("The offset must be greater than zero.");
            using (Curve curve = RailProfiles.Curve(copy))
                foreach (double distance in new[] { offset, -offset })
                    try
                    {
                        using (DBObjectCollection offsets = curve.GetOffsetCurves(distance))
                            foreach (DBObject candidate in offsets)
                                try
                                {
                                    // A result is accepted only when the offset yields exactly one
                                    // closed curve. Multi-piece results are disposed and skipped.
                                    if (candidate is Curve close && close.Closed && offsets.Count == 1)
                                        try
                                        {
                                            // Only the inner element of the fresh capture is kept,
                                            // and it is copied into copy. Its name comes from the
                                            // StringTable.GetCachedString533() attribute and its
                                            // file from NormalizeKind.
                                            XElement r = GetRouteElement(CaptureWithOffset(curve, close,
                                                (string)copy.Attribute(StringTable.GetCachedString533()),
                                                DimensionLabels.NormalizeKind(copy)));
                                            copy.Add(new XElement(StringTable.aAA(), new XElement(r)));
                                            VerifyDisjointRegions(copy);
                                            return copy;
                                        }
                                        catch (System.ArgumentException)
                                        {
                                            // Removes the partly added inner element so the next
                                            // candidate starts from a copy with none.
                                            if (copy.Element(StringTable.aAA()) != null)
                                                copy.Element(StringTable.aAA()).Remove();
                                        }
                                        catch (Autodesk.AutoCAD.Runtime.Exception) { }
                                }
                                finally
                                {
                                    // Every candidate is disposed, even an accepted one, because
                                    // its geometry already lives in the XML.
                                    candidate.Dispose();
                                }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { }
            // Reached when neither sign gives a single closed loop that passes every check.
            throw new System.ArgumentException(
                "An offset tread cannot be derived from this head profile.");
        }

        /// <summary>
        /// Returns null if the selection is cancelled. Selected curves are cloned into UCS
        /// coordinates, joined into loops, and sorted by region area. The largest loop becomes the
        /// head; the second becomes the soffit only when exactly two loops exist, and with three or
        /// more only the head is captured. Clones and joined loops are disposed in the finally
        /// blocks after the XML has been captured.
        /// </summary>
        internal static XElement PickProfileCurves(string name, string file)
        {
            Autodesk.AutoCAD.ApplicationServices.Document adoc = Application.DocumentManager.MdiActiveDocument;
            PromptSelectionResult selection = adoc.Editor.GetSelection(new PromptSelectionOptions
            {
                MessageForAdding = "Select closed rail profile(s)"
            }, new SelectionFilter(new[] { new TypedValue(0, "ARC,CIRCLE,ELLIPSE,LINE,LWPOLYLINE,SPLINE") }));
            if (selection.Status != PromptStatus.OK) return null;
            var curves = new System.Collections.Generic.List<Curve>();
            try
            {
            using (var transaction = adoc.Database.TransactionManager.StartTransaction())
                foreach (ObjectId id in selection.Value.GetObjectIds())
                {
                    Curve src = transaction.GetObject(id, OpenMode.ForRead) as Curve;
                    // A non-curve object aborts the whole pick; clones made so far are still
                    // disposed by the outer finally.
                    if (src == null) throw new System.ArgumentException("Select only profile curves");
                    Curve curve = (Curve)src.Clone();
                    // The clone is listed before TransformBy, so it is disposed even if the
                    // transform throws.
                    curves.Add(curve);
                    curve.TransformBy(adoc.Editor.CurrentUserCoordinateSystem.Inverse());
                }
            var regions = SplineConverter.JoinCurves(curves);
            try
            {
                var closed = regions.OrderByDescending(loop => {
                        using (Region bb = SelleTra.RailSolidBuilder.RegionOf(loop)) return bb.Area;
                    }).ToList();
                return CaptureWithOffset(closed[0], closed.Count == 2 ? closed[1] : null, name, file);
            }
            finally
            {
                foreach (Curve disposable in regions) disposable.Dispose();
            }
            }
            finally
            {
                foreach (Curve curve in curves) curve.Dispose();
            }
        }
    }
}
