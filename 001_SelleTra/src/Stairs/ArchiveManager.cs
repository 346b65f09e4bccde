/*
 * Moves a live development and the records built from it into an archive store, and brings them
 * back. ArchiveDevelopment checks that nothing outside the development depends on it. It then
 * copies the entry, the hand and fork records whose source is its id, and the demand records it
 * fully owns into one archive item, and removes their geometry and named-object entries.
 * RunArchiveDialog loops a modal list of archived items, where each can be restored, relinked to
 * another set and restored, or deleted. Every change runs in one transaction with live updates
 * suspended.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using SelleTra;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using UiText;

namespace Stairs
{
    static class ArchiveManager
    {
        internal const string Store = "WELROZOLiveArchivedDevelopments";

        /// <summary>
        /// The explicit string cast of a missing attribute yields null, so entries without an id
        /// give null here rather than throwing.
        /// </summary>
        static string ID(XElement entry) => (string)entry.Attribute("id");

        static string Source(XElement entry) => (string)entry.Attribute("source");

        static IEnumerable<string> Outputs(XElement entry)
        {
            var xs = entry.Element("outputs");
            // Returns an empty sequence when there is no outputs child, so callers iterate without
            // null checks.
            if (xs != null) return xs.Elements().Select(x => x.Value);
            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Assumes the named child exists. Archive items written by ArchiveDevelopment always carry
        /// hands, forks and the demand child, even when these are empty.
        /// </summary>
        static IEnumerable<XElement> Per(XElement entry, string x) => entry.Element(x).Elements();

        /// <summary>
        /// True only when the string has a colon after at least one character and the text before
        /// the first colon is an owner. With owners {"d1"}, "d1:a" gives true, while ":a", "d1" and
        /// null give false.
        /// </summary>
        static bool Owned(string prefix, HashSet<string> owners) =>
            !string.IsNullOrEmpty(prefix) && prefix.IndexOf(':') is int i && i > 0 &&
            owners.Contains(prefix.Substring(0, i));

        /// <summary>
        /// Labels an archive item from the copy of the development entry stored under its fork
        /// child.
        /// </summary>
        static string TagOf(XElement r) => LiveRemove.DescribeSet(r.Element("fork"));

        static void Recut(XElement entry)
        {
            // Any existing outputs children are dropped and one empty one is added, so re-emitting
            // does not carry over handles of erased geometry.
            entry.Elements("outputs").Remove();
            entry.Add(new XElement("outputs"));
        }

        /// <summary>
        /// Only output handles that still resolve to a live polyline tagged with this entry's id
        /// are read. Unresolvable or erased handles are skipped, and the layer decides whether
        /// pitch or development edits are captured into the entry.
        /// </summary>
        static void CaptureEdits(Database db, Transaction tr, XElement entry)
        {
            foreach (string h in Outputs(entry)) {
                ObjectId keep;
                try { keep = LiveRecords.Resolve(db, h); } catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                if (keep.IsNull || keep.IsErased) continue;
                Polyline p = tr.GetObject(keep, OpenMode.ForRead) as Polyline;
                if (p == null || !LiveRemove.HasMatchingValue(tr, p, StringTable.ka(), ID(entry), true)) continue;
                if (p.Layer == StringTable.PK()) LivePitch.Capture(db, entry, p);
                else if (DevelopmentEdits.Editable(p.Layer)) DevelopmentEdits.Capture(db, entry, p);
            }
        }

        /// <summary>
        /// Returns the other entries whose handLine handle or vertical reference equals id. A
        /// missing element is replaced by an empty one, so the attribute read gives null instead of
        /// throwing.
        /// </summary>
        internal static List<XElement> FilterByIdMatch(List<XElement> entries, string id)
        {
            return entries.Where(p => ID(p) != id
                && ((string)(p.Element("handLine") ?? new XElement("handLine")).Attribute("handle") == id
                || (string)(p.Element("vertical") ?? new XElement("vertical")).Attribute(StringTable.GetString733()) == id)).ToList();
        }

        /// <summary>
        /// Only references whose id matches the entry's handLine or vertical reference are read.
        /// The first ArgumentException from ReadSet returns true, while no Pk child, or readable
        /// sets only, gives false.
        /// </summary>
        internal static bool HasConflictingSet(Database db, XElement p)
        {
            XElement hand = p.Element(StringTable.Pk());
            if (hand == null) return false;
            foreach (XElement block in hand.Elements(StringTable.GetString957())) {
                string handle = (string)block.Attribute("id");
                if ((string)(p.Element("handLine") ?? new XElement("handLine")).Attribute("handle") == handle
                    || (string)(p.Element("vertical") ?? new XElement("vertical")).Attribute(StringTable.GetString733()) == handle)
                    try { Workflow.ReadSet(db, handle); } catch (ArgumentException) { return true; }
            }
            return false;
        }

        internal static void ArchiveDevelopment(Database db, Transaction tr,
            XElement entry, List<XElement> ledger,
            List<XElement> hands, List<XElement> forks, bool replace = false)
        {
            string id = ID(entry);
            List<XElement> ownHands = hands.Where(p => Source(p) == id).ToList();
            List<XElement> ownForks = forks.Where(p => Source(p) == id).ToList();
            // Owners are the development id plus the id of each hand and fork whose source is this
            // development.
            HashSet<string> owners = new HashSet<string>(ownHands.Concat(ownForks).Select(ID));
            owners.Add(id);
            // Output handles of the entry and its own hands and forks are compared without regard
            // to case.
            HashSet<string> outputs = new HashSet<string>(
                ownHands.Concat(ownForks).Concat(new[] { entry }).SelectMany(Outputs), StringComparer.OrdinalIgnoreCase);
            List<XElement> others = FilterByIdMatch(ledger, id);
            // Unless replacing, any other entry built on this development blocks archiving, and
            // the message lists them.
            if (!replace && others.Count > 0)
                throw new ArgumentException(StringTable.Pl() + string.Join(", ", others.Select(LiveRemove.DescribeSet)) + StringTable.GetString113());
            // A manual development elsewhere that uses one of these outputs as a profile handle
            // blocks archiving.
            if (ledger.Any(p => ID(p) != id && ManualDevelopment.Is(p)
                && p.Element("extents").Element("profiles").Elements("profile").Any(x => outputs.Contains((string)x.Attribute(StringTable.kF())))))
                throw new ArgumentException(StringTable.Pm());
            // A fork from another source whose profile points at an owned id or an output handle
            // also blocks archiving.
            if (forks.Any(p => Source(p) != id
                && p.Element("profiles").Elements("profile").Any(x => owners.Contains((string)x.Attribute(StringTable.GetString823()))
                    || outputs.Contains((string)x.Attribute(StringTable.kF())))))
                throw new ArgumentException(StringTable.PN());
            List<XElement> demand = new List<XElement>();
            foreach (XElement p in LiveRecords.Read(db, StringTable.Pn())) {
                string[] kinds = p.Element(StringTable.PO()).Elements(StringTable.Po()).Select(x => (string)x.Attribute(StringTable.GetString17()))
                    .Concat(new[] { (string)p.Attribute(StringTable.PP()) }).ToArray();
                // A demand record is taken only when all of its owner strings are owned. With
                // owners {"d1"}, {"d1:a","d1:b"} is taken, {"x:a"} is ignored, and {"d1:a","x:b"},
                // or an owned kind beside a null one, throws.
                if (kinds.Any(owner => Owned(owner, owners))) {
                    if (kinds.Any(owner => !Owned(owner, owners))) throw new ArgumentException(StringTable.Pp());
                    demand.Add(p);
                }
            }
            // When replacing, each dependent entry gets one reference to this id under its Pk
            // child, with no duplicate, and is saved. HasConflictingSet later reads these
            // references.
            if (replace) foreach (XElement p in others) {
                XElement c = p.Element(StringTable.Pk());
                if (c == null) { c = new XElement(StringTable.Pk()); p.Add(c); }
                if (!c.Elements(StringTable.GetString957()).Any(x => (string)x.Attribute("id") == id))
                    c.Add(new XElement(StringTable.GetString957(), new XAttribute("id", id)));
                Workflow.Save(tr, db, p);
            }

            // Edits must be captured before the removals below erase the output polylines.
            CaptureEdits(db, tr, entry);
            // The item holds deep copies of the entry, hands, forks and demand records. Its
            // round-trip "o" UTC stamp sorts chronologically as a string, which the dialog relies
            // on.
            XElement key = new XElement("item", new XAttribute("id", id),
                new XAttribute("importedUtc", DateTime.UtcNow.ToString("o")), new XElement(entry),
                new XElement("hands", ownHands.Select(W => new XElement(W))), new XElement("forks", ownForks.Select(W => new XElement(W))),
                new XElement(StringTable.GetString812(), demand.Select(W => new XElement(W))));
            LiveRecords.Save(db, tr, StringTable.Pr(), key);
            // Forks, then hands, then demand records, then the entry itself are removed, each as
            // tagged geometry and as its named-object entry.
            foreach (XElement fork in ownForks) {
                LiveRemove.RemoveTaggedEntities(db, tr, fork, StringTable.GetString985(), false, false, null);
                LiveRemove.RemoveNamedObjectEntry(db, tr, StringTable.GetString986(), ID(fork));
            }
            foreach (XElement p in ownHands) {
                LiveRemove.RemoveTaggedEntities(db, tr, p, StringTable.GetCachedString523(), false, false, null);
                LiveRemove.RemoveNamedObjectEntry(db, tr, StringTable.GetCachedString524(), ID(p));
            }
            foreach (XElement p in demand) LiveRemove.RemoveNamedObjectEntry(db, tr, StringTable.Pn(), ID(p));
            LiveRemove.RemoveTaggedEntities(db, tr, entry, StringTable.ka(), true, false, null);
            LiveRemove.RemoveNamedObjectEntry(db, tr, StringTable.PS(), id);
            BalustradeFixingLink.BuildGuidesFromRecord(db, entry);
            // Holes are reapplied only when demand records were removed.
            if (demand.Count > 0) LiveHoles.Apply(db);
        }

        static bool Opens(Database db, string h)
        {
            // Gives false for handles that fail to parse or resolve, as well as for null, invalid
            // or erased ids.
            try { ObjectId id = LiveRecords.Resolve(db, h); return !id.IsNull && id.IsValid && !id.IsErased; }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return false; }
            catch (System.FormatException) { return false; }
        }

        static string Affected(Database db, XElement p)
        {
            // Returns a status string that Accept compares with Pu. A manual profile handle that
            // does not open gives Pt, an unreadable handLine or vertical set gives PU, any other
            // ArgumentException (for example from Workflow.Source) gives PV, and otherwise Pu.
            // References equal to the entry's own id are skipped.
            try {
                if (ManualDevelopment.Is(p)) {
                    if (p.Element("extents").Element("profiles").Elements("profile").Any(prof =>
                        !Opens(db, (string)prof.Attribute(StringTable.kF())))) return StringTable.Pt();
                } else Workflow.Source(db, (string)p.Attribute(StringTable.GetString966()));
                string hand = (string)(p.Element("handLine") ?? new XElement("handLine")).Attribute("handle"),
                    ver = (string)(p.Element("vertical") ?? new XElement("vertical")).Attribute(StringTable.GetString733());
                foreach (string h in new[] { hand, ver })
                    if (!string.IsNullOrEmpty(h) && h != ID(p))
                        try { Workflow.ReadSet(db, h); } catch (ArgumentException) { return StringTable.PU(); }
                return StringTable.Pu();
            } catch (ArgumentException) { return StringTable.PV(); }
        }

        static void Accept(Database db, Transaction tr, XElement entry, XElement candidate)
        {
            // A restore is refused when a live set already carries this id, and also when Affected
            // reports anything but Pu.
            if (Workflow.Sets(db).Any(p => ID(p) == ID(entry))) throw new ArgumentException(StringTable.Pv());
            string unsafe_ = Affected(db, candidate);
            if (unsafe_ != StringTable.Pu()) throw new ArgumentException(unsafe_ + StringTable.PW());

            // Candidate and every archived hand and fork are emitted from copies with empty
            // outputs, so the archive item itself is never modified.
            Recut(candidate);
            Workflow.Emit(db, candidate);
            foreach (XElement W in Per(entry, "hands")) {
                XElement B = new XElement(W);
                Recut(B);
                LiveInfills.Emit(db, B, null);
            }
            foreach (XElement fork in Per(entry, "forks")) {
                XElement W = new XElement(fork);
                Recut(W);
                LiveWrap.Emit(db, W, null);
            }
            foreach (XElement p in Per(entry, StringTable.GetString812()))
                LiveRecords.Save(db, tr, StringTable.Pn(), new XElement(p));
            // Rail bases and holes are refreshed only when demand records were restored.
            if (Per(entry, StringTable.GetString812()).Any()) {
                LiveParts.RefreshRailBases(db, null);
                LiveHoles.Apply(db);
            }
            // The archive item is removed last, inside the same transaction as the emits.
            LiveRemove.RemoveNamedObjectEntry(db, tr, StringTable.Pr(), ID(entry));
        }

        internal static void RunArchiveDialog()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;
            try {
                while (true) {
                    // Each pass rereads the archive and the live sets, so the list reflects the
                    // previous action. Newest items come first.
                    List<XElement> archived = LiveRecords.Read(db, StringTable.Pr()).OrderByDescending(p => (string)p.Attribute("importedUtc")).ToList();
                    List<XElement> marks = Workflow.Sets(db).OrderBy(LiveRemove.DescribeSet).ToList();
                    // The button handler sets action to 1 for restore, 2 for relink or 3 for
                    // delete, and sets choice to the selected index.
                    int choice = -1, action = 0;
                    XElement entry = null, candidate = null;
                    using (SettingsForm f = new SettingsForm(StringTable.Pw(), true))
                    {
                        TabPage tab = f.Tab(StringTable.PX());
                        TabPage developments = f.Tab(StringTable.Px());
                        ListBox list = new ListBox { Left = 18, Top = 18, Width = 610, Height = 218,
                            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, HorizontalScrollbar = true };
                        ListBox discarded = new ListBox { Left = 18, Top = 18, Width = 610, Height = 260,
                            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, HorizontalScrollbar = true };
                        foreach (XElement p in archived) list.Items.Add(TagOf(p));
                        foreach (XElement p in marks) discarded.Items.Add(LiveRemove.DescribeSet(p));
                        developments.Controls.Add(discarded);
                        f.Help(developments, StringTable.PY(), 298);
                        Label status = new Label { Left = 18, Top = 251, Width = 610, Height = 58 };
                        tab.Controls.AddRange(new Control[] { list, status });
                        Button restore = new Button { Left = 18, Top = 316, Width = 145, Height = 34, Text = StringTable.Py() },
                            relink = new Button { Left = 174, Top = 316, Width = 195, Height = 34, Text = StringTable.PZ() },
                            delete = new Button { Left = 380, Top = 316, Width = 190, Height = 34, Text = StringTable.Pz() };
                        tab.Controls.AddRange(new Control[] { restore, relink, delete });
                        // Buttons are enabled only while an item is selected. The status shows
                        // Affected for the stored development plus the counts of archived hands
                        // and forks.
                        Action refresh = () => {
                            int i = list.SelectedIndex;
                            relink.Enabled = delete.Enabled = restore.Enabled = i >= 0;
                            if (i < 0) { status.Text = StringTable.apc(); return; }
                            XElement x = archived[i];
                            status.Text = Affected(db, x.Element("fork")) + StringTable.uL() + Per(x, "hands").Count().ToString()
                                + StringTable.apD() + Per(x, "forks").Count().ToString() + StringTable.apd();
                        };
                        list.SelectedIndexChanged += (sender, e) => refresh();
                        // Setting index 0 raises SelectedIndexChanged and so runs refresh. With an
                        // empty list, refresh is called directly.
                        if (archived.Count > 0) list.SelectedIndex = 0; else refresh();
                        Action<int> select = n => { if (list.SelectedIndex < 0) return; choice = list.SelectedIndex; action = n; f.DialogResult = DialogResult.OK; f.Close(); };
                        restore.Click += (sender, e) => select(1); relink.Click += (sender, e) => select(2); delete.Click += (sender, e) => select(3);
                        ((Button)f.AcceptButton).Visible = false;
                        ((Button)f.CancelButton).Text = StringTable.GetString770();
                        // With the accept button hidden and unset, the dialog closes only through
                        // an action button or cancel.
                        f.AcceptButton = null;
                        // Cancel, or closing without a selection, ends the whole loop.
                        if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(f) != DialogResult.OK || choice < 0) return;
                    }

                    entry = archived[choice];
                    // Relinking edits this copy, so a failed pass leaves the archived element
                    // unchanged.
                    candidate = new XElement(entry.Element("fork"));
                    // Delete needs confirmation, with No as the default. Declining starts a new
                    // pass.
                    if (action == 3 && MessageBox.Show(StringTable.pA() + TagOf(entry) + StringTable.pa(), StringTable.pB(), MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) continue;
                    try {
                        if (action == 2) {
                            // Manual developments are relinked through UpdateExisting. For others,
                            // a set is picked and becomes the source; when it differs, the
                            // handLine handle is cleared. Cancelling returns to the list.
                            if (ManualDevelopment.Is(candidate)) { if (!ManualDevelopment.UpdateExisting(db, candidate)) continue; }
                            else { XElement picked = Workflow.Pick(true, null); if (picked == null) continue; string id_ = ID(picked);
                                if ((string)candidate.Attribute(StringTable.GetString966()) != id_ && candidate.Element("handLine") != null) candidate.Element("handLine").SetAttributeValue("handle", null);
                                candidate.SetAttributeValue(StringTable.GetString966(), id_); }
                        }
                        // If an exception escapes before Commit, the transaction is disposed
                        // without committing. Delete only drops the archive entry and keeps the
                        // drawing as it is.
                        LiveEngine.WithoutUpdates(() => { using (doc.LockDocument()) using (Transaction tr = db.TransactionManager.StartTransaction())
                            { if (action == 3) LiveRemove.RemoveNamedObjectEntry(db, tr, StringTable.Pr(), ID(entry)); else Accept(db, tr, entry, candidate); tr.Commit(); } });
                        if (action != 3) doc.Editor.Regen();
                        // Errors within a pass are shown and the loop continues, while errors
                        // outside it end the dialog.
                        doc.Editor.WriteMessage(action == 3 ? StringTable.pC() : StringTable.pb());
                    } catch (System.Exception ex) { MessageBox.Show(ex.Message + StringTable.pc(), StringTable.pB()); }
                }
            } catch (System.Exception ex) { MessageBox.Show(ex.Message, StringTable.pB()); }
        }
    }
}
