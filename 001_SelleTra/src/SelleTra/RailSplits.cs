/*
 * Splits a rail's plan length into the stretches between balusters. Ranges finds the matching
 * product record and returns the whole length when there is none. Otherwise it gets baluster
 * placements from infill settings, handrail paths or offset centre profiles, and OpenRanges turns
 * the occupied widths into gaps. SolidRanges then stretches those gaps to meet halfway across each
 * baluster, so the pieces cover the length end to end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxteRo;
using NorvaRo;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Xml.Linq;
using Strings = UiText.StringTable;

namespace SelleTra
{
    public static class RailSplits
    {
        public static List<double[]> Ranges(Database db, Model model, XElement set)
        {
            // The product is the first live record whose attribute equals the set's, that has the
            // layers child, and whose boolean flag there is true. A missing flag reads as false.
            var product = LiveRecords.Read(db, Strings.GetCachedString524()).FirstOrDefault(item =>
                  (string)item.Attribute(Strings.GetCachedString546()) == (string)set.Attribute(Strings.GetString33()) && item.Element(Strings.GetCachedString545()) != null &&
                  Workflow.ReadBool(item.Element(Strings.GetCachedString545()), Strings.GetString1052(), false));

            if (product == null) return new List<double[]> { new double[] { 0, model.Plan.Length } };

            var layers = product.Element(Strings.GetCachedString545());
            // Each depth's width is the X extent of its shape, and the shape is disposed right
            // after measuring.
            var depths = product.Element(Strings.GetCachedString666()).Elements(Strings.GetCachedString662()).ToList().Select(depth =>
            {
                using (var outline = SectionInfills.Shape(depth))
                {
                    var extents = outline.GeometricExtents;
                    return extents.MaxPoint.X - extents.MinPoint.X;
                }
            }).ToArray();
            // Letters of the label attribute, or of its fallback, become zero-based indices by
            // subtracting 65, the code of 'A'. For example, "AC" gives 0 and 2; characters that
            // are not letters are dropped.
            var labels = ((string)layers.Attribute(Strings.GetCachedString640())
                ?? Strings.GetCachedString583())
                .ToUpperInvariant().Where(char.IsLetter).Select(letter => letter - 65).ToArray();

            if (TreadInfillLayout.IsInfillActive(layers))
            {
                // The layer index is cast to int, which truncates it, and it must address an entry
                // of depths.
                var layer = (int)Workflow.ReadDouble(layers, Strings.GetString1053(), 0);

                if (layer < 0 || layer >= depths.Length)
                    throw new ArgumentException(Strings.InvalidLayerMessage());

                return RailSplits.OpenRanges(model.Plan.Length, TreadInfillLayout.BuildBalusters(model, layers,
                    Workflow.ReadDouble(layers, Strings.StartOffsetAttributeName(), 0),
                    model.Plan.Length - Workflow.ReadDouble(layers, Strings.EndOffsetAttributeName(), 0), depths[layer], layer));
            }

            var shape = set.Element(Strings.GetString878());

            if (global::App.FieldReset.RailBuilder2.IsSideActive(shape, Strings.GetString1057()))
            {
                var carrierPaths = global::App.FieldReset.RailBuilder2.BuildHandrailPaths(model, set, Strings.GetString1057());

                // The handrail span runs from the smallest to the largest vertex X over all
                // carrier paths, clamped to the plan length. It is then narrowed by the start and
                // end offsets.
                var start = Math.Max(0, carrierPaths.Min(path => path.Vertices.Min(v => v.Point.X)));
                var end = Math.Min(model.Plan.Length, carrierPaths.Max(path => path.Vertices.Max(v => v.Point.X)));
                var layout = TreadInfillLayout.Seed(model, layers,
                    start + Workflow.ReadDouble(layers, Strings.StartOffsetAttributeName(), 0),
                    end - Workflow.ReadDouble(layers, Strings.EndOffsetAttributeName(), 0), depths, labels);

                return RailSplits.OpenRanges(model.Plan.Length, layout.Items.Where(x => x.IsBaluster));
            }

            var legOperation = Workflow.ReadBool(shape, Strings.GetString879(), true) ? Strings.GetString1056() : Strings.GetString896();
            var legProfile = RailProfiles.Centre(db, model, set, legOperation, false);
            var legWidth = RailProfiles.Depth(shape, legOperation);
            var outerProfile = RailProfiles.Centre(db, model, set, Strings.GetString1057(), false);
            var outerWidth = RailProfiles.Depth(shape, Strings.GetString1057());
            var legPath = Workflow.OffsetCurve(legProfile, legWidth / 2, false);
            var outerPath = Workflow.OffsetCurve(outerProfile, outerWidth / 2, true);

            // The span runs from the later of the two path starts to the earlier of the two ends,
            // so both paths are present across it. It is clamped to 0 and to the plan length.
            var pathStart = Math.Max(0, Math.Max(legPath[0].Point.X, outerPath[0].Point.X));
            var pathEnd = Math.Min(model.Plan.Length, Math.Min(legPath.Last().Point.X, outerPath.Last().Point.X));
            var seed = TreadInfillLayout.Seed(model, layers,
                pathStart + Workflow.ReadDouble(layers, Strings.StartOffsetAttributeName(), 0),
                pathEnd - Workflow.ReadDouble(layers, Strings.EndOffsetAttributeName(), 0), depths, labels);

            var balusters = seed.Items.Where(x => x.IsBaluster);
            return RailSplits.OpenRanges(model.Plan.Length, balusters);
        }

        /// <summary>
        /// Placements are sorted by station, and each covers station ± width/2. Any gap over 1E-3
        /// before a placement, and any tail after the last one, becomes a range. For example,
        /// length 1000 with width 40 at stations 300 and 700 gives [0,280], [320,680], [720,1000].
        /// </summary>
        static List<double[]> OpenRanges(double length, IEnumerable<Placement> placements)
        {
            var ranges = new List<double[]>();
            double cursor = 0;

            foreach (var placement in placements.OrderBy(item => item.Station))
            {
                var start = placement.Station - placement.Width / 2;
                var end = placement.Station + placement.Width / 2;

                if (start > cursor + 1E-3)
                    ranges.Add(new[] { cursor, start });

                cursor = end;
            }

            if (length > cursor + 1E-3)
                ranges.Add(new[] { cursor, length });

            return ranges;
        }

        public static List<double[]> SolidRanges(Database db, Model model, XElement set)
        {
            var ranges = Ranges(db, model, set);

            // A single range spanning the whole length is returned unchanged.
            if (ranges.Count == 1 && Math.Abs(ranges[0][0]) < 1E-3 && Math.Abs(ranges[0][1] - model.Plan.Length) < 1E-3)
                return ranges;

            var solids = new List<double[]>();

            for (var index = 0; index < ranges.Count; index++)
            {
                // Inner boundaries move to the midpoint of each occupied gap. The first range
                // starts at 0 or halfway to its start, and the last ends at the length or halfway
                // past its end. The example above becomes [0,300], [300,700], [700,1000].
                var start = index == 0 ? ranges[index][0] > 1E-3 ? ranges[index][0] / 2 : 0 : (ranges[index - 1][1] + ranges[index][0]) / 2;
                var end = index == ranges.Count - 1 ? ranges[index][1] < model.Plan.Length - 1E-3 ? (ranges[index][1] + model.Plan.Length) / 2 : model.Plan.Length : (ranges[index][1] + ranges[index + 1][0]) / 2;
                solids.Add(new[] { start, end });
            }

            return solids;
        }
    }
}
