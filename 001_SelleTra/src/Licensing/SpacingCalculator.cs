/*
 * Computes where count evenly pitched holes fall across a span, as fractions from 0 to 1. The
 * outer holes sit edgeDistance in from each end, and the inputs are checked against minimum
 * clearances of 2.
 */
using System;
using UiText;
namespace Licensing {
    static class SpacingCalculator {
        internal static double[] ComputePositions(int count, double diameter, double edgeDistance, double span, double depth) {
            // Zero holes returns empty before any validation, so invalid sizes are accepted in
            // that case.
            if(count == 0)
                return [];
            // Rules: at most 20 holes, all sizes finite, 2 of material between each hole edge and
            // the span end, a depth at least the diameter plus 4, and the two edge distances
            // fitting in the span.
            if(count < 0 || count > 20 || !IsFinite(diameter) || !IsFinite(edgeDistance) || !IsFinite(span) || !IsFinite(depth) || diameter <= 0.0
                || edgeDistance < diameter / 2.0 + 2.0 || span <= 0.0 || depth < diameter + 4.0 || 2.0 * edgeDistance > span)
                throw new ArgumentException(StringTable.GetString4069());
            // A single hole is centred regardless of edgeDistance.
            if(count == 1)
                return [0.5];
            // With count 3, span 200 and edgeDistance 25, the pitch is 75 and the positions are
            // 0.125, 0.5 and 0.875. The pitch check requires at least 2 between neighbouring
            // holes.
            var pitch = (span - 2.0 * edgeDistance) / (count - 1);
            if(pitch < diameter + 2.0)
                throw new ArgumentException(StringTable.GetString4070());
            var positions = new double[count];
            for(var index = 0; index < count; index++)
                positions[index] = (edgeDistance + (double)index * pitch) / span;
            return positions;
        }
        static bool IsFinite(double value) {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
