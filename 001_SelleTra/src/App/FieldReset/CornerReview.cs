/*
 * Finds the corners along a model's plan path where the direction turns and gives each one a key
 * built from the number of visible treads before it. Per-corner overrides and review entries are
 * stored as XML under a review set. A settings page edits the defaults and per-corner choices and
 * returns a closure that writes them back. Review entries are drawn as circles with labels at a
 * plan position and an elevation position, and the drawn entities are tracked by handle.
 * SaveComponentEntries replaces one component's entries and redraws them in a single transaction.
 * RunReviewSession and Preview step through the entries by moving the view, sharing the static
 * reviewIndex cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using IxteRo;
using NorvaRo;
using SelleTra;

namespace App.FieldReset;

static class CornerReview {
	internal const string ReviewLayer = "JSDLIVE-JOINT-REVIEW";
	internal const string ModelReviewLayer = "JSDLIVE-JOINT-REVIEW-3D";
	/// <summary>
	/// Cursor shared by Preview and RunReviewSession across calls. Preview post-increments it and
	/// takes it modulo the marker count, so stepping back must subtract two.
	/// </summary>
	static int reviewIndex;

	/// <summary>
	/// True only when the set exists, its xy flag (default true) is on and its xf flag (default
	/// false) is off.
	/// </summary>
	internal static bool IsReviewRequired(XElement set) {
		return set != null && Workflow.ReadBool(set, UiText.StringTable.xy(), true) && !Workflow.ReadBool(set, UiText.StringTable.xf(), false);
	}

	/// <summary>
	/// A list already cached on the model is returned as is; this method does not store its result
	/// there.
	/// </summary>
	internal static List<StationPoint> FindRoundedCorners(Model model) {
		if (model.RoundedCorners != null) return model.RoundedCorners;
		// Candidate stations are each piece start after the first, plus every interior polyline
		// vertex. The SortedSet orders them ascending and drops exact duplicates.
		var heights = new SortedSet<double>();
		var offset = 0.0;
		foreach (var piece in model.Plan.Parts) {
			if (offset > 0.001) heights.Add(offset);
			if (piece.Curve is Polyline polyline) for (var i = 1; i < polyline.NumberOfVertices - 1; i++) {
				var station = polyline.GetDistanceAtParameter(i);
				// For a reversed piece the vertex distance is measured from the piece end. For
				// example, a vertex at 2 on a reversed piece of length 3 starting at offset 5
				// gives station 5 + 1 = 6.
				heights.Add(offset + (piece.Reverse ? piece.Length - station : station));
			}
			offset += piece.Length;
		}
		var corners = new List<StationPoint>();
		var floor = 0;
		var index = 0;
		foreach (var height in heights) {
			// Stations within 0.001 of either end are skipped because a tangent is needed on both
			// sides.
			if (height < 0.001 || height > model.Plan.Length - 0.001) continue;
			// The probe distance is at most 0.001 and at most a hundredth of the distance to the
			// nearer end. For example, station 0.05 on a plan of length 10 gives min(0.001,
			// 0.0005) = 0.0005.
			var step = Math.Min(0.001, Math.Min(height, model.Plan.Length - height) / 100);
			var incoming = model.Plan.Tangent(height - step);
			var outgoing = model.Plan.Tangent(height + step);
			if (!PolylineMath.IsTurnSignificant(incoming.X, incoming.Y, outgoing.X, outgoing.Y)) continue;
			// Counts the non-landing, non-FFLTread steps whose start lies before the station. With
			// steps 0.3, 0.3 and a landing of 1.0, station 1.0 gives a count of 2.
			var treads = 0.0;
			var visible = 0;
			foreach (var stair in model.Steps) {
				if (treads >= height - 0.001) break;
				if (!stair.Landing && !stair.FFLTread) visible++;
				treads += stair.Length;
			}
			// Stations ascend, so the count never decreases. The index restarts at 0 whenever the
			// count changes, which keeps keys unique, for example two corners after 2 treads get
			// indices 0 and 1.
			if (visible != floor) {
				floor = visible;
				index = 0;
			}
			corners.Add(new StationPoint {
				Station = height,
				Key = UiText.StringTable.xZ() + visible + UiText.StringTable.xz() + index++,
				Angle = PolylineMath.AngleBetween(incoming.X, incoming.Y, outgoing.X, outgoing.Y),
				Incoming = new Vector3d(incoming.X, incoming.Y, 0).GetNormal(),
				Outgoing = new Vector3d(outgoing.X, outgoing.Y, 0).GetNormal()
			});
		}
		return corners;
	}

	/// <summary>
	/// Returns the per-corner element whose GetString17 attribute equals the corner key, or null
	/// when the YA container is missing or nothing matches.
	/// </summary>
	static XElement Choice(XElement set, StationPoint corner) {
		return set.Element(UiText.StringTable.YA()) == null ? null : set.Element(UiText.StringTable.YA()).Elements(UiText.StringTable.Ya()).FirstOrDefault(element => (string)element.Attribute(UiText.StringTable.GetString17()) == corner.Key);
	}

	/// <summary>
	/// The set-level YB value (default 0) is the fallback for the per-corner GetString1043 read,
	/// and the result is truncated to int.
	/// </summary>
	internal static int GetCornerStyle(XElement set, StationPoint corner) {
		return (int)Workflow.ReadDouble(Choice(set, corner), UiText.StringTable.GetString1043(), Workflow.ReadDouble(set, UiText.StringTable.YB(), 0));
	}

	/// <summary>
	/// The set's xF flag (default true) gates everything. When it is on, the per-corner Yb value is
	/// used, falling back to the set's YC value (default false).
	/// </summary>
	internal static bool IsCornerOverridden(XElement set, StationPoint corner) {
		var choice = Choice(set, corner);
		return Workflow.ReadBool(set, UiText.StringTable.xF(), true) && Workflow.ReadBool(choice, UiText.StringTable.Yb(), Workflow.ReadBool(set, UiText.StringTable.YC(), false));
	}

	/// <summary>
	/// Candidates are records whose GetCachedString546 attribute equals this set's id and that have
	/// a GetCachedString545 child, ordered by their own id. The set must have a GetString878 child,
	/// since its attribute is read without a null check.
	/// </summary>
	internal static XElement FindMatchingSet(Database database, XElement set) {
		var candidates = LiveRecords.Read(database, UiText.StringTable.GetCachedString524()).Where(element => (string)element.Attribute(UiText.StringTable.GetCachedString546()) == (string)set.Attribute(UiText.StringTable.GetString33()) && element.Element(UiText.StringTable.GetCachedString545()) != null).OrderBy(element => (string)element.Attribute(UiText.StringTable.GetString33())).ToList();
		var saved = (string)set.Element(UiText.StringTable.GetString878()).Attribute(UiText.StringTable.Yc());
		var result = candidates.FirstOrDefault(element => (string)element.Attribute(UiText.StringTable.GetString33()) == saved);
		// Preference order is the record whose id equals the saved Yc value, then the first record
		// flagged GetString1052, then the first candidate. Null is returned when there are no
		// candidates.
		return result ?? (candidates.FirstOrDefault(element => Workflow.ReadBool(element.Element(UiText.StringTable.GetCachedString545()), UiText.StringTable.GetString1052(), false)) ?? candidates.FirstOrDefault());
	}

	internal static XElement PickCornerRecord(Database database, XElement set) {
		var profile = FindMatchingSet(database, set);
		if (profile == null || profile.Element(UiText.StringTable.GetCachedString666()) == null) return null;
		var instances = profile.Element(UiText.StringTable.GetCachedString666()).Elements(UiText.StringTable.GetCachedString662()).ToArray();
		// When the saved OR choice is 1, the saved Or index is used; otherwise the profile's own
		// GetString1053 value is used.
		var index = (int)Workflow.ReadDouble(set.Element(UiText.StringTable.GetString878()), UiText.StringTable.OR(), 0) == 1 ? (int)Workflow.ReadDouble(set.Element(UiText.StringTable.GetString878()), UiText.StringTable.Or(), 0) : (int)Workflow.ReadDouble(profile.Element(UiText.StringTable.GetCachedString545()), UiText.StringTable.GetString1053(), 0);
		// The index is clamped into range, so with 3 instances 5 becomes 2 and -1 becomes 0. A
		// deep copy is returned, so callers can edit it without changing the stored record.
		return instances.Length == 0 ? null : new XElement(instances[Math.Max(0, Math.Min(instances.Length - 1, index))]);
	}

	internal static IEnumerable<XElement> GetComponentItems(XElement review) {
		return review.Element(UiText.StringTable.YD()) == null ? Enumerable.Empty<XElement>() : review.Element(UiText.StringTable.YD()).Elements(UiText.StringTable.Yd());
	}

	internal static void RemoveComponentEntries(XElement review, string component = null) {
		var set = review.Element(UiText.StringTable.YD());
		if (set == null) return;
		// A null component removes the whole container. Otherwise only entries whose YE attribute
		// starts with the component text (ordinal comparison) are removed; a missing attribute is
		// treated as the GetString8 value.
		if (component == null) set.Remove();
		else set.Elements(UiText.StringTable.Yd()).Where(element => ((string)element.Attribute(UiText.StringTable.YE()) ?? UiText.StringTable.GetString8()).StartsWith(component, StringComparison.Ordinal)).Remove();
	}

	internal static void AddComponentEntry(XElement review, StationPoint corner, string component, string reason, bool create = false) {
		var set = review.Element(UiText.StringTable.YD());
		// The container is created on first use.
		if (set == null) { set = new XElement(UiText.StringTable.YD()); review.Add(set); }
		// An entry with the same key, component and reason is not added twice.
		if (set.Elements(UiText.StringTable.Yd()).Any(element => (string)element.Attribute(UiText.StringTable.GetString17()) == corner.Key && (string)element.Attribute(UiText.StringTable.YE()) == component && (string)element.Attribute(UiText.StringTable.Ye()) == reason)) return;
		set.Add(new XElement(UiText.StringTable.Yd(),
			new XAttribute(UiText.StringTable.GetString17(), corner.Key), new XAttribute(UiText.StringTable.GetString980(), corner.Station), new XAttribute(UiText.StringTable.YE(), component),
			new XAttribute(UiText.StringTable.Ye(), reason), new XAttribute(UiText.StringTable.YF(), create)));
	}

	/// <summary>
	/// Builds the corner tab on the form and returns a writer. Edits reach the saved element only
	/// when that writer runs.
	/// </summary>
	internal static Action<XElement> BuildCornerSettingsPage(SettingsForm f, XElement set, Func<XElement> context = null) {
		var saved = set.Element(UiText.StringTable.GetString878());
		var choice = f.Tab(UiText.StringTable.Yf());
		f.AddCheck(choice, UiText.StringTable.xy(), UiText.StringTable.YG(), Workflow.ReadBool(saved, UiText.StringTable.xy(), true), 18);
		f.AddChoice(choice, UiText.StringTable.YB(), new[] { UiText.StringTable.Yg(), UiText.StringTable.YH(), UiText.StringTable.Yh() }, (int)Workflow.ReadDouble(saved, UiText.StringTable.YB(), 0), 66);
		f.AddCheck(choice, UiText.StringTable.YC(), UiText.StringTable.YI(), Workflow.ReadBool(saved, UiText.StringTable.YC(), false), 120);
		f.AddNumber(choice, UiText.StringTable.xk(), UiText.StringTable.Yi(), Workflow.ReadDouble(saved, UiText.StringTable.xk(), 0), 0, 30, 166);
		f.AddNumber(choice, UiText.StringTable.Oq(), UiText.StringTable.YJ(), Workflow.ReadDouble(saved, UiText.StringTable.Oq(), 10), 0, 300, 216);
		f.AddNumber(choice, UiText.StringTable.OQ(), UiText.StringTable.Yj(), Workflow.ReadDouble(saved, UiText.StringTable.OQ(), 40), 1, 500, 266);
		// This number is shown but cannot be edited, yet the writer still saves it.
		f.Numbers[UiText.StringTable.OQ()].ReadOnly = true;
		f.Numbers[UiText.StringTable.OQ()].Enabled = false;
		// Controls at 166 and below are moved down 160 to free the rows at 166, 216 and 266 for
		// the three controls added next.
		foreach (Control control in choice.Controls) if (control.Top >= 166) control.Top += 160;
		f.AddChoice(choice, UiText.StringTable.OR(), new[] { UiText.StringTable.YK(), UiText.StringTable.Yk() }, (int)Workflow.ReadDouble(saved, UiText.StringTable.OR(), 0), 166);
		// The Or choice copies the items of the form's GetString1053 choice, which must already
		// exist on the form. The saved index is clamped to that list.
		f.AddChoice(choice, UiText.StringTable.Or(), f.Choices[UiText.StringTable.GetString1053()].Items.Cast<object>().Select(item => Convert.ToString(item)).ToArray(), Math.Max(0, Math.Min(f.Choices[UiText.StringTable.GetString1053()].Items.Count - 1, (int)Workflow.ReadDouble(saved, UiText.StringTable.Or(), 0))), 216);
		f.AddNumber(choice, UiText.StringTable.kG(), UiText.StringTable.YL(), Workflow.ReadDouble(saved, UiText.StringTable.kG(), 0), 0, 10000, 266);
		// A working copy of the per-corner choices; the Edit dialog changes only this copy.
		var choices = saved != null && saved.Element(UiText.StringTable.YA()) != null ? new XElement(saved.Element(UiText.StringTable.YA())) : new XElement(UiText.StringTable.YA());
		// Keeps the Or items mirroring the GetString1053 items after that selection changes,
		// restoring the previous selection clamped to the new count.
		Action syncCornerTypes = () => {
			var selected = f.Choices[UiText.StringTable.Or()].SelectedIndex;
			f.Choices[UiText.StringTable.Or()].Items.Clear();
			f.Choices[UiText.StringTable.Or()].Items.AddRange(f.Choices[UiText.StringTable.GetString1053()].Items.Cast<object>().ToArray());
			if (f.Choices[UiText.StringTable.Or()].Items.Count > 0) f.Choices[UiText.StringTable.Or()].SelectedIndex = Math.Max(0, Math.Min(f.Choices[UiText.StringTable.Or()].Items.Count - 1, selected));
		};
		f.Choices[UiText.StringTable.GetString1053()].SelectedIndexChanged += (_, _) => syncCornerTypes();
		var list = new ListBox { Left = 18, Top = 490, Width = 610, Height = 125 };
		choice.Controls.Add(list);
		var corners = new List<StationPoint>();
		Action refresh = () => {
			// Uses context() when given, so corners can follow the form's current state. The
			// corners list is indexed by list-box position, so both must stay in the same order.
			using (var model = Workflow.ReadModel(Application.DocumentManager.MdiActiveDocument.Database, context == null ? set : context())) corners = FindRoundedCorners(model);
			list.Items.Clear();
			foreach (var corner in corners) list.Items.Add(corner.Key + UiText.StringTable.uL() + (corner.Angle * 180 / Math.PI).ToString(UiText.StringTable.Wn()) + UiText.StringTable.apZ() + corner.Station.ToString(UiText.StringTable.GetString346()) + UiText.StringTable.GetString347());
		};
		refresh();
		// The corner list is refreshed when the GetString1004 check exists and changes.
		if (f.Checks.ContainsKey(UiText.StringTable.GetString1004())) f.Checks[UiText.StringTable.GetString1004()].CheckedChanged += (_, _) => refresh();
		WorkflowUtilities.CreateButton(choice, 630, UiText.StringTable.Yl(), () => {
			// Editing requires a selected corner.
			if (list.SelectedIndex < 0) throw new ArgumentException(UiText.StringTable.apz());
			var corner = corners[list.SelectedIndex];
			using (var detail = new SettingsForm(UiText.StringTable.aQA(), false)) {
				var page = detail.Tab(UiText.StringTable.aQa());
				// Index 0 in each choice means keep the default and writes no attribute. A style
				// is stored as index minus one, so the second item stores style 0.
				detail.AddChoice(page, UiText.StringTable.GetString1043(), new[] { UiText.StringTable.aQB(), UiText.StringTable.aQb(), UiText.StringTable.aQC(), UiText.StringTable.aQc() }, 0, 20);
				detail.AddChoice(page, UiText.StringTable.Yb(), new[] { UiText.StringTable.aQB(), UiText.StringTable.aQD(), UiText.StringTable.aQd() }, 0, 80);
				if (Application.ShowModalDialog(detail) != DialogResult.OK) return;
				// Any old entry for this key is removed first, so there is at most one per key. If
				// both choices stay at 0, the corner falls back to the set defaults.
				choices.Elements(UiText.StringTable.Ya()).Where(element => (string)element.Attribute(UiText.StringTable.GetString17()) == corner.Key).Remove();
				if (detail.Choices[UiText.StringTable.GetString1043()].SelectedIndex > 0 || detail.Choices[UiText.StringTable.Yb()].SelectedIndex > 0) {
					var choice = new XElement(UiText.StringTable.Ya(), new XAttribute(UiText.StringTable.GetString17(), corner.Key));
					if (detail.Choices[UiText.StringTable.GetString1043()].SelectedIndex > 0) choice.SetAttributeValue(UiText.StringTable.GetString1043(), detail.Choices[UiText.StringTable.GetString1043()].SelectedIndex - 1);
					// For Yb, index 1 stores true and index 2 stores false.
					if (detail.Choices[UiText.StringTable.Yb()].SelectedIndex > 0) choice.SetAttributeValue(UiText.StringTable.Yb(), detail.Choices[UiText.StringTable.Yb()].SelectedIndex == 1);
					choices.Add(choice);
				}
			}
		}, 18, 300);
		WorkflowUtilities.CreateButton(choice, 675, UiText.StringTable.YM(), () => RunReviewSession((string)set.Attribute(UiText.StringTable.GetString33()), f), 18, 300);
		f.Help(choice, UiText.StringTable.Ym(), 722);
		// Each key is written from whichever dictionary holds it: check, then number, then choice.
		// A key in none of them makes the choice lookup throw.
		return saved => {
			foreach (var key in new[] { UiText.StringTable.xy(), UiText.StringTable.YB(), UiText.StringTable.YC(), UiText.StringTable.xk(), UiText.StringTable.Oq(), UiText.StringTable.OQ(), UiText.StringTable.OR(), UiText.StringTable.Or(), UiText.StringTable.kG() })
				if (f.Checks.ContainsKey(key)) saved.SetAttributeValue(key, f.Checks[key].Checked);
				else if (f.Numbers.ContainsKey(key)) saved.SetAttributeValue(key, f.Numbers[key].Value);
				else saved.SetAttributeValue(key, f.Choices[key].SelectedIndex);
			// The YA child is replaced by a copy of the working choices, so the writer can run
			// more than once.
			if (saved.Element(UiText.StringTable.YA()) != null) saved.Element(UiText.StringTable.YA()).Remove();
			saved.Add(new XElement(choices));
		};
	}

	/// <summary>
	/// Nothing is drawn when the review has no GetString878 child. graphics and layers are parallel
	/// lists, with each entity paired to the layer at the same index.
	/// </summary>
	internal static void BuildCornerMarkers(Model model, XElement review, List<Entity> graphics, List<string> layers) {
		var saved = review.Element(UiText.StringTable.GetString878());
		if (saved == null) return;
		foreach (var marker in GetComponentItems(review)) {
			var station = Workflow.ReadDouble(marker, UiText.StringTable.GetString980(), 0);
			// The station is clamped to the plan length for the height lookup, and the Qn setting
			// (default 900) is added to the height.
			var height = Workflow.ProfileHeightAt(model, Math.Max(0, Math.Min(model.Plan.Length, station))) + Workflow.ReadDouble(saved, UiText.StringTable.Qn(), 900);
			var point = model.Plan.At(station);
			var label = (Workflow.ReadBool(marker, UiText.StringTable.YF(), false) ? UiText.StringTable.Yn() : UiText.StringTable.YN()) + (string)marker.Attribute(UiText.StringTable.YE()) + UiText.StringTable.GetCachedString678() + (string)marker.Attribute(UiText.StringTable.Ye());
			foreach (var plan in new[] { false, true }) {
				// The plan position is a 3D point above BaseZ. The other position is a 2D
				// elevation point, with x from ForwardOffset and y from the review's GetString66
				// base plus the height.
				var position = plan ? new Point3d(point.X, point.Y, model.BaseZ + height) : new Point3d(Stairs.MirrorHelpers.ForwardOffset(review, station), Workflow.ReadDouble(review, UiText.StringTable.GetString66(), 0) + height, 0);
				// Entries flagged YF (create) use colour index 30 and all others use 1, both for
				// the circle and its label.
				var color = Workflow.ReadBool(marker, UiText.StringTable.YF(), false) ? (short)30 : (short)1;
				var circle = new Circle(position, Vector3d.ZAxis, 60) { ColorIndex = color };
				graphics.Add(circle); layers.Add(plan ? UiText.StringTable.Yo() : UiText.StringTable.YO());
				var text = new DBText { Position = position + new Vector3d(80, 80, 0), Height = 24, TextString = label, ColorIndex = color };
				graphics.Add(text); layers.Add(plan ? UiText.StringTable.Yo() : UiText.StringTable.YO());
			}
		}
	}

	/// <summary>
	/// First erases previously drawn markers, then draws new ones, then stamps the review text onto
	/// them. All of this happens inside the caller's transaction.
	/// </summary>
	internal static void ApplyCornerMarkers(Database database, Transaction transaction, string reviewID) {
		var review = Workflow.ReadSet(database, reviewID);
		// ToArray is needed because handles are removed during the loop. Handles that cannot be
		// resolved or are erased are skipped and kept.
		foreach (var handle in review.Element(UiText.StringTable.GetString61()).Elements().ToArray()) {
			ObjectId id;
			try { id = LiveRecords.Resolve(database, handle.Value); } catch (Exception) { continue; }
			if (id.IsNull || id.IsErased) continue;
			// Only entities on one of the two marker layers are considered.
			if (!(transaction.GetObject(id, OpenMode.ForRead) is Entity entity) || (entity.Layer != UiText.StringTable.YO() && entity.Layer != UiText.StringTable.Yo())) continue;
			// Only markers tagged with this review under ka are erased. The upgrade to write mode
			// forces opening on locked layers.
			if (LiveRemove.HasMatchingValue(transaction, entity, UiText.StringTable.ka(), reviewID, true)) {
				transaction.GetObject(id, OpenMode.ForWrite, false, true);
				entity.Erase(); handle.Remove();
			}
		}
		var graphics = new List<Entity>();
		var layers = new List<string>();
		using (var model = Workflow.ReadModel(database, review)) BuildCornerMarkers(model, review, graphics, layers);
		var space = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
		for (var i = 0; i < graphics.Count; i++) {
			// Each layer is made to exist and set plottable before the entity is placed on it.
			Persistence.Layer(database, transaction, layers[i], false);
			var table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
			((LayerTableRecord)transaction.GetObject(((SymbolTable)table)[layers[i]], OpenMode.ForWrite)).IsPlottable = true;
			graphics[i].Layer = layers[i];
			space.AppendEntity(graphics[i]);
			transaction.AddNewlyCreatedDBObject(graphics[i], true);
			// The new handle is recorded so the next run can find and erase this entity.
			review.Element(UiText.StringTable.GetString61()).Add(new XElement(UiText.StringTable.GetString62(), graphics[i].Handle.ToString()));
		}
		// The review, now including the new handles, is saved first. Its serialized text is then
		// stamped under ka on the new entities and on other listed entities already tagged with
		// this review.
		Workflow.Save(transaction, database, review);
		var created = new HashSet<ObjectId>(graphics.Select(entity => entity.ObjectId));
		var text = review.ToString(SaveOptions.DisableFormatting);
		foreach (var handle in review.Element(UiText.StringTable.GetString61()).Elements()) {
			ObjectId id;
			try { id = LiveRecords.Resolve(database, handle.Value); } catch (Exception) { continue; }
			if (id.IsNull || id.IsErased) continue;
			if (!(transaction.GetObject(id, OpenMode.ForRead) is Entity entity)) continue;
			if (created.Contains(id) || LiveRemove.HasMatchingValue(transaction, entity, UiText.StringTable.ka(), reviewID, true)) {
				transaction.GetObject(id, OpenMode.ForWrite, false, true);
				Persistence.Set(transaction, entity, UiText.StringTable.ka(), text);
			}
		}
	}

	internal static void SaveComponentEntries(Database database, XElement value, string component) {
		// Entries are replaced, saved and redrawn in one transaction. If any step throws, it is
		// disposed without Commit and nothing persists.
		using var transaction = database.TransactionManager.StartTransaction();
		var review = Workflow.ReadSet(database, (string)value.Attribute(UiText.StringTable.GetString33()));
		RemoveComponentEntries(review, component);
		// Copies from value those entries whose component starts with the given text, after the
		// same prefix was removed from the stored review.
		foreach (var marker in GetComponentItems(value).Where(element => ((string)element.Attribute(UiText.StringTable.YE()) ?? UiText.StringTable.GetString8()).StartsWith(component, StringComparison.Ordinal))) {
			if (review.Element(UiText.StringTable.YD()) == null) review.Add(new XElement(UiText.StringTable.YD()));
			review.Element(UiText.StringTable.YD()).Add(new XElement(marker));
		}
		Workflow.Save(transaction, database, review);
		// Redraws from the set just saved, inside the same transaction.
		ApplyCornerMarkers(database, transaction, (string)value.Attribute(UiText.StringTable.GetString33()));
		transaction.Commit();
	}

	internal static void RunReviewSession(string reviewID, Form owner = null) {
		var document = Application.DocumentManager.MdiActiveDocument;
		// Without an owner form, or with no entries, a single preview is shown and no prompt loop
		// runs.
		if (owner == null) { Preview(reviewID); return; }
		if (!GetComponentItems(Workflow.ReadSet(document.Database, reviewID)).Any()) { Preview(reviewID); return; }
		using (document.Editor.StartUserInteraction(owner.Handle))
			while (true) {
				Preview(reviewID);
				// Enter or the first keyword moves to the next entry, Cancel leaves the loop, and
				// the third keyword returns.
				var options = new PromptKeywordOptions(UiText.StringTable.YP()) { AllowNone = true };
				foreach (var keyword in new[] { UiText.StringTable.Mx(), UiText.StringTable.GetString139(), UiText.StringTable.GetString140() }) options.Keywords.Add(keyword);
				var result = document.Editor.GetKeywords(options);
				if (result.Status == PromptStatus.Cancel) break;
				if (result.StringResult == UiText.StringTable.GetString140()) return;
				// Subtracting two undoes the increment from the last Preview and steps back one
				// more, clamped at 0.
				if (result.StringResult == UiText.StringTable.GetString139()) reviewIndex = Math.Max(0, reviewIndex - 2);
			}
	}

	static void Preview(string reviewID) {
		var document = Application.DocumentManager.MdiActiveDocument; var database = document.Database;
		var review = Workflow.ReadSet(database, reviewID);
		var markers = GetComponentItems(review).ToArray();
		if (markers.Length == 0) { document.Editor.WriteMessage(UiText.StringTable.Yp()); return; }
		// With 3 markers and reviewIndex 4, marker 1 is shown and the cursor becomes 5.
		var marker = markers[reviewIndex++ % markers.Length];
		using var model = Workflow.ReadModel(database, review);
		using var view = document.Editor.GetCurrentView();
		var point = model.Plan.At(Workflow.ReadDouble(marker, UiText.StringTable.GetString980(), 0));
		// The view point sits at the same height as the drawn plan marker.
		point = new Point3d(point.X, point.Y, model.BaseZ + Workflow.ProfileHeightAt(model, Workflow.ReadDouble(marker, UiText.StringTable.GetString980(), 0)) + Workflow.ReadDouble(review.Element(UiText.StringTable.GetString878()), UiText.StringTable.Qn(), 900));
		// The matrix maps view coordinates to world coordinates using the view direction, target
		// and twist. Its inverse puts the point into view coordinates, so its X and Y can become
		// the view centre.
		var matrix = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * Matrix3d.Displacement(view.Target - Point3d.Origin) * Matrix3d.PlaneToWorld(view.ViewDirection);
		var local = point.TransformBy(matrix.Inverse());
		// The window is a fixed 1400 by 1100 drawing units around the entry.
		view.CenterPoint = new Point2d(local.X, local.Y); view.Width = 1400; view.Height = 1100;
		document.Editor.SetCurrentView(view);
		document.Editor.WriteMessage(UiText.StringTable.YQ() + (string)marker.Attribute(UiText.StringTable.GetString17()) + UiText.StringTable.uL() + (string)marker.Attribute(UiText.StringTable.YE()) + UiText.StringTable.uL() + (string)marker.Attribute(UiText.StringTable.Ye()));
	}
}
