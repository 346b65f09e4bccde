/*
 * Holds the sizes of a bent sheet profile and derives from them its bend allowance, straight
 * length and hole positions. Callers fill the fields and run ValidateProfile and ValidateHole,
 * which throw ArgumentException on inconsistent input. They then read StraightLength or
 * StraightLengthAt and HoleCenters. Kind 3 builds the front leg from Front and Kind 4 from Drop.
 */
using System;
using System.Linq;

namespace Licensing
{
    internal sealed class ProfileDimensions
    {
        internal int Kind;
        internal int Count;
        internal double Thickness;
        internal double BendRadius;
        internal double TrayDepth;
        internal double Front;
        internal double Rear;
        internal double Drop;
        internal double Overlap;
        internal double Gap;
        internal double Diameter;
        internal double HoleDrop;
        internal double Edge;
        internal bool None;
        /// <summary>
        /// An explicit positive Rear wins, and Kind 3 always uses Rear. Otherwise the rear leg is
        /// derived: height 100, Drop 30 and Overlap 5 give 75.
        /// </summary>
        internal double RearOffset(double height) => (Kind != 3 && !(Rear > 0)) ? (height - Drop + Overlap) : Rear;
        internal double HoleOffset() => HoleDrop > 0 ? HoleDrop : Drop - Overlap / 2;
        /// <summary>
        /// Length of one 90° bend measured 0.42 of the thickness out from the inner radius.
        /// BendRadius 2 and Thickness 1 give π/2 × 2.42 ≈ 3.80.
        /// </summary>
        internal double Allowance => Math.PI / 2 * (BendRadius + 0.42 * Thickness);
        internal double FrontStraight => Kind == 3 ? Front - BendRadius : Drop - BendRadius - Thickness;
        internal double StraightLength(double depth, double height) => FrontStraight + 2 * Allowance + depth - 2 * (BendRadius + Thickness) + RearOffset(height) - BendRadius;
        internal double DropBelow(double offset) => Drop - offset;
        internal double StraightLengthAt(double depth, double height, double rear) => FrontStraight + 2 * Allowance + depth - 2 * (BendRadius + Thickness) + rear - BendRadius;
        internal void ValidateProfile(double depth, double height, bool withRear = true)
        {
            if (Kind < 3 || Kind > 4) return;
            foreach (double value in new[] { Thickness, BendRadius, depth, height, TrayDepth, Front, Rear, Drop, Overlap, Gap, Diameter, HoleDrop, Edge })
                if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException(UiText.StringTable.aMG());
            // Depth must exceed one bend zone per leg plus 0.01. With radius 2 and thickness 1 it
            // must exceed 6.01 with a rear leg, or 3.01 without one.
            if (Thickness <= 0 || BendRadius <= 0 || depth <= ((withRear ? 2 : 1) * (BendRadius + Thickness) + 0.01)) throw new ArgumentException(UiText.StringTable.aMg());
            // Keeps each straight leg used by StraightLength more than 0.01 longer than its bend,
            // so FrontStraight and the rear term stay positive.
            if ((withRear && RearOffset(height) <= BendRadius + 0.01) || (Kind == 3 && Front <= BendRadius + 0.01) || (Kind == 4 && Drop <= BendRadius + Thickness + 0.01)) throw new ArgumentException(UiText.StringTable.aMH());
            if (Kind == 3 && TrayDepth <= 0) throw new ArgumentException(UiText.StringTable.aMh());
            if (Kind == 4 && (Gap < 0 || Count < 0 || Count > 50 || (Count > 0 && (Diameter <= 0 || Edge <= Diameter / 2)))) throw new ArgumentException(UiText.StringTable.aMI());
        }
        internal void ValidateHole(double height, double rearLimit, double holeLimit)
        {
            double hole = HoleOffset();
            double margin = Diameter / 2 + 2;
            if (hole < BendRadius + Thickness + margin || hole > holeLimit - margin || height - hole < BendRadius + margin || height - hole > rearLimit - margin)
                throw new ArgumentException(UiText.StringTable.aMi());
        }
        internal double[] HoleCenters(double width)
        {
            if (Count == 0) return new double[0];
            if (width < 2 * Edge + Diameter || (Count == 1 && width < Diameter + 4))
                throw new ArgumentException(UiText.StringTable.aMJ());
            // A single hole is centred. Several holes run evenly from Edge to width - Edge: width
            // 100, Edge 10 and Count 3 give 10, 50 and 90.
            return Count == 1 ? new[] { width / 2 } : Enumerable.Range(0, Count).Select(i => Edge + (width - 2 * Edge) * i / (Count - 1)).ToArray();
        }
    }
    internal struct Point3D
    {
        internal double X, Y, Z;
        internal Point3D(double x, double y, double z = 0) { X = x; Y = y; Z = z; }
    }
}
