/*
 * Builds the development drawing for one rail part. It works out whether each side is active and
 * how far its rail drops from the handrail line. It takes rail paths from a manual edit or from
 * the handrail paths shifted down by that drop. It then appends polylines, offset guides and
 * profile sections to parallel entity and layer-name lists. It also wires the rail tab of the
 * settings form so its fields enable and disable with the related checks and choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using NorvaRo;
using SelleTra;
using UiText;

namespace App.FieldReset
{
    static class RailBuilder2
    {
        /// <summary>
        /// Part GetString896 is never active, and part GetString1056 needs upper mode 0. Under flag
        /// state 2, only part GetString1057 with key GetString1008 at 2 stays active. Last comes
        /// the side's enabled switch, upper for 1056 and lower otherwise, which defaults to on.
        /// </summary>
        internal static bool IsSideActive(System.Xml.Linq.XElement unit, string part)
            => unit != null && part != StringTable.GetString896() && (part != StringTable.GetString1056() || Workflow.ReadDouble(unit, StringTable.GetUpperModeKey(), 0d) == 0d) &&
            (HandrailBuilder.GetFlagState(unit) != 2 || part == StringTable.GetString1057() && Workflow.ReadDouble(unit, StringTable.GetString1008(), 0d) == 2d) &&
            Workflow.ReadBool(unit, part == StringTable.GetString1056() ? StringTable.GetUpperEnabledKey() : StringTable.GetLowerEnabledKey(), true);
        /// <summary>
        /// A side counts only when its own switch is set, GetString879 for 1056 or GetString881 for
        /// 1057; both default to off.
        /// </summary>
        internal static bool HasActiveSide(System.Xml.Linq.XElement unit)
            => Workflow.ReadBool(unit, StringTable.GetString879(), false) && IsSideActive(unit, StringTable.GetString1056()) ||
            Workflow.ReadBool(unit, StringTable.GetString881(), false) && IsSideActive(unit, StringTable.GetString1057());
        /// <summary>
        /// A stored drop wins. Otherwise the upper rail sits below half the 896 depth, the gap and
        /// half its own depth, for example 25 + 75 + 20 = 120. The lower rail sits at the handrail
        /// height less those amounts, for example 900 - 25 - 75 - 20 = 780, and never below 0.
        /// </summary>
        internal static double ComputeRailOffset(System.Xml.Linq.XElement unit, string part)
            => part == StringTable.GetString1056()
            ? Workflow.ReadDouble(unit, StringTable.GetUpperDropKey(), RailProfiles.Depth(unit, StringTable.GetString896()) / 2d + Workflow.ReadDouble(unit, StringTable.GetUpperGapKey(), 75d) + RailProfiles.Depth(unit, StringTable.GetString1056()) / 2d)
            : Workflow.ReadDouble(unit, StringTable.GetLowerDropKey(), Math.Max(0d, Workflow.ReadDouble(unit, StringTable.GetHandrailHeightKey(), 900d) - RailProfiles.Depth(unit, StringTable.GetString896()) / 2d - Workflow.ReadDouble(unit, StringTable.GetLowerGapKey(), 75d) - RailProfiles.Depth(unit, StringTable.GetString1057()) / 2d));
        internal static List<HandrailDesign.Path> BuildHandrailPaths(Model m, System.Xml.Linq.XElement usd, string part)
        {
            // A manual development polyline replaces the computed paths with one path over the
            // whole plan. Its vertices are copied first, so the polyline can be disposed here.
            Polyline manual = DevelopmentEdits.Read(usd, StringTable.GetDevelopmentPrefix() + part.ToUpperInvariant() + StringTable.GetDevelopmentSuffix(), m.Plan.Length);
            try
            {
                if (manual != null) return [new HandrailDesign.Path { Start = 0, End = m.Plan.Length, Vertices = Enumerable.Range(0, manual.NumberOfVertices).Select(i => new RailVertex { Point = manual.GetPoint2dAt(i), Bulge = manual.GetBulgeAt(i) }).ToList() }];
            }
            finally { manual?.Dispose(); }
            // Otherwise each handrail path is moved down by the side's drop, and its bulges are
            // kept.
            double drop = ComputeRailOffset(usd.Element(StringTable.GetString878()), part);
            return [.. HandrailDesign.Paths(m, usd).Select(p => new HandrailDesign.Path { Start = p.Start, End = p.End, Vertices = p.Vertices.Select(v => new RailVertex { Point = new Point2d(v.Point.X, v.Point.Y - drop), Bulge = v.Bulge }).ToList() })];
        }
        /// <summary>
        /// Adds the rail tab controls at fixed vertical positions. When there is no unit element,
        /// the default drops are computed from an empty element.
        /// </summary>
        internal static void BindSettingsForm(SettingsForm f, System.Xml.Linq.XElement u)
        {
            TabPage page = f.Tab(StringTable.GetRailTabTitle());
            f.AddCheck(page, StringTable.GetUpperEnabledKey(), StringTable.GetUpperEnabledLabel(), Workflow.ReadBool(u, StringTable.GetUpperEnabledKey(), true), 18);
            f.AddNumber(page, StringTable.GetUpperDropKey(), StringTable.GetUpperDropLabel(), ComputeRailOffset(u ?? new(StringTable.GetString878()), StringTable.GetString1056()), 0, 10000, 65);
            f.AddCheck(page, StringTable.GetLowerEnabledKey(), StringTable.GetLowerEnabledLabel(), Workflow.ReadBool(u, StringTable.GetLowerEnabledKey(), true), 125);
            f.AddNumber(page, StringTable.GetLowerDropKey(), StringTable.GetLowerDropLabel(), ComputeRailOffset(u ?? new(StringTable.GetString878()), StringTable.GetString1057()), 0, 10000, 172);
            f.Help(page, StringTable.GetRailHelpText(), 235);
            // Recomputes which rail fields can be edited. For each side, the drop field and the
            // gap field are never enabled together, because one needs flat or deep and the other
            // needs its opposite.
            Action state = () =>
            {
                bool ready = f.Choices[StringTable.GetRailTypeKey()].SelectedIndex != 2;
                f.Numbers[StringTable.GetUpperDropKey()].Enabled = ready && f.Checks[StringTable.GetUpperEnabledKey()].Checked;
                f.Numbers[StringTable.GetLowerDropKey()].Enabled = ready && f.Checks[StringTable.GetLowerEnabledKey()].Checked;
                bool ffl = f.Checks[StringTable.GetString879()].Checked, lower = f.Checks[StringTable.GetString881()].Checked;
                bool flat = ready && f.Checks[StringTable.GetUpperEnabledKey()].Checked && f.Choices[StringTable.GetUpperModeKey()].SelectedIndex == 0;
                bool deep = (ready || f.Choices[StringTable.GetString1008()].SelectedIndex == 2) && f.Checks[StringTable.GetLowerEnabledKey()].Checked;
                f.Numbers[StringTable.GetUpperDropKey()].Enabled = ffl && flat;
                f.Numbers[StringTable.GetLowerDropKey()].Enabled = lower && deep;
                f.Numbers[StringTable.GetUpperGapKey()].Enabled = ffl && !flat;
                f.Numbers[StringTable.GetLowerGapKey()].Enabled = lower && !deep;
                f.Choices[StringTable.GetString1008()].Enabled = lower;
                f.Numbers[StringTable.GetUpperOffsetKey()].Enabled = ffl && f.Choices[StringTable.GetUpperModeKey()].SelectedIndex == 1;
                // The lower option fields are open only while the lower side is checked and its
                // drop field is closed.
                foreach (string id in new[] { StringTable.GetLowerOptionKey(), StringTable.GetLowerAlternateKey() })
                    f.Checks[id].Enabled = lower && !deep;
                f.Numbers[StringTable.GetLowerOptionValueKey()].Enabled = lower && !deep && f.Checks[StringTable.GetLowerOptionKey()].Checked;
                f.Numbers[StringTable.GetLowerAlternateValueKey()].Enabled = lower && !deep && f.Checks[StringTable.GetLowerAlternateKey()].Checked;
            };
            // The handlers plus the first call keep the enabled states in step with the loaded
            // values and with every later change.
            foreach (string id in new[] { StringTable.GetString879(), StringTable.GetString881(), StringTable.GetUpperEnabledKey(), StringTable.GetLowerEnabledKey() })
                f.Checks[id].CheckedChanged += (_, _) => state();
            foreach (string id in new[] { StringTable.GetRailTypeKey(), StringTable.GetUpperModeKey(), StringTable.GetString1008() }) f.Choices[id].SelectedIndexChanged += (_, _) => state();
            state();
        }
        /// <summary>
        /// Keeps the two lists parallel, so each name stays at the same index as its entity.
        /// </summary>
        static void Add(List<Entity> entities, List<string> names, Entity entity, string name)
        { entities.Add(entity); names.Add(name); }
        internal static void DrawRailPieces(Database db, Model m, System.Xml.Linq.XElement u, string part, List<Entity> entities, List<string> names)
        {
            System.Xml.Linq.XElement r = u.Element(StringTable.GetString878());
            string prefix = part.ToUpperInvariant();
            double half = RailProfiles.Depth(r, part) / 2d;
            foreach (HandrailDesign.Path run in BuildHandrailPaths(m, u, part))
            {
                // For part 1057, the kept ranges come from RailSplits, and each is clipped to this
                // run; overlaps of 0.001 or less are skipped.
                List<double[]> keep = part == StringTable.GetString1057() ? RailSplits.Ranges(db, m, u) : [[run.Start, run.End]];
                // The full run is always drawn: on the drop layer for 1057 and on the development
                // layer otherwise.
                Add(entities, names, Workflow.Poly(run.Vertices, Workflow.ReadDouble(u, StringTable.GetString65(), 0d), Workflow.ReadDouble(u, StringTable.GetString66(), 0d)), part == StringTable.GetString1057() ? StringTable.GetDropLayer() : StringTable.GetDevelopmentPrefix() + prefix + StringTable.GetDevelopmentSuffix());
                if (part == StringTable.GetString1057())
                    foreach (var range in keep)
                    {
                        double start = Math.Max(run.Start, range[0]), end = Math.Min(run.End, range[1]);
                        if (end > start + .001) Add(entities, names, Workflow.Poly(JunctionRadii.Trim(run.Vertices, start, end), Workflow.ReadDouble(u, StringTable.GetString65(), 0d), Workflow.ReadDouble(u, StringTable.GetString66(), 0d)), StringTable.GetDropSegmentLayer());
                    }
                foreach (bool outer in new[] { false, true })
                {
                    // The guides sit half a depth to either side, moved by the GetString899 shift.
                    // A depth of 50 and a shift of 10 give -15 and 35, drawn 15 to one side and 35
                    // to the other.
                    double offset = (outer ? half : -half) + Workflow.ReadDouble(r, StringTable.GetString899(), 0d);
                    var guide = Workflow.OffsetCurve(run.Vertices, Math.Abs(offset), offset >= 0);
                    string layer = StringTable.GetDevelopmentPrefix() + prefix + StringTable.GetGuideLayerSuffix();
                    Add(entities, names, Workflow.Poly(guide, Workflow.ReadDouble(u, StringTable.GetString65(), 0d), Workflow.ReadDouble(u, StringTable.GetString66(), 0d)), layer);
                    // Part 1057 gets each guide a second time on the drop guide layer.
                    if (part == StringTable.GetString1057()) Add(entities, names, Workflow.Poly(guide, Workflow.ReadDouble(u, StringTable.GetString65(), 0d), Workflow.ReadDouble(u, StringTable.GetString66(), 0d)), StringTable.GetDropGuideLayer());
                }
                // The section is set 200 past the plan end (400 for 1057), at the height of the
                // run's first vertex.
                Point3d origin = new(Workflow.ReadDouble(u, StringTable.GetString65(), 0d) + m.Plan.Length + 200 + (part == StringTable.GetString1057() ? 200 : 0), Workflow.ReadDouble(u, StringTable.GetString66(), 0d) + run.Vertices[0].Point.Y, 0);
                Add(entities, names, RailProfiles.Section(r, part, origin, Vector3d.XAxis, Vector3d.YAxis, 1), StringTable.GetDevelopmentPrefix() + prefix + StringTable.GetProfileLayerSuffix());
                System.Xml.Linq.XElement drop = ProfileXmlEditor.ReplaceSelectedRoute(r, part);
                // A replacement profile, when there is one, is drawn at the same origin as the
                // base profile.
                if (drop != null) Add(entities, names, RailProfiles.Section(drop, part, origin, Vector3d.XAxis, Vector3d.YAxis, 1), StringTable.GetDevelopmentPrefix() + prefix + StringTable.GetProfileLayerSuffix());
                // Piece guides are added for the stations that are active within the whole span of
                // the run.
                RailPieceCommands.Guides(u, part, run.Vertices, RailPieceCommands.Active(run.Vertices, RailPieceCommands.Stations(u, part), [RailPieceCommands.Span(run.Vertices)]), entities, names);
            }
        }
    }
}
