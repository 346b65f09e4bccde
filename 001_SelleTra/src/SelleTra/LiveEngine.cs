/*
 * Keeps stair and balustrade builds in an AutoCAD drawing in step with the user's edits, with at
 * most one rebuild per user action. Each open document gets a DocumentState in the shared
 * Documents map. Database events record touched object ids in that state's Dirty set, and command
 * events track nesting through the Display and History stacks. When the outermost command ends, or
 * AutoCAD goes idle, Flush works out which sets the dirty ids affect, rebuilds them and their
 * dependent runs and wraps in one transaction, and then regenerates the view. Undo notifications
 * and suppressed commands throw pending work away instead of rebuilding it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Licensing;
using Stairs;
using UiText;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// AutoCAD creates one extension application per assembly: the live engine, not the converter.
[assembly: ExtensionApplication(typeof(SelleTra.LiveEngine))]

namespace SelleTra
{
    // ONE Regen per user action, never per picked point. Per document we keep a
    // dirty object set; edits are coalesced until the command ends or AutoCAD
    // goes idle, then every affected set is rebuilt in one transaction.
    public sealed class LiveEngine : IExtensionApplication
    {
        /// <summary>
        /// The lifetime handlers are subscribed before the documents that are already open are
        /// attached, so documents opened later also get state. Idle is hooked last, once every open
        /// document has state.
        /// </summary>
        public void Initialize()
        {
            LiveRibbon.Initialize();
            Application.DocumentManager.DocumentCreated += Created;
            Application.DocumentManager.DocumentToBeDestroyed += Closing;
            foreach (Document d in Application.DocumentManager) Attach(d);
            Application.Idle += Idle;
        }

        /// <summary>
        /// Detach removes entries from Documents, so the loop walks a ToArray copy of the keys
        /// instead of the live key collection.
        /// </summary>
        public void Terminate()
        {
            LiveRibbon.Terminate();
            Application.Idle -= Idle;
            Application.DocumentManager.DocumentCreated -= Created;
            Application.DocumentManager.DocumentToBeDestroyed -= Closing;
            foreach (Document d in Documents.Keys.ToArray()) Detach(d);
        }

        private static void Created(object sender, DocumentCollectionEventArgs e) { Attach(e.Document); }

        private static void Closing(object sender, DocumentCollectionEventArgs e) { Detach(e.Document); }

        /// <summary>
        /// Shared by every static handler. Entries are added only by Attach and removed only by
        /// Detach. Database-event handlers find their document by scanning for a matching Database,
        /// and they stop at the first match.
        /// </summary>
        private static readonly Dictionary<Document, DocumentState> Documents =
            new Dictionary<Document, DocumentState>();

        /// <summary>Per-document state.</summary>
        private sealed class DocumentState
        {
            /// <summary>
            /// True while Flush or WithoutUpdates runs. Mark drops events while it is set, so the
            /// engine's own writes never re-dirty the document.
            /// </summary>
            public bool Busy;
            /// <summary>
            /// Set by Pause. It blocks only the automatic flushes from Ended and Idle. Flush itself
            /// does not check it, which is why Pause(false) can flush straight away.
            /// </summary>
            public bool Paused;
            public bool Queued;
            /// <summary>
            /// Holds the message of the last failed Flush, or null after a pass succeeds. Status
            /// reports it.
            /// </summary>
            public string Error;
            public string LastCompletedCommand;
            public string LastDisplayCommand;
            /// <summary>
            /// Counts the events that Display.ShouldSkip filtered out instead of dirtying; reported
            /// by Status.
            /// </summary>
            public int DisplayNotifications;
            /// <summary>
            /// Undo scope opened in Starting for an outermost, non-suppressed command whose name
            /// matches a prefix. It is disposed when History.Depth returns to zero, or in Detach.
            /// </summary>
            public AcadDocumentScope UndoGroup;
            public readonly HashSet<ObjectId> Dirty = new HashSet<ObjectId>();
            /// <summary>
            /// Starts true, so the first Flush of a new document runs the categorize pass even with
            /// an empty dirty set.
            /// </summary>
            public bool SurveyCheck = true;

            /// <summary>
            /// Push in Starting and Pop in Ended or Cancelled. Pop reports whether the finished
            /// command counted as a display command.
            /// </summary>
            public readonly CommandStack Display = new CommandStack();

            /// <summary>
            /// Tracks command nesting (Depth), plus the Suppress, Replaying and Restored flags that
            /// every handler here consults.
            /// </summary>
            public readonly CommandJournal History = new CommandJournal();
        }

        /// <summary>
        /// Attach is also called from WithoutUpdates, Pause, Status and Flush, so the guard keeps
        /// handlers from being subscribed twice. A double subscription would push the display stack
        /// twice per command.
        /// </summary>
        private static void Attach(Document d)
        {
            if (Documents.ContainsKey(d)) return;
            Documents[d] = new DocumentState();
            d.Database.ObjectModified += Changed;
            d.Database.ObjectAppended += Appended;
            d.Database.ObjectErased += Erased;
            d.CommandWillStart += Starting;
            d.CommandEnded += Ended;
            d.CommandCancelled += Cancelled;
            // A failed command is handled exactly like a cancelled one.
            d.CommandFailed += Cancelled;
        }

        private static void Detach(Document d)
        {
            DocumentState s;
            // An open undo scope is closed before the state is dropped, so no scope outlives the
            // document's tracking.
            if (Documents.TryGetValue(d, out s) && s.UndoGroup != null)
            {
                s.UndoGroup.Dispose();
                s.UndoGroup = null;
            }
            d.Database.ObjectModified -= Changed;
            d.Database.ObjectAppended -= Appended;
            d.Database.ObjectErased -= Erased;
            d.CommandWillStart -= Starting;
            d.CommandEnded -= Ended;
            d.CommandCancelled -= Cancelled;
            d.CommandFailed -= Cancelled;
            Documents.Remove(d);
        }

        /// <summary>A referenced object changed. Remember it so the next regen
        /// can react, but never regen now.</summary>
        internal static void ReferenceChanged(Database db, ObjectId id)
        {
            // Unlike Mark, this ignores Busy, so references changed during a rebuild still reach
            // the next pass. It is dropped only while the history is suppressed.
            foreach (KeyValuePair<Document, DocumentState> entry in Documents)
                if (entry.Key.Database == db && !entry.Value.History.Suppress)
                {
                    entry.Value.Dirty.Add(id);
                    return;
                }
        }

        /// <summary>
        /// Appends and erases pass modification as false, so Display.ShouldSkip can treat them
        /// differently from plain modifications. A skipped event is only counted, never dirtied.
        /// </summary>
        private static void Mark(Database db, ObjectId id, bool modification = true)
        {
            foreach (KeyValuePair<Document, DocumentState> entry in Documents)
                if (entry.Key.Database == db && !entry.Value.Busy && !entry.Value.History.Suppress)
                {
                    DocumentState state = entry.Value;
                    if (state.Display.ShouldSkip(modification))
                    {
                        state.DisplayNotifications++;
                        return;
                    }

                    state.Dirty.Add(id);
                    return;
                }
        }

        private static void Changed(object sender, ObjectEventArgs e)
        {
            // Undo notifications go to ReplayNotification first. The object is marked only when
            // that returns false.
            if (ReplayNotification((Database)sender, e.DBObject.IsUndoing)) return;
            Mark((Database)sender, e.DBObject.ObjectId);
        }

        private static void Appended(object sender, ObjectEventArgs e)
        {
            if (ReplayNotification((Database)sender, e.DBObject.IsUndoing)) return;
            Mark((Database)sender, e.DBObject.ObjectId, false);
        }

        private static void Erased(object sender, ObjectErasedEventArgs e)
        {
            if (ReplayNotification((Database)sender, e.DBObject.IsUndoing)) return;
            Mark((Database)sender, e.DBObject.ObjectId, false);
        }

        /// <summary>Handles an undo notification: unless a command is running
        /// without replay, marks the history restored and drops the document's
        /// pending work. Returns false for a normal event.</summary>
        private static bool ReplayNotification(Database db, bool undoing)
        {
            // Ordinary events return false at once and are marked as usual.
            if (!undoing) return false;
            foreach (KeyValuePair<Document, DocumentState> entry in Documents)
                if (entry.Key.Database == db)
                {
                    CommandJournal history = entry.Value.History;
                    // An undo that happens inside a running command that is not a replay is
                    // treated as a normal edit and returns false, so the object gets marked.
                    if (history.Depth > 0 && !history.Replaying)
                        return false;
                    // Any other undo has already restored the drawing. The history is flagged
                    // restored, and pending dirty ids, the survey check and the queue flag are
                    // dropped, so the next automatic Flush does nothing.
                    history.MarkRestored();
                    entry.Value.Dirty.Clear();
                    entry.Value.SurveyCheck = false;
                    entry.Value.Queued = false;
                    break;
                }
            // Also reached when no document owns the database, so the event is swallowed.
            return true;
        }

        private static void Starting(object sender, CommandEventArgs e)
        {
            DocumentState state;
            if (!Documents.TryGetValue((Document)sender, out state)) return;
            // Both stacks are pushed before anything is checked, so Depth == 1 below means this is
            // the outermost command.
            state.Display.Push(e.GlobalCommandName);
            state.History.Record(e.GlobalCommandName);
            if (state.History.Depth == 1
                && !state.History.Suppress
                && CommandNames.Normalize(e.GlobalCommandName).StartsWith(StringTable.GetString1789(), StringComparison.Ordinal))
                state.UndoGroup = AcadDocumentScope.BeginScope((Document)sender);

            // A suppressed command discards everything collected so far, so nothing recorded
            // before it is rebuilt afterwards.
            if (state.History.Suppress)
            {
                state.Dirty.Clear();
                state.SurveyCheck = false;
                state.Queued = false;
            }
        }

        private static void Ended(object sender, CommandEventArgs e)
        {
            Document d = (Document)sender;
            DocumentState state;
            if (!Documents.TryGetValue(d, out state)) return;
            // Popping and rewinding come first so Depth reflects the nesting that remains. Rewind
            // reports whether the command that just finished was suppressed.
            bool displayCommand = state.Display.Pop(e.GlobalCommandName);
            bool finishedSuppressed = state.History.Rewind(e.GlobalCommandName);
            state.LastCompletedCommand = e.GlobalCommandName;
            if (displayCommand)
                state.LastDisplayCommand = e.GlobalCommandName;
            state.Queued = false;
            try
            {
                // Even on this early return, the finally block still closes the undo scope.
                if (finishedSuppressed || state.History.Suppress)
                {
                    state.Dirty.Clear();
                    state.SurveyCheck = false;
                    return;
                }

                // Display commands and nested commands keep the dirty set for the outer command or
                // for Idle.
                if (state.Display.IgnoreModification || state.History.Depth > 0) return;
                // Ending a command whose name passes the source-layer check turns the survey check
                // back on for the next pass.
                if (PolylineGeometry.IsSourceLayerName(e.GlobalCommandName))
                    state.SurveyCheck = true;
                if (SurveyPolylineHelpers.IsSystemFlagSet()) return;

                // Only the active document flushes here, and only when it is not busy or paused
                // and has no pickfirst selection. Otherwise the work waits for Idle.
                if (state.Busy || state.Paused || d != Application.DocumentManager.MdiActiveDocument || HasSelection(d)) return;
                Flush(d, false);
            }
            finally
            {
                // The scope is closed after Flush, so the rebuild lands inside the same undo step
                // as the command that caused it.
                if (state.History.Depth == 0 && state.UndoGroup != null)
                {
                    state.UndoGroup.Dispose();
                    state.UndoGroup = null;
                }
            }
        }

        private static void Cancelled(object sender, CommandEventArgs e)
        {
            DocumentState state;
            if (!Documents.TryGetValue((Document)sender, out state)) return;
            bool displayCommand = state.Display.Pop(e.GlobalCommandName);
            bool suppressedCancel = state.History.Rewind(e.GlobalCommandName);
            state.LastCompletedCommand = e.GlobalCommandName;
            if (displayCommand)
                state.LastDisplayCommand = e.GlobalCommandName;
            state.Queued = false;
            // No flush happens on a cancel, so the scope can close before the suppression check.
            if (state.History.Depth == 0 && state.UndoGroup != null)
            {
                state.UndoGroup.Dispose();
                state.UndoGroup = null;
            }
            if (suppressedCancel || state.History.Suppress)
            {
                state.Dirty.Clear();
                state.SurveyCheck = false;
                return;
            }

            // A nested cancel, or the cancel of a display command, leaves the dirty set for the
            // enclosing command.
            if (state.History.Depth > 0 || displayCommand) return;
            state.Dirty.Clear(); // cancelled command -> its undo already restored everything
        }

        private static bool HasSelection(Document d)
        {
            // A status of OK means a pickfirst selection exists. Both automatic paths skip
            // flushing while it does.
            return d.Editor.SelectImplied().Status == PromptStatus.OK;
        }

        private static void Idle(object sender, EventArgs e)
        {
            Document d = Application.DocumentManager.MdiActiveDocument;
            DocumentState state;
            // Idle fires repeatedly, so every cheap guard runs before Flush. With no dirty ids and
            // no survey check pending there is nothing to do. Flush clears both before it builds,
            // so a failed pass is not retried on every idle tick.
            if (d == null || !Documents.TryGetValue(d, out state) || state.Busy
                || state.Paused
                || state.History.Suppress || state.History.Depth > 0 || (state.Dirty.Count == 0 && !state.SurveyCheck) || SurveyPolylineHelpers.IsSystemFlagSet()
                || !d.Editor.IsQuiescent
                || !string.IsNullOrEmpty(d.CommandInProgress)) return;
            if (!HasSelection(d)) Flush(d, false);
        }

        /// <summary>True while a regen is running in the active document.</summary>
        public static bool Updating
        {
            // Reports only the active document; a rebuild in a background document reads as false.
            get
            {
                Document d = Application.DocumentManager.MdiActiveDocument;
                return d != null && Documents.ContainsKey(d) && Documents[d].Busy;
            }
        }

        /// <summary>Refresh every run and wrap that uses <paramref name="set"/>
        /// as ONE undoable step against the given database.</summary>
        public static void RefreshDependents(Database db, XElement set)
        {
            // Busy is set for the whole body, so Mark ignores these writes. Every matching run and
            // wrap is emitted inside one transaction.
            WithoutUpdates(delegate
            {
                using (Transaction t = db.TransactionManager.StartTransaction())
                {
                    // Runs and wraps are matched to the set through their parent attribute,
                    // compared with the set's id attribute.
                    string id = (string)set.Attribute(StringTable.GetString33());
                    List<XElement> runs = LiveRecords.Read(db, StringTable.GetCachedString524());
                    // Each emit receives a fresh copy of the record together with the stored
                    // record, and runs through OverrideRecovery.Dependent with its own category
                    // string.
                    foreach (XElement r in runs.Where(delegate(XElement x) { return (string)x.Attribute(StringTable.GetCachedString546()) == id; }))
                        OverrideRecovery.Dependent(db, StringTable.GetCachedString557(), delegate { LiveInfills.Emit(db, new XElement(r), r); });
                    List<XElement> wraps = LiveRecords.Read(db, StringTable.GetString986());
                    foreach (XElement w in wraps.Where(delegate(XElement x) { return (string)x.Attribute(StringTable.GetCachedString546()) == id; }))
                        OverrideRecovery.Dependent(db, StringTable.GetString1986(), delegate { LiveWrap.Emit(db, new XElement(w), w); });
                    t.Commit();
                }
            });
        }

        /// <summary>Run an action that modifies the build database WITHOUT refreshing,
        /// so the caller can refresh once at the end.</summary>
        public static void WithoutUpdates(Action action)
        {
            LicenseManager.RequireLicense();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Attach guarantees Documents[doc] exists even if the document was never seen before.
            Attach(doc);
            DocumentState state = Documents[doc];
            // The call throws while a replay is running, or when it is not nested and
            // ResumeRecording returns false. Nested calls, where Busy is already true, skip
            // ResumeRecording entirely.
            if (state.History.Replaying || (!state.Busy && !state.History.ResumeRecording()))
            {
                throw new InvalidOperationException(StringTable.GetString1975());
            }

            // Saving the old Busy value makes nesting work: an inner call opens no scope and
            // leaves Busy true when it returns.
            bool wasBusy = state.Busy;
            // An undo scope is opened only by the outermost call made outside any command.
            AcadDocumentScope group = !wasBusy && state.History.Depth == 0
                ? AcadDocumentScope.BeginScope(doc)
                : null;
            state.Busy = true;
            // The finally block restores Busy and closes the scope even when the action throws.
            // Nothing is flushed here; the caller refreshes.
            try { action(); }
            finally { state.Busy = wasBusy; group?.Dispose(); }
        }

        /// <summary>"Stop updating" while rebuilds misbehave. Flushing on RESUME
        /// brings the web back up to date with whatever was edited meanwhile.</summary>
        public static void Pause(bool pause)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Attach(doc);
            Documents[doc].Paused = pause;
            doc.Editor.WriteMessage(pause ? StringTable.GetString1977() : StringTable.GetString1976());
            // Resuming flushes with all set to true. That plans every set, so edits ignored while
            // paused are caught up.
            if (!pause) Flush(doc, true);
        }

        public static void Status()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Attach(doc);
            DocumentState state = Documents[doc];
            // Writes a summary: paused state, number of sets, runs and wraps, and the last error
            // or a fallback text.
            doc.Editor.WriteMessage(StringTable.GetString1978(),
                state.Paused ? StringTable.GetString1980() : StringTable.GetString1979(),
                Workflow.Sets(doc.Database).Count,
                LiveRecords.Read(doc.Database, StringTable.GetCachedString524()).Count,
                LiveRecords.Read(doc.Database, StringTable.GetString986()).Count,
                state.Error ?? StringTable.GetString1981());
            // A second line gives the last completed command, the last display command and the
            // count of skipped display notifications.
            doc.Editor.WriteMessage(StringTable.GetString1982(),
                state.LastCompletedCommand ?? StringTable.GetString1983(),
                state.LastDisplayCommand ?? StringTable.GetString1983(),
                state.DisplayNotifications);
        }

        private static bool NeedsDevelopmentRefresh(XElement s, Entity entity)
        {
            Polyline p = entity as Polyline;
            // Only polylines on one fixed layer, or on a layer that DevelopmentEdits accepts, can
            // trigger a refresh. An erased one always does.
            if (p == null || (p.Layer != StringTable.GetString1580() && !DevelopmentEdits.Editable(p.Layer))) return false;
            if (entity.IsErased) return true;
            string signature = LivePitch.Signature(p);
            // On the fixed layer, the polyline's current signature is compared with the one stored
            // on the set.
            if (p.Layer == StringTable.GetString1580())
                return signature != (string)s.Attribute(StringTable.GetString1984());
            // On an editable layer, a refresh is needed unless some stored development element has
            // both the same layer and the same signature. If the development container is missing,
            // a refresh is always needed.
            XElement developments = s.Element(StringTable.GetString1566());
            return developments == null || !developments.Elements(StringTable.GetString1567()).Any(delegate(XElement d) { return (string)d.Attribute(StringTable.GetString1101()) == p.Layer && (string)d.Attribute(StringTable.GetString1169()) == signature; });
        }

        /// <summary>Rebuild every affected build once and save once.
        /// Returns false when the pass was skipped or failed.</summary>
        public static bool Flush(Document doc, bool all, string developmentId = null)
        {
            // Returns false without touching state when unlicensed, already building, replaying,
            // or blocked by the system flag.
            if (!LicenseManager.IsLicensed()) return false;
            Attach(doc);
            DocumentState state = Documents[doc];
            if (state.Busy || state.History.Replaying || SurveyPolylineHelpers.IsSystemFlagSet()) return false;
            // After an undo restore, automatic passes stay off. Only an explicit full pass resumes
            // recording and forces a survey check.
            if (state.History.Restored)
            {
                if (!all) return false; // automatic steady-state never revives
                state.History.ResumeRecording();
                state.SurveyCheck = true;
            }
            // Pending work is taken and cleared before the build starts, so a failed pass does not
            // leave the same ids to be retried.
            bool categorize = state.SurveyCheck;
            state.SurveyCheck = false;
            ObjectId[] dirty = state.Dirty.ToArray();
            state.Dirty.Clear();
            state.Queued = false;
            if (dirty.Length == 0 && !all && !categorize)
                return true; // an already-current document is a no-op, not a failure
            // Set for the whole pass, so Mark drops the database events caused by the rebuild
            // itself.
            state.Busy = true;
            bool built = false;
            // Sets rebuilt before a failure: if the live pass faults we still
            // write a restore snapshot for these.
            List<XElement> written = new List<XElement>();
            try
            {
                // The document is locked because Flush can also run from Idle or from the ribbon,
                // outside any command.
                using (doc.LockDocument())
                using (Transaction t = doc.Database.TransactionManager.StartTransaction())
                {
                    Database db = doc.Database;
                    // The full scan is requested for an explicit pass or a categorize pass. The
                    // returned values are plan keys: they seed plans, which is later compared with
                    // each set's plan attribute.
                    HashSet<string> emitted = SurveyPolylineHelpers.CollectEmittedHandles(db, t, dirty, all || categorize);
                    List<XElement> sets = Workflow.Sets(db);
                    List<XElement> runs = LiveRecords.Read(db, StringTable.GetCachedString524());
                    List<XElement> wraps = LiveRecords.Read(db, StringTable.GetString986());
                    HashSet<string> plans = new HashSet<string>(emitted);
                    HashSet<string> runIds = new HashSet<string>();
                    HashSet<string> capture = new HashSet<string>();
                    List<Tuple<string, ObjectId>> edits = new List<Tuple<string, ObjectId>>();
                    HashSet<string> modifiedBlocks = new HashSet<string>();
                    HashSet<string> fixingTargets = new HashSet<string>();
                    // A full pass plans every set.
                    if (all)
                        foreach (XElement set in sets)
                            plans.Add((string)set.Attribute(StringTable.GetString966()));
                    // Each dirty id can plan sets by several routes: manual development use,
                    // linked fixing circles, persisted records that list its handle, workflow
                    // data, run membership, its owning block, and wraps that reference it.
                    foreach (ObjectId id in dirty)
                    {
                        if (id.IsNull || !id.IsValid) continue;
                        foreach (XElement setUse in sets.Where(delegate(XElement candidate) { return ManualDevelopment.Uses(candidate, id); }))
                            plans.Add((string)setUse.Attribute(StringTable.GetString966()));
                        DBObject obj;
                        // Opening with openErased set to true lets erased objects still plan their
                        // sets. An id that cannot be opened is skipped.
                        try { obj = t.GetObject(id, OpenMode.ForRead, true); }
                        catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                        Circle hostedCircle = obj as Circle;
                        // Linked circles are collected by set id, not by plan key, and are merged
                        // in when affected is built.
                        if (hostedCircle != null)
                            foreach (XElement link in sets.Where(delegate(XElement candidate) { return BalustradeFixingLink.IsCircleLinked(candidate, hostedCircle); }))
                                fixingTargets.Add((string)link.Attribute(StringTable.GetString33()));

                        Entity e = obj as Entity;
                        if (e != null)
                        {
                            // Each of three persisted records on the entity plans its set, but
                            // only if the record still lists this entity's handle.
                            foreach (string key in new string[] { StringTable.GetString69(), StringTable.GetCachedString387(), StringTable.GetString824() })
                            {
                                string xml = Persistence.Get(t, e, key);
                                if (xml == null) continue;
                                XElement data = XElement.Parse(xml);
                                if (data.Element(StringTable.GetString61()).Elements(StringTable.GetString62()).Any(delegate(XElement r) { return r.Value == e.Handle.ToString(); }))
                                    plans.Add((string)data.Attribute(StringTable.GetString33()));
                            }

                            XElement dataW = Workflow.Data(t, e);
                            if (dataW != null)
                            {
                                // The entity must appear in its source set's reference list before
                                // its development, capture or edit tracking counts.
                                XElement sourceSet = sets.FirstOrDefault(delegate(XElement candidate) { return (string)candidate.Attribute(StringTable.GetString33()) == (string)dataW.Attribute(StringTable.GetString33()); });
                                if (sourceSet != null
                                    && sourceSet.Element(StringTable.GetString61()).Elements(StringTable.GetString62()).Any(delegate(XElement r) { return r.Value == e.Handle.ToString(); }))
                                {
                                    if (NeedsDevelopmentRefresh(sourceSet, e))
                                        plans.Add((string)sourceSet.Attribute(StringTable.GetString966()));
                                    // Sets whose fixed-layer polylines changed go to capture.
                                    // Every such polyline of the set is captured before emitting.
                                    if (e.Layer == StringTable.GetString1580() && !e.IsErased)
                                        capture.Add((string)sourceSet.Attribute(StringTable.GetString33()));
                                    if (DevelopmentEdits.Editable(e.Layer) && !e.IsErased)
                                        edits.Add(Tuple.Create((string)sourceSet.Attribute(StringTable.GetString33()), e.ObjectId));
                                }
                            }
                            // A run is refreshed only if it lists the entity's handle and its
                            // parent set still exists.
                            string runId = Persistence.Get(t, e, StringTable.GetCachedString523());
                            XElement run = runs.FirstOrDefault(delegate(XElement candidate) { return (string)candidate.Attribute(StringTable.GetString33()) == runId; });
                            if (run != null
                                && run.Element(StringTable.GetString61()).Elements().Any(delegate(XElement r) { return r.Value == e.Handle.ToString(); })
                                && sets.FirstOrDefault(delegate(XElement s) { return (string)s.Attribute(StringTable.GetString33()) == (string)run.Attribute(StringTable.GetCachedString546()); }) != null)
                                runIds.Add((string)run.Attribute(StringTable.GetString33()));
                        }
                        // For a non-entity, the object itself is used as the owner, so an edited
                        // block definition records its own name. An entity inside a block
                        // definition records that block's name.
                        ObjectId owner = e == null ? id : e.OwnerId;
                        if (!owner.IsNull && owner.IsValid && !owner.IsErased)
                        {
                            BlockTableRecord owningBlock = t.GetObject(owner, OpenMode.ForRead) as BlockTableRecord;
                            if (owningBlock != null) modifiedBlocks.Add(owningBlock.Name);
                        }
                        // Uses obj rather than e, so wraps that reference non-entity objects by
                        // handle also plan their parent set.
                        foreach (XElement wrap in wraps.Where(delegate(XElement w) { return w.Element(StringTable.GetString1598()).Elements(StringTable.GetString1150()).Any(delegate(XElement r) { return (string)r.Attribute(StringTable.GetString1102()) == obj.Handle.ToString(); }); }))
                        {
                            XElement set = sets.FirstOrDefault(delegate(XElement s) { return (string)s.Attribute(StringTable.GetString33()) == (string)wrap.Attribute(StringTable.GetCachedString546()); });
                            if (set != null) plans.Add((string)set.Attribute(StringTable.GetString966()));
                        }
                    }
                    // Runs whose block references name a modified block are refreshed too,
                    // provided their parent set exists.
                    foreach (XElement run in runs)
                    {
                        IEnumerable<XElement> refs = run.Element(StringTable.GetCachedString666()).Elements(StringTable.GetCachedString662());
                        if (refs.Any(delegate(XElement r) { return modifiedBlocks.Contains((string)r.Attribute(StringTable.GetString1027())); })
                            && sets.FirstOrDefault(delegate(XElement candidate) { return (string)candidate.Attribute(StringTable.GetString33()) == (string)run.Attribute(StringTable.GetCachedString546()); }) != null)
                            runIds.Add((string)run.Attribute(StringTable.GetString33()));
                    }
                    // A wrap is replanned when one of its referenced block references points at a
                    // modified block definition. References that cannot be resolved, are erased,
                    // or are not block references are skipped.
                    foreach (XElement wrap in wraps)
                    {
                        IEnumerable<XElement> references = wrap.Element(StringTable.GetString1598()).Elements(StringTable.GetString1150());
                        foreach (XElement r in references)
                        {
                            ObjectId id;
                            try { id = LiveRecords.Resolve(db, (string)r.Attribute(StringTable.GetString1102())); }
                            catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                            if (id.IsErased) continue;
                            BlockReference br = t.GetObject(id, OpenMode.ForRead) as BlockReference;
                            if (br == null) continue;
                            BlockTableRecord owner = (BlockTableRecord)t.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                            if (!modifiedBlocks.Contains(owner.Name)) continue;
                            XElement set = sets.FirstOrDefault(delegate(XElement s) { return (string)s.Attribute(StringTable.GetString33()) == (string)wrap.Attribute(StringTable.GetCachedString546()); });
                            if (set != null) plans.Add((string)set.Attribute(StringTable.GetString966()));
                        }
                    }

                    List<XElement> affected = sets.Where(delegate(XElement s)
                    {
                        // A developmentId overrides all the planning and rebuilds exactly that one
                        // set.
                        if (developmentId != null)
                            return (string)s.Attribute(StringTable.GetString33()) == developmentId;
                        return plans.Contains((string)s.Attribute(StringTable.GetString966())) || fixingTargets.Contains((string)s.Attribute(StringTable.GetString33()));
                    }).ToList();
                    HashSet<string> changedDevelopments = new HashSet<string>(affected.Select(delegate(XElement s) { return (string)s.Attribute(StringTable.GetString33()); }));
                    // Adds sets whose evidence element points at a set that is already affected.
                    // This is one level only. ToArray finishes the query before AddRange changes
                    // the list it reads.
                    affected.AddRange(sets.Where(delegate(XElement s)
                    {
                        XElement evidence = s.Element(StringTable.GetString937());
                        return !affected.Contains(s)
                            && evidence != null
                            && changedDevelopments.Contains((string)evidence.Attribute(StringTable.GetString733()));
                    }).ToArray());
                    // Sets with a conflicting archive are dropped from this pass. Runs of those
                    // sets are also excluded below, even when they were flagged through runIds.
                    HashSet<string> pausedLinks = new HashSet<string>(sets.Where(delegate(XElement s) { return ArchiveManager.HasConflictingSet(db, s); }).Select(delegate(XElement s) { return (string)s.Attribute(StringTable.GetString33()); }));
                    if (affected.RemoveAll(delegate(XElement s) { return pausedLinks.Contains((string)s.Attribute(StringTable.GetString33())); }) > 0 && all)
                        doc.Editor.WriteMessage(StringTable.GetString1985());
                    // Every set still affected is listed before any capture or emit, so the catch
                    // block can write a snapshot for each of them.
                    written.AddRange(affected);
                    foreach (XElement set in affected.Where(delegate(XElement s) { return capture.Contains((string)s.Attribute(StringTable.GetString33())); }))
                    {
                        foreach (XElement rf in set.Element(StringTable.GetString61()).Elements(StringTable.GetString62()))
                        {
                            ObjectId rid;
                            try { rid = LiveRecords.Resolve(db, rf.Value); }
                            catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                            if (rid.IsErased) continue;
                            Polyline pl = t.GetObject(rid, OpenMode.ForRead) as Polyline;
                            if (pl != null && pl.Layer == StringTable.GetString1580()) LivePitch.CaptureOrDiscard(db, set, pl);
                        }
                    }
                    // A full pass captures every editable polyline of each affected set. The
                    // duplicate check keeps a polyline already queued from being captured twice.
                    if (all)
                    {
                        foreach (XElement set in affected)
                        {
                            foreach (XElement r in set.Element(StringTable.GetString61()).Elements(StringTable.GetString62()))
                            {
                                ObjectId rid;
                                try { rid = LiveRecords.Resolve(db, r.Value); }
                                catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                                if (rid.IsErased) continue;
                                Polyline pl = t.GetObject(rid, OpenMode.ForRead) as Polyline;
                                if (pl != null
                                    && DevelopmentEdits.Editable(pl.Layer)
                                    && !edits.Any(delegate(Tuple<string, ObjectId> x) { return x.Item2 == rid; }))
                                    edits.Add(Tuple.Create((string)set.Attribute(StringTable.GetString33()), rid));
                            }
                        }
                    }
                    foreach (Tuple<string, ObjectId> entry in edits)
                    {
                        // Edits whose set was dropped or never became affected are skipped.
                        XElement set = affected.FirstOrDefault(delegate(XElement s) { return (string)s.Attribute(StringTable.GetString33()) == entry.Item1; });
                        Polyline pl = t.GetObject(entry.Item2, OpenMode.ForRead) as Polyline;
                        if (set != null && pl != null)
                            DevelopmentEdits.CaptureOrDiscard(db, set, pl);
                    }
                    // The stable sort emits sets that have the second element and no evidence
                    // first, then sets with neither, and evidence-based sets last. For example, a
                    // set carrying evidence, listed first, is still emitted after a plain set
                    // listed after it.
                    foreach (XElement run in affected.OrderBy(delegate(XElement s) { return s.Element(StringTable.GetString937()) != null ? 2 : s.Element(StringTable.GetString943()) == null ? 1 : 0; }))
                        Workflow.Emit(db, run);
                    // Dependent runs and wraps are emitted after all sets, each from a fresh copy
                    // of its record.
                    HashSet<string> ids = new HashSet<string>(affected.Select(delegate(XElement s) { return (string)s.Attribute(StringTable.GetString33()); }));
                    foreach (XElement run in runs.Where(delegate(XElement r) { return !pausedLinks.Contains((string)r.Attribute(StringTable.GetCachedString546())) && (ids.Contains((string)r.Attribute(StringTable.GetCachedString546())) || runIds.Contains((string)r.Attribute(StringTable.GetString33()))); }))
                        OverrideRecovery.Dependent(db, StringTable.GetCachedString557(), delegate { LiveInfills.Emit(db, new XElement(run), run); });
                    foreach (XElement wrap in wraps.Where(delegate(XElement w) { return ids.Contains((string)w.Attribute(StringTable.GetCachedString546())); }))
                        OverrideRecovery.Dependent(db, StringTable.GetString1986(), delegate { LiveWrap.Emit(db, new XElement(wrap), wrap); });
                    // Rail bases and holes are refreshed only when at least one set or run was
                    // rebuilt.
                    if (affected.Count > 0 || runIds.Count > 0) { LiveParts.RefreshRailBases(db, null); LiveHoles.Apply(db); }
                    // The commit happens before the regen and messages. If anything above throws,
                    // the transaction is disposed without a commit and its changes are rolled
                    // back.
                    t.Commit();
                    state.Error = null;
                    built = true;
                    // The regen and report happen only when something was emitted or rebuilt.
                    if (emitted.Count > 0 || affected.Count > 0 || runIds.Count > 0)
                    {
                        doc.Editor.Regen();
                        if (emitted.Count > 0)
                            doc.Editor.WriteMessage(StringTable.GetString1987(), emitted.Count);
                        doc.Editor.WriteMessage(StringTable.GetString1988(), affected.Count);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Write a restore snapshot for each set rebuilt so far so the
                // next edit diffs against the last good state.
                foreach (XElement captured in written)
                {
                    // Errors are swallowed per set, so one failing snapshot does not stop the
                    // rest.
                    try { OverrideRecovery.SaveCleaned(doc.Database, captured); }
                    catch (System.Exception) { }
                }
                state.Error = ex.Message;
                doc.Editor.WriteMessage(StringTable.GetString1989(), ex.Message);
            }
            finally { state.Busy = false; }
            // False after an exception. A pass with nothing to rebuild still returns true.
            return built;
        }
    }
}
