/*
 * Decides how posts and infill pieces are laid out along a stair plan measured by station. Manual,
 * Landing, Enabled and IsInfillActive classify the plan, steps and settings. BuildBalusters puts a
 * post on every n-th tread and then fills landing spans between treads through StepSpacer. Seed
 * either returns a plain SectionLayout or collects posts and fills the gaps between them with
 * pattern pieces through FillSpan. Build hands per-step segments to BalustradeLayoutCalculator
 * when the mode is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using App.FieldReset;
using IxteRo;
using NorvaRo;
using Stairs;
using UiText;

namespace SelleTra
{
	public static partial class TreadInfillLayout
	{
		/// <summary>
		/// A null PlanId is replaced by the GetString8 string before the ordinal prefix test.
		/// </summary>
		public static bool Manual(Model model) { return (model.PlanId ?? StringTable.GetString8()).StartsWith(StringTable.wI(), StringComparison.Ordinal); }

		/// <summary>
		/// In a manual plan, a step with a handle is not treated as a landing.
		/// </summary>
		public static bool Landing(Model model, Step step) { return step.Landing && !step.FFLTread && (!Manual(model) || string.IsNullOrEmpty(step.Handle)); }

		/// <summary>
		/// Requires the mode setting to be 1 or 2 and the second setting to equal 1.
		/// </summary>
		public static bool Enabled(XElement c) { return (Workflow.ReadDouble(c, StringTable.aHB(), 0) == 1 || Workflow.ReadDouble(c, StringTable.aHB(), 0) == 2) && Workflow.ReadDouble(c, StringTable.GetString1007(), 0) == 1; }

		/// <summary>
		/// Passes the same nose distance for both ends.
		/// </summary>
		public static double[] Offsets(double length, int count, double nose, double centres, bool equal) { return BalustradeLayoutCalculator.SpreadPosts(length, count, nose, nose, centres, equal); }

		public static double[] Offsets(double length, int count, double nose, double rear, double centres, bool equal) { return BalustradeLayoutCalculator.SpreadPosts(length, count, nose, rear, centres, equal); }

		/// <summary>
		/// While the link flag is set (default true) the rear equals the nose. Otherwise the rear
		/// value is used, falling back to the nose.
		/// </summary>
		static double RearOffset(XElement config, string prefix) { return Workflow.ReadBool(config, prefix + StringTable.aHb(), true) ? Workflow.ReadDouble(config, prefix + StringTable.aHc(), 50) : Workflow.ReadDouble(config, prefix + StringTable.aHC(), Workflow.ReadDouble(config, prefix + StringTable.aHc(), 50)); }

		internal static bool IsInfillActive(XElement f) { return Workflow.ReadBool(f, StringTable.GetString1052(), false) && Workflow.ReadDouble(f, StringTable.aaI(), 0) == 1; }

		internal static List<IxteRo.Placement> BuildBalusters(Model model, XElement config, double start, double end, double width, int type)
		{
			// Defaults are first 1, every 3 and offset 50. minimum falls back to a second setting
			// and then to 1500.
			int first = (int)Workflow.ReadDouble(config, StringTable.aaj(), 1), every = (int)Workflow.ReadDouble(config, StringTable.aak(), 3); int number = 0; double offset = Workflow.ReadDouble(config, StringTable.aal(), 50), treadStart = 0; var items = new List<IxteRo.Placement>(); var minimum = Workflow.ReadDouble(config, StringTable.aam(), Workflow.ReadDouble(config, StringTable.aaF(), 1500));
			if (minimum <= 0) throw new ArgumentException(StringTable.aHE());
			var spans = new List<Tuple<double, double, int>>();
			if (first < 1 || every < 1 || offset < 0) throw new ArgumentException(StringTable.aHe());
			foreach (Step step in model.Steps)
			{
				// was is the start station of this step and treadStart its end.
				double was = treadStart; treadStart += step.Length;
				// Adjacent landings with no counted tread between them merge. For example, 0–300
				// and 300–900 with number 0 become (0, 900, 0). Item3 records how many treads came
				// before the span.
				if (Landing(model, step)) { if (spans.Count > 0 && spans.Last().Item3 == number && Math.Abs(spans.Last().Item2 - was) < 1e-3) spans[spans.Count - 1] = Tuple.Create(spans.Last().Item1, treadStart, number); else spans.Add(Tuple.Create(was, treadStart, number)); }
				else if (!step.FFLTread && ++number >= first && (number - first) % every == 0)
				{
					var station = was + offset + step.NosingShift;
					// The post must fit on its tread: it may not run past the tread end, and the
					// offset must be at least half its width.
					if (station + width / 2 > treadStart + 1e-3 || offset < width / 2 - 1e-3) throw new ArgumentException(StringTable.aHF() + number + StringTable.aHf());
					// Posts outside [start, end] are dropped without error.
					if (station - width / 2 < start - 1e-3 || station + width / 2 > end + 1e-3) continue;
					// A post overlapping the previous one is an error.
					if (items.Count > 0 && items[items.Count - 1].Station + width > station + 1e-3) throw new ArgumentException(StringTable.aHG() + number + StringTable.GetString113());
					items.Add(new IxteRo.Placement { Type = type, Width = width, Station = station, IsBaluster = true, Key = StringTable.aHg() + number });
				}
			}
			// Only landings with counted treads on both sides get fill, so leading and trailing
			// landings stay empty.
			foreach (var span in spans.Where(x => x.Item3 > 0 && x.Item3 < number))
			{
				double left = Math.Max(start, span.Item1), right = Math.Min(end, span.Item2); if (right - left <= 1e-3) continue;
				// previous and next are the nearest posts at or beyond the span ends, or null when
				// there are none.
				var previous = items.Where(p => p.Station <= left).Max(p => (double?)p.Station);
				var next = items.Where(p => p.Station >= right).Min(p => (double?)p.Station);
				var inside = items.Where(p => p.Station > left && p.Station < right).OrderBy(p => p.Station).ToList();
				var stations = new List<double>();
				// Spacing is computed piecewise between posts that already sit inside the span,
				// with left advancing to each one.
				foreach (var post in inside) { stations.AddRange(StepSpacer.ComputeSpacing(left, post.Station, width, minimum, previous, post.Station, span.Item1 + offset, span.Item2 - offset)); left = post.Station; previous = left; }
				stations.AddRange(StepSpacer.ComputeSpacing(left, right, width, minimum, previous, next, span.Item1 + offset, span.Item2 - offset));
				for (int index = 0; index < stations.Count; index++) items.Add(new IxteRo.Placement { Type = type, Width = width, Station = stations[index], IsBaluster = true, Key = StringTable.aHH() + span.Item3 + StringTable.GetString827() + stations.Count + StringTable.GetString827() + index });
				if (items.Count > 500) throw new ArgumentException(StringTable.So());
			}
			// Sorting is needed because span posts were appended after all tread posts.
			items.Sort((p, q) => p.Station.CompareTo(q.Station));
			if (items.Count == 0) throw new ArgumentException(StringTable.aHh());
			return items;
		}

		/// <summary>
		/// Span keys collapse to a single fixed string. Any other key has its first six characters
		/// replaced by a different prefix.
		/// </summary>
		internal static string NormalizeKey(string key) { return key.StartsWith(StringTable.aHH(), StringComparison.Ordinal) ? StringTable.aHI() : StringTable.aHF() + key.Substring(6); }

		public static IxteRo.Layout Seed(Model model, XElement config, double start, double end, double[] widths, int[] pattern)
		{
			double gap = Workflow.ReadDouble(config, StringTable.GetCachedString641(), 95);
			bool balusters = Workflow.ReadBool(config, StringTable.GetString1052(), false);
			int type = (int)Workflow.ReadDouble(config, StringTable.GetString1053(), 0);
			double minimum = Workflow.ReadDouble(config, StringTable.aaF(), 1500);
			if (end <= start || gap <= 0 || type < 0 || type >= widths.Length || pattern.Length == 0 || pattern.Any(p => p < 0 || p >= widths.Length)) throw new ArgumentException(StringTable.aHi());
			// With neither mode active, the plain section layout is returned.
			if (!Enabled(config) && !IsInfillActive(config)) return SectionLayout.Build(start, end, gap, widths, pattern, balusters, type, minimum);
			var layout = new IxteRo.Layout();
			if (IsInfillActive(config))
			{
				// Posts are built over the plan length minus the two end offsets. Any post that
				// then falls outside [start, end] is an error rather than being skipped.
				var posts = BuildBalusters(model, config, Workflow.ReadDouble(config, StringTable.OT(), 0), model.Plan.Length - Workflow.ReadDouble(config, StringTable.Ot(), 0), widths[type], type);
				foreach (var post in posts) if (post.Station - post.Width / 2 < start - 1e-3 || post.Station + post.Width / 2 > end + 1e-3) throw new ArgumentException(NormalizeKey(post.Key) + StringTable.aHJ());
				layout.Items.AddRange(posts);
			}
			else if (balusters) layout.Items.AddRange(SectionLayout.Build(start, end, 1e9, widths, pattern, true, type, minimum).Items.Where(p => p.IsBaluster));
			// When Enabled, only posts are returned and no infill pieces are added.
			if (Enabled(config)) return layout;
			// low marks the end of the last occupied region. phase carries the pattern position
			// from one span to the next.
			double low = start; int phase = 0;
			foreach (var post in layout.Items.Where(p => p.IsBaluster && p.Station + p.Width / 2 > start && p.Station - p.Width / 2 < end).OrderBy(p => p.Station).ToList())
			{
				FillSpan(layout, low, Math.Min(end, post.Station - post.Width / 2), gap, widths, pattern, ref phase);
				// Math.Max stops low from moving backward when posts overlap.
				low = Math.Max(low, post.Station + post.Width / 2);
			}
			FillSpan(layout, low, end, gap, widths, pattern, ref phase);
			layout.Items.Sort((p, q) => p.Station.CompareTo(q.Station));
			return layout;
		}

		static void FillSpan(IxteRo.Layout layout, double from, double to, double gap, double[] widths, int[] pattern, ref int phase)
		{
			if (to - from <= 1e-3) return;
			double length = to - from, used = 0, space = length; int count = 0;
			// Pieces are added in pattern order until the equal gap, (length − used)/(count + 1),
			// no longer exceeds gap. For length 500, gap 95 and pieces of 40, the space goes 230,
			// 140, 95, giving three pieces. A span no longer than gap gets none.
			while (space > gap + 1e-7)
			{
				used += widths[pattern[(phase + count) % pattern.Length]]; count++;
				// The call fails once the layout would exceed 500 items or the pieces would not
				// fit.
				if (count + layout.Items.Count > 500 || used > length + 1e-7) throw new ArgumentException(StringTable.aHj());
				space = Math.Max(0, (length - used) / (count + 1));
			}
			// Pieces start one space after from, and each station is a piece centre.
			double station = from + space;
			for (int index = 0; index < count; index++) { int kind = pattern[(phase + index) % pattern.Length]; double width = widths[kind]; layout.Items.Add(new IxteRo.Placement { Type = kind, Station = station + width / 2, Width = width }); station += width + space; }
			// Gap keeps the largest space used across all spans.
			layout.Gap = Math.Max(layout.Gap, space);
			phase = (phase + count) % pattern.Length;
		}

		/// <summary>
		/// When not Enabled, continuous is returned unchanged. Otherwise each step becomes a
		/// segment whose Terminal flag marks an FFL tread.
		/// </summary>
		public static IxteRo.Layout Build(Model model, XElement config, double start, double end, double[] widths, int[] pattern, IxteRo.Layout continuous)
		{
			if (!Enabled(config)) return continuous;
			return BalustradeLayoutCalculator.LayoutSegments(model.Steps.Select(step => new BalustradeLayoutCalculator.LayoutSegment { Length = step.Length, Landing = Landing(model, step), Curved = step.Kind != StringTable.GetCachedString420(), Terminal = step.FFLTread }).ToList(), config, start, end, widths, pattern, continuous);
		}
	}
}
