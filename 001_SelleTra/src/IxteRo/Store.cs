/*
 * Stores plugin text and infill geometry inside the drawing and on disk. Text is kept in Xrecords
 * as consecutive 240-character DXF text chunks, either in an object's extension dictionary or in a
 * run dictionary under the named objects dictionary. A run is reached in two steps: the object's
 * own record holds an id, and that id keys the run record. Infills are blocks with unique
 * GUID-suffixed names. Capture builds one from a user selection, SaveInfill writes it to a DWG
 * plus a small XML sidecar, and LoadInfill reads both back, recentred the same way Capture does.
 */
namespace IxteRo;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using SelleTra;

public static class Store
{
    public const string RunTag = "IxteRoRun";
    public const string MarkerTag = "IxteRoTransition";
    public const string RunStore = "IxteRoRuns";
    /// <summary>
    /// Folder under the roaming application data path, combined with two string-table segments.
    /// </summary>
    public static string Root => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), global::UiText.StringTable.GetString103(), global::UiText.StringTable.GetCachedString522());

    /// <summary>
    /// Creates the extension dictionary and the record when they are missing; an existing record is
    /// fully overwritten. A 500-character text becomes three values of 240, 240 and 20 characters.
    /// </summary>
    public static void Set(Transaction tr, DBObject obj, string key, string text)
    {
        if (obj.ExtensionDictionary.IsNull) obj.CreateExtensionDictionary();
        DBDictionary d = (DBDictionary)tr.GetObject(obj.ExtensionDictionary, OpenMode.ForWrite);
        Xrecord rec;
        if (d.Contains(key)) rec = (Xrecord)tr.GetObject(d.GetAt(key), OpenMode.ForWrite);
        else { rec = new(); d.SetAt(key, rec); tr.AddNewlyCreatedDBObject(rec, true); }
        var values = new List<TypedValue>();
        for (int s = 0; s < text.Length; s += 240) values.Add(new TypedValue((int)DxfCode.Text, text.Substring(s, Math.Min(240, text.Length - s))));
        using ResultBuffer b = new(values.ToArray());
        rec.Data = b;
    }

    /// <summary>
    /// Returns null when the object has no extension dictionary or no such key. Otherwise it joins
    /// the text values in stored order, which undoes the chunking in Set.
    /// </summary>
    public static string? Get(Transaction tr, DBObject obj, string key)
    {
        if (obj.ExtensionDictionary.IsNull) return null;
        DBDictionary d = (DBDictionary)tr.GetObject(obj.ExtensionDictionary, OpenMode.ForRead);
        if (!d.Contains(key)) return null;
        Xrecord rec = (Xrecord)tr.GetObject(d.GetAt(key), OpenMode.ForRead);
        using ResultBuffer b = rec.Data;
        return string.Concat(b.AsArray().Where(x => x.TypeCode == (int)DxfCode.Text).Select(x => (string)x.Value!));
    }

    /// <summary>
    /// Reads the run id from the object, then looks it up in the run dictionary. A null result at
    /// any step means no linked run.
    /// </summary>
    public static string? RunData(Transaction tr, Database db, DBObject obj)
    {
        string? id = Get(tr, obj, global::UiText.StringTable.GetCachedString523());
        if (id is null) return null;
        DBDictionary runs = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!runs.Contains(global::UiText.StringTable.GetCachedString524())) return null;
        DBDictionary r = (DBDictionary)tr.GetObject(runs.GetAt(global::UiText.StringTable.GetCachedString524()), OpenMode.ForRead);
        if (!r.Contains(id)) return null;
        Xrecord rec = (Xrecord)tr.GetObject(r.GetAt(id), OpenMode.ForRead);
        using ResultBuffer b = rec.Data;
        return string.Concat(b.AsArray().Where(x => x.TypeCode == (int)DxfCode.Text).Select(x => (string)x.Value!));
    }

    public static void SaveRun(Transaction tr, Database db, string id, string xml)
    {
        // The named objects dictionary is opened for read and upgraded only when the run
        // dictionary has to be created.
        DBDictionary runs = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        DBDictionary r;
        if (runs.Contains(global::UiText.StringTable.GetCachedString524())) r = (DBDictionary)tr.GetObject(runs.GetAt(global::UiText.StringTable.GetCachedString524()), OpenMode.ForWrite);
        else { runs.UpgradeOpen(); r = new(); runs.SetAt(global::UiText.StringTable.GetCachedString524(), r); tr.AddNewlyCreatedDBObject(r, true); }
        Xrecord rec;
        if (r.Contains(id)) rec = (Xrecord)tr.GetObject(r.GetAt(id), OpenMode.ForWrite);
        else { rec = new(); r.SetAt(id, rec); tr.AddNewlyCreatedDBObject(rec, true); }
        var values = new List<TypedValue>();
        for (int s = 0; s < xml.Length; s += 240) values.Add(new TypedValue((int)DxfCode.Text, xml.Substring(s, Math.Min(240, xml.Length - s))));
        using ResultBuffer b = new(values.ToArray());
        rec.Data = b;
    }

    public static void Layer(Database db, Transaction tr, string name, bool hidden) => Persistence.Layer(db, tr, name, hidden);

    /// <summary>
    /// Throws with the missing block name appended instead of returning a null id.
    /// </summary>
    public static ObjectId Block(Database db, Transaction tr, string name)
    {
        BlockTable table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (!table.Has(name)) throw new ArgumentException(global::UiText.StringTable.GetCachedString525() + name);
        return table[name];
    }

    /// <summary>
    /// Returns clones that do not belong to the database, so the caller owns and must dispose them.
    /// If reading fails partway, the clones made so far are disposed before the exception is
    /// rethrown.
    /// </summary>
    public static List<Entity> Entities(Database db, Infill type)
    {
        List<Entity> e = [];
        try
        {
            using Transaction tr = db.TransactionManager.StartTransaction();
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(Block(db, tr, type.Block), OpenMode.ForRead))
                if (tr.GetObject(id, OpenMode.ForRead) is Entity x and not null) e.Add((Entity)x.Clone());
            tr.Commit();
            return e;
        }
        catch
        {
            foreach (Entity x in e) x.Dispose();
            throw;
        }
    }

    public static Infill? Capture(Document doc, System.Windows.Forms.Form form, string name, bool fixingAxis = false)
    {
        Editor editor = doc.Editor;
        PromptSelectionResult sel;
        PromptPointResult point;
        // The user-interaction scope lets the editor prompt while the form is shown; cancelling
        // either prompt returns null and creates nothing.
        using (editor.StartUserInteraction(form.Handle))
        {
            sel = editor.GetSelection(new PromptSelectionOptions { MessageForAdding = global::UiText.StringTable.GetCachedString526() });
            if (sel.Status != PromptStatus.OK) return null;
            point = editor.GetPoint(fixingAxis ? global::UiText.StringTable.GetCachedString528() : global::UiText.StringTable.GetCachedString527());
            if (point.Status != PromptStatus.OK) return null;
        }
        Database db = doc.Database;
        // CurrentUserCoordinateSystem maps UCS to world, so its inverse brings world geometry into
        // UCS, and all X extents below are measured along the UCS X axis.
        Matrix3d inverse = editor.CurrentUserCoordinateSystem.Inverse();
        Point3d selected = point.Value.TransformBy(inverse);
        double left = double.MaxValue, right = double.MinValue;
        string block = global::UiText.StringTable.GetCachedString531() + System.Guid.NewGuid().ToString(global::UiText.StringTable.GetString64());
        ObjectId id;
        IdMapping map = new();
        double origin;
        double width;
        Matrix3d move;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId objectId in sel.Value.GetObjectIds())
            {
                if (tr.GetObject(objectId, OpenMode.ForRead) is not Entity x) throw new ArgumentException(global::UiText.StringTable.GetCachedString529());
                using Entity e = (Entity)x.Clone();
                e.TransformBy(inverse);
                Extents3d b = e.GeometricExtents;
                left = Math.Min(left, b.MinPoint.X);
                right = Math.Max(right, b.MaxPoint.X);
            }
            tr.Commit();
        }
        // A selection narrower than 0.001 along X is rejected before any block is created.
        if (right - left <= 1e-3) throw new ArgumentException(global::UiText.StringTable.GetCachedString530());
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            BlockTable blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            BlockTableRecord record = new() { Name = block, Origin = Point3d.Origin };
            id = blocks.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
            tr.Commit();
        }
        // The selected entities are deep-cloned into the new block, and the originals stay in the
        // drawing.
        db.DeepCloneObjects(new ObjectIdCollection(sel.Value.GetObjectIds()), id, map, false);
        // Example: with extents from 100 to 400, the origin is 250 and the width is 300. With a
        // fixing axis picked at X=150, the width is 2 × max(50, 250) = 500, so the span is
        // symmetric about the fixing point.
        origin = fixingAxis ? selected.X : (left + right) / 2;
        width = fixingAxis ? 2 * Math.Max(Math.Abs(left - origin), Math.Abs(right - origin)) : right - left;
        // The inverse is applied first and then the shift, so the chosen origin X and the picked
        // point's Y and Z end up at the block origin.
        move = Matrix3d.Displacement(new Vector3d(-origin, -selected.Y, -selected.Z)) * inverse;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            BlockTableRecord record = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            foreach (ObjectId item in record)
            {
                Entity e = (Entity)tr.GetObject(item, OpenMode.ForWrite);
                e.TransformBy(move);
                e.Layer = global::UiText.StringTable.GetString47();
            }
            tr.Commit();
        }
        // Width and Measured both start at the computed width, and FixingAxis records how that
        // width was derived.
        return new()
        {
            Name = name,
            Block = block,
            Width = width,
            Measured = width,
            FixingAxis = fixingAxis
        };
    }

    public static void SaveInfill(Database db, Infill item, string path)
    {
        ObjectId[] ids;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // The ids are collected in their own transaction because Wblock below runs outside any
            // transaction.
            ids = [.. ((BlockTableRecord)tr.GetObject(Block(db, tr, item.Block), OpenMode.ForRead)).Cast<ObjectId>()];
            tr.Commit();
        }
        // Wblock copies the entities into a separate database with the base point at origin, which
        // is saved with millimetre units.
        using (Database copy = db.Wblock(new ObjectIdCollection(ids), Point3d.Origin))
        {
            copy.Insunits = UnitsValue.Millimeters;
            copy.SaveAs(path, DwgVersion.Current);
        }
        item.File = path;
        // The sidecar sits next to the DWG under a changed extension. It stores Width separately
        // from Measured, so an adjusted width survives a reload.
        new XElement(global::UiText.StringTable.GetCachedString532(), new XAttribute(global::UiText.StringTable.GetCachedString533(), item.Name), Route.DoubleAttribute(global::UiText.StringTable.GetCachedString534(), item.Width), Route.DoubleAttribute(global::UiText.StringTable.GetCachedString535(), item.Measured), new XAttribute(global::UiText.StringTable.GetCachedString536(), item.FixingAxis)).Save(Path.ChangeExtension(path, global::UiText.StringTable.GetCachedString537()));
    }

    public static Infill LoadInfill(Database db, string path)
    {
        // The file name is only a default name; a sidecar, if present, replaces it below.
        string name = Path.GetFileNameWithoutExtension(path);
        string block = global::UiText.StringTable.GetCachedString531() + Guid.NewGuid().ToString(global::UiText.StringTable.GetString64());
        ObjectId id;
        double left = double.MaxValue, right = double.MinValue;
        string form = Path.ChangeExtension(path, global::UiText.StringTable.GetCachedString537());
        bool fixingAxis;
        double width;
        Infill info;
        using (Database source = new(false, true))
        {
            source.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
            source.CloseInput(true);
            // Files with undefined units are accepted as millimetres; any other unit is rejected
            // before insertion.
            if (source.Insunits != UnitsValue.Millimeters && source.Insunits != UnitsValue.Undefined) throw new ArgumentException(global::UiText.StringTable.GetCachedString538());
            id = db.Insert(block, source, true);
        }
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId item in (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead))
                if (tr.GetObject(item, OpenMode.ForRead) is Entity x and not null)
                {
                    Extents3d b = x.GeometricExtents;
                    left = Math.Min(left, b.MinPoint.X);
                    right = Math.Max(right, b.MaxPoint.X);
                }
            tr.Commit();
        }
        fixingAxis = Workflow.ReadBool(File.Exists(form) ? XElement.Load(form) : null, global::UiText.StringTable.GetCachedString536(), false);
        // Example: with extents from −30 to 120 and a fixing axis, the width is 2 × 120 = 240;
        // without one it is 150. An empty block leaves left at MaxValue and right at MinValue,
        // which gives a negative width or, with a fixing axis, infinity, and both are rejected.
        width = fixingAxis ? 2 * Math.Max(Math.Abs(left), Math.Abs(right)) : right - left;
        if (width <= 1e-3 || double.IsInfinity(width)) throw new ArgumentException(global::UiText.StringTable.GetCachedString539());
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId item in (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead))
            {
                Entity e = (Entity)tr.GetObject(item, OpenMode.ForWrite);
                // Without a fixing axis the geometry is shifted so its X centre sits at 0,
                // matching Capture. With one, the saved origin is already the fixing point and
                // nothing moves.
                e.TransformBy(Matrix3d.Displacement(new Vector3d(fixingAxis ? 0 : -(left + right) / 2, 0, 0)));
            }
            tr.Commit();
        }
        info = new()
        {
            Name = name,
            Block = block,
            File = path,
            Width = width,
            Measured = width,
            FixingAxis = fixingAxis
        };
        if (File.Exists(form))
        {
            XElement x = XElement.Load(form);
            // A sidecar name replaces the file-name default. Width can only grow to the stored
            // value, never drop below what was measured, and Measured keeps the measured figure.
            info.Name = (string?)x.Attribute(global::UiText.StringTable.GetCachedString533())!;
            info.Width = Math.Max(width, Route.ReadDouble(x, global::UiText.StringTable.GetCachedString534()));
        }
        return info;
    }
}
