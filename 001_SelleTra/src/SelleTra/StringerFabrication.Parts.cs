using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace SelleTra;

public partial class StringerFabricationCommands
{
    /// <summary>Record keys read from saw blanks and their split links.</summary>
    static class Props
    {
        /// <summary>Owner of a fixing or etch drawn for a blank (RefreshBlankFixings writes it).</summary>
        public const string OwnerHandle = "WELROZO_OwnerHandle";
        public static string FabMark => Persistence.StringerFabMark;
        /// <summary>The split link a blank keeps to its live set (read by RefreshLinkedBlanks).</summary>
        public static string SawData => StringTable.GetClipLinkKey();
        public static string SetHandle => StringTable.GetCachedString546();
        public static string LinkedBalustradeKey => StringTable.GetFixingSignatureKey();
        /// <summary>The set attribute that makes a view carry a side caption (as in ViewCaption).</summary>
        public static string BoundaryArea => StringTable.pf();
    }

    static class Sides
    {
        public static string FaceA => StringTable.GetFirstSideCode();
    }

    /// <summary>
    /// Yields what of an etch lies inside a piece outline: the inside pieces of a line or of a
    /// straight polyline's edges, or a circle that lies wholly inside.
    /// </summary>
    static IEnumerable<Entity> CarryEtch(Entity source, IList<Point2d> poly) => new CarryEtchIterator(-2) { Source = source, Polygon = poly };

    /// <summary>
    /// Checks the pieces that the cuts make of the source profile: each must clip cleanly and fit
    /// the bed either way round. The first piece that fails is named on the command line (numbered
    /// as the part options number them), and Fabricate stays disabled until every piece passes.
    /// </summary>
    static (bool Valid, string Reason) FabProfileBounds(Editor ed, FabricationSetup setup, IList<double> cuts, ObjectId sourceId, Transaction tr)
    {
        var source = (Polyline)tr.GetObject(sourceId, OpenMode.ForRead);
        var pts = PreviewPoints(source);
        double[] bounds = [pts.Min(p => p.X), .. cuts, pts.Max(p => p.X)];
        for (var i = 1; i < bounds.Length; i++)
        {
            string reason;
            try
            {
                using var piece = ClipProfile(source, bounds[i - 1], bounds[i]);
                reason = FitsBed(piece.GeometricExtents) ? "" : "does not fit the bed (" + MaxX + " x " + MaxY + ").";
            }
            catch (ArgumentException ex) { reason = ex.Message; }
            if (reason.Length == 0) continue;
            reason = "Piece " + (setup.UphillLeft ? bounds.Length - i : i) + ": " + reason;
            ed.WriteMessage("\n" + reason);
            return (false, reason);
        }
        return (true, "");
    }

    /// <summary>The profile being planed by SplitBlank and the stations and slope worked out from it.</summary>
    sealed class BlankSplitState
    {
        public Polyline profile;
        public List<Point2d> Points;
        public double LowStation, HighStation, slope;

        internal Point2d GetPoint(int i) => profile.GetPoint2dAt(i);
        internal bool IsAtLowStation(int i) => Math.Abs(Points[i].X - LowStation) < 1e-7;
        internal bool IsAtHighStation(int i) => Math.Abs(Points[i].X - HighStation) < 1e-7;
        internal double GetY(int i) => Points[i].Y;
        internal double ReadHeight(int i) => Points[i].Y;
        /// <summary>Height of a point above the line of the slope through the low station at 0.</summary>
        internal double ResidualHeight(Point2d p) => p.Y - slope * (p.X - LowStation);
    }

    /// <summary>The parallel layer list of a development's items, read by index.</summary>
    sealed class LayerContext
    {
        public List<string> layers;

        /// <summary>Stringer outlines, the profiles a cut must lie in.</summary>
        internal bool MatchesCutLayer(Entity e, int i) => layers[i] == StringTable.GetString970();
        /// <summary>Stringer solids, the parts the cuts go through.</summary>
        internal bool MatchesEtchLayer(Entity e, int i) => layers[i] == StringTable.GetString1933();
    }

    /// <summary>Writes a cut-out profile's vertices relative to the stringer origin, as ReadCut reads them.</summary>
    sealed class CutSaveContext
    {
        public double OriginX, OriginY;
        public Polyline Profile;

        internal XElement SerializeVertex(int i)
        {
            var p = Profile.GetPoint2dAt(i);
            return new XElement(StringTable.VertexElement(), new XAttribute(StringTable.GetString65(), p.X - OriginX),
                new XAttribute(StringTable.GetString66(), p.Y - OriginY), new XAttribute(StringTable.GetCachedString702(), Profile.GetBulgeAt(i)));
        }
    }

    /// <summary>The etchings tab's controls and the setup its picks fill.</summary>
    sealed class EtchingContext
    {
        public FabricationSetup setup;
        public Control preview;
        public Editor Editor;
        public Form form;
        public CheckBox treads, cleats, manual, holes;
        public Button pickHoles;

        internal void OnPickHoles(object sender, EventArgs e)
        {
            if (!Pick(pickHoles.Text, out var ids)) return;
            setup.HoleIds = ids; holes.Checked = true; preview.Invalidate();
        }

        /// <summary>Selects in the drawing with the dialog hidden; a cancelled pick keeps the earlier one.</summary>
        internal bool Pick(string prompt, out ObjectId[] ids)
        {
            ids = null;
            using (Editor.StartUserInteraction(form.Handle))
            {
                var r = Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = prompt });
                if (r.Status != PromptStatus.OK) return false;
                ids = r.Value.GetObjectIds();
            }
            return true;
        }
    }

    /// <summary>The cleat or other-etchings pick button: a new pick replaces that set and switches it on.</summary>
    sealed class CleatPickHandler
    {
        public EtchingContext Options;
        public bool isCleat;
        public Button button;

        internal void OnPickClick(object sender, EventArgs e)
        {
            if (!Options.Pick(button.Text, out var ids)) return;
            if (isCleat) { Options.setup.CleatIds = ids; Options.cleats.Checked = true; }
            else { Options.setup.ManualIds = ids; Options.manual.Checked = true; }
            Options.preview.Invalidate();
        }
    }

    /// <summary>Shared delegates of the LINQ queries in ThroughCuts, EtchSources and SplitBlank.</summary>
    sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new();

        internal double GetXFour(Point2d p) => p.X;
        /// <summary>True when the chain steps back: b lies left of a.</summary>
        internal bool IsLeftOf(Point2d a, Point2d b) => b.X < a.X - 1e-7;
        internal bool IdentityFlag(bool flag) => flag;
        /// <summary>The set's linked fixings and its through cut-outs both cut through the stringer.</summary>
        internal bool IsSpecialElement(XElement e) => e.Name == StringTable.GetString936() || e.Name == ThroughCutsElement;
        internal IEnumerable<XElement> ChildElements(XElement e) => e.Elements();
        internal Tuple<ObjectId, string> TagAsSaw(ObjectId id) => Tuple.Create(id, Layers.Sawcut);
        internal Tuple<ObjectId, string> TagAsEtch(ObjectId id) => Tuple.Create(id, HoleLayer);
        internal Tuple<ObjectId, string> TagAsHigh(ObjectId id) => Tuple.Create(id, Layers.Marker);
        internal Tuple<ObjectId, string> TagAsCut(ObjectId id) => Tuple.Create(id, StringTable.BoreLayer());
    }
}
