/*
 * Pure arithmetic and XML helpers for a remote landing. Gap measures the clear distance up to the
 * landing, and ResizePitch rewrites a stored list of x–y points, whose x values are fractions of
 * the run, when the run length changes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace SelleTra;

/// <summary>Pure helpers for remote landing metadata. Kept free of AutoCAD types.</summary>
public static class LandingExtensionSettings
{
    private static double AttributeValue(XElement element, string name) => double.Parse(element.Attribute(name)!.Value, CultureInfo.InvariantCulture);

    public static double Gap(double nosingToLanding, double existingRun, double length)
    {
        if (nosingToLanding < 0 || length <= 0)
        {
            throw new ArgumentException("Nosing-to-landing dimension and landing length must be valid.");
        }
        // Example: nosing-to-landing 1200 with an existing run of 1150 gives 50; a shortfall of up
        // to 0.01 counts as touching and returns 0, and anything larger throws.
        double gap = nosingToLanding - existingRun;
        if (gap < -0.01)
        {
            throw new ArgumentException("The landing is at " + existingRun.ToString("0.0") + "mm, so it is too close.");
        }
        return Math.Max(0, gap);
    }

    public static void ResizePitch(XElement set, double oldRun, double newRun)
    {
        XElement? recess = set.Element("pitch");
        if (recess == null || Math.Abs(oldRun - newRun) < 0.001) { return; }
        if (oldRun <= 0 || newRun <= 0)
        {
            throw new ArgumentException("This existing remote landing has no counter-geometry and cannot be resized automatically.");
        }
        // Stored x values are fractions of the run, so they are scaled by oldRun into absolute
        // positions and sorted; y values are kept as stored.
        var foci = recess.Elements("f").Select(e => new[] { AttributeValue(e, "x") * oldRun, AttributeValue(e, "y") })
            .OrderBy(p => p[0]).ToList();
        if (foci.Count < 2)
        {
            throw new ArgumentException("The stored landing counter-geometry is incomplete.");
        }
        double yAtNewLength = foci.Last()[1];
        // When shortening, y at the new end is interpolated on the bracketing pair; when
        // lengthening, the last y is carried flat. Example: points at 500 (y 100) and 1000 (y 200)
        // with a new run of 750 give y = 150.
        if (newRun < foci.Last()[0])
        {
            int right = 0;
            while (right + 1 < foci.Count - 1 && foci[right + 1][0] < newRun) { right++; }
            double[] a = foci[right], b = foci[right + 1];
            yAtNewLength = a[1] + (b[1] - a[1]) * (newRun - a[0]) / (b[0] - a[0]);
        }
        // Points at or past the new end are dropped, the rest are renormalised by newRun, and an
        // endpoint at x = 1 closes the list, so 500 becomes 0.667 in the example.
        var arranged = foci.Where(p => p[0] < newRun - 0.001).Select(p => new XElement("f", new XAttribute("x", p[0] / newRun), new XAttribute("y", p[1]))).ToList();
        arranged.Add(new XElement("f", new XAttribute("x", 1), new XAttribute("y", yAtNewLength)));
        recess.ReplaceNodes(arranged);
    }
}
