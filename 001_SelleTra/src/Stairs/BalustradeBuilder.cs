/*
 * Lays out balusters along a stair's plan path, splitting the run at rounded corners so that each
 * span between corners is filled on its own, then checks the result around those corners.
 * RunInTransaction gathers corner stations from the model and the handrail joints, runs a caller's
 * action inside a transaction when corners exist, and on failure logs the error against each
 * corner. BuildLayout trims each span by corner clearances, fills it with TreadInfillLayout or by
 * gap filling, and can place a post at overridden corners. ReportCorners and
 * CheckCornerIntersections then inspect the neighbours of each corner, drop clashing placements
 * and log entries through CornerReview. The private helpers turn shapes into plan-space point
 * lists for those checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using App.FieldReset;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using IxteRo;
using SelleTra;
using UiText;
using Layout = IxteRo.Layout;

namespace Stairs
{
    /// <summary>
    /// Keeps no state of its own; every method works only on the database, XML set, model and
    /// layout passed to it.
    /// </summary>
    internal static class BalustradeBuilder
    {
        internal static void RunInTransaction(Database database,
            XElement element,
            Action action)
        {
            // The set is looked up by an attribute of the element, and it must be read before the
            // model, which is built from it.
            var set = Workflow.ReadSet(database, (string)element.Attribute(StringTable.GetCachedString546()));

            List<StationPoint> corners;
            using (Model model = Workflow.ReadModel(database, set))
            {
                // The corner list starts with the rounded corners only when the rails element asks
                // for review; otherwise it starts empty and only handrail joints can fill it.
                corners = CornerReview.IsReviewRequired(set.Element(StringTable.GetString878())) ? CornerReview.FindRoundedCorners(model) : new List<StationPoint>();
                if (HandrailBuilder.HasNoFlag(set.Element(StringTable.GetString878())) && Workflow.ReadBool(set.Element(StringTable.GetString878()), StringTable.GetString1483(), true))
                {
                    // Joints come from a handrail route over the whole plan, station 0 to the plan
                    // length. A deep copy of the set is passed, so route building works on its own
                    // copy of the XML.
                    foreach (ArcFitting2.ArcJoint joint in HandrailDesign.BuildRoutePaths(model, new XElement(set), 0, model.Plan.Length, false).Joints)
                    {
                        // A joint is added only if no corner already lies within 0.001 of it. For
                        // example, a joint at 1200.0004 is skipped when a corner sits at 1200.
                        if (!corners.Any(corner => Math.Abs(corner.Station - joint.Station) < 0.001))
                        {
                            // The station is formatted with the invariant culture, so the key text
                            // does not change with the user's locale.
                            corners.Add(new StationPoint { Station = joint.Station, Key = StringTable.GetString1484() + joint.Station.ToString(StringTable.GetCachedString707(), CultureInfo.InvariantCulture) });
                        }
                    }
                }
            }

            // With no corners, the action runs without a transaction of its own, and any exception
            // it throws reaches the caller unhandled.
            if (corners.Count == 0) { action(); return; }
            try
            {
                // If the action throws, the transaction is disposed without Commit, so AutoCAD
                // rolls back what the action changed.
                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    action();
                    transaction.Commit();
                }
            }
            catch (Exception error)
            {
                // The set is read again from the database instead of reusing the object read
                // before the action ran.
                set = Workflow.ReadSet(database, (string)element.Attribute(StringTable.GetCachedString546()));
                string source = StringTable.GetString1485() + (string)element.Attribute(StringTable.GetString33());
                // Entries earlier stored under this source are cleared first, so a repeated
                // failure replaces its entries instead of adding to them.
                CornerReview.RemoveComponentEntries(set, source);
                foreach (StationPoint corner in corners)
                {
                    // Each corner gets an entry carrying the same error text, because the failure
                    // cannot be tied to a single corner.
                    CornerReview.AddComponentEntry(set, corner, source, StringTable.GetString1486() + error.Message, false);
                }

                CornerReview.SaveComponentEntries(database, set, source);
                // The error is also written to the editor of the active document, and the
                // exception is not rethrown.
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(StringTable.GetString1487() + error.Message);
            }
        }

        /// <summary>
        /// Builds the layout for stations start to end. Corner stations split the range into spans,
        /// each span is filled separately, and the results are merged. Placements from the seed,
        /// and the shared sequence counter, keep the baluster pattern consistent across spans.
        /// </summary>
        internal static Layout BuildLayout(Model model,
            XElement set,
            XElement template,
            double start,
            double end,
            double[] widths,
            int[] sequence,
            bool ownsCornerPosts)
        {
            List<StationPoint> corners = CornerReview.FindRoundedCorners(model);
            Layout layout = new Layout();
            XElement rails = set.Element(StringTable.GetString878());
            // The post width defaults to 40 and the clearance to 10 when the rails element does
            // not give them.
            double postWidth = Workflow.ReadDouble(rails, StringTable.GetString1488(), 40.0);
            double clearance = Workflow.ReadDouble(rails, StringTable.GetString1489(), 10.0);
            // The post type comes from the rails element when a flag there equals 1, and from the
            // template otherwise. It is clamped to a valid index of widths: with three widths, 5
            // becomes 2 and -1 becomes 0.
            int postType = Math.Max(0, Math.Min(widths.Length - 1, (int)Workflow.ReadDouble(rails, StringTable.GetString1490(), 0.0) == 1
                ? (int)Workflow.ReadDouble(rails, StringTable.GetString1491(), 0.0)
                : (int)Workflow.ReadDouble(template, StringTable.GetString1053(), 0.0)));
            // The counter is passed by ref through every FillGaps call, so the width sequence
            // continues from span to span instead of restarting.
            int next = 0;
            // The seed covers the whole range once; each span later keeps only the seed balusters
            // that fit entirely inside it.
            Layout seed = TreadInfillLayout.Seed(model, template, start, end, widths, sequence);
            // The spans are the intervals between start, end and each corner station; a span end
            // that matches a corner within 0.001 is trimmed below.
            foreach (double[] span in PolylineMath.SplitSegments(start, end, corners.Select(corner => corner.Station)))
            {
                StationPoint startCorner = corners.FirstOrDefault(corner => Math.Abs(corner.Station - span[0]) < 0.001);
                StationPoint endCorner = corners.FirstOrDefault(corner => Math.Abs(corner.Station - span[1]) < 0.001);
                // A span end at an overridden corner is pulled in by half the post width plus the
                // clearance (40/2+10=30). At other corners it is pulled in by the larger of the
                // clearance and half the widest baluster: widths {30,50} give max(10,25)=25. Span
                // ends with no corner stay as they are.
                double low = span[0] + (startCorner == null ? 0 : CornerReview.IsCornerOverridden(rails, startCorner)
                    ? postWidth / 2.0 + clearance
                    : Math.Max(clearance, widths.Max() / 2.0));
                double high = span[1] - (endCorner == null ? 0 : CornerReview.IsCornerOverridden(rails, endCorner)
                    ? postWidth / 2.0 + clearance
                    : Math.Max(clearance, widths.Max() / 2.0));
                try
                {
                    // A span trimmed to nothing gets an entry on each corner that bounds it and
                    // adds no placements.
                    if (high - low < 0.001)
                    {
                        if (startCorner != null) CornerReview.AddComponentEntry(set, startCorner, StringTable.GetString1492(), StringTable.GetString1493(), false);
                        if (endCorner != null) CornerReview.AddComponentEntry(set, endCorner, StringTable.GetString1492(), StringTable.GetString1493(), false);
                        continue;
                    }

                    // The span's copy of the template carries low as its start offset and the
                    // distance from high to the plan end as its end offset.
                    XElement spanTemplate = new XElement(template);
                    spanTemplate.SetAttributeValue(StringTable.GetString1494(), low);
                    spanTemplate.SetAttributeValue(StringTable.GetString1495(), model.Plan.Length - high);
                    Layout spanLayout = new Layout();
                    // A seed baluster at station 100 with width 20 is kept only if 90 >= low -
                    // 0.001 and 110 <= high + 0.001.
                    spanLayout.Items.AddRange(seed.Items.Where(placement => placement.IsBaluster && placement.Station - placement.Width / 2.0 >= low - 0.001 && placement.Station + placement.Width / 2.0 <= high + 0.001));
                    if (TreadInfillLayout.Enabled(spanTemplate))
                    {
                        // The tread-infill builder receives the kept seed balusters and returns
                        // the layout that replaces them.
                        spanLayout = TreadInfillLayout.Build(model, spanTemplate, low, high, widths, sequence, spanLayout);
                    }
                    else
                    {
                        // The largest allowed gap defaults to 95 when the span template does not
                        // set it.
                        FillGaps(spanLayout, low, high, Workflow.ReadDouble(spanTemplate, StringTable.GetCachedString641(), 95.0), widths, sequence, ref next);
                    }

                    layout.Items.AddRange(spanLayout.Items);
                    // The merged gap is the largest gap of any span. For the nosing offset, the
                    // last span that reports one wins.
                    layout.Gap = Math.Max(layout.Gap, spanLayout.Gap);
                    if (spanLayout.NosingOffset.HasValue) layout.NosingOffset = spanLayout.NosingOffset;
                }
                catch (Exception error)
                {
                    if (startCorner != null) CornerReview.AddComponentEntry(set, startCorner, StringTable.GetString1492(), error.Message, false);
                    if (endCorner != null) CornerReview.AddComponentEntry(set, endCorner, StringTable.GetString1492(), error.Message, false);
                }
            }

            // Posts are added only when this call owns corner posts, the corner lies within
            // start..end inclusive, and the corner is overridden.
            foreach (StationPoint corner in corners.Where(point => ownsCornerPosts && point.Station >= start && point.Station <= end && CornerReview.IsCornerOverridden(rails, point)))
            {
                double pad = widths[postType] / 2.0;
                // Placements crowding the post are removed. With a post width of 40 (pad 20) and a
                // clearance of 10, a baluster of width 20 whose centre is 35 from the corner is
                // removed, since 35 < 10+20+10-0.001.
                layout.Items.RemoveAll(placement => Math.Abs(placement.Station - corner.Station) < placement.Width / 2.0 + pad + clearance - 0.001);
                layout.Items.Add(new Placement
                {
                    Station = corner.Station,
                    Width = widths[postType],
                    Type = postType,
                    IsBaluster = (int)Workflow.ReadDouble(rails, StringTable.GetString1490(), 0.0) != 1,
                    Key = StringTable.GetString1496() + corner.Key
                });
            }

            // Spans arrive in station order, but posts are appended at the end, so the final sort
            // restores station order.
            layout.Items.Sort((left, right) => left.Station.CompareTo(right.Station));
            return layout;
        }

        /// <summary>
        /// Fills each free interval between the existing balusters, in station order, by calling
        /// BalustradeSpacing, then fills the tail up to end.
        /// </summary>
        private static void FillGaps(Layout layout,
            double start,
            double end,
            double maxGap,
            double[] widths,
            int[] sequence,
            ref int next)
        {
            double cursor = start;
            // ToArray takes a snapshot first, because PlaceItems adds to layout.Items during the
            // loop and changing a List while enumerating it throws.
            foreach (Placement placement in layout.Items
                .Where(item => item.IsBaluster)
                .OrderBy(item => item.Station)
                .ToArray())
            {
                // The interval ends at the next baluster's left edge, but never beyond end.
                double limit = Math.Min(end, placement.Station - placement.Width / 2.0);
                BalustradeSpacing.PlaceItems(layout, cursor, limit, maxGap, widths, sequence, ref next);

                // Max keeps the cursor from moving backwards when existing balusters overlap one
                // another.
                cursor = Math.Max(cursor, placement.Station + placement.Width / 2.0);
            }

            BalustradeSpacing.PlaceItems(layout, cursor, end, maxGap, widths, sequence, ref next);
        }

        /// <summary>
        /// For each rounded corner, first tests the nearest balusters on either side for clearance,
        /// then tests each neighbour against the corner post, or the two neighbours against each
        /// other. Clashing placements are removed from the layout and every finding is logged under
        /// a source built from the name.
        /// </summary>
        internal static void ReportCorners(Database database,
            Model model,
            XElement set,
            XElement template,
            Layout layout,
            List<XElement> shapes,
            string name)
        {
            string source = StringTable.GetString1485() + name;
            CornerReview.RemoveComponentEntries(set, source);
            foreach (StationPoint corner in CornerReview.FindRoundedCorners(model))
            {
                // The baluster list is rebuilt for each corner, because removals made at an
                // earlier corner change layout.Items.
                Placement[] balusters = layout.Items
                    .Where(placement => placement.IsBaluster)
                    .OrderBy(placement => placement.Station)
                    .ToArray();
                Placement before = balusters.LastOrDefault(placement => placement.Station < corner.Station - 0.001);
                Placement after = balusters.FirstOrDefault(placement => placement.Station > corner.Station + 0.001);
                double clearance = Workflow.ReadDouble(set.Element(StringTable.GetString878()), StringTable.GetString1489(), 10.0);
                // A quick filter avoids building shapes when the neighbours are far apart. With
                // widths 20 and 20 and a clearance of 10, shapes are built only if the two
                // distances to the corner sum to less than 2*(20+20+10)=100.
                if (before != null && after != null && Math.Abs(before.Station - corner.Station) + Math.Abs(after.Station - corner.Station) < 2 * (before.Width + after.Width + clearance))
                {
                    using (Curve beforeShape = PlaceInfillShape(model, set, shapes[before.Type], before.Station))
                    using (Curve afterShape = PlaceInfillShape(model, set, shapes[after.Type], after.Station))
                    {
                        if (PolylineMath.PolygonClearance(SampleOutline(beforeShape), SampleOutline(afterShape)) < clearance - 0.001)
                        {
                            // The baluster farther from the corner is removed; on equal distances,
                            // the one after the corner goes.
                            Placement farther = Math.Abs(before.Station - corner.Station) <= Math.Abs(after.Station - corner.Station) ? after : before;
                            layout.Items.Remove(farther);
                            CornerReview.AddComponentEntry(set, corner, source, StringTable.GetString1497() + clearance.ToString(StringTable.GetString346()) + StringTable.GetString1498(), false);
                        }
                    }
                }

                // This second pass looks at every placement, posts included, because balusters may
                // have been removed just above.
                Placement previous = layout.Items.Where(placement => placement.Station < corner.Station - 0.001).OrderByDescending(placement => placement.Station).FirstOrDefault();
                Placement following = layout.Items.Where(placement => placement.Station > corner.Station + 0.001).OrderBy(placement => placement.Station).FirstOrDefault();
                // The post is found by the same key prefix plus corner key that BuildLayout gives
                // it.
                Placement post = layout.Items.FirstOrDefault(placement => placement.Key == StringTable.GetString1496() + corner.Key);
                // The middle shape is the post's own type when a post exists. Otherwise it is a
                // picked corner record, but only for overridden corners.
                XElement postShape = post == null
                    ? (CornerReview.IsCornerOverridden(set.Element(StringTable.GetString878()), corner)
                        ? CornerReview.PickCornerRecord(database, set)
                        : null)
                    : shapes[post.Type];
                Tuple<Placement, XElement> left = previous == null ? null : Tuple.Create(previous, shapes[previous.Type]);
                Tuple<Placement, XElement> right = following == null ? null : Tuple.Create(following, shapes[following.Type]);
                // Without a post placement, a placement at the corner station stands in for the
                // picked record's shape.
                Tuple<Placement, XElement> middle = postShape == null ? null : Tuple.Create(post ?? new Placement { Station = corner.Station }, postShape);
                // With no middle shape, the left and right neighbours form one pair; with one,
                // each neighbour is paired with the middle.
                foreach (Tuple<Placement, XElement>[] pair in middle == null
                    ? new[]
                    {
                        new[] { left, right }
                    }
                    : new[]
                    {
                        new[] { left, middle },
                        new[] { middle, right }
                    })
                {
                    // A corner missing a neighbour on either side gets an entry and no shape
                    // tests.
                    if (pair[0] == null || pair[1] == null)
                    {
                        CornerReview.AddComponentEntry(set, corner, source, StringTable.GetString1499(), false);
                        continue;
                    }

                    using (Curve firstShape = PlaceInfillShape(model, set, pair[0].Item2, pair[0].Item1.Station))
                    using (Curve secondShape = PlaceInfillShape(model, set, pair[1].Item2, pair[1].Item1.Station))
                    {
                        Point3dCollection hits = new Point3dCollection();
                        // Only whether any intersection points were collected matters; their
                        // positions are not used.
                        firstShape.IntersectWith(secondShape, Intersect.OnBothOperands, hits, IntPtr.Zero, IntPtr.Zero);
                        if (hits.Count > 0)
                        {
                            // When the middle is the second item, the first item is removed;
                            // otherwise the second item is. So the middle is never removed, and in
                            // a left-right pair the right one goes.
                            Placement removed = middle != null && pair[1].Item1 == middle.Item1 ? pair[0].Item1 : pair[1].Item1;
                            layout.Items.Remove(removed);
                            CornerReview.AddComponentEntry(set, corner, source, StringTable.GetString1500(), false);
                            continue;
                        }

                        double gap = PolylineMath.PolygonClearance(SampleOutline(firstShape), SampleOutline(secondShape));
                        // Shapes closer than 0.001 count as touching and are handled like a
                        // crossing.
                        if (gap < 0.001)
                        {
                            Placement removed = middle != null && pair[1].Item1 == middle.Item1 ? pair[0].Item1 : pair[1].Item1;
                            layout.Items.Remove(removed);
                            CornerReview.AddComponentEntry(set, corner, source, StringTable.GetString1501(), false);
                            continue;
                        }

                        // A gap wider than the allowed gap (default 95) plus 0.01 is only
                        // reported; nothing is removed.
                        if (gap > Workflow.ReadDouble(template, StringTable.GetCachedString641(), 95.0) + 0.01)
                        {
                            CornerReview.AddComponentEntry(set, corner, source, StringTable.GetString1502() + gap.ToString(StringTable.GetString346()) + StringTable.GetString1503() + Workflow.ReadDouble(template, StringTable.GetCachedString641(), 95.0).ToString(StringTable.GetString346()) + StringTable.GetCachedString674(), false);
                        }
                    }
                }
            }

            CornerReview.SaveComponentEntries(database, set, StringTable.GetString1492());
        }

        /// <summary>
        /// Rebuilds baluster placements from drawn entities whose handles are listed under a child
        /// element of the set. Only entities that resolve, are not erased and match the set's
        /// attribute are used.
        /// </summary>
        internal static List<Placement> CollectBalusters(Database database,
            XElement set,
            XElement template)
        {
            List<Placement> placements = new List<Placement>();
            if (set == null || set.Element(StringTable.GetString61()) == null)
            {
                return placements;
            }

            // The width defaults to 40 and changes only when an entity on the width layer appears.
            // A line therefore takes the width of the last such entity listed before it, so the
            // order of the list matters.
            double width = 40.0;
            // The transaction is only read from and is never committed.
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                foreach (XElement item in set.Element(StringTable.GetString61()).Elements())
                {
                    ObjectId id;
                    try
                    {
                        // A handle that fails to resolve raises an AutoCAD exception and is
                        // skipped.
                        id = LiveRecords.Resolve(database, item.Value);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        continue;
                    }

                    if (id.IsNull || id.IsErased)
                    {
                        continue;
                    }

                    if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity || !LiveRemove.HasMatchingValue(transaction, entity, StringTable.GetCachedString523(), (string)set.Attribute(StringTable.GetString33()), false))
                    {
                        continue;
                    }

                    if (entity.Layer == StringTable.GetString911())
                    {
                        Extents3d extents = entity.GeometricExtents;
                        width = extents.MaxPoint.X - extents.MinPoint.X;
                    }

                    if (entity is Line line && entity.Layer == StringTable.GetString912())
                    {
                        // The station comes from the line's start X, mapped back through the
                        // template's mirror offset.
                        placements.Add(new Placement
                        {
                            Station = MirrorHelpers.ReverseOffset(template, line.StartPoint.X),
                            Width = width,
                            IsBaluster = true
                        });
                    }
                }
            }

            return placements;
        }

        /// <summary>
        /// Runs the same corner checks as ReportCorners, but with bounding-box outlines of each
        /// infill type's entities instead of profile curves. A clash removes a neighbour and each
        /// finding is logged.
        /// </summary>
        internal static void CheckCornerIntersections(Database database,
            Model model,
            XElement set,
            XElement template,
            Layout layout,
            IList<Infill> types,
            string name)
        {
            string source = StringTable.GetString1504() + name;
            CornerReview.RemoveComponentEntries(set, source);
            // The cache maps an infill type index to its extents and is shared across every corner
            // in this call.
            Dictionary<int, double[]> outlines = new Dictionary<int, double[]>();
            foreach (StationPoint corner in CornerReview.FindRoundedCorners(model))
            {
                Placement before = layout.Items.Where(placement => placement.Station < corner.Station - 0.001).OrderByDescending(placement => placement.Station).FirstOrDefault();
                Placement after = layout.Items.Where(placement => placement.Station > corner.Station + 0.001).OrderBy(placement => placement.Station).FirstOrDefault();
                // Every placement counts here, not only balusters. A corner missing a neighbour on
                // either side is logged and skipped.
                if (before == null || after == null)
                {
                    CornerReview.AddComponentEntry(set, corner, source, StringTable.GetString1505(), false);
                    continue;
                }

                List<double[]> beforeOutline = OutLine(outlines, before, database, types, model, set);
                List<double[]> afterOutline = OutLine(outlines, after, database, types, model, set);
                XElement postShape = CornerReview.IsCornerOverridden(set.Element(StringTable.GetString878()), corner) ? CornerReview.PickCornerRecord(database, set) : null;
                List<Tuple<List<double[]>, List<double[]>>> pairs = [];
                if (postShape == null)
                {
                    pairs.Add(Tuple.Create(beforeOutline, afterOutline));
                }
                else
                {
                    using (Curve shape = PlaceInfillShape(model, set, postShape, corner.Station))
                    {
                        // The post outline is sampled from a shape placed at the corner station
                        // and is tested against both neighbours.
                        List<double[]> postOutline = SampleOutline(shape);
                        pairs.Add(Tuple.Create(beforeOutline, postOutline));
                        pairs.Add(Tuple.Create(postOutline, afterOutline));
                    }
                }

                foreach (Tuple<List<double[]>, List<double[]>> pair in pairs)
                {
                    double gap = PolylineMath.PolygonClearance(pair.Item1, pair.Item2);
                    if (gap <= 0.001)
                    {
                        // The list is compared by reference: the pair (before, after) and the pair
                        // (before, post) remove before, while the pair (post, after) removes
                        // after.
                        layout.Items.Remove(pair.Item1 == beforeOutline ? before : after);
                        CornerReview.AddComponentEntry(set, corner, source, StringTable.GetString1506(), false);
                        continue;
                    }

                    // A gap wider than the allowed gap (default 95) plus 0.01 is only reported.
                    if (gap > Workflow.ReadDouble(template, StringTable.GetCachedString641(), 95.0) + 0.01)
                    {
                        CornerReview.AddComponentEntry(set, corner, source, StringTable.GetString1507() + gap.ToString(StringTable.GetString346()) + StringTable.GetString1508(), false);
                    }
                }
            }

            CornerReview.SaveComponentEntries(database, set, StringTable.GetString1079());
        }

        /// <summary>
        /// Returns the four corners of a type's bounding box, placed in plan coordinates at the
        /// placement's station. The extents of each type are computed once and cached.
        /// </summary>
        private static List<double[]> OutLine(Dictionary<int, double[]> outlines, Placement placement, Database database, IList<Infill> types, Model model, XElement set)
        {
            if (!outlines.TryGetValue(placement.Type, out double[] extents))
            {
                // Extents hold minX, maxX, minZ and maxZ. They start at the extreme values, so the
                // first entity sets them.
                extents = new double[] { double.MaxValue, double.MinValue, double.MaxValue, double.MinValue };
                List<Entity> entities = Store.Entities(database, types[placement.Type]);
                try
                {
                    foreach (Entity entity in entities)
                    {
                        Extents3d bounds = entity.GeometricExtents;
                        extents[0] = Math.Min(extents[0], bounds.MinPoint.X);
                        extents[1] = Math.Max(extents[1], bounds.MaxPoint.X);
                        extents[2] = Math.Min(extents[2], bounds.MinPoint.Z);
                        extents[3] = Math.Max(extents[3], bounds.MaxPoint.Z);
                    }
                }
                finally
                {
                    // The entities are disposed in finally, so they are released even when reading
                    // extents throws.
                    foreach (Entity entity in entities)
                    {
                        entity.Dispose();
                    }
                }

                outlines.Add(placement.Type, extents);
            }

            Point3d origin = model.Plan.At(placement.Station);
            Vector3d tangent = model.Plan.Tangent(placement.Station);
            tangent = new Vector3d(tangent.X, tangent.Y, 0).GetNormal();
            // Crossing the tangent with Z gives the right-hand side of the tangent:
            // (1,0,0)×(0,0,1)=(0,-1,0). The rail offset is applied along it, with the sign flipped
            // for clockwise plans.
            Vector3d across = tangent.CrossProduct(Vector3d.ZAxis);
            origin += across * (model.Clockwise ? -1 : 1) * Workflow.ReadDouble(set.Element(StringTable.GetString878()), StringTable.GetString876(), 0.0);
            double[][] box =
            {
                [extents[0], extents[2]],
                [extents[1], extents[2]],
                [extents[1], extents[3]],
                [extents[0], extents[3]]
            };
            // Local X runs along the tangent and local Z runs across it, so a box corner (x, z)
            // maps to origin + tangent·x + across·z, keeping only X and Y.
            return box.Select(point => origin + tangent * point[0] + across * point[1]).Select(point => new[] { point.X, point.Y }).ToList();
        }

        /// <summary>
        /// Samples a curve into 2D points at 256 evenly spaced parameters, from the start up to
        /// just before the end. For a polyline, each vertex parameter is added so that corners fall
        /// exactly on a sample. SortedSet removes duplicate parameters and keeps the points in
        /// order.
        /// </summary>
        private static List<double[]> SampleOutline(Curve curve)
        {
            SortedSet<double> parameters = new SortedSet<double>();
            for (int step = 0; step < 256; step++)
            {
                parameters.Add(curve.StartParam + (curve.EndParam - curve.StartParam) * step / 256.0);
            }

            if (curve is Polyline polyline)
            {
                for (int vertex = 0; vertex < polyline.NumberOfVertices; vertex++)
                {
                    parameters.Add(vertex);
                }
            }

            return parameters.Select(parameter => curve.GetPointAtParameter(parameter)).Select(point => new[] { point.X, point.Y }).ToList();
        }

        /// <summary>
        /// Builds the curve for a shape and moves it onto the plan at a station, offset across the
        /// path. The caller owns the returned curve and must dispose it.
        /// </summary>
        private static Curve PlaceInfillShape(Model model,
            XElement set,
            XElement shape,
            double station)
        {
            Curve curve = SectionInfills.Shape(shape);
            Point3d origin = model.Plan.At(station);
            Vector3d tangent = model.Plan.Tangent(station);
            tangent = new Vector3d(tangent.X, tangent.Y, 0).GetNormal();
            // For tangent (1,0,0), across is (0,-1,0), or (0,1,0) on a clockwise plan. The offset
            // therefore goes to the other side when the plan's direction is reversed.
            Vector3d across = tangent.CrossProduct(Vector3d.ZAxis) * (model.Clockwise ? -1 : 1);
            origin += across * Workflow.ReadDouble(set.Element(StringTable.GetString878()), StringTable.GetString876(), 0.0);
            // The profile's X axis is aligned with the flattened tangent and its Y axis with
            // Z×tangent, the left of the tangent. The origin is put at elevation 0, so the checks
            // work in plan only.
            curve.TransformBy(Matrix3d.AlignCoordinateSystem(Point3d.Origin,
                Vector3d.XAxis,
                Vector3d.YAxis,
                Vector3d.ZAxis,
                new Point3d(origin.X, origin.Y, 0.0),
                tangent,
                Vector3d.ZAxis.CrossProduct(tangent),
                Vector3d.ZAxis));
            return curve;
        }
    }
}
