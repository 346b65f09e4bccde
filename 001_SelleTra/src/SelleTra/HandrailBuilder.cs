using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using App.FieldReset;
using NorvaRo;
using Section = NorvaRo.Section;

namespace SelleTra;

/// <summary>
/// Builds the handrail of the default end type from its offset sections: one path for each
/// continuous run of sections, with its joints and, unless sharp, their fitted arcs.
/// </summary>
public static class HandrailBuilder
{
    public sealed class HandrailResult
    {
        public List<HandrailDesign.Path> Paths = [];
        internal List<ArcFitting2.ArcJoint> Joints = [];
    }

    /// <summary>The handrail's end type (0 Square, 1 Landing, 2 Sloped); 2 when none is stored.</summary>
    public static int GetFlagState(XElement c) => (int)Workflow.ReadDouble(c, "end-type", 2);

    /// <summary>True for the default end type, which sets neither the square nor the landing end.</summary>
    public static bool HasNoFlag(XElement c) => GetFlagState(c) == 2;

    public static HandrailResult BuildHandrail(Model f, XElement set, List<Section> offsets, bool sharp)
    {
        XElement c = set.Element("handrail");
        HandrailResult result = new();
        if (offsets.Count == 0) throw new ArgumentException("The handrail's along-rake project limits do not cover the staircase.");
        double start = offsets[0].Points[0].X, end = offsets[^1].Points[^1].X;
        List<Section> run = [];
        void flush()
        {
            if (run.Count == 0) return;
            // Corners whose arc does not fit stay sharp and are reported through the joints.
            List<RailVertex> vertices = ArcFitting2.Fit(RailProfiles.DevelopSections(f, run, start, end), Workflow.ReadDouble(c, "radius", 100), !sharp, result.Joints);
            result.Paths.Add(new HandrailDesign.Path { Start = run[0].Points[0].X, End = run[^1].Points[^1].X, Vertices = vertices });
            run = [];
        }
        foreach (Section s in offsets)
        {
            // A gap along the rake between consecutive sections ends the continuous rail, and the
            // next section starts a new path. Steps in height are joined by the development.
            if (run.Count > 0 && s.Points[0].X - run[^1].Points[^1].X > 0.001) flush();
            run.Add(s);
        }
        flush();
        return result;
    }
}
