// Stand-in for the Advance Steel API, namespaces Autodesk.AdvanceSteel.CADLink.Database (ObjectId),
// Autodesk.AdvanceSteel.CADAccess (DatabaseManager, FilerObject) and Autodesk.AdvanceSteel.DocumentManagement
// (DocumentAccess): only what 003_SolmeMex/src/Bridge.cs calls. The model of each drawing is a list of objects
// in memory; every model element has a representation entity in AutoCAD's drawing (stubs/AutoCAD), whose
// handle is what the bridge hands back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.DocumentManagement;
using ADB = Autodesk.AutoCAD.DatabaseServices;

[assembly: InternalsVisibleTo("Tests")]

namespace Autodesk.AdvanceSteel.CADLink.Database
{
    /// <summary>The id of an Advance Steel object, or of a drawing object (made from its old id).</summary>
    public sealed class ObjectId
    {
        internal readonly FilerObject Filer;
        internal readonly ADB.ObjectId Drawing;

        public ObjectId(IntPtr oldId) { Drawing = new ADB.ObjectId(oldId); }
        internal ObjectId(FilerObject filer) { Filer = filer; }
        internal ObjectId(ADB.ObjectId drawing) { Drawing = drawing; }

        /// <summary>An object's id is null while the object is not in a model; a drawing id while it points nowhere.</summary>
        public bool IsNull() => Filer != null ? !Filer.InDatabase : Drawing.IsNull;

        /// <summary>The drawing object, or the element's representation.</summary>
        private ADB.ObjectId Target => Filer is AtomicElement e ? e.Representation : Drawing;

        public IntPtr AsOldId() => Target.OldIdPtr;

        /// <summary>The drawing handle (hexadecimal) of the drawing object, or of the element's representation.</summary>
        public string Handle => Target.Handle.ToString();

        public static bool operator ==(ObjectId a, ObjectId b) =>
            ReferenceEquals(a, b) || (!(a is null) && !(b is null) && a.Filer == b.Filer && a.Drawing == b.Drawing);
        public static bool operator !=(ObjectId a, ObjectId b) => !(a == b);
        public override bool Equals(object obj) => obj is ObjectId o && this == o;
        public override int GetHashCode() => Filer?.GetHashCode() ?? Drawing.GetHashCode();
    }
}

namespace Autodesk.AdvanceSteel.CADAccess
{
    /// <summary>An object that can be stored in a drawing's model.</summary>
    public abstract class FilerObject : IDisposable
    {
        /// <summary>The drawing whose model holds the object; null when it is in none.</summary>
        internal ADB.Database Database { get; private set; }
        internal bool InDatabase => Database != null;

        public ObjectId Id => new ObjectId(this);
        public ObjectId GetObjectId() => Id;

        /// <summary>Adds the object to the model of the drawing of the open (writable) document access.</summary>
        public virtual void WriteToDb()
        {
            var access = DocumentAccess.Current(true);
            if (InDatabase) return;
            Database = access.Database;
            DatabaseManager.Model(Database).Add(this);
            access.Written.Add(this);
        }

        public void DelFromDb()
        {
            DocumentAccess.Current(true);
            if (InDatabase) Remove();
        }

        /// <summary>Takes the object out of its model (subclasses also remove what belongs to it).</summary>
        internal virtual void Remove()
        {
            DatabaseManager.Model(Database).Remove(this);
            Database = null;
        }

        /// <summary>Releases the wrapper only: whether the object stays in the model is up to the document access.</summary>
        public void Dispose() { }
    }

    public static class DatabaseManager
    {
        private static readonly Dictionary<ADB.Database, List<FilerObject>> models = new Dictionary<ADB.Database, List<FilerObject>>();

        internal static List<FilerObject> Model(ADB.Database db)
        {
            if (!models.TryGetValue(db, out var list)) models[db] = list = new List<FilerObject>();
            return list;
        }

        /// <summary>The model elements of the document of the open document access.</summary>
        public static void GetModelObjectIds(out ObjectId[] ids)
        {
            var access = DocumentAccess.Current(false);
            ids = Model(access.Database).OfType<AtomicElement>().Select(o => o.Id).ToArray();
        }

        /// <summary>The id of the element's representation entity in the drawing.</summary>
        public static ObjectId GetReprId(AtomicElement element) => new ObjectId(element.Representation);

        /// <summary>
        /// The Advance Steel object an id stands for: the object itself, or the element whose representation the drawing
        /// id is. A null id when the model holds no such object.
        /// </summary>
        public static ObjectId GetFilerObjectId(ObjectId id, bool openErased)
        {
            var access = DocumentAccess.Current(false);
            var model = Model(access.Database);
            var found = id.Filer != null ? (model.Contains(id.Filer) ? id.Filer : null)
                : model.OfType<AtomicElement>().FirstOrDefault(e => e.Representation == id.Drawing);
            return found != null ? found.Id : new ObjectId(ADB.ObjectId.Null);
        }

        public static FilerObject Open(ObjectId id)
        {
            var access = DocumentAccess.Current(false);
            if (id.Filer == null || !Model(access.Database).Contains(id.Filer)) throw new ArgumentException("The model holds no such object.");
            return id.Filer;
        }
    }
}

namespace Autodesk.AdvanceSteel.DocumentManagement
{
    /// <summary>
    /// Access to the model of a document (null: the active one). Objects written while the access is open stay only
    /// if the access is committed; disposing it uncommitted takes them out again.
    /// </summary>
    public sealed class DocumentAccess : IDisposable
    {
        private static readonly List<DocumentAccess> open = new List<DocumentAccess>();
        private readonly bool readOnly;
        private bool committed;
        internal readonly ADB.Database Database;
        internal readonly List<FilerObject> Written = new List<FilerObject>();

        public DocumentAccess(Autodesk.AutoCAD.ApplicationServices.Document document, bool readOnly, bool lockDocument)
        {
            var doc = document ?? Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new InvalidOperationException("No Advance Steel document is open.");
            Database = doc.Database;
            this.readOnly = readOnly;
            open.Add(this);
        }

        internal static DocumentAccess Current(bool write)
        {
            var access = open.LastOrDefault() ?? throw new InvalidOperationException("No Advance Steel document access is open.");
            if (write && access.readOnly) throw new InvalidOperationException("The Advance Steel document access is read-only.");
            return access;
        }

        public void Commit() { committed = true; }

        public void Dispose()
        {
            open.Remove(this);
            if (committed) return;
            foreach (var o in Enumerable.Reverse(Written)) if (o.InDatabase) o.Remove();
        }
    }
}
