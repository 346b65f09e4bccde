/*
 * Turns a sharp folded profile into one with tangent arcs at its corners, and cuts a profile down
 * to an x range. Round measures the signed turn at each interior vertex. It sizes each arc's
 * tangent length from the default radius or from a saved per-corner override in the configuration
 * XML. It then checks that neighbouring arcs leave a straight leg between real corners, deleting
 * overrides that cannot fit and rerunning the sizing. Trim builds a polyline from the vertices and
 * uses Parameter to find where each segment crosses the range limits.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using NorvaRo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SelleTra;

public static class JunctionRadii
{
    /// <summary>
    /// Override indexes are positions in the sharp list, so a saved override only applies while the
    /// profile keeps the same vertex count; t[i] is the tangent length cut back from each side of
    /// vertex i, and both endpoints keep t = 0.
    /// </summary>
    public static List<RailVertex> Round(List<RailVertex> sharp, XElement? config, string edge, double radius)
    {
        List<Point2d> pts = sharp.Select(v => v.Point).ToList();
        int n = pts.Count;
        if (n < 2)
        {
            throw new ArgumentException("Cannot curve a profile with no corners.");
        }
        if (radius < 0)
        {
            throw new ArgumentException("The folding radius cannot be negative.");
        }
        double[] t = new double[n];
        double[] turn = new double[n];
        List<XElement> overrides = config?.Element("junctionRadii") == null
            ? new List<XElement>() : config.Element("junctionRadii")!.Elements("r").Where(e => (string?)e.Attribute("edge") == edge).ToList();
        // Iterates a copy so a mismatched entry can be dropped from the list and also detached
        // from the configuration XML itself.
        foreach (XElement item in overrides.ToList())
        {
            if (Workflow.ReadDouble(item, "count", 0) != n || Workflow.ReadDouble(item, "i", 0) < 1 ||
                Workflow.ReadDouble(item, "i", 0) >= n - 1 || Workflow.ReadDouble(item, "radius", 0) < 0)
            {
                overrides.Remove(item);
                item.Remove();
                OverrideRecovery.Notice("A saved corner radius for " + edge + " could not be matched, so it was standardised.");
            }
        }
        for (int i = 1; i < n - 1; i++)
        {
            if (pts[i].GetDistanceTo(pts[i - 1]) < 0.00001 || pts[i].GetDistanceTo(pts[i + 1]) < 0.00001)
            {
                throw new ArgumentException("The selected profile has no length to round.");
            }
            Vector2d inV = (pts[i] - pts[i - 1]).GetNormal();
            Vector2d outV = (pts[i + 1] - pts[i]).GetNormal();
            // Signed turn angle from atan2(cross, dot) of the incoming and outgoing directions, in
            // the range -π to π, positive for a counter-clockwise turn.
            turn[i] = Math.Atan2(inV.X * outV.Y - inV.Y * outV.X, inV.DotProduct(outV));
        }
        // Corners bounding the straight legs are both endpoints plus each vertex that really
        // turns; collinear vertices are skipped here and are also left out of the output.
        var cornerIndexes = new List<int> { 0 };
        for (int i = 1; i < n - 1; i++)
        {
            if (Math.Abs(turn[i]) > 0.0000001)
            {
                cornerIndexes.Add(i);
            }
        }
        cornerIndexes.Add(n - 1);
        // Each retry deletes one override before the tangent lengths are recomputed.
        for (int pass = 0; pass <= n; pass++)
        {
            for (int i = 1; i < n - 1; i++)
            {
                XElement? o = overrides.FirstOrDefault(e => (int)Workflow.ReadDouble(e, "i", 0) == i);
                // Tangent length is radius × tan(|turn| / 2): a 90° fold with a 100 mm radius sets
                // back 100 × tan 45° = 100 mm on each leg, and an override marked useDefault falls
                // back to the default radius.
                t[i] = (o == null || Workflow.ReadBool(o, "useDefault", false) ? radius : Workflow.ReadDouble(o, "radius", 0)) * Math.Tan(Math.Abs(turn[i]) / 2.0);
            }
            bool retry = false;
            for (int seg = 0; seg < cornerIndexes.Count - 1; seg++)
            {
                int i = cornerIndexes[seg];
                int j = cornerIndexes[seg + 1];
                double available = pts[i].GetDistanceTo(pts[j]);
                // The two arcs sharing a leg must leave at least 0.001 of straight line; with two
                // 90° corners 250 apart, radii of 100 use 200 and fit, while radii of 125 use 250
                // and do not.
                if (t[i] + t[j] >= available - 0.001)
                {
                    // Among the custom overrides on this leg, picks the one whose tangent exceeds
                    // the default-radius tangent by the most, so the largest enlargement is
                    // dropped first; useDefault entries are never candidates.
                    XElement? clipped = overrides.Where(e => (Workflow.ReadDouble(e, "i", 0) == i || Workflow.ReadDouble(e, "i", 0) == j) &&
                        !Workflow.ReadBool(e, "useDefault", false) && t[(int)Workflow.ReadDouble(e, "i", 0)] > 0.001)
                        .OrderByDescending(e => t[(int)Workflow.ReadDouble(e, "i", 0)] - radius * Math.Tan(Math.Abs(turn[(int)Workflow.ReadDouble(e, "i", 0)]) / 2.0))
                        .FirstOrDefault();
                    if (clipped != null)
                    {
                        int vertex = (int)Workflow.ReadDouble(clipped, "i", 0);
                        clipped.Remove();
                        overrides.Remove(clipped);
                        OverrideRecovery.Notice("The saved corner radius for " + edge + " at x=" + pts[vertex].X.ToString("0.#") +
                            "mm was not possible and has been removed.");
                        retry = true;
                        break;
                    }
                    // No removable override is left, so the default sizing itself is too large for
                    // this leg; the message reports whichever end carries an arc.
                    throw new ArgumentException(edge + " corner at x=" + pts[t[i] > 0 ? i : j].X.ToString("0.#") +
                        "mm uses " + (t[i] + t[j]).ToString("0.#") + "mm of the " + available.ToString("0.#") +
                        "mm available, leaving no straight leg. Reduce the radius or the neighbouring fold.");
                }
            }
            if (!retry)
            {
                break; // Every arc fitted this pass.
            }
        }
        // Each rounded corner becomes two vertices: the tangent point on the incoming leg,
        // carrying the arc's bulge, and the tangent point on the outgoing leg.
        var clean = new List<RailVertex> { new RailVertex { Point = pts[0] } };
        foreach (int i in cornerIndexes.Skip(1).Take(cornerIndexes.Count - 2))
        {
            if (t[i] < 0.001) { clean.Add(new RailVertex { Point = pts[i] }); continue; }
            Vector2d inV = (pts[i] - pts[i - 1]).GetNormal();
            Vector2d outV = (pts[i + 1] - pts[i]).GetNormal();
            // AutoCAD bulge is tan(included angle / 4) and keeps the turn's sign so the arc bends
            // the same way; the 90° example gives tan 22.5° ≈ 0.414.
            clean.Add(new RailVertex { Point = pts[i] - inV * t[i], Bulge = Math.Tan(turn[i] / 4.0) });
            clean.Add(new RailVertex { Point = pts[i] + outV * t[i] });
        }
        clean.Add(new RailVertex { Point = pts[n - 1] });
        return clean;
    }

    /// <summary>
    /// Keeps the part of the profile between x = start and x = end, relying on x increasing along
    /// each segment; segments outside the range are skipped, and the first and last kept pieces are
    /// split at the limits.
    /// </summary>
    public static List<RailVertex> Trim(List<RailVertex> source, double start, double end)
    {
        if (end <= start + 0.001)
        {
            throw new ArgumentException("The selected wall slice is too short.");
        }
        using ( var p = Workflow.Poly(source, 0, 0))
        {
            var result = new List<RailVertex>();
            for (int i = 0; i < p.NumberOfVertices - 1; i++)
            {
                double s = p.GetPoint2dAt(i).X, e = p.GetPoint2dAt(i + 1).X;
                double a = Math.Max(start, s), b = Math.Min(end, e);
                if (b <= a + 0.001) { continue; }
                double pa = Parameter(p, i, a), pb = Parameter(p, i, b);
                Autodesk.AutoCAD.Geometry.Point3d A = p.GetPointAtParameter(pa);
                // A partial arc's bulge scales its quarter angle by the fraction of parameter
                // kept: half of a 90° arc (bulge 0.414, quarter angle 22.5°) becomes tan 11.25° ≈
                // 0.199, and straight segments stay at bulge 0.
                result.Add(new RailVertex { Point = new Point2d(A.X, A.Y), Bulge = Math.Tan(Math.Atan(p.GetBulgeAt(i)) * (pb - pa)) });
                Autodesk.AutoCAD.Geometry.Point3d B = p.GetPointAtParameter(pb);
                // The closing vertex is written once the range end is reached, or after the last
                // segment if the profile stops short of end.
                if (b >= end - 0.001)
                {
                    result.Add(new RailVertex { Point = new Point2d(B.X, B.Y) });
                    break;
                }
                if (i == p.NumberOfVertices - 2)
                {
                    result.Add(new RailVertex { Point = new Point2d(B.X, B.Y) });
                }
            }
            if (result.Count < 2)
            {
                throw new ArgumentException("The selected wall slice is outside the profile.");
            }
            return result;
        }
    }

    /// <summary>
    /// Bisects the segment's parameter interval for the point whose X equals x, assuming X rises
    /// with the parameter; 45 halvings narrow the unit interval to about 3e-14.
    /// </summary>
    private static double Parameter(Polyline p, int segment, double x)
    {
        double lo = segment, hi = segment + 1;
        for (int i = 0; i < 45; i++)
        {
            double mid = (lo + hi) / 2; if (p.GetPointAtParameter(mid).X < x) { lo = mid; } else { hi = mid; }
        }
        return (lo + hi) / 2;
    }
}
