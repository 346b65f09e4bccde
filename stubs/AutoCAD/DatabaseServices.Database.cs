// Stand-in for AutoCAD's managed API, namespace Autodesk.AutoCAD.DatabaseServices (database, ids, handles,
// transactions, database events): only what the plug-in calls. Objects live in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1 }
    public enum FileOpenMode { OpenForReadAndReadShare = 2, OpenForReadAndAllShare = 4 }
    public enum DwgVersion { AC1024 = 29, Current = 33 }
    public enum UnitsValue { Undefined = 0, Millimeters = 4 }

    public readonly struct Handle : IEquatable<Handle>
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
        public bool Equals(Handle other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Handle h && Equals(h);
        public override int GetHashCode() => Value.GetHashCode();
    }

    // One slot per object ever added to a database; ObjectId points at it.
    internal sealed class IdSlot
    {
        private static readonly Dictionary<long, IdSlot> All = new Dictionary<long, IdSlot>();
        private static long next;
        public readonly long Key;
        public readonly Database Database;
        public readonly Handle Handle;
        public DBObject Object;

        public IdSlot(Database db, Handle handle, DBObject obj)
        {
            Database = db; Handle = handle; Object = obj;
            lock (All) { Key = ++next; All[Key] = this; }
        }

        public static IdSlot Find(long key) { lock (All) return All.TryGetValue(key, out var s) ? s : null; }
    }

    public readonly struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly IdSlot Slot;
        internal ObjectId(IdSlot slot) { Slot = slot; }
        public ObjectId(IntPtr oldId) { Slot = IdSlot.Find(oldId.ToInt64()); }

        public static ObjectId Null => default;
        public bool IsNull => Slot == null;
        public bool IsValid => Slot != null && Slot.Object != null;
        public bool IsErased => Slot?.Object != null && Slot.Object.IsErased;
        public Handle Handle => Slot?.Handle ?? default;
        public Database Database => Slot?.Database;
        public IntPtr OldIdPtr => new IntPtr(Slot?.Key ?? 0);
        public Autodesk.AutoCAD.Runtime.RXClass ObjectClass =>
            Slot?.Object == null ? null : new Autodesk.AutoCAD.Runtime.RXClass("AcDb" + Slot.Object.GetType().Name, Slot.Object.DxfName);

        public DBObject GetObject(OpenMode mode) => GetObject(mode, false, false);
        public DBObject GetObject(OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (Slot == null) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NullObjectId);
            var top = Slot.Database.TransactionManager.TopTransaction;
            if (top != null) return top.GetObject(this, mode, openErased, forceOpenOnLockedLayer);
            // With no transaction open, the stub opens the object directly, whereas AutoCAD's
            // ObjectId.GetObject works only through the top transaction and fails when none is
            // active.
            return Slot.Database.TransactionManager.Open(this, mode, openErased);
        }

        public bool Equals(ObjectId other) => Slot == other.Slot;
        public override bool Equals(object obj) => obj is ObjectId o && Equals(o);
        public override int GetHashCode() => Slot == null ? 0 : Slot.Key.GetHashCode();
        public override string ToString() => "(" + (Slot?.Key ?? 0) + ")";
        public static bool operator ==(ObjectId a, ObjectId b) => a.Slot == b.Slot;
        public static bool operator !=(ObjectId a, ObjectId b) => a.Slot != b.Slot;
    }

    public class ObjectIdCollection : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> items = new List<ObjectId>();
        public ObjectIdCollection(ObjectId[] ids) { items.AddRange(ids); }
        public ObjectIdCollection(IEnumerable<ObjectId> ids) { items.AddRange(ids); }
        public int Count => items.Count;
        public IEnumerator<ObjectId> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>Source ids to the ids of their copies; nothing here reads them, so none are kept.</summary>
    public class IdMapping { }

    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject obj) { DBObject = obj; }
        public DBObject DBObject { get; }
    }

    public class ObjectErasedEventArgs : ObjectEventArgs
    {
        public ObjectErasedEventArgs(DBObject obj, bool erased) : base(obj) { Erased = erased; }
        public bool Erased { get; }
    }

    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

    public class Database : IDisposable
    {
        private readonly Dictionary<long, IdSlot> byHandle = new Dictionary<long, IdSlot>();
        private long nextHandle = 1;

        /// <summary>
        /// The stub ignores both flags and always builds the same drawing: a model space (no paper
        /// space), layer 0, the ByBlock, ByLayer and Continuous line types and Standard text and
        /// dimension styles. In AutoCAD, passing false for buildDefaultDrawing gives an empty
        /// database meant to be filled by ReadDwgFile.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            BlockTableId = AddOwned(new BlockTable(), ObjectId.Null);
            LayerTableId = AddOwned(new LayerTable(), ObjectId.Null);
            LinetypeTableId = AddOwned(new LinetypeTable(), ObjectId.Null);
            TextStyleTableId = AddOwned(new TextStyleTable(), ObjectId.Null);
            DimStyleTableId = AddOwned(new DimStyleTable(), ObjectId.Null);
            NamedObjectsDictionaryId = AddOwned(new DBDictionary(), ObjectId.Null);
            var blocks = (BlockTable)BlockTableId.Slot.Object;
            CurrentSpaceId = blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            var linetypes = (LinetypeTable)LinetypeTableId.Slot.Object;
            foreach (var name in new[] { "ByBlock", "ByLayer", "Continuous" }) linetypes.Add(new LinetypeTableRecord { Name = name });
            var layer0 = new LayerTableRecord { Name = "0" };
            layer0.LinetypeObjectId = linetypes["Continuous"];
            Clayer = ((LayerTable)LayerTableId.Slot.Object).Add(layer0);
            ((TextStyleTable)TextStyleTableId.Slot.Object).Add(new TextStyleTableRecord { Name = "Standard" });
            ((DimStyleTable)DimStyleTableId.Slot.Object).Add(new DimStyleTableRecord { Name = "Standard" });
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId DimStyleTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId CurrentSpaceId { get; set; }
        public ObjectId Clayer { get; set; }
        public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;
        public string Filename { get; private set; } = "";
        public bool IsDisposed { get; private set; }

        public event ObjectEventHandler ObjectAppended;
        public event ObjectEventHandler ObjectModified;
        public event ObjectErasedEventHandler ObjectErased;

        /// <summary>Every live (not erased) object, in handle order (used by the host to list the drawing).</summary>
        public IEnumerable<DBObject> Objects => byHandle.Values.OrderBy(s => s.Handle.Value).Select(s => s.Object).Where(o => o != null && !o.IsErased);

        // Gives obj a handle and an id in this database, owned by owner.
        internal ObjectId AddOwned(DBObject obj, ObjectId owner)
        {
            if (obj.Slot != null) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
            var handle = new Handle(nextHandle++);
            var slot = new IdSlot(this, handle, obj);
            byHandle[handle.Value] = slot;
            obj.Slot = slot;
            obj.OwnerId = owner;
            var top = TransactionManager.TopTransaction;
            obj.IsNewObject = top != null;
            top?.Appended(obj);
            ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
            return new ObjectId(slot);
        }

        // Takes an appended object back out (abort of the transaction that appended it).
        internal void Unappend(DBObject obj)
        {
            if (obj.Slot == null) return;
            byHandle.Remove(obj.Slot.Handle.Value);
            if (!obj.OwnerId.IsNull && obj.OwnerId.Slot.Object is IOwner owner) owner.Forget(obj.ObjectId);
            obj.Slot.Object = null;
            obj.Slot = null;
        }

        internal void RaiseModified(DBObject obj) => ObjectModified?.Invoke(this, new ObjectEventArgs(obj));
        internal void RaiseErased(DBObject obj, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, erased));

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (byHandle.TryGetValue(objHandle.Value, out var slot)) return new ObjectId(slot);
            throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.KeyNotFound);
        }

        public bool TryGetObjectId(Handle objHandle, out ObjectId id)
        {
            id = byHandle.TryGetValue(objHandle.Value, out var slot) ? new ObjectId(slot) : ObjectId.Null;
            return !id.IsNull;
        }

        /// <summary>Copies the objects (with their extension dictionaries) into the owner block or dictionary.</summary>
        public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferXlation)
        {
            // The stub ignores mapping and deferXlation: it records no source-to-copy pairs and
            // translates no references between the copies. AutoCAD fills the IdMapping and
            // translates those references.
            foreach (ObjectId source in identifiers) CloneInto(source.Slot.Object, id.Slot.Object, id.Database);
        }

        private static DBObject CloneInto(DBObject source, DBObject owner, Database target)
        {
            var copy = (DBObject)source.Clone();
            if (owner is BlockTableRecord btr && copy is Entity e) btr.AppendEntity(e);
            else if (owner is DBDictionary dict && source.OwnerId.Slot?.Object is DBDictionary from)
                dict.SetAt(from.NameOf(source.ObjectId) ?? copy.GetHashCode().ToString(), copy);
            else target.AddOwned(copy, owner.ObjectId);
            if (!source.ExtensionDictionary.IsNull)
            {
                copy.CreateExtensionDictionary();
                var fromDict = (DBDictionary)source.ExtensionDictionary.Slot.Object;
                var toDict = (DBDictionary)copy.ExtensionDictionary.Slot.Object;
                foreach (var entry in fromDict) toDict.SetAt(entry.Key, (DBObject)entry.Value.Slot.Object.Clone());
            }
            return copy;
        }

        /// <summary>A block named blockName (made, or emptied and refilled) holding copies of the source's model space.</summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            var blocks = (BlockTable)BlockTableId.Slot.Object;
            BlockTableRecord block;
            if (blocks.Has(blockName))
            {
                block = (BlockTableRecord)blocks[blockName].Slot.Object;
                foreach (ObjectId old in block) old.Slot.Object.Erase();
            }
            else { block = new BlockTableRecord { Name = blockName }; blocks.Add(block); }
            var ms = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(dataBase).Slot.Object;
            foreach (ObjectId id in ms) CloneInto(id.Slot.Object, block, this);
            return block.ObjectId;
        }

        /// <summary>A new database holding copies of the entities, moved so that basePoint becomes the origin.</summary>
        public Database Wblock(ObjectIdCollection outObjIds, Point3d basePoint)
        {
            var db = new Database(true, true);
            var ms = (BlockTableRecord)db.CurrentSpaceId.Slot.Object;
            var move = Matrix3d.Displacement(Point3d.Origin - basePoint);
            foreach (ObjectId source in outObjIds)
            {
                var copy = (Entity)CloneInto(source.Slot.Object, ms, db);
                copy.TransformBy(move);
            }
            db.Insunits = Insunits;
            return db;
        }

        /// <summary>Reads a drawing written by <see cref="SaveAs"/> (the stand-in's own listing format).</summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            if (!System.IO.File.Exists(fileName)) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.FileNotFound);
            // The stub ignores mode, allowCPConversion and password, and it adds what it reads to
            // the tables and model space this database already holds.
            DrawingFile.Read(this, fileName);
            Filename = fileName;
        }

        /// <summary>
        /// Does nothing in this stub, because ReadDwgFile has already read the whole file. In
        /// AutoCAD this call loads what is still unread and releases the file.
        /// </summary>
        public void CloseInput(bool closeFile) { }

        public void SaveAs(string fileName, DwgVersion version)
        {
            // The stub ignores version and writes ASCII DXF text rather than a DWG of that
            // version.
            DrawingFile.Write(this, fileName);
            Filename = fileName;
        }

        /// <summary>
        /// The stub ignores precision and dwgVersion, so this writes exactly what SaveAs writes,
        /// only without changing Filename.
        /// </summary>
        public void DxfOut(string fileName, int precision, DwgVersion dwgVersion) => DrawingFile.Write(this, fileName);

        /// <summary>
        /// In this stub, Dispose only sets IsDisposed. Objects and ids stay reachable afterwards,
        /// unlike AutoCAD, where disposing releases the native database.
        /// </summary>
        public void Dispose() { IsDisposed = true; }
    }

    internal interface IOwner { void Forget(ObjectId id); }

    public class TransactionManager
    {
        private readonly Database db;
        private readonly List<Transaction> stack = new List<Transaction>();
        internal TransactionManager(Database db) { this.db = db; }

        internal Transaction TopTransaction => stack.Count == 0 ? null : stack[stack.Count - 1];

        public Transaction StartTransaction() { var t = new Transaction(this); stack.Add(t); return t; }
        internal void End(Transaction t) { stack.Remove(t); }
        internal Transaction Parent(Transaction t) { int i = stack.IndexOf(t); return i > 0 ? stack[i - 1] : null; }


        // Opening outside a transaction (ObjectId.GetObject with none active): no undo, modified reported at once.
        internal DBObject Open(ObjectId id, OpenMode mode, bool openErased)
        {
            var obj = Transaction.Check(id, openErased);
            if (mode == OpenMode.ForWrite) obj.IsWriteEnabled = true;
            return obj;
        }
    }

    /// <summary>
    /// Objects are live in memory, so opening gives the object itself. Commit reports objects opened for write
    /// as modified; Abort (or Dispose without Commit) takes back the objects appended and erased within the
    /// transaction. Property changes are not taken back.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly TransactionManager manager;
        private readonly List<DBObject> written = new List<DBObject>();
        private readonly List<DBObject> appended = new List<DBObject>();
        private readonly List<DBObject> erased = new List<DBObject>();
        private bool ended;

        internal Transaction(TransactionManager manager) { this.manager = manager; }

        public bool IsDisposed { get; private set; }

        internal static DBObject Check(ObjectId id, bool openErased)
        {
            if (id.IsNull) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NullObjectId);
            var obj = id.Slot.Object ?? throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.WasErased);
            if (obj.IsErased && !openErased) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.WasErased);
            return obj;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            var obj = Check(id, openErased);
            obj.Transaction = this;
            if (mode == OpenMode.ForWrite) Written(obj);
            return obj;
        }

        internal void Written(DBObject obj)
        {
            obj.IsWriteEnabled = true;
            if (!written.Contains(obj)) written.Add(obj);
        }

        internal void Appended(DBObject obj) { appended.Add(obj); obj.Transaction = this; obj.IsWriteEnabled = true; }
        internal void ErasedHere(DBObject obj, bool erasing) { if (erasing) erased.Add(obj); else erased.Remove(obj); }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add) { if (!appended.Contains(obj)) appended.Add(obj); obj.Transaction = this; }
            else { appended.Remove(obj); obj.Database?.Unappend(obj); }
        }

        public virtual void Commit()
        {
            if (ended) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
            ended = true;
            var parent = manager.Parent(this);
            manager.End(this);
            if (parent != null)
            {
                foreach (var o in written) parent.Written(o);
                parent.appended.AddRange(appended);
                parent.erased.AddRange(erased);
                return;
            }
            foreach (var o in written)
            {
                o.IsWriteEnabled = false;
                if (!o.IsNewObject && !o.IsErased && o.Database != null) o.Database.RaiseModified(o);
            }
            foreach (var o in appended) { o.IsNewObject = false; o.IsWriteEnabled = false; }
        }

        public virtual void Abort()
        {
            if (ended) return;
            ended = true;
            manager.End(this);
            foreach (var o in erased) o.SetErased(false, false);
            foreach (var o in Enumerable.Reverse(appended)) o.Database?.Unappend(o);
            foreach (var o in written) o.IsWriteEnabled = false;
        }

        public void Dispose()
        {
            if (!ended) Abort();
            IsDisposed = true;
        }
    }

    public class DBObjectCollection : IEnumerable<DBObject>, IDisposable
    {
        private readonly List<DBObject> items = new List<DBObject>();
        public DBObject this[int index] { get => items[index]; set => items[index] = value; }
        public int Count => items.Count;
        public int Add(DBObject value) { items.Add(value); return items.Count - 1; }
        public IEnumerator<DBObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public void Dispose() { }
    }

    public abstract class DBObject : Autodesk.AutoCAD.GraphicsInterface.Drawable
    {
        internal IdSlot Slot;
        internal Transaction Transaction;
        private ObjectId extensionDictionary;

        public ObjectId ObjectId => new ObjectId(Slot);
        public Handle Handle => Slot?.Handle ?? default;
        public Database Database => Slot?.Database;
        public ObjectId OwnerId { get; internal set; }
        public bool IsErased { get; private set; }
        public bool IsWriteEnabled { get; internal set; }
        public bool IsNewObject { get; internal set; }
        /// <summary>
        /// Always false in this stub, which has no undo, whereas in AutoCAD it is true while an
        /// undo is replaying the object.
        /// </summary>
        public bool IsUndoing => false;
        public ObjectId ExtensionDictionary => extensionDictionary;

        internal virtual string DxfName => GetType().Name.ToUpperInvariant();

        public void UpgradeOpen()
        {
            if (Transaction != null) Transaction.Written(this); else IsWriteEnabled = true;
        }

        public void Erase() => Erase(true);

        public void Erase(bool erasing)
        {
            // The stub does not require the object to be open for write, whereas AutoCAD throws
            // NotOpenForWrite when an object opened for read is erased.
            if (Slot == null) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NotInDatabase);
            if (IsErased == erasing) return;
            SetErased(erasing, true);
        }

        internal void SetErased(bool erasing, bool record)
        {
            IsErased = erasing;
            if (record) Database.TransactionManager.TopTransaction?.ErasedHere(this, erasing);
            Database.RaiseErased(this, erasing);
        }

        public void CreateExtensionDictionary()
        {
            if (!extensionDictionary.IsNull) return;
            if (Slot == null) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NotInDatabase);
            extensionDictionary = Database.AddOwned(new DBDictionary(), ObjectId);
        }

        /// <summary>A copy that is in no database (deep for the subclasses' own lists, see CopyFrom).</summary>
        public override object Clone()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.Slot = null;
            copy.Transaction = null;
            copy.extensionDictionary = ObjectId.Null;
            copy.OwnerId = ObjectId.Null;
            copy.IsErased = false;
            copy.IsWriteEnabled = true;
            copy.IsNewObject = false;
            copy.CopyFrom(this);
            return copy;
        }

        /// <summary>Subclasses copy their reference-typed state here (called on the fresh clone).</summary>
        protected virtual void CopyFrom(DBObject source) { }
    }
}
