/*
 * Builds the rail profile for stair bottoms that have landings. Every forward edge of the model's
 * development sections is collected, and the code then counts how many leading edges lie flat at
 * the lower datum and how many trailing edges lie flat at the finished height. If the whole bottom
 * is one landing, a single flat edge is returned. Otherwise the simplified rail vertices are
 * clipped to the span between the landings and raised by the radius, and flat landing edges are
 * added at each tagged end. Develop.RailProfile turns the resulting edge list into rail vertices.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using NorvaRo;
using SelleTra;
using UiText;

namespace Stairs;

internal static class LandingSections
{
    internal const string Lower = "bottomLowerAtFFL";
    internal const string Upper = "bottomUpperAtFFL";

    /// <summary>
    /// Tolerance used for all width, height and contiguity comparisons in this class.
    /// </summary>
    private const double Tol = 0.001;

    // True iff at least one landing flag is set.
    internal static bool HasBottomLanding(XElement input) =>
        Workflow.ReadBool(input, StringTable.LowerLandingFlagKey(), false) ||
        Workflow.ReadBool(input, StringTable.UpperLandingFlagKey(), false);

    // One one-edge section between two points.
    private static Section FlatEdge(double x1, double y1, double x2, double y2) =>
        new() { Points = new List<Point2d> { new(x1, y1), new(x2, y2) } };

    // Straight chord between two segment endpoints.
    private static double ChordY(Point2d a, Point2d b, double x) =>
        a.Y + (b.Y - a.Y) * (x - a.X) / (b.X - a.X);

    /// <summary>
    /// Only the first two points are compared, which is enough for the two-point sections made by
    /// FlatEdge.
    /// </summary>
    private static bool IsCompleteFlatEdge(Section edge) =>
        Math.Abs(edge.Points[0].Y - edge.Points[1].Y) <= Tol;

    /// <summary>
    /// Throws ArgumentException when a tagged landing has no matching flat edges, when the profile
    /// does not cover the span, when a clipped segment is an arc, or when no sloped edge is left.
    /// </summary>
    internal static List<RailVertex> BuildLandingProfile(
        Model model, XElement input, List<RailVertex> simplified, double radius)
    {
        bool lowerTagged = Workflow.ReadBool(
            input, StringTable.LowerLandingFlagKey(), false);
        bool upperTagged = Workflow.ReadBool(
            input, StringTable.UpperLandingFlagKey(), false);

        // All forward edges of all sections, section order.
        var edges = new List<Section>();
        foreach (Section section in model.Development!.Sections)
        {
            for (int i = 0; i + 1 < section.Points.Count; i++)
            {
                Point2d a = section.Points[i];
                Point2d b = section.Points[i + 1];
                // Vertical or backward steps are skipped, so every collected edge has a positive
                // width and the list runs left to right.
                if (b.X - a.X > Tol)
                {
                    edges.Add(FlatEdge(a.X, a.Y, b.X, b.Y));
                }

                // An edge of zero (or near-zero) width is never a candidate.
            }
        }

        if (edges.Count == 0)
        {
            throw new ArgumentException(StringTable.NoProfileMessage());
        }

        double startOfBottom = edges[0].Points[0].X;
        double endOfBottom = edges[edges.Count - 1].Points[1].X;
        // With no explicit datum, the lower landing is taken to be level with the start of the
        // first edge.
        double datum = model.LowerLandingDatum ?? edges[0].Points[0].Y;
        double finishedHeight = model.FinishedHeight;

        // Counts leading edges that are flat, at the datum and joined end to start. For example,
        // three flat edges at the datum followed by a sloped one give 3.
        int lowerScanIndex = 0;
        while (lowerScanIndex < edges.Count &&
               IsCompleteFlatEdge(edges[lowerScanIndex]) &&
               Math.Abs(edges[lowerScanIndex].Points[0].Y - datum) <= Tol &&
               (lowerScanIndex == 0 ||
                   Math.Abs(edges[lowerScanIndex].Points[0].X -
                            edges[lowerScanIndex - 1].Points[1].X) <= Tol))
        {
            lowerScanIndex++;
        }

        // Mirrors the lower scan from the end: the result is the index of the first trailing edge
        // that is flat at the finished height.
        int upperScanIndex = edges.Count;
        while (upperScanIndex > 0 &&
               IsCompleteFlatEdge(edges[upperScanIndex - 1]) &&
               Math.Abs(edges[upperScanIndex - 1].Points[0].Y - finishedHeight) <= Tol &&
               (upperScanIndex == edges.Count ||
                   Math.Abs(edges[upperScanIndex - 1].Points[1].X -
                            edges[upperScanIndex].Points[0].X) <= Tol))
        {
            upperScanIndex--;
        }

        if (lowerTagged && lowerScanIndex == 0)
        {
            throw new ArgumentException(StringTable.LowerTagNoPairMessage());
        }

        if (upperTagged && upperScanIndex == edges.Count)
        {
            throw new ArgumentException(StringTable.UpperTagNoPairMessage());
        }

        double[] rail = RailProfiles.ProfileSpan(input);

        // The landing heights add the development start or end offset and subtract the first value
        // of the rail profile span.
        double lowerLandingY =
            datum + Workflow.ReadDouble(input, StringTable.DevelopmentStartKey(), 0.0) - rail[0];
        double upperLandingY =
            finishedHeight + Workflow.ReadDouble(input, StringTable.DevelopmentEndKey(), 0.0) - rail[0];

        // Every edge is flat at one of the two heights. Two tagged landings must then agree in
        // height, because the result is a single level edge.
        if (lowerScanIndex == edges.Count || upperScanIndex == 0)
        {
            if (lowerTagged && upperTagged && Math.Abs(lowerLandingY - upperLandingY) > Tol)
            {
                throw new ArgumentException(StringTable.TiltedLandingMessage());
            }

            // With neither side tagged, the upper landing height is used.
            double landingY = lowerTagged ? lowerLandingY : upperLandingY;
            return Develop.RailProfile(
                new List<Section> { FlatEdge(startOfBottom, landingY, endOfBottom, landingY) },
                0d, 0d, 0d);
        }

        // Span between the tagged edges' own endpoints (an untagged side
        // spans to the simplified profile ends).
        double leftX = lowerTagged ? edges[lowerScanIndex - 1].Points[1].X : simplified[0].Point.X;
        double rightX = upperTagged
            ? edges[upperScanIndex].Points[0].X
            : simplified[simplified.Count - 1].Point.X;
        // The span must have positive width, and the simplified profile must reach both of its
        // ends.
        if (rightX <= leftX + Tol ||
            simplified[0].Point.X > leftX + Tol ||
            simplified[simplified.Count - 1].Point.X < rightX - Tol)
        {
            throw new ArgumentException(StringTable.ProfileNotCoveringMessage());
        }

        var top = new List<Section>();
        for (int i = 0; i + 1 < simplified.Count; i++)
        {
            Point2d a = simplified[i].Point;
            Point2d b = simplified[i + 1].Point;

            // Clip to the clamp span.
            double cx1 = Math.Max(a.X, leftX);
            double cx2 = Math.Min(b.X, rightX);
            // A clipped width above Tol also means b.X - a.X is above Tol, so the slope division
            // below cannot divide by zero.
            if (cx2 - cx1 <= Tol)
            {
                continue;
            }
            if (Math.Abs(simplified[i].Bulge) > 1e-08)
            {
                throw new ArgumentException(StringTable.ArcClampMessage());
            }

            // A line offset by a perpendicular distance radius rises by radius·√(1+m²) vertically.
            // For slope 0.75 and radius 10 that is 10·1.25 = 12.5.
            double unitNormalBelowY = (b.Y - a.Y) / (b.X - a.X);
            double offset = radius * Math.Sqrt(1.0 + unitNormalBelowY * unitNormalBelowY);

            top.Add(FlatEdge(cx1, ChordY(a, b, cx1) + offset, cx2,
                ChordY(a, b, cx2) + offset));
        }

        // A tagged side drops its flat end edges.
        if (lowerTagged)
        {
            // Flat sloped-profile edges beside a tagged landing are removed, so the landing edge
            // added below replaces them.
            while (top.Count > 0 && IsCompleteFlatEdge(top[0]))
            {
                top.RemoveAt(0);
            }
        }
        if (upperTagged)
        {
            while (top.Count > 0 && IsCompleteFlatEdge(top[top.Count - 1]))
            {
                top.RemoveAt(top.Count - 1);
            }
        }

        // Removing the flat edges can leave nothing, for example when the simplified profile was
        // entirely level.
        if (top.Count == 0)
        {
            throw new ArgumentException(StringTable.NoProfileLeftMessage());
        }

        // Tagged sides reconnect at the landing edge.
        if (lowerTagged)
        {
            // The lower landing runs from the start of the bottom to leftX, and the upper one from
            // rightX to the end.
            top.Insert(0, FlatEdge(startOfBottom, lowerLandingY, leftX, lowerLandingY));
        }
        if (upperTagged)
        {
            top.Add(FlatEdge(rightX, upperLandingY, endOfBottom, upperLandingY));
        }

        // A pathological coincident zero-width position is an explicit
        // failure, never a silently degenerate polyline.
        try
        {
            // Failures from Develop.RailProfile are rethrown with the degenerate-result message
            // prefixed to the original message, and the original exception is kept as the inner
            // exception.
            return Develop.RailProfile(top, 0d, 0d, 0d);
        }
        catch (ArgumentException nested)
        {
            throw new ArgumentException(
                StringTable.DegenerateResultMessage() + nested.Message, nested);
        }
    }
}
