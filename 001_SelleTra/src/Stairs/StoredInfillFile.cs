namespace Stairs;

using System.Drawing;
using Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// The drawing of a saved infill pattern (the file IxteRo.Store.SaveInfill writes), read for a
/// preview: its curves as point runs and the size of their extents.
/// </summary>
internal sealed class StoredInfillFile
{
    public readonly List<PointF[]> Outlines = new();
    public double MinX, MinY, Width, Height;

    public string Dimensions => Width.ToString("0.#") + " x " + Height.ToString("0.#") + " mm";

    public static StoredInfillFile Load(string path)
    {
        var result = new StoredInfillFile();
        using (var source = new Database(false, true))
        {
            source.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
            source.CloseInput(true);
            using var transaction = source.TransactionManager.StartTransaction();
            var space = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(source), OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is not Curve curve) continue;
                // Polylines get 16 samples per segment so their vertices are among them; other
                // curves 64 over their whole parameter range, and lines just their two ends.
                int count = curve is Line ? 1 : curve is Polyline polyline ? 16 * Math.Max(1, (int)Math.Round(curve.EndParam - curve.StartParam)) : 64;
                var points = new PointF[count + 1];
                for (int k = 0; k <= count; k++)
                {
                    var p = curve.GetPointAtParameter(curve.StartParam + (curve.EndParam - curve.StartParam) * k / count);
                    points[k] = new PointF((float)p.X, (float)p.Y);
                }
                result.Outlines.Add(points);
            }
            transaction.Commit();
        }
        if (result.Outlines.Count == 0) throw new ArgumentException("The infill file holds no curves to preview.");
        var all = result.Outlines.SelectMany(static o => o).ToList();
        result.MinX = all.Min(static p => p.X); result.MinY = all.Min(static p => p.Y);
        result.Width = all.Max(static p => p.X) - result.MinX; result.Height = all.Max(static p => p.Y) - result.MinY;
        return result;
    }
}
