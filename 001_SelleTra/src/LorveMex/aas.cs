/*
 * Reduces four 3D polylines, which trace the edges of a strip winding about a vertical axis, to a
 * rectangular cross-section, a fitted plan circle and a linear rise, and derives the flat annular
 * sector the strip unrolls to. Measure pairs the curves, builds inner, outer and centre lines, and
 * fits the plan circle by least squares through Solve. It checks vertex order, pitch and radial
 * chords against the tolerance, then computes the sweep and radii. Profile turns those
 * Measurements into a closed polyline.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LorveMex
{
	public sealed class Measurements
	{
		public double Width, Thickness;          // cross-section medians, mm
		public double InnerLength, OuterLength;  // boundary line lengths, mm
		public double InnerRadius, OuterRadius;  // flat profile radii, mm
		public double Sweep;                     // flat profile sweep angle, rad
		public double PlanRadius;                // fitted centreline radius in plan, mm
		public double PlanSweep;                 // angle swept in plan, rad
		public double Rise;                      // vertical rise centre start to finish, mm
		public double CircleError;               // max centreline plan-radius deviation, mm
		public double PitchError;                // max centreline height error from fit, mm
		/// <summary>
		/// Largest minus smallest sampled width, in mm.
		/// </summary>
		public double WidthVariation;
		public double ThicknessVariation;
		public double RadialAngleError;          // max angle between boundary chord and radial line, deg
		/// <summary>
		/// Largest relative length error over the sampled fibres, as a fraction; Summary prints it
		/// as a percentage.
		/// </summary>
		public double FibreError;

		public string Summary()
		{
			// Braces are doubled to escape them in the format string; both sweep angles are
			// converted from radians to degrees.
			return string.Format(System.Globalization.CultureInfo.InvariantCulture,
				"Inputs = {{ Width: {0}, Thickness: {1}, PlanRadius: {2}, Rise: {3}, PlanSweep: {4}}}\r\n\r\nOutputs = {{ InnerLength: {5}, OuterLength: {6}, InnerRadius: {7}, OuterRadius: {8}, Sweep: {9}, CircleError: {10},\r\nPitchError: {11}, FibreError: {12}% }} ",
				Width, Thickness, PlanRadius, Rise, PlanSweep * 180 / System.Math.PI, InnerLength, OuterLength,
				InnerRadius, OuterRadius, Sweep * 180 / System.Math.PI, CircleError, PitchError, FibreError * 100);
		}

		public System.Xml.Linq.XElement Xml()
		{
			// Every public field becomes an attribute through reflection, so a newly added field
			// is serialised automatically; x and y are always written as 0.
			return new System.Xml.Linq.XElement("Measurements",
				new System.Xml.Linq.XAttribute("x", 0),
				new System.Xml.Linq.XAttribute("y", 0),
			typeof(Measurements).GetFields().Select(d => new System.Xml.Linq.XAttribute(d.Name, System.Convert.ToString(d.GetValue(this), System.Globalization.CultureInfo.InvariantCulture))));
		}
	}

	public static class Geometry
	{
		static Point3d Mid(Point3d a, Point3d b) { return new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2); }

		static double PolylineLength(Point3d[] p)
		{
			double len = 0;
			for (int i = 1; i < p.Length; i++) len += p[i].DistanceTo(p[i - 1]);
			return len;
		}

		/// <summary>
		/// For an even count this picks the upper middle value, e.g. {1,2,3,4} gives 3; an empty
		/// input throws.
		/// </summary>
		static double Median(IEnumerable<double> vals)
		{
			var sorted = vals.OrderBy(d => d).ToArray();
			return sorted[sorted.Length / 2];
		}

		/// <summary>
		/// Plan distance only; Z is ignored.
		/// </summary>
		static double Dist(Point3d p, double cx, double cy)
		{
			return System.Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
		}

		// Gaussian elimination for a small dense system
		static double[] Solve(double[,] a, double[] b)
		{
			// Gauss-Jordan elimination with partial pivoting. It overwrites both a and b, and the
			// solution is returned in b itself.
			int n = b.Length;
			
			for (int col = 0; col < n; col++)
			{
				int pivot = col;

				for (int row = col + 1; row < n; row++)
					if (System.Math.Abs(a[row, col]) > System.Math.Abs(a[pivot, col])) pivot = row;

				// A near-zero pivot means the system is singular, for example when the centreline
				// points are collinear in plan.
				if (System.Math.Abs(a[pivot, col]) < 1e-12) throw new System.ArgumentException("Curves are degenerate.");

				for (int k = 0; k < n; k++)
				{
					double td = a[col, k];

					a[col, k] = a[pivot, k];
					a[pivot, k] = td;
				}

				double tb = b[col];
				
				b[col] = b[pivot];
				b[pivot] = tb;

				double d = a[col, col];

				// Columns left of col are already zero in this row, so the loop starts at col.
				for (int k = col; k < n; k++)
					a[col, k] /= d;

				b[col] /= d;

				for (int row = 0; row < n; row++)
				{
					if (row == col) continue;

					double factor = a[row, col];

					for (int k = col; k < n; k++)
						a[row, k] -= factor * a[col, k];

					b[row] -= factor * b[col];
				}
			}

			return b;
		}

		public static Measurements Measure(List<Point3d[]> curves, double tolerance)
		{
			var res = new Measurements();

			if (curves.Count != 4)
				throw new System.ArgumentException("Four curves are required.");

			// Vertex k of each curve is treated as the same station along the strip, so the vertex
			// counts must match.
			int n = curves[0].Length;

			if (curves.Any(c => c.Length != n))
				throw new System.ArgumentException("All curves must have the same number of vertices.");

			// Pair the four curves across the strip. The combination with the
			// smallest total distance between its paired curves is the natural pairing.
			int[][] combos =
			{
				new[] { 0, 1, 2, 3 }, new[] { 0, 2, 1, 3 }, new[] { 0, 3, 1, 2 },
			};
			// The three combinations are every way to split four curves into two pairs. Because
			// the comparison is strict, a tie keeps the earlier combination.
			int[] best = null;
			double bestScore = double.MaxValue;

			foreach (var c in combos)
			{
				double score = 0;

				for (int k = 0; k < n; k++)
					score += curves[c[0]][k].DistanceTo(curves[c[1]][k]) + curves[c[2]][k].DistanceTo(curves[c[3]][k]);

				if (score < bestScore)
				{
					bestScore = score;
					best = c;
				}
			}

			// Cross-section
			var thicknesses = new List<double>();
			var widths = new List<double>();
			var innerLine = new Point3d[n];
			var outerLine = new Point3d[n];

			var centre = new Point3d[n];

			for (int k = 0; k < n; k++)
			{
				// Each pair is reduced to its midline. Width is measured between the two midlines,
				// and thickness within each pair, so thicknesses holds 2n values.
				innerLine[k] = Mid(curves[best[0]][k], curves[best[1]][k]);
				outerLine[k] = Mid(curves[best[2]][k], curves[best[3]][k]);
				centre[k] = Mid(innerLine[k], outerLine[k]);
				widths.Add(innerLine[k].DistanceTo(outerLine[k]));
				thicknesses.Add(curves[best[0]][k].DistanceTo(curves[best[1]][k]));
				thicknesses.Add(curves[best[2]][k].DistanceTo(curves[best[3]][k]));
			}

			res.Width = System.Math.Round(Median(widths), 2);
			res.Thickness = System.Math.Round(Median(thicknesses), 2);
			res.WidthVariation = widths.Max() - widths.Min();
			res.ThicknessVariation = thicknesses.Max() - thicknesses.Min();
			
			// Width and thickness are compared after rounding to 0.01 mm.
			if (res.Width <= 0 || res.Thickness <= 0 || res.Thickness >= res.Width)
				throw new System.ArgumentException("Cross-section is degenerate.");

			// Plan geometry from a circle fit through the centreline in the XY plane
			var cx0 = centre.Average(d => d.X);
			var cy0 = centre.Average(d => d.Y);

			// Linear least squares system
			double[,] A = new double[3, 3];
			double[] rhs = new double[3];

			foreach (var p in centre)
			{
				double xp = p.X - cx0, yp = p.Y - cy0;
				double[] row = { 2 * xp, 2 * yp, 1 };
				double value = xp * xp + yp * yp;

				for (int i = 0; i < 3; i++)
				{
					rhs[i] += row[i] * value;

					for (int j = 0; j < 3; j++)
						A[i, j] += row[i] * row[j];
				}
			}

			var sol = Solve(A, rhs);

			double cx = cx0 + sol[0];
			double cy = cy0 + sol[1];

			// Measure the plan radius
			res.PlanRadius = centre.Average(d => Dist(d, cx, cy));
			res.CircleError = centre.Max(d => System.Math.Abs(Dist(d, cx, cy) - res.PlanRadius));

			// Take the inner side as the smaller radius
			if (innerLine.Average(d => Dist(d, cx, cy)) > outerLine.Average(d => Dist(d, cx, cy)))
			{
				var sd = innerLine;

				innerLine = outerLine;
				outerLine = sd;
			}

			// Check the path order
			double[] theta = new double[n];
			// Each angle is shifted by whole turns to within π of the previous one, so theta
			// accumulates past ±π. This is correct only while consecutive stations are less than
			// half a turn apart.
			theta[0] = System.Math.Atan2(centre[0].Y - cy, centre[0].X - cx);

			for (int i = 1; i < n; i++)
			{
				double t = System.Math.Atan2(centre[i].Y - cy, centre[i].X - cx);

				while (t - theta[i - 1] > System.Math.PI) t -= 2 * System.Math.PI;
				while (t - theta[i - 1] < -System.Math.PI) t += 2 * System.Math.PI;

				theta[i] = t;
			}

			double dir = System.Math.Sign(theta[n - 1] - theta[0]);

			if (dir == 0)
				throw new System.ArgumentException("Centreline has zero angular extent.");

			for (int i = 1; i < n; i++)
			{
				// The angles must change strictly monotonically; this also guarantees Sxx > 0
				// further on.
				if ((theta[i] - theta[i - 1]) * dir <= 0)
					throw new System.ArgumentException("Centreline vertices out of order.");
			}

			res.PlanSweep = System.Math.Abs(theta[n - 1] - theta[0]);

			// Fit the height as a linear function of the angle
			res.Rise = centre[n - 1].Z - centre[0].Z;

			double mt = theta.Average();
			double mz = centre.Average(d => d.Z);

			double Sxx = 0, Sxz = 0;

			for (int i = 0; i < n; i++)
			{
				Sxx += (theta[i] - mt) * (theta[i] - mt);
				Sxz += (theta[i] - mt) * (centre[i].Z - mz);
			}

			double slope = Sxz / Sxx;
			// Maximum vertical deviation of the centreline from the least-squares line of Z
			// against theta.
			res.PitchError = Enumerable.Range(0, n).Max(i => System.Math.Abs(centre[i].Z - (mz + slope * (theta[i] - mt))));

			// Check the boundary chords are radial
			for (int i = 0; i < n; i++)
			{
				var chord = outerLine[i] - innerLine[i];
				double ex = centre[i].X - cx, ey = centre[i].Y - cy;
				// The absolute cosine makes the chord's direction irrelevant. The clamp below
				// stops rounding from passing a value above 1 to Acos, which would yield NaN.
				double cosang = System.Math.Abs((chord.X * ex + chord.Y * ey) / (chord.Length * System.Math.Sqrt(ex * ex + ey * ey)));

				res.RadialAngleError = System.Math.Max(res.RadialAngleError, System.Math.Acos(System.Math.Max(-1, System.Math.Min(1, cosang))) * 180 / System.Math.PI);
			}

			// The radial check uses a fixed 0.1 degrees, independent of tolerance.
			if (res.WidthVariation > tolerance || res.ThicknessVariation > tolerance || res.CircleError > tolerance || res.PitchError > tolerance || res.RadialAngleError > 0.1)
			{
				throw new System.ArgumentException(string.Format("A simple flat profile is required. Width variation: {0} mm, thickness variation:" +
					" {1} mm, circle error: {2} mm, pitch error: {3} mm, radial angle error: {4}.", res.WidthVariation, res.ThicknessVariation, res.CircleError, res.PitchError, res.RadialAngleError));
			}

			res.InnerLength = PolylineLength(innerLine);
			res.OuterLength = PolylineLength(outerLine);
			// On an annular sector, outer arc minus inner arc equals width times the angle. For
			// example, lengths 1000 and 1200 with width 100 give a sweep of 2 rad, and radii of
			// 500 and 600.
			res.Sweep = (res.OuterLength - res.InnerLength) / res.Width;

			if (res.Sweep <= 1e-7 || res.Sweep >= 2 * System.Math.PI) throw new System.ArgumentException("Computed sweep angle is out of range.");

			res.InnerRadius = res.InnerLength / res.Sweep;
			res.OuterRadius = res.OuterLength / res.Sweep;

			// Check fibre lengths
			for (int k = 0; k <= 60; k++)
			{
				double w = k / 60.0;
				var surface = new Point3d[n];

				for (int i = 0; i < n; i++) surface[i] = innerLine[i] + (outerLine[i] - innerLine[i]) * w;

				double actual = PolylineLength(surface);
				double predicted = (res.InnerRadius + res.Width * w) * res.Sweep;

				res.FibreError = System.Math.Max(res.FibreError, System.Math.Abs(predicted - actual) / actual);
			}

			return res;
		}

		/// <summary>
		/// Lays the sector out symmetric about the vertical through at. At angle 0 the point midway
		/// between the two radii falls exactly on at.
		/// </summary>
		public static Polyline Profile(Measurements r, Point3d at)
		{
			// Construct the four corner points of the flat profile
			System.Func<double, double, Point2d> P = (rad, a) => new Point2d(at.X + rad * System.Math.Sin(a),
						at.Y + rad * System.Math.Cos(a) - (r.InnerRadius + r.OuterRadius) / 2);

			double inner = -r.Sweep / 2;
			double outer = r.Sweep / 2;

			var poly = new Polyline(4);

			// Segments 0→1 and 2→3 are the straight radial ends. Bulge tan(Sweep/4) turns 1→2 into
			// the outer arc, which is clockwise and therefore negative, and 3→0 into the
			// counter-clockwise inner arc.
			poly.AddVertexAt(0, P(r.InnerRadius, inner), 0, 0, 0);
			poly.AddVertexAt(1, P(r.OuterRadius, inner), -System.Math.Tan(r.Sweep / 4), 0, 0);
			poly.AddVertexAt(2, P(r.OuterRadius, outer), 0, 0, 0);
			poly.AddVertexAt(3, P(r.InnerRadius, outer), System.Math.Tan(r.Sweep / 4), 0, 0);
			poly.Closed = true;
			poly.Elevation = at.Z;

			return poly;
		}
	}
}
