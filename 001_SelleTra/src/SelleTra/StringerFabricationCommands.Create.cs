/*
 * Implements three AutoCAD commands for stringer fabrication parts. Create checks a picked outline
 * polyline and a nested closed profile, builds a flattened saw blank from the outline, and lays
 * out the profile, the blank, its edge constructions and title texts below a picked point. All of
 * this happens in one transaction, so nothing is kept unless every step succeeds. The blank is
 * tagged with a fabrication key that BatchDxf reads back to name and validate DXF exports. Dxf and
 * BatchDxf export through ExportOne, and both require a drawing that is saved to disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using Acad = Autodesk.AutoCAD.ApplicationServices.Application;
using DB = Autodesk.AutoCAD.DatabaseServices;
using WinForms = System.Windows.Forms;
using Licensing;
using UiText;
using UiText.Common.Text;

namespace SelleTra;

public partial class StringerFabricationCommands
{
    /// <summary>
    /// Runs the checks and prompts in a fixed order: boundary pick, nested profile pick, part
    /// options, then insertion point. Any cancel or failed check returns before the write
    /// transaction starts, so nothing is drawn.
    /// </summary>
    [CommandMethod("JSDFABCREATE")]
    public void Create()
    {
        // The context carries the document, the active transaction, the target block, the layer,
        // the add delegate and the title height. AddToBlock and AddTitleText use this shared state
        // later.
        var context = new CreateContext();
        if (!LicenseManager.CheckLicense()) return;

        var doc = context.doc = Acad.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var ed = doc.Editor;
        ed.WriteMessage(Language.SelleTraStringerFabricationCommandsCreate01);

        var eo = new PromptEntityOptions(Language.SelleTraStringerFabricationCommandsCreate02);
        eo.SetRejectMessage(Language.SelleTraStringerFabricationCommandsCreate03);
        eo.AddAllowedClass(typeof(DB.Polyline), true);
        // The second argument to AddAllowedClass is an exact-match flag, so only the Polyline
        // class itself can be picked.
        var boundary = ed.GetEntity(eo);
        if (boundary.Status != PromptStatus.OK) return;

        // This short read-only transaction is disposed without a commit and only inspects the
        // boundary.
        using (var probe = doc.Database.TransactionManager.StartTransaction())
        {
            var pl = (DB.Polyline)probe.GetObject(boundary.ObjectId, DB.OpenMode.ForRead);
            // The command refuses a boundary that already has a value stored under this key.
            if (Workflow.Get(probe, pl, Language.SelleTraStringerFabricationCommandsCreate04) is not null)
            {
                ed.WriteMessage(Language.SelleTraStringerFabricationCommandsCreate05);
                return;
            }
        }

        // A nested pick can reach an entity inside a block reference. Its Transform is applied to
        // the clone later so that the profile ends up in world coordinates.
        var nested = ed.GetNestedEntity(new PromptNestedEntityOptions(Language.SelleTraStringerFabricationCommandsCreate06));
        if (nested.Status != PromptStatus.OK) return;
        // Picking the boundary again as the profile is rejected.
        if (nested.ObjectId == boundary.ObjectId)
        {
            ed.WriteMessage(Language.SelleTraStringerFabricationCommandsCreate07);
            return;
        }

        bool curveHasArcs;
        using (var probe = doc.Database.TransactionManager.StartTransaction())
        {
            // The profile must be a closed Polyline. Whether it contains arcs is recorded here and
            // passed to FabPartOptions.
            var curve = probe.GetObject(nested.ObjectId, DB.OpenMode.ForRead) as DB.Polyline;
            if (curve is null || !curve.Closed)
            {
                ed.WriteMessage(Language.SelleTraStringerFabricationCommandsCreate08);
                return;
            }
            curveHasArcs = HasArcs(curve);
        }

        // FabPartOptions returns false when the user cancels. Its first two outputs are discarded
        // here.
        if (!FabPartOptions(Language.SelleTraStringerFabricationCommandsCreate09, boundary.ObjectId,
            curveHasArcs, false, false, out _, out _, out var side, out var index, out var thickness, out var quantity, out var startExtension, out var endExtension))
            return;

        // The picked point becomes the top-left anchor of the whole layout.
        var endPt = ed.GetPoint(Language.SelleTraStringerFabricationCommandsCreate0a);
        if (endPt.Status != PromptStatus.OK) return;

        // The transaction is stored in the context so the add helpers can use it. The finally
        // block disposes it, so every return before Commit discards all changes.
        var tr = context.ActiveTransaction = doc.Database.TransactionManager.StartTransaction();
        try
        {
            // The clone is not in the database and is disposed when this scope ends. The transform
            // moves it from block space into world space.
            using var viewCurve = (DB.Polyline)((DB.Polyline)tr.GetObject(nested.ObjectId, DB.OpenMode.ForRead)).Clone();
            viewCurve.TransformBy(nested.Transform);
            // Elevation is zeroed only when the normal is +Z. A tilted profile keeps its elevation
            // and then fails ValidFlatOutline.
            if (IsPositiveZNormal(viewCurve.Normal)) viewCurve.Elevation = 0;

            var outline = tr.GetObject(boundary.ObjectId, DB.OpenMode.ForRead) as DB.Polyline;
            // Both shapes must be closed, flat at zero elevation, have a +Z normal and have real
            // area. The outline may be null from the cast, and the check handles that.
            if (!ValidFlatOutline(viewCurve) || !ValidFlatOutline(outline))
            {
                ed.WriteMessage(Language.SelleTraStringerFabricationCommandsCreate0b);
                return;
            }
            // An outline that already lies on the SawBlank layer is a generated blank, not a
            // source outline.
            if (outline!.Layer == Layers.SawBlank)
            {
                ed.WriteMessage(Language.SelleTraStringerFabricationCommandsCreate0c);
                return;
            }
            if (IsLinkedSaw(tr, outline))
            {
                ed.WriteMessage(Language.SelleTraStringerFabricationCommandsCreate0d);
                return;
            }
            // Creation is blocked while RequiredSplits reports any split for the outline.
            if (RequiredSplits(doc.Database, tr, outline).Count > 0)
            {
                ed.WriteMessage(Language.SelleTraStringerFabricationCommandsCreate0e);
                return;
            }
            // When ViewedBlank returns null it explains why through blankReason. The blank and the
            // edgeConstruction entities are not yet in the database, so this method owns them.
            var viewedBlank = ViewedBlank(outline, startExtension, endExtension, UphillLeft(tr, outline), out var edgeConstruction, out var blankReason);
            if (viewedBlank is null)
            {
                ed.WriteMessage(Language.SelleTraStringerFabricationCommandsCreate0f + blankReason);
                return;
            }

            var baseEntity = viewCurve.GeometricExtents;
            var blankEntity = viewedBlank.GeometricExtents;
            // When the user declines the oversize warning, the blank and the constructions are
            // disposed by hand, because they were never added to the database.
            if (!ConfirmOversize(BedWarning(blankEntity), Language.SelleTraStringerFabricationCommandsCreate10))
            {
                viewedBlank.Dispose();
                foreach (var construction in edgeConstruction) construction.Dispose();
                return;
            }
            var baseWidth = baseEntity.MaxPoint.X - baseEntity.MinPoint.X;
            var baseHeight = baseEntity.MaxPoint.Y - baseEntity.MinPoint.Y;
            var blankWidth = blankEntity.MaxPoint.X - blankEntity.MinPoint.X;
            var blankHeight = blankEntity.MaxPoint.Y - blankEntity.MinPoint.Y;
            // The gap is a quarter of the taller drawing, with a floor of 100. For heights 300 and
            // 600 it is max(100, 150) = 150.
            var gap = Math.Max(100.0, Math.Max(baseHeight, blankHeight) * 0.25);
            // Title height is the wider drawing divided by 80, clamped to 10..35. A width of 2000
            // gives 25, 400 gives 10 and 4000 gives 35.
            context.titleHeight = Math.Max(10.0, Math.Min(35.0, Math.Max(baseWidth, blankWidth) / 80.0));
            var left = endPt.Value.X;
            // The profile sits two title heights below the pick point, and the blank sits below
            // the profile with the gap between them. For pick Y 0, title height 25, base height
            // 300 and gap 150: baseTop is -50 and blankTop is -550.
            var baseTop = endPt.Value.Y - 2 * context.titleHeight;
            var blankTop = baseTop - baseHeight - gap - 2 * context.titleHeight;
            context.block = (DB.BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, DB.OpenMode.ForWrite);
            // The header is the side followed by the formatted index, the same pattern DxfName and
            // BatchDxf use.
            var header = side + index.ToString(UiText.Common.Text.Language.DefaultForMat0200Number0200, CultureInfo.InvariantCulture);

            // overview: the outline moved to start at `end`, growing rightwards from it
            context.layer = Layers.StringerSaw;
            EnsureLayer(tr, doc.Database, context.layer);
            context.add = context.AddToBlock;
            // A clone of the profile is added to the drawing, because viewCurve itself is disposed
            // by its using declaration.
            var curveOverview = (DB.Polyline)viewCurve.Clone();
            // Moves the top-left corner of the profile's extents onto (left, baseTop).
            var translateCurveOverview = Matrix3d.Displacement(new Vector3d(
                left - baseEntity.MinPoint.X,
                baseTop - baseEntity.MaxPoint.Y, 0));
            curveOverview.TransformBy(translateCurveOverview);
            context.add(curveOverview);

            // The same displacement is applied to the blank and to every construction, so they
            // stay aligned with each other.
            var viewTransform = Matrix3d.Displacement(new Vector3d(
                left - blankEntity.MinPoint.X,
                blankTop - blankEntity.MaxPoint.Y, 0));
            EnsureLayer(tr, doc.Database, Layers.SawBlank);
            EnsureLayer(tr, doc.Database, Layers.WeldMark);
            viewedBlank.TransformBy(viewTransform);
            context.add(viewedBlank);
            // The layer is assigned after the blank is added to the block.
            viewedBlank.Layer = Layers.SawBlank;

            StampView(tr, outline, viewedBlank);
            // The key written here is what BatchDxf reads back through ReadFabMark to build file
            // names.
            Persistence.Set(tr, viewedBlank, Persistence.StringerFabMark,
                new SplitPart
                {
                    Side = side,
                    Number = index,
                    Thickness = thickness,
                    Quantity = quantity
                }.BuildKey());

            foreach (var construction in edgeConstruction)
            {
                construction.TransformBy(viewTransform);
                context.add(construction);
                construction.Layer = Layers.WeldMark;
                construction.ColorIndex = 4;
                // Each construction stores the blank's handle as a link. The blank already has a
                // handle because it was added to the database above.
                Persistence.Set(tr, construction, Persistence.StringerFabLink, viewedBlank.Handle.ToString());
            }

            Action<string, double, double> title = context.AddTitleText;
            // The first title sits one title height below the pick point, above the profile. The
            // remaining titles stack below the blank at 2, 3.5 and 5 title heights.
            title(Language.SelleTraStringerFabricationCommandsCreate11, left, endPt.Value.Y - context.titleHeight);
            title(Language.SelleTraStringerFabricationCommandsCreate12 + blankWidth.ToString(StringTable.GetString346(), CultureInfo.InvariantCulture) +
                StringTable.GetString347(), left, blankTop - blankHeight - 2 * context.titleHeight);
            title(Language.SelleTraStringerFabricationCommandsCreate14 + blankHeight.ToString(StringTable.GetString346(), CultureInfo.InvariantCulture) +
                StringTable.GetString347(), left, blankTop - blankHeight - 3.5 * context.titleHeight);
            title(header + Language.SelleTraStringerFabricationCommandsCreate16 + thickness.ToString(StringTable.GetCachedString521(), CultureInfo.InvariantCulture) +
                Language.SelleTraStringerFabricationCommandsCreate19 + quantity.ToString() + Language.SelleTraStringerFabricationCommandsCreate1a,
                left, blankTop - blankHeight - 5 * context.titleHeight);

            // Commit happens only after every entity, tag and title has been added.
            tr.Commit();
            ed.WriteMessage(Language.SelleTraStringerFabricationCommandsCreate1b);
        }
        finally
        {
            tr?.Dispose();
        }
    }

    /// <summary>
    /// Returns true as soon as any vertex has a bulge whose magnitude exceeds 1e-9, meaning that
    /// segment is an arc.
    /// </summary>
    static bool HasArcs(DB.Polyline pl)
    {
        for (var i = 0; i < pl.NumberOfVertices; i++)
            if (Math.Abs(pl.GetBulgeAt(i)) > 1e-9) return true;
        return false;
    }
    /// <summary>
    /// Compares the squared distance from the normal to (0,0,1) with 1e-12, which means the
    /// distance is at most 1e-6.
    /// </summary>
    static bool IsPositiveZNormal(Vector3d normal)
    {
        var dx = normal.X;
        var dy = normal.Y;
        var dz = normal.Z - 1;
        return dx * dx + dy * dy + dz * dz <= 1e-12;
    }
    /// <summary>
    /// Accepts null without throwing. It requires a closed shape, at least 3 vertices, elevation
    /// within 1e-6 of zero, a +Z normal and an area above 1e-4.
    /// </summary>
    static bool ValidFlatOutline(DB.Polyline? pl)
        => pl is not null && pl.Closed && pl.NumberOfVertices >= 3 &&
           Math.Abs(pl.Elevation) < 1e-6 && IsPositiveZNormal(pl.Normal) && pl.Area > 1e-4;

    #region Helpers

    /// <summary>
    /// Opens the layer table for read and upgrades it only when the layer is missing. An existing
    /// layer is left as is, so the saved colour is applied only to new layers.
    /// </summary>
    static void EnsureLayer(DB.Transaction tr, DB.Database db, string name)
    {
        var table = (DB.LayerTable)tr.GetObject(db.LayerTableId, DB.OpenMode.ForRead);
        if (table.Has(name)) return;
        table.UpgradeOpen();
        var record = new DB.LayerTableRecord { Name = name };
        LayerColours.ApplySavedColour(record);
        table.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>
    /// Returns false on cancel. It returns true with an empty array when the keyword prompt ends
    /// with any other non-OK status, such as the empty reply that AllowNone permits, or when the
    /// skip keyword is chosen. A failed selection returns false.
    /// </summary>
    static bool SelectEtches(Editor ed, string prompt, out DB.ObjectId[] ids)
    {
        ids = Array.Empty<DB.ObjectId>();
        var choice = new PromptKeywordOptions(StringTable.GetCachedString447() + prompt + Language.SelleTraStringerFabricationCommandsSelectEtches01, Language.SelleTraStringerFabricationCommandsSelectEtches02)
        { AllowNone = true };
        var keyword = ed.GetKeywords(choice);
        if (keyword.Status == PromptStatus.Cancel) return false;
        if (keyword.Status != PromptStatus.OK || keyword.StringResult == Language.SelleTraStringerFabricationCommandsSelectEtches03) return true;

        var sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = Language.SelleTraStringerFabricationCommandsSelectEtches04 });
        if (sel.Status != PromptStatus.OK) return false;
        ids = sel.Value.GetObjectIds();
        return true;
    }

    static bool IsEtchEntity(DB.Entity entity)
        => entity.Layer != Layers.Etch && entity is DB.Line or DB.Arc or DB.Circle or DB.Polyline;

    /// <summary>
    /// Builds a fresh entity instead of cloning the original. Polylines are rebuilt vertex by
    /// vertex with their normal, elevation, closed flag and bulges but zero widths. Lines, arcs and
    /// circles are rebuilt from their geometry, and any other type throws an ArgumentException.
    /// </summary>
    static void AddClone(DB.Transaction targetTr, DB.BlockTableRecord targetSpace,
        DB.Entity original, string layer, Vector3d offset)
    {
        DB.Entity copy;
        if (original is DB.Polyline p)
        {
            var flat = new DB.Polyline { Normal = p.Normal, Elevation = p.Elevation, Closed = p.Closed };
            for (var i = 0; i < p.NumberOfVertices; i++)
                flat.AddVertexAt(i, p.GetPoint2dAt(i), p.GetBulgeAt(i), 0, 0);
            copy = flat;
        }
        else
        {
            copy = original switch
            {
                DB.Line l => new DB.Line(l.StartPoint, l.EndPoint),
                DB.Arc a => new DB.Arc(a.Center, a.Normal, a.Radius, a.StartAngle, a.EndAngle),
                DB.Circle c => new DB.Circle(c.Center, c.Normal, c.Radius),
                _ => throw new ArgumentException(Language.SelleTraStringerFabricationCommandsAddClone02)
            };
        }
        // Defaults come from the target database. The copy is then moved by the offset and, after
        // it is appended, given the requested layer.
        copy.SetDatabaseDefaults(targetSpace.Database);
        copy.TransformBy(Matrix3d.Displacement(offset));

        targetSpace.AppendEntity(copy);
        targetTr.AddNewlyCreatedDBObject(copy, true);
        copy.Layer = layer;
    }
    #endregion

    /// <summary>
    /// Needs a drawing file that exists on disk, because the DXF folder is derived from its
    /// directory.
    /// </summary>
    [CommandMethod("JSDFABDXF")]
    public void Dxf()
    {
        if (!LicenseManager.CheckLicense()) return;
        var doc = Acad.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var ed = doc.Editor;
        if (string.IsNullOrWhiteSpace(doc.Database.Filename)
            || !File.Exists(doc.Database.Filename))
        {
            ed.WriteMessage(Language.SelleTraStringerFabricationCommandsDxf01);
            return;
        }

        var eo = new PromptEntityOptions(Language.SelleTraStringerFabricationCommandsDxf02);
        eo.SetRejectMessage(Language.SelleTraStringerFabricationCommandsDxf03);
        eo.AddAllowedClass(typeof(DB.Polyline), true);
        var pick = ed.GetEntity(eo);
        if (pick.Status != PromptStatus.OK) return;

        // Unlike BatchDxf, this call passes false for both flags and no folder.
        ExportOne(doc, pick.ObjectId, false, false, null);
    }

    /// <summary>
    /// The name is built from the side, index, thickness and quantity stored in the fabrication
    /// mark, so two parts that share all four values get the same name.
    /// </summary>
    static string DxfName(string side, int index, double thickness, int quantity)
        => side + index.ToString(UiText.Common.Text.Language.DefaultForMat0200Number0200, CultureInfo.InvariantCulture) + StringTable.GetString7() +
           thickness.ToString(StringTable.GetCachedString521(), CultureInfo.InvariantCulture) + Language.SelleTraStringerFabricationCommandsDxfName01 + quantity.ToString(CultureInfo.InvariantCulture) + Language.SelleTraStringerFabricationCommandsDxfName02;

    /// <summary>
    /// The folder is two subfolders under the drawing's directory. Callers have already checked
    /// that the drawing file exists, so the directory name is not null.
    /// </summary>
    static string DxfFolder(DB.Database db)
        => Path.Combine(Path.GetDirectoryName(db.Filename)!, Language.SelleTraStringerFabricationCommandsDxfFolder01, StringTable.GetString782());

    [CommandMethod("JSDFABBATCHDXF")]
    public void BatchDxf()
    {
        if (!LicenseManager.CheckLicense()) return;
        var doc = Acad.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var ed = doc.Editor;
        if (string.IsNullOrWhiteSpace(doc.Database.Filename)
            || !File.Exists(doc.Database.Filename))
        {
            ed.WriteMessage(Language.SelleTraStringerFabricationCommandsDxf01);
            return;
        }

        // The selection is filtered by the DXF start code. Only Polylines pass the per-entity
        // checks below.
        var sel = ed.GetSelection(
            new PromptSelectionOptions { MessageForAdding = Language.SelleTraStringerFabricationCommandsBatchDxf02 },
            new SelectionFilter(new[] { new DB.TypedValue((int)DB.DxfCode.Start, Language.Text) }));
        if (sel.Status != PromptStatus.OK) return;

        var group = new List<Tuple<DB.ObjectId, string, string>>();
        int notFab = 0, oldLabels = 0, oversize = 0;

        using (var probe = doc.Database.TransactionManager.StartTransaction())
        {
            // Distinct guards against the same object being counted twice.
            foreach (var id in sel.Value.GetObjectIds().Distinct())
            {
                var pl = probe.GetObject(id, DB.OpenMode.ForRead) as DB.Polyline;
                // An entity is counted as not fabricated unless it is a valid flat outline on the
                // SawBlank layer with a readable fabrication mark.
                if (!ValidFlatOutline(pl) || pl!.Layer != Layers.SawBlank ||
                    !ReadFabMark(Workflow.Get(probe, pl, Persistence.StringerFabMark), out var mSide, out var mNum, out var mTh, out var mQty))
                { notFab++; continue; }

                var assetName = DxfName(mSide!, mNum, mTh, mQty);
                // A part whose view caption lacks the expected prefix is counted as having an old
                // label. This is only a warning, and the part stays in the group.
                if (!ViewCaption(probe, pl).StartsWith(UiText.Common.Text.Language.DefaultFV001, StringComparison.Ordinal))
                    oldLabels++;
                if (!FitsBed(pl.GeometricExtents)) oversize++;

                group.Add(Tuple.Create(id, assetName, mSide! + mNum.ToString(UiText.Common.Text.Language.DefaultForMat0200Number0200, CultureInfo.InvariantCulture)));
            }
        }

        if (notFab > 0) ed.WriteMessage(Language.SelleTraStringerFabricationCommandsBatchDxf03 + notFab + Language.SelleTraStringerFabricationCommandsBatchDxf04);
        if (group.Count == 0) { ed.WriteMessage(Language.SelleTraStringerFabricationCommandsBatchDxf05); return; }

        // Names are compared ignoring case. The first clash stops the whole batch before any file
        // is written.
        var dupName = group.GroupBy(p => p.Item2, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (dupName is not null)
        {
            ed.WriteMessage(Language.SelleTraStringerFabricationCommandsBatchDxf06 + dupName.Key + Language.SelleTraStringerFabricationCommandsBatchDxf07);
            return;
        }

        var folder = DxfFolder(doc.Database);
        // The dialog starts in the default DXF folder if it exists, otherwise in the drawing's
        // directory.
        var dialog = new WinForms.FolderBrowserDialog
        {
            Description = Language.SelleTraStringerFabricationCommandsBatchDxf08,
            SelectedPath = Directory.Exists(folder)
                ? folder : Path.GetDirectoryName(doc.Database.Filename),
            ShowNewFolderButton = true
        };
        using (dialog)
        {
            if (dialog.ShowDialog() != WinForms.DialogResult.OK) return;
            // When the default folder does not exist and the user kept the drawing directory, the
            // user is asked. Yes keeps the default folder, No uses the drawing directory and
            // Cancel aborts. Any other choice is taken as it stands.
            if (!Directory.Exists(folder)
                && string.Equals(dialog.SelectedPath, Path.GetDirectoryName(doc.Database.Filename), StringComparison.OrdinalIgnoreCase))
            {
                var mk = WinForms.MessageBox.Show(Language.SelleTraStringerFabricationCommandsBatchDxf09 + folder + Language.SelleTraStringerFabricationCommandsBatchDxf0a, Language.Autocad,
                    WinForms.MessageBoxButtons.YesNoCancel);
                if (mk == WinForms.DialogResult.Cancel) return;
                folder = mk == WinForms.DialogResult.No ? dialog.SelectedPath : folder;
            }
            else folder = dialog.SelectedPath!;
        }
        ed.WriteMessage(Language.SelleTraStringerFabricationCommandsBatchDxf0b + folder);

        // Counts the parts whose target file already exists in the chosen folder.
        var existing = group.Count(p => File.Exists(Path.Combine(folder!, p.Item2 + Language.SelleTraStringerFabricationCommandsBatchDxf0c)));
        var overwrite = false;
        if (existing > 0)
        {
            // The default button is No. Yes sets overwrite, which is passed to every ExportOne
            // call, and Cancel aborts the batch.
            var pick = WinForms.MessageBox.Show(existing + Language.SelleTraStringerFabricationCommandsBatchDxf0d, Language.Autocad,
                WinForms.MessageBoxButtons.YesNoCancel, WinForms.MessageBoxIcon.Question, WinForms.MessageBoxDefaultButton.Button2);
            if (pick == WinForms.DialogResult.Cancel) return;
            overwrite = pick == WinForms.DialogResult.Yes;
        }

        if (oldLabels > 0 || oversize > 0)
        {
            // Old labels and oversize parts only warn. The default button is Cancel, so export
            // continues only on an explicit OK.
            var proceed = WinForms.MessageBox.Show(
                Language.SelleTraStringerFabricationCommandsBatchDxf0e + oldLabels +
                Language.SelleTraStringerFabricationCommandsBatchDxf0f + oversize + Language.SelleTraStringerFabricationCommandsBatchDxf10,
                Language.SelleTraStringerFabricationCommandsBatchDxf11,
                WinForms.MessageBoxButtons.OKCancel, WinForms.MessageBoxIcon.Warning, WinForms.MessageBoxDefaultButton.Button2);
            if (proceed != WinForms.DialogResult.OK) return;
        }

        int made = 0;
        // Parts are exported in case-insensitive name order. An exception from one part is
        // reported and the loop moves on to the next.
        foreach (var w in group.OrderBy(p => p.Item2, StringComparer.OrdinalIgnoreCase))
        {
            try { if (ExportOne(doc, w.Item1, true, overwrite, folder!)) made++; }
            catch (System.Exception ex)
            { ed.WriteMessage(StringTable.GetCachedString447() + w.Item2 + Language.SelleTraStringerFabricationCommandsBatchDxf12 + ex.Message); }
        }
        // The second count lumps together parts that ExportOne skipped (returned false) and parts
        // that threw.
        ed.WriteMessage(Language.SelleTraStringerFabricationCommandsBatchDxf13 + made + Language.SelleTraStringerFabricationCommandsBatchDxf14 + (group.Count - made) +
            Language.SelleTraStringerFabricationCommandsBatchDxf15 + folder);
    }
}
