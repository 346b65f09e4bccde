using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using NorvaRo;

namespace App.FieldReset;

/// <summary>
/// Fits a junction arc of one radius into each corner of a developed rail route and reports
/// every corner as a joint, whether its arc fits or not.
/// </summary>
internal static class ArcFitting2
{
    internal sealed class ArcJoint
    {
        /// <summary>Along-rake station where the arc meets the rake: after the apex on a swan, before it otherwise.</summary>
        internal double Station;
        /// <summary>The corner (apex) of the sharp route in development coordinates.</summary>
        internal double Apex, StartOffset;
        internal double Radius;
        /// <summary>True when the arc's tangent lengths fit on both legs beside the corner.</summary>
        internal bool Fits;
        /// <summary>True when the rail turns upwards (a swan neck rising from the lower run).</summary>
        internal bool Swan;
    }

    /// <summary>
    /// Returns the route with each fitting corner replaced by a tangent arc (when round is set)
    /// and adds one joint per corner. A corner turning by 1e-7 radians or less is no joint. The
    /// tangent length is radius·tan(|turn|/2); it fits when, with the neighbouring corners'
    /// tangents, each leg keeps more than 0.001, so a 90° corner of radius 50 needs legs over 50.
    /// </summary>
    internal static List<RailVertex> Fit(List<RailVertex> sharp, double radius, bool round, List<ArcJoint> joints)
    {
        int n = sharp.Count;
        double[] turn = new double[n], tangent = new double[n];
        for (int i = 1; i < n - 1; i++)
        {
            Vector2d u = (sharp[i].Point - sharp[i - 1].Point).GetNormal(), v = (sharp[i + 1].Point - sharp[i].Point).GetNormal();
            turn[i] = Math.Atan2(u.X * v.Y - u.Y * v.X, u.DotProduct(v));
            if (Math.Abs(turn[i]) > 1e-7 && radius > 0) tangent[i] = radius * Math.Tan(Math.Abs(turn[i]) / 2);
        }
        var result = new List<RailVertex> { new RailVertex { Point = sharp[0].Point } };
        for (int i = 1; i < n - 1; i++)
        {
            Point2d a = sharp[i - 1].Point, b = sharp[i].Point, c = sharp[i + 1].Point;
            if (Math.Abs(turn[i]) <= 1e-7) { result.Add(new RailVertex { Point = b }); continue; }
            Vector2d u = (b - a).GetNormal(), v = (c - b).GetNormal();
            bool fits = tangent[i] + tangent[i - 1] < a.GetDistanceTo(b) - 0.001 && tangent[i] + tangent[i + 1] < b.GetDistanceTo(c) - 0.001;
            bool swan = turn[i] > 0;
            joints.Add(new ArcJoint
            {
                Apex = b.X, StartOffset = b.Y, Radius = radius, Fits = fits, Swan = swan,
                Station = fits ? (swan ? b + v * tangent[i] : b - u * tangent[i]).X : b.X
            });
            if (round && fits && tangent[i] > 0)
            {
                // The corner becomes the tangent point on the incoming leg with bulge tan(turn/4),
                // and the arc runs to the tangent point on the outgoing leg.
                result.Add(new RailVertex { Point = b - u * tangent[i], Bulge = Math.Tan(turn[i] / 4) });
                result.Add(new RailVertex { Point = b + v * tangent[i] });
            }
            else result.Add(new RailVertex { Point = b });
        }
        if (n > 1) result.Add(new RailVertex { Point = sharp[n - 1].Point });
        return result;
    }
}
