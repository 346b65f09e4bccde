/*
 * Turns selected 3D solids that carry XML fabrication data into flat cut drawings with dimensions,
 * and writes those drawings out as DXF files. MarkComponents parses each selected solid's data,
 * checks it against the solid's mass properties and groups identical parts by canonical hash. For
 * each group it computes the flat outline with LoadRegionLoops, then draws a block holding the
 * flat pattern (Flat), a side view (View) and title text, and inserts that block in the current
 * space. Mark numbers are kept in snapshot records, so a part whose hash was seen before gets its
 * earlier mark back. A manifest of the part is stored on each block reference. ExportSelectedParts
 * reads those manifests, re-checks every listed source solid, rebuilds the geometry and writes one
 * DXF per mark.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using App.FieldReset;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using SelleTra;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace Licensing;

internal static class FabDrawingBuilder
{
    /// <summary>
    /// Name of the record set that holds mark numbers and the last rail offset. It is also the key
    /// under which a block reference keeps its XML manifest.
    /// </summary>
    private const string Snapshot = "WELROZOComponentFabDrawing";
    /// <summary>
    /// Key stored on each source entity, holding the mark label it was drawn under; the export
    /// compares it with the manifest label.
    /// </summary>
    private const string Registry = "WELROZO_COMPONENT_FAB_MARKS";
    /// <summary>
    /// Cut holds the outline and hole geometry, Detail holds bend lines and MarkLayer holds the
    /// part label text.
    /// </summary>
    private const string Cut = "WELROZO_FAB_PART_CUT";
    private const string Holes = "WELROZO_FAB_PART_HOLES";
    private const string Etch = "WELROZO_ETCH_PART_BENDS";
    private const string Detail = "WELROZO_FAB_PART_DETAIL";
    private const string MarkLayer = "WELROZO_ETCH_PART_MARKS";

    private static double Number(XElement p, string n, double d = 0) => BendMath.ReadDouble(p, n, d);
    /// <summary>
    /// Formats with at most two decimals and an invariant culture, so 4.0 gives "4" and 2.456 gives
    /// "2.46" whatever the user's locale.
    /// </summary>
    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    private static Point3d P(double x, double y) => new(x, y, 0);

    /// <summary>
    /// Adds vertices in order with their bulges and zero widths, then closes the shape, so the last
    /// vertex's bulge shapes the closing segment. The polyline is not database-resident: callers
    /// must dispose it or hand it to Put.
    /// </summary>
    internal static Polyline BuildPolyline(IList<BendMath.Vertex2> loop)
    {
        var p = new Polyline();
        foreach (var q in loop) p.AddVertexAt(p.NumberOfVertices, new Point2d(q.X, q.Y), q.Bulge, 0, 0);
        p.Closed = true;
        return p;
    }

    /// <summary>
    /// AX/AY and BX/BY give the bend line's start and end; Down and Clipped are boolean flags read
    /// from the same element.
    /// </summary>
    private static BendMath.BendSpec Rail(XElement p) => new()
    {
        StartX = Number(p, "AX"),
        StartY = Number(p, "AY"),
        EndX = Number(p, "BX"),
        EndY = Number(p, "BY"),
        Radius = Number(p, "Radius"),
        Thickness = Number(p, "Thickness"),
        Leg = Number(p, "Leg"),
        Down = BendMath.AttributeEquals(p, "Down"),
        Clipped = BendMath.AttributeEquals(p, "Clipped")
    };

    /// <summary>
    /// Builds a four-corner strip along the line Start→End, extended by s past both ends. It spans
    /// offsets a to b along the left-hand normal (-uy, ux). For example, start (0,0), end (10,0),
    /// a=0, b=5, s=1 gives (-1,0), (11,0), (11,5), (-1,5). Start and End must differ, because l is
    /// a divisor.
    /// </summary>
    private static List<BendMath.Vertex2> Leg(BendMath.BendSpec r, double a, double b, double s)
    {
        var dx = r.EndX - r.StartX;
        var dy = r.EndY - r.StartY;
        var l = Math.Sqrt(dx * dx + dy * dy);
        var ux = dx / l;
        var uy = dy / l;
        var x = -uy;
        var y = ux;
        return
        [
            new(r.StartX - ux * s + x * a, r.StartY - uy * s + y * a, 0),
            new(r.EndX + ux * s + x * a, r.EndY + uy * s + y * a, 0),
            new(r.EndX + ux * s + x * b, r.EndY + uy * s + y * b, 0),
            new(r.StartX - ux * s + x * b, r.StartY - uy * s + y * b, 0)
        ];
    }

    /// <summary>
    /// Computes the final flat outline of a part as closed vertex loops. Parts marked degraded or
    /// futurePortion are refused, with that attribute's text as the message. baseLoop parts return
    /// their stored loops unchanged. Other parts go through these steps in order: cut notches from
    /// the base outline, trim or extend along each rail, add a bend plate per rail, reject
    /// overlapping plates, merge everything and check that every hole lies inside.
    /// </summary>
    internal static List<List<BendMath.Vertex2>> LoadRegionLoops(XElement p)
    {
        if (p.Attribute("degraded") != null || p.Attribute("futurePortion") != null)
            throw new ArgumentException((string?)p.Attribute("degraded") ?? (string?)p.Attribute("futurePortion"));
        if ((string?)p.Attribute("kind") == "baseLoop")
            return p.Elements("loop").Select(BendMath.ReadVertices).ToList();
        var baseLoop = BendMath.ReadVertices(p.Element("baseLoop"));
        using var outline = BuildPolyline(baseLoop);
        using var bg = RailSolidBuilder.RegionOf(outline);
        var ext = outline.GeometricExtents;
        // A far distance used as both cutter width and overshoot, so cutter strips reach past the
        // whole outline. A 300×400 outline has a 500 diagonal, giving m = 3500.
        var m = (ext.MaxPoint - ext.MinPoint).Length * 5 + 1000;
        var plates = new List<Region>();
        try
        {
            foreach (var r in p.Elements("notch"))
            {
                var w = Number(r, "Width");
                var h = Number(r, "Height");
                // Each notch becomes a line from (X,Y) to (X+Width, Y−Height). Everything within m
                // on its left side, extended m past both ends, is subtracted, so the cut runs
                // straight across the outline along that line.
                var g = new BendMath.BendSpec();
                g.StartX = Number(r, "X");
                g.StartY = Number(r, "Y"); g.EndX = Number(r, "X") + w; g.EndY = Number(r, "Y") - h;
                using var n = BuildPolyline(Leg(g, 0, m, m));
                using var q = RailSolidBuilder.RegionOf(n);
                bg.BooleanOperation(BooleanOperationType.BoolSubtract, q);
            }
            // After notching, the outline must still be one loop. baseLoop is replaced so that the
            // bend outlines built below start from the notched edge.
            if (p.Elements("notch").Any())
            {
                var result = StairBuilder2.ExplodeRegionToLoops(bg);
                if (result.Count != 1) throw new ArgumentException("Notch outside outline.");
                baseLoop = result[0];
            }
            foreach (var r in p.Element("rails").Elements())
            {
                var g = Rail(r);
                // Clipped rails trim to Radius+Thickness (Radius 2 and Thickness 3 give 5); other
                // rails use their signed Cut attribute.
                var h = g.Clipped ? g.Radius + g.Thickness : Number(r, "Cut");
                if (g.Clipped)
                {
                    // Strip from −m to h on the rail's normal: removes everything on the right of
                    // the rail line plus a band h wide on its left.
                    using var n = BuildPolyline(Leg(g, -m, h, m));
                    using var q = RailSolidBuilder.RegionOf(n);
                    bg.BooleanOperation(BooleanOperationType.BoolSubtract, q);
                }
                else if (Math.Abs(h) > 0.00001)
                {
                    // e is the rail line moved h along the right-hand normal (dy, −dx)/length. The
                    // strip between e and the original line is cut when h>0 and added when h<0.
                    // For the rail (0,0)→(100,0): Cut=2 removes y∈[−2,0], and Cut=−2 adds y∈[0,2].
                    // Cuts below 0.00001 in size are skipped.
                    var e = new BendMath.BendSpec();
                    e.StartX = g.StartX + (g.EndY - g.StartY) / new Vector2d(g.EndX - g.StartX, g.EndY - g.StartY).Length * h;
                    e.StartY = g.StartY - (g.EndX - g.StartX) / new Vector2d(g.EndX - g.StartX, g.EndY - g.StartY).Length * h;
                    e.EndX = g.EndX + (g.EndY - g.StartY) / new Vector2d(g.EndX - g.StartX, g.EndY - g.StartY).Length * h;
                    e.EndY = g.EndY - (g.EndX - g.StartX) / new Vector2d(g.EndX - g.StartX, g.EndY - g.StartY).Length * h;
                    using var n = BuildPolyline(Leg(e, Math.Min(0, h), Math.Max(0, h), 0));
                    using var q = RailSolidBuilder.RegionOf(n);
                    bg.BooleanOperation(h > 0 ? BooleanOperationType.BoolSubtract : BooleanOperationType.BoolUnite, q);
                }
                // Bend plate outline for this rail, built from the notched base loop with a
                // RailOffset that defaults to 0.42. Plates are kept apart until the overlap check
                // and are disposed in the finally block.
                using var o = BuildPolyline(BendMath.BuildBendOutline(baseLoop, g, Number(p, "RailOffset", 0.42)));
                plates.Add(RailSolidBuilder.RegionOf(o));
            }
            // Every pair is intersected on clones so the stored plates stay intact. Three plates
            // give three checks, and any shared area over 0.001 aborts the build.
            for (var a = 0; a < plates.Count; a++)
                for (var b = 0; b < a; b++)
                {
                    using var c = (Region)plates[a].Clone();
                    using var d = (Region)plates[b].Clone();
                    c.BooleanOperation(BooleanOperationType.BoolIntersect, d);
                    if (!c.IsNull && c.Area > 0.001) throw new ArgumentException("Bend legs overlap.");
                }
            // Plates are merged into the body only after all overlap checks pass.
            foreach (var a in plates) bg.BooleanOperation(BooleanOperationType.BoolUnite, a);
            if (bg.IsNull || bg.Area <= 0.001) throw new ArgumentException("No fabricated part left.");
            // Holes are only checked here and never cut from the body, so the returned loops are
            // the outer material. Flat draws the holes separately.
            foreach (var h in p.Element("holes").Elements())
            {
                var d = Number(h, "Diameter");
                var e = Number(h, "MaxDiameter");
                // A hole is round when MaxDiameter is at most Diameter+0.001; otherwise it is a
                // rotated rectangle built from Diameter, MaxDiameter and NotchWidth.
                Entity a = e <= d + 0.001 ? new Circle(P(Number(h, "X"), Number(h, "Y")), Vector3d.ZAxis, d / 2) : BuildPolyline(BendMath.CreateRotatedRectangle(Number(h, "X"), Number(h, "Y"), d, e, Number(h, "NotchWidth")));
                using (a)
                using (var c = RailSolidBuilder.RegionOf(a))
                using (var i = (Region)bg.Clone())
                {
                    var area = c.Area;
                    // Subtracting a clone of the part from the hole leaves whatever lies outside.
                    // A 10 mm hole (area about 78.5) tolerates max(0.001, 7.85e-6) = 0.001 of
                    // leftover area.
                    c.BooleanOperation(BooleanOperationType.BoolSubtract, i);
                    if (!c.IsNull && c.Area > Math.Max(.001, area * .0000001)) throw new ArgumentException("Hole outside fabricated part.");
                }
            }
            // The finally block disposes the plate regions; bg and outline are disposed by their
            // using declarations.
            return StairBuilder2.ExplodeRegionToLoops(bg);
        }
        finally { foreach (var r in plates) r.Dispose(); }
    }

    /// <summary>
    /// Returns the project dimension style, adding it to the table the first time. The table is
    /// upgraded to write only when the style is missing. Settings include text height 12, arrows 8,
    /// two decimals, decimal units and text above the line.
    /// </summary>
    private static ObjectId Style(Database d, Transaction t)
    {
        var tb = (DimStyleTable)t.GetObject(d.DimStyleTableId, OpenMode.ForRead);
        if (tb.Has("WELROZO-MM-DIM")) return tb["WELROZO-MM-DIM"];
        tb.UpgradeOpen();
        var r = new DimStyleTableRecord { Name = "WELROZO-MM-DIM", Dimtxsty = FabDetailDrawer.EnsureTextStyle(d, t), Dimtxt = 12, Dimscale = 1, Dimlfac = 1, Dimdec = 2, Dimlunit = 2, Dimtad = 1, Dimasz = 8, Dimexo = 3, Dimexe = 5 };
        var id = tb.Add(r);
        t.AddNewlyCreatedDBObject(r, true);
        return id;
    }

    /// <summary>
    /// The database takes ownership here, so callers must not dispose an entity after passing it
    /// in.
    /// </summary>
    private static void Put(Transaction t, BlockTableRecord b, Entity e, string L)
    {
        e.Layer = L;
        b.AppendEntity(e);
        t.AddNewlyCreatedDBObject(e, true);
    }

    private static void Text(Database d, Transaction t, BlockTableRecord b, double x, double y, string s, double h = 16)
    {
        Put(t, b, new MText { Location = P(x, y), TextHeight = h, Width = 2500, TextStyleId = FabDetailDrawer.EnsureTextStyle(d, t), Contents = s }, "WELROZO_NOTES_TITLE");
    }

    /// <summary>
    /// v false gives a horizontal dimension that measures the X distance; v true measures the Y
    /// distance. Spans under 0.0001 draw nothing, so a hole on the part's edge line gets no zero
    /// dimension. For a=(0,0) and c=(50,30) with v true, the dimension reads 30. A non-empty txt
    /// replaces the measured value.
    /// </summary>
    private static void D(Database d, Transaction t, BlockTableRecord b, bool v, Point3d a, Point3d c, Point3d at, string txt = "")
    {
        if (Math.Abs(v ? c.Y - a.Y : c.X - a.X) < .0001) return;
        Put(t, b, new RotatedDimension(v ? Math.PI / 2 : 0, a, c, at, txt, Style(d, t)), "WELROZO_NOTES_TITLE");
    }

    /// <summary>
    /// Temporary polylines are made only to read their extents and are disposed at once. An empty
    /// sequence throws, because the default Extents3d would be meaningless.
    /// </summary>
    private static Extents3d Bounds(IEnumerable<List<BendMath.Vertex2>> loops)
    {
        var first = true;
        var e = new Extents3d();
        foreach (var l in loops)
        {
            using var p = BuildPolyline(l);
            if (first) { e = p.GeometricExtents; first = false; continue; }
            e.AddExtents(p.GeometricExtents);
        }
        if (first) throw new ArgumentException("No component part geometry.");
        return e;
    }

    /// <summary>
    /// Draws a part's flat pattern into block b: outline and holes on Cut, bend lines on Detail and
    /// the mark label on MarkLayer. When dims is true it adds hole, rail, edge, angle and overall
    /// dimensions and notes. Export passes false to get geometry only.
    /// </summary>
    private static void Flat(Transaction t, BlockTableRecord b, XElement r, IEnumerable<List<BendMath.Vertex2>> loops, bool dims, Database doc)
    {
        foreach (var l in loops) Put(t, b, BuildPolyline(l), Cut);
        var e = Bounds(loops);
        var x = e.MinPoint.X;
        var X = e.MaxPoint.X;
        var y = e.MinPoint.Y;
        var Y = e.MaxPoint.Y;
        var holes = r.Element("holes");
        // Counts dimensioned holes so that each hole's dimension lines stack 28 units further out:
        // 65 below and right of the part for the first hole, 93 for the second.
        var k = 0;
        if (holes != null)
            foreach (var h in holes.Elements())
            {
                var px = Number(h, "X");
                var py = Number(h, "Y");
                var d = Number(h, "Diameter");
                var md = Number(h, "MaxDiameter");
                Put(t, b, md <= d + .001 ? new Circle(P(px, py), Vector3d.ZAxis, d / 2) : BuildPolyline(BendMath.CreateRotatedRectangle(px, py, d, md, Number(h, "NotchWidth"))), Cut);
                if (!dims) continue;
                var o = k++;
                D(doc, t, b, false, P(x, y), P(px, py), P(px, y - 65 - 28 * o));
                D(doc, t, b, true, P(x, y), P(px, py), P(X + 65 + 28 * o, py));
                // Notes read "20 x 10 HOLE" when MaxDiameter is 20 and Diameter is 10, and "ROUND
                // 10 HOLE" for a plain 10 circle.
                Text(doc, t, b, px + d, py + d, (md > d + .001 ? F(md) + " x " : "ROUND ") + F(d) + " HOLE", 12);
            }
        foreach (var rr in r.Element("rails").Elements())
        {
            var g = Rail(rr);
            var dx = g.EndX - g.StartX;
            var dy = g.EndY - g.StartY;
            var n = Math.Sqrt(dx * dx + dy * dy);
            var ux = dx / n;
            var uy = dy / n;
            var nx = -uy;
            var ny = ux;
            // The bend line is moved along the left normal. It starts at Radius+Thickness for
            // clipped rails and at 0 otherwise, and then moves back half the bend allowance.
            // RailOffset is read from the part element, not from the rail.
            var offset = (g.Clipped ? g.Radius + g.Thickness : 0) - BendMath.BendAllowance(g.Radius, g.Thickness, Number(r, "RailOffset", .42)) / 2;
            var a = P(g.StartX + nx * offset, g.StartY + ny * offset);
            var c = P(g.EndX + nx * offset, g.EndY + ny * offset);
            Put(t, b, new Line(a, c), Detail);
            if (!dims) continue;
            Text(doc, t, b, (a.X + c.X) / 2, (a.Y + c.Y) / 2, "RAIL " + (g.Down ? "DOWN" : "UP") + " R" + F(g.Radius), 12);
            // Dimensions the flat leg from the bend line back along the negative normal by half
            // the allowance plus Leg. The dimension line is set 35 along the rail direction.
            var o = BendMath.BendAllowance(g.Radius, g.Thickness, Number(r, "RailOffset", .42)) / 2 + g.Leg;
            var p = a - new Vector3d(nx, ny, 0) * o;
            Put(t, b, new AlignedDimension(p, a, a + new Vector3d(ux, uy, 0) * 35, "", Style(doc, t)), "WELROZO_NOTES_TITLE");
        }
        // Labels are placed only on infill parts or parts flagged left. The placement result is
        // read as x, y, text height and rotation.
        if (r.Attribute("label") != null && ((string?)r.Attribute("kind") == "infill" || BendMath.AttributeEquals(r, "left")))
        {
            var vv = BendMath.FindFreePlacement(loops.ToList(), r, (string)r.Attribute("label")!);
            Put(t, b, new DBText { Position = P(vv[0], vv[1]), Height = vv[2], Rotation = vv[3], TextStyleId = FabDetailDrawer.EnsureTextStyle(doc, t), TextString = (string)r.Attribute("label")! }, MarkLayer);
        }
        if (dims && (string?)r.Attribute("kind") == "baseLoop")
        {
            // Vertical probe lines are set just inside the minimum and maximum X, so they do not
            // run along a vertical boundary edge. The outermost interval ends they hit are
            // dimensioned as the typical edge height.
            var xs = new[] { x + .0001, X - .0001 };
            for (var ex = 0; ex < xs.Length; ex++)
            {
                var v = new { x = xs[ex] };
                var pts = loops.SelectMany(feat => BendMath.LineIntervals(feat, 0, 0, 0, 1, 1, 0, v.x)).ToList();
                if (pts.Count > 0)
                {
                    var minY = pts.Min(z => z[0]);
                    var maxY = pts.Max(z => z[1]);
                    // The left probe's dimension goes 40 to the left of the part and the right
                    // probe's goes 95 to the right.
                    D(doc, t, b, true, P(v.x, minY), P(v.x, maxY), P(v.x < (x + X) / 2 ? x - 40 : X + 95, minY), "TYP. EDGE");
                }
            }
            foreach (var l in loops)
                for (var v = 0; v < l.Count; v++)
                {
                    var a = l[v];
                    var c = l[(v + 1) % l.Count];
                    // Angle dimensions are drawn only for straight edges that span at least 75% of
                    // the part width in X and are not horizontal. With a width of 200, an edge
                    // must cover 150 or more.
                    if (Math.Abs(a.Bulge) > 1e-10 || Math.Abs(a.X - c.X) < (X - x) * .75 || Math.Abs(a.Y - c.Y) < .01) continue;
                    // A is the left endpoint. Adding the edge's unit vector to +X gives the
                    // bisector of the angle between them, and the arc is placed along it at
                    // max(35, twice the width).
                    var A = a.X < c.X ? a : c;
                    var C = a.X < c.X ? c : a;
                    var at = P(A.X, A.Y);
                    var direction = (P(C.X, C.Y) - at).GetNormal() + Vector3d.XAxis;
                    Put(t, b, new Point3AngularDimension(at, at + Vector3d.XAxis * (X - x), P(C.X, C.Y), at + direction.GetNormal() * Math.Max(35, (X - x) * 2), "", Style(doc, t)), "WELROZO_NOTES_TITLE");
                }
        }
        if (dims)
        {
            D(doc, t, b, false, P(x, y), P(X, y), P(x, y - 35), "OVERALL");
            D(doc, t, b, true, P(X, y), P(X, Y), P(X + 35, y), "OVERALL");
        }
    }

    /// <summary>
    /// Draws an edge-on view below the flat pattern. baseLoop parts without Height get a title and
    /// the first child's cross-section with its width and height. All other parts get thickness
    /// bands, an optional gooseneck and bend profiles for each rail, drawn once or, when Height is
    /// positive, twice.
    /// </summary>
    private static void View(Database doc, Transaction t, BlockTableRecord b, XElement r, double left, double bottom)
    {
        var M = Number(r, "TypicalT", 0);
        var H = Number(r, "Height");
        var G = Number(r, "GoosenecksHeight", 0);
        var S = Number(r, "LocationOffset", 0);
        var L = Number(r, "OverallWidth", 250);
        if (H <= 0 && (string?)r.Attribute("kind") == "baseLoop")
        {
            Text(doc, t, b, left, bottom, "WELROZO COMPONENT WALL STACK  OVERALL W" + F(Number(r, "WebOffset", 0)) + " x " + F(M) + " MM", 12);
            // Only the first child is drawn, and only when it has no sectionProfile attribute.
            var inf = r.Element("children") == null ? null : r.Element("children")!.Elements().FirstOrDefault();
            if (inf != null && (string?)inf.Attribute("sectionProfile") == null)
            {
                using var rg = SectionInfills.SectionRegion(inf);
                var ex = rg.GeometricExtents;
                var w = ex.MaxPoint.X - ex.MinPoint.X;
                var h = ex.MaxPoint.Y - ex.MinPoint.Y;
                // The displacement puts the section's top-left corner at (left, bottom−60), which
                // is where the dimensions below are placed.
                var dx = left - ex.MinPoint.X;
                var dy = bottom - 60 - ex.MaxPoint.Y;
                var m = Matrix3d.Displacement(new(dx, dy, 0));
                D(doc, t, b, false, P(left, bottom - 60 - h), P(left + w, bottom - 60 - h), P(left, bottom - 95 - h), "INFILL WIDTH");
                D(doc, t, b, true, P(left + w, bottom - 60 - h), P(left + w, bottom - 60), P(left + w + 35, bottom - 60 - h), "INFILL HEIGHT");
                if (Number(inf, "Diameter", 0) == 1 || Number(inf, "Diameter", 0) == 4) Put(t, b, new DiametricDimension(P(left + w / 2, bottom - 60), P(left + w / 2, bottom - 60 - h), 25, "", Style(doc, t)), "WELROZO_NOTES_TITLE");
                if (Number(inf, "Thickness", 0) > 0) Text(doc, t, b, left + w + 65, bottom - 60, "INFILL STOCK T" + F(Number(inf, "Thickness", 0)) + " MM", 12);
                var loops = new DBObjectCollection();
                try
                {
                    // Explosion creates new non-resident curves. Anything that is not an entity is
                    // disposed, and the rest is moved and appended. The finally block disposes any
                    // object that never got an ObjectId, so nothing leaks if appending fails part
                    // way.
                    rg.Explode(loops);
                    foreach (DBObject o in loops) { Entity? s = o as Entity; if (s == null) { o.Dispose(); continue; } s.TransformBy(m); Put(t, b, s, "WELROZO_NOTES_TITLE"); }
                }
                finally { foreach (DBObject o in loops) { var objectId = o.ObjectId; if (objectId.IsNull && !o.IsDisposed) o.Dispose(); } }
            }
            return;
        }
        // W is the span of the base loop in Y, at least 1. Without a base loop it is Width with a
        // floor of 100.
        var W = Math.Max(L, 100.0);
        var loops0 = BendMath.ReadVertices(r.Element("baseLoop"));
        if (loops0.Count > 0) W = Math.Max(1, loops0.Max(z => z.Y) - loops0.Min(z => z.Y));
        var base2 = bottom - H - 80;
        // With Height above 0, a second copy is drawn L to the right and H higher. For H=300 and
        // L=250, the second copy's corner is at (left+250, base2+300).
        for (var v = 0; v < (H > 0 ? 2 : 1); v++)
        {
            var o = new { ox = left + v * L, top = base2 + v * H };
            // A band of thickness M hangs below the top line; only a clone is appended, and the
            // original is disposed by the using block.
            var hp = new List<BendMath.Vertex2> { new(o.ox, o.top, 0), new(o.ox + W, o.top, 0), new(o.ox + W, o.top - M, 0), new(o.ox, o.top - M, 0) };
            using (var p = BuildPolyline(hp))
                Put(t, b, (Entity)p.Clone(), "WELROZO_NOTES_TITLE");
            if (G > 0)
            {
                // lg is the corner setback, limited to half the gooseneck height. S=10 with G=50
                // gives 10, and S=40 with G=50 gives 25. A setback of zero or less draws a plain
                // rectangle.
                var lg = Math.Min(S, G / 2);
                if (lg <= 0)
                    hp = new() { new(o.ox, o.top + G, 0), new(o.ox + W, o.top + G, 0), new(o.ox + W, o.top, 0), new(o.ox, o.top, 0) };
                else
                    hp = new()
                    {
                        new(o.ox + lg, o.top + G, 0),
                        new(o.ox + W, o.top + G, 0),
                        new(o.ox + W, o.top, 0),
                        new(o.ox + lg, o.top, -Math.Tan(Math.PI / 8)),
                        new(o.ox, o.top + lg, 0),
                        new(o.ox, o.top + G - lg, -Math.Tan(Math.PI / 8))
                    };
                Put(t, b, BuildPolyline(hp), "WELROZO_NOTES_TITLE");
            }
            foreach (var rr in r.Element("rails").Elements())
            {
                var g = Rail(rr);
                var d = g.Radius + M;
                var leg = g.Leg + d;
                // Rails whose midpoint Y lies below half of W are drawn from the left edge with
                // sign +1; the others are mirrored from the right edge.
                var inner = (g.StartY + g.EndY) / 2 < W / 2;
                var xx = inner ? o.ox : o.ox + W;
                var sign = inner ? 1 : -1;
                // Corner path points are mirrored in X by sign and in Y for Down rails.
                // Non-clipped rails are shifted back by d. Each mirror reverses arc direction, so
                // the bulge flips once per mirror and two mirrors cancel.
                var legPoints = TrayModel.BuildCornerPath(d, M, leg).Select(q => new BendMath.Vertex2(xx + sign * (q.X - (g.Clipped ? 0 : d)), o.top + (g.Down ? -q.Y : q.Y - M), q.Z * sign * (g.Down ? -1 : 1))).ToList();
                Put(t, b, BuildPolyline(legPoints), "WELROZO_NOTES_TITLE");
                if (v == 0)
                {
                    // Only the first copy gets a radius dimension. The chord point is Radius away
                    // from centre e at 45°, since sqrt(R²/2 + R²/2) = R.
                    var e = P(xx + sign * (d - (g.Clipped ? 0 : d)), o.top + (g.Down ? -d : d - M));
                    var ctrPoint = e + new Vector3d(-sign * g.Radius / Math.Sqrt(2), (g.Down ? 1 : -1) * g.Radius / Math.Sqrt(2), 0);
                    Put(t, b, new RadialDimension(e, ctrPoint, 35, "", Style(doc, t)), "WELROZO_NOTES_TITLE");
                }
            }
        }
        // Because each dimension measures only one axis, these read H, L, the thickness M and the
        // gooseneck G. D skips any that measure zero.
        D(doc, t, b, true, P(left, base2 + G), P(left + L, base2 + H + G), P(left - 55, base2));
        D(doc, t, b, false, P(left, base2), P(left + L, base2 + H), P(left, base2 - 60));
        D(doc, t, b, true, P(left + W, base2 - M), P(left + W, base2), P(left + W + 25, base2));
        if (G > 0) D(doc, t, b, true, P(left + W, base2), P(left + W, base2 + G), P(left + W + 70, base2));
        Text(doc, t, b, left, bottom + 25, "T" + F(M) + "  STEEL", 12);
    }

    /// <summary>
    /// Uses the pre-selected set if there is one and clears it, so it is not used again. Otherwise
    /// it prompts; a cancelled prompt returns an empty array.
    /// </summary>
    private static ObjectId[] Selection(Editor ed, string m)
    {
        var ir = ed.SelectImplied();
        if (ir.Status == PromptStatus.OK && ir.Value.Count > 0) { ed.SetImpliedSelection(Array.Empty<ObjectId>()); return ir.Value.GetObjectIds(); }
        var r = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = m });
        return r.Status != PromptStatus.OK ? Array.Empty<ObjectId>() : r.Value.GetObjectIds();
    }

    /// <summary>
    /// kind is "infill" or "baseLoop". All selected parts are checked before anything is drawn. Any
    /// error is reported as a message, and because it is thrown before Commit, no drawing changes
    /// are kept.
    /// </summary>
    internal static void MarkComponents(string kind)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        try
        {
            var ids = Selection(doc.Editor, "Select " + (kind == "infill" ? "fabricated notch/rail infills" : "component wall stacks") + ": ");
            if (ids.Length == 0) return;
            // The infill rail offset defaults to the value saved by the previous run, or 0.42. The
            // prompt forbids zero and negatives and the check forbids 1 or more, so it lies
            // strictly between 0 and 1.
            double k = .42;
            if (kind == "infill")
            {
                var ex = LiveRecords.Read(doc.Database, Snapshot).FirstOrDefault(x => (string?)x.Attribute("key") == "wallStack");
                var o = doc.Editor.GetDouble(new PromptDoubleOptions("Notch/rail infill radial offset <" + F(Number(ex, "RailOffset", .42)) + ">: ") { DefaultValue = Number(ex, "RailOffset", .42), UseDefaultValue = true, AllowNegative = false, AllowZero = false });
                if (o.Status != PromptStatus.OK) return;
                k = o.Value;
                if (k >= 1) throw new ArgumentException("Rail offset must be < 1.");
            }
            var records = new Dictionary<string, FabGroup>();
            var missing = 0;
            using (var t = doc.Database.TransactionManager.StartTransaction())
            {
                // This transaction only reads and is never committed.
                foreach (var id in ids.Distinct())
                {
                    if (t.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                    var q = Persistence.Get(t, e, "WELROZOFabricationData");
                    if (q == null)
                    {
                        // Solids on the expected layer without fabrication data are counted. The
                        // whole command then stops rather than draw an incomplete set.
                        if (e is Solid3d && ((kind == "infill" && e.Layer.Contains("WELROZO_EXTRUSION")) || (kind == "baseLoop" && e.Layer.Contains("WELROZO_PROFILE")))) missing++;
                        continue;
                    }
                    var p = XElement.Parse(q);
                    if ((string?)p.Attribute("kind") != kind) continue;
                    // Infill geometry is scaled by the offset before hashing, so the same part
                    // drawn with another offset gets a different key.
                    if (kind == "infill") p = BendMath.ScaleGeometry(p, k);
                    if (e is Solid3d s && !StairBuilder2.MatchesMassProperties(s, p)) throw new ArgumentException("Conversion " + e.Handle + " Solid3d did not verify.");
                    // Entities with equal canonical hashes share one group. Loops are computed
                    // once per group, and each duplicate adds only its id.
                    var key = BendMath.ComputeCanonicalHash(p);
                    if (!records.TryGetValue(key, out var g))
                    {
                        g = new() { Data = p, Key = key, Loops = LoadRegionLoops(p) };
                        records.Add(key, g);
                    }
                    g.Sources.Add(id);
                }
            }
            if (missing > 0) throw new ArgumentException(missing + " matching Solid3d conversion(es) have no fabrication data.");
            if (records.Count == 0) throw new ArgumentException("No conversion.");
            var pr = doc.Editor.GetPoint("Fabrication notch/rail infill detail drawing origin: ");
            if (pr.Status != PromptStatus.OK) return;
            // The picked point is converted from the current UCS to world coordinates.
            var origin = pr.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
            LiveEngine.WithoutUpdates(() =>
            {
                using (var t = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (var L in new[] { Etch, Cut, Detail, "WELROZO_NOTES_TITLE", MarkLayer }) Persistence.Layer(doc.Database, t, L, false);
                    var snapshots = LiveRecords.Read(doc.Database, Snapshot);
                    // Saves the chosen infill offset as the default for the next run.
                    if (kind == "infill") LiveRecords.Save(doc.Database, t, Snapshot, new XElement("snapshot", new object[] { new XAttribute("key", "wallStack"), BendMath.CreateDoubleAttribute("RailOffset", k) }));
                    // New marks continue after the highest saved number for this kind: existing 1,
                    // 2 and 5 give 6, and none gives 1.
                    var next = snapshots.Where(x => (string?)x.Attribute("kind") == kind).Select(x => (int)Number(x, "markNumber")).DefaultIfEmpty(0).Max() + 1;
                    var bt = (BlockTable)t.GetObject(doc.Database.BlockTableId, OpenMode.ForWrite);
                    var mp = (BlockTableRecord)t.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                    var y = origin.Y;
                    // Ordinal key order keeps the numbering of new groups the same each time for
                    // the same selection.
                    foreach (var g in records.Values.OrderBy(v => v.Key, StringComparer.Ordinal))
                    {
                        var old = snapshots.FirstOrDefault(h => (string?)h.Attribute("key") == g.Key);
                        // A key seen in an earlier run keeps its old number; only new keys take
                        // the next number and get a saved record. The mark reads like "infill-07".
                        var mark = old == null ? next++ : (int)Number(old, "markNumber");
                        g.Mark = kind + "-" + mark.ToString("00");
                        g.Data.SetAttributeValue("label", g.Mark);
                        if (old == null) LiveRecords.Save(doc.Database, t, Snapshot, new XElement("xrecord", new[] { new XAttribute("key", g.Key), (object)new XAttribute("kind", kind), (object)new XAttribute("markNumber", mark) }));
                        // A GUID suffix keeps block names unique when the same mark is drawn
                        // again.
                        var R = new BlockTableRecord { Name = "WELROZO_FAB_MARK_" + g.Mark + "-" + Guid.NewGuid().ToString("N") };
                        bt.Add(R);
                        t.AddNewlyCreatedDBObject(R, true);
                        Flat(t, R, g.Data, g.Loops, true, doc.Database);
                        var e = Bounds(g.Loops);
                        var c = e.MinPoint.X;
                        var d = e.MaxPoint.Y;
                        Text(doc.Database, t, R, c, d + 95, g.Mark + "  REPEATS " + g.Sources.Count + "  " + (kind == "infill" ? "NOTCH/RAIL INFILL" : "WALL STACK") + "  " + F(Number(g.Data, "TypicalT")) + " MM  MATERIAL " + (string?)g.Data.Attribute("material"), 20);
                        if (kind == "infill") Text(doc.Database, t, R, c, d + 60, "NOTCH/RAIL INFILL OFF" + F(Number(g.Data, "RailOffset", 0)) + " RAD", 12);
                        else Text(doc.Database, t, R, c, d + 60, "TYP FROM STACK W" + F(Number(g.Data, "WebOffset", 0)) + " x " + F(Number(g.Data, "TypicalT", 0)) + " THK" + (BendMath.AttributeEquals(g.Data, "left") ? " LEFT" : " RIGHT"), 12);
                        // The side view is lowered 28 per hole to clear the hole dimensions Flat
                        // stacks at that spacing.
                        View(doc.Database, t, R, g.Data, c, e.MinPoint.Y - 120 - 28 * g.Data.Element("holes").Elements().Count());
                        // The manifest is a copy of the part data with label, key, source count
                        // and source handles, stored on the block reference. ExportSelectedParts
                        // reads it back from there.
                        var b = new XElement(g.Data);
                        b.SetAttributeValue("label", g.Mark);
                        b.SetAttributeValue("key", g.Key);
                        b.SetAttributeValue("sourceCount", g.Sources.Count);
                        b.Add(new XElement("sources", g.Sources.Select(z => new XElement("id", z.Handle.ToString()))));
                        // The translation maps the block point (c, d), the part's left and top, to
                        // (origin.X, y−120).
                        var sr = new BlockReference(new(origin.X - c, y - d - 120, 0), R.ObjectId);
                        Put(t, mp, sr, "WELROZO_NOTES_TITLE");
                        Persistence.Set(t, sr, Snapshot, b.ToString(SaveOptions.DisableFormatting));
                        foreach (var id in g.Sources) Persistence.Set(t, (Entity)t.GetObject(id, OpenMode.ForWrite), Registry, g.Mark);
                        // y moves down by the drawing's height plus 250. For bottom 0, top 200,
                        // Height 100 and two holes, lowest is −706 and y drops by 1156.
                        var lowest = e.MinPoint.Y - 550 - Number(g.Data, "Height", 0) - 28 * g.Data.Element("holes").Elements().Count();
                        y += lowest - d - 250;
                    }
                    t.Commit();
                }
            });
            doc.Editor.WriteMessage("Created " + records.Count + " unique wall-stack and fabricated notch/rail infill detail drawings for " + records.Values.Sum(v => v.Sources.Count) + " source Solid3d solids.");
        }
        catch (Exception ex) { doc.Editor.WriteMessage("\nConversion drawing: " + ex.Message); }
    }

    internal static void ExportSelectedParts()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        try
        {
            var ids = Selection(doc.Editor, "Select generated component fab mark blocks: ");
            if (ids.Length == 0) return;
            var marks = new List<XElement>();
            using (var t = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    if (t.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                    var manifest = Persistence.Get(t, e, Snapshot);
                    if (manifest == null) continue;
                    var p = XElement.Parse(manifest);
                    // Every source is looked up again by handle. An unresolved or erased source, a
                    // changed label, a changed hash (infill data is rescaled by the manifest's
                    // RailOffset first) or a failed mass check stops the whole export.
                    foreach (var sid in p.Element("sources").Elements())
                    {
                        ObjectId sourceId;
                        try { sourceId = LiveRecords.Resolve(doc.Database, sid.Value); }
                        catch { throw new ArgumentException("Conversion manifest sources can no longer be resolved."); }
                        if (sourceId.IsNull || sourceId.IsErased) throw new ArgumentException("Conversion manifest sources can no longer be resolved.");
                        var solid = t.GetObject(sourceId, OpenMode.ForRead) as Entity;
                        var data = solid == null ? null : Persistence.Get(t, solid, "WELROZOFabricationData");
                        if (Persistence.Get(t, solid, Registry) != (string?)p.Attribute("label")) throw new ArgumentException("Conversion source label changed.");
                        if (data == null || BendMath.ComputeCanonicalHash((string?)p.Attribute("kind") == "infill" ? BendMath.ScaleGeometry(XElement.Parse(data), Number(p, "RailOffset", 0)) : XElement.Parse(data)) != (string?)p.Attribute("key")) throw new ArgumentException("Conversion data changed.");
                        if (solid is Solid3d s && !StairBuilder2.MatchesMassProperties(s, XElement.Parse(data))) throw new ArgumentException("Conversion Solid3d verification changed.");
                    }
                    // baseLoop marks are exported only when they carry the left flag.
                    if ((string?)p.Attribute("kind") == "baseLoop" && !BendMath.AttributeEquals(p, "left")) throw new ArgumentException("Infill " + (string?)p.Attribute("label") + " has no high point; option not exported.");
                    marks.Add(p);
                }
            }
            if (marks.Count == 0) throw new ArgumentException("No valid conversion data was selected.");
            if (marks.GroupBy(m => (string?)m.Attribute("label")).Any(g => g.Count() > 1)) throw new ArgumentException("Duplicate mark keys cannot be exported.");
            using var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Select WELROZOCadWriter conversion DXF output folder" };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            // File names are label-sourceCount.dxf, for example "infill-03-4.dxf". Name
            // collisions, compared case-insensitively, and existing files are refused before any
            // file is written.
            var paths = marks.Select(m => Path.Combine(dialog.SelectedPath, (string?)m.Attribute("label") + "-" + (string?)m.Attribute("sourceCount") + ".dxf")).ToArray();
            if (paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != paths.Length) throw new ArgumentException("Generated DXF filenames collide.");
            if (paths.Any(File.Exists)) throw new ArgumentException("Refusing to overwrite an existing DXF.");
            for (var index = 0; index < marks.Count; index++)
            {
                // A fresh default database with no document behind it holds one part at a time.
                using var db = new Database(true, true);
                using (var t = db.TransactionManager.StartTransaction())
                {
                    foreach (var L in new[] { Etch, Cut, Detail, "WELROZO_NOTES_TITLE", MarkLayer }) Persistence.Layer(db, t, L, false);
                    var ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    // Geometry is rebuilt from the manifest, and Flat runs without dimensions, so
                    // the file holds only cut, hole, bend-line and label entities.
                    var loops = LoadRegionLoops(marks[index]);
                    Flat(t, ms, marks[index], loops, false, db);
                    var e = Bounds(loops);
                    // Every model space entity is shifted so the part's lower-left extent sits at
                    // the origin.
                    var m = Matrix3d.Displacement(new(-e.MinPoint.X, -e.MinPoint.Y, 0));
                    foreach (var id in ms)
                    {
                        if (t.GetObject(id, OpenMode.ForWrite) is Entity en) en.TransformBy(m);
                    }
                    db.Insunits = UnitsValue.Millimeters;
                    t.Commit();
                }
                // Written as DXF with 16 decimal places of precision in the AC1024 format.
                db.DxfOut(paths[index], 16, DwgVersion.AC1024);
            }
            doc.Editor.WriteMessage("Exported " + marks.Count + " conversion DXF files." );
        }
        catch (Exception ex) { doc.Editor.WriteMessage("\nConversion DXF export: " + ex.Message); }
    }

    /// <summary>
    /// One group per unique hash. Sources lists every selected entity with that geometry, Loops is
    /// its computed outline and Mark is assigned while drawing.
    /// </summary>
    private sealed class FabGroup { internal List<ObjectId> Sources = new(); internal XElement Data; internal string Key, Mark; internal List<List<BendMath.Vertex2>> Loops; }
}
