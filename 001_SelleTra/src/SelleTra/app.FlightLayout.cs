using System;
using System.Collections.Generic;
using UiText;

namespace SelleTra
{
    /// <summary>One allocated flight part: an anchored straight segment, a swept winder or a landing.</summary>
    public sealed class FlightPart
    {
        public double X, Y;
        public double Angle;
        public double Sweep;
        public double Length;
        public bool Straight;
        public bool Landing;
        public bool FFLTread; // the fixed closing FFL tread, not an allocated slice
    }

    /// <summary>
    /// Allocates a flight's steps between an anchored before straight, the central swept winders and
    /// an anchored after straight, preserving Sweep exactly: the central step's turn is Sweep minus an
    /// arced landing's and the FFL tread's turn, over the middle steps.
    /// </summary>
    public static class FlightLayout
    {
        /// <summary>
        /// <paramref name="landingAfter"/> (-1 none) names the step before which a landing is placed:
        /// an arc of <paramref name="landingLength"/> on the checking radius, or a straight of that
        /// length when <paramref name="straightLanding"/>. <paramref name="includeFFLTread"/> adds a
        /// fixed FFL tread to the top, <paramref name="fflGoing"/> long, swept on the checking radius
        /// only when there is no after straight.
        /// </summary>
        public static List<FlightPart> Build(int count, int before, int after, double beforeGoing, double afterGoing,
            double sweep, double start, bool clockwise, double checkingRadius, double x, double y,
            int landingAfter = -1, double landingLength = 0, bool straightLanding = false,
            bool includeFFLTread = false, double fflGoing = 150)
        {
            if (includeFFLTread && fflGoing <= 0) throw new ArgumentException(StringTable.GetString1635());
            // Middle is the number of swept winder steps; at least one is needed, since the sweep
            // is divided by it.
            int middle = count - before - after;
            if (before < 0 || after < 0 || middle < 1 || beforeGoing <= 0 || afterGoing <= 0 || checkingRadius <= 0)
                throw new ArgumentException(StringTable.GetString1636());
            bool landing = landingAfter >= 0;
            if (landing && (landingAfter < 1 || landingAfter >= count || landingLength <= 0))
                throw new ArgumentException(StringTable.GetString1637());

            // A landing arc of 300 on radius 1500 takes 0.2 rad of the turn; a straight landing
            // takes none.
            double landingSweep = landing && !straightLanding ? landingLength / checkingRadius : 0;
            // The FFL tread only eats into the sweep when no after straight exists to carry it.
            double treadSweep = includeFFLTread && after == 0 ? fflGoing / checkingRadius : 0;
            // Example: 90° sweep with no landing or tread and 3 middle steps gives 0.5236 rad per
            // step, so the total turn matches the sweep exactly.
            double stepSweep = (sweep * Math.PI / 180 - landingSweep - treadSweep) / middle;
            double angle = start * Math.PI / 180;
            var h = clockwise ? -1.0 : 1.0;
            // Rejects a non-positive per-step turn, which happens when the landing and tread
            // consume the whole sweep.
            if (stepSweep <= 1e-8 || stepSweep >= 2 * Math.PI)
                throw new ArgumentException(StringTable.GetString1638());

            // The start point is moved back along the start direction by the whole before run, so
            // the given x, y is where the winders begin.
            x += h * Math.Sin(angle) * before * beforeGoing;
            y -= h * Math.Cos(angle) * before * beforeGoing;

            var parts = new List<FlightPart>();
            for (int step = 0; step < count; step++)
            {
                // The landing is inserted ahead of the step it names and moves the cursor before
                // that step is placed.
                if (landing && step == landingAfter)
                {
                    parts.Add(new FlightPart
                    {
                        X = x, Y = y, Angle = angle,
                        Sweep = landingSweep, Length = landingLength, Straight = straightLanding, Landing = true
                    });
                    if (straightLanding)
                    {
                        x -= h * Math.Sin(angle) * landingLength;
                        y += h * Math.Cos(angle) * landingLength;
                    }
                    else angle += h * landingSweep;
                }
                // The first `before` steps and the last `after` steps are straight; the rest sweep
                // about X, Y at the checking radius.
                bool isStraight = step < before || (step >= count - after);
                double length = step < before ? beforeGoing : step >= count - after ? afterGoing : stepSweep * checkingRadius;
                parts.Add(new FlightPart { X = x, Y = y, Angle = angle, Sweep = isStraight ? 0 : stepSweep, Length = length, Straight = isStraight });
                if (isStraight)
                {
                    x -= h * Math.Sin(angle) * length;
                    y += h * Math.Cos(angle) * length;
                }
                else angle += h * stepSweep;
            }
            // The tread starts where the last step ended; it is straight only when it follows an
            // after straight.
            if (includeFFLTread) parts.Add(new FlightPart { X = x, Y = y, Angle = angle, Sweep = treadSweep, Length = fflGoing, Straight = after > 0, FFLTread = true });
            return parts;
        }
    }
}
