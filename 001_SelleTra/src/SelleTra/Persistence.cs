/*
 * Stores text on drawing objects as Xrecords in their extension dictionaries, reads it back, and
 * creates or adjusts layers. Set and Get work as a pair on the same key. Layer creates missing
 * layers and, for names matched by low, runs a one-time linetype swap. ShowSections and Protect
 * call Layer first, so the layer exists before its flags change. Every method works inside the
 * caller's open transaction.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace SelleTra;

public static class Persistence
{
    /// <summary>Record on a saw blank holding its fab mark (side, number, thickness, quantity), as read back by ReadFabMark.</summary>
    public static string StringerFabMark => UiText.StringTable.GetFabMarkKey();
    /// <summary>Record on a line drawn for a saw blank, holding the blank's handle.</summary>
    public static string StringerFabLink => UiText.StringTable.GetSawSourceKey();

    public static void Set(Transaction tr, DBObject obj, string key, string text)
    {
        // The dictionary must exist before it can be opened, so it is created on first use.
        if (obj.ExtensionDictionary.IsNull) obj.CreateExtensionDictionary();
        DBDictionary? d = (DBDictionary?)tr.GetObject(obj.ExtensionDictionary, OpenMode.ForWrite);
        Xrecord x;
        // An existing record under the key is overwritten in place; a new one must be registered
        // with the transaction to be saved.
        if (d.Contains(key)) x = (Xrecord?)tr.GetObject(d.GetAt(key), OpenMode.ForWrite)!;
        else { x = new(); d.SetAt(key, x); tr.AddNewlyCreatedDBObject(x, true); }
        var chunks = new System.Collections.Generic.List<TypedValue>();
        // Text is split into pieces of at most 240 characters, for example 500 characters become
        // 240, 240 and 20; empty text adds no pieces.
        for (int i = 0; i < text.Length; i += 240) chunks.Add(new((int)DxfCode.Text, text.Substring(i, System.Math.Min(240, text.Length - i))));
        using var rb = new ResultBuffer(chunks.ToArray());
        x.Data = rb;
    }

    public static string? Get(Transaction tr, DBObject obj, string key)
    {
        // Null means no record under the key; an object with no dictionary cannot hold one.
        if (obj.ExtensionDictionary.IsNull) return null;
        DBDictionary? d = (DBDictionary?)tr.GetObject(obj.ExtensionDictionary, OpenMode.ForRead);
        if (!d.Contains(key)) return null;
        var x = (Xrecord?)tr.GetObject(d.GetAt(key), OpenMode.ForRead)!;
        using var rb = x.Data;
        // Only text entries are joined, in stored order, which rebuilds the string Set split.
        return string.Concat(rb.AsArray().Where(v => v.TypeCode == (int)DxfCode.Text).Select(v => (string)v.Value));
    }

    public static void Layer(Database db, Transaction tr, string name, bool hidden)
    {
        LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // An existing layer keeps its flags and colour; only the linetype check runs for it.
        if (lt.Has(name)) { if (low(name)) Linetype(db, tr, (LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForRead)); return; }
        lt.UpgradeOpen();
        // A hidden layer is created both off and non-plotting.
        var r = new LayerTableRecord { Name = name, IsPlottable = !hidden, IsOff = hidden };
        LayerColours.ApplySavedColour(r);
        lt.Add(r); tr.AddNewlyCreatedDBObject(r, true);
        if (low(name)) Linetype(db, tr, r);
    }

    private static bool low(string n) => n == UiText.StringTable.GetString912() || n == UiText.StringTable.Pa() || n == UiText.StringTable.PB() || n == UiText.StringTable.Pb() || n == UiText.StringTable.sa();
    private static void Linetype(Database db, Transaction tr, LayerTableRecord r)
    {
        // The xb record marks a layer already handled, so the swap runs at most once per layer.
        if (Get(tr, r, UiText.StringTable.xb()) != null) return;
        LinetypeTable lx = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
        if (lx.Has(UiText.StringTable.xC()) && r.LinetypeObjectId == lx[UiText.StringTable.xC()]) {
            // The pattern is a 12 dash, a 5 gap, a 2 dash and a 5 gap, summing to the pattern
            // length of 24.
            if (!lx.Has(UiText.StringTable.xc())) { lx.UpgradeOpen(); var l=new LinetypeTableRecord{Name=UiText.StringTable.xc(),AsciiDescription=UiText.StringTable.xD(), PatternLength=24,NumDashes=4}; l.SetDashLengthAt(0,12);l.SetDashLengthAt(1,-5);l.SetDashLengthAt(2,2);l.SetDashLengthAt(3,-5);lx.Add(l);tr.AddNewlyCreatedDBObject(l,true); }
            // The record may still be read-only when it came from an existing layer.
            if(!r.IsWriteEnabled)r.UpgradeOpen();r.LinetypeObjectId=lx[UiText.StringTable.xc()];
        }
        // The marker is written even when no swap happened, so later calls leave the layer's
        // linetype alone.
        if(!r.IsWriteEnabled)r.UpgradeOpen();Set(tr,r,UiText.StringTable.xb(),UiText.StringTable.GetString11());
    }

    public static void ShowSections(Database db, Transaction tr, string name)
    {
        Layer(db, tr, name, false);
        LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        LayerTableRecord r = ((LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForWrite))!;
        // The layer is made visible and editable but kept off plots.
        r.IsOff = false; r.IsFrozen = false; r.IsLocked = false; r.IsPlottable = false;
    }
    public static void Protect(Database db, Transaction tr, string name, bool preserveVisibility = false)
    {
        Layer(db, tr, name, false);
        LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        LayerTableRecord r = ((LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForWrite))!;
        // With preserveVisibility, the layer's current on and frozen state is kept, but it is
        // still locked and made non-plotting.
        if (!preserveVisibility) { r.IsOff = false; r.IsFrozen = false; }
        r.IsPlottable = false; r.IsLocked = true;
    }
}
