/*
 * Provides two AutoCAD commands for live linked assets. LinkExisting takes a source from
 * Workflow.Pick, a role and an optional chord-wrap mode from a settings dialog, then an open
 * polyline. It stores the polyline's start as dx/dy offsets on a new Set element, passes the set
 * and polyline to LivePitch.Capture, and emits the set under LiveEngine.WithoutUpdates. Manualize
 * finds a link record through the picked entity's LIVE_BAND tag and turns that link into fixed
 * geometry. It gives each kept block reference its own copied block tree, erases the other
 * members, detaches LIVE_TEXT members, deletes the record and emits an Applied record. Both
 * commands catch any exception and print its message on the command line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SelleTra
{
    public static class LiveLinkTools
    {
        /// <summary>
        /// Returns quietly if the user cancels the source pick, the dialog or the entity prompt.
        /// Any thrown error is printed as ASSET LINK FAILED.
        /// </summary>
        public static void LinkExisting()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            try
            {
                // The "kind" and "id" attributes of the returned element are read below; a null
                // result ends the command before any prompt.
                var built = Workflow.Pick(true, null);
                if (built == null) { return; }
                using (var dlg = new SettingsForm("LIVE ASSET CONNECT", false))
                {
                    var tab = dlg.Tab("Sets");
                    dlg.AddChoice(tab, "Role", new[] { "Elevation", "Total Development", "Section Info", "Body Outline" }, 0, 20);
                    // Only sources whose kind is "structure" get the ChordWrap choice; the Set
                    // attribute below falls back to 1 when the choice is absent.
                    if ((string)built.Attribute("kind") == "structure")
                    {
                        dlg.AddChoice(tab, "ChordWrap", new[] { "Match source", "Round" }, 0, 70);
                    }
                    dlg.Help(tab, "Pick an <Asset Elevation>, <Total Development>, <Building Body Outline>, or <Section Info> on any body in Model Space (ranch, colonial, etc.). It wraps straight off the picked band/outline (section ring when picked), can alter live, and blocks obey the picked body's position family.", 135);
                    if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg) != System.Windows.Forms.DialogResult.OK) { return; }

                    PromptEntityResult pr = doc.Editor.GetEntity("\nPick the asset band/tag/info/outline + its body: ");
                    if (pr.Status != PromptStatus.OK) { return; }

                    // Must stay in the same order as the dialog's Role choices, because the
                    // selected index indexes straight into this array.
                    string[] roles = { "Elevation", "Total Development", "Section Info", "Body Outline" };
                    // ChordWrap is stored one-based: "Match source" (index 0) becomes 1 and
                    // "Round" (index 1) becomes 2, so a missing choice equals Match source.
                    var set = new XElement("Set",
                        new XAttribute("id", Guid.NewGuid().ToString("N")),
                        new XAttribute("sourceId", (string)built.Attribute("id")),
                        new XAttribute("Role", roles[dlg.Choices["Role"].SelectedIndex]),
                        new XAttribute("ChordWrap", dlg.Choices.ContainsKey("ChordWrap") ? dlg.Choices["ChordWrap"].SelectedIndex + 1 : 1),
                        new XAttribute("dx", 0),
                        new XAttribute("dy", 0));

                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var sel = tr.GetObject(pr.ObjectId, OpenMode.ForRead) as Polyline;
                        // A closed polyline or any other entity type throws here; the transaction
                        // is disposed uncommitted and the outer catch reports the message.
                        if (sel == null || sel.Closed) { throw new ArgumentException("Pick a valid body wrap source."); }
                        // The model is read while dx and dy are still 0. dy becomes the vertical
                        // gap between the picked start and the first point of the first
                        // development section. For example, a start of (100, 40) and a first point
                        // Y of 15 give dx 100 and dy 25.
                        using (var m = Workflow.ReadModel(doc.Database, set))
                        {
                            set.SetAttributeValue("dx", sel.StartPoint.X);
                            set.SetAttributeValue("dy", sel.StartPoint.Y - m.Development.Sections[0].Points[0].Y);
                        }

                        LivePitch.Capture(doc.Database, set, sel);
                    }
                    // Runs after the transaction above has been disposed, inside the same
                    // WithoutUpdates wrapper that Manualize uses around all of its work.
                    LiveEngine.WithoutUpdates(() => Workflow.Emit(doc.Database, set));
                    doc.Editor.WriteMessage("\nASSET LINKED to body: it now wraps around the picked profile (absolute conditions mirror per curved band, corbel mirrors the cap outline so it inverts, entries/recesses relocate), stays in-image as the source moves or doors are edited, obeys the body's position family by picking, auto-updates when the source is edited, and now alters live.");
                }
            }
            catch (System.Exception ex) { doc.Editor.WriteMessage("\nASSET LINK FAILED: " + ex.Message); }
        }

        /// <summary>
        /// Copies a block definition into a new uniquely named block and recursively gives nested
        /// references their own copies as well. The wrapped map takes each source definition to its
        /// copy, so a definition reached several times is copied only once. The entry is added
        /// before cloning and recursing, so a definition that refers back to itself resolves to the
        /// copy already in progress instead of looping.
        /// </summary>
        private static ObjectId LayoutBlock(Database d, Transaction tr, ObjectId source, Dictionary<ObjectId, ObjectId> wrapped)
        {
            if (wrapped.TryGetValue(source, out ObjectId known)) { return known; }
            BlockTableRecord src = (BlockTableRecord)tr.GetObject(source, OpenMode.ForRead);
            // Xref and layout records throw; the caller's transaction is then left uncommitted.
            if (src.IsFromExternalReference || src.IsLayout)
            {
                throw new ArgumentException("This curved image block lives in an external reference or layout tab — it can't be wrapped in place. Explode that image (Explode reaches inside its blocks) or re-insert the source art in this drawing, then link it.");
            }
            BlockTable bt = (BlockTable)tr.GetObject(d.BlockTableId, OpenMode.ForWrite);
            var b = new BlockTableRecord { Name = "LIVE_WRAP_" + Guid.NewGuid().ToString("N"), Origin = src.Origin };
            ObjectId id = bt.Add(b); tr.AddNewlyCreatedDBObject(b, true);
            wrapped.Add(source, id);
            // Clones every entity of the source into the new record; the IdMapping is created only
            // for this call and is not kept.
            d.DeepCloneObjects(new ObjectIdCollection(src.Cast<ObjectId>().ToArray()), id, new IdMapping(), false);
            foreach (ObjectId cid in b)
            {
                if (!(tr.GetObject(cid, OpenMode.ForRead) is BlockReference br)) { continue; }
                ObjectId nested = LayoutBlock(d, tr, br.BlockTableRecord, wrapped);
                // Reopens the reference for write, even on a locked layer, so it can be pointed at
                // the copied nested definition.
                tr.GetObject(cid, OpenMode.ForWrite, false, true); br.BlockTableRecord = nested;
            }
            return id;
        }

        /// <summary>
        /// Removes the live link permanently. Every change happens in one transaction, so a failure
        /// before Commit leaves the drawing as it was.
        /// </summary>
        public static void Manualize()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            try
            {
                PromptEntityResult r = doc.Editor.GetEntity("\nPick any placed piece of a live linked asset (its tag, info, or band): ");
                if (r.Status != PromptStatus.OK) { return; }
                LiveEngine.WithoutUpdates(() =>
                {
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        DBObject selected = tr.GetObject(r.ObjectId, OpenMode.ForRead);
                        string id = Persistence.Get(tr, selected, "LIVE_BAND");
                        XElement live = LiveRecords.Read(doc.Database, "LIVE_LINKS").FirstOrDefault(g => (string)g.Attribute("id") == id);
                        // Throws before any write unless the link exists, has no applied element
                        // and lists the picked entity's handle among its members.
                        if (live == null || live.Element("applied") != null || !live.Element("members").Elements().Any(m => m.Value == selected.Handle.ToString()))
                        {
                            throw new ArgumentException("Could not find this asset's link — guard failure, drawing left unchanged.");
                        }
                        XElement set = Workflow.ReadSet(doc.Database, (string)live.Attribute("setId"));
                        var added = new XElement("Added");
                        BlockTable _ = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForWrite);
                        Persistence.Layer(doc.Database, tr, "LIVE_MANUAL", false);
                        foreach (XElement m in live.Element("members").Elements())
                        {
                            ObjectId oid;
                            // Members whose handles no longer resolve, or resolve to erased
                            // objects, are skipped instead of aborting the command.
                            try { oid = LiveRecords.Resolve(doc.Database, m.Value); }
                            catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                            if (oid.IsNull || oid.IsErased) { continue; }
                            Entity e = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                            // Skips entities whose LIVE_BAND tag now names another link.
                            if (e == null || Persistence.Get(tr, e, "LIVE_BAND") != id) { continue; }
                            tr.GetObject(oid, OpenMode.ForWrite, false, true);
                            var br = e as BlockReference;
                            // Only block references on LIVE_WRAP are kept; every other member is
                            // erased. Each member gets a fresh map, so two references sharing one
                            // definition end up with separate copies.
                            if (br != null && e.Layer == "LIVE_WRAP")
                            {
                                ObjectId block = LayoutBlock(doc.Database, tr, br.BlockTableRecord,
                                    new Dictionary<ObjectId, ObjectId>());
                                br.BlockTableRecord = block;
                                e.Layer = "LIVE_MANUAL";
                                // Removes the LIVE_BAND entry and erases its object, so the kept
                                // reference no longer resolves to this link.
                                if (!br.ExtensionDictionary.IsNull)
                                {
                                    var ed = (DBDictionary)tr.GetObject(br.ExtensionDictionary, OpenMode.ForWrite);
                                    if (ed.Contains("LIVE_BAND")) { ObjectId ro = ed.GetAt("LIVE_BAND"); ed.Remove("LIVE_BAND"); tr.GetObject(ro, OpenMode.ForWrite).Erase(); }
                                }
                                added.Add(new XElement("Member", new XAttribute("handle", br.Handle.ToString())));
                            }
                            else { e.Erase(); }
                        }
                        // For each LIVE_TEXT record, strips the link attributes from members tied
                        // to this live link. Records without such members are left untouched;
                        // changed records get targetX/targetY from the set's dx/dy and are saved.
                        foreach (XElement t in LiveRecords.Read(doc.Database, "LIVE_TEXT"))
                        {
                            var links = t.Element("Added").Elements("Member").Where(m => (string)m.Attribute("linkId") == id && (string)m.Attribute("linkKind") == "live").ToList();
                            if (links.Count == 0) { continue; }
                            foreach (XElement l in links)
                            {
                                foreach (string att in new[] { "linkKind", "linkId", "offsetX", "offsetY", "distortPct" })
                                {
                                    if (l.Attribute(att) != null) { l.Attribute(att).Remove(); }
                                }
                            }
                            t.SetAttributeValue("targetX", Workflow.ReadDouble(set, "dx", 0)); t.SetAttributeValue("targetY", Workflow.ReadDouble(set, "dy", 0));
                            LiveRecords.Save(doc.Database, tr, "LIVE_TEXT", t);
                        }
                        DBDictionary obj = (DBDictionary)tr.GetObject(doc.Database.NamedObjectsDictionaryId, OpenMode.ForRead);
                        var store = (DBDictionary)tr.GetObject(obj.GetAt("LIVE_LINKS"), OpenMode.ForWrite);
                        // Takes the link record out of LIVE_LINKS and erases it, so a second
                        // Manualize on the same piece fails the guard above.
                        ObjectId recId = store.GetAt(id); store.Remove(id); tr.GetObject(recId, OpenMode.ForWrite).Erase();
                        // Lists the handles of the kept references, with the set's offsets as
                        // target.
                        var applied = new XElement("Applied",
                            new XAttribute("id", Guid.NewGuid().ToString("N")),
                            new XAttribute("setId", (string)set.Attribute("id")),
                            new XAttribute("targetX", Workflow.ReadDouble(set, "dx", 0)),
                            new XAttribute("targetY", Workflow.ReadDouble(set, "dy", 0)),
                            new XAttribute("passABegan", false),
                            new XAttribute("layoutRefreshed", true),
                            new XAttribute("kept", 0),
                            added);
                        LiveWrap.Emit(doc.Database, applied, null);
                        // Commits only after the Applied record has been emitted.
                        tr.Commit();
                    }
                });
                // Regenerates the display so the new layers and block copies are drawn.
                doc.Editor.Regen();
                doc.Editor.WriteMessage("\nMANUALIZED irreversibly: the asset now wraps in place, it is free-form, no longer auto-updates, and it blocks instead of blanking. Edit the asset shape itself by exploding that piece. This cannot be undone.");
            }
            catch (System.Exception ex) { doc.Editor.WriteMessage("\nMANUALIZE FAILED: " + ex.Message); }
        }
    }
}
