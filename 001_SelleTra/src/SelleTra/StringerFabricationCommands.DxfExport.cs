/*
 * Exports one stringer outline to its own DXF file for cutting. ExportOne takes its options either
 * from a saved fabrication mark (batch) or from an interactive dialog. It then checks that the
 * linked balustrade data and the outline are current and flat, and gathers etch entities that the
 * outline owns or that the user picks. A blank is built from the outline, and the blank, route
 * splits, side cuts and etches are cloned onto named layers in a fresh database. That database is
 * shifted so the blank's lower-left corner sits at the origin and written with DxfOut.
 * FabricationSetup and SplitPart only hold values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using IxteRo;

namespace SelleTra
{
    public partial class StringerFabricationCommands
    {
		private static bool etchCleats = true;
		private static bool etchSteelTreads = false;

		/// <summary>
		/// Returns true only after the DXF is written; every refusal returns false, most after an
		/// editor message. The overwrite flag is read only in batch mode, and a non-null
		/// folderOverride replaces the drawing's DXF folder.
		/// </summary>
		private static bool ExportOne(Document doc, ObjectId id, bool batch, bool overwrite, string folderOverride = null)
		{
			Editor ed = doc.Editor;
			string run;
			int piece, setPiece;
			double sliceStart, start, end;
			bool isStringer, etchFixings, etchCuts;
			// The layer test both guards batch mode and decides later whether stringer cut joins
			// are asked for.
			using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
				isStringer = ((Polyline)tr.GetObject(id, OpenMode.ForRead)).Layer == SelleTra.Layers.Stringer;
			if (batch)
			{
				// A saved pick only needs a still-valid stringer.
				using (Transaction pr = doc.Database.TransactionManager.StartTransaction())
				{
					if (!isStringer ||
					    !ReadFabMark(Workflow.Get(pr, pr.GetObject(id, OpenMode.ForRead), Props.FabMark), out run, out piece, out sliceStart, out setPiece))
						return false;
				}
				// Batch mode passes zero start and end to ViewedBlank and turns on both etch
				// kinds, so nothing needs to be prompted.
				start = end = 0;
				etchFixings = etchCuts = true;
			}
			else if (!FabPartOptions("Export stringer DXF", id, false,
				isStringer, true, out etchFixings, out etchCuts, out run, out piece, out sliceStart, out setPiece, out start, out end))
				return false;
			ObjectId[] holeIds = Array.Empty<ObjectId>();
			ObjectId[] manualIds = Array.Empty<ObjectId>();
			ObjectId[] cleatIds = Array.Empty<ObjectId>();
			bool linked = false, linkedOverride = false, hasSliceJoins = false;
			using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
			{
				Polyline b = (Polyline)tr.GetObject(id, OpenMode.ForRead);
				string meta = Workflow.Get(tr, b, Props.SawData);
				if (meta != null)
				{
					// SawData holds XML whose SetHandle attribute names the set that produced this
					// outline.
					XElement m = XElement.Parse(meta);
					XElement set = Workflow.ReadSet(doc.Database,
						(string)m.Attribute(Props.SetHandle));
					// Only sets carrying a BoundaryArea get the stale-caption check.
					if (set.Attribute(Props.BoundaryArea) != null &&
						ViewCaption(tr, b) != Stairs.MirrorHelpers.BuildSideKey(set))
					{
						ed.WriteMessage("\nThis DXF copy is out of date - re-export it first. ");
						return false;
					}
					// The key is taken before the refresh, so the comparison below can catch
					// stations that CollectCircleStations changed.
					string linkKey = BalustradeFixingLink.SerializeChildXml(set);
					if (set.Element(Model.LinkedBalustrade) != null)
					{
						try
						{
							// Any exception during the refresh aborts the export rather than
							// exporting stale fixings.
							using (Model linkedModel = Workflow.ReadModel(doc.Database, set))
								BalustradeFixingLink.CollectCircleStations(doc.Database, linkedModel, set);
						}
						catch (System.Exception ex)
						{
							ed.WriteMessage("\nLinked balustrade refresh failed: " + ex.Message);
							return false;
						}
					}
					// The export is refused if the refresh changed the stations, or if the key
					// stored on the outline differs. A missing stored key falls back to
					// Model.WELROZO, which only matches when the link key equals that value.
					if (linkKey != BalustradeFixingLink.SerializeChildXml(set) ||
						((string)m.Attribute(Props.LinkedBalustradeKey) ?? Model.WELROZO) != linkKey)
					{
						ed.WriteMessage("\nLinked fixings changed - sync and update holes first.");
						return false;
					}
				}
				// The etches are searched in the block record that owns the outline, not in the
				// whole drawing.
				BlockTableRecord view = (BlockTableRecord)tr.GetObject(b.OwnerId, OpenMode.ForRead);
				var holes = new List<ObjectId>();
				foreach (ObjectId eid in view)
				{
					Entity e = tr.GetObject(eid, OpenMode.ForRead) as Entity;
					if (e != null && IsEtchEntity(e))
					{
						// Etches tagged with another outline's handle are skipped, so several
						// outlines can share one view.
						if (Workflow.Get(tr, e, Props.OwnerHandle) != b.Handle.ToString())
							continue;
						holes.Add(eid);
						// FixA or FixB etches found here stand in for the fixing and cut prompts
						// below, and Outline etches count as slice joins, which suppresses the
						// stringer cut prompt.
						linked |= e.Layer == Layers.FixA;
						linkedOverride |= e.Layer == Layers.FixB;
						hasSliceJoins |= e.Layer == Layers.Outline;
					}
				}
				cleatIds = holes.ToArray();
			}
			// Prompts run only interactively, in order: fixings, cuts, then cleats only if the
			// scan found none; cancelling any prompt ends the export.
			if (!batch && !linked && etchFixings && !SelectEtches(ed,
				"Select the Etch Fixings holes", out holeIds))
				return false;
			if (!batch && !linkedOverride && etchCuts && !SelectEtches(ed,
				"Select the Etch cut holes", out manualIds))
				return false;
			if (!batch && cleatIds.Length == 0 && !SelectEtches(ed,
				"Select the Etch fixings and cleats", out cleatIds))
				return false;
			using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
			{
				Polyline a = tr.GetObject(id, OpenMode.ForRead) as Polyline;
				if (a == null || !a.Closed || a.NumberOfVertices < 3)
				{
					ed.WriteMessage("\nThe stringer outline is not a closed, traceable polyline - nothing exported.");
					return false;
				}
				// The tolerance of 0.00001 on elevation, together with a +Z normal, keeps the 2D
				// extents used later equal to the real cut geometry.
				if (!a.IsPlanar || Math.Abs(a.Elevation) > 0.00001 || !IsPositiveZNormal(a.Normal))
				{
					ed.WriteMessage("\nThe stringer outline must lie flat in plan - exploded, rotated or 3D reshare instead of exporting.");
					return false;
				}
				if (IsLinkedSaw(tr, a))
				{
					ed.WriteMessage("\nLinked stringers export through View Cutting DXF so their neighbouring slice is added - nothing exported.");
					return false;
				}
				if (RequiredSplits(doc.Database, tr, a).Count > 0)
				{
					ed.WriteMessage("\nThis generated outline overlaps another stringer set - rebuild the whole block set - nothing exported.");
					return false;
				}
				if (a.Area < 0.0001)
				{
					ed.WriteMessage("\nThe stringer outline is too small to export.");
					return false;
				}
				ObjectId[] stringerCuts = Array.Empty<ObjectId>();
				if (!batch && isStringer && !hasSliceJoins && !SelectEtches(ed,
					"Select the Etch stringer cut (M) holes", out stringerCuts))
					return false;
				// The using disposes the blank and the finally disposes the route lines, so only
				// their clones in the new database outlive this block.
				using (Polyline blank = ViewedBlank(a, start, end, UphillLeft(tr, a),
					out List<Line> routeCuts, out string routeInfo))
				{
					if (blank == null)
					{
						ed.WriteMessage("\nCannot build the stringer blank - " + routeInfo);
						return false;
					}
					try
					{
						// These extents drive the oversize warning, the containment check and the
						// origin shift.
						Extents3d bedExtents = blank.GeometricExtents;
						if (!batch && !ConfirmOversize(BedWarning(bedExtents),
							"Export stringer DXF"))
							return false;
						string setName = DxfName(run, piece, sliceStart, setPiece);
						string folder = folderOverride ?? DxfFolder(doc.Database);
						Directory.CreateDirectory(folder);
						string dxfPath = Path.Combine(folder, setName);
						// batch export never silently replaces a line worker's
						// copy; an interactive re-export asks first
						if (batch && File.Exists(dxfPath) && !overwrite)
						{
							ed.WriteMessage("\nA DXF for this stringer already exists (" + setName);
							return false;
						}
						// an interactive re-export asks first, so a quick re-cut
						// of a part with no changes cannot clobber a finished DXF
						if (!batch && File.Exists(dxfPath))
						{
							PromptResult ask = ed.GetKeywords(new PromptKeywordOptions(
								"\nThis stringer was exported before. Re-export?",
								"Yes No"));
							// Anything other than an explicit Yes, including Escape, cancels.
							if (ask.Status != PromptStatus.OK || ask.StringResult != "Yes")
								return false;
						}
						// The blank must stay first: the containment check skips it with Skip(1).
						var cuts = new List<Tuple<Entity, string>>();
						cuts.Add(Tuple.Create((Entity)blank, Layers.Outline));
						foreach (Line split in routeCuts)
							cuts.Add(Tuple.Create((Entity)split, Layers.Outline));
						// Distinct drops the same line picked twice.
						foreach (ObjectId sideCutId in stringerCuts.Distinct())
						{
							Line sideCut = tr.GetObject(sideCutId, OpenMode.ForRead) as Line;
							if (sideCut == null || sideCut.Layer != Layers.Outline)
							{
								ed.WriteMessage("\nAdjacent slice joins must be straight Outline lines - nothing exported.");
								return false;
							}
							cuts.Add(Tuple.Create((Entity)sideCut, Layers.Outline));
						}
						// Picked fixing holes are written on FixA whatever layer they sit on.
						foreach (ObjectId fid in holeIds)
						{
							if (fid == id)
							{
								ed.WriteMessage("\nIgnored the stringer outline in the hole selection.");
								return false;
							}
							Entity fe = tr.GetObject(fid, OpenMode.ForRead) as Entity;
							if (fe == null || !IsEtchEntity(fe))
							{
								ed.WriteMessage("\nEtch fixing holes must be Etch-tagged DXF etches (layer '" +
									Layers.FixA + "') - nothing exported.");
								return false;
							}
							cuts.Add(Tuple.Create(fe, Layers.FixA));
						}
						foreach (ObjectId fid in manualIds)
						{
							if (fid == id)
							{
								ed.WriteMessage("\nIgnored the stringer outline in the hole selection.");
								return false;
							}
							Entity fe = tr.GetObject(fid, OpenMode.ForRead) as Entity;
							if (fe == null || !IsEtchEntity(fe))
							{
								ed.WriteMessage("\nEtch cut holes must be Etch-tagged DXF etches (layer '" +
									Layers.FixB + "') - nothing exported.");
								return false;
							}
							cuts.Add(Tuple.Create(fe, Layers.FixB));
						}
						foreach (ObjectId cid in cleatIds)
						{
							if (cid == id)
							{
								ed.WriteMessage("\nIgnored the stringer outline in the hole selection.");
								return false;
							}
							Entity ce = tr.GetObject(cid, OpenMode.ForRead) as Entity;
							if (ce == null || !IsEtchEntity(ce))
							{
								ed.WriteMessage("\nAll stringer cleat entities must be Etch-tagged DXF etches - nothing exported.");
								return false;
							}
							// A FixA cleat is dropped when etchFixings is off, and a FixB cleat
							// when etchCuts is off; cleats on other layers are always kept.
							if ((ce.Layer != Layers.FixA || etchFixings) &&
								(ce.Layer != Layers.FixB || etchCuts))
							{
								// Only the listed layers keep their own name. Any other etch layer
								// is written to HoleLayer.
								string color = ce.Layer == Layers.FixA ||
									ce.Layer == Layers.FixB || ce.Layer == Layers.Sawcut ||
									ce.Layer == Layers.Outline ||
									ce.Layer == Layers.Marker
									? ce.Layer : HoleLayer;
								// A Marker etch must lie inside the blank and must not overlap any
								// Marker etch already added; OverlapFilter carries the etch being
								// tested.
								if (color == Layers.Marker)
								{
									var overlap = new OverlapFilter { Cut = ce };
									if (!ContainsCut(blank, ce) ||
										cuts.Where(item => item.Item2 == Layers.Marker).Any(overlap.OverlapsCut))
									{
										ed.WriteMessage("\n'cut M' holes overlap the view-cutting saw cuts - cleat holes pass through saw cuts and must be in separate view.");
										return false;
									}
								}
								cuts.Add(Tuple.Create(ce, color));
							}
						}
						// Each entity except the blank must fit the blank's extents within 0.01
						// and lie at Z within 0.01. For example, a hole starting 0.005 left of the
						// blank passes, while one starting 0.02 left fails.
						foreach (Tuple<Entity, string> hole in cuts.Skip(1))
						{
							Extents3d he = hole.Item1.GeometricExtents;
							if (he.MinPoint.X >= bedExtents.MinPoint.X - 0.01 &&
								he.MaxPoint.X <= bedExtents.MaxPoint.X + 0.01 &&
								he.MinPoint.Y >= bedExtents.MinPoint.Y - 0.01 &&
								he.MaxPoint.Y <= bedExtents.MaxPoint.Y + 0.01 &&
								Math.Abs(he.MinPoint.Z) <= 0.01 && Math.Abs(he.MaxPoint.Z) <= 0.01)
								continue;
							ed.WriteMessage("\nEtch holes must lie within the stringer (layer '" + Layers.FixA + "' or '" + Layers.FixB + "').");
							return false;
						}
						// A new empty drawing with default tables, not opened as a document,
						// receives the clones.
						using (Database db = new Database(true, true))
						{
							using (Transaction st = db.TransactionManager.StartTransaction())
							{
								BlockTableRecord ms = (BlockTableRecord)st.GetObject(
									SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
								// Each layer is created once, before any clone is placed on it.
								foreach (string layer in cuts.Select(nd => nd.Item2).Distinct())
									EnsureLayer(st, db, layer);
								// A blank whose extents start at (120, -40) gets the shift (-120,
								// 40), so its lower-left corner lands on the origin.
								Vector3d shift = new Vector3d(-bedExtents.MinPoint.X,
									-bedExtents.MinPoint.Y, 0);
								foreach (var nd in cuts)
									AddClone(st, ms, nd.Item1, nd.Item2, shift);
								st.Commit();
							}
							// Written as DXF with 16 decimal places in the AC1024 format.
							db.DxfOut(dxfPath, 16, DwgVersion.AC1024);
						}
						// The read transaction is committed only after the file exists; every
						// earlier return leaves it uncommitted.
						tr.Commit();
						ed.WriteMessage("\nStringer DXF exported: " + dxfPath +
							"  (96% sketch - stringer cut to size, width untouched; view the listed etch layers)");
						return true;
					}
					finally
					{
						foreach (Line split in routeCuts)
							split.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Mutable state for one fabrication setup; the ID arrays start empty rather than null, so
		/// callers can iterate them without checks.
		/// </summary>
		private sealed class FabricationSetup
		{
			public bool Linked;
			public bool UphillLeft;
			public bool Override;
			public bool Treads;
			public bool Cleats;
			public bool Manual;
			public bool Holes;
			public double Start;
			public double End;
			/// <summary>
			/// The defaults are the A side and A face, with a thickness of 10.
			/// </summary>
			public string Side = Sides.FaceA;
			public string Face = Layers.AFace;
			public double Thickness = 10;
			/// <summary>The profile being split, drawn in the cut preview.</summary>
			public Polyline P;
			public readonly List<Entity> SavedCuts = new List<Entity>();
			public readonly HashSet<Entity> LinkedFixings = new HashSet<Entity>();
			public ObjectId[] HoleIds = new ObjectId[0];
			public ObjectId[] ManualIds = new ObjectId[0];
			public ObjectId[] CleatIds = new ObjectId[0];
			public ObjectId[] TreadIds = new ObjectId[0];
		}

		private sealed class SplitPart
		{
			public string Side;
			public int Number;
			public int Quantity;
			public double Thickness;
			public double Start;
			public double End;
			public bool FillSaw;
			public bool UphillLeft;

			/// <summary>
			/// Joins Side, Number, Thickness and Quantity with the separator from the string table,
			/// using the invariant culture so that 12.5 is always written as "12.5". Start, End,
			/// FillSaw and UphillLeft are not part of the key, so parts that differ only in those
			/// fields share one key.
			/// </summary>
			public string BuildKey()
			{
				return string.Join(UiText.StringTable.uG(), new string[]
				{
					Side,
					Number.ToString(System.Globalization.CultureInfo.InvariantCulture),
					Thickness.ToString(System.Globalization.CultureInfo.InvariantCulture),
					Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture)
				});
			}
		}
	}
}
