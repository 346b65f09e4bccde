/*
 * Fits a cubic Bezier across a station where a route's two sides meet with a small gap or kink,
 * and keeps it only if it stays close to the route. TryCreate takes the station window, the two
 * sides' end points and tangents at the join, and callbacks giving route points and tangents. It
 * builds the curve from the route at the window ends, then runs guard, monotonicity, curvature and
 * deviation tests, returning null on any failure. An accepted blend is evaluated by station
 * through PointAt and TangentAt, which map the station linearly onto the curve parameter, and
 * BezierVector supplies the 3D arithmetic for all of it.
 */
using System;

namespace Licensing
{
    internal sealed class BezierBlend
    {
        /// <summary>
        /// Largest distance allowed between the two sides' end points at the join; SmoothingScope
        /// also uses it to decide which rejected joins to record.
        /// </summary>
        internal const double GapLimit = 0.5;
        /// <summary>
        /// pi / 180, one degree in radians: the largest kink between incoming and outgoing tangents
        /// that SmoothingScope treats as a candidate for smoothing.
        /// </summary>
        internal const double AngleLimit = 0.017453292519943295;
        internal const double DeviationLimit = 0.5;

        /// <summary>
        /// Station window the blend replaces; PointAt and TangentAt map StartStation to t = 0 and
        /// EndStation to t = 1.
        /// </summary>
        internal double StartStation;
        internal double EndStation;
        /// <summary>
        /// Break station the blend is centred on; TryCreate samples each half of the window
        /// separately around it.
        /// </summary>
        internal double Join;

        /// <summary>
        /// Control points are stored relative to origin, whose own offset is zero, so the curve is
        /// origin + 3u²t·p1 + 3ut²·p2 + t³·p3.
        /// </summary>
        private readonly BezierVector origin;
        private readonly BezierVector p1;
        private readonly BezierVector p2;
        private readonly BezierVector p3;

        /// <summary>
        /// Builds a cubic matching position and first derivative per unit station at both window
        /// ends. A Bezier's derivative at t = 0 is 3·p1 per unit t, so p1 = startTangent·span/3
        /// makes the per-station derivative equal startTangent. Example: span 40 and a unit tangent
        /// give p1 of length 40/3.
        /// </summary>
        private BezierBlend(double start, double end, double join, BezierVector startPoint, BezierVector endPoint, BezierVector startTangent, BezierVector endTangent)
        {
            StartStation = start;
            EndStation = end;
            Join = join;
            origin = startPoint;
            p1 = startTangent * ((end - start) / 3d);
            p3 = endPoint - startPoint;
            p2 = p3 - endTangent * ((end - start) / 3d);
        }

        internal BezierVector PointAt(double station)
        {
            // Stations outside the window give t outside 0..1 and extrapolate the cubic.
            double t = (station - StartStation) / (EndStation - StartStation);
            double u = 1d - t;
            return origin + p1 * (3d * u * u * t) + p2 * (3d * u * t * t) + p3 * (t * t * t);
        }

        internal BezierVector TangentAt(double station)
        {
            double t = (station - StartStation) / (EndStation - StartStation);
            double u = 1d - t;
            // Derivative from the difference control points p1, p2 − p1, p3 − p2; the factor
            // 3/span turns d/dt into d/dstation, matching the route tangents given to TryCreate.
            return (p1 * (u * u) + (p2 - p1) * (2d * u * t) + (p3 - p2) * (t * t)) * (3d / (EndStation - StartStation));
        }

        private BezierVector SecondDerivativeAt(double station)
        {
            double t = (station - StartStation) / (EndStation - StartStation);
            // Second derivative in station units: the second-difference control points blended
            // linearly in t, times 6/span².
            return ((p2 - p1 * 2d) * (1d - t) + (p3 - p2 * 2d + p1) * t) * (6d / ((EndStation - StartStation) * (EndStation - StartStation)));
        }

        /// <summary>
        /// Returns null unless every test passes. before and after are the incoming and outgoing
        /// sides' end points at join, with tangents tangentBefore and tangentAfter. pointAt and
        /// tangentAt are called only inside start..end. tangentScale serves as the route's speed
        /// bound in the sampling error.
        /// </summary>
        internal static BezierBlend TryCreate(double start, double join, double end, BezierVector before, BezierVector after, BezierVector tangentBefore, BezierVector tangentAfter,
            Func<double, BezierVector> pointAt, Func<double, BezierVector> tangentAt, double tangentScale)
        {
            // Atan2 of the cross length and the dot product gives the angle between the tangents
            // and stays accurate at the very small angles tested here.
            double angle = Math.Atan2(tangentBefore.Cross(tangentAfter).Length, tangentBefore.Dot(tangentAfter));
            // Rejects a gap over GapLimit, a kink over about one degree, a half window shorter
            // than 5 stations, or a tangentScale that is not positive and finite.
            if (double.IsNaN(angle) || double.IsInfinity(tangentScale) || ((after - before).Length > GapLimit || angle > 0.017453292520943294 || join - start < 5d || end - join < 5d || tangentScale <= 0d))
            {
                return null;
            }
            // Sides already meeting within 1e-7 in position and 1e-6 radians in direction need no
            // blend.
            if ((after - before).Length < 1e-07 && angle < 1e-06)
            {
                return null;
            }
            // The curve is anchored on the route at the window ends, not at the join, so it
            // replaces the tail of each side.
            BezierBlend blend = new BezierBlend(start, end, join, pointAt(start), pointAt(end), tangentAt(start), tangentAt(end));
            BezierVector chord = blend.p3.Unit;
            double span = end - start;
            // Control points of the derivative curve with respect to station; that curve lies
            // inside their convex hull, so bounds on these three bound the whole blend's velocity.
            BezierVector[] hodograph = { blend.p1 * (3d / span), (blend.p2 - blend.p1) * (3d / span), (blend.p3 - blend.p2) * (3d / span) };
            double maxSpeed = 0d;
            foreach (BezierVector control in hodograph)
            {
                // If every derivative control point advances at least 0.1 along the chord, the
                // blend's speed along the chord never falls below 0.1, so it cannot loop or run
                // backwards.
                if (control.Dot(chord) < 0.1)
                {
                    return null;
                }
                maxSpeed = Math.Max(maxSpeed, control.Length);
            }
            double deviation = 0d;
            // Samples each half window at 129 evenly spaced stations, tracking the largest
            // distance from the route and rejecting sharp bends.
            for (int side = 0; side < 2; side++)
            {
                double segmentStart = side == 0 ? start : join;
                double segmentEnd = side == 0 ? join : end;
                for (int sample = 0; sample <= 128; sample++)
                {
                    double station = segmentStart + (segmentEnd - segmentStart) * sample / 128d;
                    // At the join the route has two candidate points, so each side is compared
                    // with its own end point: before at the last sample of the first half, after
                    // at the first sample of the second.
                    BezierVector reference = side == 0 && sample == 128 ? before : side == 1 && sample == 0 ? after : pointAt(station);
                    deviation = Math.Max(deviation, (blend.PointAt(station) - reference).Length);
                    BezierVector tangent = blend.TangentAt(station);
                    // Curvature |T × T''| / |T|³. Above 0.01, a radius under 100 units, the blend
                    // is rejected; it is also rejected when zero speed makes the value NaN.
                    double curvature = tangent.Cross(blend.SecondDerivativeAt(station)).Length / Math.Pow(tangent.Length, 3d);
                    if (double.IsNaN(curvature) || curvature > 0.01)
                    {
                        return null;
                    }
                }
            }
            // Between samples, blend and route can drift apart by at most their combined speed
            // times half the sample spacing, and the spacing is the longer half / 128, hence /256.
            // Example: halves of 20, maxSpeed 1 and tangentScale 1 give 2 × 20 / 256 = 0.15625,
            // leaving 0.343749 for the sampled deviation.
            double samplingError = (maxSpeed + tangentScale) * Math.Max(join - start, end - join) / 256d;
            // Written as a negated <= so that a NaN total also rejects.
            if (!(deviation + samplingError <= 0.499999))
            {
                return null;
            }
            return blend;
        }

        /// <summary>
        /// Plain 3D value type; Z defaults to 0 for planar use.
        /// </summary>
        internal struct BezierVector
        {
            internal double X;
            internal double Y;
            internal double Z;

            internal BezierVector(double x, double y, double z = 0d)
            {
                X = x;
                Y = y;
                Z = z;
            }

            public static BezierVector operator +(BezierVector left, BezierVector right)
            {
                return new BezierVector(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
            }

            public static BezierVector operator -(BezierVector left, BezierVector right)
            {
                return new BezierVector(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
            }

            public static BezierVector operator *(BezierVector vector, double factor)
            {
                return new BezierVector(vector.X * factor, vector.Y * factor, vector.Z * factor);
            }

            internal double Dot(BezierVector other)
            {
                return X * other.X + Y * other.Y + Z * other.Z;
            }

            internal double Length
            {
                get { return Math.Sqrt(Dot(this)); }
            }

            internal BezierVector Unit
            {
                // A zero vector has length 0, so its Unit has NaN components instead of throwing.
                get { return this * (1d / Length); }
            }

            internal BezierVector Cross(BezierVector other)
            {
                // TryCreate uses the length of this product as the sine part of the tangent angle
                // and in the curvature formula.
                return new BezierVector(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);
            }
        }
    }
}
