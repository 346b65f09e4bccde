/*
 * Provides geometry helpers for contours made of points with bulge arcs, stored as XML attributes
 * in invariant text. ArcGeometry turns a bulge segment into a center, radius and sweep.
 * LineIntervals and IsPointInside build on it to cut a contour with a line and to test points, and
 * BuildBendOutline and FindFreePlacement build on those two. BendAllowance gives the neutral-line
 * length of a quarter-turn bend, which feeds BuildBendOutline and also ScaleGeometry, where items
 * are moved for a new k-factor. CreateBendElement makes the element whose two empty containers
 * ScaleGeometry, FindFreePlacement and ComputeCanonicalHash later read, and ComputeCanonicalHash
 * reduces such an element to an order-independent SHA-256 hex string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Licensing
{
    internal static class BendMath
    {
        /// <summary>
        /// Default k-factor for BendAllowance, BuildBendOutline and CreateBendElement; it must stay
        /// strictly between 0 and 1 or BendAllowance throws.
        /// </summary>
        internal const double KFactor = 0.42;
        /// <summary>
        /// BuildBendOutline splits a station range when the midpoint span strays more than half of
        /// this (0.005) from the straight line between the range's ends.
        /// </summary>
        internal const double Tolerance = 1e-2; // tolérance unique en unités de dessin

        // Les coordonnées circulent en texte invariant.
        internal static string FormatDouble(double value) { return value == 0 ? UiText.StringTable.GetString47() : value.ToString(UiText.StringTable.aNM(), CultureInfo.InvariantCulture); }
        /// <summary>
        /// Returns defaultValue when the element is null, the attribute is missing (the string cast
        /// then yields null and TryParse fails) or the text is not an invariant-culture number, so
        /// absent attributes read as 0.
        /// </summary>
        internal static double ReadDouble(XElement element, string name, double defaultValue = 0) { double s; return element != null && double.TryParse((string)element.Attribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out s) ? s : defaultValue; }
        /// <summary>
        /// True only when the attribute exists and its text equals one fixed table string; a null
        /// element or a missing attribute gives false.
        /// </summary>
        internal static bool AttributeEquals(XElement element, string name) { return element != null && (string)element.Attribute(name) == UiText.StringTable.GetString1046(); }
        /// <summary>
        /// Rejects NaN and infinities, naming the attribute in the message, so every numeric
        /// attribute written here parses back with ReadDouble.
        /// </summary>
        internal static XAttribute CreateDoubleAttribute(string name, double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException(UiText.StringTable.aNm() + name);
            return new XAttribute(name, FormatDouble(value));
        }

        // Contour : points ordonnés ; bulge = tan(angle/4), positif = arc dans le sens CCW vers le point suivant.
        internal sealed class Vertex2
        {
            internal double X, Y, Bulge;
            internal Vertex2(double x, double y, double bulge = 0) { X = x; Y = y; Bulge = bulge; }
        }

        /// <summary>
        /// The XElement constructor enumerates the vertices at once, so a non-finite coordinate or
        /// bulge throws here; ReadVertices reads back the same child and attribute names.
        /// </summary>
        internal static XElement CreateVerticesElement(string name, IEnumerable<Vertex2> vertices) { return new XElement(name, vertices.Select(x => new XElement(UiText.StringTable.mC(), CreateDoubleAttribute(UiText.StringTable.GetString65(), x.X), CreateDoubleAttribute(UiText.StringTable.GetString66(), x.Y), CreateDoubleAttribute(UiText.StringTable.zj(), x.Bulge)))); }
        /// <summary>
        /// A null element gives an empty list; a vertex without a bulge attribute reads as 0 and so
        /// starts a straight segment.
        /// </summary>
        internal static List<Vertex2> ReadVertices(XElement element) { return element == null ? new List<Vertex2>() : element.Elements(UiText.StringTable.mC()).Select(x => new Vertex2(ReadDouble(x, UiText.StringTable.GetString65()), ReadDouble(x, UiText.StringTable.GetString66()), ReadDouble(x, UiText.StringTable.zj()))).ToList(); }
        /// <summary>
        /// Gives the arc length of the neutral line through a 90° bend, π/2·(radius + k·thickness).
        /// Example: radius 2, thickness 1 and k 0.42 give π/2·2.42 ≈ 3.801.
        /// </summary>
        internal static double BendAllowance(double radius, double thickness, double kFactor = KFactor)
        {
            if (radius <= 0 || thickness <= 0 || kFactor <= 0 || kFactor >= 1) throw new ArgumentException(UiText.StringTable.aNN());
            return Math.PI / 2 * (radius + kFactor * thickness);
        }

        /// <summary>
        /// Brings an angle into [0, 2π) by whole turns, so LineIntervals and BuildBendOutline can
        /// measure how far an angle lies past an arc's start in the sweep direction.
        /// </summary>
        private static double NormalizeAngle(double angle) { while (angle < 0) angle += 2 * Math.PI; while (angle >= 2 * Math.PI) angle -= 2 * Math.PI; return angle; }
        /// <summary>
        /// The center sits at the chord midpoint plus w times the chord turned left, (−dy, dx).
        /// Example: start (0,0), end (2,0) and bulge 1 give w 0, center (1,0), radius 1, start
        /// angle π and sweep π, a CCW half circle through (1,−1). The bulge must be nonzero, and
        /// every caller checks |bulge| &gt; 1e-12 first.
        /// </summary>
        private static void ArcGeometry(Vertex2 start, Vertex2 end, out double centerX, out double centerY, out double radius, out double startAngle, out double sweep)
        {
            double w = (1 - start.Bulge * start.Bulge) / (4 * start.Bulge);
            centerX = (start.X + end.X) / 2 - (end.Y - start.Y) * w; centerY = (start.Y + end.Y) / 2 + (end.X - start.X) * w;
            // Then the radius and start angle. sweep = 4·atan(bulge) is the signed sweep,
            // positive for CCW.
            radius = Math.Sqrt((start.X - centerX) * (start.X - centerX) + (start.Y - centerY) * (start.Y - centerY)); startAngle = Math.Atan2(start.Y - centerY, start.X - centerX); sweep = 4 * Math.Atan(start.Bulge);
        }

        // Intervalles du contour (arrondis des sommets compris) dans le plan w = w0 du bender.
        internal static List<double[]> LineIntervals(List<Vertex2> contour, double originX, double originY, double directionX, double directionY, double normalX, double normalY, double depth)
        {
            // Collects, as positions along the direction, each point where the closed contour
            // meets the line lying depth along the normal, then sorts them and pairs them into
            // spans. BuildBendOutline passes a unit direction and its left normal, so these are
            // true distances.
            List<double> x = new List<double>();
            // (y, z) is the plane's origin, moved depth along the normal (normalX, normalY). ae and af are the
            // signed distances of the segment ends from that plane. Positions along the plane are
            // projected on (directionX, directionY).
            double y = originX + normalX * depth, z = originY + normalY * depth;
            for (int ab = 0; ab < contour.Count; ab++)
            {
                Vertex2 ac = contour[ab], ad = contour[(ab + 1) % contour.Count];
                // For a straight segment, an endpoint on the line (within 1e-8) is taken as is,
                // and a strict sign change adds the interpolated crossing. Example: (10,0)→(10,10)
                // against y = 5 gives ae −5, af 5, ag 0.5 and position 10.
                if (Math.Abs(ac.Bulge) < 1e-12)
                {
                    double ae = (ac.X - y) * normalX + (ac.Y - z) * normalY, af = (ad.X - y) * normalX + (ad.Y - z) * normalY;
                    if (Math.Abs(ae) < 1e-8) x.Add((ac.X - y) * directionX + (ac.Y - z) * directionY);
                    if (ae * af < 0) { double ag = ae / (ae - af); x.Add((ac.X + (ad.X - ac.X) * ag - y) * directionX + (ac.Y + (ad.Y - ac.Y) * ag - z) * directionY); }
                    if (Math.Abs(af) < 1e-8) x.Add((ad.X - y) * directionX + (ad.Y - z) * directionY);
                }
                else
                {
                    // am and an are the center's position along the line and its distance from the
                    // line. When the line lies within the radius, am ± ao are the two hits, and
                    // each is kept only if its angle lies inside the sweep.
                    ArcGeometry(ac, ad, out double ah, out double ai, out double aj, out double ak, out double al);
                    double am = (ah - y) * directionX + (ai - z) * directionY, an = (ah - y) * normalX + (ai - z) * normalY;
                    if (!(Math.Abs(an) > aj + 1e-8))
                    {
                        double ao = Math.Sqrt(Math.Max(0, aj * aj - an * an));
                        foreach (double ar in new[] { am - ao, am + ao })
                        {
                            double @as = Math.Atan2(z + directionY * ar - ai, y + directionX * ar - ah);
                            // For a negative sweep the angle is measured backward from the start,
                            // so both cases compare a value in [0, 2π) with |sweep|; the 1e-8
                            // slack keeps hits at the arc's ends.
                            if ((al > 0 ? NormalizeAngle(@as - ak) : NormalizeAngle(ak - @as)) <= Math.Abs(al) + 1e-8) x.Add(ar);
                        }
                    }
                }
            }

            // Dropping neighbours closer than 1e-7 merges vertices found by both of their
            // segments. Values are then paired first with second, third with fourth; an odd
            // leftover is dropped. Example: square (0,0)–(10,10) cut at y = 5 gives [0, 10].
            x = x.OrderBy(at => at).ToList();
            for (int at = x.Count - 1; at > 0; at--) if (Math.Abs(x[at] - x[at - 1]) < 1e-7) x.RemoveAt(at);
            List<double[]> aa = new List<double[]>();
            for (int au = 1; au < x.Count; au += 2) if (x[au] - x[au - 1] > 1e-7) aa.Add(new[] { x[au - 1], x[au] });
            return aa;
        }

        // Pair-impair sur le contour discrétisé (arcs remplacés par des cordes).
        internal static bool IsPointInside(IList<List<Vertex2>> contours, double pointX, double pointY)
        {
            // Runs an even-odd test over all contours together: one flag flips for each edge
            // crossed by a ray from the point toward +X, so a contour nested inside another acts
            // as a hole. Arcs are first flattened into chords.
            bool s = false;
            foreach (List<Vertex2> u in contours)
            {
                List<Vertex2> v = new List<Vertex2>();
                for (int w = 0; w < u.Count; w++)
                {
                    Vertex2 x = u[w], y = u[(w + 1) % u.Count];
                    if (Math.Abs(x.Bulge) < 1e-12) v.Add(x);
                    else
                    {
                        ArcGeometry(x, y, out double z, out double aa, out double ab, out double ac, out double ad);
                        // Keeps each chord's step angle near √(0.008/r), so the sagitta r·θ²/8
                        // stays near 0.001. Example: r 2 and sweep π give a step ≈ 0.0632 and 50
                        // chords; there are at least 2, and more than 20000 throws.
                        int ae = Math.Max(2, (int)Math.Ceiling(Math.Abs(ad) / Math.Sqrt(0.008 / ab)));
                        if (ae > 20000) throw new ArgumentException(UiText.StringTable.aNO());
                        // Points stop short of the arc's end, because that end is the next vertex
                        // and is added by the next segment.
                        for (int af = 0; af < ae; af++) v.Add(new Vertex2(z + ab * Math.Cos(ac + ad * af / ae), aa + ab * Math.Sin(ac + ad * af / ae)));
                    }
                }

                for (int ag = 0, ah = v.Count - 1; ag < v.Count; ah = ag++)
                {
                    Vertex2 ai = v[ah], aj = v[ag];
                    // The Y test puts the edge's ends on opposite sides of pointY, so the divisor
                    // aj.Y − ai.Y is never zero when the division runs.
                    if ((ai.Y > pointY) != (aj.Y > pointY) && pointX < (aj.X - ai.X) * (pointY - ai.Y) / (aj.Y - ai.Y) + ai.X) s = !s;
                }
            }
            return s;
        }

        /// <summary>
        /// Tries box heights 8, 4 and 2, horizontal before turned, at 9×9 grid points on tenths of
        /// the contours' bounding box, row by row. The first box that fits inside the contours and
        /// misses every item is returned, and if none fits it throws. Empty contours make Min and
        /// Max throw.
        /// </summary>
        internal static double[] FindFreePlacement(IList<List<Vertex2>> contours, XElement element, string label)
        {
            double s = contours.SelectMany(x => x).Min(x => x.X), t = contours.SelectMany(x => x).Max(x => x.X), u = contours.SelectMany(x => x).Min(x => x.Y), v = contours.SelectMany(x => x).Max(x => x.Y);
            foreach (double y in new double[] { 8, 4, 2 })
            {
                foreach (bool ab in new[] { false, true })
                {
                    // The box is (label length + 1) heights long and one height high, swapped when
                    // turned. Example: "AB" at height 8 gives 24 by 8 horizontal, 8 by 24 turned.
                    double ac = ab ? y : (label.Length + 1) * y, ad = ab ? (label.Length + 1) * y : y;
                    for (int ae = 1; ae < 10; ae++)
                    {
                        for (int af = 1; af < 10; af++)
                        {
                            double ag = s + (t - s) * af / 10.0 - ac / 2, ah = u + (v - u) * ae / 10.0 - ad / 2;
                            bool ai = true;
                            // Samples sit one unit before, at the middle of, and one unit past the
                            // box on each axis, so the corners with a 1-unit margin and the center
                            // must be inside; edges between samples are not checked.
                            foreach (double al in new[] { -1.0, ac / 2, ac + 1 })
                            {
                                foreach (double ao in new[] { -1.0, ad / 2, ad + 1 })
                                {
                                    if (!IsPointInside(contours, ag + al, ah + ao)) ai = false;
                                }
                            }

                            foreach (XElement aq in element.Element(UiText.StringTable.aNo()).Elements())
                            {
                                // Each item counts as a square centered on its coordinate
                                // attributes, with half-side equal to the larger of two
                                // attributes, halved, plus 1; any overlap rejects the spot.
                                double ar = Math.Max(ReadDouble(aq, UiText.StringTable.aNP()), ReadDouble(aq, UiText.StringTable.TQ())) / 2 + 1, @as = ReadDouble(aq, UiText.StringTable.GetString65()), at = ReadDouble(aq, UiText.StringTable.GetString66());
                                if (@as + ar >= ag && @as - ar <= ag + ac && at + ar >= ah && at - ar <= ah + ad) ai = false;
                            }

                            // Returns {x, y, height, angle}; a turned box is shifted right by one
                            // height and reports π/2.
                            if (ai) return new[] { ab ? ag + y : ag, ah, y, ab ? Math.PI / 2 : 0 };
                        }
                    }
                }
            }

            throw new ArgumentException(UiText.StringTable.aNp());
        }

        /// <summary>
        /// Works on a deep copy, so the input is untouched. It stores the k-factor and moves each
        /// item that links to a bend.
        /// </summary>
        internal static XElement ScaleGeometry(XElement element, double kFactor)
        {
            XElement r = new XElement(element);
            if (kFactor <= 0 || kFactor >= 1) throw new ArgumentException(UiText.StringTable.aNQ());
            r.SetAttributeValue(UiText.StringTable.aNq(), FormatDouble(kFactor));
            XElement[] s = r.Element(UiText.StringTable.aNR()).Elements().ToArray();
            foreach (XElement u in r.Element(UiText.StringTable.aNo()).Elements().Where(e => e.Attribute(UiText.StringTable.aNr()) != null))
            {
                // The link is read as a number and truncated to an index into the bend container;
                // an index out of range throws.
                int v = (int)ReadDouble(u, UiText.StringTable.aNr());
                if (v < 0 || v >= s.Length) throw new ArgumentException(UiText.StringTable.aNS());
                XElement w = s[v];
                double x = ReadDouble(w, UiText.StringTable.aLl()), y = ReadDouble(w, UiText.StringTable.aLM()), ag = ReadDouble(w, UiText.StringTable.aNs()) - x, z = ReadDouble(w, UiText.StringTable.aNT()) - y, aa = Math.Sqrt(ag * ag + z * z);
                // ad is the item's offset across the bend line: the sum of the values passed to
                // BendAllowance as radius and thickness when the flag attribute matches (0
                // otherwise), minus the allowance for the new k-factor, minus the item's own
                // offset attribute.
                double ab = ag / aa, ac = z / aa, ad = (AttributeEquals(w, UiText.StringTable.aNt()) ? ReadDouble(w, UiText.StringTable.GetCachedString697()) + ReadDouble(w, UiText.StringTable.SN()) : 0) - BendAllowance(ReadDouble(w, UiText.StringTable.GetCachedString697()), ReadDouble(w, UiText.StringTable.SN()), kFactor) - ReadDouble(u, UiText.StringTable.aNU());
                // The item is placed at start + along·(ab, ac) + ad·(−ac, ab). Example: line
                // (0,0)→(10,0), along 3, flag off, offset 0, radius 2, thickness 1 and k 0.42 give
                // (3, −3.801).
                u.SetAttributeValue(UiText.StringTable.GetString65(), FormatDouble(x + ab * ReadDouble(u, UiText.StringTable.aNu()) - ac * ad));
                u.SetAttributeValue(UiText.StringTable.GetString66(), FormatDouble(y + ac * ReadDouble(u, UiText.StringTable.aNu()) + ab * ad));
            }

            return r;
        }

        internal sealed class BendSpec
        {
            internal double StartX, StartY, EndX, EndY, Radius, Thickness, Leg;
            internal bool Down, Clipped;
        }

        /// <summary>
        /// Rotates the local slot CCW by angle in radians about its center, and bulges stay valid
        /// because rotation keeps an arc's direction. length equal to width gives u 0, two half
        /// circles forming a circle.
        /// </summary>
        internal static List<Vertex2> CreateRotatedRectangle(double centerX, double centerY, double width, double length, double angle)
        {
            if (width <= 0 || length < width) throw new ArgumentException(UiText.StringTable.aNV());
            // A slot of total length and width with half-circle ends (bulge 1). For width = 4 and
            // length = 10, the straight half-length is 3 and the half-width is 2.
            double u = (length - width) / 2, v = width / 2, w = Math.Cos(angle), x = Math.Sin(angle);
            return new[] { new Vertex2(-u, -v), new Vertex2(u, -v, 1), new Vertex2(u, v), new Vertex2(-u, v, 1) }.Select(y => new Vertex2(centerX + y.X * w - y.Y * x, centerY + y.X * x + y.Y * w, y.Bulge)).ToList();
        }

        /// <summary>
        /// Builds the flat outline of a strip bent along Start→End as a polygon of straight
        /// segments. Without clipping it is a rectangle; with clipping each station along the
        /// neutral line becomes a row whose ends are where the contour cuts that station's depth
        /// plane.
        /// </summary>
        internal static List<Vertex2> BuildBendOutline(List<Vertex2> contour, BendSpec spec, double kFactor = KFactor)
        {
            BendSpec r0 = spec;
            double s = r0.EndX - r0.StartX, t = r0.EndY - r0.StartY, u = Math.Sqrt(s * s + t * t);
            // A bend line of length 0.001 or less, or a negative Leg, throws.
            if (u <= 0.001 || r0.Leg < 0) throw new ArgumentException(UiText.StringTable.aNn());
            double ux = s / u, uy = t / u; double nx = -uy, ny = ux;
            double w = BendAllowance(r0.Radius, r0.Thickness, kFactor);
            // w equals π/2·neutral, so station w is exactly where the depth angle reaches its
            // quarter-turn cap.
            double neutral = r0.Radius + kFactor * r0.Thickness, outside = r0.Radius + r0.Thickness;
            if (!r0.Clipped)
            {
                // Example: Start (0,0), End (10,0), Leg 5, radius 2, thickness 1 and k 0.42 give
                // ab 8.801 and corners (0,0), (10,0), (10,−8.801), (0,−8.801), to the right of the
                // direction.
                double ab = r0.Leg + w;
                return new List<Vertex2> { new Vertex2(r0.StartX, r0.StartY), new Vertex2(r0.EndX, r0.EndY), new Vertex2(r0.EndX - nx * ab, r0.EndY - ny * ab), new Vertex2(r0.StartX - nx * ab, r0.StartY - ny * ab) };
            }

            // station u → {début, fin} du contour dans le plan du bender
            Func<double, double[]> intervalAt = null;
            intervalAt = station =>
            {
                // Maps a station (arc length along the neutral line) to a plane depth: outside −
                // neutral·sin(station/neutral). The angle is capped at a quarter turn, so every station
                // past the allowance uses the same depth, outside − neutral. Station 0 gives depth
                // = outside radius.
                double z1 = outside - neutral * Math.Sin(Math.Min(Math.PI / 2, station / neutral));
                List<double[]> i = LineIntervals(contour, r0.StartX, r0.StartY, ux, uy, nx, ny, z1);
                // Each depth plane must cut the contour in exactly one span; a miss or several
                // spans throws.
                if (i.Count != 1) throw new ArgumentException(UiText.StringTable.aRg());
                return i[0];
            };
            SortedSet<double> stations = new SortedSet<double> { 0, w };
            // Inverts the depth mapping, so depth d maps to the station with sin(station/neutral)
            // = (outside − d)/neutral. It is added only when that ratio lies strictly between 0
            // and 1. Vertices and arc extremes mark where span ends change slope.
            Action<double> addDepthStation = depth => { double z1 = (outside - depth) / neutral; if (z1 > 0 && z1 < 1) stations.Add(Math.Asin(z1) * neutral); };
            foreach (Vertex2 ind in contour) addDepthStation((ind.X - r0.StartX) * nx + (ind.Y - r0.StartY) * ny);
            for (int ab = 0; ab < contour.Count; ab++)
            {
                if (Math.Abs(contour[ab].Bulge) > 1e-12)
                {
                    ArcGeometry(contour[ab], contour[(ab + 1) % contour.Count], out double ah, out double ai, out double ac, out double ad, out double ae);
                    // The two angles point along ±normal, and where they fall inside an arc they
                    // mark its extreme distance from the bend line.
                    foreach (double af in new[] { Math.Atan2(ny, nx), Math.Atan2(ny, nx) + Math.PI })
                        if ((ae > 0 ? NormalizeAngle(af - ad) : NormalizeAngle(ad - af)) <= Math.Abs(ae) + 1e-8) addDepthStation((ah + ac * Math.Cos(af) - r0.StartX) * nx + (ai + ac * Math.Sin(af) - r0.StartY) * ny);
                }
            }

            Action<double, double, int> subdivide = null;
            // Bisects while the midpoint span differs from the average of the end spans by more
            // than Tolerance/2, or the range exceeds 5. Past 18 levels it throws.
            subdivide = (from, to, level) =>
            {
                double ae = (from + to) / 2;
                double[] af = intervalAt(from), ah = intervalAt(to), ai = intervalAt(ae);
                if (Math.Max(Math.Abs(ai[0] - (af[0] + ah[0]) / 2), Math.Abs(ai[1] - (af[1] + ah[1]) / 2)) > Tolerance / 2 || to - from > 5)
                {
                    if (level >= 18) throw new ArgumentException(UiText.StringTable.aRH());
                    stations.Add(ae); subdivide(from, ae, level + 1); subdivide(ae, to, level + 1);
                }
            };
            // Copies the stations into an array first, because subdivide adds to the set, which
            // must not change while it is being enumerated.
            double[] y = stations.ToArray();
            for (int ab = 1; ab < y.Length; ab++) subdivide(y[ab - 1], y[ab], 0);
            // Past w the depth is capped and the span stays constant, so the leg needs only its
            // end station, added after subdivision.
            if (r0.Leg > 1e-6) stations.Add(w + r0.Leg);
            List<Vertex2> aj = new List<Vertex2>(), ak = new List<Vertex2>();
            foreach (double al in stations)
            {
                // Each row sits outside − station from the bend line along the normal: station 0
                // lies at the outside radius, and larger stations move against the normal.
                double[] am = intervalAt(al); double an = outside - al;
                aj.Add(new Vertex2(r0.StartX + ux * am[0] + nx * an, r0.StartY + uy * am[0] + ny * an));
                ak.Add(new Vertex2(r0.StartX + ux * am[1] + nx * an, r0.StartY + uy * am[1] + ny * an));
            }

            // Reversing the right ends and appending them after the left ends closes the polygon.
            ak.Reverse(); aj.AddRange(ak); return aj;
        }

        // Normalisation par forme canonique : attributs volatils retirés, nombres arrondis, éléments triés, contours ramenés à leur rotation minimale.
        internal static string ComputeCanonicalHash(XElement element)
        {
            // Works on a copy. The removals drop fourteen root attributes, some child elements and
            // some nested attributes, so none of them affect the hash.
            XElement q = new XElement(element);
            foreach (string u in new[] { UiText.StringTable.GetString733(), UiText.StringTable.GetString982(), UiText.StringTable.aNv(), UiText.StringTable.GetCachedString458(), UiText.StringTable.kF(), UiText.StringTable.aNW(), UiText.StringTable.Uc(), UiText.StringTable.UD(), UiText.StringTable.Ud(), UiText.StringTable.GetString823(), UiText.StringTable.lr(), UiText.StringTable.MG(), UiText.StringTable.GetCachedString377(), UiText.StringTable.aNw() })
                if (q.Attribute(u) != null) q.Attribute(u).Remove();
            q.Elements(UiText.StringTable.aNX()).Remove(); q.Elements(UiText.StringTable.GetString28()).Remove();
            q.Descendants(UiText.StringTable.GetString938()).Attributes().Where(x => new[] { UiText.StringTable.anp(), UiText.StringTable.aNr(), UiText.StringTable.aNu(), UiText.StringTable.aNU() }.Contains(x.Name.LocalName)).Remove();
            q.Elements(UiText.StringTable.PT()).Remove();
            // Numeric attributes are rounded, bulges to 10 decimals and others to 4, so smaller
            // differences hash alike; FormatDouble writes 0 and −0 alike because they compare
            // equal.
            foreach (XElement bp in q.DescendantsAndSelf())
                foreach (XAttribute x in bp.Attributes().ToArray())
                    if (double.TryParse(x.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double y)) x.Value = FormatDouble(Math.Round(y, x.Name.LocalName == UiText.StringTable.zj() ? 10 : 4));
            // Item children are sorted by their unformatted XML, after rounding, so item order
            // does not change the hash.
            foreach (XElement ay in q.DescendantsAndSelf().ToArray())
                if (ay.Name == UiText.StringTable.aNo()) { XElement[] aa = ay.Elements().OrderBy(ab => ab.ToString(SaveOptions.DisableFormatting), StringComparer.Ordinal).ToArray(); ay.ReplaceNodes(aa); }

            foreach (XElement ad in q.Descendants().Where(x => x.Name == UiText.StringTable.ana() || x.Name == UiText.StringTable.aNx()).ToArray())
            {
                // Each contour becomes the ordinally smallest of its 2·n readings, one per start
                // vertex and direction; 4 vertices give 8 candidates. Empty contours are skipped.
                List<Vertex2> ae = ReadVertices(ad);
                if (ae.Count == 0) continue;
                List<string> af = new List<string>();
                for (int ah = 0; ah < ae.Count; ah++)
                    foreach (bool ak in new[] { false, true })
                    {
                        List<Vertex2> al = new List<Vertex2>();
                        for (int am = 0; am < ae.Count; am++)
                        {
                            int an = (ah + (ak ? -am : am) + ae.Count) % ae.Count;
                            Vertex2 ao = ae[an];
                            // Walking backward, the segment ending at a vertex came from the
                            // original previous vertex, so it takes that bulge negated, because
                            // the reversed arc turns the other way.
                            al.Add(new Vertex2(ao.X, ao.Y, ak ? -ae[(an - 1 + ae.Count) % ae.Count].Bulge : ao.Bulge));
                        }

                        af.Add(CreateVerticesElement(UiText.StringTable.aNx(), al).ToString(SaveOptions.DisableFormatting));
                    }

                // Only the candidate's children replace the contour's nodes, so the element keeps
                // its own name and attributes.
                XElement ag = XElement.Parse(af.OrderBy(x => x, StringComparer.Ordinal).First()); ad.ReplaceNodes(ag.Nodes());
            }

            foreach (XAttribute bp in q.Descendants(UiText.StringTable.GetCachedString545()).DescendantsAndSelf().Attributes().Where(x => x.Name.LocalName == UiText.StringTable.GetString33() || x.Name.LocalName == UiText.StringTable.GetCachedString533() || x.Name.LocalName == UiText.StringTable.GetCachedString663() || x.Name.LocalName == UiText.StringTable.GetString1027()).ToArray()) bp.Remove();
            // The root's contours of this name are sorted and moved to the end, so their order
            // does not matter either.
            XElement[] r = q.Elements(UiText.StringTable.aNx()).OrderBy(x => x.ToString(SaveOptions.DisableFormatting), StringComparer.Ordinal).ToArray();
            q.Elements(UiText.StringTable.aNx()).Remove();
            q.Add(r);
            // Hashes the unformatted XML as UTF-8 with SHA-256; BitConverter's hex text then goes
            // through one Replace.
            using (SHA256 bp = SHA256.Create()) return BitConverter.ToString(bp.ComputeHash(Encoding.UTF8.GetBytes(q.ToString(SaveOptions.DisableFormatting)))).Replace(UiText.StringTable.GetString7(), UiText.StringTable.GetString8());
        }

        /// <summary>
        /// Creates an element with the default k-factor and two empty containers, the items that
        /// FindFreePlacement reads and the bends that ScaleGeometry indexes. A blank material falls
        /// back to a table string, and a non-finite thickness throws.
        /// </summary>
        internal static XElement CreateBendElement(string kind, double thickness, string material)
        {
            return new XElement(UiText.StringTable.aNY(), new XAttribute(UiText.StringTable.Qv(), kind), CreateDoubleAttribute(UiText.StringTable.NQ(), thickness), new XAttribute(UiText.StringTable.yB(), string.IsNullOrWhiteSpace(material) ? UiText.StringTable.zg() : material), CreateDoubleAttribute(UiText.StringTable.aNq(), KFactor), new XElement(UiText.StringTable.aNo()), new XElement(UiText.StringTable.aNR()));
        }
    }
}
