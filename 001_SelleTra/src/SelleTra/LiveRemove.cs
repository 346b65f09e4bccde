using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System.Xml.Linq;
using Stairs;
using static UiText.StringTable;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace SelleTra;

using static LiveRecords;
using static Persistence;
using static Workflow;
using static ManualDevelopment;
using static LiveEngine;

/// <summary>
/// Deletes a complete generated assembly by stable workflow ID.
/// </summary>
public static class LiveRemove
{
    /// <summary>
    /// Builds the one-line label shown in the set list. The stable ID is cut to its first 8
    /// characters, so an ID shorter than 8 characters throws here.
    /// </summary>
    internal static string DescribeSet(XElement record)
    {
        if (Is(record))
        {
            return (string)record.Element(Ps()).Attribute(GetCachedString533()) + uj() +
                   ((string)record.Attribute(GetString33())).Substring(0, 8);
        }

        var type = (string)record.Attribute(GetCachedString550()) ?? UN();
        // Handedness comes only from the type suffix, and shape only from the type prefix. Any
        // type that matches no prefix falls through to the last shape label.
        var hand = type.EndsWith(GetString954()) ? Uj() : UJ();
        var shape = type.StartsWith(GetString795()) ? GetCachedString378() : type.StartsWith(GetCachedString551()) ? uK() : lq();
        // The leading count part is left out when that attribute is absent. Both dimensions are
        // formatted with the same format string.
        return (record.Attribute(GetString51()) == null ? GetString8() :
                uk() + ReadDouble(record, GetString51(), 1).ToString() + uL()) + hand + GetString723() + shape + ul() + ReadDouble(record, GetString65(), 0).ToString(GetString346()) + uM() + ReadDouble(record, GetString66(), 0).ToString(GetString346()) + uL() + ((string)record.Attribute(GetString33())).Substring(0, 8);
    }

    /// <summary>
    /// Runs the modeless-safe selection, confirmation and removal workflow.
    /// </summary>
    public static void Show()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            return;
        }

        try
        {
            // With no sets in the drawing there is nothing to remove, so the dialog is never
            // built.
            var sets = Sets(doc.Database);
            if (sets.Count == 0)
            {
                doc.Editor.WriteMessage(um());
                return;
            }

            var runs = Read(doc.Database, GetCachedString524());
            var wraps = Read(doc.Database, GetString986());
            using var form = new SettingsForm(uN(), false);
            var tab = form.Tab(un());
            form.AddChoice(tab, uO(), sets.Select(DescribeSet).ToArray(), 0, 35);
            form.AddChoice(tab, GetString1043(), [uo(), uP()], 0, 145);
            var pick = new Button { Left = 18, Top = 80, Width = 220, Height = 34, Text = up() };
            tab.Controls.Add(pick);
            pick.Click += delegate
            {
                try
                {
                    XElement selected;
                    // Hands control to the drawing editor so the user can pick while the dialog is
                    // hidden, and restores the dialog afterwards.
                    using (doc.Editor.StartUserInteraction(form.Handle))
                    {
                        selected = Pick(false, apk());
                    }

                    if (selected == null)
                    {
                        return;
                    }

                    // The picked record is matched to the list by ID attribute, not by object
                    // identity. A pick with no match in the list is reported as an error.
                    var index = sets.FindIndex(r => (string)r.Attribute(GetString33()) == (string)selected.Attribute(GetString33()));
                    if (index < 0)
                    {
                        throw new ArgumentException(apL());
                    }

                    form.Choices[uO()].SelectedIndex = index;
                }
                catch (Exception exception)
                {
                    MessageBox.Show(form, exception.Message, apl());
                }
            };
            Label summary = new() { Left = 18, Top = 205, Width = 620, Height = 215 };
            tab.Controls.Add(summary);
            // Recomputes the dependent counts each time the selection changes. It must run once
            // before showing so the summary is filled for index 0.
            Action describe = delegate
            {
                var current = sets[form.Choices[uO()].SelectedIndex];
                var id = (string)current.Attribute(GetString33());
                var dependent = Dependents(sets, id);
                // Counts a run when it is owned by the set directly, or when it carries the marker
                // element and is owned by one of the dependent partial sets.
                var patterns = runs.Where(r => (string)r.Attribute(GetCachedString546()) == id ||
                    r.Element(GetCachedString545()) != null &&
                    dependent.Any(m => (string)m.Attribute(GetString33()) == (string)r.Attribute(GetCachedString546()))).ToList();
                var wrappers = MemberRecords(wraps, id, patterns, dependent);
                summary.Text = apM() + patterns.Count + apm() +
                               wrappers.Count + apN() + dependent.Count + apn();
            };
            form.Choices[uO()].SelectedIndexChanged += delegate { describe(); };
            describe();
            ((Button)form.AcceptButton).Text = uQ();
            if (Application.ShowModalDialog(form) != DialogResult.OK)
            {
                return;
            }

            var target = sets[form.Choices[uO()].SelectedIndex];
            // Choice index 1 means detach the records and keep the geometry. Any other index means
            // remove.
            var keep = form.Choices[GetString1043()].SelectedIndex == 1;
            var others = ArchiveManager.FilterByIdMatch(sets, (string)target.Attribute(GetString33()));
            // Removal needs an extra warning only when other sets match the target ID. Detaching
            // never asks.
            var force = !keep && others.Count > 0;
            if (force && MessageBox.Show(uq() +
                    string.Join(GetCachedString447(), others.Select(DescribeSet)), uR(),
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
            {
                return;
            }

            WithoutUpdates(delegate
            {
                // Writing from dialog code needs a document lock. Nothing is committed if any step
                // throws, so the removal is all-or-nothing.
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    if (keep)
                    {
                        RemoveDevelopment(doc.Database, tr, target, sets, runs, wraps, true);
                    }
                    else
                    {
                        ArchiveManager.ArchiveDevelopment(doc.Database, tr, target, sets, runs, wraps, force);
                    }

                    tr.Commit();
                }
            });
            // Regenerates only after the commit, so the display reflects the erased or detached
            // entities.
            doc.Editor.Regen();
            doc.Editor.WriteMessage(keep ? uS() : ur());
        }
        catch (Exception exception)
        {
            doc.Editor.WriteMessage(us() + exception.Message);
        }
    }

    private static List<XElement> Dependents(List<XElement> sets, string id)
    {
        return sets.Where(r => r.Element(GetString878()) != null &&
                               (string)r.Element(GetString878()).Attribute(PL()) == id)
                   .ToList();
    }

    private static List<XElement> MemberRecords(List<XElement> records,
        string owner, List<XElement> runs, List<XElement> sets)
    {
        var runIds = new HashSet<string>(runs.Select(r => (string)r.Attribute(GetString33())));
        var depIds = new HashSet<string>(sets.Select(r => (string)r.Attribute(GetString33())));
        // The && binds tighter than ||. The layer-prefix test therefore applies only to references
        // owned by dependent sets, not to references owned by the owner or by a run.
        return records.Where(r => (string)r.Attribute(GetCachedString546()) == owner ||
            r.Element(PT()).Elements(LD()).Any(p => (string)p.Attribute(GetString823()) == owner ||
                runIds.Contains((string)p.Attribute(GetString823())) ||
                depIds.Contains((string)p.Attribute(GetString823())) &&
                ((string)p.Attribute(ke()) ?? GetString8()).StartsWith(Sy())))
            .ToList();
    }

    internal static bool HasMatchingValue(Transaction tr, Entity entity, string key, string owner, bool workflow)
    {
        var value = Persistence.Get(tr, entity, key);
        // In workflow mode the stored value is parsed as XML and its ID is compared, which throws
        // on non-XML text. Otherwise the raw string must equal the owner.
        return value != null &&
               (workflow ? (string)XElement.Parse(value).Attribute(GetString33()) : value) == owner;
    }

    private static void EraseExtension(Transaction tr, DBObject owner, string key)
    {
        if (owner.ExtensionDictionary.IsNull)
        {
            return;
        }

        var bag = (DBDictionary)tr.GetObject(owner.ExtensionDictionary, OpenMode.ForWrite);
        if (!bag.Contains(key))
        {
            return;
        }

        var id = bag.GetAt(key);
        // The entry is detached from the dictionary before its object is erased, so no key is left
        // pointing at an erased object.
        bag.Remove(key);
        tr.GetObject(id, OpenMode.ForWrite).Erase();
    }

    internal static void RemoveNamedObjectEntry(Database db, Transaction tr, string bag, string key)
    {
        // A missing container or key is a silent no-op, so repeated removal of the same entry does
        // not fail.
        var root = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!root.Contains(bag))
        {
            return;
        }

        var dictionary = (DBDictionary)tr.GetObject(root.GetAt(bag), OpenMode.ForWrite);
        if (!dictionary.Contains(key))
        {
            return;
        }

        var id = dictionary.GetAt(key);
        dictionary.Remove(key);
        tr.GetObject(id, OpenMode.ForWrite).Erase();
    }

    internal static void RemoveTaggedEntities(Database db, Transaction tr, XElement set, string key,
        bool workflow, bool keepGeometry,
        Func<Entity, bool> filter = null)
    {
        var owner = (string)set.Attribute(GetString33());
        var items = set.Element(GetString61());
        if (items == null)
        {
            return;
        }

        // Copies the list with ToArray because filtered calls remove items from it inside the
        // loop.
        foreach (var item in items.Elements().ToArray())
        {
            ObjectId id;
            try
            {
                id = Resolve(db, item.Value);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // Handles that no longer resolve are skipped instead of aborting the whole
                // transaction.
                continue;
            }

            if (id.IsNull || id.IsErased)
            {
                continue;
            }

            var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
            // Only entities whose tag still names this owner are touched. Entities that were
            // re-tagged to another record are left alone.
            if (entity == null || !HasMatchingValue(tr, entity, key, owner, workflow))
            {
                continue;
            }

            if (filter == null || filter(entity))
            {
                // Upgrades to write with forceOpenOnLockedLayer set to true, so entities on locked
                // layers are still processed.
                tr.GetObject(entity.ObjectId, OpenMode.ForWrite, false, true);
                if (keepGeometry)
                {
                    // Keeping geometry strips both tag entries, so the entity stays in the drawing
                    // but is no longer linked to any record.
                    EraseExtension(tr, entity, key);
                    EraseExtension(tr, entity, UC());
                }
                else
                {
                    entity.Erase();
                }

                // Only filtered calls prune the item list, because the record survives. Unfiltered
                // callers delete the whole record afterwards.
                if (filter != null)
                {
                    item.Remove();
                }
            }
        }
    }


    private static void RemoveDevelopment(Database db, Transaction tr, XElement set, List<XElement> allSets, List<XElement> allRuns, List<XElement> allWraps, bool keepGeometry)
    {
        var id = (string)set.Attribute(GetString33());
        var dependent = Dependents(allSets, id);
        var runs = allRuns.Where(r => (string)r.Attribute(GetCachedString546()) == id ||
            r.Element(GetCachedString545()) != null &&
            dependent.Any(m => (string)m.Attribute(GetString33()) == (string)r.Attribute(GetCachedString546()))).ToList();
        var wraps = MemberRecords(allWraps, id, runs, dependent);

        // The set's own ID is included, so patterns that reference the set itself are removed too.
        var removedOwners = new HashSet<string>(runs.Concat(wraps).Select(r => (string)r.Attribute(GetString33())));
        removedOwners.Add(id);
        var partialOwners = new HashSet<string>(dependent.Select(r => (string)r.Attribute(GetString33())));
        var removedPatterns = new HashSet<string>();
        foreach (var pattern in Read(db, Pn()))
        {
            if (!pattern.Element(PO()).Elements(Po()).Any(p =>
                {
                    var reference = (string)p.Attribute(GetString17());
                    // Prefix tests include a separator and use ordinal comparison, so an ID that
                    // is a prefix of another ID does not match it.
                    return removedOwners.Any(o => reference.StartsWith(o + GetString827(), StringComparison.Ordinal)) ||
                           partialOwners.Any(o => reference.StartsWith(o + apO(), StringComparison.Ordinal));
                }))
            {
                continue;
            }

            var key = (string)pattern.Attribute(GetString33());
            removedPatterns.Add(key);
            RemoveNamedObjectEntry(db, tr, Pn(), key);
        }

        // Every pattern record is saved back, since the filter may have pruned items from any of
        // them.
        foreach (var pattern in Read(db, Th()))
        {
            RemoveTaggedEntities(db, tr, pattern, Tw(), false, keepGeometry, delegate (Entity entity)
            {
                return removedPatterns.Contains(Persistence.Get(tr, entity, TX()));
            });
            Save(db, tr, Th(), pattern);
        }

        // The order is wrappers, then runs, then dependent sets, then the set itself last. The
        // dependents lookup relies on the set still being present.
        foreach (var member in wraps)
        {
            RemoveTaggedEntities(db, tr, member, GetString985(), false, keepGeometry);
            RemoveNamedObjectEntry(db, tr, GetString986(), (string)member.Attribute(GetString33()));
        }

        foreach (var member in runs)
        {
            RemoveTaggedEntities(db, tr, member, GetCachedString523(), false, keepGeometry);
            RemoveNamedObjectEntry(db, tr, GetCachedString524(), (string)member.Attribute(GetString33()));
        }

        foreach (var member in dependent)
        {
            // Dependent sets lose only the entities on prefixed layers. The link flag is cleared
            // and the link attribute dropped, which turns each one into a standalone set.
            RemoveTaggedEntities(db, tr, member, ka(), true, keepGeometry, m => m.Layer.StartsWith(Sy(), StringComparison.Ordinal));
            member.Element(GetString878()).SetAttributeValue(GetString881(), false);
            member.Element(GetString878()).Attribute(PL()).Remove();
            // Every remaining entity of the dependent set then has its embedded record rewritten,
            // so it matches the unlinked form.
            Workflow.Save(tr, db, member);
            foreach (var item in member.Element(GetString61()).Elements())
            {
                ObjectId itemId;
                try
                {
                    itemId = Resolve(db, item.Value);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    continue;
                }

                if (itemId.IsErased)
                {
                    continue;
                }

                var entity = tr.GetObject(itemId, OpenMode.ForRead) as Entity;
                if (entity != null &&
                    HasMatchingValue(tr, entity, ka(), (string)member.Attribute(GetString33()), true))
                {
                    tr.GetObject(entity.ObjectId, OpenMode.ForWrite, false, true);
                    Set(tr, entity, ka(), member.ToString(SaveOptions.DisableFormatting));
                }
            }
        }

        RemoveTaggedEntities(db, tr, set, ka(), true, keepGeometry);
        RemoveNamedObjectEntry(db, tr, PS(), id);
        // The guides are rebuilt from the removed record after everything else has been cleared.
        BalustradeFixingLink.BuildGuidesFromRecord(db, set);
    }
}
