/*
 * Finds the balustrade set behind a drawing entity, shows a modal dialog that edits that set's
 * rail settings together with one of its runs, and writes the result back to the drawing. Pick
 * resolves the entity through WithGroup and hands the set to Open. Open keeps the editable state
 * in local variables that its lambdas share: a copy of the set, the list of runs, the current run,
 * runs queued by a library import and an applied flag. Every accept click calls Save, which stores
 * the set and its runs and rebuilds the geometry in one transaction.
 */
using Stairs;
using App.FieldReset;
using UiText;
using IxteRo;
using SelleTra;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using InfillLibrary = Stairs.InfillLibrary;

namespace SelleTra;

public static class BalustradeMaker
{
    /// <summary>
    /// Resolves the balustrade set owning a picked entity. Legacy converted data is followed up to two levels.
    /// </summary>
    private static XElement WithGroup(Database db, ObjectId id, out XElement pickedRun, int depth = 0)
    {
        // Checks sources in a fixed order and returns on the first match: workflow data listing
        // the entity's handle, then a run record, then a wrap record, then legacy conversion data.
        // pickedRun stays null unless the match came from a run record.
        pickedRun = null;
        // This transaction is only read from and is never committed. The recursive call further
        // down opens a second transaction while this one is still open.
        using var tr = db.TransactionManager.StartTransaction();
        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
        if (ent == null) throw new ArgumentException(StringTable.GetString983());
        var data = Workflow.Data(tr, ent);
        // The data counts only if its GetString61 list contains this entity's handle. The set is
        // then read by the data's own GetString33 key.
        if (data != null && data.Element(StringTable.GetString61()).Elements().Any(x => x.Value == ent.Handle.ToString())) return Workflow.ReadSet(db, (string)data.Attribute(StringTable.GetString33()));
        var owner = Persistence.Get(tr, ent, StringTable.GetCachedString523());
        // A run must both carry the owner key stored on the entity and list the entity's handle.
        // An entity whose owner tag points at a run that no longer lists it falls through to the
        // next lookup.
        pickedRun = LiveRecords.Read(db, StringTable.GetCachedString524()).FirstOrDefault(x => (string)x.Attribute(StringTable.GetString33()) == owner && x.Element(StringTable.GetString61()).Elements().Any(i => i.Value == ent.Handle.ToString()));
        if (pickedRun != null)
        {
            // A run with a GetString984 attribute is a child of another run. It is swapped for its
            // parent so that the dialog preselects a top-level run. If the parent record is
            // missing, the child is kept.
            if (pickedRun.Attribute(StringTable.GetString984()) != null)
            {
                var parentId = (string)pickedRun.Attribute(StringTable.GetString984());
                pickedRun = LiveRecords.Read(db, StringTable.GetCachedString524()).FirstOrDefault(x => (string)x.Attribute(StringTable.GetString33()) == parentId) ?? pickedRun;
            }
            // GetCachedString546 on a run holds the id of its owning set. Save writes the same
            // link.
            return Workflow.ReadSet(db, (string)pickedRun.Attribute(StringTable.GetCachedString546()));
        }
        // Wrap records resolve only the set; they never set pickedRun.
        var wrap = Persistence.Get(tr, ent, StringTable.GetString985());
        var run = LiveRecords.Read(db, StringTable.GetString986()).FirstOrDefault(x => (string)x.Attribute(StringTable.GetString33()) == wrap && x.Element(StringTable.GetString61()).Elements().Any(i => i.Value == ent.Handle.ToString()));
        if (run != null) return Workflow.ReadSet(db, (string)run.Attribute(StringTable.GetCachedString546()));
        var legacy = Persistence.Get(tr, ent, StringTable.GetString826());
        // depth stops the recursion: calls at depth 0 and 1 may follow a mapping, and a call at
        // depth 2 cannot. This allows at most two extra hops.
        if (legacy != null && depth < 2)
        {
            var data2 = XElement.Parse(legacy);
            // Legacy data is used only by the entity whose handle it names under GetString731.
            // Copies of that data on other entities are ignored.
            if ((string)data2.Attribute(StringTable.GetString731()) == ent.Handle.ToString())
            {
                // A registry entry that matches both the GetString17 value and this handle is
                // preferred. Otherwise the parsed legacy element itself supplies the target id.
                var adv = AdvanceConversionRegistry.Read(db).Values.FirstOrDefault(r => (string)r.Attribute(StringTable.GetString17()) == (string)data2.Attribute(StringTable.GetString17()) && (string)r.Attribute(StringTable.GetString731()) == ent.Handle.ToString()) ?? data2;
                var idv = (string)adv.Attribute(StringTable.GetString733());
                var mappedId = LiveRecords.Resolve(db, idv);
                // The id under GetString733 is mapped to a live object. Null or erased targets end
                // the search, and the method then throws.
                if (!mappedId.IsNull && !mappedId.IsErased) return WithGroup(db, mappedId, out pickedRun, depth + 1);
            }
        }
        throw new ArgumentException(StringTable.GetString987());
    }

    /// <summary>
    /// Opens the balustrade dialog for a preselected or picked entity, with its run preselected.
    /// </summary>
    public static void Pick(bool edit)
    {
        // Without an active document the command exits silently.
        var doc = Application.DocumentManager.MdiActiveDocument; if (doc == null) return;
        try
        {
            // An implied selection is used only when it holds exactly one object. Zero or several
            // selected objects lead to a prompt, and edit only changes the prompt text.
            PromptSelectionResult selected = doc.Editor.SelectImplied();
            ObjectId objectId;
            if (selected.Status == PromptStatus.OK && selected.Value.Count == 1) objectId = selected.Value.GetObjectIds()[0];
            else
            {
                PromptEntityResult result = doc.Editor.GetEntity(edit ? StringTable.GetString989() : StringTable.GetString988());
                if (result.Status != PromptStatus.OK) return;
                objectId = result.ObjectId;
            }
            // The dialog opens with no forced first tab. Any failure from lookup or the dialog is
            // caught below.
            Open(WithGroup(doc.Database, objectId, out XElement pickedRun), pickedRun, null);
        }
        catch (Exception ex) { doc.Editor.WriteMessage(StringTable.GetString990() + ex.ToString()); MessageBox.Show(ex.Message, StringTable.GetString991()); }
    }

    /// <summary>
    /// Opens the full railing-style dialog for an existing set.
    /// </summary>
    /// <param name="firstTab">Optional tab name to display first.</param>
    public static bool Open(XElement selected, XElement pickedRun = null, string firstTab = null)
    {
        // Returns applied, which is true once any accept click has saved, even if the dialog is
        // closed with cancel afterwards.
        var doc = Application.DocumentManager.MdiActiveDocument; if (doc == null) return false;
        // Drawings whose units are not millimetres are rejected before any dialog is built.
        var db = doc.Database; if (db.Insunits != UnitsValue.Millimeters) throw new ArgumentException(StringTable.GetString992());
        // The element must have the expected name and be either a manual development or carry a
        // GetCachedString550 value that starts, by ordinal comparison, with GetCachedString551. A
        // missing attribute is compared as GetString8.
        if (selected == null || selected.Name != StringTable.GetCachedString549() || (!ManualDevelopment.Is(selected) && !((string)selected.Attribute(StringTable.GetCachedString550()) ?? StringTable.GetString8()).StartsWith(StringTable.GetCachedString551(), StringComparison.Ordinal))) throw new ArgumentException(StringTable.GetString993());
        string id = (string)selected.Attribute(StringTable.GetString33());
        // This repeats the parent promotion done in WithGroup, for callers that pass a child run
        // directly.
        if (pickedRun != null && pickedRun.Attribute(StringTable.GetString984()) != null)
        {
            var parentId = (string)pickedRun.Attribute(StringTable.GetString984());
            pickedRun = LiveRecords.Read(db, StringTable.GetCachedString524()).FirstOrDefault(x => (string)x.Attribute(StringTable.GetString33()) == parentId) ?? pickedRun;
        }
        // The dialog edits a copy, so the caller's element is untouched until Save reads the copy
        // back.
        var set = new XElement(selected);
        // Only top-level runs of this set are listed. Child runs carrying GetString984 are
        // excluded here and after every reload.
        var runs = LiveRecords.Read(db, StringTable.GetCachedString524()).Where(x => (string)x.Attribute(StringTable.GetCachedString546()) == id && x.Attribute(StringTable.GetString984()) == null).ToList();
        var current = SectionXml.ConvertSection(pickedRun ?? runs.FirstOrDefault());
        // pending holds runs created by a library import until the next accept. loading suppresses
        // the run list's change handler while refresh repopulates it.
        var pending = new List<XElement>(); bool applied = false; bool loading = false;
        using var form = new SettingsForm(StringTable.GetString994(), true, true);
        var page = form.Tab(StringTable.GetString995()); page.Controls.Add(new Label { Left = 18, Top = 18, Width = 610, Height = 72, Text = StringTable.GetString996() });
        // Mode index 0 means no run, 1 a section run, 2 a decorative run and 3 a section run
        // flagged with GetString1002. For example, a current run with a GetCachedString545 element
        // whose flag reads true starts at 3, and a run without that element starts at 2.
        form.AddChoice(page, StringTable.GetString997(), new[] { StringTable.GetString998(), StringTable.GetString999(), StringTable.GetString1000(), StringTable.GetString1001() }, current == null ? 0 : current.Element(StringTable.GetCachedString545()) != null ? Workflow.ReadBool(current.Element(StringTable.GetCachedString545()), StringTable.GetString1002(), false) ? 3 : 1 : 2, 105);
        var runList = new ComboBox { Left = 18, Top = 205, Width = 610, DropDownStyle = ComboBoxStyle.DropDownList }; page.Controls.Add(runList); page.Controls.Add(new Label { Left = 18, Top = 178, Width = 610, Text = StringTable.GetString1003() });
        // The rail check is enabled only for combinable sets. Its default comes from the
        // GetString878 child, then the set itself, then canRail when the set has no GetString878
        // child.
        bool canRail = FlightCombiner.IsCombinable(db, set); form.AddCheck(page, StringTable.GetString1004(), StringTable.GetString1005(), Workflow.ReadBool(set.Element(StringTable.GetString878()), StringTable.GetString1004(), Workflow.ReadBool(set, StringTable.GetString1004(), canRail && set.Element(StringTable.GetString878()) == null)), 444); form.Checks[StringTable.GetString1004()].Enabled = canRail;
        var rail = Workflow.BuildRailPanel(form, set);
        // Builds a copy of the set whose GetString878 child is replaced by the rail panel's
        // current values and the check state, so readers see unsaved edits without changing set.
        Func<XElement> context = () => { var copy = new XElement(set); if (copy.Element(StringTable.GetString878()) != null) copy.Element(StringTable.GetString878()).Remove(); var railPart = rail.Read(); railPart.SetAttributeValue(StringTable.GetString1004(), form.Checks[StringTable.GetString1004()].Checked); copy.Add(railPart); return copy; };
        // The sections page starts from the current run if it is a section run. For a decorative
        // run, the page gets that run's GetString1006 contents rewrapped as a GetCachedString680
        // element, and otherwise it gets nothing.
        XElement initial = current != null && current.Element(StringTable.GetCachedString545()) != null ? current : current != null && current.Element(StringTable.GetString1006()) != null ? new XElement(StringTable.GetCachedString680(), current.Element(StringTable.GetString1006()).Elements().Select(x => new XElement(x))) : null;
        var sections = SectionInfills.BuildSettingsPage(form, id, initial, context); var decorative = BalustradeHelpers.BuildInfillTab(form, id, current != null && current.Element(StringTable.GetCachedString545()) == null ? current : null);
        // A set with no stored rail gets these defaults: both choices at index 1 and the
        // GetString884 check cleared.
        if (set.Element(StringTable.GetString878()) == null) { form.Choices[StringTable.GetString1007()].SelectedIndex = 1; form.Choices[StringTable.GetString1008()].SelectedIndex = 1; form.Checks[StringTable.GetString884()].Checked = false; }
        var corners = CornerReview.BuildCornerSettingsPage(form, set, () => { var ctx = context(); ctx.Element(StringTable.GetString878()).SetAttributeValue(StringTable.GetString1004(), form.Checks[StringTable.GetString1004()].Checked); return ctx; }); var status = new Label { Height = 46, Text = StringTable.GetString1009(), ForeColor = Color.FromArgb(35, 60, 85) }; form.Controls.Add(status);
        // Builds the run to save from whichever page the mode selects. It copies the current run's
        // id so that Save overwrites that record instead of adding a new one.
        Func<XElement> readRun = () =>
        {
            int mode = form.Choices[StringTable.GetString997()].SelectedIndex;
            var result = mode == 2 ? decorative.Read() : sections.Read();
            if (current != null) result.SetAttributeValue(StringTable.GetString33(), (string)current.Attribute(StringTable.GetString33()));
            // A decorative run embeds section data under GetString1006 only when the sections page
            // enables it through GetString1052, or when the rail or any GetString2497 descendant
            // reports a rail. Both conditions are always evaluated.
            if (mode == 2)
            {
                var sectionPart = sections.Read();
                var ctx = context();
                corners(ctx.Element(StringTable.GetString878()));
                bool railed = Workflow.ReadBool(ctx.Element(StringTable.GetString878()), StringTable.GetString2500(), false) || ctx.Element(StringTable.GetString878()).Descendants(StringTable.GetString2497()).Any(x => Workflow.ReadBool(x, StringTable.GetString2499(), false));
                if (Workflow.ReadBool(sectionPart.Element(StringTable.GetCachedString545()), StringTable.GetString1052(), false) | railed) result.Add(new XElement(StringTable.GetString1006(), sectionPart.Elements().Where(x => x.Name == StringTable.GetCachedString545() || x.Name == StringTable.GetCachedString666() || x.Name == StringTable.GetString922()).Select(x => new XElement(x))));
            }
            // The GetString1002 flag is set only in mode 3 and cleared in the other modes, so
            // switching away from mode 3 does not leave it set. Mode 3 relies on sections.Read
            // returning a GetCachedString545 element.
            if (mode == 3) result.Element(StringTable.GetCachedString545()).SetAttributeValue(StringTable.GetString1002(), true);
            else if (result.Element(StringTable.GetCachedString545()) != null) result.Element(StringTable.GetCachedString545()).SetAttributeValue(StringTable.GetString1002(), false);
            return result;
        };
        // Returns the rail context used for previews and saving. It also writes a size into a form
        // control, so calling it changes the dialog.
        Func<XElement> snapshot = () =>
        {
            var ctx = context();
            corners(ctx.Element(StringTable.GetString878()));
            var railPart = ctx.Element(StringTable.GetString878());
            railPart.SetAttributeValue(StringTable.GetString1004(), form.Checks[StringTable.GetString1004()].Checked);
            // The rail is marked as needed when the chosen mode is a section mode or any stored
            // run already has section data.
            bool anyRail = form.Choices[StringTable.GetString997()].SelectedIndex == 1 || form.Choices[StringTable.GetString997()].SelectedIndex == 3 || runs.Any(x => x.Element(StringTable.GetCachedString545()) != null);
            railPart.SetAttributeValue(StringTable.GetString2454(), anyRail);
            var sectionPart = sections.Read();
            // The section type index comes from GetString1491 when GetString1490 is 1, and
            // otherwise from the section's GetString1053, clamped to the list. For example, with 3
            // types and a stored 5 the result is 2.
            int type = Math.Max(0, Math.Min(sections.Types.Count - 1, (int)Workflow.ReadDouble(railPart, StringTable.GetString1490(), 0d) == 1 ? (int)Workflow.ReadDouble(railPart, StringTable.GetString1491(), 0d) : (int)Workflow.ReadDouble(sectionPart.Element(StringTable.GetCachedString545()), StringTable.GetString1053(), 0d)));
            if (sections.Types.Count > 0)
            {
                // The larger of the two type dimensions is used, each defaulting to 40. The
                // control gets the value clamped to its own minimum and maximum.
                double size = Math.Max(Workflow.ReadDouble(sections.Types[type], StringTable.GetCachedString534(), 40d), Workflow.ReadDouble(sections.Types[type], StringTable.GetString927(), 40d));
                railPart.SetAttributeValue(StringTable.GetString1488(), size);
                form.Numbers[StringTable.GetString1488()].Value = Math.Min(form.Numbers[StringTable.GetString1488()].Maximum, Math.Max(form.Numbers[StringTable.GetString1488()].Minimum, (decimal)size));
            }
            return ctx;
        };
        // Item 0 stands for no run, and each run follows, labelled by the first eight characters
        // of its id. When current is not found, FindIndex gives -1, so item 0 is selected.
        Action refresh = () => { loading = true; runList.Items.Clear(); runList.Items.Add(StringTable.GetString4282()); foreach (var run in runs) runList.Items.Add(StringTable.GetString4283() + ((string)run.Attribute(StringTable.GetString33())).Substring(0, 8)); runList.SelectedIndex = current == null ? 0 : Math.Max(0, runs.FindIndex(r => (string)r.Attribute(StringTable.GetString33()) == (string)current.Attribute(StringTable.GetString33())) + 1); loading = false; };
        refresh();
        // Picking item 0 only clears current and leaves both pages as they were. Any other item
        // loads the run into the page that matches its kind and sets the mode to match.
        runList.SelectedIndexChanged += (_, _) => { if (loading) return; current = runList.SelectedIndex <= 0 ? null : SectionXml.ConvertSection(runs[runList.SelectedIndex - 1]); if (current != null) { if (current.Element(StringTable.GetCachedString545()) != null) { sections.Load(current); form.Choices[StringTable.GetString997()].SelectedIndex = Workflow.ReadBool(current.Element(StringTable.GetCachedString545()), StringTable.GetString1002(), false) ? 3 : 1; } else { decorative.Load(current); sections.Load(current.Element(StringTable.GetString1006()) == null ? null : new XElement(StringTable.GetCachedString680(), current.Element(StringTable.GetString1006()).Elements().Select(x => new XElement(x)))); form.Choices[StringTable.GetString997()].SelectedIndex = 2; } } form.Invalidate(true); };
        // Starts a new run: the pages are emptied and the mode becomes section.
        WorkflowUtilities.CreateButton(page, 255, StringTable.GetString1010(), () => { current = null; sections.Load(null); decorative.Load(null); form.Choices[StringTable.GetString997()].SelectedIndex = 1; refresh(); }, 18, 300);
        WorkflowUtilities.CreateButton(page, 300, StringTable.GetString1011(), () => RailProfiles.Manage(StringTable.GetString896()), 18, 300);
        WorkflowUtilities.CreateButton(page, 345, StringTable.GetString1012(), () =>
        {
            // After the external set dialog, set, rail, runs and current are reloaded from the
            // drawing. The user's run selection is replaced by the first run, and mode 0 is used
            // when the set has no runs.
            WorkflowCommands.RunSetDialog(2); set = Workflow.ReadSet(db, id); rail.Load(set.Element(StringTable.GetString878())); runs = LiveRecords.Read(db, StringTable.GetCachedString524()).Where(x => (string)x.Attribute(StringTable.GetCachedString546()) == id && x.Attribute(StringTable.GetString984()) == null).ToList(); current = SectionXml.ConvertSection(runs.FirstOrDefault()); if (current == null) form.Choices[StringTable.GetString997()].SelectedIndex = 0; else if (current.Element(StringTable.GetCachedString545()) != null) { sections.Load(current); form.Choices[StringTable.GetString997()].SelectedIndex = Workflow.ReadBool(current.Element(StringTable.GetCachedString545()), StringTable.GetString1002(), false) ? 3 : 1; } else { decorative.Load(current); sections.Load(current.Element(StringTable.GetString1006()) == null ? null : new XElement(StringTable.GetCachedString680(), current.Element(StringTable.GetString1006()).Elements().Select(x => new XElement(x)))); form.Choices[StringTable.GetString997()].SelectedIndex = 2; } refresh();
        }, 18, 300);
        WorkflowUtilities.CreateButton(page, 390, StringTable.GetString1013(), () => CornerReview.RunReviewSession(id, form), 18, 300);
        // The export callback sends the rail, the current run and the mode, plus the other stored
        // runs and any pending ones. In mode 0 it sends no extra runs.
        InfillLibrary.BuildSettingsTab(form, () => RailXmlConverter.AppendItemGroups(RailXmlConverter.BuildRailNode(StringTable.GetCachedString522(), snapshot().Element(StringTable.GetString878()), readRun(), form.Choices[StringTable.GetString997()].SelectedIndex), form.Choices[StringTable.GetString997()].SelectedIndex == 0 ? Enumerable.Empty<XElement>() : runs.Where(x => current == null || (string)x.Attribute(StringTable.GetString33()) != (string)current.Attribute(StringTable.GetString33())).Concat(pending)), full =>
        {
            var merged = RailXmlConverter.MergeRailElement(rail.Read(), full); rail.Load(merged); WorkflowUtilities.ApplySettings(form, merged, RailXmlConverter.RailKeys);
            // Imported mode defaults to 1. Mode 2 data is stripped and converted into a section
            // run and shown as mode 1, and any other value is clamped to 0 through 3.
            var runPart = RailXmlConverter.MergeSectionElement(readRun(), full); int mode = ((int?)full.Attribute(StringTable.GetString1043())).GetValueOrDefault(1); if (mode == 2) { sections.Load(SectionXml.StripAndConvert(runPart)); mode = 1; } else sections.Load(runPart); form.Choices[StringTable.GetString997()].SelectedIndex = Math.Max(0, Math.Min(3, mode)); pending.Clear();
            // Each imported plan becomes a new pending run with a fresh id. It loses its
            // GetString61 handle list and its GetString922 element, so it is saved as a record
            // with no linked entities.
            if (full.Element(StringTable.GetString1045()) != null) { foreach (var plan in full.Element(StringTable.GetString1045()).Elements(StringTable.GetCachedString680())) { var child = RailXmlConverter.MergeSectionElement(((int?)plan.Attribute(StringTable.GetString1043())).GetValueOrDefault() == 2 ? decorative.Read() : sections.Read(), plan); if (child.Element(StringTable.GetString1006()) != null) { var combined = RailXmlConverter.MergeSectionElement(sections.Read(), child.Element(StringTable.GetString1006())); child.Element(StringTable.GetString1006()).ReplaceNodes(combined.Elements().Where(x => x.Name == StringTable.GetCachedString545() || x.Name == StringTable.GetCachedString666()).Select(x => new XElement(x))); } child.SetAttributeValue(StringTable.GetString33(), Guid.NewGuid().ToString(StringTable.GetString64())); if (child.Element(StringTable.GetCachedString545()) != null) child.Element(StringTable.GetCachedString545()).SetAttributeValue(StringTable.GetString1002(), ((int?)plan.Attribute(StringTable.GetString1043())).GetValueOrDefault() == 3); if (child.Element(StringTable.GetString61()) != null) child.Element(StringTable.GetString61()).Remove(); if (child.Element(StringTable.GetString922()) != null) child.Element(StringTable.GetString922()).Remove(); pending.Add(child); } }
            form.Checks[StringTable.GetString879()].Checked = form.Checks[StringTable.GetString881()].Checked = false; status.Text = StringTable.GetString4284(); form.Invalidate(true);
        });
        // Setting DialogResult to None keeps the dialog open after each accept, so the user can
        // apply several times before closing.
        var accept = (Button)form.AcceptButton; accept.DialogResult = DialogResult.None; accept.Text = StringTable.GetString1014(); var cancel = (Button)form.CancelButton; cancel.Text = StringTable.GetString770(); accept.Click += (_, _) => {
            // Mode 3 is refused unless the section data enables GetString1052.
            try { var beforeRail = snapshot(); var draft = readRun(); int mode = form.Choices[StringTable.GetString997()].SelectedIndex; if (mode == 3 && !Workflow.ReadBool(draft.Element(StringTable.GetCachedString545()), StringTable.GetString1052(), false)) throw new ArgumentException(StringTable.GetString4285());
                // Mode 0 passes no run, which makes Save reapply the set to clear the old run.
                Save(beforeRail, mode == 0 ? null : draft, current, pending);
                // After saving, the state is reloaded and current is found again by the draft's
                // id. Components whose GetString2506 flag is not true are counted as issues for
                // the status text.
                pending.Clear(); set = Workflow.ReadSet(db, id); runs = LiveRecords.Read(db, StringTable.GetCachedString524()).Where(x => (string)x.Attribute(StringTable.GetCachedString546()) == id && x.Attribute(StringTable.GetString984()) == null).ToList(); current = mode != 0 ? runs.FirstOrDefault(r => (string)r.Attribute(StringTable.GetString33()) == (string)draft.Attribute(StringTable.GetString33())) : null; refresh(); applied = true; int issues = CornerReview.GetComponentItems(set).Count(x => !Workflow.ReadBool(x, StringTable.GetString2506(), false)); status.ForeColor = issues == 0 ? Color.DarkGreen : Color.Firebrick; status.Text = issues == 0 ? (Workflow.ReadBool(set.Element(StringTable.GetString878()), StringTable.GetString2493(), true) ? StringTable.GetString4289() : StringTable.GetString4288()) : StringTable.GetString4286() + issues.ToString() + StringTable.GetString4287(); form.Invalidate(true); }
            catch (Exception ex) { status.ForeColor = Color.Firebrick; status.Text = ex.Message; doc.Editor.WriteMessage(StringTable.GetString4290() + ex.Message); }
        }; TabAccordion.BuildSettingsTabs(form); SheetDrawing.BuildSettingsView(form, snapshot, readRun, () => form.Choices[StringTable.GetString997()].SelectedIndex, status, accept, cancel); firstTab = TabAccordion.NormalizeTabName(firstTab); if (firstTab != null) { var target = form.Tabs.TabPages.Cast<TabPage>().FirstOrDefault(t => t.Text.IndexOf(firstTab, StringComparison.OrdinalIgnoreCase) >= 0); if (target != null) form.Tabs.SelectedTab = target; }
        // The dialog runs modally, and applied reports whether any accept succeeded.
        Application.ShowModalDialog(form); return applied;
    }

    /// <summary>
    /// Stores the set, the edited run and any extra runs, then rebuilds the balustrade geometry.
    /// </summary>
    private static void Save(XElement set, XElement run, XElement old, IEnumerable<XElement> extraRuns)
    {
        // Writes the set, the edited run and any extra runs, then re-emits all dependent geometry.
        // The active document is not checked for null here.
        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        string id = (string)set.Attribute(StringTable.GetString33());
        // The set is made unique before the stored copy is read back for comparison.
        FlightCombiner.EnsureUniqueSet(db, set);
        var stored = Workflow.ReadSet(db, id);
        // A change in straight-stair status is refused when a combined rail has a GetString1015
        // element or when GetString1017 has children. Otherwise the landing extension pitch is
        // rescaled from the old plan length to the new one.
        if (FlightCombiner.IsStraightStairElement(stored) != FlightCombiner.IsStraightStairElement(set))
        {
            if (Workflow.ReadBool(set.Element(StringTable.GetString878()), StringTable.GetString1004(), false) && set.Element(StringTable.GetString1015()) != null) throw new ArgumentException(StringTable.GetString1016());
            if (set.Element(StringTable.GetString1017()) != null && set.Element(StringTable.GetString1017()).Elements().Any()) throw new ArgumentException(StringTable.GetString1018());
            using (Model before = Workflow.ReadModel(db, stored))
            using (Model after = Workflow.ReadModel(db, set))
                LandingExtensionSettings.ResizePitch(set, before.Plan.Length, after.Plan.Length);
        }
        // All writes happen with live updates suspended, under a document lock and in one
        // transaction. An exception before Commit leaves nothing saved.
        LiveEngine.WithoutUpdates(() =>
        {
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // A run removed in mode 0 is cleared by reapplying the stored set.
                if (run == null && old != null) WorkflowCommands.ApplySet(db, Workflow.ReadSet(db, id), 1);
                if (run != null)
                {
                    run.SetAttributeValue(StringTable.GetCachedString546(), id);
                    // The old handle list carries over, so entities already drawn stay linked to
                    // the run.
                    if (old != null && old.Element(StringTable.GetString61()) != null && run.Element(StringTable.GetString61()) == null) run.Add(new XElement(old.Element(StringTable.GetString61())));
                    // When a section run becomes a decorative run, the entities linked to the old
                    // run are removed first.
                    if (old != null && old.Element(StringTable.GetCachedString545()) != null && run.Element(StringTable.GetCachedString545()) == null) WorkflowUtilities.RemoveLinkedEntities(db, tr, old);
                    var existing = LiveRecords.Read(db, StringTable.GetCachedString524()).FirstOrDefault(x => (string)x.Attribute(StringTable.GetString33()) == (string)run.Attribute(StringTable.GetString33()));
                    // When a stored run with GetString68 becomes a section run, its infill record
                    // is synced from a copy without the embedded GetString1006 part.
                    if (existing != null && existing.Element(StringTable.GetString68()) != null && run.Element(StringTable.GetCachedString545()) != null)
                    {
                        var stripped = new XElement(existing);
                        if (stripped.Element(StringTable.GetString1006()) != null) stripped.Element(StringTable.GetString1006()).Remove();
                        BalustradeHelpers.SyncInfillRecord(db, stripped);
                    }
                    if (run.Element(StringTable.GetString68()) != null) BalustradeHelpers.SyncInfillRecord(db, run);
                    LiveRecords.Save(db, tr, StringTable.GetCachedString524(), run);
                }
                foreach (var extra in extraRuns)
                {
                    extra.SetAttributeValue(StringTable.GetCachedString546(), id);
                    // For decorative extras, block, width and measured values are refreshed from
                    // each infill file that still exists. Items with missing paths keep their
                    // imported values.
                    if (extra.Element(StringTable.GetCachedString545()) == null && extra.Element(StringTable.GetCachedString666()) != null)
                    {
                        foreach (var item in extra.Element(StringTable.GetCachedString666()).Elements(StringTable.GetCachedString662()))
                        {
                            string path = (string)item.Attribute(StringTable.GetCachedString663());
                            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                            {
                                var infill = Store.LoadInfill(db, path);
                                item.SetAttributeValue(StringTable.GetString1027(), infill.Block);
                                item.SetAttributeValue(StringTable.GetCachedString534(), infill.Width);
                                item.SetAttributeValue(StringTable.GetCachedString535(), infill.Measured);
                            }
                        }
                    }
                    if (extra.Element(StringTable.GetString68()) != null) BalustradeHelpers.SyncInfillRecord(db, extra);
                    LiveRecords.Save(db, tr, StringTable.GetCachedString524(), extra);
                }
                // The rail records which section run drives it.
                if (run != null && run.Element(StringTable.GetCachedString545()) != null) set.Element(StringTable.GetString878()).SetAttributeValue(StringTable.GetString2501(), (string)run.Attribute(StringTable.GetString33()));
                Workflow.Save(tr, db, set);
                Workflow.Emit(db, set);
                // Runs are emitted with section runs first, because OrderBy puts key 0 before key
                // 1. Each emit receives a copy of the run along with the stored record.
                foreach (var r in LiveRecords.Read(db, StringTable.GetCachedString524()).Where(x => (string)x.Attribute(StringTable.GetCachedString546()) == id).OrderBy(x => x.Element(StringTable.GetCachedString545()) == null ? 1 : 0))
                    LiveInfills.Emit(db, new XElement(r), r);
                // Wrap emits go through OverrideRecovery.Dependent under the GetString1986 key.
                foreach (var w in LiveRecords.Read(db, StringTable.GetString986()).Where(x => (string)x.Attribute(StringTable.GetCachedString546()) == id))
                    OverrideRecovery.Dependent(db, StringTable.GetString1986(), () => LiveWrap.Emit(db, new XElement(w), w));
                LiveParts.RefreshRailBases(db, id);
                LiveHoles.Apply(db);
                CornerReview.ApplyCornerMarkers(db, tr, id);
                // Nothing is committed until the run, extras, set, emits, rail bases, holes and
                // corner markers have all succeeded.
                tr.Commit();
            }
        });
        // The display is regenerated only after the lock and transaction have been released.
        doc.Editor.Regen();
    }
}
