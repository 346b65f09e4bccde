/*
 * Converts between a set element's stored pitch offsets and an editable 2D polyline. Apply reads
 * the Pitch child's offset points and adds them, interpolated, to every development section of a
 * model. Capture compares the polyline with the set's stored signature: an unchanged polyline
 * returns false, a rigid translation only shifts the two base attributes, and any other edit is
 * validated and rewritten as offsets from the canonical flight profile. Both write paths end in
 * Baseline, so a later Capture of the same polyline is a no-op.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using NorvaRo;

using Stairs;

namespace SelleTra
{
    /// <summary>Canonical Pitch ⇄ 2D polyline round trip. The set's Pitch
    /// attribute is the canonical content; the polyline is its view. Two directions:
    /// - Apply (read-time): apply the stored offsets to the defined shape. A missing
    ///   attribute means the design shape.
    /// - Capture (write-time): reconcile the polyline vertices into the membership, compared
    ///   to the set's stored baseline signature; translation-only edits move the base,
    ///   other edits are stored as offsets.</summary>
    public static class LivePitch
    {
        /// <summary>
        /// Linear interpolation over points assumed sorted by X and needing at least two of them;
        /// the loop stops at the last segment, so an x beyond either end is extrapolated from the
        /// first or last segment. For (0,0),(10,5),(20,5) and x=15 it picks the segment from (10,5)
        /// to (20,5) and returns 5.
        /// </summary>
        static double Interpolate(List<Point2d> points, double x){
            int index=0;
            while (index+1 < points.Count-1 && points[index+1].X < x) index++;
            var start=points[index];
            var end=points[index+1];
            return start.Y + (end.Y-start.Y)*(x-start.X)/(end.X-start.X);
        }
        static List<Point2d> CanonicalProfile(Model model) {
            return Workflow.FlightVertices(model).Select(vertex => vertex.Point).ToList();
        }
        /// <summary>
        /// Encodes each vertex's X, Y and bulge with invariant culture; Capture later splits this
        /// text on ';' into rows and on ',' into fields, relying on that layout.
        /// </summary>
        public static string Signature(Polyline p)
        {
            return string.Join(UiText.StringTable.uG(), Enumerable.Range(0, p.NumberOfVertices)
                .Select(i => p.GetPoint2dAt(i).X.ToString(UiText.StringTable.GetCachedString707(), CultureInfo.InvariantCulture) + UiText.StringTable.va() + p.GetPoint2dAt(i).Y.ToString(UiText.StringTable.GetCachedString707(), CultureInfo.InvariantCulture) + UiText.StringTable.va() + p.GetBulgeAt(i).ToString(UiText.StringTable.GetCachedString707(), CultureInfo.InvariantCulture)));
        }
        public static void Baseline(XElement set, Polyline p)
        {
            set.SetAttributeValue(UiText.StringTable.TE(), Signature(p));
        }
        public static void Apply(Model m, XElement set)
        {
            var pitchElement=set.Element(UiText.StringTable.kH());
            if (pitchElement==null) return;
            // Offset X values are stored as fractions of the plan length and scaled back here, so
            // 0.5 with a plan length of 4000 becomes station 2000.
            var offsets=pitchElement.Elements(UiText.StringTable.Pd()).Select(o=>new Point2d(Workflow.ReadDouble(o,UiText.StringTable.SN(),0)*m.Plan.Length, Workflow.ReadDouble(o,UiText.StringTable.Sn(),0))).ToList();
            foreach (var section in m.Development.Sections)
            {
                var first=section.Points[0].X;
                var last=section.Points[^1].X;
                var original=section.Points.ToList();
                // The sorted set merges duplicate stations and keeps them ordered for Interpolate;
                // only offset stations strictly inside the section's range are added.
                var stations=new SortedSet<double>(original.Select(pt=>pt.X));
                foreach (var offset in offsets) if (offset.X>first&&offset.X<last) stations.Add(offset.X);
                // For a section (0,0),(10,5) with offsets (0,0),(5,0.2),(10,0), station 5 is
                // inserted and the result is (0,0),(5,2.7),(10,5).
                section.Points=stations.Select(s=>new Point2d(s, Interpolate(original,s)+Interpolate(offsets,s))).ToList();
            }
        }
        /// <summary>
        /// Validation failures in Capture are thrown before the set is modified, so a caught
        /// ArgumentException leaves the set unchanged; other exception types propagate.
        /// </summary>
        public static void CaptureOrDiscard(Database db,XElement set,Polyline pitch)
        {
            try { Capture(db,set,pitch); }
            catch(ArgumentException ex) { OverrideRecovery.Notice(UiText.StringTable.ug()+ex.Message+UiText.StringTable.uH()); }
        }
        public static bool Capture(Database db, XElement set, Polyline pitch)
        {
            var sig=Signature(pitch);
            // A signature equal to the stored baseline means the polyline was not edited since the
            // last Apply or Capture.
            if ((string)set.Attribute(UiText.StringTable.TE())==sig) return false;
            if (pitch.Closed) throw new ArgumentException(UiText.StringTable.uh());
            if (pitch.NumberOfVertices<2
                || Math.Abs(pitch.Elevation)>0.001
                || (pitch.Normal.GetNormal()-Vector3d.ZAxis).Length>0.001)
                throw new ArgumentException(UiText.StringTable.uh());
            var stored=(string)set.Attribute(UiText.StringTable.TE());
            if (stored!=null)
            {
                var rows=stored.Split(';').Select(row=>row.Split(',')).ToArray();
                if (rows.Length==pitch.NumberOfVertices)
                {
                    var dx=pitch.GetPoint2dAt(0).X-double.Parse(rows[0][0],CultureInfo.InvariantCulture);
                    var dy=pitch.GetPoint2dAt(0).Y-double.Parse(rows[0][1],CultureInfo.InvariantCulture);
                    bool prefix=true;
                    // Every vertex must move by the same dx and dy as vertex 0 within 0.001, with
                    // bulges unchanged, for the edit to count as a translation.
                    for (int i=0;i<rows.Length;i++)
                        if (Math.Abs(pitch.GetPoint2dAt(i).X-double.Parse(rows[i][0],CultureInfo.InvariantCulture)-dx)>0.001
                          ||Math.Abs(pitch.GetPoint2dAt(i).Y-double.Parse(rows[i][1],CultureInfo.InvariantCulture)-dy)>0.001
                          ||Math.Abs(pitch.GetBulgeAt(i)-double.Parse(rows[i][2],CultureInfo.InvariantCulture))>1e-10) prefix=false;
                    if (prefix)
                    {
                        // A translation is absorbed into the two base coordinates and leaves the
                        // stored offsets untouched.
                        set.SetAttributeValue(UiText.StringTable.GetString65(),Workflow.ReadDouble(set,UiText.StringTable.GetString65(),0)+dx);
                        set.SetAttributeValue(UiText.StringTable.GetString66(),Workflow.ReadDouble(set,UiText.StringTable.GetString66(),0)+dy);
                        Baseline(set,pitch);
                        return true;
                    }
                }
            }
            // Working on a copy without the Pitch element leaves the set itself untouched while
            // the model is read; the new offsets are measured against this model's profile.
            var copy=new XElement(set);
            if (copy.Element(UiText.StringTable.kH())!=null) copy.Element(UiText.StringTable.kH()).Remove();
            var m=Workflow.ReadModel(db,copy);
            try
            {
                var canonical=CanonicalProfile(m);
                var x=pitch.GetPoint2dAt(0).X;
                var y=Workflow.ReadDouble(set,UiText.StringTable.GetString66(),0);
                var baseX=Workflow.ReadDouble(set,UiText.StringTable.GetString65(),0);
                // When the first vertex moved horizontally, the vertical base is re-derived so
                // that vertex sits on the canonical start height plus the first stored offset.
                if (Math.Abs(x-baseX)>0.001)
                {
                    var q=canonical[0].Y;
                    // This reads the old Pitch element, which must happen before it is removed
                    // further down.
                    var r=set.Element(UiText.StringTable.kH());
                    if (r!=null) q+=Workflow.ReadDouble(r.Elements(UiText.StringTable.Pd()).First(),UiText.StringTable.Sn(),0);
                    y=pitch.GetPoint2dAt(0).Y-q;
                }
                // Vertices are made relative to the base point, and X is multiplied by the set's
                // direction sign.
                var p=Enumerable.Range(0,pitch.NumberOfVertices).Select(i=>new Point2d((pitch.GetPoint2dAt(i).X-x)*MirrorHelpers.GetDirectionSign(set),pitch.GetPoint2dAt(i).Y-y)).ToList();
                for (int i=0;i<p.Count;i++)
                {
                    if (Math.Abs(pitch.GetBulgeAt(i))>1e-10) throw new ArgumentException(UiText.StringTable.uI());
                    if (i>0 && p[i].X<=p[i-1].X) throw new ArgumentException(UiText.StringTable.ui());
                }
                // The polyline must end at the plan length within 0.01, because offsets are
                // normalised by that length.
                if (Math.Abs(p[^1].X-m.Plan.Length)>0.01) throw new ArgumentException(UiText.StringTable.uJ());
                if (set.Element(UiText.StringTable.kH())!=null) set.Element(UiText.StringTable.kH()).Remove();
                // Each vertex becomes an offset whose X is a fraction of the plan length and whose
                // Y is its height minus the canonical profile at that station, the inverse of what
                // Apply adds back.
                set.Add(new XElement(UiText.StringTable.kH(),p.Select(pt=>new XElement(UiText.StringTable.Pd(),new XAttribute(UiText.StringTable.SN(),pt.X/m.Plan.Length),new XAttribute(UiText.StringTable.Sn(),pt.Y-Interpolate(canonical,pt.X))))));
                set.SetAttributeValue(UiText.StringTable.GetString65(),x);
                set.SetAttributeValue(UiText.StringTable.GetString66(),y);
                Baseline(set,pitch);
                return true;
            }
            finally { if (m!=null) ((IDisposable)m).Dispose(); }
        }
    }
}
