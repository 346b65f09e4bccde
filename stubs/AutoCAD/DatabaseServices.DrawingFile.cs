// Stand-in for AutoCAD's managed API, namespace Autodesk.AutoCAD.DatabaseServices: the drawing files behind
// Database.SaveAs/DxfOut/ReadDwgFile. The stand-in writes (and reads back) plain ASCII DXF: the model space's
// lines, circles, arcs, lightweight polylines and texts with their layer, colour and handle; other
// entities are written with their type, handle and layer only. There is no binary DWG.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DrawingFile
    {
        private static string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        public static void Write(Database db, string path)
        {
            var w = new List<string>();
            void Pair(int code, object value) { w.Add(code.ToString(CultureInfo.InvariantCulture)); w.Add(value is double d ? F(d) : Convert.ToString(value, CultureInfo.InvariantCulture)); }
            void Point(int code, Point3d p) { Pair(code, p.X); Pair(code + 10, p.Y); Pair(code + 20, p.Z); }
            Pair(0, "SECTION"); Pair(2, "HEADER"); Pair(9, "$INSUNITS"); Pair(70, (int)db.Insunits); Pair(0, "ENDSEC");
            Pair(0, "SECTION"); Pair(2, "TABLES"); Pair(0, "TABLE"); Pair(2, "LAYER");
            foreach (ObjectId id in (LayerTable)db.LayerTableId.Slot.Object)
            {
                var l = (LayerTableRecord)id.Slot.Object;
                Pair(0, "LAYER"); Pair(2, l.Name); Pair(62, (int)(l.IsOff ? -Math.Abs(l.Color.ColorIndex) : l.Color.ColorIndex)); Pair(70, l.IsFrozen ? 1 : 0);
            }
            Pair(0, "ENDTAB"); Pair(0, "ENDSEC");
            Pair(0, "SECTION"); Pair(2, "ENTITIES");
            var ms = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(db).Slot.Object;
            foreach (ObjectId id in ms)
            {
                var e = (Entity)id.Slot.Object;
                Pair(0, e.DxfName); Pair(5, e.Handle.ToString()); Pair(8, e.Layer); Pair(62, (int)e.ColorIndex);
                switch (e)
                {
                    case Line l: Point(10, l.StartPoint); Point(11, l.EndPoint); break;
                    case Circle c: Point(10, c.Center); Pair(40, c.Radius); Point(210, new Point3d(c.Normal.X, c.Normal.Y, c.Normal.Z)); break;
                    case Arc a: Point(10, a.Center); Pair(40, a.Radius); Pair(50, a.StartAngle * 180 / Math.PI); Pair(51, a.EndAngle * 180 / Math.PI); Point(210, new Point3d(a.Normal.X, a.Normal.Y, a.Normal.Z)); break;
                    case Polyline p:
                        Pair(90, p.NumberOfVertices); Pair(70, p.Closed ? 1 : 0); Pair(38, p.Elevation);
                        for (int i = 0; i < p.NumberOfVertices; i++) { var v = p.GetPoint2dAt(i); Pair(10, v.X); Pair(20, v.Y); if (p.GetBulgeAt(i) != 0) Pair(42, p.GetBulgeAt(i)); }
                        Point(210, new Point3d(p.Normal.X, p.Normal.Y, p.Normal.Z)); break;
                    case DBText t: Point(10, t.Position); Pair(40, t.Height); Pair(1, t.TextString); Pair(50, t.Rotation * 180 / Math.PI); break;
                }
            }
            Pair(0, "ENDSEC"); Pair(0, "EOF");
            File.WriteAllLines(path, w);
        }

        public static void Read(Database db, string path)
        {
            var lines = File.ReadAllLines(path);
            var pairs = new List<(int Code, string Value)>();
            // Reads lines in code/value pairs: an odd trailing line is dropped, and a code that is
            // not an integer throws InvalidInput. Only files in the Write layout are expected.
            for (int i = 0; i + 1 < lines.Length; i += 2)
                if (int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code)) pairs.Add((code, lines[i + 1].Trim()));
                else throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
            var layers = (LayerTable)db.LayerTableId.Slot.Object;
            var ms = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(db).Slot.Object;
            bool inEntities = false;
            for (int i = 0; i < pairs.Count; i++)
            {
                if (pairs[i].Code != 0) continue;
                string type = pairs[i].Value;
                var group = new List<(int Code, string Value)>();
                for (int j = i + 1; j < pairs.Count && pairs[j].Code != 0; j++) group.Add(pairs[j]);
                double D(int c, double def = 0) => group.Where(g => g.Code == c).Select(g => double.Parse(g.Value, CultureInfo.InvariantCulture)).DefaultIfEmpty(def).First();
                string S(int c) => group.Where(g => g.Code == c).Select(g => g.Value).FirstOrDefault();
                Point3d P(int c) => new Point3d(D(c), D(c + 10), D(c + 20));
                Vector3d N() => new Vector3d(D(210), D(220), D(230, 1));
                if (type == "SECTION") { inEntities = S(2) == "ENTITIES"; continue; }
                if (type == "LAYER" && !inEntities)
                {
                    var name = S(2);
                    if (name != null && !layers.Has(name))
                    {
                        int colour = (int)D(62, 7);
                        layers.Add(new LayerTableRecord { Name = name, Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)Math.Abs(colour)), IsOff = colour < 0 });
                    }
                    continue;
                }
                if (!inEntities) continue;
                Entity e = null;
                switch (type)
                {
                    case "LINE": e = new Line(P(10), P(11)); break;
                    case "CIRCLE": e = new Circle(P(10), N(), D(40)); break;
                    case "ARC": e = new Arc(P(10), N(), D(40), D(50) * Math.PI / 180, D(51) * Math.PI / 180); break;
                    case "TEXT": e = new DBText { Position = P(10), Height = D(40), TextString = S(1) ?? "", Rotation = D(50) * Math.PI / 180 }; break;
                    case "LWPOLYLINE":
                        var pl = new Polyline { Closed = ((int)D(70) & 1) == 1, Elevation = D(38), Normal = N() };
                        for (int k = 0; k < group.Count; k++)
                            if (group[k].Code == 10)
                            {
                                double x = double.Parse(group[k].Value, CultureInfo.InvariantCulture), y = 0, bulge = 0;
                                for (int m = k + 1; m < group.Count && group[m].Code != 10; m++)
                                {
                                    if (group[m].Code == 20) y = double.Parse(group[m].Value, CultureInfo.InvariantCulture);
                                    if (group[m].Code == 42) bulge = double.Parse(group[m].Value, CultureInfo.InvariantCulture);
                                }
                                pl.AddVertexAt(pl.NumberOfVertices, new Point2d(x, y), bulge, 0, 0);
                            }
                        e = pl; break;
                }
                if (e == null) continue;
                e.Layer = S(8) ?? "0";
                if (!layers.Has(e.Layer)) layers.Add(new LayerTableRecord { Name = e.Layer });
                e.ColorIndex = (short)D(62, 256);
                // AppendEntity gives each read entity a fresh handle and the written group-5
                // handles are not read back, whereas AutoCAD keeps an object's handle across
                // saving and reading a DWG.
                ms.AppendEntity(e);
                e.IsNewObject = false; e.IsWriteEnabled = false;
            }
        }
    }
}
