/*
 * Measures rail profiles stored as XML, recentres them on the origin and caches their bounding
 * boxes per rotation angle. A profile holds either spline data, measured through SplineMath, or an
 * ellipse given by centre, major-axis vector and axis ratio, measured in closed form.
 * CenterAndMeasure shifts an unflagged rail spline so its box is centred at 0,0, writes the width
 * and depth back as attributes, and sets a flag so later calls skip it. GetBounds runs it first,
 * so cached boxes describe the centred geometry, and Translate clears the cache whenever
 * coordinates move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Licensing
{
    internal static class RailProfiles2
    {
        internal const string Version = "2";
        /// <summary>
        /// Keyed weakly by element, so entries vanish along with the XElement. The inner dictionary
        /// holds one box per exact angle value, and a cache hit returns the same instance again.
        /// </summary>
        private static readonly ConditionalWeakTable<XElement, Dictionary<double, SplineMath.ControlBounds>> cache = new();
        internal static bool IsRailSpline(XElement profile) => profile != null && ((string)profile.Attribute(UiText.StringTable.Qv()) == UiText.StringTable.zL() || (string)profile.Attribute(UiText.StringTable.Qv()) == UiText.StringTable.zk());
        internal static void InvalidateCache(XElement profile) { cache.Remove(profile); }
        internal static double RoundDecimal(double value) => Math.Round(value, 7);
        /// <summary>
        /// A missing attribute reads as 0, while text that isn't a number throws FormatException.
        /// </summary>
        private static double ReadDouble(XElement element, string name) => ((double?)element.Attribute(name)).GetValueOrDefault();

        private static SplineMath.ControlBounds MeasureBounds(XElement profile, double angle)
        {
            // The zL kind reads spline data from its child element and measures it by subdivision
            // after rotating it by angle.
            if ((string)profile.Attribute(UiText.StringTable.Qv()) == UiText.StringTable.zL()) return SplineMath.ComputeBounds(SelleTra.RailSplineData.Read(profile.Element(UiText.StringTable.aAm())), angle);
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            double axisX = ReadDouble(profile, UiText.StringTable.aLl()), axisY = ReadDouble(profile, UiText.StringTable.aLM()), ratio = ReadDouble(profile, UiText.StringTable.aLm()), centerX = ReadDouble(profile, UiText.StringTable.zM()), centerY = ReadDouble(profile, UiText.StringTable.zm());
            // The minor semi-axis is the major vector turned 90° and scaled by ratio, and both
            // vectors are rotated by angle. The half-extent on each axis is the length of their
            // components along it. Axis (30, 0), ratio 0.5 and angle 0 give half-extents 30 and
            // 15, so width 60 and depth 30 around the rotated centre.
            double majorX = axisX * cos - axisY * sin, majorY = axisX * sin + axisY * cos;
            double minorX = (-axisY * cos - axisX * sin) * ratio, minorY = (-axisY * sin + axisX * cos) * ratio;
            double midX = centerX * cos - centerY * sin, midY = centerX * sin + centerY * cos;
            double halfX = Math.Sqrt(majorX * majorX + minorX * minorX), halfY = Math.Sqrt(majorY * majorY + minorY * minorY);
            return new SplineMath.ControlBounds { Min = new[] { midX - halfX, midY - halfY }, Max = new[] { midX + halfX, midY + halfY } };
        }

        private static void Translate(XElement profile, double dx, double dy)
        {
            // Spline profiles move every point, kinds QW and zk move their centre attributes, and
            // any other kind moves each vertex element.
            string kind = (string)profile.Attribute(UiText.StringTable.Qv());
            if (kind == UiText.StringTable.zL())
            {
                foreach (XElement point in profile.Element(UiText.StringTable.aAm()).Elements(UiText.StringTable.Pd()))
                {
                    point.SetAttributeValue(UiText.StringTable.GetString65(), ReadDouble(point, UiText.StringTable.GetString65()) + dx);
                    point.SetAttributeValue(UiText.StringTable.GetString66(), ReadDouble(point, UiText.StringTable.GetString66()) + dy);
                }
            }
            else if (kind == UiText.StringTable.QW() || kind == UiText.StringTable.zk())
            {
                profile.SetAttributeValue(UiText.StringTable.zM(), ReadDouble(profile, UiText.StringTable.zM()) + dx);
                profile.SetAttributeValue(UiText.StringTable.zm(), ReadDouble(profile, UiText.StringTable.zm()) + dy);
            }
            else
            {
                foreach (XElement vertex in profile.Elements(UiText.StringTable.mC()))
                {
                    vertex.SetAttributeValue(UiText.StringTable.GetString65(), ReadDouble(vertex, UiText.StringTable.GetString65()) + dx);
                    vertex.SetAttributeValue(UiText.StringTable.GetString66(), ReadDouble(vertex, UiText.StringTable.GetString66()) + dy);
                }
            }
            // Any cached box for this element is stale once its coordinates move.
            InvalidateCache(profile);
        }

        internal static bool CenterAndMeasure(XElement profile)
        {
            if (profile == null) return false;
            bool changed = false;
            // Only a rail spline without the flag is recentred, so a second call returns false and
            // leaves the coordinates alone.
            if (IsRailSpline(profile) && (string)profile.Attribute(UiText.StringTable.aLK()) != UiText.StringTable.aLk())
            {
                SplineMath.ControlBounds bounds = MeasureBounds(profile, 0.0);
                // These offsets move the box centre to the origin. Bounds from (-10, 5) to (50,
                // 43) give dx = -20 and dy = -24, with width 60 and depth 38.
                double dx = -(bounds.Min[0] + bounds.Max[0]) / 2.0, dy = -(bounds.Min[1] + bounds.Max[1]) / 2.0;
                // Every element with this name, among the profile and its descendants, moves by
                // the same offset, so nested parts keep their positions relative to each other.
                foreach (XElement part in profile.DescendantsAndSelf(UiText.StringTable.GetString1058())) { Translate(part, dx, dy); }
                profile.SetAttributeValue(UiText.StringTable.GetCachedString534(), RoundDecimal(bounds.Width));
                profile.SetAttributeValue(UiText.StringTable.GetString927(), RoundDecimal(bounds.Depth));
                profile.SetAttributeValue(UiText.StringTable.aLK(), UiText.StringTable.aLk());
                changed = true;
            }
            // Nested rail splines get their own width, depth and flag but are not recentred; width
            // and depth do not depend on position.
            foreach (XElement child in profile.Descendants(UiText.StringTable.GetString1058()).Where(IsRailSpline))
            {
                if ((string)child.Attribute(UiText.StringTable.aLK()) != UiText.StringTable.aLk())
                {
                    SplineMath.ControlBounds childBounds = MeasureBounds(child, 0.0);
                    child.SetAttributeValue(UiText.StringTable.GetCachedString534(), RoundDecimal(childBounds.Width));
                    child.SetAttributeValue(UiText.StringTable.GetString927(), RoundDecimal(childBounds.Depth));
                    child.SetAttributeValue(UiText.StringTable.aLK(), UiText.StringTable.aLk());
                    changed = true;
                }
            }
            return changed;
        }

        internal static SplineMath.ControlBounds GetBounds(XElement profile, double angle = 0.0)
        {
            CenterAndMeasure(profile);
            var byAngle = cache.GetOrCreateValue(profile);
            if (!byAngle.TryGetValue(angle, out SplineMath.ControlBounds bounds)) { bounds = MeasureBounds(profile, angle); byAngle[angle] = bounds; }
            return bounds;
        }
    }
}
