/*
 * Rebuilds infill block references for a run that is described by an XML record. Emit decides
 * whether to build, and BuildInfills sends section-based runs to SectionInfills. Other runs are
 * laid out with DecorativeInfills, which produces a mirrored pair of references for each
 * placement. LiveRecords keeps each record as a chunked Xrecord inside a named-object-dictionary
 * store, keyed by the record's key attribute. Replace erases the entities listed in the old
 * record's handle element, appends the new ones, and writes their handles back into the record
 * before saving it.
 */
using System.Linq; using Autodesk.AutoCAD.DatabaseServices; using static SelleTra.Workflow; using System.Xml.Linq; using Autodesk.AutoCAD.Geometry; using IxteRo; using System.Collections.Generic; using System; using UiText;
namespace SelleTra {
    public static class LiveInfills {
        /// <summary>
        /// The old argument may be null. It is the previous copy of the record, whose handle
        /// element tells Replace which entities to erase.
        /// </summary>
        public static void Emit(Database db, XElement run, XElement old) {
            Licensing.LicenseManager.RequireLicense();
            if (run.Attribute(StringTable.GetString984()) != null) return;
            // For a section-based run, the queued record with the same key is looked up. If it has
            // a handle element, that element is copied into a copy of old, or into a copy of the
            // queued record when old is null, so Replace also erases the entities it lists. Copies
            // are used so that neither the caller's element nor the stored element is changed.
            if (run.Element(StringTable.GetCachedString545()) != null) { XElement queued = LiveRecords.Read(db, StringTable.GetCachedString524()).FirstOrDefault(r => (string)r.Attribute(StringTable.GetString33()) == (string)run.Attribute(StringTable.GetString33())); if (queued != null && queued.Element(StringTable.GetString61()) != null) { old = old == null ? new XElement(queued) : new XElement(old); if (old.Element(StringTable.GetString61()) != null) old.Element(StringTable.GetString61()).Remove(); old.Add(new XElement(queued.Element(StringTable.GetString61()))); } BuildInfills(db, run, old); return; }
            Stairs.BalustradeBuilder.RunInTransaction(db, run, () => BuildInfills(db, run, old));
        }
        private static void BuildInfills(Database db, XElement run, XElement old) {
            // When the flag attribute is true and the set's rail element counts as an active rail,
            // nothing is built. Otherwise the flag is removed from run and building goes on.
            if (ReadBool(run, StringTable.GetString2061(), false)) { if (Stairs.RailOptions.IsActiveRail(ReadSet(db, (string)run.Attribute(StringTable.GetCachedString546())).Element(StringTable.GetString878()))) return; run.Attribute(StringTable.GetString2061()).Remove(); }
            if (run.Element(StringTable.GetCachedString545()) != null) { SectionInfills.Emit(db, run, old); return; }
            // A record returned by SyncInfillRecord is re-emitted first, with itself as its old
            // copy. The pattern key is uppercased, and whitespace, '-' and ',' are skipped. Each
            // remaining letter maps to a type index, so with three types "a-b, c" gives [0,1,2]. A
            // letter past the type count, or a character below 'A' such as a digit, throws. An
            // empty type list also throws.
            XElement set = ReadSet(db, (string)run.Attribute(StringTable.GetCachedString546())); using (Model model = ReadModel(db, set)) { using (Development pitch = Pitch(model, set, false)) { XElement prior = Stairs.BalustradeHelpers.SyncInfillRecord(db, run); if (prior != null) SectionInfills.Emit(db, prior, prior); XElement options = run.Element(StringTable.GetString68()); var types = run.Element(StringTable.GetCachedString666()).Elements(StringTable.GetCachedString662()).Select(r => new Infill { Name = (string)r.Attribute(StringTable.GetCachedString533()), Block = (string)r.Attribute(StringTable.GetString1027()), Width = ReadDouble(r, StringTable.GetCachedString534(), 0), Measured = ReadDouble(r, StringTable.GetCachedString535(), 0) }).ToList(); if (types.Count == 0) throw new System.ArgumentException(StringTable.GetString2062()); var pattern = new List<int>(); string key = ((string)options.Attribute(StringTable.GetCachedString640()) ?? StringTable.GetString8()).ToUpperInvariant(); for (int i = 0; i < key.Length; i++) { char c = key[i]; if (char.IsWhiteSpace(c) || c == '-' || c == ',') continue; int j = c - 'A'; if (j < 0 || j >= types.Count) throw new System.ArgumentException(StringTable.GetString2063()); pattern.Add(j); }
            // An option equal to exactly 1 throws unless its paired boolean is set. Level
            // extensions default to true. The corner intersection check runs only when the set
            // needs review and the model has at least one rounded corner.
            if ((ReadDouble(options, StringTable.GetCachedString644(), 0) == 1 && !ReadBool(options, StringTable.GetCachedString650(), false)) || (ReadDouble(options, StringTable.GetCachedString645(), 0) == 1 && !ReadBool(options, StringTable.GetCachedString651(), false))) throw new ArgumentException(StringTable.GetString2064()); pitch.LevelExtensions = ReadBool(options, StringTable.GetCachedString653(), true); if (ReadDouble(options, StringTable.GetCachedString644(), 0) != 0) ReadDouble(options, StringTable.GetCachedString648(), 0); ReadDouble(options, StringTable.GetCachedString642(), 0); if (ReadDouble(options, StringTable.GetCachedString645(), 0) != 0) ReadDouble(options, StringTable.GetCachedString649(), 0); else { _ = pitch.Run; } ReadDouble(options, StringTable.GetCachedString643(), 0); using (DecorativeInfills infills = new DecorativeInfills(db, set, model, pitch, options)) { IxteRo.Layout layout = infills.Build(types); if (App.FieldReset.CornerReview.IsReviewRequired(set.Element(StringTable.GetString878())) && App.FieldReset.CornerReview.FindRoundedCorners(model).Count > 0) Stairs.BalustradeBuilder.CheckCornerIntersections(db, model, set, options, layout, types, (string)run.Attribute(StringTable.GetString33()));
            // Each placement adds two references at the same station, one with the frame flag
            // false and one with it true, each on its own layer. This keeps items and layers
            // index-aligned, which Replace relies on. If anything fails, entities that were never
            // added to the database (null ObjectId) are disposed before the exception is rethrown.
            List<Entity> items = new List<Entity>(); List<string> layers = new List<string>(); try { using (Transaction tr = db.TransactionManager.StartTransaction()) { foreach (Placement placement in layout.Items) { LivePathExtensions.CheckSpan(model, placement.Station, placement.Width, 5); BlockReference right = new BlockReference(Point3d.Origin, IxteRo.Store.Block(db, tr, types[placement.Type].Block)); right.TransformBy(infills.Frame(placement.Station, false)); items.Add(right); layers.Add(StringTable.GetString1916()); BlockReference left = new BlockReference(Point3d.Origin, IxteRo.Store.Block(db, tr, types[placement.Type].Block)); left.TransformBy(infills.Frame(placement.Station, true)); items.Add(left); layers.Add(StringTable.GetString1917()); } LiveRecords.Replace(db, tr, StringTable.GetCachedString524(), StringTable.GetCachedString523(), run, old, items, layers, StringTable.GetCachedString543()); tr.Commit(); } } catch { foreach (Entity entity in items) if (entity.ObjectId.IsNull && !entity.IsDisposed) entity.Dispose(); throw; } } } } }
    }
    /// <summary>
    /// Reads, writes and replaces XML records kept as Xrecords under named stores in the drawing's
    /// named objects dictionary.
    /// </summary>
    public static class LiveRecords {
        /// <summary>
        /// Handles are stored as hexadecimal text, so "1A3" resolves handle 419.
        /// </summary>
        public static ObjectId Resolve(Database db, string handle) => db.GetObjectId(false, new Handle(long.Parse(handle, System.Globalization.NumberStyles.HexNumber)), 0);
        /// <summary>
        /// Returns an empty list when the store does not exist. Each Xrecord's string values are
        /// joined back together before parsing, which reverses the chunking done by Save.
        /// </summary>
        public static List<XElement> Read(Database db, string store) { var results = new List<XElement>(); using (Transaction tr = db.TransactionManager.StartTransaction()) { DBDictionary root = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead); if (!root.Contains(store)) return results; DBDictionary dictionary = (DBDictionary)tr.GetObject(root.GetAt(store), OpenMode.ForRead); foreach (DBDictionaryEntry entry in dictionary) using (ResultBuffer buffer = ((Xrecord)tr.GetObject(entry.Value, OpenMode.ForRead)).Data) results.Add(XElement.Parse(string.Concat(buffer.AsArray().Select(value => (string)value.Value)))); } return results; }
        /// <summary>
        /// The store dictionary and the Xrecord are created on demand, and existing data under the
        /// same key is overwritten. The unformatted XML is split into 240-character group-code-1
        /// values, so 500 characters are stored as 240, 240 and 20.
        /// </summary>
        public static void Save(Database db, Transaction tr, string store, XElement record) { DBDictionary root = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite); DBDictionary dictionary; if (root.Contains(store)) dictionary = (DBDictionary)tr.GetObject(root.GetAt(store), OpenMode.ForWrite); else { dictionary = new DBDictionary(); root.SetAt(store, dictionary); tr.AddNewlyCreatedDBObject(dictionary, true); } string key = (string)record.Attribute(StringTable.GetString33()); Xrecord stored; if (dictionary.Contains(key)) stored = (Xrecord)tr.GetObject(dictionary.GetAt(key), OpenMode.ForWrite); else { stored = new Xrecord(); dictionary.SetAt(key, stored); tr.AddNewlyCreatedDBObject(stored, true); } string text = record.ToString(SaveOptions.DisableFormatting); var chunks = new List<TypedValue>(); for (int i = 0; i < text.Length; i += 240) chunks.Add(new TypedValue(1, text.Substring(i, Math.Min(240, text.Length - i)))); using (ResultBuffer buffer = new ResultBuffer(chunks.ToArray())) stored.Data = buffer; }
        /// <summary>
        /// An old handle is skipped if it fails to resolve, is null or erased, is not an entity, or
        /// carries a tag value other than this record's key. As a result, only entities owned by
        /// this record are erased, and they are opened even on locked layers. New items get their
        /// layer created as needed, are appended to model space and tagged with the key. Stamping
        /// is skipped for one specific store.
        /// </summary>
        public static void Replace(Database db, Transaction tr, string store, string tag, XElement record, XElement old, List<Entity> items, List<string> layers, string handleName) { string key = (string)record.Attribute(StringTable.GetString33()); if (old != null && old.Element(StringTable.GetString61()) != null) foreach (XElement handle in old.Element(StringTable.GetString61()).Elements()) { ObjectId id; try { id = Resolve(db, handle.Value); } catch (Autodesk.AutoCAD.Runtime.Exception) { continue; } if (id.IsNull || id.IsErased) continue; Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity; if (entity == null || Persistence.Get(tr, entity, tag) != key) continue; tr.GetObject(entity.ObjectId, OpenMode.ForWrite, false, true); entity.Erase(); } BlockTable table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead); var space = (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite); for (int i = 0; i < items.Count; i++) { Persistence.Layer(db, tr, layers[i], false); items[i].SetDatabaseDefaults(db); items[i].Layer = layers[i]; space.AppendEntity(items[i]); tr.AddNewlyCreatedDBObject(items[i], true); Persistence.Set(tr, items[i], tag, key); } if (record.Element(StringTable.GetString61()) != null) record.Element(StringTable.GetString61()).Remove(); record.Add(new XElement(StringTable.GetString61(), items.Select(item => new XElement(handleName, item.Handle.ToString())))); Save(db, tr, store, record); if (store != StringTable.GetString1991()) LiveParts.Stamp(db, tr, items, layers, key, LiveParts.RecordFrame(db, record)); } }
}
