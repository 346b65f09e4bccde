/*
 * Builds the tread infill settings tabs on a SettingsForm and draws a live plan preview of the
 * post positions for straight and curved steps. LoadPreview reads the active drawing's set and
 * model and picks the first non-landing step of the requested kind. Unless the plan is manual, it
 * also clones the nearest qualifying closed polyline outline. Attach adds the controls, wires
 * handlers that enable or disable them, and caches one preview per tab until the form is disposed.
 * DrawPreview scales the step curve and outline into the picture box, marks the offsets from
 * Offsets and prints a summary line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.Geometry;
using IxteRo;
using NorvaRo;
using UiText;

namespace SelleTra
{
	public static partial class TreadInfillLayout
	{
		/// <summary>
		/// Start is the plan distance to the chosen step and Length is that step's length. Dispose
		/// releases both the cloned outline and the model, so the holder of an instance owns them.
		/// </summary>
		private sealed class InfillPreview : IDisposable
		{ public Model Model; public double Start; public double Length; public Autodesk.AutoCAD.DatabaseServices.Polyline Outline; public void Dispose() { if (Outline != null) Outline.Dispose(); if (Model != null) Model.Dispose(); } }

		/// <summary>
		/// Returns null when no step matches. With curved true it picks steps whose Kind differs
		/// from the cached string, and with false those equal to it.
		/// </summary>
		static InfillPreview LoadPreview(string development, bool curved)
		{
			var database = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
			var set = Workflow.ReadSet(database, development);
			var preview = new InfillPreview { Model = Workflow.ReadModel(database, set) };
			// station sums the lengths of earlier steps. For steps of 250, 250 and 900 with the
			// third chosen, Start is 500 and Length is 900.
			double station = 0; Step step = null; bool found = false;
			// Landings are skipped, but their length still adds to station.
			foreach (Step candidate in preview.Model.Steps) { if ((candidate.Kind != StringTable.GetCachedString420()) == curved && !Landing(preview.Model, candidate)) { step = candidate; preview.Start = station; preview.Length = step.Length; found = true; break; } station += candidate.Length; }
			// The model is disposed here because the caller receives null and cannot release it.
			if (!found) { preview.Dispose(); return null; }
			// For a manual plan no outline is searched, so Outline stays null.
			if (Manual(preview.Model)) return preview;
			// Any failure in the outline search is swallowed, and the preview then shows only the
			// step curve.
			try
			{
				var source = Workflow.Source(database, (string)set.Attribute(StringTable.GetString966()));
				// The midpoint of the step along the plan is the reference point for choosing the
				// nearest outline.
				var middle = preview.Model.Plan.At(preview.Start + preview.Length / 2);
				using (var transaction = database.TransactionManager.StartTransaction())
				{
					// Squared distances are compared, which keeps the same ordering without a
					// square root.
					double best = double.MaxValue;
					foreach (var entry in source.Element(StringTable.GetString61()).Elements(StringTable.GetString62()))
					{
						Autodesk.AutoCAD.DatabaseServices.ObjectId id;
						// Entries whose record cannot be resolved are skipped rather than ending
						// the search.
						try { id = LiveRecords.Resolve(database, entry.Value); } catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
						if (id.IsErased) continue;
						var outline = transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Polyline;
						// Only closed polylines on the required layer whose elevation is within
						// 0.01 of the step's Z qualify.
						if (outline == null || !outline.Closed || outline.Layer != StringTable.GetString48() || Math.Abs(outline.Elevation - step.Z) > 0.01) continue;
						// The reference point is the centre of the bounding box, not the
						// polyline's centroid.
						var extents = outline.GeometricExtents; var centre = extents.MinPoint + (extents.MaxPoint - extents.MinPoint) / 2;
						double distance = Math.Pow(centre.X - middle.X, 2) + Math.Pow(centre.Y - middle.Y, 2);
						// On a tie the earlier outline is kept.
						if (distance >= best) continue;
						// A clone is stored so the outline outlives the transaction, and the clone
						// it replaces is disposed first.
						best = distance; if (preview.Outline != null) preview.Outline.Dispose(); preview.Outline = (Autodesk.AutoCAD.DatabaseServices.Polyline)outline.Clone();
					}
				}
			}
			catch (System.Exception) { }
			return preview;
		}

		public static void Attach(SettingsForm f, XElement saved, string development)
		{
			// Saved choice indexes are stored as numbers and read back through ReadDouble, then
			// cast to int.
			var tab = f.Tab(StringTable.aHK()); f.AddChoice(tab, StringTable.aHB(), new[] { StringTable.aHk(), StringTable.aHL(), StringTable.aHl() }, (int)Workflow.ReadDouble(saved, StringTable.aHB(), 0), 18); f.Help(tab, StringTable.aHM(), 75); f.AddCheck(tab, StringTable.aHm(), StringTable.aHN(), Workflow.ReadBool(saved, StringTable.aHm(), true), 222);
			var transitions = f.Tab(StringTable.aHn()); f.AddChoice(transitions, StringTable.aHO(), new[] { StringTable.aHo(), StringTable.aHP() }, (int)Workflow.ReadDouble(saved, StringTable.aHO(), 0), 18); f.AddNumber(transitions, StringTable.aHp(), StringTable.aHQ(), Workflow.ReadDouble(saved, StringTable.aHp(), 50), 0, 5000, 75); f.AddNumber(transitions, StringTable.aHq(), StringTable.aHR(), Workflow.ReadDouble(saved, StringTable.aHq(), 10), .1, 1000, 127); f.Help(transitions, StringTable.aHr(), 190);
			// The transitions controls are enabled only when the first choice is at index 2 and
			// the choice under the GetString1007 key is at index 1. That choice is not added here,
			// so the form must already hold it.
			Action refresh = () => { bool manual = f.Choices[StringTable.aHB()].SelectedIndex == 2 && f.Choices[StringTable.GetString1007()].SelectedIndex == 1; f.Numbers[StringTable.aHp()].Enabled = f.Numbers[StringTable.aHq()].Enabled = f.Choices[StringTable.aHO()].Enabled = manual; f.Checks[StringTable.aHm()].Enabled = f.Choices[StringTable.aHB()].SelectedIndex == 1; };
			// The direct call sets the initial enabled state before the user changes anything.
			f.Choices[StringTable.aHB()].SelectedIndexChanged += (s, g) => refresh(); f.Choices[StringTable.GetString1007()].SelectedIndexChanged += (s, g) => refresh(); refresh();
			// The loop runs for straight and then curved steps. The key prefix gives each tab's
			// controls distinct names that share the same suffixes.
			foreach (var curved in new[] { false, true })
			{
				var key = curved ? StringTable.aHD() : StringTable.aHd(); tab = f.Tab(curved ? StringTable.aHs() : StringTable.aHS()); f.AddNumber(tab, key + StringTable.aHc(), StringTable.aHT(), Workflow.ReadDouble(saved, key + StringTable.aHc(), 50), 0, 5000, 18);
				f.AddNumber(tab, key + StringTable.GetString179(), StringTable.aHt(), Workflow.ReadDouble(saved, key + StringTable.GetString179(), 2), 1, 50, 68); f.Numbers[key + StringTable.GetString179()].DecimalPlaces = 0;
				f.AddChoice(tab, key + StringTable.aHU(), new[] { StringTable.aHu(), StringTable.aHV() }, (int)Workflow.ReadDouble(saved, key + StringTable.aHU(), 0), 120); f.AddNumber(tab, key + StringTable.aHv(), StringTable.aHW(), Workflow.ReadDouble(saved, key + StringTable.aHv(), 100), .1, 5000, 172); f.AddCheck(tab, key + StringTable.aHb(), StringTable.aHw(), Workflow.ReadBool(saved, key + StringTable.aHb(), true), 222);
				// If no rear value was saved, it falls back to the saved nose value.
				f.AddNumber(tab, key + StringTable.aHC(), StringTable.aHX(), Workflow.ReadDouble(saved, key + StringTable.aHC(), Workflow.ReadDouble(saved, key + StringTable.aHc(), 50)), 0, 5000, 263);
				var picture = new PictureBox { Left = 18, Top = 324, Width = 612, Height = 230, BackColor = Color.WhiteSmoke }; tab.Controls.Add(picture);
				// Each tab loads its preview once. If loading fails, cached stays null and
				// DrawPreview shows the no-preview text. Each iteration's lambdas capture their
				// own key, picture and cached.
				InfillPreview cached = null; try { cached = LoadPreview(development, curved); } catch (System.Exception) { }
				// Paint reads the form's current values on every repaint, so the preview follows
				// unsaved edits.
				f.Disposed += (sender, evt) => { if (cached != null) cached.Dispose(); }; picture.Paint += (sender, g) => DrawPreview(g.Graphics, picture.Width, picture.Height, f.Values(StringTable.GetCachedString545()), key, cached);
				// While the link check is set, the rear number is disabled and copied from the
				// nose number. The spacing number is enabled only when its choice is at index 1.
				var refreshPreview = (Action)(() => { bool manual = f.Choices[StringTable.aHB()].SelectedIndex == 1 && f.Choices[StringTable.GetString1007()].SelectedIndex == 1; f.Numbers[key + StringTable.aHc()].Enabled = f.Numbers[key + StringTable.GetString179()].Enabled = f.Choices[key + StringTable.aHU()].Enabled = manual; f.Numbers[key + StringTable.aHv()].Enabled = manual && f.Choices[key + StringTable.aHU()].SelectedIndex == 1; f.Checks[key + StringTable.aHb()].Enabled = manual; f.Numbers[key + StringTable.aHC()].Enabled = manual && !f.Checks[key + StringTable.aHb()].Checked; if (f.Checks[key + StringTable.aHb()].Checked) f.Numbers[key + StringTable.aHC()].Value = f.Numbers[key + StringTable.aHc()].Value; picture.Invalidate(); });
				f.Choices[StringTable.aHB()].SelectedIndexChanged += (s, g) => refreshPreview(); f.Choices[StringTable.GetString1007()].SelectedIndexChanged += (s, g) => refreshPreview(); f.Checks[StringTable.aHm()].CheckedChanged += (s, g) => refreshPreview(); f.Checks[key + StringTable.aHb()].CheckedChanged += (s, g) => refreshPreview();
				// Every number, choice or check change re-runs the enable logic and invalidates
				// the picture. The final call sets the initial state.
				foreach (var number in new[] { StringTable.aHc(), StringTable.aHC(), StringTable.GetString179(), StringTable.aHv() }) f.Numbers[key + number].ValueChanged += (sender, g) => refreshPreview(); f.Choices[key + StringTable.aHU()].SelectedIndexChanged += (s, g) => refreshPreview(); refreshPreview();
			}
		}
		static void DrawPreview(Graphics graphics, int width, int height, XElement config, string prefix, InfillPreview drawing)
		{
			graphics.Clear(Color.WhiteSmoke); graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			using (var font = new Font(StringTable.GetString193(), 9f))
			{
				// In mode 2 a text message replaces the drawing.
				if (Workflow.ReadDouble(config, StringTable.aHB(), 0) == 2) { graphics.DrawString(StringTable.aHx(), font, Brushes.DarkSlateGray, new RectangleF(12, 15, width - 24, height - 30)); return; }
				if (drawing == null) { graphics.DrawString(StringTable.aHY(), font, Brushes.DimGray, 15, 15); return; }
				try
				{
					// Offsets are distances from the start of the step. The equal flag is true
					// when the choice sits at index 0.
					var center = Offsets(drawing.Length, (int)Workflow.ReadDouble(config, prefix + StringTable.GetString179(), 2), Workflow.ReadDouble(config, prefix + StringTable.aHc(), 50), RearOffset(config, prefix), Workflow.ReadDouble(config, prefix + StringTable.aHv(), 100), Workflow.ReadDouble(config, prefix + StringTable.aHU(), 0) == 0);
					// The plan is sampled at 61 points across the step, and the outline at 101
					// points across its parameter range.
					var curve = new List<Point2d>(); var outline = new List<Point2d>(); for (int i = 0; i <= 60; i++) { var point = drawing.Model.Plan.At(drawing.Start + drawing.Length * i / 60); curve.Add(new Point2d(point.X, point.Y)); } if (drawing.Outline != null) for (int i = 0; i <= 100; i++) { var point = drawing.Outline.GetPointAtParameter(drawing.Outline.StartParam + (drawing.Outline.EndParam - drawing.Outline.StartParam) * i / 100); outline.Add(new Point2d(point.X, point.Y)); }
					// One scale serves both axes, which keeps the aspect ratio, and Math.Max(1, …)
					// avoids dividing by zero. For width 612 and an extent of 400 by 100 with
					// height 230, the candidates are 557/400 = 1.39 and 145/100 = 1.45, so 1.39 is
					// used.
					var bounds = curve.Concat(outline).ToList(); var minx = bounds.Min(p => p.X); var maxx = bounds.Max(p => p.X); var miny = bounds.Min(p => p.Y); var maxy = bounds.Max(p => p.Y); var scale = Math.Min((width - 55) / Math.Max(1, maxx - minx), (height - 85) / Math.Max(1, maxy - miny));
					// Y is flipped because screen coordinates grow downward. The margins are 25 on
					// the left and 55 at the bottom.
					Func<Point2d, PointF> P = p => new PointF((float)(25 + (p.X - minx) * scale), (float)(height - 55 - (p.Y - miny) * scale));
					// A filled polygon needs at least three points.
					if (outline.Count > 2) { var pointCloud = outline.Select(P).ToArray(); using (var fill = new SolidBrush(Color.FromArgb(235, 218, 185))) graphics.FillPolygon(fill, pointCloud); graphics.DrawLines(Pens.SaddleBrown, pointCloud); }
					using (var pen = new Pen(Color.SteelBlue, 2)) graphics.DrawLines(pen, curve.Select(P).ToArray());
					foreach (var crosswise in center) { var centre = drawing.Model.Plan.At(drawing.Start + crosswise); var point = P(new Point2d(centre.X, centre.Y)); graphics.FillEllipse(Brushes.DarkOrange, point.X - 4, point.Y - 4, 8, 8); }
					graphics.DrawString(StringTable.aHy(), font, Brushes.DarkRed, P(curve[0]));
					// pitch is the spacing between the first two offsets, or zero when there is a
					// single offset.
					var pitch = center.Length > 1 ? center[1] - center[0] : 0;
					// If Offsets returns an empty array, center[0] throws and the catch below
					// prints the message in place of the summary.
					graphics.DrawString(StringTable.aHZ() + drawing.Length.ToString(StringTable.GetString346()) + StringTable.aHz() + center[0].ToString(StringTable.GetString346()) + StringTable.ahA() + (Workflow.ReadBool(config, StringTable.aHm(), true) ? StringTable.aha() : StringTable.GetString8()) + StringTable.GetCachedString678() + center.Length + StringTable.ahB() + pitch.ToString(StringTable.GetString346()) + StringTable.ahb() + (drawing.Length - center.Last()).ToString(StringTable.GetString346()) + StringTable.GetString347() + (Enabled(config) ? StringTable.GetString8() : StringTable.ahC()), font, Brushes.DarkSlateGray, 12, height - 40);
				}
				catch (System.Exception ex) { graphics.DrawString(ex.Message, font, Brushes.Firebrick, new RectangleF(12, 15, width - 24, height - 30)); }
			}
		}
	}
}
