/*
 * Places decorative infill fittings ("letters") along a development and works out where each
 * fitting sits. Height and Frame give the height and placement matrix at a station. Height reads
 * either the optional edge boundary or the development's pitch. Build parses the letter order with
 * Pool, reads the open and run limits from settings, and then does one of two things. With posts
 * or rounded corners present, it splits the range, trims clearances, cuts out baluster footprints
 * and packs each remaining stretch with GapLayout.Solve. Otherwise it packs the whole range in one
 * call. Dispose releases the edge boundary, and RecordHandlers2 simply pairs a read delegate with
 * a load delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using IxteRo;
using App.FieldReset;
using Stairs;
using static UiText.StringTable;
using Layout = IxteRo.Layout;

namespace SelleTra
{
    /// <summary>Lays out decorative infills in the clear gaps between posts and balusters of a development.</summary>
    public sealed class DecorativeInfills : System.IDisposable
    {
        readonly Database db;
        readonly XElement    set;
        readonly XElement            settings;
        readonly Model             model;
        readonly Development             pitch;
        /// <summary>
        /// Null unless the constructor's boolean option reads true. When set, Height reads from it
        /// instead of the pitch.
        /// </summary>
        readonly SectionInfills.InfillBoundary hand;


        public DecorativeInfills(Database database, XElement development, Model m, Development p, XElement options)
        {
            this.db = database;
            set = development;
            model = m;
            pitch = p;
            settings = options;
            if (Workflow.ReadBool(options, GetCachedString656(), false))
                hand = SectionInfills.Edge(db, set, GetString902(), false);
        }


        /// <summary>The infill edge height at a station, less the development's base offset.</summary>
        public double Height(double station)
        {
            // The edge is looked up at the station shifted by an offset read from the development.
            // Both branches subtract the same base offset, which defaults to 0.
            if (hand != null)
                return hand.At(Workflow.ReadDouble(set, GetString65(), 0) + station) - Workflow.ReadDouble(set, GetString66(), 0);
            return pitch.At(station).Y - Workflow.ReadDouble(set, GetString66(), 0);
        }


        /// <summary>Where an infill fitting is put: mapped onto the plan, it sits at the edge height,
        /// offset sideways from the plan line. Off the plan it sits on the development, mirrored when the development is.</summary>
        public Matrix3d Frame(double station, bool mapped)
        {
            double height = Height(station);
            if (!mapped)
            {
                // Adds the base offset back onto the height, so Y is the raw edge or pitch value
                // and X is the forward offset at the station.
                Matrix3d place = Matrix3d.Displacement(new Vector3d(MirrorHelpers.ForwardOffset(set, station), Workflow.ReadDouble(set, GetString66(), 0) + height, 0));
                if (!MirrorHelpers.IsMirroredElement(set)) return place;
                // With this product order, the X-flip acts on the fitting before the displacement,
                // so the offset itself is not mirrored.
                return place * Matrix3d.Mirroring(new Plane(Point3d.Origin, Vector3d.XAxis));
            }
            Point3d foot       = model.Plan.At(station);
            Vector3d along      = model.Plan.Tangent(station);
            along = new Vector3d(along.X, along.Y, 0).GetNormal();
            // The cross product with Z gives the horizontal perpendicular to the plan. Clockwise
            // flips its sign, so a positive setting shifts the fitting to the same side relative
            // to the winding.
            foot += along.CrossProduct(Vector3d.ZAxis) * (model.Clockwise ? -1 : 1) * Workflow.ReadDouble(set.Element(GetString878()), GetString876(), 0);
            // Maps local X to the flattened tangent, local Y to world up and local Z to their
            // cross product. The origin sits at BaseZ plus the height plus a settings offset.
            Matrix3d fit = Matrix3d.AlignCoordinateSystem(
                Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                new Point3d(foot.X, foot.Y, model.BaseZ + height + Workflow.ReadDouble(settings, GetCachedString654(), 0)),
                along, Vector3d.ZAxis, along.CrossProduct(Vector3d.ZAxis));
            return fit;
        }


        /// <summary>The letter pool. Blank, or letters separated by spaces, dashes or commas; letters past the pool's end are an error.</summary>
        public static int[] Pool(string value, int count)
        {
            List<int> order = new List<int>();
            string text = (value ?? GetString8()).ToUpperInvariant();
            foreach (char c in text)
            {
                if (char.IsWhiteSpace(c) || c == '-' || c == ',') continue;
                // Slot is the letter's position from A. For example, "b, a" with count 3 gives [1,
                // 0], and "D" with count 3 throws because slot 3 is out of range.
                int slot = c - 'A';
                if (slot < 0 || slot >= count)
                    throw new System.ArgumentException(oa());
                order.Add(slot);
            }
            // A pool with no letters means every type in order, e.g. count 3 gives [0, 1, 2].
            return order.Count == 0 ? Enumerable.Range(0, count).ToArray() : order.ToArray();
        }


        /// <summary>Sets the letters into the gaps between the posts.</summary>
        public Layout Build(IList<IxteRo.Infill> types)
        {
            int[] order = Pool((string)settings.Attribute(GetCachedString640()), types.Count);
            // The first setting counts only when its flag setting is nonzero; the second is always
            // added. The run end uses pitch.Run unless its own flag is nonzero.
            double open = (Workflow.ReadDouble(settings, GetCachedString644(), 0) == 0 ? 0 : Workflow.ReadDouble(settings, GetCachedString648(), 0)) + Workflow.ReadDouble(settings, GetCachedString642(), 0);
            double unit = Workflow.ReadDouble(settings, GetCachedString645(), 0) == 0 ? pitch.Run : Workflow.ReadDouble(settings, GetCachedString649(), 0);
            double run = unit + Workflow.ReadDouble(settings, GetCachedString643(), 0);
            double[] widths = types.Select(d => d.Width).ToArray();

            string postsId = (string)settings.Attribute(oB());
            // With no id attribute, the matching set is looked up; otherwise the first record
            // whose attribute equals the id is used, or null if none matches.
            XElement posts = string.IsNullOrEmpty(postsId) ? CornerReview.FindMatchingSet(db, set) : LiveRecords.Read(db, GetCachedString524()).FirstOrDefault(d => (string)d.Attribute(GetString33()) == postsId);
            List<StationPoint> axis = CornerReview.IsReviewRequired(set.Element(GetString878())) ? CornerReview.FindRoundedCorners(model) : new List<StationPoint>();
            if (axis.Count > 0 || posts != null)
            {
                Layout layout = new Layout();
                // Clearance is the setting (default 10) plus half the widest type, e.g. 10 + 40/2
                // = 30.
                double clear = Workflow.ReadDouble(set.Element(GetString878()), Oq(), 10) + widths.Max() / 2;
                List<Placement> balusters = new List<Placement>();
                if (posts != null)
                    balusters = BalustradeBuilder.CollectBalusters(db, posts, set);
                foreach (double[] span in PolylineMath.SplitSegments(open, run, axis.Select(d => d.Station)))
                {
                    // Only ends lying inside open..run, beyond the 0.001 tolerance, are pulled in.
                    // With open 0, run 1000 and clear 30, a span [0, 400] becomes [0, 370].
                    double from = span[0] + (span[0] > open + 0.001 ? clear : 0);
                    double to = span[1] - (span[1] < run - 0.001 ? clear : 0);
                    List<double[]> stretches = new List<double[]> { new double[] { from, to } };
                    foreach (Placement b in balusters)
                    {
                        double left = b.Station - b.Width / 2;
                        double right = b.Station + b.Width / 2;
                        List<double[]> remaining = new List<double[]>();
                        foreach (double[] stretch in stretches)
                        {
                            // A footprint that only touches or misses the stretch leaves it whole.
                            // Otherwise the stretch splits around it, e.g. [0, 370] minus a
                            // baluster at 100 of width 20 gives [0, 90] and [110, 370]. Pieces
                            // shorter than 0.001 are dropped.
                            if (right <= stretch[0] || left >= stretch[1]) { remaining.Add(stretch); continue; }
                            if (left > stretch[0] + 0.001) remaining.Add(new double[] { stretch[0], left });
                            if (right < stretch[1] - 0.001) remaining.Add(new double[] { right, stretch[1] });
                        }
                        stretches = remaining;
                    }
                    // Rotation restarts at each span but carries on across that span's stretches.
                    int start = 0;
                    foreach (double[] stretch in stretches)
                    {
                        try
                        {
                            // Rotates the order by the count already placed, e.g. [0, 1, 2] with
                            // start 4 skips one and gives [1, 2, 0].
                            int[] letters = order.Skip(start % order.Length).Concat(order.Take(start % order.Length)).ToArray();
                            // An end counts as bounded when it is inside the range or its setting
                            // equals 1. The further setting defaults to 95.
                            Layout packed = GapLayout.Solve(stretch[0], stretch[1], stretch[0] > open + 0.001 || Workflow.ReadDouble(settings, GetCachedString646(), 0) == 1, stretch[1] < run - 0.001 || Workflow.ReadDouble(settings, GetCachedString647(), 0) == 1, Workflow.ReadDouble(settings, GetCachedString641(), 95), widths, letters);
                            layout.Items.AddRange(packed.Items);
                            // The layout keeps the largest gap of any packed stretch.
                            layout.Gap = System.Math.Max(layout.Gap, packed.Gap);
                            start += packed.Items.Count;
                        }
                        catch (System.Exception problem)
                        {
                            // Without corners a failure aborts the build. With corners it is
                            // logged against the corner nearest the span start, and packing
                            // continues.
                            if (axis.Count == 0) throw;
                            StationPoint sole = axis.OrderBy(d => System.Math.Abs(d.Station - span[0])).First();
                            CornerReview.AddComponentEntry(set, sole, Kt(), problem.Message, false);
                        }
                    }
                }
                // Logged entries are saved once, after every span is processed.
                if (axis.Count > 0) CornerReview.SaveComponentEntries(db, set, Kt());
                return layout;
            }
            return GapLayout.Solve(open, run, Workflow.ReadDouble(settings, GetCachedString646(), 0) == 1, Workflow.ReadDouble(settings, GetCachedString647(), 0) == 1, Workflow.ReadDouble(settings, GetCachedString641(), 95), widths, order);
        }


        public void Dispose()
        {
            hand?.Dispose();
        }
    }



}

namespace Stairs
{
    /// <summary>
    /// Pairs a read delegate with a load delegate for an XElement; both are null until assigned.
    /// </summary>
    internal sealed class RecordHandlers2
    {
        internal Func<XElement> Read;
        internal Action<XElement> Load;
    }
}
