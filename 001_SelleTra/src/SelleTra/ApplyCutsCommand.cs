using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Stairs;

namespace SelleTra;

public partial class StringerFabricationCommands
{
    /// <summary>Element of a live set that holds its through cut-outs (one SaveCut element each).</summary>
    const string ThroughCutsElement = "WELROZOFabCutouts";

    /// <summary>
    /// JSDFABCUTOUTS after its prompts: stores the picked cut-outs in the live set of the picked
    /// stringer outline and re-emits the set, where CutLiveHoles applies them. No ids clears them.
    /// </summary>
    sealed class ApplyCutsCommand
    {
        public Document doc;
        public PromptEntityResult pick;
        public ObjectId[] ids;

        internal void Run()
        {
            var db = doc.Database;
            XElement set, cuts = new XElement(ThroughCutsElement);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var outline = (Entity)tr.GetObject(pick.ObjectId, OpenMode.ForRead);
                XElement data = Workflow.Data(tr, outline);
                // Only the stringer outline of a live set carries the set the cuts belong to.
                if (data == null || data.Name != StringTable.GetCachedString549() || outline.Layer != StringTable.GetString970())
                    throw new ArgumentException(StringTable.OnlyWelrozoLiveFabrications());
                set = Workflow.ReadSet(db, (string)data.Attribute(StringTable.GetString33()));
                double x = Workflow.ReadDouble(set, StringTable.GetString65(), 0), y = Workflow.ReadDouble(set, StringTable.GetString66(), 0);
                foreach (var id in ids)
                {
                    // Cuts are stored in the set's unmirrored frame, the one ReadCut and
                    // MirrorIfMarked read them back in; mirroring a clone leaves the pick as drawn.
                    using var cut = (Entity)tr.GetObject(id, OpenMode.ForRead).Clone();
                    cuts.Add(SaveCut(MirrorHelpers.MirrorIfMarked(cut, set), x, y));
                }
            }
            set.Elements(ThroughCutsElement).Remove();
            if (cuts.HasElements) set.Add(cuts);
            Workflow.Emit(db, set);
        }
    }
}
