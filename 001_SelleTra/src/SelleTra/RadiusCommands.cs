/*
 * Runs an AutoCAD command that adds or removes rounded corners in a picked entity's stored XML
 * definition. After the license check it picks the entity and decides whether its centre (rail) or
 * solidPrism definition is edited. It then either deletes all saved corner radii or asks for an
 * edge, a radius and a point near a corner. The sharp profile for that edge is rebuilt, the corner
 * nearest the click is found, and an r entry with edge, index, vertex count and radius is written
 * under junctionRadii before the entity is emitted again. Any exception is shown in a message box.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using NorvaRo;
using Licensing;
using Stairs;
using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace SelleTra;

public class RadiusCommands
{
    [CommandMethod("JSDLIVERADIUS", CommandFlags.UsePickSet)]
    public void Edit()
    {
        if (!LicenseManager.CheckLicense())
        {
            return;
        }
        try
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            XElement? set = Workflow.Pick(false, null);
            if (set == null) { return; }
            // Rail mode is the default for types starting with JSDLIVEWALL, or for a manual
            // development that has a centre definition but no solid.
            bool rail = ((string)set.Attribute("type")!).StartsWith("JSDLIVEWALL") || ManualDevelopment.Is(set) && set.Element("solidPrism") == null && set.Element("centre") != null;
            // With both definitions present, the user chooses, and any answer other than centre
            // edits the solid.
            if (set.Element("centre") != null && set.Element("solidPrism") != null)
            {
                var developmentOrSolid = new PromptKeywordOptions("Choose the entity to maintain")
                { AllowNone = true };
                developmentOrSolid.Keywords.Add("centre"); developmentOrSolid.Keywords.Add("solidPrism");
                PromptResult developmentOrSolidResult = doc.Editor.GetKeywords(developmentOrSolid);
                if (developmentOrSolidResult.Status == PromptStatus.Cancel) { return; }
                rail = developmentOrSolidResult.StringResult == "centre";
            }
            XElement? group = set.Element(rail ? "centre" : "solidPrism");
            if (group == null)
            {
                throw new ArgumentException("The selected entity has no usable geometry definition.");
            }
            var kw = new PromptKeywordOptions("Radius command")
            { AllowNone = true }; kw.Keywords.Add("Rounded"); kw.Keywords.Add("Remove"); PromptResult mode = doc.Editor.GetKeywords(kw);
            if (mode.Status == PromptStatus.Cancel) { return; }
            // Remove clears every saved radius for every edge of the chosen definition, not just
            // one corner.
            if (mode.StringResult == "Remove")
            {
                if (group.Element("junctionRadii") != null) { group.Element("junctionRadii")!.Remove(); }
                Workflow.Emit(doc.Database, set);
                return;
            }
            // The order matches the labels offered in the edge choice, so the selected index maps
            // straight onto these names.
            string[] edges = rail ? new[] { "Outer", "Inner" } : new[] { "Upper", "Lower", "Stop" };
            using (var choices = new SettingsForm("Outer radius", false))
            {
                TabPage tab = choices.Tab("Rounded corner");
                choices.AddChoice(tab, "edge", rail ? new[] { "Outer rail edge", "Inner rail edge" } : new[] { "Upper edge", "Lower edge", "Stop edge" }, 0, 20);
                choices.AddNumber(tab, "radius", "Folding radius (mm):", 100, 0, 10000, 75);
                choices.Help(tab, "Rounded mode changes only the selected rail and leg. The face you click chooses which corner is cancelled by the arc.", 130);
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(choices) != DialogResult.OK) { return; }
                PromptPointResult pick = doc.Editor.GetPoint("Click near the corner to round");
                if (pick.Status != PromptStatus.OK) { return; }
                string edge = edges[choices.Choices["edge"].SelectedIndex];
                using ( var m = Workflow.ReadModel(doc.Database, set))
                {
                    System.Collections.Generic.List<NorvaRo.RailVertex> sharp;
                    if (rail)
                    {
                        // Works on a copy with rounding and saved radii stripped, so the boundary
                        // comes back with its sharp vertices and the stored index and count refer
                        // to that unrounded list.
                        var plan = new XElement(group);
                        plan.SetAttributeValue("isRail", false);
                        plan.SetAttributeValue("radius", 0);
                        if (plan.Element("junctionRadii") != null) { plan.Element("junctionRadii")!.Remove(); }
                        sharp = Workflow.Boundary(m, plan, edge == "Outer");
                    }
                    else
                    {
                        sharp = RailProfiles.Centre(doc.Database, m, set, edge, true);
                    }
                    if (sharp.Count < 3) { throw new ArgumentException("This profile has no corner to round."); }
                    // Candidate corners are interior vertices with two non-degenerate legs whose
                    // directions differ, meaning a dot product below 0.999999, or a turn of
                    // roughly 0.08° or more.
                    var corners = Enumerable.Range(1, sharp.Count - 2).Where(i =>
                        sharp[i].Point.GetDistanceTo(sharp[i - 1].Point) > 0.001 &&
                        sharp[i].Point.GetDistanceTo(sharp[i + 1].Point) > 0.001 &&
                        (sharp[i].Point - sharp[i - 1].Point).GetNormal().DotProduct((sharp[i + 1].Point - sharp[i].Point).GetNormal()) < 0.999999).ToList();
                    if (corners.Count == 0) { throw new ArgumentException("This profile has no corner to round."); }
                    // Before the nearest corner is chosen, the click is moved into the profile's
                    // own coordinates: rail x goes through MirrorHelpers.ReverseOffset, otherwise
                    // the set's x is subtracted, and y always has the set's y subtracted.
                    int index = corners.OrderBy(i => sharp[i].Point.GetDistanceTo(new Point2d(rail ? MirrorHelpers.ReverseOffset(set, pick.Value.X) : pick.Value.X - Workflow.ReadDouble(set, "x", 0), pick.Value.Y - Workflow.ReadDouble(set, "y", 0)))).First();
                    OverrideRecovery.Remove(set, rail ? "tl.tj" : "me" + edge.ToUpperInvariant() + "pP", "radius");
                    XElement? g = group.Element("junctionRadii");
                    if (g == null) { g = new XElement("junctionRadii"); group.Add(g); }
                    // An earlier entry for the same edge and corner is removed so the new radius
                    // replaces it rather than adding a second one.
                    foreach (XElement old in g.Elements("r").Where(e => (string?)e.Attribute("edge") == edge && (int)Workflow.ReadDouble(e, "i", 0) == index).ToList())
                    {
                        old.Remove();
                    }
                    // Storing count lets Round discard this entry if the profile later gains or
                    // loses vertices.
                    g.Add(new XElement("r", new XAttribute("edge", edge), new XAttribute("i", index),
                        new XAttribute("count", sharp.Count),
                        new XAttribute("radius", choices.Numbers["radius"].Value)));
                    Workflow.Emit(doc.Database, set);
                }
            }
        }
        catch (System.Exception ex) { MessageBox.Show(ex.Message, "Rounded fold"); }
    }
}
