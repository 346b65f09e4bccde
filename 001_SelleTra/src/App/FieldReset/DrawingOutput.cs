/*
 * Two separate helpers. The first puts freshly built polylines onto existing drawing polylines. It
 * collects candidates named in the flight XML and keeps those whose layer contains a table string
 * and whose stored XML carries the flight's attribute value. It groups them by layer and pairs
 * them by position with the new items on the same layer. The second paints a scaled diagram into a
 * GDI+ clip rectangle, fitting two repeated boxes and an optional third one inside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace App.FieldReset
{
static class PolylineSync
{
    // Replaces the geometry of existing drawing polylines with the newly built ones, matched per layer.
    internal static System.Collections.Generic.HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId> SyncPolylinesByLayer(Database db, Autodesk.AutoCAD.DatabaseServices.Transaction tr, System.Xml.Linq.XElement flight, List<Entity> items, List<string> layers, List<Autodesk.AutoCAD.DatabaseServices.ObjectId> plates)
    {
        // The returned set holds the id of every existing polyline that took the place of an entry
        // in items. A null flight gives an empty set and leaves items unchanged.
        HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId> touched = new HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
        if (flight == null) return touched;
        Dictionary<string, List<Polyline>> byLayer = new Dictionary<string, List<Polyline>>();
        // Candidates are visited in flight document order. That order fixes the order inside each
        // layer group, and so the pairing below.
        foreach (System.Xml.Linq.XElement member in flight.Element(UiText.StringTable.GetString61()).Elements(UiText.StringTable.GetString62()))
        {
            Autodesk.AutoCAD.DatabaseServices.ObjectId id;
            // Ids that throw an AutoCAD exception while resolving, or that resolve to null or
            // erased objects, are skipped instead of aborting the whole sync.
            try { id = SelleTra.LiveRecords.Resolve(db, member.Value); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
            if (id.IsNull || id.IsErased) continue;
            Polyline polyline = tr.GetObject(id, OpenMode.ForRead) as Polyline;
            if (polyline == null || !polyline.Layer.Contains(UiText.StringTable.GetString3125())) continue;
            string value2 = SelleTra.Persistence.Get(tr, polyline, UiText.StringTable.GetString69());
            // Polylines with no stored XML are ignored, as are those whose stored attribute
            // differs from the flight's. If both attributes are missing, both casts give null and
            // the polyline still counts as a match.
            if (value2 == null || (string)System.Xml.Linq.XElement.Parse(value2).Attribute(UiText.StringTable.GetString33()) != (string)flight.Attribute(UiText.StringTable.GetString33()))
                continue;
            List<Polyline> list;
            if (!byLayer.TryGetValue(polyline.Layer, out list))
                byLayer.Add(polyline.Layer, list = new List<Polyline>());
            list.Add(polyline);
        }
        foreach (KeyValuePair<string, List<Polyline>> pair in byLayer)
        {
            // Collects the indices of new polylines on this layer, in items order. layers must run
            // parallel to items and have at least items.Count entries.
            int[] same = Enumerable.Range(0, items.Count).Where((int j) => layers[j] == pair.Key && items[j] is Polyline).ToArray();
            // Pairing is purely positional, so a count mismatch skips the whole layer. With two
            // existing polylines and three new ones, nothing on that layer is replaced and the new
            // entities stay in items.
            if (same.Length != pair.Value.Count) continue;
            for (int j = 0; j < same.Length; j++)
            {
                int k = same[j];
                Polyline source = (Polyline)items[k], target = pair.Value[j];
                // The signatures are compared while the target is still the read-opened instance,
                // before it is reopened below.
                bool geometryChanged = global::Stairs.SurveyPolylineHelpers.PolylineSignature(source) != global::Stairs.SurveyPolylineHelpers.PolylineSignature(target);
                // Reopens the target for write, refusing erased objects and forcing the open even
                // on a locked layer.
                target = (Polyline)tr.GetObject(target.ObjectId, OpenMode.ForWrite, false, true);
                if (geometryChanged)
                {
                    // Vertices are removed from the end so the indices of the remaining ones stay
                    // valid. The normal, elevation, closed flag and every vertex with its bulge
                    // and widths are then copied across.
                    while (target.NumberOfVertices > 0)
                        target.RemoveVertexAt(target.NumberOfVertices - 1);
                    target.Normal = source.Normal;
                    target.Elevation = source.Elevation;
                    target.Closed = source.Closed;
                    for (int at = 0; at < source.NumberOfVertices; at++)
                        target.AddVertexAt(at, source.GetPoint2dAt(at), source.GetBulgeAt(at), source.GetStartWidthAt(at), source.GetEndWidthAt(at));
                    // Only ids whose geometry actually changed go into plates, while touched
                    // receives every paired id.
                    plates.Add(target.ObjectId);
                }
                // The database polyline replaces the new one in items and the in-memory source is
                // disposed, so callers must not keep references to the old item.
                items[k] = target;
                source.Dispose();
                touched.Add(target.ObjectId);
            }
        }
        return touched;
    }

}

static class ChartRenderer
{
    internal static void DrawChartFrame(System.Drawing.Graphics g, System.Drawing.Rectangle clip, System.Drawing.Font font, double W, double V, double stairW, double stairH, bool girth, double offset, double stairL)
    {
        // Draws nothing at all, not even the background, when W or V is not positive or when
        // stairW is at least W.
        if (W <= 0 || V <= 0 || W - stairW <= 0) return;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.FillRectangle(System.Drawing.Brushes.AliceBlue, clip);
        g.DrawString(UiText.StringTable.GetString3421(), font, System.Drawing.Brushes.DimGray, clip.X + 6, clip.Y + 4);
        // Horizontally, the world spans from min(0, offset) to the farther of 2W − stairW and W +
        // offset + stairL, padded by 12% of W on each side. Vertically it spans from min(0, V −
        // stairH) up to 2.1V.
        double left = Math.Min(0, offset) - W * .12, right = Math.Max(2 * W - stairW, W + offset + stairL) + W * .12;
        double low = Math.Min(0, V - stairH), high = 2 * V + V * .1;
        // One scale serves both axes so proportions are kept, with 20 px of width and 32 px of
        // height held back for margins and the title. The 0.001 floor stops the scale reaching
        // zero or going negative. Example: W=300, V=200, stairW=50, stairH=180 and offset=stairL=0
        // give x −36..586 and y 0..420; a 640×480 clip then gets min(620/622, 448/420) ≈ 0.997.
        float scale = Math.Max(.001F, Math.Min((clip.Width - 20) / (float)(right - left), (clip.Height - 32) / (float)(high - low)));
        // Leftover space is split evenly to centre the drawing. The vertical origin sits near the
        // bottom because GDI+ y grows downward, and worldToSheet subtracts to flip it.
        float offsetX = clip.Left + 10 + (clip.Width - 20 - (float)(right - left) * scale) / 2, offsetZ = clip.Bottom - 7 - (clip.Height - 32 - (float)(high - low) * scale) / 2;
        System.Func<double, double, System.Drawing.PointF> worldToSheet = (double rm, double b) => new System.Drawing.PointF(offsetX + (float)(rm - left) * scale, offsetZ - (float)(b - low) * scale);
        using (System.Drawing.Pen other = new System.Drawing.Pen(System.Drawing.Color.SaddleBrown, 2))
        using (System.Drawing.SolidBrush cut = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(58, System.Drawing.Color.Peru)))
        {
            // Draws a box with its lower-left corner at (rm, b), width maxRm and height maxB. A
            // zero or negative width draws nothing, and a zero or negative height draws only a
            // horizontal line at b.
            System.Action<double, double, double, double> rect = (double rm, double b, double maxRm, double maxB) =>
            {
                if (maxRm <= 0) return;
                if (maxB <= 0) { g.DrawLine(other, worldToSheet(rm, b), worldToSheet(rm + maxRm, b)); return; }
                // p is the top-left screen corner because the higher world value maps to a smaller
                // y, and q is the bottom-right, so FromLTRB gets a positive size.
                System.Drawing.PointF p = worldToSheet(rm, b + maxB), q = worldToSheet(rm + maxRm, b);
                System.Drawing.RectangleF rectangle = System.Drawing.RectangleF.FromLTRB(p.X, p.Y, q.X, q.Y);
                g.FillRectangle(cut, rectangle);
                g.DrawRectangle(other, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
            };
            if (girth) rect(W + offset, V, stairL, V - stairH);
            // Each box tops out at (k+1)V. With the example numbers they span x 0..250, y 20..200
            // and x 300..550, y 220..400.
            for (int k = 0; k < 2; k++)
                rect(k * W, (k + 1) * V - stairH, W - stairW, stairH);
        }
    }
}
}
