/*
 * Holds a 2D spline definition (degree, flags, tolerances, control points, knots and weights) and
 * moves it to and from XML. Validate holds the rules. Save runs it before writing and Read runs it
 * after parsing, so neither direction passes data that breaks them. StretchY copies the data
 * through that round trip and then scales it.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using UiText;

namespace SelleTra
{
    public sealed class RailSplineData
    {
        public int Degree;
        public bool Rational;
        public bool Closed;
        public bool Periodic;
        /// <summary>
        /// Both tolerances also default to 1e-9 when their attributes are missing on read.
        /// </summary>
        public double ControlTolerance = 1e-9;
        public double KnotTolerance = 1e-9;
        /// <summary>
        /// Each point is an [x, y] pair. Weights may be empty when the spline is not rational.
        /// </summary>
        public double[][] Points;
        public double[] Knots;
        public double[] Weights;

        /// <summary>
        /// A missing attribute returns fallback. A value that is not a valid xs:double makes the
        /// explicit cast throw FormatException.
        /// </summary>
        private static double ReadDouble(XElement element, string name, double fallback = 0.0)
        {
            XAttribute? attribute = element.Attribute(name);
            return attribute == null ? fallback : (double)attribute;
        }

        /// <summary>
        /// A missing attribute reads as false.
        /// </summary>
        private static bool ReadBool(XElement element, string name)
        {
            XAttribute? attribute = element.Attribute(name);
            return attribute != null && (bool)attribute;
        }

        /// <summary>
        /// Throws ArgumentException at the first broken rule. Degree must be 1–25 with at least
        /// Degree+1 points, and there must be at least two knots and non-null weights. Tolerances
        /// must be finite and non-negative, with one weight per point if rational and none or one
        /// per point otherwise. Points need finite x,y, knots must be finite and non-decreasing
        /// with last greater than first (0,0,1 passes, 1,1,1 fails), and weights must be finite and
        /// positive.
        /// </summary>
        public void Validate()
        {
            if (Degree < 1 || Degree > 25 || Points == null || Points.Length < Degree + 1)
                throw new ArgumentException(StringTable.GetString3850());
            if (Knots == null || Knots.Length < 2 || Weights == null || ControlTolerance < 0.0 ||
                KnotTolerance < 0.0 || !IsFinite(ControlTolerance) || !IsFinite(KnotTolerance))
                throw new ArgumentException(StringTable.GetString3851());
            if ((Rational && Weights.Length != Points.Length) ||
                (!Rational && Weights.Length != 0 && Weights.Length != Points.Length))
                throw new ArgumentException(StringTable.GetString3852());
            foreach (var point in Points)
                if (point == null || point.Length != 2 || !IsFinite(point[0]) || !IsFinite(point[1]))
                    throw new ArgumentException(StringTable.GetString3853());
            for (int i = 0; i < Knots.Length; i++)
                if (!IsFinite(Knots[i]) || (i > 0 && Knots[i] < Knots[i - 1]))
                    throw new ArgumentException(StringTable.GetString3854());
            if (Knots.Last() <= Knots[0])
                throw new ArgumentException(StringTable.GetString3855());
            foreach (double weight in Weights)
                if (!IsFinite(weight) || weight <= 0.0)
                    throw new ArgumentException(StringTable.GetString3856());
        }

        /// <summary>
        /// NaN and both infinities count as not finite.
        /// </summary>
        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        public XElement Save()
        {
            Validate();
            // Children are written grouped as all points, then all knots, then all weights. Read
            // selects each group by name, so only order within a group matters.
            return new XElement(StringTable.GetString2729(), new XAttribute(StringTable.GetString3857(), Degree),
                new XAttribute(StringTable.GetString3858(), Rational),
                new XAttribute(StringTable.GetString1570(), Closed),
                new XAttribute(StringTable.GetString3859(), Periodic),
                new XAttribute(StringTable.GetString3860(), ControlTolerance),
                new XAttribute(StringTable.GetString3861(), KnotTolerance),
                Points.Select(p => new XElement(StringTable.GetString1567(),
                    new XAttribute(StringTable.GetString65(), p[0]),
                    new XAttribute(StringTable.GetString66(), p[1]))),
                Knots.Select(k => new XElement(StringTable.GetString3862(),
                    new XAttribute(StringTable.GetString4475(), k))),
                Weights.Select(w => new XElement(StringTable.GetString3863(),
                    new XAttribute(StringTable.GetString4475(), w))));
        }

        public static RailSplineData Read(XElement element)
        {
            if (element == null) throw new ArgumentException(StringTable.GetString2730());
            // Degree is read as a number and truncated, so 2.7 becomes 2. A missing degree reads
            // as 0 and fails validation.
            var data = new RailSplineData
            {
                Degree = (int)ReadDouble(element, StringTable.GetString3857()),
                Rational = ReadBool(element, StringTable.GetString3858()),
                Closed = ReadBool(element, StringTable.GetString1570()),
                Periodic = ReadBool(element, StringTable.GetString3859()),
                ControlTolerance = ReadDouble(element, StringTable.GetString3860(), 1e-9),
                KnotTolerance = ReadDouble(element, StringTable.GetString3861(), 1e-9),
                Points = element.Elements(StringTable.GetString1567())
                    .Select(p => new[]
                    {
                        ReadDouble(p, StringTable.GetString65()),
                        ReadDouble(p, StringTable.GetString66())
                    }).ToArray(),
                Knots = element.Elements(StringTable.GetString3862())
                    .Select(k => ReadDouble(k, StringTable.GetString4475())).ToArray(),
                Weights = element.Elements(StringTable.GetString3863())
                    .Select(w => ReadDouble(w, StringTable.GetString4475())).ToArray()
            };
            data.Validate();
            return data;
        }

        /// <summary>
        /// Returns a stretched copy and leaves this instance unchanged. NaN, infinite, zero or
        /// negative scales are rejected.
        /// </summary>
        public RailSplineData StretchY(double scale)
        {
            if (!IsFinite(scale) || scale <= 0.0)
                throw new ArgumentException(StringTable.GetString3864());
            // The XML round trip yields fresh arrays, so scaling result.Points cannot touch this
            // instance's points. Both Save and Read validate on the way.
            var result = Read(Save());
            // Only Y is scaled: with scale 2, point (3, 1.5) becomes (3, 3). Knots and weights are
            // kept as they are.
            foreach (double[] i in result.Points) i[1] *= scale;
            return result;
        }
    }
}
