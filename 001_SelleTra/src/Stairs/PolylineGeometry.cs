/*
 * Helpers for survey polyline geometry: reading a level's source name from XML, recognising line
 * and polyline command names, checking that chosen lower and upper vertex indices fit a survey
 * polygon, and computing a signed area that counts arc segments. The area routine underlies
 * winding checks elsewhere.
 */
using System;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Stairs
{
    static class PolylineGeometry
    {
        internal static string ReadSourceName(XElement level)
        {
            // Prefers the Surveyed attribute and falls back to LivePick; returns null when neither
            // is present.
            return (string)level.Attribute("Surveyed") ?? (string)level.Attribute("LivePick");
        }

        internal static bool IsSourceLayerName(string command)
        {
            // Leading underscores and dots are stripped, so "_.PLINE" matches; null becomes empty
            // and gives false.
            string n = (command ?? "").TrimStart('_', '.').ToUpperInvariant();
            return n == "LINE" || n == "POLYLINE" || n == "PLINE";
        }

        internal static void ValidateVertexIndices(int convex, int elevations, int lower, int upper)
        {
            if (convex != elevations) throw new ArgumentException("Survey polygon vertices and elevations do not match.");
            // Needs at least four vertices and two in-range, distinct, non-adjacent indices in
            // cyclic order; with four vertices, lower 0 and upper 1 throws, while 0 and 2 passes.
            if (convex < 4 || lower < 0 || upper < 0 || lower >= convex || upper >= convex ||
                lower == upper || (lower + 1) % convex == upper || (upper + 1) % convex == lower)
                throw new ArgumentException("Provided polygon order does not contain adjacent lower-to-upper raised-nosing edges.");
        }

        /// <summary>
        /// Empty arrays give 0; bulge must be at least as long as x.
        /// </summary>
        internal static double ComputeBulgedArea(double[] x, double[] y, double[] bulge)
        {
            double area = 0;
            for (int i = 0; i < x.Length; i++)
            {
                int j = (i + 1) % x.Length;
                // Shoelace term taken relative to the first vertex; positive sum means
                // counter-clockwise.
                area += ((x[i] - x[0]) * (y[j] - y[0]) - (x[j] - x[0]) * (y[i] - y[0])) / 2.0;
                double b = bulge[i];
                if (Math.Abs(b) < 1e-12) continue;
                double chordSquared = (x[j] - x[i]) * (x[j] - x[i]) + (y[j] - y[i]) * (y[j] - y[i]);
                // This is the squared arc radius, since a bulge is tan(theta/4); a semicircle with
                // b = 1 and chord c gives c²/4.
                double segmentArea = chordSquared * (1 + b * b) * (1 + b * b) / (16 * b * b);
                double theta = 4.0 * Math.Atan(b);
                // The circular segment area keeps the bulge's sign, so clockwise arcs subtract;
                // for b = 1 it adds pi·c²/8.
                area += segmentArea * (theta - Math.Sin(theta)) / 2.0;
            }
            return area;
        }
    }
}
