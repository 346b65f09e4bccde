/*
 * Decides whether a flight part's tread is cut, and where; landing parts never are.
 */
using System;
using SelleTra;

namespace App.FieldReset
{
    internal static class FlightChecks
    {
        internal static bool NeedsCut(StraightSettings settings, StraightPart part)
        {
            if (part.Landing) return false;
            // Flight 1 of a non-straight kind tops out at the landing height; a part is cut when
            // its next rise reaches that height.
            double height = settings.Kind != StraightStairKinds.Straight && part.Flight == 1 ? StraightGeometry.LandingHeight(settings) : settings.Height;
            return part.FFLTread || Math.Abs(part.Elevation + StraightGeometry.Rise(settings) - height) < 0.001;
        }
        internal static double GetCutLength(StraightSettings settings, StraightPart part) => part.Length - (part.FFLTread ? 0 : settings.Back);
    }
}
