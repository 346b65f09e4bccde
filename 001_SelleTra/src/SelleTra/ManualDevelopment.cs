/*
 * Builds and edits a stair flight whose path is a chain of model-space arcs, lines and polylines
 * that the user picks by hand, and stores the result as XML. Select asks for a join tolerance, the
 * curves and a point near the start, then chains the curves end to end and returns an element that
 * lists each curve handle with a reverse flag. Create and the public Edit put that element inside
 * a set and open the private Edit dialog, which reads the curves again through SelectedCurves and
 * writes the accepted values back. ReadModel turns the stored chain into a Model with plan parts,
 * steps and a profile of height against distance along the path. Every read clones and flattens
 * the curves, and the method that built a segment list disposes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace SelleTra
{
    public static class ManualDevelopment
    {
        /// <summary>
        /// Used when a set stores no tolerance and when a new selection starts, so the first prompt
        /// offers 1.0.
        /// </summary>
        const double DefaultJoinTolerance = 1.0;

        /// <summary>
        /// Clamps the stored tolerance to 0.01..5, so a stored 12 reads as 5 and a stored 0 reads
        /// as 0.01.
        /// </summary>
        static double TemporaryTolerance(XElement set) { return Math.Max(0.01, Math.Min(5.0, Workflow.ReadDouble(set, UiText.StringTable.WU(), DefaultJoinTolerance))); }

        /// <summary>
        /// Unlike the XML reader, a typed value outside 0.01..5 is rejected rather than clamped.
        /// Pressing Enter keeps the current value, and statuses other than OK, None or Cancel also
        /// return it.
        /// </summary>
        static double TemporaryTolerance(Editor input, double current)
        {
            PromptDoubleOptions prompt = new PromptDoubleOptions(UiText.StringTable.Wu() + current.ToString(UiText.StringTable.GetCachedString521(), CultureInfo.InvariantCulture) + UiText.StringTable.kz()) { AllowNone = true, AllowNegative = false, AllowZero = false, DefaultValue = current };
            PromptDoubleResult result = input.GetDouble(prompt);
            // Cancel becomes a UserBreak exception, so it leaves Select as an error rather than as
            // a null result.
            if (result.Status == PromptStatus.Cancel) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.UserBreak);
            if (result.Status != PromptStatus.OK && result.Status != PromptStatus.None) return current;
            double value = result.Status == PromptStatus.None ? current : result.Value;
            if (value < 0.01 || value > 5) throw new System.ArgumentException(UiText.StringTable.WV());
            return value;
        }

        /// <summary>
        /// A set is handled here only if it has the Ps() child; Uses and Labels rely on this test
        /// before reading it.
        /// </summary>
        public static bool Is(XElement set) { return set.Element(UiText.StringTable.Ps()) != null; }

        /// <summary>
        /// One picked curve: a clone moved to Z=0, the Z it came from, and whether the path runs
        /// through it backwards. The segment owns the clone unless Flat is set to null, as
        /// ReadModel does.
        /// </summary>
        sealed class PathSegment : IDisposable
        {
            /// <summary>
            /// Segment rejects curves that are not flat, so Elevation, taken from the start point,
            /// holds for the whole curve.
            /// </summary>
            public string Handle; public double Elevation; public Curve Flat; public bool Reverse;

            /// <summary>
            /// Start and End follow the path direction; the chaining code in Select instead reads
            /// Flat.StartPoint and Flat.EndPoint directly and sets Reverse from them.
            /// </summary>
            public Point3d Start { get { return Reverse ? Flat.EndPoint : Flat.StartPoint; } }
            public Point3d End { get { return Reverse ? Flat.StartPoint : Flat.EndPoint; } }

            public void Dispose() { if (Flat != null) Flat.Dispose(); }
        }

        /// <summary>
        /// Checks one stored handle and turns it into a flattened segment; every rejection is an
        /// ArgumentException with its own message.
        /// </summary>
        static PathSegment Segment(Database db, Transaction transaction, string handle)
        {
            ObjectId id;
            // Any failure to resolve the handle becomes an ArgumentException, so callers see the
            // same exception type as for the other checks.
            try { id = LiveRecords.Resolve(db, handle); }
            catch (System.Exception) { throw new System.ArgumentException(UiText.StringTable.Wv()); }
            if (id.IsNull || !id.IsValid || id.IsErased) throw new System.ArgumentException(UiText.StringTable.WW());
            Curve source = transaction.GetObject(id, OpenMode.ForRead) as Curve;
            // A non-curve object gives null from the cast and fails this test too, so only Arc,
            // Line and Polyline get through.
            if (!(source is Arc || source is Line || source is Polyline)) throw new System.ArgumentException(UiText.StringTable.Ww());
            BlockTable table = (BlockTable)transaction.GetObject(db.BlockTableId, OpenMode.ForRead);
            // The curve must sit directly in model space; curves inside blocks or on layouts are
            // refused.
            if (source.OwnerId != table[BlockTableRecord.ModelSpace]) throw new System.ArgumentException(UiText.StringTable.WX());
            // Length is the distance at the end parameter minus that at the start, so closed
            // curves and curves shorter than 0.001 are refused.
            if (source.Closed || source.GetDistanceAtParameter(source.EndParam) - source.GetDistanceAtParameter(source.StartParam) < 0.001) throw new System.ArgumentException(UiText.StringTable.Wx());
            // A curve whose extents span more than 0.001 in Z is refused, so each segment is
            // horizontal at one level.
            if (source.GeometricExtents.MaxPoint.Z - source.GeometricExtents.MinPoint.Z > 0.001) throw new System.ArgumentException(UiText.StringTable.WY());
            // Only the clone is moved. For example, a line at Z=300 gives Flat at Z=0 and
            // Elevation=300, and the drawing entity is left as it is.
            Curve flat = (Curve)source.Clone();
            try
            {
                flat.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, -source.StartPoint.Z)));
                return new PathSegment { Handle = handle, Elevation = source.StartPoint.Z, Flat = flat };
            }
            catch { flat.Dispose(); throw; }
        }

        /// <summary>
        /// Rebuilds the stored chain in stored order with each stored Reverse flag and checks that
        /// it is still continuous. The caller must dispose the returned segments; on any failure
        /// the segments built so far are disposed before the exception is rethrown.
        /// </summary>
        static List<PathSegment> SelectedCurves(Database db, XElement set)
        {
            List<PathSegment> handles = new List<PathSegment>();
            try
            {
                using (Transaction transaction = db.TransactionManager.StartTransaction())
                {
                    foreach (XElement element in set.Element(UiText.StringTable.PT()).Elements(UiText.StringTable.LD()))
                    {
                        // One bad handle, such as an erased curve, aborts the whole read.
                        PathSegment segment = Segment(db, transaction, (string)element.Attribute(UiText.StringTable.kF()));
                        segment.Reverse = Workflow.ReadBool(element, UiText.StringTable.GetCachedString703(), false);
                        handles.Add(segment);
                    }
                }
                if (handles.Count == 0) throw new System.ArgumentException(UiText.StringTable.Wy());
                // Each end-to-start gap, taken in path direction, must be within the stored
                // tolerance. With tolerance 1, a 0.6 gap passes and a 1.2 gap throws.
                for (int i = 1; i < handles.Count; i++) if (handles[i - 1].End.DistanceTo(handles[i].Start) > TemporaryTolerance(set)) throw new System.ArgumentException(UiText.StringTable.WZ());
                return handles;
            }
            catch { foreach (PathSegment item in handles) item.Dispose(); throw; }
        }

        /// <summary>
        /// Reports a chaining failure by making the problem curves the pickfirst selection,
        /// printing the reason and showing an alert. It returns null, so Select ends as if
        /// cancelled; Distinct drops the tail when it also appears among the matches.
        /// </summary>
        static XElement SelectUnhighlights(Database db, IEnumerable<PathSegment> handles, string reason)
        {
            Editor editor = Application.DocumentManager.MdiActiveDocument.Editor;
            ObjectId[] ids = handles.Select(item => LiveRecords.Resolve(db, item.Handle)).Distinct().ToArray();
            editor.SetImpliedSelection(ids);
            editor.WriteMessage(UiText.StringTable.Wz() + reason);
            Application.ShowAlertDialog(UiText.StringTable.wA() + reason + UiText.StringTable.wa());
            editor.SetImpliedSelection(ids);
            return null;
        }

        /// <summary>
        /// Interactive selection. It asks for the tolerance, the curves and a near point, finds the
        /// start end, chains the rest greedily and returns a new spec element, or null on cancel or
        /// on a reported failure. The segments it builds are disposed on every exit.
        /// </summary>
        static XElement Select(Database db, XElement existing = null, double? tolerance = null)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            List<ObjectId> handles = new List<ObjectId>();
            // Default tolerance, in order: an explicit tolerance, then the one stored in existing,
            // then 1.0.
            double tol = TemporaryTolerance(document.Editor, tolerance ?? (existing == null ? DefaultJoinTolerance : TemporaryTolerance(existing)));
            // Group code 0 filters the selection by entity type name.
            SelectionFilter filter = new SelectionFilter(new[] { new TypedValue(0, UiText.StringTable.wB()) });
            PromptSelectionResult result;
            using (Transaction transaction = db.TransactionManager.StartTransaction())
            {
                List<Entity> added = new List<Entity>();
                try
                {
                    // When editing, stored curves that no longer resolve, are erased or are not
                    // entities are skipped quietly instead of failing.
                    if (existing != null) foreach (XElement element in existing.Element(UiText.StringTable.PT()).Elements(UiText.StringTable.LD()))
                    {
                        ObjectId id;
                        try { id = LiveRecords.Resolve(db, (string)element.Attribute(UiText.StringTable.kF())); }
                        catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                        if (id.IsNull || !id.IsValid || id.IsErased) continue;
                        Entity item = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                        if (item == null) continue;
                        handles.Add(id);
                        // Highlighting lasts only during the prompt; the finally block removes it
                        // even if GetSelection throws.
                        item.Highlight();
                        added.Add(item);
                    }
                    // The pickfirst set is cleared so the prompt starts from an empty selection.
                    document.Editor.SetImpliedSelection(new ObjectId[0]);
                    result = document.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = existing == null ? UiText.StringTable.wC() : UiText.StringTable.wb() }, filter);
                }
                finally { foreach (Entity item in added) item.Unhighlight(); }
            }
            if (result.Status != PromptStatus.OK) return null;
            // The stored curves are kept even if the user picks nothing new; curves picked twice
            // are removed by the Distinct below.
            handles.AddRange(result.Value.GetObjectIds());
            PromptPointResult near = document.Editor.GetPoint(UiText.StringTable.wc());
            if (near.Status != PromptStatus.OK) return null;
            // The picked point is converted from UCS to WCS, and its Z is kept because the end
            // distances below are measured in 3D.
            Point3d nearPoint = near.Value.TransformBy(document.Editor.CurrentUserCoordinateSystem);
            List<PathSegment> all = new List<PathSegment>(), selected = new List<PathSegment>();
            try
            {
                // This transaction is only read from and is never committed. Segment throws if any
                // picked curve fails its checks.
                using (Transaction s = db.TransactionManager.StartTransaction())
                    foreach (ObjectId id in handles.Distinct())
                    {
                        DBObject item = s.GetObject(id, OpenMode.ForRead);
                        PathSegment handle = Segment(db, s, item.Handle.ToString());
                        all.Add(handle);
                        // all is used up while chaining, so selected keeps every segment for the
                        // final disposal.
                        selected.Add(handle);
                    }
                List<PathSegment> candidates = all.ToList();
                // Each segment gives two ends: Item2 is false for its start point and true for its
                // end point, and Item3 is the flattened point.
                var ends = candidates.SelectMany(i => new[] { Tuple.Create(i, false, i.Flat.StartPoint), Tuple.Create(i, true, i.Flat.EndPoint) }).ToList();
                // The end is lifted back to its segment's elevation before measuring, so a closer
                // end at the wrong level loses.
                Func<Tuple<PathSegment, bool, Point3d>, double> distanceToNear = i => new Point3d(i.Item3.X, i.Item3.Y, i.Item1.Elevation).DistanceTo(nearPoint);
                // An end counts as open when no other end lies within tol, so its count of one is
                // itself.
                var exposed = ends.Where(i => ends.Count(j => i.Item3.DistanceTo(j.Item3) <= tol) == 1).ToList();
                // An open chain has exactly two open ends, and these become the start candidates.
                // Otherwise, as with a loop or a branch, every end of the lowest segments is a
                // candidate. Candidates are sorted by distance to the near point.
                var start = (exposed.Count == 2 ? exposed : ends.Where(i => Math.Abs(i.Item1.Elevation - candidates.Min(a => a.Elevation)) < 0.001).ToList()).OrderBy(distanceToNear).ToList();
                var first = start.First();
                // Candidates within 0.001 of the nearest are a tie, and a second point picks the
                // curve that lies nearest to it in plan.
                var tied = start.Where(i => Math.Abs(distanceToNear(i) - distanceToNear(first)) < 0.001).ToList();
                if (tied.Count > 1)
                {
                    PromptPointResult orientation = document.Editor.GetPoint(UiText.StringTable.wD());
                    if (orientation.Status != PromptStatus.OK) return null;
                    Point3d q = orientation.Value.TransformBy(document.Editor.CurrentUserCoordinateSystem);
                    // Z is dropped to compare with the flattened curves.
                    q = new Point3d(q.X, q.Y, 0);
                    var ordered = tied.OrderBy(i => i.Item1.Flat.GetClosestPointTo(q, false).DistanceTo(q)).ToList();
                    // If the two nearest curves are still within 0.001 of each other, the start
                    // stays ambiguous and selection fails.
                    if (ordered.Count > 1 && Math.Abs(ordered[0].Item1.Flat.GetClosestPointTo(q, false).DistanceTo(q) - ordered[1].Item1.Flat.GetClosestPointTo(q, false).DistanceTo(q)) < 0.001) throw new System.ArgumentException(UiText.StringTable.wd());
                    first = ordered[0];
                }
                // If the chosen end is the raw end point, Reverse is set so the path leaves the
                // curve from there.
                first.Item1.Reverse = first.Item2;
                var ordered2 = new List<PathSegment> { first.Item1 };
                all.Remove(first.Item1);
                // Greedy chaining: each pass adds the unplaced segment that touches the current
                // tail end, is not lower than the tail by more than 0.001, and is the lowest such
                // segment.
                while (all.Count > 0)
                {
                    PathSegment tail = ordered2.Last();
                    List<PathSegment> matches = all.Where(i => i.Elevation >= tail.Elevation - 0.001 && (i.Flat.StartPoint.DistanceTo(tail.End) <= tol || i.Flat.EndPoint.DistanceTo(tail.End) <= tol)).OrderBy(i => i.Elevation).ToList();
                    // If nothing matches, the nearest unplaced segment is shown. If its gap is
                    // within tol, the block must come from its lower level; otherwise the message
                    // gives the gap and the tolerance, such as 3.25 against 1.
                    if (matches.Count == 0)
                    {
                        var nearest = all.Select(i => new { Curve = i, Gap = Math.Min(i.Flat.StartPoint.DistanceTo(tail.End), i.Flat.EndPoint.DistanceTo(tail.End)) }).OrderBy(i => i.Gap).First();
                        return SelectUnhighlights(db, new[] { tail, nearest.Curve }, nearest.Gap <= tol ? UiText.StringTable.wf() : UiText.StringTable.wE() + nearest.Gap.ToString(UiText.StringTable.we(), CultureInfo.InvariantCulture) + UiText.StringTable.wF() + tol.ToString(UiText.StringTable.GetCachedString521(), CultureInfo.InvariantCulture) + UiText.StringTable.GetCachedString674());
                    }
                    // Two matches at the same lowest level cannot be chosen between, so the tail
                    // and every tied match are shown.
                    if (matches.Count > 1 && Math.Abs(matches[0].Elevation - matches[1].Elevation) < 0.001) return SelectUnhighlights(db, new[] { tail }.Concat(matches.TakeWhile(i => Math.Abs(i.Elevation - matches[0].Elevation) < 0.001)), UiText.StringTable.wG());
                    PathSegment next = matches[0];
                    // If the end point touches the tail, the segment is walked backwards; if both
                    // its ends touch, the end point wins.
                    next.Reverse = next.Flat.EndPoint.DistanceTo(tail.End) <= tol;
                    ordered2.Add(next);
                    all.Remove(next);
                }
                // Rejects any drop of more than 0.001 between consecutive segments.
                if (ordered2.Zip(ordered2.Skip(1), (a, b) => b.Elevation - a.Elevation).Any(rise => rise < -0.001)) throw new System.ArgumentException(UiText.StringTable.wg());
                // A new spec stores the name, the tolerance, four zero settings, the total rise
                // and a width of 10. The rise is the last elevation minus the first, such as 2800
                // - 0 = 2800. The ordered handles follow, each with its reverse flag.
                XElement result2 = new XElement(UiText.StringTable.Ps(), new XAttribute(UiText.StringTable.GetCachedString533(), UiText.StringTable.qg()), new XAttribute(UiText.StringTable.WU(), tol), new XAttribute(UiText.StringTable.rg(), 0), new XAttribute(UiText.StringTable.GetString1043(), 0), new XAttribute(UiText.StringTable.wH(), 0), new XAttribute(UiText.StringTable.wh(), 0), new XAttribute(UiText.StringTable.lr(), ordered2.Last().Elevation - ordered2.First().Elevation), new XAttribute(UiText.StringTable.GetCachedString534(), 10), new XElement(UiText.StringTable.PT(), ordered2.Select(i => new XElement(UiText.StringTable.LD(), new XAttribute(UiText.StringTable.kF(), i.Handle), new XAttribute(UiText.StringTable.GetCachedString703(), i.Reverse)))));
                all.Clear();
                return result2;
            }
            finally { foreach (PathSegment item in selected) item.Dispose(); }
        }

        /// <summary>
        /// Starts a new manual flight. Drawing units must be millimetres. If the selection, the
        /// dialog or placement is cancelled, nothing is emitted, and any exception is shown as an
        /// alert.
        /// </summary>
        public static void Create()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            try
            {
                if (document.Database.Insunits != UnitsValue.Millimeters) throw new System.ArgumentException(UiText.StringTable.GetCachedString540());
                XElement spec = Select(document.Database);
                if (spec == null) return;
                // The new GUID is the set id and also the suffix of its plan id.
                string id = Guid.NewGuid().ToString(UiText.StringTable.GetString64());
                // The two zero attributes are the set's origin, which Labels later reads as x and
                // y.
                XElement set = new XElement(UiText.StringTable.GetCachedString549(), new XAttribute(UiText.StringTable.GetString33(), id), new XAttribute(UiText.StringTable.GetString966(), UiText.StringTable.wI() + id), new XAttribute(UiText.StringTable.GetCachedString550(), UiText.StringTable.wi()), new XAttribute(UiText.StringTable.GetString65(), 0), new XAttribute(UiText.StringTable.GetString66(), 0), spec);
                if (!Edit(document.Database, set)) return;
                if (!Stairs.Placer.Place(document.Editor, document.Database, set)) return;
                LiveEngine.WithoutUpdates(() =>
                {
                    Workflow.Emit(document.Database, set);
                });
            }
            catch (System.Exception error) { Application.ShowAlertDialog(UiText.StringTable.wA() + error.Message); }
        }

        /// <summary>
        /// Edits an existing set through a deep copy. The caller's element is never changed; only
        /// the copy is saved, and only if the dialog is accepted.
        /// </summary>
        public static void Edit(XElement set)
        {
            if (!Is(set)) throw new System.ArgumentException(UiText.StringTable.wJ());
            Document document = Application.DocumentManager.MdiActiveDocument;
            XElement copy = new XElement(set);
            // One keyword reselects with the stored curves preloaded, another reselects from
            // scratch, and the remaining keyword or Enter goes straight to the dialog.
            PromptKeywordOptions keywords = new PromptKeywordOptions(UiText.StringTable.wj());
            keywords.Keywords.Add(UiText.StringTable.GetString68());
            keywords.Keywords.Add(UiText.StringTable.wK());
            keywords.Keywords.Add(UiText.StringTable.wk());
            keywords.AllowNone = true;
            PromptResult choice = document.Editor.GetKeywords(keywords);
            // Only Cancel stops here; other statuses go on to the dialog without reselecting.
            if (choice.Status == PromptStatus.Cancel) return;
            if (choice.StringResult == UiText.StringTable.wk() || choice.StringResult == UiText.StringTable.wK())
            {
                // The stored tolerance is passed in, so the prompt offers it as the default in
                // both reselect modes.
                XElement edited = Select(document.Database, choice.StringResult == UiText.StringTable.wK() ? copy.Element(UiText.StringTable.Ps()) : null, TemporaryTolerance(copy.Element(UiText.StringTable.Ps())));
                if (edited == null) return;
                XElement old = copy.Element(UiText.StringTable.Ps());
                // From the new element, only the name, the tolerance and the handle list are kept.
                // Every old attribute except the tolerance is then copied over it, so the old
                // settings and name survive and the new tolerance wins. The stored start handle is
                // carried over unchanged.
                edited.Attributes().Where(a => a.Name != UiText.StringTable.GetCachedString533() && a.Name != UiText.StringTable.WU()).Remove();
                foreach (XAttribute attribute in old.Attributes()) if (attribute.Name != UiText.StringTable.WU()) edited.SetAttributeValue(attribute.Name, attribute.Value);
                // The wL() child is deep-copied so it survives the replacement.
                if (old.Element(UiText.StringTable.wL()) != null) edited.Add(new XElement(old.Element(UiText.StringTable.wL())));
                old.ReplaceWith(edited);
            }
            if (!Edit(document.Database, copy)) return;
            // The inner save runs inside the outer transaction. If Flush fails, the exception
            // skips the outer Commit, and disposing the outer transaction rolls back the nested
            // save as well.
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                LiveEngine.WithoutUpdates(() =>
                {
                    using (Transaction save = document.Database.TransactionManager.StartTransaction())
                    {
                        Workflow.Save(save, document.Database, copy);
                        save.Commit();
                    }
                });
                if (!LiveEngine.Flush(document, true, (string)copy.Attribute(UiText.StringTable.GetString33()))) throw new System.ArgumentException(UiText.StringTable.wl());
                transaction.Commit();
            }
        }

        /// <summary>
        /// Reselects the curves of an existing set from scratch, using its stored tolerance, and
        /// then opens the dialog. The set is changed in place before the dialog, so the new curve
        /// list stays in it even when the dialog returns false.
        /// </summary>
        internal static bool UpdateExisting(Database database, XElement set)
        {
            XElement flight = set.Element(UiText.StringTable.Ps());
            XElement edited = Select(database, null, TemporaryTolerance(flight));
            if (edited == null) return false;
            List<XElement> oldHandles = flight.Element(UiText.StringTable.PT()).Elements(UiText.StringTable.LD()).ToList();
            List<XElement> newHandles = edited.Element(UiText.StringTable.PT()).Elements(UiText.StringTable.LD()).ToList();
            string first = (string)flight.Attribute(UiText.StringTable.wM());
            // The start handle is left out because it names a curve in the old list; all other
            // settings except the tolerance are copied.
            foreach (XAttribute attribute in flight.Attributes().Where(a => a.Name != UiText.StringTable.wM() && a.Name != UiText.StringTable.WU())) edited.SetAttributeValue(attribute.Name, attribute.Value);
            if (flight.Element(UiText.StringTable.wL()) != null) edited.Add(new XElement(flight.Element(UiText.StringTable.wL())));
            int match = oldHandles.FindIndex(i => (string)i.Attribute(UiText.StringTable.kF()) == first);
            // The start is remapped by position. For example, if the old list is [a,b,c] with b
            // first, the new list [x,y,z] starts at y. If the counts differ, or the start was
            // index 0 or not found, the attribute stays absent and the path starts at its first
            // segment.
            if (match > 0 && oldHandles.Count == newHandles.Count) edited.SetAttributeValue(UiText.StringTable.wM(), (string)newHandles[match].Attribute(UiText.StringTable.kF()));
            flight.ReplaceWith(edited);
            return Edit(database, set);
        }

        /// <summary>
        /// The settings dialog. It returns false on cancel; on OK it writes the values into the
        /// flight and the set and builds a model only to surface errors. An exception from that
        /// check comes after the values have already been written.
        /// </summary>
        static bool Edit(Database database, XElement set)
        {
            XElement flight = set.Element(UiText.StringTable.Ps());
            SettingsForm form = new SettingsForm(UiText.StringTable.wm(), false);
            try
            {
                TabPage page = form.Tab(UiText.StringTable.UN());
                page.Controls.Add(new Label { Text = UiText.StringTable.wN(), Left = 18, Top = 20, Width = 175, Height = 30 });
                TextBox name = new TextBox { Left = 205, Top = 18, Width = 425, Text = (string)flight.Attribute(UiText.StringTable.GetCachedString533()), MaxLength = 100 };
                page.Controls.Add(name);
                form.AddChoice(page, UiText.StringTable.rg(), new[] { UiText.StringTable.GetString943(), UiText.StringTable.wn(), UiText.StringTable.GetString813() }, (int)Workflow.ReadDouble(flight, UiText.StringTable.rg(), 0), 62);
                // Height mode, stored as an index. Mode 1 spreads a total rise along the path,
                // modes 2 and 3 take levels from ManualRiseLevels, and mode 3 also enables the
                // rise editor.
                form.AddChoice(page, UiText.StringTable.GetString1043(), new[] { UiText.StringTable.wO(), UiText.StringTable.wo(), UiText.StringTable.wP(), UiText.StringTable.wp() }, (int)Workflow.ReadDouble(flight, UiText.StringTable.GetString1043(), 0), 108);
                form.AddNumber(page, UiText.StringTable.wH(), UiText.StringTable.wQ(), Workflow.ReadDouble(flight, UiText.StringTable.wH(), 0), 0, 10000, 155);
                form.AddNumber(page, UiText.StringTable.wh(), UiText.StringTable.wq(), Workflow.ReadDouble(flight, UiText.StringTable.wh(), 0), 0, 10000, 200);
                form.AddNumber(page, UiText.StringTable.lr(), UiText.StringTable.wR(), Workflow.ReadDouble(flight, UiText.StringTable.lr(), 0), 0, 100000, 245);
                form.AddNumber(page, UiText.StringTable.GetCachedString534(), UiText.StringTable.wr(), Workflow.ReadDouble(flight, UiText.StringTable.GetCachedString534(), 10), 0.1, 1000, 290);
                form.AddNumber(page, UiText.StringTable.wS(), UiText.StringTable.ws(), Workflow.ReadDouble(flight, UiText.StringTable.wS(), 180), 0, 10000, 335);
                form.Help(page, UiText.StringTable.wT(), 380);

                TabPage placement = form.Tab(UiText.StringTable.wt());
                // When the set has the GetString61() child, the mirror choice is locked and its
                // side attributes are never rewritten.
                bool posterior = set.Element(UiText.StringTable.GetString61()) != null;
                form.AddChoice(placement, UiText.StringTable.uO(), new[] { UiText.StringTable.pk(), UiText.StringTable.pL() }, Stairs.MirrorHelpers.IsMirroredElement(set) ? 1 : 0, 20);
                form.Choices[UiText.StringTable.uO()].Enabled = !posterior;
                form.Help(placement, posterior ? UiText.StringTable.wu() : UiText.StringTable.wU(), 65);
                TabPage segmentsPage = form.Tab(UiText.StringTable.wV());
                // A read-only grid with one row per segment; its row count later tells the rise
                // editor how many segments there are.
                DataGridView grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells, RowHeadersVisible = false };
                foreach (string column in new[] { UiText.StringTable.wv(), UiText.StringTable.wW(), UiText.StringTable.ww(), UiText.StringTable.wX(), UiText.StringTable.wx(), UiText.StringTable.wY(), UiText.StringTable.wy(), UiText.StringTable.wZ() }) grid.Columns.Add(column, column);
                segmentsPage.Controls.Add(grid);
                // SelectedCurves throws if the stored chain is broken, and the outer finally still
                // disposes the form.
                List<PathSegment> segments = SelectedCurves(database, flight);
                try
                {
                    double offset = 0;
                    foreach (PathSegment segment in segments)
                    {
                        Arc arc = segment.Flat as Arc;
                        double length = segment.Flat.GetDistanceAtParameter(segment.Flat.EndParam) - segment.Flat.GetDistanceAtParameter(segment.Flat.StartParam);
                        // Users cannot add rows, so the count plus one gives the 1-based row
                        // number.
                        grid.Rows.Add(grid.Rows.Count + 1,
                            arc != null ? UiText.StringTable.GetCachedString695() : segment.Flat is Line ? UiText.StringTable.GetCachedString420() : UiText.StringTable.GetCachedString699(),
                            arc != null ? arc.Radius.ToString(UiText.StringTable.GetCachedString521()) : UiText.StringTable.wz(),
                            arc != null ? arc.Center.X.ToString(UiText.StringTable.GetCachedString521()) : UiText.StringTable.wz(),
                            arc != null ? arc.Center.Y.ToString(UiText.StringTable.GetCachedString521()) : UiText.StringTable.wz(),
                            segment.Elevation.ToString(UiText.StringTable.GetCachedString521()),
                            length.ToString(UiText.StringTable.GetCachedString521()),
                            offset.ToString(UiText.StringTable.GetCachedString521()));
                        // Offset is the distance along the path to the next segment's start;
                        // lengths of 1200 and 900 give offsets 0 and 1200.
                        offset += length;
                    }
                }
                finally { foreach (PathSegment segment in segments) segment.Dispose(); }
                // The returned delegate must run only after the dialog is accepted; it writes the
                // start choice.
                Action<XElement> applyHandle = AddStartPage(form, flight, database);
                // In mode 1 only the total is editable. The initial rise is editable outside mode
                // 1, the final rise outside modes 1 and 3, the number keyed by wS() only in mode
                // 2, and the rise editor only in mode 3.
                ManualRiseEditor riseEditor = new ManualRiseEditor(form, flight, grid.Rows.Count); Action enabled = delegate { bool custom = form.Choices[UiText.StringTable.GetString1043()].SelectedIndex == 1; form.Numbers[UiText.StringTable.lr()].Enabled = custom; form.Numbers[UiText.StringTable.wH()].Enabled = !custom; form.Numbers[UiText.StringTable.wh()].Enabled = !custom && form.Choices[UiText.StringTable.GetString1043()].SelectedIndex != 3; form.Numbers[UiText.StringTable.wS()].Enabled = form.Choices[UiText.StringTable.GetString1043()].SelectedIndex == 2; riseEditor.SetEnabled(form.Choices[UiText.StringTable.GetString1043()].SelectedIndex == 3); };
                // Run once so the controls match the stored mode before the dialog opens.
                form.Choices[UiText.StringTable.GetString1043()].SelectedIndexChanged += delegate { enabled(); }; enabled(); ((Button)form.AcceptButton).Text = UiText.StringTable.XA();
                if (Application.ShowModalDialog(form) != DialogResult.OK) return false;
                // A blank name throws after the dialog has closed, before any setting is written.
                if (string.IsNullOrWhiteSpace(name.Text)) throw new System.ArgumentException(UiText.StringTable.Xa()); flight.SetAttributeValue(UiText.StringTable.GetCachedString533(), name.Text.Trim());
                // The mirror choice is left out here because it is stored through the side
                // attributes below.
                foreach (XAttribute attribute in form.Values(UiText.StringTable.XB()).Attributes()) if (attribute.Name != UiText.StringTable.uO()) flight.SetAttributeValue(attribute.Name, attribute.Value);
                // Side attributes are written only when the set is not locked and the role index
                // is 0 or 1; the choice index is shifted by 2.
                if (!posterior && form.Choices[UiText.StringTable.rg()].SelectedIndex <= 1) Stairs.MirrorHelpers.WriteSideAttributes(set, form.Choices[UiText.StringTable.uO()].SelectedIndex + 2, false, false);
                riseEditor.Save(flight);
                applyHandle(set); set.SetAttributeValue(UiText.StringTable.GetCachedString550(), Workflow.ReadDouble(flight, UiText.StringTable.rg(), 0) == 0 ? UiText.StringTable.Xc() : Workflow.ReadDouble(flight, UiText.StringTable.rg(), 0) == 1 ? UiText.StringTable.XC() : UiText.StringTable.Xb());
                // The model is built and then disposed straight away, so an invalid set throws
                // before true is returned.
                using (ReadModel(database, set)) { }
                return true;
            }
            finally { if (form != null) form.Dispose(); }
        }

        /// <summary>
        /// Adds the start-segment tab and returns a delegate that saves the choice. Entry 0 means
        /// the default start and has no handle; entries 1 and up name segments 2 and onward with
        /// their distance along the path. The lists choices, starts and handles share one index.
        /// </summary>
        static Action<XElement> AddStartPage(SettingsForm form, XElement spec, Database database)
        {
            TabPage startPage = form.Tab(UiText.StringTable.XD());
            ComboBox choices = new ComboBox { Left = 18, Top = 57, Width = 450, DropDownStyle = ComboBoxStyle.DropDownList };
            Button measure = new Button { Left = 480, Top = 56, Width = 145, Height = 28, Text = UiText.StringTable.Xd() };
            startPage.Controls.Add(new Label { Left = 18, Top = 20, Width = 600, Height = 30, Text = UiText.StringTable.XE() });
            startPage.Controls.AddRange(new Control[] { choices, measure });
            form.Help(startPage, UiText.StringTable.Xe(), 115);
            List<Point3d> starts = new List<Point3d>(); List<string> handles = new List<string>();
            string previous = (string)spec.Attribute(UiText.StringTable.wM());
            List<PathSegment> segments = SelectedCurves(database, spec);
            try
            {
                double offset = 0;
                choices.Items.Add(UiText.StringTable.XF()); starts.Add(Point3d.Origin); handles.Add(null);
                for (int i = 0; i < segments.Count; i++)
                {
                    PathSegment segment = segments[i];
                    // starts holds the path-direction start at Z=0; the origin placeholder at
                    // index 0 is never measured against.
                    if (i > 0) { choices.Items.Add(UiText.StringTable.Xf() + (i + 1) + UiText.StringTable.XG() + offset.ToString(UiText.StringTable.GetString346()) + UiText.StringTable.GetString347()); starts.Add(segment.Start); handles.Add(segment.Handle); }
                    offset += segment.Flat.GetDistanceAtParameter(segment.Flat.EndParam) - segment.Flat.GetDistanceAtParameter(segment.Flat.StartParam);
                }
            }
            finally { foreach (PathSegment segment in segments) segment.Dispose(); }
            // Handles compare case-insensitively; a stored handle that is not in the list gives
            // -1, which becomes the default entry 0.
            int selected = handles.FindIndex(i => string.Equals(previous, i, StringComparison.OrdinalIgnoreCase));
            // A single-segment path offers no other start, so measuring is disabled.
            choices.SelectedIndex = Math.Max(0, selected); measure.Enabled = starts.Count > 1;
            measure.Click += delegate
            {
                try
                {
                    Document doc = Application.DocumentManager.MdiActiveDocument;
                    // The modal form is hidden while the user picks a point in the drawing.
                    using (doc.Editor.StartUserInteraction(form.Handle))
                    {
                        PromptPointResult point = doc.Editor.GetPoint(UiText.StringTable.apX());
                        if (point.Status != PromptStatus.OK) return;
                        Point3d p = point.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                        p = new Point3d(p.X, p.Y, 0);
                        int index = Enumerable.Range(1, starts.Count - 1).OrderBy(i => p.DistanceTo(starts[i])).First();
                        // The pick must be within 50 of a start. If it is not exactly on one
                        // (within 0.01), no other start may be equally far. For example, 20 and
                        // 20.005 from two starts is ambiguous, and 60 from all starts is rejected.
                        if (p.DistanceTo(starts[index]) > 50 || (p.DistanceTo(starts[index]) > 0.01 && Enumerable.Range(1, starts.Count - 1).Any(i => i != index && Math.Abs(p.DistanceTo(starts[i]) - p.DistanceTo(starts[index])) < 0.01))) throw new System.ArgumentException(UiText.StringTable.apx());
                        choices.SelectedIndex = index;
                    }
                }
                catch (System.Exception error) { MessageBox.Show(form, error.Message, UiText.StringTable.XD()); }
            };
            // Writing a null handle removes the attribute. Changing the start also removes the
            // kH() child from the set.
            return delegate(XElement accepted)
            {
                string updatedHandle = handles[choices.SelectedIndex];
                spec.SetAttributeValue(UiText.StringTable.wM(), updatedHandle);
                if (!string.Equals(previous, updatedHandle, StringComparison.OrdinalIgnoreCase) && accepted.Element(UiText.StringTable.kH()) != null) accepted.Element(UiText.StringTable.kH()).Remove();
            };
        }

        /// <summary>
        /// True when the object's handle is in the stored list; this uses an exact string compare,
        /// unlike the case-insensitive compares elsewhere.
        /// </summary>
        public static bool Uses(XElement set, Autodesk.AutoCAD.DatabaseServices.ObjectId id)
        {
            if (!Is(set) || id.IsNull) return false;
            string handle = id.Handle.ToString();
            return set.Element(UiText.StringTable.Ps()).Element(UiText.StringTable.PT()).Elements(UiText.StringTable.LD()).Any(i => (string)i.Attribute(UiText.StringTable.kF()) == handle);
        }

        /// <summary>
        /// Lines are straight. A polyline counts as straight only if it has two or more vertices,
        /// its ends are at least 0.001 apart, every bulge is zero and every vertex lies within
        /// 0.001 of the line through its ends. For example, (0,0), (5,0.0005), (10,0) is straight.
        /// </summary>
        static bool IsStraight(Curve curve)
        {
            if (curve is Line) return true;
            Polyline polyline = curve as Polyline;
            if (polyline == null || polyline.NumberOfVertices < 2) return false;
            Point3d origin = polyline.GetPoint3dAt(0);
            Vector3d direction = polyline.GetPoint3dAt(polyline.NumberOfVertices - 1) - origin;
            if (direction.Length < 0.001) return false;
            direction = direction.GetNormal();
            for (int i = 0; i < polyline.NumberOfVertices; i++)
                if (Math.Abs(polyline.GetBulgeAt(i)) > 1e-10 || (polyline.GetPoint3dAt(i) - origin).CrossProduct(direction).Length > 0.001) return false;
            return true;
        }

        /// <summary>
        /// Builds the model from the stored chain and writes each segment's elevation, the arc data
        /// and the exported plan back into spec. Each curve clone passes to the model's plan; the
        /// model is disposed if building fails.
        /// </summary>
        public static Model ReadModel(Database db, XElement set)
        {
            XElement spec = set.Element(UiText.StringTable.Ps());
            List<PathSegment> segments = SelectedCurves(db, spec);
            Model m = new Model { PlanId = (string)set.Attribute(UiText.StringTable.GetString966()), Role = (string)set.Attribute(UiText.StringTable.GetCachedString550()), Width = Workflow.ReadDouble(spec, UiText.StringTable.GetCachedString534(), 10), Steps = new List<NorvaRo.Step>(), Plan = new IxteRo.Route(), Development = new NorvaRo.Development() };
            try
            {
                int placement = (int)Workflow.ReadDouble(spec, UiText.StringTable.GetString1043(), 0); bool measuredTotal = placement == 1; string flightHandle = (string)spec.Attribute(UiText.StringTable.wM());
                // A start handle must name segment 1 or later; the first segment is chosen by
                // leaving the attribute empty.
                int flight = string.IsNullOrEmpty(flightHandle) ? 0 : segments.FindIndex(item => string.Equals(item.Handle, flightHandle, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(flightHandle) && flight <= 0) throw new System.ArgumentException(UiText.StringTable.Xg());
                // rise is indexed from 0 to segments.Count, one level per segment boundary.
                double[] rise = ManualRiseLevels.Build(spec, segments.Count, flight);
                // In mode 1 the initial and final rises are forced to 0; measured is the full plan
                // length.
                double initialRise = measuredTotal ? 0 : Workflow.ReadDouble(spec, UiText.StringTable.wH(), 0), finalRise = measuredTotal ? 0 : Workflow.ReadDouble(spec, UiText.StringTable.wh(), 0), measured = segments.Sum(i => i.Flat.GetDistanceAtParameter(i.Flat.EndParam) - i.Flat.GetDistanceAtParameter(i.Flat.StartParam));
                // For example, with the first segment at 0 and an initial rise of 150, BaseZ is
                // -150, so the first step sits at BaseZ + 150 = 0.
                m.BaseZ = (placement >= 2 ? Workflow.ReadDouble(spec, UiText.StringTable.XH(), 0) : segments[0].Elevation) - initialRise;
                m.Initial = initialRise;
                m.Final = placement >= 2 ? rise[segments.Count] - rise[segments.Count - 1] : finalRise;
                // In mode 1 the path before the start segment stays flat, and the total rise is
                // spread over the rest.
                double x = 0, turn = 0, preceding = !measuredTotal || flight <= 0 ? 0 : segments.Take(flight).Sum(item => item.Flat.GetDistanceAtParameter(item.Flat.EndParam) - item.Flat.GetDistanceAtParameter(item.Flat.StartParam));
                // The stepped outline starts at the origin, with a vertical lift when there is an
                // initial rise.
                m.Development.Stepped.Add(new Point2d(0, 0)); if (initialRise > 0) m.Development.Stepped.Add(new Point2d(0, initialRise));
                for (int i = 0; i < segments.Count; i++)
                {
                    PathSegment handle = segments[i]; Curve curve = handle.Flat; double length = curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam);
                    // Mode 1 example: a total of 2800, a measured length of 10000 and 2000 before
                    // the start give, for a segment from x=4000 to 7000, y=700 and next=1750. In
                    // mode 0, heights follow the segment elevations, and the last segment adds the
                    // final rise.
                    double y = measuredTotal ? Workflow.ReadDouble(spec, UiText.StringTable.lr(), 0) * Math.Max(0, x - preceding) / (measured - preceding) : placement >= 2 ? initialRise + rise[i] : initialRise + handle.Elevation - segments[0].Elevation;
                    double next = measuredTotal ? Workflow.ReadDouble(spec, UiText.StringTable.lr(), 0) * Math.Max(0, x + length - preceding) / (measured - preceding) : placement >= 2 ? initialRise + rise[i + 1] : i + 1 < segments.Count ? (initialRise + segments[i + 1].Elevation - segments[0].Elevation) : y + finalRise;
                    // A segment with no rise is a landing; a drop of more than 0.001 is refused.
                    if (next < y - 0.001) throw new System.ArgumentException(UiText.StringTable.Xh()); bool landing = Math.Abs(next - y) < 0.001;
                    // The XML elements are in the same order as segments, so index i finds this
                    // segment's entry.
                    Arc arc = curve as Arc; XElement element = spec.Element(UiText.StringTable.PT()).Elements(UiText.StringTable.LD()).ElementAt(i);
                    element.SetAttributeValue(UiText.StringTable.GetString67(), handle.Elevation);
                    if (arc != null) { element.SetAttributeValue(UiText.StringTable.GetCachedString697(), arc.Radius); element.SetAttributeValue(UiText.StringTable.XI(), arc.Center.X); element.SetAttributeValue(UiText.StringTable.Xi(), arc.Center.Y); }
                    // Sums the signed turning: arc sweep times the normal's Z sign, and
                    // 4*atan(bulge) per polyline span, with the sign flipped when reversed. A
                    // bulge of 1 adds pi.
                    if (arc != null) turn += arc.TotalAngle * arc.Normal.Z * (handle.Reverse ? -1 : 1); if (curve is Polyline polyline) for (int j = 0; j < polyline.NumberOfVertices - 1; j++) turn += 4 * Math.Atan(polyline.GetBulgeAt(j)) * polyline.Normal.Z * (handle.Reverse ? -1 : 1);
                    m.Steps.Add(new NorvaRo.Step { Length = length, Z = m.BaseZ + y, Landing = landing, Kind = IsStraight(curve) ? UiText.StringTable.GetCachedString420() : UiText.StringTable.GetCachedString691(), Handle = handle.Handle });
                    m.Development.Sections.Add(new NorvaRo.Section { Landing = landing, Points = new List<Point2d> { new Point2d(x, y), new Point2d(x + length, next) } });
                    // Outside mode 1 the outline runs level to the segment end and then rises
                    // straight up; in mode 1 it follows the slope.
                    m.Development.Stepped.Add(new Point2d(x + length, measuredTotal ? next : y)); if (!measuredTotal && next != y) m.Development.Stepped.Add(new Point2d(x + length, next));
                    x += length; m.Plan.Parts.Add(new IxteRo.RoutePart { Curve = curve, Reverse = handle.Reverse, Length = length });
                    // The clone now belongs to the plan part, so clearing Flat stops the finally
                    // block from disposing it.
                    handle.Flat = null;
                }
                // A negative total turn marks the path as clockwise.
                m.Plan.Length = x; m.FinishedHeight = m.Development.Sections.Last().Points.Last().Y; m.Clockwise = turn < 0;
                // Any earlier exported plan is removed so only one copy remains in spec.
                if (spec.Element(UiText.StringTable.XJ()) != null) spec.Element(UiText.StringTable.XJ()).Remove(); spec.Add(m.Plan.Export(UiText.StringTable.XJ()));
                Stairs.LandingTools.ApplyLowerLanding(m, flight); LivePathExtensions.Apply(m, set, flight > 0); LivePitch.Apply(m, set);
                return m;
            }
            catch { m.Dispose(); throw; }
            finally { foreach (PathSegment segment in segments) segment.Dispose(); }
        }
        /// <summary>
        /// Adds two vertical lines at the start and end of the profile, reaching 250 below and
        /// above its height, and a text with the plan length under them. Each item is paired with
        /// the layer at the same index in layers.
        /// </summary>
        public static void Labels(Model m, XElement set, List<Entity> items, List<string> layers)
        {
            if (!Is(set)) return;
            double x = Workflow.ReadDouble(set, UiText.StringTable.GetString65(), 0), y = Workflow.ReadDouble(set, UiText.StringTable.GetString66(), 0);
            foreach (double value in new[] { 0, m.Plan.Length })
            {
                items.Add(new Line(new Point3d(x + value, y - 250, 0), new Point3d(x + value, y + m.FinishedHeight + 250, 0)));
                layers.Add(UiText.StringTable.pj());
            }
            items.Add(new DBText { Height = 22, Position = new Point3d(x + 10, y - 310, 0), TextString = UiText.StringTable.Xj() + m.Plan.Length.ToString(UiText.StringTable.GetCachedString521()) + UiText.StringTable.XK() }); layers.Add(UiText.StringTable.pj());
        }
    }
}
