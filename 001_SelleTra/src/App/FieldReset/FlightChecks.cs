using System;
using SelleTra;

namespace App.FieldReset
{
    internal static class FlightChecks
    {
        /// <summary>
        /// Landings are never cut. A tread is cut when it is the finished floor tread or when its
        /// top reaches the flight's height. For the second flight of a stair that is not straight,
        /// that height is the landing height.
        /// </summary>
        internal static bool NeedsCut(StraightSettings q, StraightPart p)
        {
            if (p.Landing) return false;
            double height = q.Kind != StraightStairKinds.Straight && p.Flight == 1 ? StraightGeometry.LandingHeight(q) : q.Height;
            return p.FFLTread || Math.Abs(p.Elevation + StraightGeometry.Rise(q) - height) < 0.001;
        }
        /// <summary>
        /// The finished floor tread keeps its full length. Other treads lose the back amount.
        /// </summary>
        internal static double GetCutLength(StraightSettings q, StraightPart p) => p.Length - (p.FFLTread ? 0 : q.Back);
    }
}
