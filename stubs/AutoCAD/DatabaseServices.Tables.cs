// Stand-in for AutoCAD's managed API, namespace Autodesk.AutoCAD.DatabaseServices (symbol tables, block
// records, dictionaries, Xrecords, result buffers): only what the plug-in calls. Objects live in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DxfCode { Start = 0, Text = 1 }

    public readonly struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
    }

    public sealed class ResultBuffer : IDisposable
    {
        private readonly List<TypedValue> values = new List<TypedValue>();
        public ResultBuffer(params TypedValue[] values) { this.values.AddRange(values); }
        public TypedValue[] AsArray() => values.ToArray();
        /// <summary>
        /// Disposing does nothing in this stub, unlike AutoCAD, whose ResultBuffer frees the
        /// unmanaged buffer it wraps.
        /// </summary>
        public void Dispose() { }
    }

    public class Xrecord : DBObject
    {
        private TypedValue[] data = new TypedValue[0];
        /// <summary>Get gives a new buffer (the caller disposes it); set copies the values.</summary>
        public ResultBuffer Data
        {
            get => new ResultBuffer(data);
            set => data = value?.AsArray() ?? new TypedValue[0];
        }
        internal override string DxfName => "XRECORD";
    }

    public class DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>, IOwner
    {
        // Case-insensitive keys, kept in insertion order.
        private List<KeyValuePair<string, ObjectId>> entries = new List<KeyValuePair<string, ObjectId>>();

        internal override string DxfName => "DICTIONARY";
        private int Find(string key) => entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string key) { int i = Find(key); return i >= 0 && !entries[i].Value.IsErased; }

        public ObjectId GetAt(string key)
        {
            int i = Find(key);
            if (i < 0 || entries[i].Value.IsErased) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.KeyNotFound);
            return entries[i].Value;
        }

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (Slot == null) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NotInDatabase);
            int i = Find(searchKey);
            if (i >= 0) { var old = entries[i].Value.Slot?.Object; if (old != null && old != newValue && !old.IsErased) old.Erase(); }
            var id = newValue.ObjectId.IsNull ? Database.AddOwned(newValue, ObjectId) : newValue.ObjectId;
            newValue.OwnerId = ObjectId;
            if (i >= 0) entries[i] = new KeyValuePair<string, ObjectId>(searchKey, id);
            else entries.Add(new KeyValuePair<string, ObjectId>(searchKey, id));
            return id;
        }

        public ObjectId Remove(string key)
        {
            int i = Find(key);
            if (i < 0) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.KeyNotFound);
            var id = entries[i].Value;
            entries.RemoveAt(i);
            return id;
        }

        public void Remove(ObjectId id) => entries.RemoveAll(e => e.Value == id);

        internal string NameOf(ObjectId id) => entries.Where(e => e.Value == id).Select(e => e.Key).FirstOrDefault();

        void IOwner.Forget(ObjectId id) => Remove(id);

        public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
            entries.Where(e => !e.Value.IsErased).Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        protected override void CopyFrom(DBObject source) { entries = new List<KeyValuePair<string, ObjectId>>(); }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
    }

    /// <summary>A named table of records; enumerates the ids of the records that are not erased.</summary>
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>, IOwner
    {
        private readonly List<ObjectId> records = new List<ObjectId>();

        private IEnumerable<ObjectId> Live => records.Where(r => !r.IsErased);

        private ObjectId Find(string key) => Live.FirstOrDefault(r => string.Equals(((SymbolTableRecord)r.Slot.Object).Name, key, StringComparison.OrdinalIgnoreCase));

        public bool Has(string key) => !Find(key).IsNull;

        public ObjectId this[string key] =>
            Find(key) is var id && !id.IsNull
                ? id : throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.KeyNotFound);

        public ObjectId Add(SymbolTableRecord value)
        {
            if (Slot == null) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NotInDatabase);
            if (string.IsNullOrEmpty(value.Name)) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
            if (Has(value.Name)) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.DuplicateRecordName);
            var id = Database.AddOwned(value, ObjectId);
            records.Add(id);
            return id;
        }

        void IOwner.Forget(ObjectId id) => records.Remove(id);

        public IEnumerator<ObjectId> GetEnumerator() => Live.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockTable : SymbolTable { internal override string DxfName => "BLOCK_TABLE"; }
    public class LayerTable : SymbolTable { internal override string DxfName => "LAYER_TABLE"; }
    public class LinetypeTable : SymbolTable { internal override string DxfName => "LTYPE_TABLE"; }
    public class TextStyleTable : SymbolTable { internal override string DxfName => "STYLE_TABLE"; }
    public class DimStyleTable : SymbolTable { internal override string DxfName => "DIMSTYLE_TABLE"; }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
        public bool IsPlottable { get; set; } = true;
        public ObjectId LinetypeObjectId { get; set; }
        internal override string DxfName => "LAYER";
    }

    public class LinetypeTableRecord : SymbolTableRecord
    {
        private double[] dashes = new double[0];
        public string AsciiDescription { get; set; } = "";
        public double PatternLength { get; set; }
        public int NumDashes { get => dashes.Length; set => Array.Resize(ref dashes, value); }
        public void SetDashLengthAt(int index, double value) => dashes[index] = value;
        internal override string DxfName => "LTYPE";
        protected override void CopyFrom(DBObject source) { dashes = (double[])dashes.Clone(); }
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "";
        public double TextSize { get; set; }
        internal override string DxfName => "STYLE";
    }

    /// <summary>A dimension style: the variables the plug-in sets, kept as set.</summary>
    public class DimStyleTableRecord : SymbolTableRecord
    {
        public ObjectId Dimtxsty { get; set; }
        public double Dimtxt { get; set; } = 2.5;
        public double Dimscale { get; set; } = 1;
        public double Dimlfac { get; set; } = 1;
        public int Dimdec { get; set; } = 2;
        public int Dimlunit { get; set; } = 2;
        public int Dimtad { get; set; }
        public double Dimasz { get; set; } = 2.5;
        public double Dimexo { get; set; } = 0.625;
        public double Dimexe { get; set; } = 1.25;
        internal override string DxfName => "DIMSTYLE";
    }

    /// <summary>A block definition: owns its entities; enumerates their ids (erased ones left out).</summary>
    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>, IOwner
    {
        public const string ModelSpace = "*Model_Space";
        private List<ObjectId> entities = new List<ObjectId>();

        public Point3d Origin { get; set; } = Point3d.Origin;
        public bool IsLayout => Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Always false in this stub, whereas AutoCAD reports true for a block record that an
        /// external reference brings in.
        /// </summary>
        public bool IsFromExternalReference => false;
        internal override string DxfName => "BLOCK_RECORD";

        public ObjectId AppendEntity(Entity entity)
        {
            if (Slot == null) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NotInDatabase);
            var id = Database.AddOwned(entity, ObjectId);
            entities.Add(id);
            return id;
        }

        /// <summary>Ids of the block references (not erased) that insert this block.</summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity) =>
            new ObjectIdCollection(Database.Objects.OfType<BlockReference>().Where(r => r.BlockTableRecord == ObjectId).Select(r => r.ObjectId));

        void IOwner.Forget(ObjectId id) => entities.Remove(id);

        public IEnumerator<ObjectId> GetEnumerator() => entities.Where(e => !e.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        protected override void CopyFrom(DBObject source) { entities = new List<ObjectId>(); }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) =>
            ((BlockTable)db.BlockTableId.Slot.Object)[BlockTableRecord.ModelSpace];
    }
}
