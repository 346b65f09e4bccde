/*
 * Runs an AutoCAD command that cuts one closed, flat stringer profile into fabrication pieces at
 * chosen X positions. It validates the picked polyline and collects the tread entities and any
 * linked through-cuts. It then asks for split positions, clips the profile into one piece per
 * interval and checks that every bore hole falls in exactly one piece. Each piece is then drawn
 * below the source with its treads, holdouts, etches, holes and detail block. Everything runs in
 * one transaction committed only at the very end, so any early return or caught error leaves the
 * drawing unchanged.
 */
namespace SelleTra;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using App.FieldReset;
using Licensing;
using Stairs;
using UiText;

public partial class StringerFabricationCommands
{
    [CommandMethod("JSDFABSPLIT")]
    public void Split()
    {
        // Without a valid license the command ends before anything is prompted or opened.
        if (!LicenseManager.CheckLicense()) return;

        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        Editor ed = doc.Editor;
        ed.WriteMessage(StringTable.SplitBanner());
        PromptEntityOptions options = new(StringTable.SplitSelectPrompt());
        options.SetRejectMessage(StringTable.SplitRejectMessage());
        // The exact-match flag admits only lightweight Polyline entities, not classes derived from
        // it.
        options.AddAllowedClass(typeof(Polyline), true);
        PromptEntityResult result = ed.GetEntity(options);
        if (result.Status != PromptStatus.OK) return;

        // The transaction is not wrapped in a using block; the outer finally disposes it, and
        // disposing it uncommitted rolls back every change made below.
        Transaction tr = doc.Database.TransactionManager.StartTransaction();
        try
        {
            Polyline? src = tr.GetObject(result.ObjectId, OpenMode.ForRead) as Polyline;
            // The profile must be a closed ring of at least three vertices lying in the XY plane
            // with an upward normal, so vertex X and Y can be used directly as plan coordinates.
            if (src is null || !src.Closed || src.NumberOfVertices < 3 || Math.Abs(src.Elevation) > 1e-6 || !IsPositiveZNormal(src.Normal))
            {
                ed.WriteMessage(StringTable.SplitInvalidProfile());
                return;
            }
            // A polyline already on the cut layer is the output of an earlier split and is
            // refused.
            if (src.Layer == StringTable.CutLayer())
            {
                ed.WriteMessage(StringTable.SplitAlreadyCut());
                return;
            }

            List<Point2d> pts = PreviewPoints(src);
            // The extreme X values become the first and last split positions.
            double x0 = pts.Min(p => p.X), x1 = pts.Max(p => p.X);
            if (x1 - x0 < 1 || Area(pts) < 1)
            {
                ed.WriteMessage(StringTable.SplitTooSmall());
                return;
            }
            // Each distinct vertex X is a guide; gaps under 1e-6 between neighbours are skipped
            // because a midpoint probe there would not test a real span.
            double[] guides = pts.Select(p => p.X).Distinct().OrderBy(v => v).ToArray();
            for (int i = 1; i < guides.Length; i++)
                if (guides[i] - guides[i - 1] >= 1e-6)
                {
                    double probe = 0.5 * (guides[i] + guides[i - 1]);
                    // The probe X must cross exactly two edges, one top and one bottom.
                    // For example, guides 0 and 100 give a probe of 50. If three or more
                    // edges span X = 50, the span is rejected.
                    if (Enumerable.Range(0, pts.Count).Count(j =>
                    {
                        // The modulo wraps the last vertex back to the first, so the closing edge
                        // is counted too.
                        Point2d a = pts[j], b = pts[(j + 1) % pts.Count];
                        // Flat and sloped edges both count. A vertical edge sits on a vertex X,
                        // which the probe never equals, so it does not contribute.
                        return Math.Min(a.X, b.X) <= probe && probe <= Math.Max(a.X, b.X);
                    }) != 2)
                    {
                        ed.WriteMessage(StringTable.SplitUnsupportedSpan());
                        return;
                    }
                }

            // Required splits are offered to the picker and later used to colour their guide
            // lines.
            List<double> required = RequiredSplits(doc.Database, tr, src);
            FabricationSetup context = new()
            {
                UphillLeft = UphillLeft(tr, src),
                Face = ViewCaption(tr, src),
                P = src
            };
            // Treads are searched in the block that owns the source profile.
            BlockTableRecord current = (BlockTableRecord)tr.GetObject(src.OwnerId, OpenMode.ForRead);
            XElement? dataset = Workflow.Data(tr, src);
            // A missing attribute falls back to a default string before the suffix test; a match
            // switches the part side to the pitch side.
            if (dataset is not null && ((string?)dataset.Attribute(StringTable.GetCachedString550()) ?? StringTable.GetString8()).EndsWith(StringTable.GetString953()))
                context.Side = StringTable.PitchSide();
            List<ObjectId> treads = [];
            foreach (ObjectId id in current)
            {
                Entity item = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (item is null || item.Layer != StringTable.TreadLayer()) continue;
                XElement data = Workflow.Data(tr, item);
                // When the source has workflow data, only treads whose data carries the same
                // identifying attribute are kept; without source data every entity on the tread
                // layer is kept.
                if (dataset is not null && (data is null || (string?)data.Attribute(StringTable.GetString33()) != (string?)dataset.Attribute(StringTable.GetString33()))) continue;
                treads.Add(id);
            }
            context.TreadIds = treads.ToArray();
            // The clipped pieces are declared outside the inner try so its finally can dispose
            // them on every path.
            List<Polyline> split = [];
            try
            {
                context.Linked = dataset is not null && dataset.Name == StringTable.GetCachedString549() && src.Layer == StringTable.GetString970();
                XElement? state = null;
                if (context.Linked)
                {
                    // The read set is kept in state for building the model and detail drawings
                    // later; state stays null for an unlinked profile.
                    XElement source = state = Workflow.ReadSet(doc.Database, (string)dataset.Attribute(StringTable.GetString33())!);
                    context.Thickness = Workflow.ReadDouble(source.Element(StringTable.GetString943()), StringTable.ThicknessKey(), 10);
                    foreach (XElement item in ThroughCuts(source))
                    {
                        // Each through-cut is read with two offsets taken from the set and
                        // mirrored when the set marks it.
                        Entity local = MirrorHelpers.MirrorIfMarked(ReadCut(item, Workflow.ReadDouble(source, StringTable.GetString63(), 0), Workflow.ReadDouble(source, StringTable.GetString66(), 0)), source);
                        // Only cuts whose point lies inside the profile are kept and owned by
                        // SavedCuts; cuts from one named parent element are also recorded as
                        // fixings so their copies get a member flag later.
                        if (InsideCut(src, CutPoint(local))) { context.SavedCuts.Add(local); if (item.Parent!.Name == StringTable.GetString936()) context.LinkedFixings.Add(local); }
                        else local.Dispose();
                    }
                }
                // A false result means the picking was abandoned, and returning here commits
                // nothing.
                if (!PickSplits(ed, pts, x0, x1, required, context, tr, src.ObjectId, out List<double> extra)) return;
                // For example x0 = 0, extra = [400, 900] and x1 = 1500 give three pieces: 0–400,
                // 400–900 and 900–1500.
                double[] splits = [x0, .. extra, x1];
                int parts = splits.Length - 1;
                for (int i = 0; i < parts; i++) split.Add(ClipProfile(src, splits[i], splits[i + 1]));
                bool sawConsumer = IsLinkedSaw(tr, src);
                // Carried items pair an entity with its output layer: etch sources other than the
                // profile itself, opened for read with non-entities dropped, followed by the saved
                // cuts tagged for the bore layer.
                List<Tuple<Entity, string>> carried = [.. EtchSources(context).Where(x => x.Item1 != src.ObjectId).Select(x => Tuple.Create(tr.GetObject(x.Item1, OpenMode.ForRead) as Entity, x.Item2)).Where(x => x.Item1 is not null).Select(x => Tuple.Create(x.Item1!, x.Item2)), .. context.SavedCuts.Select(x => Tuple.Create(x, StringTable.BoreLayer()))];
                List<Entity?> holes = [.. carried.Where(x => x.Item2 == StringTable.BoreLayer()).Select(x => x.Item1)];
                for (int b = 0; b < holes.Count; b++)
                {
                    Entity? hole = holes[b];
                    // A hole must sit in exactly one piece, so one lying on a split line or
                    // outside every piece fails; Take(b) compares only earlier holes, so the
                    // second of two holes at the same point is the one reported.
                    if (hole is null || split.Count(p => ContainsCut(p, hole)) != 1 || holes.Take(b).Any(p => p is not null && CutPoint(p).IsEqualTo(CutPoint(hole))))
                    { ed.WriteMessage(StringTable.SplitHoleConflict()); return; }
                }
                // The parsed parts are indexed in step with the clipped pieces.
                if (!SplitPartOptions(split, RolledPieces(doc.Database, tr, src, splits), sawConsumer, context, carried, out List<SplitPart> parsed)) return;
                // Output goes into the current space, which need not be the block that holds the
                // source.
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                EnsureLayer(tr, doc.Database, StringTable.CutLayer());
                EnsureLayer(tr, doc.Database, StringTable.TreadCutLayer());
                EnsureLayer(tr, doc.Database, StringTable.ConsumerEndLayer());
                Extents3d extents = src.GeometricExtents;
                // Pieces are centred on the source's horizontal midpoint and stacked downward
                // starting 180 units below its lowest point.
                double x = (extents.MinPoint.X + extents.MaxPoint.X) / 2, y = extents.MinPoint.Y - 180;
                EnsureLayer(tr, doc.Database, StringTable.HoldoutLayer());
                foreach (string layer in carried.Select(x => x.Item2).Distinct()) EnsureLayer(tr, doc.Database, layer);
                using Model? linkedModel = state is null ? null : Workflow.ReadModel(doc.Database, state);
                // With UphillLeft the pieces are placed in reverse, so the last piece is drawn
                // nearest the source.
                IEnumerable<int> order = context.UphillLeft ? Enumerable.Range(0, split.Count).Reverse() : Enumerable.Range(0, split.Count);
                foreach (int i in order)
                {
                    SplitPart fabricated = parsed[i];
                    Polyline profile = SplitBlank(split[i], fabricated, out List<Line> treadsOut, out List<Line> holdouts, out string reason);
                    if (profile is null) { ed.WriteMessage(StringTable.SplitOutputFailed() + reason); return; }
                    // Unlinked pieces take thickness from their parsed part; linked ones read it
                    // from the set, falling back to the model width.
                    using var plan = FabDetailDrawer.BuildFabDetail(linkedModel, state, splits[i], splits[i + 1], linkedModel is null ? fabricated.Thickness : Workflow.ReadDouble(state!.Element(StringTable.GetString943()), StringTable.ThicknessKey(), linkedModel.Width), 0);
                    Extents3d b = profile.GeometricExtents;
                    // The piece is centred on x and its top is placed at least 160 units below y;
                    // for example, with y = -180 and plan.Room = 100, the top lands at -340.
                    Vector3d delta = new(x - (b.MinPoint.X + b.MaxPoint.X) / 2, y - Math.Max(160, plan.Room) - b.MaxPoint.Y, 0);
                    Matrix3d move = Matrix3d.Displacement(delta);
                    // The cut outline is taken before the move, so it stays in source coordinates
                    // like the carried etches it clips.
                    var cuts = ClipX(ClipX(PreviewPoints(profile), splits[i], true), splits[i + 1], false);
                    profile.TransformBy(move);
                    ms.AppendEntity(profile);
                    tr.AddNewlyCreatedDBObject(profile, true);
                    profile.Layer = StringTable.CutLayer();
                    // The part key is stored on the profile under the fabrication role key.
                    Persistence.Set(tr, profile, StringTable.FabricationRoleKey(), fabricated.BuildKey());
                    StampView(tr, src, profile);
                    // The link record stores the source set identifier, the original extents, this
                    // piece's X range, its start, end and fill-saw values, the placement
                    // displacement, and signatures of both the source and the new profile.
                    if (dataset is not null && dataset.Name == StringTable.GetCachedString549() && src.Layer == StringTable.GetString970())
                    {
                        XElement link = new(StringTable.FabricationLinkElement(),
                        new XAttribute(StringTable.GetCachedString546(), (string)dataset.Attribute(StringTable.GetString33())!),
                        new XAttribute(StringTable.OriginalMinimumXKey(), extents.MinPoint.X),
                        new XAttribute(StringTable.OriginalMaximumXKey(), extents.MaxPoint.X),
                        new XAttribute(StringTable.MinimumXKey(), splits[i]),
                        new XAttribute(StringTable.MaximumXKey(), splits[i + 1]),
                        new XAttribute(StringTable.GetCachedString693(), fabricated.Start),
                        new XAttribute(StringTable.GetCachedString694(), fabricated.End),
                        new XAttribute(StringTable.FillSawKey(), fabricated.FillSaw),
                        new XAttribute(StringTable.FeedAllowanceKey(), delta.X),
                        new XAttribute(StringTable.PlacementShiftYKey(), delta.Y),
                        new XAttribute(StringTable.BalustradeLinksKey(), BalustradeFixingLink.SerializeChildXml(Workflow.ReadSet(doc.Database, (string)dataset.Attribute(StringTable.GetString33())!))),
                        new XAttribute(StringTable.ProfileKey(), LivePitch.Signature(src)),
                        new XAttribute(StringTable.PendingCutsKey(), LivePitch.Signature(profile)));
                        Persistence.Set(tr, profile, StringTable.FabricationLinkKey(), link.ToString(SaveOptions.DisableFormatting));
                    }
                    foreach (Line tread in treadsOut)
                    {
                        tread.TransformBy(move); ms.AppendEntity(tread); tr.AddNewlyCreatedDBObject(tread, true);
                        tread.Layer = StringTable.TreadCutLayer();
                        // Children are tied to their piece by its handle, which exists only once
                        // the profile has been added to the database.
                        tread.ColorIndex = 4; Persistence.Set(tr, tread, StringTable.FabricationChildKey(), profile.Handle.ToString());
                    }
                    foreach (Line holdout in holdouts)
                    {
                        holdout.TransformBy(move); ms.AppendEntity(holdout); tr.AddNewlyCreatedDBObject(holdout, true);
                        holdout.Layer = StringTable.HoldoutLayer();
                        holdout.ColorIndex = 4; Persistence.Set(tr, holdout, StringTable.FabricationChildKey(), profile.Handle.ToString());
                    }
                    foreach ((Entity source, string layer) in carried)
                    {
                        // Holes are copied only into the piece that contains them; other layers
                        // are etches clipped to the piece outline.
                        if (layer == StringTable.BoreLayer() && !ContainsCut(split[i], source)) continue;
                        IEnumerable<Entity> items = layer != StringTable.BoreLayer() ? CarryEtch(source, cuts) : [(Entity)source.Clone()];
                        foreach (Entity item in items)
                        {
                            item.TransformBy(move); ms.AppendEntity(item); tr.AddNewlyCreatedDBObject(item, true);
                            // Colour 256 is ByLayer, so holes follow their layer while every other
                            // copy is forced to cyan.
                            item.Layer = layer; item.ColorIndex = layer == StringTable.BoreLayer() ? 256 : 4;
                            Persistence.Set(tr, item, StringTable.FabricationChildKey(), profile.Handle.ToString());
                            if (context.LinkedFixings.Contains(source)) Persistence.Set(tr, item, StringTable.FabricationMemberKey(), StringTable.GetString11());
                        }
                    }
                    // The detail block gets the piece's X range shifted by the same displacement
                    // as the profile.
                    FabDetailDrawer.DrawDetailBlock(doc.Database, tr, ms, profile, plan, splits[i] + delta.X, splits[i + 1] + delta.X, FabMark(fabricated.Side, fabricated.Number, fabricated.Thickness, fabricated.Quantity), context.Face, false);
                    Persistence.Set(tr, profile, StringTable.CanAcceptKey(), StringTable.GetString11());
                    // The next piece starts 465 units below the bottom of the one just drawn.
                    y = profile.GeometricExtents.MinPoint.Y - 465;
                }
                EnsureLayer(tr, doc.Database, StringTable.MarkerLayer());
                LayerTable layers = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                ((LayerTableRecord)tr.GetObject(layers[StringTable.MarkerLayer()], OpenMode.ForWrite)).IsPlottable = false;
                // Guides are drawn only at interior splits; a guide whose value is found among the
                // required splits by exact equality is coloured yellow.
                foreach (double guide in extra)
                {
                    Line line = SplitGuide(pts, guide);
                    if (required.Contains(guide)) line.ColorIndex = 2;
                    ms.AppendEntity(line); tr.AddNewlyCreatedDBObject(line, true);
                    line.Layer = StringTable.MarkerLayer();
                }
                // Committing only here keeps the command all-or-nothing.
                tr.Commit();
                ed.WriteMessage(StringTable.SplitDonePrefix() + parts + StringTable.SplitDoneSuffix());
            }
            catch (System.ArgumentException ex) { ed.WriteMessage(StringTable.SplitFailedPrefix() + ex.Message); }
            finally { foreach (Polyline item in split) item.Dispose(); foreach (Entity item in context.SavedCuts) item.Dispose(); }
        }
        finally
        {
            // Disposing without a commit aborts the transaction.
            tr?.Dispose();
        }
    }
}
