/*
 * Builds, checks, saves and draws a stair made of treads, each with an inner and an outer edge
 * path. PromptTreads asks for a tolerance and then the tread edges, orients the first tread from a
 * picked point and snaps each later tread onto the previous one's end points. ToXml and FromXml
 * save and restore the model. Validate checks rises and risers against a Settings object, and
 * AddStairEntities then walks the treads to fill the parallel entity and layer lists.
 * AddNamedEntity keeps those two lists index-aligned.
 */
namespace Stairs;

using System.Xml.Linq;

using TelsaNia;
using IxteRo;
using SelleTra;
using Licensing;
using UiText;
using App.FieldReset;

using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.AutoCAD.EditorInput;

internal sealed partial class StairModel
{
	/// <summary>
	/// Reverses Inner when its last vertex is strictly nearer pointLR, so Inner starts at the
	/// picked end. Outer is reversed when crossing its ends against Inner's gives a smaller total
	/// gap. Example: inner (0,0)→(10,0) and outer (10,1)→(0,1) give c1 ≈ 20.1 and c2 = 2, so Outer
	/// is reversed.
	/// </summary>
	private static void OrientTreadEnds(Tread tr, Point2d pointLR)
	{
		var T1 = tr.Inner;
		var T2 = tr.Outer;
		if (T1.Last().Point.GetDistanceTo(pointLR) < T1[0].Point.GetDistanceTo(pointLR))
			T1 = ReversePath(T1);
		var c1 = T1[0].Point.GetDistanceTo(T2[0].Point)
				+ T1.Last().Point.GetDistanceTo(T2.Last().Point);
		var c2 = T1[0].Point.GetDistanceTo(T2.Last().Point)
				+ T1.Last().Point.GetDistanceTo(T2[0].Point);
		tr.Inner = T1;
		tr.Outer = c2 < c1 ? ReversePath(T2) : T2;
	}

	/// <summary>
	/// Rejects a tread whose inner and outer paths meet within 0.001 at either end, then closes the
	/// tread outline at elevation 0 and rejects an enclosed area under 0.001. The polyline and
	/// region are disposed in both cases.
	/// </summary>
	private static void ValidateTread(Tread tr, int treadNumber)
	{
		var in1 = tr.Inner;
		var out1 = tr.Outer;
		if (in1[0].Point.GetDistanceTo(out1[0].Point) < 0.001 || in1.Last().Point.GetDistanceTo(out1.Last().Point) < 0.001)
			throw new ArgumentException(StringTable.GetString1206() + treadNumber + StringTable.GetString1290());
		using (var poly = CreateTreadPolyline(tr, 0.0))
		using (var region = RailSolidBuilder.RegionOf(poly))
		{
			if (region.Area < 0.001)
				throw new ArgumentException(StringTable.GetString1206() + treadNumber + StringTable.GetString1291());
		}
	}

	/// <summary>
	/// Returns null on any cancel. Enter at the tolerance prompt keeps the default Tolerance, and a
	/// value above 5 throws. From the second tread on, a keyword prompt can end the loop, which
	/// also stops at 500 treads. Fewer than two treads throws.
	/// </summary>
	private static StairModel PromptTreads(Editor ed, Database db)
	{
		var pro = new PromptDoubleOptions(StringTable.GetString1292())
			{ AllowNone = true, AllowNegative = false, AllowZero = false, UseDefaultValue = true,
				DefaultValue = Tolerance };
		var r1 = ed.GetDouble(pro);
		if (r1.Status != PromptStatus.OK && r1.Status != PromptStatus.None) return null;
		double tol = r1.Status == PromptStatus.None ? Tolerance : r1.Value;
		if (tol > 5.0)
			throw new ArgumentException(StringTable.GetString1293());
		var wf = new StairModel();

		do
		{
			int tread = wf.Count + 1;
			if (tread > 1)
			{
				var pro1 = new PromptKeywordOptions(StringTable.GetString1294())
					{ AllowNone = true };
				pro1.Keywords.Add(StringTable.GetString1295());
				pro1.Keywords.Add(StringTable.GetString1296());
				var r2a = ed.GetKeywords(pro1);
				if (r2a.Status == PromptStatus.Cancel) return null;
				else if (r2a.StringResult == StringTable.GetString1296()) break;
			}

			var inn = PickPath(ed, db, StringTable.GetString1297() + tread.ToString()
					+ StringTable.GetString1298(), tol);
			var out1 = PickPath(ed, db, StringTable.GetString1297() + tread.ToString()
					+ StringTable.GetString1299(), tol);
			var tr = new Tread() { Inner = inn, Outer = out1 };

			if (tread == 1)
			{
				var r2 = ed.GetPoint(StringTable.GetString1300());
				if (r2.Status != PromptStatus.OK) return null;
				// The picked point is in UCS coordinates, so it is transformed to world
				// coordinates before orienting the first tread.
				OrientTreadEnds(tr, ToPoint2d(r2.Value.TransformBy(ed.CurrentUserCoordinateSystem)));
			}
			else
			{
				var prev = wf.treads.Last();
				// Later treads are chained: each new edge's first vertex is snapped onto the
				// previous tread's matching end point, so adjacent treads share a point.
				tr.Inner = AnchorFirstVertex(inn, prev.Inner.Last().Point, tol, tread, StringTable.GetString1131());
				tr.Outer = AnchorFirstVertex(out1, prev.Outer.Last().Point, tol, tread, StringTable.GetString1132());
			}

			var pro2 = new PromptKeywordOptions(StringTable.GetString1301())
					{ AllowNone = true };
			pro2.Keywords.Add(StringTable.GetString1202());
			pro2.Keywords.Add(StringTable.GetCachedString400());
			var r3 = ed.GetKeywords(pro2);
			if (r3.Status == PromptStatus.Cancel)  return null;
			// Landing is set only when the second keyword is chosen.
			tr.Landing = r3.StringResult == StringTable.GetCachedString400();

			// A tread is validated before it is added, so a failing tread throws and the model
			// built so far is discarded.
			ValidateTread(tr, tread);
			wf.treads.Add(tr);
		} 
		while(wf.Count != 500);
		if (wf.Count < 2)
			throw new ArgumentException(StringTable.GetString1302());
		return wf;
	}

	/// <summary>
	/// Reverses verts when their last point is strictly nearer start, and throws when the first
	/// point is still farther than tol. Otherwise the first vertex is overwritten with start
	/// exactly. Example: tol 0.5 and start (0,0): a first vertex at (0.3,0) becomes (0,0), while
	/// one at (0.6,0) throws.
	/// </summary>
	private static List<PathPoint> AnchorFirstVertex(List<PathPoint> verts,
			Point2d start, double tol, int tread, string edge)
	{
		if (verts.Last().Point.GetDistanceTo(start) < verts[0].Point.GetDistanceTo(start))
			verts = ReversePath(verts);
		if (verts[0].Point.GetDistanceTo(start) > tol)
			throw new ArgumentException(StringTable.GetString1206() + tread.ToString()
				+ StringTable.GetString723() + edge + StringTable.GetString1303());
		verts[0].Point = start;
		return verts;
	}

	private static XElement BuildVertexElement(string name, List<PathPoint> verts)
	{
		return new XElement(name, verts.Select(v => v.ToXml()));
	}

	/// <summary>
	/// liveSources is written as a copy made by the XElement copy constructor and is left out when
	/// null.
	/// </summary>
	internal XElement ToXml()
	{
		return new XElement(StringTable.GetString77(),
			Route.DoubleAttribute(StringTable.GetString1225(), Base),
			EnumerateAttributes(), liveSources == null ? null : new XElement(liveSources),
			treads.Select(t => t.ToXml()));
	}

	private static List<PathPoint> ReadVertices(XElement el)
	{
		return el.Elements(StringTable.GetString1304()).Select(e => PathPoint.FromXml(e)).ToList();
	}

	/// <summary>
	/// A null root gives null, and a missing Base reads as 0. FullInner and FullOuter stay null
	/// when their child element is absent. Level is assigned only when its attribute exists, so
	/// otherwise the Tread default stands.
	/// </summary>
	internal static StairModel FromXml(XElement root)
	{
		if (root == null) return null;
		var s = new StairModel() { Base = Workflow.ReadDouble(root, StringTable.GetString1225(), 0) };
		s.ReadAttributes(root);
		if (root.Element(StringTable.GetString1155()) != null)
			s.liveSources = new XElement(root.Element(StringTable.GetString1155()));
		foreach (XElement el in root.Elements(StringTable.GetString1305()))
		{
			var t = new Tread()
			{
				Landing = Workflow.ReadBool(el, StringTable.GetString1262(), false),
				Inner = ReadVertices(el.Element(StringTable.GetString1306())),
				Outer = ReadVertices(el.Element(StringTable.GetString5())),
				FullInner = el.Element(StringTable.GetString1307()) == null ? null : ReadVertices(el.Element(StringTable.GetString1307())),
				FullOuter = el.Element(StringTable.GetString1308()) == null ? null : ReadVertices(el.Element(StringTable.GetString1308())),
			};
			if (el.Attribute(StringTable.GetString67()) != null)
				t.Level = Workflow.ReadDouble(el, StringTable.GetString67(), 0);
			s.treads.Add(t);
		}
		return s;
	}

	/// <summary>
	/// Vertices are appended in sequence order with their bulges and zero widths, and all of them
	/// lie at Z = elev.
	/// </summary>
	private static Polyline CreatePolyline(IEnumerable<PathPoint> seq, double elev, bool closed = false)
	{
		var pl = new Polyline();
		foreach (var v in seq)
			pl.AddVertexAt(pl.NumberOfVertices, v.Point, v.Bulge, 0.0, 0.0);
		pl.Closed = closed;
		pl.Elevation = elev;
		return pl;
	}

	/// <summary>
	/// Inner runs forward and Outer backward, so the closed loop goes around the tread once.
	/// </summary>
	private static Polyline CreateTreadPolyline(Tread t, double elev)
	{
		return CreatePolyline(t.Inner.Concat(ReversePath(t.Outer)), elev, true);
	}

	/// <summary>
	/// tq is a fraction of the total length: 0 gives the start and 1 the end.
	/// </summary>
	private static Point3d GetPointAtFraction(Polyline pl, double tq)
	{
		return pl.GetPointAtDist(pl.Length * tq);
	}

	private static Polyline BuildStringerOffset(Polyline A, Polyline B, bool front, double offs, bool closeCaps, double zB)
	{
		return BlendPolylines(A, B, front, offs, closeCaps, zB);
	}

	/// <summary>
	/// Appends exactly one entry to each list, so ents[i] is always drawn on layers[i].
	/// </summary>
	internal static void AddNamedEntity(List<Entity> ents, List<string> layers, Entity e, string lyr)
	{
		ents.Add(e);
		layers.Add(StringTable.GetString1309() + lyr);
	}

	/// <summary>
	/// A front build-up is validated on the adjusted copy with its derived settings, and the checks
	/// below are skipped. Every rise must be over 0.001 and over the finish thickness. Riser checks
	/// run only where HasRiserAt allows one.
	/// </summary>
	internal void Validate(Settings set)
	{
		if (PolylineSource && !SourceConfirmed)
			throw new ArgumentException(StringTable.GetString1310());
		if (AddsFrontBuildUp)
		{
			CreateAdjustedTreads(set, out Settings tsset).Validate(tsset);
			return;
		}

		StairSteelBuilder.ValidateSteelSettings(set);
		if (set.IncludeSteelRisers && set.RiserSteelThickness <= 0.0)
			throw new ArgumentException(StringTable.GetString98());

		// Without an FFL tread, one extra rise at index Count is checked as well.
		for (int t = 0; t < Count + (!set.IncludeFFLTread ? 1 : 0); t++)
		{
			// tb is the rise from level t-1 to level t. At t = 0 this compares against the level
			// at index -1.
			double tb = GetTreadLevel(set, t) - GetTreadLevel(set, t - 1);
			if (tb <= 0.001)
				throw new ArgumentException(StringTable.GetString1311());
			if (tb <= set.Finish)
				throw new ArgumentException(StringTable.GetString1312());
			if (HasRiserAt(set, t))
			{
				if (set.IncludeRisers)
				{
					if (set.FinishedRiserSolid && set.RiserFinishDepth <= 0.001)
						throw new ArgumentException(StringTable.GetString1313());
					if (t == 0 && set.AdjustFirstRiser
							&& tb - set.Finish <= set.FirstRiserAdjustment)
						throw new ArgumentException(StringTable.GetString1314());
				}
				if (set.IncludeSteelRisers
						&& GetRiserTop(set, t) - GetRiserBottom(set, t) <= 0.001)
					throw new ArgumentException(StringTable.GetString1315() + (t + 1) + StringTable.GetString113());
			}
		}
	}

	/// <summary>
	/// Only the first index needs FirstRiser and only the last index mx needs LastRiser. Example:
	/// Count 5 without an FFL tread gives mx = 5, so indices 1–4 always have a riser.
	/// </summary>
	private bool HasRiserAt(Settings set, int t)
	{
		int mx = set.IncludeFFLTread ? Count - 1 : Count;
		return (t != 0 || set.FirstRiser) && (t != mx || set.LastRiser);
	}

	/// <summary>
	/// Only the first tread's start is raised, and only when AdjustFirstRiser is set.
	/// </summary>
	private double GetTreadStart(Settings set, int t)
	{
		return GetTreadLevel(set, t - 1) + (t == 0 && set.AdjustFirstRiser
				? set.FirstRiserAdjustment : 0.0);
	}

	private double GetRiserBottom(Settings set, int t)
	{
		// Risers after the first start RiserBottomGap above the tread start, less the finish
		// thickness.
		return GetTreadStart(set, t) + (t == 0 ? 0.0 : set.RiserBottomGap - set.Finish);
	}

	private double GetRiserTop(Settings set, int t)
	{
		return GetTreadLevel(set, t) - set.Finish - set.Steel - set.RiserTopGap;
	}

	/// <summary>
	/// Returns 0 for a disabled side; side true means inner. The radius gap is negated on the outer
	/// side, half the stringer width is added, and the result is clamped at 0. Example: inner
	/// radius 120, Inner 100 and width 40 give 20 + 20 = 40.
	/// </summary>
	private static double GetStringerOffset(Settings set, bool side)
	{
		if (!(side ? set.SInnerEnabled : set.SOuterEnabled)) return 0.0;
		double go = StairCommands.StringerRadius(set, side) - (side ? set.Inner : set.Outer);
		return Math.Max(0.0, (side ? go : -go) + (side ? set.SInnerWidth : set.SOuterWidth) / 2.0);
	}

	/// <summary>
	/// Requires more than 0.01 of the span to remain once both stringer offsets are taken away.
	/// </summary>
	private static void CheckClearance(double span, double c1, double c2)
	{
		if (span - c1 - c2 <= 0.01)
			throw new ArgumentException(StringTable.GetString1316());
	}

	/// <summary>
	/// Samples the two edges at sg + 1 matching fractions, where sg is ceil(longer length / 25)
	/// clamped to 1..150. Example: lengths 1000 and 800 give 40 segments and 41 checks. Each offset
	/// line is then trimmed by SFront at its start and by z at its end before the two are joined
	/// into a closed outline.
	/// </summary>
	private static Polyline BuildStringerSolid(Polyline o, Polyline i, Settings set, double elev, bool closeCaps)
	{
		double cr = GetStringerOffset(set, true), cl = GetStringerOffset(set, false);
		int sg = Math.Max(1, Math.Min(150, (int)Math.Ceiling(Math.Max(o.Length, i.Length) / 25.0)));
		for (int k = 0; k <= sg; k++)
		{
			double t = k / (double)sg;
			CheckClearance(GetPointAtFraction(o, t).DistanceTo(GetPointAtFraction(i, t)), cr, cl);
		}
		using (var or = BuildStringerOffset(o, i, true, cr, false, elev))
		using (var ol = BuildStringerOffset(o, i, false, -cl, false, elev))
		{
			// When caps are closed, Back is not added, so the end trim is −SBack, which extends
			// the end.
			double z = (closeCaps ? 0.0 : set.Back) - set.SBack;
			var rT = TrimPolylineVertices(or, set.SFront, z);
			var lT = TrimPolylineVertices(ol, set.SFront, z);
			var pl = CreatePolyline(rT.Concat(ReversePath(lT)), elev, true);
			try
			{
				using (var reg = RailSolidBuilder.RegionOf(pl))
				{
					if (reg.Area <= 0.001)
						throw new ArgumentException(StringTable.GetString1317());
				}
				return pl;
			}
			catch { pl.Dispose(); throw; }
		}
	}

	/// <summary>
	/// front acts on the start: a positive value extends it, a negative one trims it. subtract acts
	/// on the end: a positive value trims it, a negative one extends it. When both are positive,
	/// the start is extended before the end trim, so that trim is measured on the longer path.
	/// </summary>
	private static List<PathPoint> TrimPolylineVertices(Polyline o, double front, double subtract)
	{
		if (o.Length + front - subtract <= 0.001)
			throw new ArgumentException(StringTable.GetString1318());
		var pS = ReadCurve(o);
		if (front > 0.0 && subtract > 0.0)
		{
			return OffsetVertices(ReversePath(OffsetVertices(ReversePath(pS), -front)), subtract);
		}
		return ReversePath(OffsetVertices(ReversePath(OffsetVertices(pS, subtract)), -front));
	}

	/// <summary>
	/// Normalizes settings, delegates a front build-up to the adjusted copy, and validates before
	/// anything is drawn. Concrete segments and cached profiles are disposed in finally even when a
	/// step throws.
	/// </summary>
	internal void AddStairEntities(Settings set,
		List<Entity> ents, List<string> hdLayers)
	{
		TrayModel.NormalizeSettings(set);
		if (AddsFrontBuildUp)
		{
			CreateAdjustedTreads(set, out Settings tsset).AddStairEntities(tsset, ents, hdLayers);
			return;
		}
		Validate(set);
		var conTreads = new List<StairConcrete.StairSegment>();
		var profCache = new Dictionary<string,
			List<Polyline>>();
		try
		{
		for (int t = 0; t < Count; t++)
		{
			Tread tr = treads[t];
			double tb = GetTreadLevel(set, t);
			// gt marks the last tread as the FFL tread when IncludeFFLTread is set.
			bool gt = set.IncludeFFLTread && t == Count - 1;
			using (var polyI = CreatePolyline(tr.Inner, tb))
			using (var polyO = CreatePolyline(tr.Outer, tb))
			{
				// Clones are added because polyI and polyO are disposed when the using block ends.
				AddNamedEntity(ents, hdLayers, (Polyline)polyI.Clone(), StringTable.GetString1319());
				AddNamedEntity(ents, hdLayers, (Polyline)polyO.Clone(), StringTable.GetString1320());
				double ig = StairCommands.StringerRadius(set, true) - set.Inner;
				double ig2 = StairCommands.StringerRadius(set, false) - set.Outer;
				if (set.SInnerEnabled) AddNamedEntity(ents, hdLayers,
					GetCachedPolyline(profCache, StringTable.GetString1321(), t, tb, true, ig, false), StringTable.GetString1321());
				if (set.SOuterEnabled) AddNamedEntity(ents, hdLayers,
					GetCachedPolyline(profCache, StringTable.GetString1322(), t, tb, false, ig2, false), StringTable.GetString1322());
				// StringerMode 1 adds a profile with zero offset. The extra inner profile is
				// skipped for modes 1 and 3, and the extra outer one for modes 1 and 2.
				if (set.StringerMode == 1) AddNamedEntity(ents, hdLayers,
					GetCachedPolyline(profCache, StringTable.GetString1323(), t, tb, true, 0.0, true), StringTable.GetString1323());
				if (set.StringerMode != 1 && set.StringerMode != 3
						&& Math.Abs(set.ExtraInnerOffset) > 0.001)
					AddNamedEntity(ents, hdLayers, GetCachedPolyline(profCache, StringTable.GetString1324(), t, tb, true, ig + set.ExtraInnerOffset, false), StringTable.GetString1324());
				if (set.StringerMode != 1 && set.StringerMode != 2
						&& Math.Abs(set.ExtraOuterOffset) > 0.001)
					AddNamedEntity(ents, hdLayers, GetCachedPolyline(profCache, StringTable.GetString1325(), t, tb, false, ig2 + set.ExtraOuterOffset, false), StringTable.GetString1325());
				if (set.HInnerEnabled) AddNamedEntity(ents, hdLayers,
					GetCachedPolyline(profCache, StringTable.GetString1326(), t, tb, true, StairCommands.HandrailRadius(set, true) - set.Inner, false),
					StringTable.GetString1326());
				if (set.HOuterEnabled) AddNamedEntity(ents, hdLayers,
					GetCachedPolyline(profCache, StringTable.GetString1327(), t, tb, false, StairCommands.HandrailRadius(set, false) - set.Outer, false),
					StringTable.GetString1327());
				AddNamedEntity(ents, hdLayers, CreateTreadSolid(tr, tb, ComputeRiserDepth(set, gt)),
						tr.Landing ? StringTable.GetString1330() :
						TrayModel.IsHoleDropEnabled(set) && set.FoldMode == 3 ? StringTable.GetString1329() : StringTable.GetString1328());
				if (set.FinishBoth)
				{
					// The lower finish copy sits Finish below the tread. It is skipped for
					// non-landing treads when hole drop is on with FoldMode 3.
					if (!TrayModel.IsHoleDropEnabled(set) || set.FoldMode != 3 || tr.Landing)
						AddNamedEntity(ents, hdLayers, CreateTreadSolid(tr, tb - set.Finish,
							ComputeRiserDepth(set, gt)),
							tr.Landing ? StringTable.GetString1332() : StringTable.GetString1331());
				}
				// Only one branch runs: dimensions for non-landing hole-drop treads, then a steel
				// riser, then a plain steel outline.
				if (TrayModel.IsHoleDropEnabled(set) && !tr.Landing)
					AddTreadDimensions(set, t, ents, hdLayers);
				else if (set.IncludeSteel && IsAdjacentTreadVisible(set, t))
					AddSteelRiser(set, t, ents, hdLayers);
				else if (set.IncludeSteel)
				{
					string lyr = tr.Landing ? StringTable.GetString794() : StringTable.GetString793();
					var st = GetTreadPolyline(t, set, tb, gt);
					// The registered frame has its origin at the inner start, its X axis toward
					// the outer start and its Y axis along the inner edge's start tangent.
					StairBuilder2.RegisterLevel(st, GetTreadLevel(set, t) - GetTreadLevel(set, t - 1), (polyI.Length + polyO.Length) / 2.0,
						new StairBuilder2.LocalFrame { Origin = polyI.StartPoint,
							AxisX = (polyO.StartPoint - polyI.StartPoint).GetNormal(),
							AxisY = polyI.GetFirstDerivative(polyI.StartParam).GetNormal() });
					AddNamedEntity(ents, hdLayers, st, lyr + StringTable.GetString1333());
					if (set.SteelBoth)
					{
						var bl = (Polyline)st.Clone();
						bl.Elevation -= set.Steel;
						AddNamedEntity(ents, hdLayers, bl, lyr + StringTable.GetString1334());
					}
				}
				if (set.StructureType == 1)
				{
					// A stored structureOriginal supplies the concrete geometry, and then the
					// riser back is not offset.
					var sx = structureOriginal == null ? tr : structureOriginal.treads[t];
					using (var sI = CreatePolyline(sx.Inner, tb))
					using (var sO = CreatePolyline(sx.Outer, tb))
					{
						var csr = new StairConcrete.StairSegment(
							(Polyline)sI.Clone(), (Polyline)sO.Clone(),
							CreateTreadPolyline(sx, tb), tb, tr.Landing | gt);
						conTreads.Add(csr);
						if (StairConcrete.ShouldIncludeRiser(set.IncludeRisers,
								set.FirstRiser, set.LastRiser, t, gt))
							csr.RiserBack = GetOffsetEndpoints(sI, sO, false,
								structureOriginal == null
									? set.RiserSetback + set.RiserFinishDepth : 0.0);
					}
				}
			}
		}
		LiveStairSolids.Add(ents, hdLayers, set.Finish, set.Steel,
			set.FinishedTreadSolid, set);

		if (set.IncludeRisers || set.IncludeSteelRisers)
			AddStairEntities2(set, ents, hdLayers);
		if (set.StructureType == 1)
			StairConcrete.BuildConcreteSolids(ents, hdLayers, conTreads, set.Base,
				set.Base + set.Height, set.Finish, set.ConcreteWaist,
				set.ConcreteLandingWaist, set.ConcreteJunctionRadius, false);
		}
		finally
		{
			foreach (var cs in conTreads) cs.Dispose();
			foreach (var g in profCache.Values)
				foreach (var e in g)
					if (e != null) e.Dispose();
		}
	}

	/// <summary>
	/// Always returns new vertex copies. A dist under 1e-5 returns them unchanged. A negative dist
	/// appends a straight point |dist| past the end along the end tangent. A positive dist cuts
	/// that length off the end and throws if it is not less than the length minus 0.001.
	/// </summary>
	private static List<PathPoint> OffsetVertices(List<PathPoint> verts, double dist)
	{
		var res = verts.Select(v => new PathPoint(v.Point, v.Bulge)).ToList();
		if (Math.Abs(dist) < 1e-5) return res;
		using (var pl = CreatePolyline(verts, 0.0))
		{
			if (dist < 0.0)
			{
				var dir = pl.GetFirstDerivative(pl.EndPoint).GetNormal();
				res.Add(new PathPoint(ToPoint2d(pl.EndPoint - dir * dist), 0.0));
				return res;
			}
			if (dist >= pl.Length - 0.001)
				throw new ArgumentException(StringTable.GetString1335());
			double param = pl.GetParameterAtDistance(pl.Length - dist);
			int seg = (int)Math.Floor(param);
			res = res.Take(seg + 1).ToList();
			// The cut segment's bulge is rescaled to the kept fraction of its arc. Example: a
			// semicircle, bulge 1, cut at half gives tan(π/8) ≈ 0.414, a quarter circle.
			res[seg].Bulge = Math.Tan(Math.Atan(verts[seg].Bulge) * (param - seg));
			var cut = ToPoint2d(pl.GetPointAtParameter(param));
			// When the cut lands on the segment's start vertex, no point is added and that
			// vertex's bulge is cleared, because it becomes the last vertex.
			if (res[seg].Point.GetDistanceTo(cut) > 1e-5)
				res.Add(new PathPoint(cut, 0.0));
			else
				res[seg].Bulge = 0.0;
		}
		return res;
	}

	/// <summary>
	/// The full paths are used when present. Each edge is cut back by depth plus its rear
	/// correction, and the indices of the last vertex and of the last inner vertex are passed to
	/// AssignIndexedRoles.
	/// </summary>
	private static Polyline CreateTreadSolid(Tread t, double elev, double depth)
	{
		var inn = OffsetVertices(t.FullInner ?? t.Inner, depth + t.RearInnerCorrection).ToList();
		var outList = OffsetVertices(t.FullOuter ?? t.Outer, depth + t.RearOuterCorrection).ToList();
		var pl = CreatePolyline(inn.Concat(ReversePath(outList)), elev, true);
		TreadRounding.AssignIndexedRoles(pl, pl.NumberOfVertices - 1, inn.Count - 1);
		return pl;
	}

	/// <summary>
	/// dR is perpendicular to the line between the two chosen end points in the XY plane. It is
	/// flipped to agree with the summed tangents there, and both points are moved by mdZZ along it.
	/// Example: points (0,0,0) and (0,1,0) give (−1,0,0), which flips to +X when the tangents point
	/// +X.
	/// </summary>
	private static Point3d[] GetOffsetEndpoints(Polyline plO, Polyline plI, bool front, double mdZZ)
	{
		var pO = front ? plO.EndPoint : plO.StartPoint;
		var pI = front ? plI.EndPoint : plI.StartPoint;
		var dR = Vector3d.ZAxis.CrossProduct(pI - pO).GetNormal();
		if (dR.DotProduct(plO.GetFirstDerivative(pO) + plI.GetFirstDerivative(pI)) < 0.0)
			dR = -dR;
		return [pO + dR * mdZZ, pI + dR * mdZZ];
	}
}
