/*
 * Converts a vertex list with bulge values into line and arc segments, each tagged with the arc
 * length where it starts, so a position or unit direction can be looked up at any distance along
 * the path. The constructor checks the input and adds up Length. Find maps a distance to a segment
 * and a fraction of it, and PointAt and TangentAt turn that into coordinates.
 */
using UiText;

namespace App.FieldReset;

/// <summary>A planar path of straight and circular-arc segments, addressed by arc length.</summary>
internal sealed class BulgePath
{
  /// <summary>A path vertex; Bulge describes the arc towards the next vertex.</summary>
  internal sealed class BulgeVertex(double X, double Y, double Bulge = 0)
  {
    internal double X = X;
    internal double Y = Y;
    internal double Bulge = Bulge;
  }

  /// <summary>
  /// Start is the distance along the path where the segment begins. The arc shape comes from
  /// From.Bulge, so the last vertex's bulge is never read.
  /// </summary>
  private sealed class PathSegment
  {
    internal BulgeVertex From;
    internal BulgeVertex To;
    internal double Start;
    internal double Length;
    internal double Chord;
  }

  internal double Length { get; private set; }
  private readonly List<PathSegment> segments = [];

  internal BulgePath(BulgeVertex[] src)
  {
    if (src == null || src.Length < 2)
      throw new ArgumentException(StringTable.Yq());
    for (int i = 0; i < src.Length; i++)
      if (!Ok(src[i].X) || !Ok(src[i].Y) || !Ok(src[i].Bulge))
        throw new ArgumentException(StringTable.YR() + (i + 1).ToString() + StringTable.GetString113());
    for (int i = 0; i + 1 < src.Length; i++)
    {
      BulgeVertex a = src[i], b = src[i + 1];
      double dx = b.X - a.X, dy = b.Y - a.Y, ch = Math.Sqrt(dx * dx + dy * dy);
      // Coincident vertices add no segment, and are rejected if they carry a bulge.
      if (ch <= 1e-9)
      {
        if (Math.Abs(a.Bulge) > 1e-10)
          throw new ArgumentException(StringTable.Yr() + (i + 1).ToString() + StringTable.GetString113());
        continue;
      }
      // With sweep 4·atan(b), the radius is chord(1+b²)/(4b) and the length is radius times sweep.
      // For example, b=1 with chord 2 gives radius 1 and length π, a half circle.
      double abs = Math.Abs(a.Bulge), seg = abs < 1e-10 ? ch : ch * (1 + abs * abs) / (4 * abs) * Math.Abs(4 * Math.Atan(abs));
      if (!Ok(seg) || seg <= 0)
        throw new ArgumentException(StringTable.YS() + (i + 1).ToString() + StringTable.GetString113());
      segments.Add(new PathSegment { From = a, To = b, Start = Length, Length = seg, Chord = ch });
      Length += seg;
    }
    if (segments.Count == 0)
      throw new ArgumentException(StringTable.Ys());
  }

  private static bool Ok(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

  private PathSegment Find(double d, out double t)
  {
    if (!Ok(d))
      throw new ArgumentException(StringTable.YT());
    // Distances outside the path are clamped to its ends.
    d = Math.Max(0, Math.Min(Length, d));
    int lo = 0, hi = segments.Count - 1;
    while (lo < hi)
    {
      int m = (lo + hi) / 2;
      // Finds the first segment that ends at or after d. A distance exactly on a boundary lands in
      // the earlier segment.
      if (d > segments[m].Start + segments[m].Length) lo = m + 1; else hi = m;
    }
    PathSegment s = segments[lo];
    t = Math.Max(0, Math.Min(1, (d - s.Start) / s.Length));
    return s;
  }

  internal BulgeVertex PointAt(double d)
  {
    PathSegment s = Find(d, out double t);
    if (t <= 0)
      return new BulgeVertex(s.From.X, s.From.Y);
    if (t >= 1)
      return new BulgeVertex(s.To.X, s.To.Y);
    double dx = s.To.X - s.From.X, dy = s.To.Y - s.From.Y;
    if (Math.Abs(s.From.Bulge) < 1e-10)
      return new BulgeVertex(s.From.X + dx * t, s.From.Y + dy * t);
    // In a local frame with x running along the chord from From, cc is the signed offset from the
    // chord midpoint to the arc centre. A positive bulge bends to the right of the chord: b=1,
    // chord 2 and t=0.5 give local (1,-1).
    double sweep = 4 * Math.Atan(s.From.Bulge) * t, h = Math.Sin(sweep / 2), vv = 2 * h * h, cc = s.Chord * (1 - s.From.Bulge * s.From.Bulge) / (4 * s.From.Bulge);
    double lx = s.Chord * vv / 2 + cc * Math.Sin(sweep), ly = -s.Chord * Math.Sin(sweep) / 2 + cc * vv;
    return new BulgeVertex(s.From.X + (dx * lx - dy * ly) / s.Chord, s.From.Y + (dy * lx + dx * ly) / s.Chord);
  }

  internal BulgeVertex TangentAt(double d)
  {
    PathSegment s = Find(d, out double t);
    double dx = s.To.X - s.From.X, dy = s.To.Y - s.From.Y;
    if (Math.Abs(s.From.Bulge) < 1e-10)
      return new BulgeVertex(dx / s.Chord, dy / s.Chord);
    double sweep = 4 * Math.Atan(s.From.Bulge) * t, cc = s.Chord * (1 - s.From.Bulge * s.From.Bulge) / (4 * s.From.Bulge);
    double lx = s.Chord * Math.Sin(sweep) / 2 + cc * Math.Cos(sweep), ly = -s.Chord * Math.Cos(sweep) / 2 + cc * Math.Sin(sweep);
    // This is the derivative of the PointAt formula, normalised and multiplied by the bulge sign
    // so that it points forwards along the path.
    double orient = Math.Sign(s.From.Bulge), den = Math.Sqrt(lx * lx + ly * ly);
    return new BulgeVertex(orient * (dx * lx - dy * ly) / (s.Chord * den), orient * (dy * lx + dx * ly) / (s.Chord * den));
  }
}
