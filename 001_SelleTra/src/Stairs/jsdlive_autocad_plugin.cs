/*
 * Turns the leading sections of a model's development into one level section, and pushes a change
 * in a set's plan length into the XML records linked to that set. LandingTools finds where the
 * first rising edge, extended backwards, meets the starting level, and rebuilds the section list
 * around that point. ProfileXmlEditor shifts numeric attributes by a delta and re-normalises a
 * profile's points to a new run length. SetUpdater checks a set first. It then applies the
 * plan-length delta to linked frame and wrap records, re-emits them and their neighbours, and
 * re-binds wrap members by position, all inside one transaction that commits only at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelleTra;

namespace Stairs
{
    internal static class LandingTools
    {
        /// <summary>
        /// Extends the line from (startX, startY) through (endX, endY) backwards to the X where it
        /// reaches level. With start (300, 50), end (500, 150) and level 0: run 200, rise 100, cutX
        /// = 300 - 50 * 200 / 100 = 200.
        /// </summary>
        internal static double FindLevelIntercept(double startX, double startY, double endX, double endY, double level)
        {
            double run = endX - startX;
            double rise = endY - startY;
            // Both run and rise must exceed the tolerance, so the line climbs left to right and
            // the division at 21 never divides by zero.
            if (run <= 0.001 || rise <= 0.001)
                throw new ArgumentException(UiText.StringTable.GetString2277());
            if (startY < level - 0.001)
                throw new ArgumentException(UiText.StringTable.GetString2278());
            double cutX = startX - (startY - level) * run / rise;
            // A cut at or left of X = 0 is rejected, so a start of (100, 50) with the same slope
            // (cutX 0) throws.
            if (cutX <= 0.001)
                throw new ArgumentException(UiText.StringTable.GetString2279());
            // If the start lies below level by up to 0.001, cutX falls slightly right of startX;
            // Min then returns startX instead.
            return Math.Min(startX, cutX);
        }

        /// <summary>
        /// Replaces sections 0 to edgeIndex-1 with one landing section at the first point's level,
        /// running from X = 0 to the point where section edgeIndex crosses that level.
        /// </summary>
        internal static void ApplyLowerLanding(SelleTra.Model model, int edgeIndex)
        {
            // An index of zero leaves nothing before the edge to replace.
            if (edgeIndex == 0) return;

            List<NorvaRo.Section> sections = model.Development.Sections;
            double level = sections[0].Points[0].Y;
            // Take(edgeIndex - 1) checks only the end points of sections 0 to edgeIndex-2. With
            // edgeIndex 3, sections 0 and 1 must end within 0.001 of level.
            if (sections.Take(edgeIndex - 1).Any(section => Math.Abs(section.Points[section.Points.Count - 1].Y - level) > 0.001))
                throw new ArgumentException(UiText.StringTable.GetString2280());

            NorvaRo.Section edge = sections[edgeIndex];
            Point2d start = edge.Points[0], end = edge.Points[1];
            double cutX = FindLevelIntercept(start.X, start.Y, end.X, end.Y, level);
            // The crossing point is prepended only when it lies more than 0.001 left of the edge's
            // start; otherwise the start already sits on the level.
            if (start.X - cutX > 0.001)
                edge.Points.Insert(0, new Point2d(cutX, level));

            // edge is still held by reference, so after the insert at 43 it ends up at index 1,
            // right after the new landing.
            sections.RemoveRange(0, edgeIndex);
            sections.Insert(0, new NorvaRo.Section { Landing = true, Points = new List<Point2d> { new Point2d(0, level), new Point2d(cutX, level) } });

            model.LowerLandingDatum = level;
            // model.Steps needs at least edgeIndex entries; the first edgeIndex steps are flagged
            // to match the removed sections.
            for (int step = 0; step < edgeIndex; step++) model.Steps[step].Landing = true;
        }
    }

    internal static class ProfileXmlEditor
    {
        /// <summary>
        /// Parses with the invariant culture, so a period is the decimal separator in every locale.
        /// A missing attribute gives a null string, and double.Parse throws on it.
        /// </summary>
        private static double ReadDouble(System.Xml.Linq.XElement element, string name) =>
            double.Parse((string)element.Attribute(name), System.Globalization.CultureInfo.InvariantCulture);

        internal static void AddToAttribute(System.Xml.Linq.XElement element, string name, double amount)
        {
            // A missing attribute is left absent rather than created with the amount.
            if (element.Attribute(name) != null)
                element.SetAttributeValue(name, ReadDouble(element, name) + amount);
        }

        /// <summary>
        /// For example, value 2000, delta 10 and steps 5 give 2000 - 50 = 1950.
        /// </summary>
        internal static double ShiftByStepCount(double value, double delta, int steps) => value - steps * delta;

        /// <summary>
        /// Moves one record attribute by -direction * delta, then adds delta to the inset on each
        /// of the child's two sides.
        /// </summary>
        internal static void ShiftLandingHeights(System.Xml.Linq.XElement record, double delta, int direction)
        {
            AddToAttribute(record, UiText.StringTable.GetString2267(), -direction * delta);
            System.Xml.Linq.XElement child = record.Element(UiText.StringTable.GetString68());
            if (child == null) return;
            // A side's inset changes only when both its inset and flag attributes exist and the
            // flag parses to exactly 1.
            foreach (string side in new[] { UiText.StringTable.GetCachedString693(), UiText.StringTable.GetCachedString694() })
                if (child.Attribute(side + UiText.StringTable.GetString2281()) != null && child.Attribute(side + UiText.StringTable.GetString2282()) != null
                    && ReadDouble(child, side + UiText.StringTable.GetString2282()) == 1)
                {
                    double inset = ReadDouble(child, side + UiText.StringTable.GetString2281()) + delta;
                    // Small overshoots are tolerated and clamped at 75. An inset of 5 with delta
                    // -5.0005 is stored as 0; with delta -6 (giving -1) it throws.
                    if (inset < -0.001)
                        throw new ArgumentException(UiText.StringTable.GetString2283());
                    child.SetAttributeValue(side + UiText.StringTable.GetString2281(), Math.Max(0, inset));
                }
        }

        /// <summary>
        /// Shifts one record value by steps * delta and moves positioned pieces by delta. It then
        /// re-expresses the profile, stored as fractions of oldRun, as fractions of newRun.
        /// </summary>
        internal static void RescaleRuns(System.Xml.Linq.XElement record, double oldRun, double newRun, double delta, int steps)
        {
            record.SetAttributeValue(UiText.StringTable.GetString65(), ShiftByStepCount(ReadDouble(record, UiText.StringTable.GetString65()), delta, steps));
            foreach (string groupName in new[] { UiText.StringTable.GetString1382(), UiText.StringTable.GetString936(), UiText.StringTable.GetString2284() })
            {
                System.Xml.Linq.XElement group = record.Element(groupName);
                if (group == null) continue;
                foreach (System.Xml.Linq.XElement piece in group.Descendants().Where(uu => uu.Attribute(UiText.StringTable.GetString980()) != null || (uu.Name == UiText.StringTable.GetString1304() && uu.Attribute(UiText.StringTable.GetString65()) != null)))
                {
                    string attributeName = piece.Attribute(UiText.StringTable.GetString980()) != null ? UiText.StringTable.GetString980() : UiText.StringTable.GetString65();
                    double position = ReadDouble(piece, attributeName) + delta;
                    // A position must stay within [0, newRun] give or take 0.001. Only the lower
                    // side is clamped, so a value up to 0.001 past newRun is stored as is.
                    if (position < -0.001 || position > newRun + 0.001)
                        throw new ArgumentException(UiText.StringTable.GetString2285());
                    piece.SetAttributeValue(attributeName, Math.Max(0, position));
                }
            }

            System.Xml.Linq.XElement profile = record.Element(UiText.StringTable.GetString1106());
            if (profile == null) return;

            // Each X is scaled by oldRun to an absolute distance, then shifted by delta; sorting
            // keeps the interpolation below in order.
            List<double[]> points = profile.Elements(UiText.StringTable.GetString1567()).Select(point => new[] { ReadDouble(point, UiText.StringTable.GetString1898()) * oldRun + delta, ReadDouble(point, UiText.StringTable.GetString1899()) }).OrderBy(uu2 => uu2[0]).ToList();
            if (points.Count < 2)
                throw new ArgumentException(UiText.StringTable.GetString2286());
            double startValue = points[0][1];
            // If the first point is left of zero, the value at X = 0 is interpolated from the
            // segment crossing zero. For (-20, 1) and (20, 3): 1 + 2 * 20 / 40 = 2.
            if (points[0][0] < 0)
            {
                int index = 0;
                while (index + 1 < points.Count - 1 && points[index + 1][0] < 0) index++;
                double[] before = points[index], after = points[index + 1];
                startValue = before[1] + (after[1] - before[1]) * -before[0] / (after[0] - before[0]);
            }

            // Only points strictly inside the new run are kept, divided by newRun. Points near or
            // past either end are dropped and replaced by the fixed ends below.
            List<System.Xml.Linq.XElement> kept = points.Where(uu => uu[0] > 0.001 && uu[0] < newRun - 0.001)
                .Select(uu => new System.Xml.Linq.XElement(UiText.StringTable.GetString1567(), new System.Xml.Linq.XAttribute(UiText.StringTable.GetString1898(), uu[0] / newRun), new System.Xml.Linq.XAttribute(UiText.StringTable.GetString1899(), uu[1]))).ToList();
            kept.Insert(0, new System.Xml.Linq.XElement(UiText.StringTable.GetString1567(), new System.Xml.Linq.XAttribute(UiText.StringTable.GetString1898(), 0), new System.Xml.Linq.XAttribute(UiText.StringTable.GetString1899(), startValue)));
            // The end at fraction 1 takes the largest-X point's value directly, without
            // interpolating at newRun.
            kept.Add(new System.Xml.Linq.XElement(UiText.StringTable.GetString1567(), new System.Xml.Linq.XAttribute(UiText.StringTable.GetString1898(), 1), new System.Xml.Linq.XAttribute(UiText.StringTable.GetString1899(), points.Last()[1])));
            // ReplaceNodes drops every existing child of the profile, not only the point elements.
            profile.ReplaceNodes(kept);
        }
    }

    internal static class SetUpdater
    {
        /// <summary>
        /// Captures matching polylines into set, then throws if set or its linked frame records
        /// hold content this update does not carry over.
        /// </summary>
        internal static void ValidateSet(Database db, System.Xml.Linq.XElement set)
        {
            // The transaction only opens entities for reading and is disposed without Commit.
            using (var atomic = db.TransactionManager.StartTransaction())
            {
                foreach (System.Xml.Linq.XElement item in set.Element(UiText.StringTable.GetString61()).Elements())
                {
                    var polyline = Resolve(db, atomic, item.Value) as Polyline;
                    // Only polylines that pass HasMatchingValue against the set's id are captured;
                    // the layer decides which capture runs.
                    if (polyline != null && SelleTra.LiveRemove.HasMatchingValue(atomic, polyline, UiText.StringTable.GetString1093(), (string)set.Attribute(UiText.StringTable.GetString33()), true))
                    {
                        if (polyline.Layer == UiText.StringTable.GetString1580())
                            SelleTra.LivePitch.Capture(db, set, polyline);
                        else if (SelleTra.DevelopmentEdits.Editable(polyline.Layer))
                            SelleTra.DevelopmentEdits.Capture(db, set, polyline);
                    }
                }
            }

            // These checks run after the capture loop, so they inspect set as it stands after any
            // captures.
            if (set.Element(UiText.StringTable.GetString1017()) != null && set.Element(UiText.StringTable.GetString1017()).Elements().Any())
                throw new ArgumentException(UiText.StringTable.GetString2287());
            if (set.Descendants(UiText.StringTable.GetString1692()).Any(tt => tt.Elements().Any()))
                throw new ArgumentException(UiText.StringTable.GetString2288());

            foreach (System.Xml.Linq.XElement frame in SelleTra.LiveRecords.Read(db, UiText.StringTable.GetCachedString524()).Where(re => (string)re.Attribute(UiText.StringTable.GetCachedString546()) == (string)set.Attribute(UiText.StringTable.GetString33())))
            {
                // A missing attribute is replaced by a default string before the ordinal prefix
                // test, so an element without it must still pass that test.
                if (frame.Element(UiText.StringTable.GetString922()) != null
                    && frame.Element(UiText.StringTable.GetString922()).Elements(UiText.StringTable.GetString923()).Any(tt => !((string)tt.Attribute(UiText.StringTable.GetString17()) ?? UiText.StringTable.GetString8()).StartsWith(UiText.StringTable.GetString3445(), StringComparison.Ordinal)))
                    throw new ArgumentException(UiText.StringTable.GetString2289());
            }
        }

        /// <summary>
        /// Works on the active document. It takes the difference between the stored and changed
        /// plan lengths and applies it to every frame and wrap record linked to the set, then
        /// regenerates them.
        /// </summary>
        internal static void ApplySetChange(System.Xml.Linq.XElement changedSet)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var id = (string)changedSet.Attribute(UiText.StringTable.GetString33());
            double delta;
            // Both models are disposed once the lengths are read. A stored length of 3000 and a
            // changed length of 3200 give a delta of 200.
            using (SelleTra.Model m0 = SelleTra.Workflow.ReadModel(db, SelleTra.Workflow.ReadSet(db, id)), m1 = SelleTra.Workflow.ReadModel(db, changedSet))
                delta = m1.Plan.Length - m0.Plan.Length;
            // All edits share one locked document and one transaction. An exception before the
            // Commit at 214 leaves the transaction uncommitted, so its database changes are
            // discarded when it is disposed.
            SelleTra.LiveEngine.WithoutUpdates(() =>
            {
                using (doc.LockDocument())
                using (var atomic = db.TransactionManager.StartTransaction())
                {
                    var liveFramesRows = SelleTra.LiveRecords.Read(db, UiText.StringTable.GetCachedString524()).Where(re => (string)re.Attribute(UiText.StringTable.GetCachedString546()) == id).ToList();
                    var sets = SelleTra.LiveRecords.Read(db, UiText.StringTable.GetString986()).Where(re => (string)re.Attribute(UiText.StringTable.GetCachedString546()) == id).ToList();

                    // Bound entities' centres are recorded before anything is re-emitted, so each
                    // one can be found again by position at 196.
                    var wrapBindings = new List<PendingBinding>();
                    foreach (var wr in sets)
                        foreach (var mb in wr.Element(UiText.StringTable.GetString1598()).Elements(UiText.StringTable.GetString1150()))
                        {
                            var mm = Resolve(db, atomic, (string)mb.Attribute(UiText.StringTable.GetString1102()));
                            // Any wrap binding that no longer resolves aborts the whole update.
                            if (mm == null) throw new ArgumentException(UiText.StringTable.GetString4355());
                            if ((string)mb.Attribute(UiText.StringTable.GetString1707()) == UiText.StringTable.GetString3723()) wrapBindings.Add(new PendingBinding { Source = mb, Centre = Centre(mm), Wrap = (string)wr.Attribute(UiText.StringTable.GetString33()) });
                        }

                    foreach (var fr in liveFramesRows)
                    {
                        // Frame records are shifted and saved before any emission reads them back.
                        ProfileXmlEditor.ShiftLandingHeights(fr, delta, MirrorHelpers.GetDirectionSign(changedSet));
                        SelleTra.LiveRecords.Save(db, atomic, UiText.StringTable.GetCachedString524(), fr);
                    }
                    foreach (var wr in sets)
                    {
                        ProfileXmlEditor.AddToAttribute(wr, UiText.StringTable.GetString2267(), -MirrorHelpers.GetDirectionSign(changedSet) * delta);
                        SelleTra.LiveRecords.Save(db, atomic, UiText.StringTable.GetString986(), wr);
                    }
                    SelleTra.Workflow.Save(atomic, db, changedSet);
                    SelleTra.Workflow.Emit(db, changedSet);
                    // Neighbours are sets whose link element names id; they are re-emitted after
                    // the changed set.
                    var neighbours = SelleTra.Workflow.Sets(db).Where(tt => tt.Element(UiText.StringTable.GetString937()) != null && (string)tt.Element(UiText.StringTable.GetString937()).Attribute(UiText.StringTable.GetString733()) == id).ToList();
                    foreach (var nb in neighbours) SelleTra.Workflow.Emit(db, nb);

                    var affected = new HashSet<string>(neighbours.Select(tt => (string)tt.Attribute(UiText.StringTable.GetString33())));
                    affected.Add(id);
                    // Records are read again here, so the saved shifts are visible. Each is
                    // emitted from a copy alongside the original.
                    foreach (var ff in SelleTra.LiveRecords.Read(db, UiText.StringTable.GetCachedString524()).Where(uu => affected.Contains((string)uu.Attribute(UiText.StringTable.GetCachedString546()))))
                        SelleTra.LiveInfills.Emit(db, new System.Xml.Linq.XElement(ff), ff);

                    foreach (var binding in wrapBindings)
                    {
                        // First throws if no frame record carries the binding's source id.
                        var srcSet = SelleTra.LiveRecords.Read(db, UiText.StringTable.GetCachedString524()).First(tt => (string)tt.Attribute(UiText.StringTable.GetString33()) == (string)binding.Source.Attribute(UiText.StringTable.GetString823()));
                        var members = srcSet.Element(UiText.StringTable.GetString61()).Elements().Select(tt => Resolve(db, atomic, tt.Value))
                            .Where(mm => mm != null && mm.Layer == (string)binding.Source.Attribute(UiText.StringTable.GetString1101())).ToList();
                        // A member matches when its centre lies within 0.01 of the recorded
                        // centre; zero or several matches throw with the wrap's id.
                        var hits = members.Select((mm, ii) => new { Entity = mm, Index = ii }).Where(vv => Centre(vv.Entity).DistanceTo(binding.Centre) < 0.01).ToList();
                        if (hits.Count != 1) throw new ArgumentException(UiText.StringTable.GetString4356() + binding.Wrap + UiText.StringTable.GetString4357());
                        binding.Source.SetAttributeValue(UiText.StringTable.GetString1102(), hits[0].Entity.Handle.ToString());
                        binding.Source.SetAttributeValue(UiText.StringTable.GetString1695(), hits[0].Index);
                        binding.Source.SetAttributeValue(UiText.StringTable.GetString1167(), members.Count);
                    }

                    foreach (var wr in sets) SelleTra.LiveWrap.Emit(db, wr, wr);
                    foreach (var fr in SelleTra.LiveRecords.Read(db, UiText.StringTable.GetString986()).Where(uu => affected.Contains((string)uu.Attribute(UiText.StringTable.GetCachedString546())) && (string)uu.Attribute(UiText.StringTable.GetCachedString546()) != id))
                        SelleTra.LiveWrap.Emit(db, new System.Xml.Linq.XElement(fr), fr);

                    SelleTra.LiveParts.RefreshRailBases(db, null);
                    SelleTra.LiveHoles.Apply(db);
                    atomic.Commit();
                }
            });
        }

        /// <summary>
        /// Returns null instead of throwing when the handle cannot be resolved, the id is null,
        /// invalid or erased, the object is not an Entity, or AutoCAD raises an exception.
        /// </summary>
        private static Entity Resolve(Database db, Autodesk.AutoCAD.DatabaseServices.Transaction atomic, string handle)
        {
            try
            {
                var id = SelleTra.LiveRecords.Resolve(db, handle);
                return id.IsNull || !id.IsValid || id.IsErased ? null : atomic.GetObject(id, OpenMode.ForRead) as Entity;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
        }

        /// <summary>
        /// Midpoint of the extents' bounding box. For min (0, 0, 0) and max (10, 4, 0) this gives
        /// (5, 2, 0).
        /// </summary>
        private static Point3d Centre(Entity ee)
        {
            var ex = ee.GeometricExtents;
            return ex.MinPoint + (ex.MaxPoint - ex.MinPoint) / 2;
        }

        /// <summary>
        /// Holds one binding element from a wrap record, the centre of its entity before
        /// regeneration, and the wrap's id for the error message at 202.
        /// </summary>
        private sealed class PendingBinding
        {
            internal System.Xml.Linq.XElement Source;
            internal Point3d Centre;
            internal string Wrap;
        }
    }

    /// <summary>
    /// Pairs a function that returns an XML element with an action that takes one.
    /// </summary>
    internal sealed class RecordHandlers
    {
        internal Func<System.Xml.Linq.XElement> Read;
        internal Action<System.Xml.Linq.XElement> Load;
    }

    internal sealed class PatternSearchState
    {
        internal System.Collections.Generic.List<System.Xml.Linq.XElement> Types;
        internal System.Windows.Forms.TextBox Pattern;
        internal Func<System.Xml.Linq.XElement> Read;
        internal Action<System.Xml.Linq.XElement> Load;
    }
}
