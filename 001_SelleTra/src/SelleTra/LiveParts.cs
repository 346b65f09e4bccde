/*
 * Tags AutoCAD solids and cut-layer block references with an XML identity record holding an id,
 * owner, layer, occurrence count, material category, handle and placement frame. For each tagged
 * solid it also keeps a cloned baseline copy in a block definition named from a hash of the id.
 * Stamp writes these records after geometry is built. Current later gathers tagged model-space
 * solids by id, while Baseline and LocalBounds read the stored copy back. Frame builds the
 * placement matrix that all of these use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Licensing;
using Stairs;

namespace SelleTra;

public static class LiveParts
{
    public const string Tag = "WELROZOLivePartIdentity";

    public static Matrix3d Frame(Point3d origin, Vector3d x)
    {
        // Z is dropped so the frame only turns about world Z, and Y is Z cross X; for X=(1,0,0)
        // that gives Y=(0,1,0), a right-handed frame that stays vertical.
        x = new Vector3d(x.X, x.Y, 0).GetNormal();
        return Matrix3d.AlignCoordinateSystem(
            Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
            origin, x, Vector3d.ZAxis.CrossProduct(x), Vector3d.ZAxis);
    }

    public static Matrix3d RecordFrame(Database db, XElement record)
    {
        // A record with a set attribute takes its frame from the stair model: the plan start point
        // at the model's base height, facing along the plan tangent at 0.
        if (record.Attribute("set") != null)
        {
            var set = Workflow.ReadSet(db, (string)record.Attribute("set"));
            using var model = Workflow.ReadModel(db, set);
            return Frame(new Point3d(model.Plan.Start.X, model.Plan.Start.Y, model.BaseZ), model.Plan.Tangent(0));
        }

        var cut = record.Element("cut"); double rad;
        // A path value is stored 90 degrees off a heading, so path 90 becomes 0 degrees (the X
        // axis), while angle is used as given.
        rad = cut != null && cut.Attribute("path") != null
            ? Workflow.ReadDouble(cut, "path", 0) - 90 : Workflow.ReadDouble(cut, "angle", 0);
        rad *= Math.PI / 180;
        // The cut's depth is added to the record's z.
        return Frame(new Point3d(
            Workflow.ReadDouble(record, "x", 0), Workflow.ReadDouble(record, "y", 0),
            Workflow.ReadDouble(record, "z", 0) + Workflow.ReadDouble(cut, "depth", 0)),
            new Vector3d(Math.Cos(rad), Math.Sin(rad), 0));
    }

    public static XElement Data(Transaction tr, Entity e)
    {
        var text = Persistence.Get(tr, e, "data");
        if (text == null) return null;
        var value = XElement.Parse(text);
        // Data whose stored handle differs from this entity's handle yields null, so a record that
        // ends up on another entity is ignored.
        return (string)value.Attribute("handle") == e.Handle.ToString() ? value : null;
    }

    /// <summary>
    /// Rebuilds the frame Stamp saved; a missing direction defaults to the X axis.
    /// </summary>
    public static Matrix3d Matrix(XElement data) => Frame(
        new Point3d(Workflow.ReadDouble(data, "ox", 0), Workflow.ReadDouble(data, "oy", 0), Workflow.ReadDouble(data, "oz", 0)),
        new Vector3d(Workflow.ReadDouble(data, "dx", 1), Workflow.ReadDouble(data, "dy", 0), 0));

    private static string BaselineBlockName(string id)
    {
        using var sha = SHA256.Create();
        // The first 24 hex digits of the id's SHA-256 give a fixed name, so one id always maps to
        // the same block.
        return $"WELROZO-{BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(id))).Replace("-", "").Substring(0, 24)}";
    }

    private static void SaveBaseline(Database db, Transaction tr, Solid3d solid, XElement data)
    {
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var name = BaselineBlockName((string)data.Attribute("id"));
        BlockTableRecord block;
        // An existing block is emptied first, so it ends up holding only the new copy.
        if (table.Has(name))
        {
            block = (BlockTableRecord)tr.GetObject(table[name], OpenMode.ForWrite);
            foreach (ObjectId id in block)
            {
                tr.GetObject(id, OpenMode.ForWrite).Erase();
            }
        }
        else
        {
            if (!table.IsWriteEnabled) table.UpgradeOpen();
            block = new BlockTableRecord { Name = name };
            table.Add(block);
            tr.AddNewlyCreatedDBObject(block, true);
        }
        var copy = (Solid3d)solid.Clone();
        block.AppendEntity(copy);
        tr.AddNewlyCreatedDBObject(copy, true);
        // The block name is recorded in the data, which is then written onto the live solid, not
        // the copy.
        data.SetAttributeValue("baseline", name);
        Persistence.Set(tr, solid, "data", data.ToString(SaveOptions.DisableFormatting));
    }

    public static void Stamp(Database db, Transaction tr, List<Entity> items, List<string> layers,
        string owner, Matrix3d frame)
    {
        var origin = Point3d.Origin.TransformBy(frame);
        var axis = Vector3d.XAxis.TransformBy(frame);
        var registry = AdvanceConversionRegistry.Read(db);
        var seen = new Dictionary<string, int>();
        for (var i = 0; i < items.Count; i++)
        {
            var solid = items[i] as Solid3d;
            // Only solids and block references on layers ending in _CUT are stamped; skipped items
            // still keep items and layers aligned by index.
            if (!(solid != null || (items[i] is BlockReference && layers[i].EndsWith("_CUT"))))
            {
                continue;
            }

            var entity = items[i]; var layer = layers[i];
            // n counts earlier stamped items on the same layer, so two solids on layer A get ids
            // ending A:0 and A:1.
            var n = seen.TryGetValue(layer, out var value) ? value : 0;
            seen[layer] = n + 1;
            // total counts every eligible item on this layer in the whole list, so all of them
            // carry the same occurrence value.
            var total = items.Where((s, j) => (s is Solid3d || (s is BlockReference && layers[j].EndsWith("_CUT"))) && layers[j] == layer).Count();
            var data = new XElement("welrozoLivePart",
                new XAttribute("id", owner + ":" + layer + ":" + n), new XAttribute("owner", owner),
                new XAttribute("layer", layer), new XAttribute("occurrence", total),
                new XAttribute("material", PlateFitter.ClassifyCategory(layer)),
                new XAttribute("handle", entity.Handle.ToString()),
                new XAttribute("ox", origin.X), new XAttribute("oy", origin.Y), new XAttribute("oz", origin.Z),
                new XAttribute("dx", axis.X), new XAttribute("dy", axis.Y));
            StairBuilder2.PersistStair(tr, entity, owner);

            // Only solids get a baseline block; block references just get the data attached.
            if (solid != null)
            {
                SaveBaseline(db, tr, solid, data);
            }
            else
            {
                Persistence.Set(tr, entity, "data", data.ToString(SaveOptions.DisableFormatting));
            }
            // The registry is read once before the loop and applied to each entity after its data
            // is stored.
            AdvanceConversionRegistry.Apply(db, tr, entity, data, registry);
        }
    }

    public static Dictionary<string, Tuple<Solid3d, XElement>> Current(Database db, Transaction tr)
    {
        var result = new Dictionary<string, Tuple<Solid3d, XElement>>();
        var t = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(t[BlockTableRecord.ModelSpace], OpenMode.ForRead))
        {
            var solid = tr.GetObject(id, OpenMode.ForRead) as Solid3d; if (solid == null) continue;

            var identity = Data(tr, solid);
            // When two solids share an id, the later one in model space replaces the earlier one.
            if (identity != null) result[(string)identity.Attribute("id")] = Tuple.Create(solid, identity);
        }
        return result;
    }

    public static Solid3d Baseline(Database db, Transaction tr, XElement data)
    {
        var t = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var name = (string)data.Attribute("baseline");
        if (name == null || !t.Has(name)) throw new ArgumentException("Live part baseline missing");
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(t[name], OpenMode.ForRead))
        {
            var source = tr.GetObject(id, OpenMode.ForRead) as Solid3d;
            // Returns a clone of the first solid found; the caller owns it and must dispose it.
            if (source != null) return (Solid3d)source.Clone();
        }
        throw new ArgumentException("Live part baseline empty");
    }

    public static Extents3d LocalBounds(Database db, Transaction tr, XElement data)
    {
        using var source = Baseline(db, tr, data);
        // Applying the inverse frame moves the baseline into part-local coordinates, so the
        // extents are measured from the stamped origin and direction.
        source.TransformBy(Matrix(data).Inverse());
        return source.GeometricExtents;
    }

    public static void RefreshRailBases(Database db, string owner = null)
    {
        using var tr = db.TransactionManager.StartTransaction();
        foreach (var entry in Current(db, tr).Values)
        {
            // Only solids on layer OS_35 are refreshed, optionally limited to one owner.
            if (entry.Item1.Layer != "OS_35")
            {
                continue;
            }

            if (owner != null && (string)entry.Item2.Attribute("owner") != owner)
            {
                continue;
            }

            // Current opened the solid for read, so it must be upgraded before SaveBaseline writes
            // its data.
            entry.Item1.UpgradeOpen(); SaveBaseline(db, tr, entry.Item1, entry.Item2);
        }
        tr.Commit();
    }
}
