/*
 * Lets the user pick a saved workflow set and a mode, then strips that set's generated parts and
 * the records linked to them from the drawing. RunSetDialog lists the sets that have a particular
 * child element. It preselects the set owning a single pre-selected entity, found through
 * FindSetId, and on OK hands a copy of the chosen set element to ApplySet. ApplySet works inside
 * one document lock and one transaction, with live updates suspended. It first collects entity
 * handles and part keys through CollectParts, then deletes or trims run, wrap, pattern, support
 * and conversion records matched by them, and finally writes the set back through SaveSet before
 * committing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.Runtime;
using HostApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Stairs;

internal static class WorkflowCommands
{
    /// <summary>
    /// The position in this array is the mode index given to ApplySet: index 0 keeps run records
    /// and only trims rail-layer parts from them, while indexes 1 and 2 delete every run of the
    /// set, and only index 2 may clear a wrap's whole log list.
    /// </summary>
    static readonly string[] Modes = { UiText.StringTable.kB(), UiText.StringTable.kb(), UiText.StringTable.kC() };

    /// <summary>
    /// An absent list element yields false instead of throwing; otherwise the result is true when
    /// any child's text equals the handle exactly.
    /// </summary>
    static bool ContainsHandle(System.Xml.Linq.XElement workflow, string handle)
    {
        return workflow.Element(UiText.StringTable.GetString61()) != null && workflow.Element(UiText.StringTable.GetString61()).Elements().Any(value => value.Value == handle);
    }

    /// <summary>
    /// Tries three owners in turn. First, the entity's own workflow data, if it lists the entity's
    /// handle. Next, the run record whose id matches the run id stored on the entity and that lists
    /// the handle. Last, the same check against wrap records. Each later lookup returns the
    /// record's set attribute rather than its id. The result is null for non-entities or when
    /// nothing matches, and the transaction is only read from, never committed.
    /// </summary>
    static string FindSetId(Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.AutoCAD.DatabaseServices.ObjectId id)
    {
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var entity = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
            if (entity == null) return null;
            var workflow = SelleTra.Workflow.Data(tr, entity);
            if (workflow != null && ContainsHandle(workflow, entity.Handle.ToString())) return (string)workflow.Attribute(UiText.StringTable.GetString33());
            var runId = SelleTra.Persistence.Get(tr, entity, UiText.StringTable.GetCachedString523());
            // Both conditions must hold, so a record that carries the stored id but does not list
            // this entity's handle is not treated as its owner.
            var runRecord = SelleTra.LiveRecords.Read(db, UiText.StringTable.GetCachedString524()).FirstOrDefault(value => (string)value.Attribute(UiText.StringTable.GetString33()) == runId && ContainsHandle(value, entity.Handle.ToString()));
            if (runRecord != null) return (string)runRecord.Attribute(UiText.StringTable.GetCachedString546());
            var wrapId = SelleTra.Persistence.Get(tr, entity, UiText.StringTable.GetString985());
            var wrapRecord = SelleTra.LiveRecords.Read(db, UiText.StringTable.GetString986()).FirstOrDefault(value => (string)value.Attribute(UiText.StringTable.GetString33()) == wrapId && ContainsHandle(value, entity.Handle.ToString()));
            return wrapRecord == null ? null : (string)wrapRecord.Attribute(UiText.StringTable.GetCachedString546());
        }
    }

    /// <summary>
    /// modeIndex only preselects the mode list; the mode actually applied is whatever the list
    /// shows when the dialog closes with OK.
    /// </summary>
    internal static void RunSetDialog(int modeIndex)
    {
        var doc = HostApp.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        try
        {
            // When no set qualifies, the ArgumentException reaches the outer catch, which reports
            // it on the command line and in a message box.
            var sets = SelleTra.Workflow.Sets(doc.Database).Where(value => value.Element(UiText.StringTable.GetString878()) != null).ToList();
            if (sets.Count == 0) throw new System.ArgumentException(UiText.StringTable.KW());
            var currentIndex = 0;
            // Only an implied selection of exactly one object sets the start index; otherwise, or
            // when its set is not listed (FindIndex gives -1), the first set stays selected.
            var selection = doc.Editor.SelectImplied();
            if (selection.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK && selection.Value.Count == 1)
            {
                var id = FindSetId(doc.Database, selection.Value.GetObjectIds()[0]);
                var found = sets.FindIndex(value => (string)value.Attribute(UiText.StringTable.GetString33()) == id);
                if (found >= 0) currentIndex = found;
            }
            var f = new SelleTra.SettingsForm(UiText.StringTable.Kw(), false);
            try
            {
                var page = f.Tab(UiText.StringTable.KX());
                f.AddChoice(page, UiText.StringTable.Kx(), sets.Select(SelleTra.LiveRemove.DescribeSet).ToArray(), currentIndex, 18);
                f.AddChoice(page, UiText.StringTable.KY(), Modes, modeIndex, 122);
                var pick = new Button { Left = 18, Top = 65, Width = 355, Height = 34, Text = UiText.StringTable.Ky() };
                page.Controls.Add(pick);
                // StartUserInteraction hides the modal form while the user picks in the drawing. A
                // cancelled pick returns silently. An entity with no listed set throws, and the
                // message is shown over the form. A match moves the set list, which raises
                // SelectedIndexChanged and refreshes the summary.
                pick.Click += (_, __) => { try { using (doc.Editor.StartUserInteraction(f.Handle)) { var selected = doc.Editor.GetEntity(UiText.StringTable.aPT()); if (selected.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return; var handle = FindSetId(doc.Database, selected.ObjectId); var found = sets.FindIndex(value => (string)value.Attribute(UiText.StringTable.GetString33()) == handle); if (found < 0) throw new System.ArgumentException(UiText.StringTable.aPt()); ((ListControl)f.Choices[UiText.StringTable.Kx()]).SelectedIndex = found; } } catch (System.Exception exception) { MessageBox.Show(f, exception.Message, UiText.StringTable.KX()); } };
                var summary = new Label { Left = 18, Top = 185, Width = 610, Height = 265 };
                page.Controls.Add(summary);
                // Counts run records whose set attribute equals the chosen set's id. Modes 1 and 2
                // embed that count in the summary and mode 0 does not; for example, mode 1 with
                // three runs gives the first prefix, "3", then its suffix, and the shared trailing
                // text is added in every case.
                System.Action describe = () => {
                    var selectedIndex = ((ListControl)f.Choices[UiText.StringTable.Kx()]).SelectedIndex;
                    var selectedModeIndex = ((ListControl)f.Choices[UiText.StringTable.KY()]).SelectedIndex;
                    var id = (string)sets[selectedIndex].Attribute(UiText.StringTable.GetString33());
                    var count = SelleTra.LiveRecords.Read(doc.Database, UiText.StringTable.GetCachedString524()).Count(value => (string)value.Attribute(UiText.StringTable.GetCachedString546()) == id);
                    summary.Text = (selectedModeIndex == 1 ? UiText.StringTable.aPV() + count.ToString() + UiText.StringTable.aPv() : selectedModeIndex == 0 ? UiText.StringTable.aPW() : UiText.StringTable.aPU() + count.ToString() + UiText.StringTable.aPu()) + UiText.StringTable.aPw(); };
                f.Choices[UiText.StringTable.Kx()].SelectedIndexChanged += (_, __) => describe();
                f.Choices[UiText.StringTable.KY()].SelectedIndexChanged += (_, __) => describe();
                // Called once here so the label is filled before the dialog first appears.
                describe();
                ((Button)f.AcceptButton).Text = UiText.StringTable.KX();
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(f) != DialogResult.OK) return;
                // Passing a new XElement deep-copies the set, so ApplySet's in-place edits
                // (cleared flags, removed audit entries) never touch the list entry held by sets.
                ApplySet(doc.Database, new System.Xml.Linq.XElement(sets[((ListControl)f.Choices[UiText.StringTable.Kx()]).SelectedIndex]), ((ListControl)f.Choices[UiText.StringTable.KY()]).SelectedIndex);
                // Regen redraws the view so entities removed in the committed transaction
                // disappear from it.
                doc.Editor.Regen();
                doc.Editor.WriteMessage(UiText.StringTable.KZ());
            }
            finally { f?.Dispose(); }
        }
        catch (System.Exception exception) { doc.Editor.WriteMessage(UiText.StringTable.Kz() + exception.Message); MessageBox.Show(exception.Message, UiText.StringTable.kA()); }
    }

    /// <summary>
    /// Both handles and keys are accumulated across calls, so ApplySet builds one union over the
    /// set, its runs and the matching wraps. An entry is skipped when Resolve throws a runtime
    /// exception, when the id is null or erased, when it is not an entity, when it fails
    /// HasMatchingValue for runId and the set id, or when entityPermits rejects it. A null
    /// entityPermits accepts everything.
    /// </summary>
    static void CollectParts(Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.AutoCAD.DatabaseServices.Transaction tr, System.Xml.Linq.XElement set, string runId, bool includeAllAudit, System.Func<Autodesk.AutoCAD.DatabaseServices.Entity, bool> entityPermits, HashSet<string> handles, HashSet<string> keys)
    {
        if (set.Element(UiText.StringTable.GetString61()) == null) return;
        foreach (var entry in set.Element(UiText.StringTable.GetString61()).Elements())
        {
            Autodesk.AutoCAD.DatabaseServices.ObjectId child;
            try { child = SelleTra.LiveRecords.Resolve(db, entry.Value); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
            if (child.IsNull || child.IsErased || !(tr.GetObject(child, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Entity part) || !SelleTra.LiveRemove.HasMatchingValue(tr, part, runId, (string)set.Attribute(UiText.StringTable.GetString33()), includeAllAudit)) continue;
            if (entityPermits != null && !entityPermits(part)) continue;
            // The raw entry text is stored, which is also the form later compared against
            // conversion handle attributes in ApplySet.
            handles.Add(entry.Value);
            var partData = SelleTra.LiveParts.Data(tr, part);
            // Entities without part data add only their handle, not a key.
            if (partData != null) keys.Add((string)partData.Attribute(UiText.StringTable.GetString17()));
        }
    }

    /// <summary>
    /// The set record is saved first. Then the same serialized set, without formatting, is copied
    /// onto every listed entity that still passes HasMatchingValue for the set key, so entity
    /// copies match the record.
    /// </summary>
    static void SaveSet(Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.AutoCAD.DatabaseServices.Transaction tr, System.Xml.Linq.XElement set)
    {
        SelleTra.Workflow.Save(tr, db, set);
        if (set.Element(UiText.StringTable.GetString61()) == null) return;
        foreach (var entry in set.Element(UiText.StringTable.GetString61()).Elements())
        {
            Autodesk.AutoCAD.DatabaseServices.ObjectId child;
            try { child = SelleTra.LiveRecords.Resolve(db, entry.Value); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
            if (child.IsNull || child.IsErased || !(tr.GetObject(child, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Entity part) || !SelleTra.LiveRemove.HasMatchingValue(tr, part, UiText.StringTable.ka(), (string)set.Attribute(UiText.StringTable.GetString33()), true)) continue;
            // The four-argument GetObject with forceOpenOnLockedLayer true upgrades the entity for
            // writing even on a locked layer, so Persistence.Set can modify it.
            tr.GetObject(child, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite, false, true);
            SelleTra.Persistence.Set(tr, part, UiText.StringTable.ka(), set.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
        }
    }

    /// <summary>
    /// One locked, update-suppressed transaction. It collects handles and keys, filtering the set's
    /// parts by the mode's rail layers and filtering runs by rail layer names unless every run is
    /// deleted. Matching wrap logs are removed; a wrap left empty is deleted, otherwise it is
    /// re-emitted against its earlier copy. Runs are then either deleted or stripped of rail
    /// entities and reset, and patterns, supports and conversions tied to the collected keys or
    /// handles are dropped. Audit and error entries for the mode's rail layers are pruned, and the
    /// set is saved. When run conversions were removed, the section is rebuilt and the set is
    /// reread and saved again. Finally holes are reapplied and the transaction commits.
    /// </summary>
    internal static void ApplySet(Autodesk.AutoCAD.DatabaseServices.Database db, System.Xml.Linq.XElement set, int mode) { var doc = HostApp.DocumentManager.MdiActiveDocument; SelleTra.LiveEngine.WithoutUpdates(() => { using (doc.LockDocument()) using (var tr = db.TransactionManager.StartTransaction()) { var id = (string)set.Attribute(UiText.StringTable.GetString33()); var runs = SelleTra.LiveRecords.Read(db, UiText.StringTable.GetCachedString524()).Where(value => (string)value.Attribute(UiText.StringTable.GetCachedString546()) == id).ToList(); var deleteEveryRun = mode != 0; var runIds = new HashSet<string>(deleteEveryRun ? runs.Select(value => (string)value.Attribute(UiText.StringTable.GetString33())) : Enumerable.Empty<string>()); var handles = new HashSet<string>(); var keys = new HashSet<string>(); System.Func<Autodesk.AutoCAD.DatabaseServices.Entity, bool> modePermits = entity => RailOptions.IsRailLayer(entity.Layer, mode); CollectParts(db, tr, set, UiText.StringTable.ka(), true, modePermits, handles, keys); foreach (var run in runs) CollectParts(db, tr, run, UiText.StringTable.GetCachedString523(), false, deleteEveryRun ? null : (System.Func<Autodesk.AutoCAD.DatabaseServices.Entity, bool>)(entity => RailOptions.IsRailLayerName(entity.Layer)), handles, keys); foreach (var wrap in SelleTra.LiveRecords.Read(db, UiText.StringTable.GetString986())) { var logs = wrap.Element(UiText.StringTable.PT()); if (logs == null) continue; var all = mode == 2 && (string)wrap.Attribute(UiText.StringTable.GetCachedString546()) == id && ((string)set.Attribute(UiText.StringTable.GetCachedString550()) ?? UiText.StringTable.GetString10()).StartsWith(UiText.StringTable.GetCachedString551(), System.StringComparison.Ordinal); var matched = logs.Elements(UiText.StringTable.LD()).Where(value => all || RailOptions.MatchesRailFilter(value, id, mode, (ISet<string>)runIds, (ISet<string>)handles)).ToList(); if (matched.Count == 0) continue; CollectParts(db, tr, wrap, UiText.StringTable.GetString985(), false, null, handles, keys); var before = new System.Xml.Linq.XElement(wrap); SelleTra.LiveRemove.RemoveTaggedEntities(db, tr, wrap, UiText.StringTable.GetString985(), false, false, null); foreach (var log in matched) log.Remove(); if (!logs.Elements(UiText.StringTable.LD()).Any()) SelleTra.LiveRemove.RemoveNamedObjectEntry(db, tr, UiText.StringTable.GetString986(), (string)wrap.Attribute(UiText.StringTable.GetString33())); else SelleTra.LiveWrap.Emit(db, wrap, before); } var removeConversions = deleteEveryRun && mode != 2 && runs.Any(value => value.Element(UiText.StringTable.GetCachedString545()) != null && SelleTra.Workflow.ReadBool(value.Element(UiText.StringTable.GetCachedString545()), UiText.StringTable.GetString1052(), false)); RailOptions.ClearRailFlags(set.Element(UiText.StringTable.GetString878()), mode); SelleTra.LiveRemove.RemoveTaggedEntities(db, tr, set, UiText.StringTable.ka(), true, false, modePermits); foreach (var run in runs) if (deleteEveryRun) { SelleTra.LiveRemove.RemoveTaggedEntities(db, tr, run, UiText.StringTable.GetCachedString523(), false, false, null); SelleTra.LiveRemove.RemoveNamedObjectEntry(db, tr, UiText.StringTable.GetCachedString524(), (string)run.Attribute(UiText.StringTable.GetString33())); } else { SelleTra.LiveRemove.RemoveTaggedEntities(db, tr, run, UiText.StringTable.GetCachedString523(), false, false, entity => RailOptions.IsRailLayerName(entity.Layer)); var period = run.Element(UiText.StringTable.GetCachedString545()); if (period != null) { period.SetAttributeValue(UiText.StringTable.GetString894(), false); period.SetAttributeValue(UiText.StringTable.aap(), 0); } if (RailOptions.IsActiveRail(set.Element(UiText.StringTable.GetString878()))) run.SetAttributeValue(UiText.StringTable.tq(), true); SelleTra.LiveRecords.Save(db, tr, UiText.StringTable.GetCachedString524(), run); } var removedPatterns = new HashSet<string>(); foreach (var pattern in SelleTra.LiveRecords.Read(db, UiText.StringTable.Pn())) { if (keys.Contains((string)pattern.Attribute(UiText.StringTable.PP())) || pattern.Element(UiText.StringTable.PO()).Elements(UiText.StringTable.Po()).Any(value => keys.Contains((string)value.Attribute(UiText.StringTable.GetString17())))) { removedPatterns.Add((string)pattern.Attribute(UiText.StringTable.GetString33())); SelleTra.LiveRemove.RemoveNamedObjectEntry(db, tr, UiText.StringTable.Pn(), (string)pattern.Attribute(UiText.StringTable.GetString33())); } } foreach (var support in SelleTra.LiveRecords.Read(db, UiText.StringTable.Th())) { SelleTra.LiveRemove.RemoveTaggedEntities(db, tr, support, UiText.StringTable.Tw(), false, false, entity => removedPatterns.Contains(SelleTra.Persistence.Get(tr, entity, UiText.StringTable.TX()))); SelleTra.LiveRecords.Save(db, tr, UiText.StringTable.Th(), support); } var conversionCount = 0; foreach (var conversion in SelleTra.AdvanceConversionRegistry.Read(db).Values) if (keys.Contains((string)conversion.Attribute(UiText.StringTable.GetString17())) || handles.Contains((string)conversion.Attribute(UiText.StringTable.GetString733()))) { if (SelleTra.AdvanceConversionRegistry.DestinationExists(db, conversion)) conversionCount++; SelleTra.LiveRemove.RemoveNamedObjectEntry(db, tr, UiText.StringTable.GetString730(), (string)conversion.Attribute(UiText.StringTable.GetString33())); } if (conversionCount > 0) doc.Editor.WriteMessage(UiText.StringTable.aPX(), conversionCount); var audit = set.Element(UiText.StringTable.PD()); if (audit != null) audit.Elements(UiText.StringTable.Pd()).Where(value => RailOptions.IsRailLayer((string)value.Attribute(UiText.StringTable.ke()), mode)).Remove(); var errors = set.Element(UiText.StringTable.GetString1017()); if (errors != null) errors.Elements(UiText.StringTable.GetString1058()).Where(value => RailOptions.IsRailLayer((string)value.Attribute(UiText.StringTable.ke()), mode)).Remove(); if (mode == 2) global::App.FieldReset.CornerReview.RemoveComponentEntries(set, null); else if (mode == 0) { global::App.FieldReset.CornerReview.RemoveComponentEntries(set, UiText.StringTable.GetString896()); global::App.FieldReset.CornerReview.RemoveComponentEntries(set, UiText.StringTable.aPx()); } else { global::App.FieldReset.CornerReview.RemoveComponentEntries(set, UiText.StringTable.OS()); global::App.FieldReset.CornerReview.RemoveComponentEntries(set, UiText.StringTable.Kt()); } SaveSet(db, tr, set); global::App.FieldReset.CornerReview.ApplyCornerMarkers(db, tr, id); if (removeConversions) { SelleTra.SectionInfills.RebuildSection(db, id); set = SelleTra.Workflow.ReadSet(db, id); SaveSet(db, tr, set); SelleTra.LiveParts.RefreshRailBases(db, id); } if (removeConversions || removedPatterns.Count > 0) SelleTra.LiveHoles.Apply(db); tr.Commit(); } }); }
}
