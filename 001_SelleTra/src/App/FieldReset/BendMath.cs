/*
 * Gives the fillet tangent length for a corner angle, and the arc length over twice that length,
 * or 1 when the angle is zero.
 */
using System;

namespace App.FieldReset
{
    internal static class BendMath
    {
        internal static double TangentLength(double radius, double angle) => radius * Math.Tan(Math.Abs(angle) / 2);
        internal static double ScaleFactor(double radius, double angle)
        {
            double t = TangentLength(radius, angle);
            return t < 1e-9 ? 1 : radius * Math.Abs(angle) / (2 * t);
        }
    }
}
