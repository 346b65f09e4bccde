/*
 * Derives rail geometry for a stepped development from XML settings and the model's stepped
 * outline. TryFindCrossing walks the sections and asks TryFindSectionCrossing for the first riser
 * corner under a sloped segment, giving that segment's slope and the rise above the corner.
 * SlopeLength turns a slope into a length factor along the slope. ReadSlopeAdjustedValue and
 * ComputeRailOffset use that factor to scale per-run settings.
 */
using System.Xml.Linq;
using Autodesk.AutoCAD.Geometry;
using NorvaRo;
using SelleTra;
using UiText;

namespace App.FieldReset;

internal static class RailMath
{
    /// <summary>
    /// Offset modes of <see cref="ComputeRailOffset"/>: the top (overall) or the
    /// underside (waist).
    /// </summary>
    internal const int Overall = 1;
    internal const int Waist = 2;

    /// <summary>
    /// A true flag forces zero steps; otherwise the stored number is truncated toward zero.
    /// </summary>
    internal static int ReadStepCount(XElement settings)
    {
        return !Workflow.ReadBool(settings, StringTable.NO(), false) ? (int)Workflow.ReadDouble(settings, StringTable.aeb(), 0) : 0;
    }

    /// <summary>
    /// Length along a line of the given slope per unit of horizontal run.
    /// </summary>
    internal static double SlopeLength(double slope)
    {
        // Slope 0.75 gives sqrt(1 + 0.5625) = 1.25.
        return Math.Sqrt(1 + (slope * slope));
    }

    internal static double ReadSlopeAdjustedValue(XElement settings, double slope, bool ignoreSlope)
    {
        // The value is scaled only when the mode setting equals exactly 1 and the caller does not
        // set ignoreSlope.
        return Workflow.ReadDouble(settings, StringTable.GetString981(), 0) * ((Workflow.ReadDouble(settings, StringTable.aeC(), 0) == 1 && !ignoreSlope) ? SlopeLength(slope) : 1);
    }

    internal static bool TryFindSectionCrossing(Model model, Section section, out double rise, out double slope)
    {
        rise = slope = 0;
        // A landing or a section with fewer than two points has no slope, so both outputs stay
        // zero.
        if (section.Landing || section.Points.Count < 2)
        {
            return false;
        }

        List<Point2d> stepped = model.Development.Stepped;
        double firstX = section.Points[0].X;
        double lastX = section.Points[^1].X;

        for (int i = 0; i + 1 < stepped.Count; i++)
        {
            Point2d corner = stepped[i];
            Point2d next = stepped[i + 1];

            // Keeps only vertical risers that go upward, with X after the section's first point
            // and no further than its last.
            if (corner.X <= firstX + 1e-03 || corner.X > lastX + 1e-03 || Math.Abs(corner.X - next.X) > 1e-03 || next.Y <= corner.Y + 1e-03)
            {
                continue;
            }

            for (int j = 0; j + 1 < section.Points.Count; j++)
            {
                Point2d start = section.Points[j];
                Point2d end = section.Points[j + 1];
                // Uses the first section segment that ends at or past the corner and has a
                // positive horizontal run.
                if (corner.X > end.X + 1e-03 || end.X - start.X <= 1e-03)
                {
                    continue;
                }

                slope = (end.Y - start.Y) / (end.X - start.X);
                // Height of the section line at the corner's X, minus the corner's own Y.
                rise = start.Y + ((corner.X - start.X) * slope) - corner.Y;
                return true;
            }
        }

        return false;
    }

    internal static bool TryFindCrossing(Model model, out double rise, out double slope)
    {
        foreach (Section section in model.Development.Sections)
        {
            if (TryFindSectionCrossing(model, section, out rise, out slope))
            {
                return true;
            }
        }

        rise = slope = 0;
        return false;
    }

    internal static double ComputeRailOffset(XElement settings, double slope, double height, int mode)
    {
        double factor = SlopeLength(slope);
        if (mode == Overall)
        {
            double distance = Workflow.ReadDouble(settings, StringTable.aEU(), 300);
            if (distance <= 1e-03)
            {
                // A distance of 1e-03 or less is rejected.
                throw new ArgumentException(StringTable.aec());
            }

            return ReadSlopeAdjustedValue(settings, slope, false) - (distance * factor);
        }

        if (mode == Waist)
        {
            // With slope 0.75 (factor 1.25), height 100 and the default 250, the result is -100 -
            // 312.5 = -412.5.
            return -height - (Workflow.ReadDouble(settings, StringTable.aeD(), 250) * factor);
        }

        // Any mode other than Overall or Waist falls through to this default offset.
        return -Workflow.ReadDouble(settings, StringTable.GetString927(), 300) * factor;
    }
}
