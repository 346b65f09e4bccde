/*
 * Runs a settings dialog for straight, dogleg and quarter-turn live stairs in AutoCAD, draws GDI+
 * previews of the result, and writes the stair into the drawing. Show builds a tabbed SettingsForm
 * from stored XML or defaults. Its change handlers re-read the whole form through ReadForm to
 * refresh summaries, enablement and previews. After OK it picks or reuses an origin and calls
 * Emit. Emit normalizes and validates the settings, turns each part from StraightGeometry.Build
 * into polylines and solids, and commits them with a serialized plan in one transaction. TryEdit
 * reads that plan back from a selected entity and reopens Show; all plan coordinates are local (u,
 * v) values placed by ToWorldPoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using App.FieldReset;
using Licensing;
using Stairs;
using UiText;
using acadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CleatBuilder = Stairs.CleatBuilder;
namespace SelleTra
{
    /// <summary>
    /// Keeps no state besides constants; every method works from the StraightSettings it is given,
    /// so the previews and Emit share the same geometry helpers.
    /// </summary>
    public static class StraightStair
    {
        /// <summary>
        /// Tag is the key passed to Persistence: Emit stores the complete plan XML under it on
        /// every generated entity, and TryEdit reads it back from whichever entity was selected.
        /// </summary>
        public const string Tag = "WELROZOLiveStraightStairSettings", OwnerTag = "WELROZOLiveStraightStairOwner", Store = "WELROZOLiveStraightStairPlans";
        /// <summary>
        /// Builds settings by reflection: for every public field of StraightSettings it looks for
        /// an attribute of the same name on the child "settings" element. Fields with no attribute
        /// keep the defaults of a new StraightSettings, so older plans missing newer fields still
        /// load. The source must contain a "settings" child element.
        /// </summary>
        public static StraightSettings ReadSettings(XElement source)
        {
            var s = new StraightSettings();
            foreach (var f in typeof(StraightSettings).GetFields())
            {
                var a = source.Element("settings").Attribute(f.Name);
                // Int fields are parsed through decimal so a stored "12.0" still loads;
                // Convert.ToInt32 on a decimal rounds to even, so "12.5" gives 12 and "13.5" gives
                // 14. Other types use Convert.ChangeType with the invariant culture, matching the
                // invariant Convert.ToString that Emit uses when writing the plan.
                if (a != null) f.SetValue(s, f.FieldType == typeof(int) ? Convert.ToInt32(decimal.Parse(a.Value, CultureInfo.InvariantCulture)) : Convert.ChangeType(a.Value, f.FieldType, CultureInfo.InvariantCulture));
            }
            return s;
        }
        /// <summary>
        /// Returns false when the id is not an Entity or carries no stored plan. Throws when the
        /// plan does not list this entity's handle. Otherwise it reopens the dialog with the stored
        /// XML and returns true.
        /// </summary>
        public static bool TryEdit(ObjectId id)
        {
            XElement old;
            using (var tr = acadApp.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                // The transaction is only used for reading and is disposed without Commit, so it
                // changes nothing in the database.
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity; if (e == null) return false;
                string text = Persistence.Get(tr, e, Tag); if (text == null) return false;
                old = XElement.Parse(text);
                // The stored XML must have a "plan" element whose "part" children hold entity
                // handles; matching the handle confirms that the copied text really belongs to
                // this entity's stair.
                if (!old.Element("plan").Elements("part").Any(x => x.Value == e.Handle.ToString())) throw new ArgumentException("Selected item is not from a live straight stair.");
            }
            // Show is called after the using block so the dialog and the later Emit never run
            // inside this read transaction.
            Show(old); return true;
        }
        /// <summary>
        /// Opens the settings dialog: old is null for a new stair and the stored plan XML when
        /// editing. On OK the form is read and validated again and Emit is called. Any exception is
        /// reported in the command line and in a message box instead of escaping, and the form is
        /// always disposed.
        /// </summary>
        public static void Show(XElement old)
        {
            // With no active document there is nothing to draw into, so it returns quietly.
            var doc = acadApp.DocumentManager.MdiActiveDocument; if (doc == null) return;
            try
            {
                // All dimensions in the form and in Emit are millimetres, so drawings in other
                // units are rejected before any UI opens.
                if (doc.Database.Insunits != UnitsValue.Millimeters) throw new ArgumentException("Save your drawing in millimetres before generating this live stair.");
                var saved = old != null ? ReadSettings(old) : new StraightSettings { Kind = StairDesigner.Preferred == 3 ? 1 : StairDesigner.Preferred == 4 ? 2 : 0 };
                // Draft defaults are applied only to new stairs, so an edited stair keeps exactly
                // the values stored in its plan.
                if (old == null) saved = StairDesigner.StraightDraft(saved);
                var f = new SettingsForm("Straight Live Staircase Settings", false);
                try
                {
                    var a = f.Tab("Main");
                    // The choice index is the stored value: Kind 0, 1 and 2 follow the order of
                    // these three labels. The trailing integer is the vertical placement on the
                    // tab, which later code shifts through Top and reads back through Bottom.
                    f.AddChoice(a, "Stair type", new[] { "Steel with standard treads", "Straight Dogleg", "Straight / Parallel Quarter turn" }, saved.Kind, 18);
                    // Controls are looked up later by their first string, for example
                    // f.Numbers["35mm treads"], so these keys must stay in step with the lookups
                    // in the changed handler.
                    f.AddNumber(a, "35mm treads", "Number of treads", saved.Count1, 1, 500, 115); f.AddNumber(a, "Flight going", "Main flight going (mm)", saved.Going1, 1, 2000, 165);
                    f.AddNumber(a, "800mm riser", "Height of step (mm)", saved.Height, 1, 100000, 215); f.AddNumber(a, "Plan angle", "Plan heading (deg)", saved.Heading, -360, 360, 265);
                    f.AddNumber(a, "On top of 800mm riser", "Level above 0.0m NFL (mm)", saved.Base, -100000, 100000, 315);
                    // Filled by the changed handler with the riser count and rise, or with a
                    // validation message in red.
                    var summary = new Label { Left = 18, Top = 372, Width = 615, Height = 65 }; a.Controls.Add(summary);
                    a = f.Tab("Quarter Turn");
                    var secondSummary = new Label { Left = 18, Top = 300, Width = 610, Height = 85 }; a.Controls.Add(secondSummary);
                    f.AddNumber(a, "35mm treads", "Number of treads", saved.Count2, 1, 500, 18); f.AddNumber(a, "Flight tread going", "Second flight going (mm)", saved.Going2, 1, 2000, 68);
                    f.AddChoice(a, "Turn direction", new[] { "Left handed quarter turn", "Right handed quarter turn" }, saved.Side, 128);
                    f.Help(a, "A quarter turn uses a square 1,000mm landing. A parallel quarter turn uses a 930mm radial landing between two parallel runs.", 190);
                    a = f.Tab("Plan");
                    f.AddNumber(a, "Main flight", "Width of flight (mm)", saved.Width, 1, 10000, 12);
                    // The second width is shown through StraightGeometry.SecondWidth(saved), so
                    // the value in the box is the derived width rather than a raw field.
                    f.AddNumber(a, "Second flight", "Width of second flight (mm)", StraightGeometry.SecondWidth(saved), 1, 10000, 46);
                    f.AddNumber(a, "Quarter turn", "Landing length (mm)", saved.LandingLength, 1, 10000, 80);
                    f.AddNumber(a, "Quarter turns", "Gap between flights (mm)", saved.Gap, 0, 10000, 114);
                    f.AddNumber(a, "1st flight", "Nosing to well (mm)", saved.NosingToWell1, -10000, 10000, 148);
                    f.AddNumber(a, "2nd flight", "Well to nosing (mm)", saved.WellToNosing2, -10000, 10000, 182);
                    var wellPicture = new PictureBox { Left = 14, Top = 221, Width = 640, Height = 210 }; a.Controls.Add(wellPicture);
                    // Each paint takes a fresh ReadForm snapshot, so the well diagram shows
                    // unsaved edits as soon as the changed handler invalidates it.
                    wellPicture.Paint += delegate (object sender, PaintEventArgs e) { Draw(e.Graphics, wellPicture.Width, wellPicture.Height, f.Font, ReadForm(f)); };
                    f.Help(a, "Dimensions are taken from the centreline of each flight to the side of the well where applicable.", 438);
                    a = f.Tab("Finishes");
                    f.AddCheck(a, "Solid treads", "Include finished treads", saved.IncludeFFLTread, 18);
                    f.AddNumber(a, "FFL to nosing", "Going on treads with finish (mm)", saved.FFLGoing, 1, 10000, 68);
                    f.Help(a, "Finish options add separate tread and riser solids using the chosen finished depths/thicknesses.", 135);
                    a = f.Tab("Bullnose");
                    // The pie/bullnose count is limited to 0 to 2 and shown without decimals
                    // because it counts whole treads.
                    f.AddNumber(a, "No of treads", "Number of pie/bullnose treads", saved.BullnoseCount, 0, 2, 18); f.Numbers["No of treads"].DecimalPlaces = 0;
                    f.AddChoice(a, "Apply bullnose treads", new[] { "Only one", "Both", "Last Tread" }, saved.BullnoseSide, 62);
                    f.AddChoice(a, "Pie layout", new[] { "Fixed angle", "Equal spread" }, saved.BullnoseLayout, 106);
                    f.AddNumber(a, "Bullnose front adjustment", "Moves the two pie treads closer to / further from the landing", saved.BullnoseRearAdjustment, -1000, 1000, 156);
                    f.AddNumber(a, "Bullnose tread going", "Outer projection of the two pie treads", saved.BullnoseProjection, 0, 2000, 210);
                    f.AddNumber(a, "Average bullnose going", "Distance between successive pie treads", saved.BullnoseStep, 0, 2000, 254);
                    f.AddNumber(a, "Bullnose radius", "Curve between consecutive pie treads", saved.BullnoseRadius, 0, 2000, 298);
                    f.AddChoice(a, "Include when wrapping", new[] { "Ignore adjustment", "Include adjustment", "Include adjustment and going", "Include steel" }, saved.BullnoseWrapSide, 342);
                    f.Help(a, "Bullnose flights use Count 2 and Going 2. Fixed angle gives 45 degree plan segments; equal spread divides the landing radius evenly.", 394);
                    a = f.Tab("Steel Going");
                    f.AddNumber(a, "Slab to tread/top", "Finish thickness (mm)", saved.Finish, 0, 500, 18); f.AddNumber(a, "Front gap", "Starting point distance from stair origin (mm)", saved.Back, -1000, 1000, 65);
                    f.AddCheck(a, "Solid finished tread", "Include solid when finish option is selected", saved.FinishedTreadSolid, 112);
                    f.AddCheck(a, "Include risers", "Also generate riser solids", saved.IncludeRisers, 335); f.AddNumber(a, "Riser set-in", "Riser set back amount (mm)", saved.RiserSetback, -1000, 1000, 378);
                    f.AddCheck(a, "Solid finished risers", "Include finished riser depth", saved.FinishedRiserSolid, 423); f.AddNumber(a, "Riser finished depth", "Includes setback behind riser (mm)", saved.RiserFinishDepth, 0, 500, 470);
                    f.Help(a, "Solid finished risers are placed beyond the live stair. The riser setback is included with the finished riser depth.", 520);
                    f.AddCheck(a, "Pretty rounded nosing", "Round the outside tread corners instead of square nosings", saved.RoundNosing, 670); f.AddNumber(a, "Nosing radius", "Bottom-left and bottom-right outer corners", saved.NosingRadius, 0, 500, 714);
                    f.AddCheck(a, "Pretty rounded side", "Round the two outer corners of each side per tread", saved.RoundSides, 762); f.AddNumber(a, "Side radius", "Top, tapered and bottom outer corners", saved.SideRadius, 0, 500, 806);
                    // The finish section preview is also redrawn from the current form on every
                    // paint. It uses the first flight going and the derived rise.
                    var finishPreview = new PictureBox { Left = 18, Top = 156, Width = 610, Height = 155 }; a.Controls.Add(finishPreview); finishPreview.Paint += delegate (object sender, PaintEventArgs e) { var m = ReadForm(f); ChartRenderer.DrawChartFrame(e.Graphics, finishPreview.ClientRectangle, f.Font, m.Going1, StraightGeometry.Rise(m), m.Back, m.Finish, m.IncludeRisers, m.RiserSetback, m.RiserFinishDepth); };
                    a = f.Tab("Concrete");
                    // The concrete checkbox has no field of its own; ReadForm turns it into
                    // StructureType 1 or 0, and toggleConcrete uses it to disable the steel and
                    // cleat tabs.
                    f.AddCheck(a, "Include concrete below stair", "Create concrete waist and landing solids", saved.StructureType == 1, 18); f.AddNumber(a, "Waist", "Flight waist depth (mm)", saved.ConcreteWaist, 1, 10000, 66); f.AddNumber(a, "Landing", "Landing waist depth (mm)", saved.ConcreteLandingWaist, 1, 10000, 114); f.AddNumber(a, "Junction radius", "Curved waist transition/haunch (mm)", saved.ConcreteJunctionRadius, 0, 10000, 162); f.Help(a, "Concrete is generated to 0.0m NFL; finish/steel/riser drawings remain at the live stair level. Live concrete update is marked for a later pass.", 217);
                    var steelPage = f.Tab("Steel");
                    f.AddCheck(steelPage, "Include steel stringers", "Uncheck to remove stringer steel", saved.IncludeSteel, 18); f.AddNumber(steelPage, "Thickness", "Steel thickness (mm)", saved.Steel, .1, 100, 62); f.AddNumber(steelPage, "Steel outer distance from in front of treads", "Steel stringer outside front distance (mm)", saved.SFront, -1000, 1000, 106);
                    f.AddNumber(steelPage, "Steel outside distance from back of treads", "Steel stringer outside back distance (mm)", saved.SBack, -1000, 1000, 150); f.AddCheck(steelPage, "Include steel risers", "Risers top and bottom use stringer thickness", saved.IncludeSteelRisers, 205);
                    f.AddNumber(steelPage, "Riser thickness", "Steel riser thickness (mm)", saved.RiserSteelThickness, .1, 100, 249); f.AddNumber(steelPage, "Riser top gap", "Gap below stringer (mm)", saved.RiserTopGap, 0, 100, 293); f.AddNumber(steelPage, "Riser bottom gap", "Gap above going (mm)", saved.RiserBottomGap, 0, 100, 337); f.AddCheck(steelPage, "Adjust First Riser", "Replace the first riser adjustment on each flight", saved.AdjustFirstRiser, 389); f.AddNumber(steelPage, "First Riser Adjustment", "Top of first riser above/below 0.0m NFL (mm)", saved.FirstRiserAdjustment, -10000, 10000, 433); f.Help(steelPage, "Steel lines appear on the finished level plan only while Include 0.0 m NFL ground floor level is checked on the Home screen.", 480);
                    // Moves every Steel tab control added so far down by 162 to free the top band
                    // for the folding controls. The allowance label ends at 123 + 35 = 158, just
                    // above the first shifted control at 18 + 162 = 180.
                    foreach (Control c in steelPage.Controls) c.Top += 162;
                    f.AddChoice(steelPage, "Folding", ParameterPanel.Choices, saved.FoldMode, 18); f.AddCheck(steelPage, "Custom folding radius", "Use a radius instead of calculated steel k-factor", saved.CustomFolding, 54); f.AddNumber(steelPage, "Folding Radius", "Numeric radius used when custom folding is checked", saved.CustomFoldRadius, .01, 10000, 91);
                    // Recomputes the folding state. The custom radius box is usable only when a
                    // folding mode is chosen and the custom option is ticked. The allowance shown
                    // is π/2 × (radius + 0.42 × thickness), where radius is the custom value or
                    // else the thickness. Example: thickness 3, no custom radius: 1.5708 × (3 +
                    // 1.26) ≈ 6.69mm.
                    var allowance = new Label { Left = 18, Top = 123, Width = 612, Height = 35 }; steelPage.Controls.Add(allowance); Action folding = delegate
                    {
                        var fold = f.Choices["Folding"].SelectedIndex > 0;
                        var custom = f.Checks["Custom folding radius"].Checked;
                        f.Checks["Custom folding radius"].Enabled = fold;
                        f.Numbers["Folding Radius"].Enabled = fold && custom;
                        var steelValue = (double)f.Numbers["Thickness"].Value;
                        var radius = custom ? (double)f.Numbers["Folding Radius"].Value : steelValue;
                        allowance.Text = fold ? string.Format("Steel k-factor at 90°: 1.5707963267948966 × thickness = {0:0.##}mm; custom 90° radius = {1:0.##}mm", 1.5707963267948966 * (radius + .42 * steelValue), radius) : "Use the folding option above to enable steel folding.";
                    };
                    // Choosing folding mode 1 or 2 forces steel stringers and steel risers on,
                    // matching the 1 to 2 range that HasSteelFolding and Emit accept. Higher modes
                    // leave both ticks as they are.
                    f.Choices["Folding"].SelectedIndexChanged += delegate
                    {
                        if (f.Choices["Folding"].SelectedIndex > 0 && f.Choices["Folding"].SelectedIndex <= 2)
                        {
                            f.Checks["Include steel stringers"].Checked = true;
                            f.Checks["Include steel risers"].Checked = true;
                        }
                        folding();
                    };
                    // Every input that feeds the allowance reruns folding, and the trailing call
                    // sets the initial enablement and text before the dialog is shown.
                    f.Checks["Custom folding radius"].CheckedChanged += delegate { folding(); }; f.Numbers["Folding Radius"].ValueChanged += delegate { folding(); }; f.Numbers["Thickness"].ValueChanged += delegate { folding(); }; folding();
                    // The landing fold controls start 20 below the lowest existing control, so
                    // they stack under the shifted block whatever its final height.
                    var lastSteelControl = steelPage.Controls.Cast<Control>().Max(x => x.Bottom) + 20;
                    f.AddChoice(steelPage, "Landing steel front fold", new[] { "90 fold down", "90 fold up", "90 fold down with return", "90 fold up with return" }, saved.LandingFrontFold, lastSteelControl); f.AddNumber(steelPage, "Landing front fold return length", "Horizontal return length on landing stringer front (mm)", saved.LandingFrontReturn, 0, 2000, lastSteelControl + 50);
                    f.AddChoice(steelPage, "Landing steel rear fold", new[] { "90 fold down", "90 fold up", "90 fold down with return", "90 fold up with return" }, saved.LandingRearFold, lastSteelControl + 100); f.AddNumber(steelPage, "Landing rear fold return length", "Horizontal return length on landing stringer rear (mm)", saved.LandingRearReturn, 0, 2000, lastSteelControl + 150);
                    // ParameterPanel attaches further controls to the steel page; ReadForm
                    // collects their values through ParameterPanel.SaveAttached.
                    ParameterPanel.Attach(f, steelPage, saved, f.Choices["Folding"], f.Numbers, f.Checks, null);
                    // The cleat panel is loaded from the initial settings here, and cleats.Read
                    // copies its state into the final settings after OK.
                    var cleats = new CleatPanel(); cleats.Load(saved); var cleatTab = f.Tab("Cleats"); cleatTab.Controls.Add(cleats);
                    // Concrete and steel are exclusive: with concrete on, the Steel and Cleats
                    // tabs are disabled and the three concrete depths enabled, matching Emit's
                    // StructureType branch between cleats and concrete.
                    Action toggleConcrete = delegate
                    {
                        var on = f.Checks["Include concrete below stair"].Checked;
                        steelPage.Enabled = cleatTab.Enabled = !on; foreach (string k in new[] { "Waist", "Landing", "Junction radius" }) f.Numbers[k].Enabled = on;
                    };
                    f.Checks["Include concrete below stair"].CheckedChanged += delegate { toggleConcrete(); }; toggleConcrete();
                    a = f.Tab("Strings");
                    f.AddChoice(a, "Stringer mode", new[] { "Conventional", "Conventional steel", "Cut set", "Cut set steel" }, saved.StringerMode, -42);
                    f.AddCheck(a, "Inner string", "Include inner HSS string", saved.SInnerEnabled, 18); f.AddNumber(a, "Inner width", "Size (mm)", saved.SInnerWidth, .1, 1000, 61); f.AddNumber(a, "Distance", "From string call-out line (mm)", saved.SInnerOffset, -10000, 10000, 108); f.AddChoice(a, "Positioning", new[] { "Centre of tread", "Inner edge of tread", "Outer edge of tread" }, saved.SInnerPosition, 156);
                    f.AddCheck(a, "Outer string", "Include outer HSS string", saved.SOuterEnabled, 205); f.AddNumber(a, "Width", "Size (mm)", saved.SOuterWidth, .1, 1000, 247); f.AddNumber(a, "Distance", "From string call-out line (mm)", saved.SOuterOffset, -10000, 10000, 294); f.AddChoice(a, "Positioning", new[] { "Centre of tread", "Inner edge of tread", "Outer edge of tread" }, saved.SOuterPosition, 342);
                    // After the shift the inner group sits at tops 78 to 216 and the outer group
                    // at 265 to 402. The changed handler relies on the 250 boundary between them.
                    foreach (Control c in a.Controls) c.Top += 60;
                    a = f.Tab("Handrails");
                    f.AddCheck(a, "Inner handrail", "Include inner mild steel handrail and hand rolls", saved.HInnerEnabled, 18); f.AddNumber(a, "Distance", "From handrail call-out line to the side of the inner handrail (mm)", saved.HInnerOffset, -10000, 10000, 65);
                    f.AddCheck(a, "Outer handrail", "Include outer mild steel handrail and hand rolls", saved.HOuterEnabled, 125); f.AddNumber(a, "Distance", "From handrail call-out line to the side of the outer handrail (mm)", saved.HOuterOffset, -10000, 10000, 173);
                    f.Help(a, "Mild steel handrails use 42NB round steel with a stock-diameter 115mm inside radius. Tiny red arc lines are references to create hand rolls from.", 235);
                    // Recomputes the string positions from the form on each paint so the handrail
                    // section shows strings beside the rails.
                    var handrailPicture = new PictureBox { Left = 18, Top = 385, Width = 610, Height = 245 }; a.Controls.Add(handrailPicture); handrailPicture.Paint += delegate (object sender, PaintEventArgs e)
                    {
                        var m = ReadForm(f);
                        // Position 1 moves a string by half its width and position 2 by minus
                        // half, both outward. Example: offset 20, width 40, position 1 gives inner
                        // = -(20 + 20) = -40; with flight width 1000 and the same outer values,
                        // outer = 1000 + 20 + 20 = 1040.
                        double inner = -(m.SInnerOffset + (m.SInnerPosition == 1 ? m.SInnerWidth / 2 : m.SInnerPosition == 2 ? -m.SInnerWidth / 2 : 0));
                        double outer = m.Width + m.SOuterOffset + (m.SOuterPosition == 1 ? m.SOuterWidth / 2 : m.SOuterPosition == 2 ? -m.SOuterWidth / 2 : 0);
                        OffsetSectionPreview.Draw(e.Graphics, handrailPicture.Width, handrailPicture.Height, f.Font, false, 0, m.Width, -m.HInnerOffset, m.Width + m.HOuterOffset, 0, 0, -m.HInnerOffset, m.HOuterOffset, m.HInnerEnabled, m.HOuterEnabled, m.SInnerEnabled ? inner : (double?)null, m.SOuterEnabled ? outer : (double?)null, m.SInnerWidth, m.SOuterWidth);
                    };
                    a = f.Tab("Nosing");
                    f.AddCheck(a, "Inner nosing", "Include separate inner nosing solid", saved.SMidFrontEnabled, 18); f.AddNumber(a, "Inner nosing (landing end)", "Inner nosing marker position from landing end / stair top (mm)", saved.SMidFrontOffset, -10000, 10000, 62);
                    f.AddCheck(a, "Outer nosing", "Include separate outer nosing solid", saved.SMidBackEnabled, 115); f.AddNumber(a, "Outer nosing (stair end)", "Outer nosing marker position along stair (mm)", saved.SMidBackOffset, -10000, 10000, 159);
                    f.AddCheck(a, "Cleat nosing", "Include separate cleat nosing solid", saved.HMidFrontEnabled, 212); f.AddNumber(a, "Cleat nosing (landing end)", "Cleat nosing marker position from landing end / stair top (mm)", saved.HMidFrontOffset, -10000, 10000, 256);
                    f.AddCheck(a, "Strings nosing", "Include separate strings nosing solid", saved.HMidBackEnabled, 309); f.AddNumber(a, "Strings nosing (stair end)", "Strings nosing marker position along stair (mm)", saved.HMidBackOffset, -10000, 10000, 353);
                    f.Help(a, "Nosings are created at the mid-flight offsets after all flights are built, so handrail, cleat or string generation cannot change their start/end trim positions.", 414);
                    // The presets callback copies the cleat panel into saved, so a preset taken
                    // from the current state includes the cleat settings.
                    StairDesigner.AddPresets(f, delegate { cleats.Read(saved); }, cleats);
                    a = f.Tab("Preview"); var picture = new PictureBox { Left = 14, Top = 14, Width = 640, Height = 355 }; a.Controls.Add(picture); picture.Paint += delegate (object sender, PaintEventArgs e) { DrawPlan(e.Graphics, picture.Width, picture.Height, f.Font, ReadForm(f)); };
                    f.Help(a, "Tread numbers start from zero. Landing heights use millimetres above 0.0 m; 0.0 is the ground floor level.", 380);
                    // Added to the form itself rather than to a tab, so this summary stays visible
                    // whichever tab is open.
                    var pinnedSummary = new Label { Name = "1000", Left = 730, Top = 80, Width = 350, Height = 100, ForeColor = Color.DarkSlateBlue }; f.Controls.Add(pinnedSummary);
                    f.Numbers["35mm treads"].DecimalPlaces = f.Numbers["35mm treads"].DecimalPlaces = 0;
                    // Runs after any input change. It rebuilds settings from the form, updates
                    // which controls are enabled or visible, rewrites the summaries and repaints
                    // every preview.
                    Action changed = delegate
                    {
                        StraightSettings s = ReadForm(f);
                        // Only the "Equal spread" layout (index 1) uses the going, step, radius
                        // and wrap inputs; the fixed angle layout uses the front adjustment
                        // instead.
                        bool landingRollVisible = s.BullnoseLayout == 1;
                        foreach (var number in new[] { "Bullnose tread going", "Average bullnose going", "Bullnose radius" })
                            f.Numbers[number].Enabled = landingRollVisible;
                        f.Choices["Include when wrapping"].Enabled = landingRollVisible;
                        f.Numbers["Bullnose front adjustment"].Enabled = !landingRollVisible;
                        cleats.Context(s);
                        // The Strings tab is found as the parent of the stringer mode choice;
                        // every control on it is shown or hidden by the mode, except pictures and
                        // the mode choice itself.
                        var first = f.Choices["Stringer mode"].Parent;
                        int mode = s.StringerMode;
                        foreach (Control c in first.Controls)
                        {
                            if (c is PictureBox) { c.Visible = true; continue; }
                            if (c == f.Choices["Stringer mode"]) continue;
                            // Inner group controls have tops below 250 and outer group controls
                            // 250 or more after the 60 shift.
                            bool rightHand = c.Top >= 250;
                            // Mode 0 shows both groups, mode 2 only the inner group and mode 3
                            // only the outer group. Mode 1 overrides this below.
                            bool cutSet = mode == 0 || (mode == 2 && !rightHand) || (mode == 3 && rightHand);
                            // Mode 1 shows only the inner width box and its label; the label is
                            // found by sitting 4 below the box's top.
                            if (mode == 1) cutSet = c == f.Numbers["Inner width"] || (c is Label && c.Top == f.Numbers["Inner width"].Top + 4);
                            // The same label is renamed for mode 1 and named back in the other
                            // modes, so switching modes always restores the usual text.
                            if (c is Label && c.Top == f.Numbers["Inner width"].Top + 4) c.Text = mode == 1 ? "Top/inside distance" : "Bottom distance";
                            c.Visible = cutSet;
                        }
                        f.Numbers["First Riser Adjustment"].Enabled = s.AdjustFirstRiser;
                        // Mid-flight nosing inputs apply only to the dogleg (Kind 1), the only
                        // kind for which Emit builds them.
                        foreach (string k in new[] { "Inner nosing (landing end)", "Outer nosing (stair end)", "Cleat nosing (landing end)", "Strings nosing (stair end)" })
                            f.Numbers[k].Enabled = s.Kind == 1;
                        foreach (string k in new[] { "Inner nosing", "Outer nosing", "Cleat nosing", "Strings nosing" })
                            f.Checks[k].Enabled = s.Kind == 1;
                        // Any two-flight kind (dogleg or quarter turn) enables the second flight
                        // count and going, the landing length and the turn direction.
                        bool tandem = s.Kind != 0;
                        f.Numbers["FFL to nosing"].Enabled = s.IncludeFFLTread;
                        var f2 = f.Numbers["35mm treads"];
                        var f1 = f.Numbers["Flight tread going"];
                        f.Numbers["Quarter turn"].Enabled = f.Choices["Turn direction"].Enabled = tandem;
                        f1.Enabled = f2.Enabled = tandem;
                        var z1 = f.Numbers["Second flight"];
                        var z2 = f.Numbers["Quarter turns"];
                        // Second width, gap and the two well distances apply only to the dogleg
                        // layout.
                        z1.Enabled = z2.Enabled = f.Numbers["1st flight"].Enabled = f.Numbers["2nd flight"].Enabled = s.Kind == 1;
                        // Validation runs inside try so a bad combination turns the summary red
                        // with the exception message instead of closing the dialog.
                        // StringTable.GetString8() is appended in place of the tandem-only text.
                        try { StraightGeometry.Validate(s); BullnoseTreads.Validate(s, s.Count1); summary.Font = new Font(f.Font, FontStyle.Bold); summary.ForeColor = Color.DarkSlateGray; summary.Text = StraightGeometry.Risers(s) + " risers at " + " rise: " + StraightGeometry.Rise(s).ToString("0.0") + "mm; treads " + " at " + s.Going1.ToString("0.0") + (tandem ? "mm; A tandem riser is drawn at the going height for checking" + s.Going2.ToString("0.0") : StringTable.GetString8()) + "mm" + (tandem ? "; landing at " + StraightGeometry.LandingHeight(s).ToString("0.0") + "mm." : StringTable.GetString8()); } catch (System.Exception ex) { summary.ForeColor = Color.Firebrick; summary.Text = ex.Message; }
                        secondSummary.Text = "Tandem countered flight: " + s.Going1.ToString("0.0") + "mm • Second setting going: " + s.Going2.ToString("0.0") + "mm • rise " + StraightGeometry.Rise(s).ToString("0.0") + "mm • " + StraightGeometry.Risers(s) + " risers fixed in height.";
                        // The pinned label repeats the second summary and adds the landing height
                        // for two-flight kinds.
                        pinnedSummary.Text = secondSummary.Text + (s.Kind != 0 ? " • FFL landing height: " + StraightGeometry.LandingHeight(s).ToString("0.0") + "mm" : StringTable.GetString8());
                        picture.Invalidate(); wellPicture.Invalidate(); finishPreview.Invalidate();
                        handrailPicture.Invalidate();
                    };
                    // The handlers are hooked only after every control exists. Handlers added
                    // earlier, such as folding, still run before changed on the same control.
                    foreach (var n in f.Numbers.Values) n.ValueChanged += delegate { changed(); };
                    foreach (var c in f.Checks.Values) c.CheckedChanged += delegate { changed(); };
                    foreach (var c in f.Choices.Values) c.SelectedIndexChanged += delegate { changed(); };
                    // The initial call puts the dialog in a consistent state; the accept button
                    // reads Update when editing and Generate for a new stair.
                    changed(); ((Button)f.AcceptButton).Text = old == null ? "&Generate" : "&Update";
                    // Cancelling returns without drawing anything; the finally still disposes the
                    // form.
                    if (StairDesigner.ShowDialog(f, saved.Kind == 1 ? 3 : (saved.Kind == 2 ? 4 : 2), old != null) != DialogResult.OK) return;
                    // Settings are read and validated again from the final form, so an invalid
                    // state that was shown in red stops here and reaches the outer catch.
                    var settings = ReadForm(f); cleats.Read(settings); StraightGeometry.Validate(settings); BullnoseTreads.Validate(settings, settings.Count1);
                    Point3d origin;
                    // A new stair asks for a point and stops if the prompt is cancelled. An edit
                    // reuses the x, y and z stored on the plan root by Emit, with 0 for any
                    // missing value.
                    if (old == null)
                    {
                        var p = doc.Editor.GetPoint("\nPick landing position:"); if (p.Status != PromptStatus.OK) return; origin = p.Value;
                    }
                    else origin = new Point3d(Workflow.ReadDouble(old, "x", 0), Workflow.ReadDouble(old, "y", 0), Workflow.ReadDouble(old, "z", 0));
                    Emit(doc.Database, settings, origin, old);
                }
                finally { f.Dispose(); }
            }
            catch (System.Exception ex) { doc.Editor.WriteMessage("Couldn't generate stair: " + ex.Message); MessageBox.Show(ex.Message, "Live stair"); }
        }
        /// <summary>
        /// Wraps the form values in an outer element because ReadSettings looks inside a child
        /// "settings" element. Attached panel values and the concrete flag are set before Normalize
        /// and ResetFlags, so those two steps see every value.
        /// </summary>
        static StraightSettings ReadForm(SettingsForm f)
        {
            StraightSettings s = ReadSettings(new XElement("settings", f.Values("settings")));
            ParameterPanel.SaveAttached(f, s);
            s.StructureType = f.Checks["Include concrete below stair"].Checked ? 1 : 0;
            StairOptions.Normalize(s);
            FieldFlagResetter.ResetFlags(s);
            return s;
        }
        /// <summary>
        /// Attaches a picture to each tab and picks the drawing by the tab's category. Two
        /// categories draw the stair profile, the second with the flag set to true. One category
        /// draws the string section. All others draw the plan.
        /// </summary>
        internal static void ShowFormPreview(SettingsForm f)
        {
            FormTabPictures.AttachPictures(f, f.Tabs, 610, (g, w, h, tab) =>
            {
                StraightSettings s = ReadForm(f);
                string category = TextFormatting.GetCategoryName(tab);
                if (category == StringTable.GetCachedString375() || category == StringTable.GetCachedString376())
                {
                    StairProfile.DrawStair(g, w, h, f.Font, s, s.Going1, StraightGeometry.Rise(s), category == StringTable.GetCachedString376(), null, null);
                    return;
                }
                if (category == StringTable.GetCachedString378())
                {
                    double inner = -(s.SInnerOffset + (s.SInnerPosition == 1 ? s.SInnerWidth / 2 : s.SInnerPosition == 2 ? -s.SInnerWidth / 2 : 0));
                    double outer = s.Width + s.SOuterOffset + (s.SOuterPosition == 1 ? s.SOuterWidth / 2 : s.SOuterPosition == 2 ? -s.SOuterWidth / 2 : 0);
                    // In stringer mode 1 the inner line is drawn at mid-width and always enabled,
                    // and the outer one is hidden.
                    OffsetSectionPreview.Draw(g, w, h, f.Font, true, 0, s.Width, s.StringerMode == 1 ? s.Width / 2 : inner, outer, s.SInnerWidth, s.SOuterWidth, -s.SInnerOffset, s.SOuterOffset, s.StringerMode == 1 || s.SInnerEnabled, s.StringerMode != 1 && s.SOuterEnabled, null, null, 0, 0);
                    return;
                }
                DrawPlan(g, w, h, f.Font, s);
            });
        }
        /// <summary>
        /// Rotates local (u, v) by heading minus 90 degrees, adds the origin, and raises z by
        /// origin.Z plus Base. Example: heading 90 gives an angle of 0, so u runs along +X. Heading
        /// 180 gives 90 degrees, so (100, 0) lands 100 along +Y from the origin.
        /// </summary>
        internal static Point3d ToWorldPoint(StraightSettings s, Point3d origin, double u, double v, double z)
        {
            double a=(s.Heading-90)*Math.PI/180;
            return new Point3d(origin.X+u*Math.Cos(a)-v*Math.Sin(a),origin.Y+(u*Math.Sin(a)+v*Math.Cos(a)),origin.Z+s.Base+z);
        }
        /// <summary>
        /// Turns rows of (u, v) into a closed 2D polyline. Because the vertices are only 2D, the
        /// elevation is set separately to the same height ToWorldPoint uses.
        /// </summary>
        static Polyline Outline(StraightSettings s, Point3d origin, double[,] p, double z)
        { Polyline r=new Polyline(); for(int i=0;i<p.GetLength(0);i++){ Point3d q=ToWorldPoint(s,origin,p[i,0],p[i,1],z); r.AddVertexAt(i,new Point2d(q.X,q.Y),0,0,0);} r.Elevation=origin.Z+s.Base+z; r.Closed=true; return r; }
        /// <summary>
        /// Bullnose treads use the curved outline. Otherwise the quadrilateral starts front before
        /// the inner/outer edge and ends at Length minus back along the tangent. Example: Length
        /// 250, back 20 gives a rear edge 230 along the tangent.
        /// </summary>
        internal static Polyline BuildTreadPolyline(StraightSettings s,StraightPart p,Point3d origin,double front,double back,double z)
        {
            if(BullnoseTreads.Active(s,p)) return BullnoseTreads.Curve(s,p,origin,z,0,true);
            double length=p.Length-back; return Outline(s,origin,new[,]{{p.InnerX-front*p.TangentX,p.InnerY-front*p.TangentY},{p.OuterX-front*p.TangentX,p.OuterY-front*p.TangentY},{p.OuterX+length*p.TangentX,p.OuterY+length*p.TangentY},{p.InnerX+length*p.TangentX,p.InnerY+length*p.TangentY}},z);
        }
        /// <summary>
        /// Gets the two side clearances from StairCalculator and throws when together they come
        /// within 0.01 of width. Example: width 900 with 450 and 450 throws.
        /// </summary>
        static void Adjustments(StraightSettings s,double width,out double front,out double back)
        {
            double[] middle=StairCalculator.GetSideClearances(s);
            front=middle[0]; back=middle[1];
            if(front+back>=width-.01) throw new ArgumentException("Nosing and 'Cut from tread back' must be less than the tread depth.");
        }
        /// <summary>
        /// Builds the same kind of quadrilateral as BuildTreadPolyline but narrowed on each side by
        /// the clearances. For non-solid outlines that need a cut, back is first replaced by 0 for
        /// FFL treads or by s.Back otherwise.
        /// </summary>
        static Polyline Folded(StraightSettings s,StraightPart p,Point3d origin,double front,double back,double z,bool solid=false)
        {
            if(!solid&&FlightChecks.NeedsCut(s,p))back=p.FFLTread?0:s.Back;
            Adjustments(s,p.Width,out var leftAdjust,out var rightAdjust);
            // Dividing by p.Width gives a unit vector from the inner to the outer edge when their
            // distance equals the part width. The throw below stops outlines with no depth left.
            double sx=(p.OuterX-p.InnerX)/p.Width,sy=(p.OuterY-p.InnerY)/p.Width,length=p.Length-back;
            if(length+front<=.01) throw new ArgumentException("Tread depth is too small after setting tread back to zero.");
            return Outline(s,origin,new[,]{{p.InnerX+sx*leftAdjust-front*p.TangentX,p.InnerY+sy*leftAdjust-front*p.TangentY},{p.OuterX-sx*rightAdjust-front*p.TangentX,p.OuterY-sy*rightAdjust-front*p.TangentY},{p.OuterX-sx*rightAdjust+length*p.TangentX,p.OuterY-sy*rightAdjust+length*p.TangentY},{p.InnerX+sx*leftAdjust+length*p.TangentX,p.InnerY+sy*leftAdjust+length*p.TangentY}},z);
        }
        /// <summary>
        /// Takes the landing outline (the steel version from StairCalculator) and removes
        /// consecutive points closer than 1e-6. It then repeatedly drops a vertex that is collinear
        /// with its neighbours without reversing direction, restarting after each removal, while
        /// more than 3 points remain. Example: (0,0),(500,0),(1000,0),… loses (500,0). A last point
        /// equal to the first is also removed, because its zero edge gives a cross and dot of 0. A
        /// spike where the direction reverses has a negative dot and is kept.
        /// </summary>
        internal static Polyline BuildLandingPolygon(StraightSettings s, Point3d origin, double z, bool steel = false)
        {
            double[,] raw = steel ? StairCalculator.BuildOutline(s) : StraightGeometry.LandingOutline(s); var points=new List<Point2d>(); for(int i=0;i<raw.GetLength(0);i++){var q=new Point2d(raw[i,0],raw[i,1]);if(points.Count==0||points[points.Count-1].GetDistanceTo(q)>.000001)points.Add(q);}bool changed=true;while(changed&&points.Count>3){changed=false;for(int i=0;i<points.Count;i++){Point2d a=points[(i+points.Count-1)%points.Count],b=points[i],c=points[(i+1)%points.Count];if(Math.Abs((b.X-a.X)*(c.Y-b.Y)-(b.Y-a.Y)*(c.X-b.X))<.000001&&(b.X-a.X)*(c.X-b.X)+(b.Y-a.Y)*(c.Y-b.Y)>=0){points.RemoveAt(i);changed=true;break;}}}raw=new double[points.Count,2];for(int i=0;i<points.Count;i++){raw[i,0]=points[i].X;raw[i,1]=points[i].Y;}
            return Outline(s,origin,raw,z);
        }
        /// <summary>
        /// Draws a two-point line along the inner or outer edge of a part. The edge is pushed
        /// outward by an offset chosen by kind: zero for the GetString793 kind, the handrail
        /// offsets for GetCachedString551, and the string offsets otherwise. The GetString795 kind
        /// is also shifted by half the string width according to its position.
        /// </summary>
        internal static Polyline BuildStringerLine(StraightSettings s, StraightPart p, Point3d origin, bool aLeft, string kind)
        {
            double x=aLeft?p.InnerX:p.OuterX,y=aLeft?p.InnerY:p.OuterY;
            double sx=(p.OuterX-p.InnerX)/p.Width,sy=(p.OuterY-p.InnerY)/p.Width;
            double offset=kind==StringTable.GetString793()?0:kind==StringTable.GetCachedString551()?(aLeft?s.HInnerOffset:s.HOuterOffset):(aLeft?s.SInnerOffset:s.SOuterOffset);
            // The sign is -1 on the inner side because the side vector points from inner to outer,
            // so positive offsets always move away from the tread.
            if(kind==StringTable.GetString795()){double cw=aLeft?s.SInnerWidth:s.SOuterWidth; int cp=aLeft?s.SInnerPosition:s.SOuterPosition;offset+=cp==1?cw/2:cp==2?-cw/2:0;}double sign=aLeft?-1:1; x+=sx*offset*sign; y+=sy*offset*sign;
            Point3d a1=ToWorldPoint(s,origin,x,y,p.Elevation),a2=ToWorldPoint(s,origin,x+p.TangentX*p.Length,y+p.TangentY*p.Length,p.Elevation);
            Polyline r=new Polyline(2);
            r.AddVertexAt(0,new Point2d(a1.X,a1.Y),0,0,0); r.AddVertexAt(1,new Point2d(a2.X,a2.Y),0,0,0); r.Elevation=a1.Z; return r;
        }
        /// <summary>
        /// Centreline of a part from mid-width at its start to Length along the tangent, at part
        /// elevation; used in stringer mode 1.
        /// </summary>
        static Polyline Nosing(StraightSettings s,StraightPart p,Point3d origin)
        {
            Point3d start=ToWorldPoint(s,origin,(p.InnerX+p.OuterX)/2,(p.InnerY+p.OuterY)/2,p.Elevation),end=ToWorldPoint(s,origin,(p.InnerX+p.OuterX)/2+p.TangentX*p.Length,(p.InnerY+p.OuterY)/2+p.TangentY*p.Length,p.Elevation);Polyline r=new Polyline(2);r.AddVertexAt(0,new Point2d(start.X,start.Y),0,0,0);r.AddVertexAt(1,new Point2d(end.X,end.Y),0,0,0);r.Elevation=start.Z;return r;
        }
        /// <summary>
        /// entities and layers are parallel lists: layers[i] is the layer for entities[i], so every
        /// entity must be added through a call that appends to both.
        /// </summary>
        static void Add(List<Entity> entities,List<string> layers,Entity e,string layer){entities.Add(e);layers.Add(layer);}
        /// <summary>
        /// Riser line across a part at its start, or at its end when top is set, moved along the
        /// tangent by the setback plus z. Example: Length 250, setback 20, z 0, top gives a
        /// position of 270. Local z is 0, so callers replace the height. The ends are inset for
        /// rounding when round is set.
        /// </summary>
        internal static Point3d[] ComputeRiserCorners(StraightSettings s,StraightPart p,Point3d origin,bool top,double z,bool round=true)
        {
            double at=(top?p.Length:0)+s.RiserSetback+z;var raw=new[]{ToWorldPoint(s,origin,p.InnerX+at*p.TangentX,p.InnerY+at*p.TangentY,0),ToWorldPoint(s,origin,p.OuterX+at*p.TangentX,p.OuterY+at*p.TangentY,0)};return round?TreadRounding.InsetEndpoints(s,raw):raw;
        }
        /// <summary>
        /// Builds the risers for one tread: a finished riser as a closed 3D polyline, an optional
        /// finish offset, and an optional steel riser plate. The plate is registered in tapered
        /// with a cleat spec. totalRise is the tread level, or the level plus one rise for the top
        /// riser of a flight.
        /// </summary>
        static void Tread(StraightSettings s,StraightPart p,Point3d origin,double totalRise,bool topRisers,List<Entity> entities,List<string> layers,Dictionary<Entity,Cleats.CleatSpec> tapered,bool showDerived=false)
        {
            // The top riser never uses the bullnose shape, even when the part is a bullnose tread.
            bool bullnose=!topRisers&&BullnoseTreads.Active(s,p);
            if(bullnose&&s.IncludeRisers)BullnoseTreads.Riser(s,(a,b)=>BullnoseTreads.Curve(s,p,origin,a-origin.Z-s.Base,b,false),origin.Z+s.Base+totalRise-StraightGeometry.Rise(s),origin.Z+s.Base+totalRise-s.Finish,entities,layers);
            Point3d[] back=ComputeRiserCorners(s,p,origin,topRisers,0,false);
            // The riser runs from one rise below totalRise up to totalRise minus Finish. Example:
            // base 0, totalRise 1200, rise 171.4, finish 20 gives 1028.6 to 1180.
            double y=origin.Z+s.Base+totalRise-StraightGeometry.Rise(s);Point3d A=new Point3d(back[0].X,back[0].Y,y),B=new Point3d(back[1].X,back[1].Y,y);Point3d top=new Point3d(B.X,B.Y,origin.Z+s.Base+totalRise-s.Finish),C=new Point3d(A.X,A.Y,top.Z);
            bool include=s.IncludeRisers&&!bullnose;
            if(include)
            {
                var risers=new Polyline3d(Poly3dType.SimplePoly,new Point3dCollection(TreadRounding.InsetEndpoints(s,new[]{A,B,top,C})),true);Add(entities,layers,risers,"Riser");
                // The travel vector is a difference of two ToWorldPoint results, so the origin and
                // base cancel and only the rotated tangent is left. Only the extra entity that
                // RiserFinishes adds after the source is kept.
                if(s.FinishedRiserSolid){Vector3d travel=ToWorldPoint(s,Point3d.Origin,p.TangentX,p.TangentY,0)-ToWorldPoint(s,Point3d.Origin,0,0,0);var outside=new List<Entity>{risers};var layer=new List<string>{"Riser"};LiveStairSolids.RiserFinishes(outside,layer,s.RiserFinishDepth,true,finish=>travel.GetNormal()*s.RiserFinishDepth);if(outside.Count>1)Add(entities,layers,outside[1],layer[1]);}
            }
            // A steel riser still counts as a bottom step under folding when the tread is FFL in
            // fold mode 2, or when it is the top riser of the first flight of a two-flight stair.
            bool bottomSteps=(p.FFLTread&&s.FoldMode==2)||(topRisers&&s.Kind!=0&&p.Flight==1);
            // With showDerived set, only bottom steps get a steel plate here.
            if(s.IncludeSteelRisers&&(!showDerived||bottomSteps))
            {
                // The first riser of flight 1 (tread level equal to one rise) starts at the base,
                // plus FirstRiserAdjustment when enabled. Other risers start at the previous
                // tread's underside plus the bottom gap. The top sits below the steel thickness
                // and top gap; example: 1180 − 3 − 2 = 1175. The plate is pushed forward by
                // RiserFinishDepth and narrowed by the side clearances. The cleat spec records its
                // thickness direction for Cleats.GenerateCleats.
                Vector3d travel=ToWorldPoint(s,Point3d.Origin,p.TangentX,p.TangentY,0)-ToWorldPoint(s,Point3d.Origin,0,0,0),normal=travel.GetNormal()*s.RiserFinishDepth;double bottomZ=p.Flight==1&&!topRisers&&Math.Abs(p.Elevation-StraightGeometry.Rise(s))<.001?origin.Z+s.Base+(s.AdjustFirstRiser?s.FirstRiserAdjustment:0):y-s.Finish+s.RiserBottomGap;double topZ=top.Z-s.Steel-s.RiserTopGap;if(topZ<=bottomZ)throw new ArgumentException("Steel riser top gap and riser steel are too large for the riser height.");Adjustments(s,p.Width,out var ext0,out var ext1);Vector3d sideways=(ToWorldPoint(s,Point3d.Origin,p.OuterX-p.InnerX,p.OuterY-p.InnerY,0)-ToWorldPoint(s,Point3d.Origin,0,0,0)).GetNormal();Point3d r0=new Point3d(A.X+normal.X+sideways.X*ext0,A.Y+normal.Y+sideways.Y*ext0,bottomZ),r1=new Point3d(B.X+normal.X-sideways.X*ext1,B.Y+normal.Y-sideways.Y*ext1,bottomZ);Polyline3d sr=new Polyline3d(Poly3dType.SimplePoly,new Point3dCollection(new[]{r0,r1,new Point3d(r1.X,r1.Y,topZ),new Point3d(r0.X,r0.Y,topZ)}),true);tapered.Add(sr,Cleats.MakeSpec(r0,r0+travel.GetNormal()*s.RiserSteelThickness,p.FFLTread?"zWELROZO_STAIR_CF":topRisers?(s.Kind!=0&&p.Flight==1?StringTable.GetCachedString383():null):StringTable.GetString8(),null,false));Add(entities,layers,sr,showDerived?"zWELROZO_STair_Riser_Go":StringTable.GetString57());
            }
        }
        /// <summary>
        /// True only for fold modes 1 and 2 when steel is included; mode 3 and above count as
        /// unfolded here.
        /// </summary>
        internal static bool HasSteelFolding(StraightSettings s)
        {
            return s.FoldMode>0&&s.FoldMode<=2 && s.IncludeSteel;
        }
        /// <summary>
        /// Like ComputeRiserCorners, but pushed by setback plus finish depth and narrowed by the
        /// side clearances, which gives the steel line behind the finished riser.
        /// </summary>
        internal static Point3d[] ComputeSteelLandingCorners(StraightSettings s, StraightPart p, Point3d origin, bool top)
        {
            double z=(top ? p.Length : 0)+s.RiserSetback+s.RiserFinishDepth;Adjustments(s,p.Width,out var ext0,out var ext1);double sx=(p.OuterX-p.InnerX)/p.Width,sy=(p.OuterY-p.InnerY)/p.Width;return new[]{ToWorldPoint(s,origin,p.InnerX+z*p.TangentX+sx*ext0,p.InnerY+z*p.TangentY+sy*ext0,0),ToWorldPoint(s,origin,p.OuterX+z*p.TangentX-sx*ext1,p.OuterY+z*p.TangentY-sy*ext1,0)};
        }
        /// <summary>
        /// The front and rear offsets come from TrayModel, and FFL treads get no rear offset. solid
        /// is true, so Folded keeps these offsets instead of applying the cut override.
        /// </summary>
        internal static Polyline BuildSteelTread(StraightSettings s,StraightPart p,Point3d origin,double z)
        {
            return Folded(s,p,origin,TrayModel.ComputeFrontOffset(s,0),p.FFLTread?0:TrayModel.ComputeRearOffset(s,s.Back),z,true);
        }
        /// <summary>
        /// fold is the bend allowance (custom radius or thickness, plus thickness) and rise is
        /// setback plus finish depth. In fold mode 1 the outline starts rise + fold along the
        /// tangent. Example: steel 3 gives fold 6; setback 20 and depth 15 give rise 35, so the
        /// outline starts 41 in. Otherwise back = 6 − 35 − 3 = −32, which extends the outline 32
        /// past the tread end.
        /// </summary>
        internal static Polyline BuildSteelStringer(StraightSettings s, StraightPart p, Point3d origin)
        {
            bool folded=s.FoldMode==1; double fold=(s.CustomFolding?s.CustomFoldRadius:s.Steel)+s.Steel, rise=s.RiserSetback+s.RiserFinishDepth;
            double front=folded?-rise-fold:s.SFront, back=folded?s.Back-s.SBack:fold-rise-s.Steel; if(p.FFLTread&&folded)back=0;
            // Throws when the offsets leave 0.01 or less of stringer length along the part.
            if(p.Length+front-back<=.01) throw new ArgumentException("Riser setbacks leave no steel length.");
            return Folded(s,p,origin,front,back,p.Elevation-s.Finish,true);
        }
        /// <summary>
        /// Builds the stringer solid and cleats for one tread. In fold mode 1 the profile hangs
        /// from the tread underside down to the previous level, or to the adjusted base for the
        /// first tread. The height is then rise minus the bottom gap. In other modes it rises from
        /// one steel thickness below the underside by rise minus the top gap.
        /// </summary>
        static void SteelThickness(StraightSettings s,StraightPart p,Point3d origin,List<Entity> entities,List<string> layers)
        {
            bool folded=s.FoldMode==1;double fold=(s.CustomFolding?s.CustomFoldRadius:s.Steel)+s.Steel;
            double nominalZ=p.Elevation-s.Finish, low=origin.Z+s.Base, high=low+nominalZ-(folded?0:s.Steel);
            double bottom=folded?(p.Flight==1&&Math.Abs(p.Elevation-StraightGeometry.Rise(s))<.001?low+(s.AdjustFirstRiser?s.FirstRiserAdjustment:0):low+nominalZ-StraightGeometry.Rise(s)+s.RiserBottomGap):low+nominalZ+StraightGeometry.Rise(s)-s.Steel-s.RiserTopGap;
            // The outline polygon is temporary and is disposed after use; only the entities built
            // from it go into the lists.
            using(var polygon=BuildSteelStringer(s,p,origin))
            {
                StairSteelBuilder.AddSteelRiserProfile(polygon,folded,fold,s.Steel,folded?high-bottom:bottom-high,high,entities,layers);
                // Takes the last Solid3d in the list, so AddSteelRiserProfile must have just added
                // the stringer solid.
                StairBuilder2.WriteLevelAttributes(entities.OfType<Solid3d>().Last(),StraightGeometry.Rise(s),p.Length);
                CleatBuilder.PlaceCleatPair(s,new FlightPart{Straight=true},polygon,p.FFLTread?"zWELROZO_STAIR_CF":StringTable.GetString8(),folded,s.Steel,false,false,entities,layers);
            }
        }
        /// <summary>
        /// Adds the sloped steel at the landing. Fold mode 1 starts from the landing part of flight
        /// 1 and travels along its tangent; other modes start from the first tread of flight 2 and
        /// travel against it. First throws when no such part exists.
        /// </summary>
        internal static void EmitLandingSteel(StraightSettings s,List<StraightPart> parts,Point3d origin,List<Entity> entities,List<string> layers)
        {
            bool fold=s.FoldMode==1;
            StraightPart first=fold?parts.First(x=>x.Landing&&x.Flight==1):parts.First(x=>!x.Landing&&x.Flight==2);double z=StraightGeometry.LandingHeight(s)-s.Finish;
            Point3d a=ToWorldPoint(s,origin,first.InnerX,first.InnerY,z),b=ToWorldPoint(s,origin,first.OuterX,first.OuterY,z);Vector3d along=(ToWorldPoint(s,origin,first.TangentX,first.TangentY,z)-ToWorldPoint(s,origin,0,0,z));Vector3d travel=(fold?along:-along).GetNormal();Vector3d sideways=(b-a).GetNormal();double ext0,ext1;Adjustments(s,first.Width,out ext0,out ext1);a=a+sideways*ext0;b=b-sideways*ext1;
            using(Polyline outside=BuildLandingPolygon(s,origin,z,true))
            {
                // The rise is reduced by the bottom gap when folding and by the top gap otherwise,
                // matching the riser plates on the treads.
                double fr=(s.CustomFolding?s.CustomFoldRadius:s.Steel)+s.Steel, rise=StraightGeometry.Rise(s)-(fold?s.RiserBottomGap:s.RiserTopGap);
                StairSteelBuilder.AddSlopedSteelPart(outside,a,b,travel,fold,fr,s.Steel,s.RiserSetback+s.RiserFinishDepth,rise,entities,layers);
            }
        }
        /// <summary>
        /// Generates the stair. After license, normalization and validation it builds every part
        /// into entities on their own layers, adds landings, risers, rails, solids and cleats or
        /// concrete, and commits all of it with the plan XML in one transaction. On failure every
        /// entity not yet in the database is disposed and the exception is rethrown.
        /// </summary>
        public static void Emit(Database db, StraightSettings s, Point3d origin, XElement old)
        {
            LicenseManager.RequireLicense();
            // The same normalization as ReadForm is repeated, plus TrayModel's, so Emit gives the
            // same result whether settings come from the dialog or elsewhere.
            TrayModel.NormalizeSettings(s);
            StairOptions.Normalize(s);
            FieldFlagResetter.ResetFlags(s);
            StraightGeometry.Validate(s);
            BullnoseTreads.Validate(s, s.Count1);
            if (s.FoldMode > 0 && s.FoldMode <= 2)
            {
                // Within fold modes 1 and 2, steel must be included and any custom radius must be
                // positive.
                if (!HasSteelFolding(s) || s.FoldMode < 1 || s.FoldMode > 2 || s.CustomFolding && s.CustomFoldRadius <= 0) throw new ArgumentException(StringTable.FoldingSettingsError());
            }
            // Editing a Kind 0 stair is refused when a record from Workflow.Sets has this plan's
            // identifier attribute and the value 2 in the attribute read there (default 1).
            if (old != null && s.Kind == 0 && Workflow.Sets(db).Any(x => (string)x.Attribute(StringTable.GetString966()) == (string)old.Attribute(StringTable.GetString33()) && Workflow.ReadDouble(x, StringTable.GetString51(), 1) == 2))
                throw new ArgumentException(StringTable.LinkedStairError());
            var entities = new List<Entity>();
            var layers = new List<string>();
            var tapered = new Dictionary<Entity, Cleats.CleatSpec>();
            try
            {
                List<StraightPart> parts = StraightGeometry.Build(s);
                // Maps each tread to its zero-based position within its flight, landings excluded.
                // Example: a 12-tread flight gets 0 to 11. Index 0 marks the first tread; landings
                // are not keys, so only treads may be looked up.
                Dictionary<StraightPart, int> index = parts.Where(x => !x.Landing).GroupBy(x => x.Flight).SelectMany(g => g.Select((x, i) => new PartIndexPair<StraightPart, int>(x, i))).ToDictionary(x => x.Part, x => x.Index);
                foreach (StraightPart part in parts)
                {
                    // Each part, landings included, gets an inner and an outer edge line on a
                    // layer named from the line prefix, side and flight.
                    foreach (bool inner in new[] { true, false })
                    {
                        string side = inner ? StringTable.GetString954() : StringTable.GetString953();
                        string flight = StringTable.FlightSuffix() + part.Flight;
                        Add(entities, layers, BuildStringerLine(s, part, origin, inner, StringTable.GetString793()), StringTable.LineLayerPrefix() + side + flight);
                    }
                    if (s.StringerMode == 1) Add(entities, layers, Nosing(s, part, origin), StringTable.CentreLayerPrefix() + part.Flight);
                    if (!part.Landing)
                    {
                        // FFL treads get no rear cut. With hole drop and fold mode 3 the tread
                        // goes on the alternative layer.
                        Add(entities, layers, BuildTreadPolyline(s, part, origin, 0, part.FFLTread ? 0 : s.Back, part.Elevation), TrayModel.IsHoleDropEnabled(s) && s.FoldMode == 3 ? StringTable.GetString49() : StringTable.GetString48());
                        // Fold mode 1 folds every tread, and mode 2 only the non-FFL ones.
                        bool folded = HasSteelFolding(s) && (s.FoldMode == 1 || !part.FFLTread);
                        // start marks where this tread's entities begin, so StairCutter only works
                        // on what this tread adds.
                        int start = entities.Count;
                        // The steel options are exclusive: a hole-drop tray first, then folded
                        // stringers, then a flat steel outline.
                        if (TrayModel.IsHoleDropEnabled(s))
                        {
                            using (Polyline tray = BuildSteelTread(s, part, origin, part.Elevation - s.Finish))
                            {
                                StairBuilder2.RegisterLevel(tray, StraightGeometry.Rise(s), part.Length, null);
                                // The tray corners are passed as 0, 1, 3, 2 so BuildStep gets the
                                // front pair then the back pair. The flags mark the first tread of
                                // the flight and, by reference, the last tread of the flight.
                                StairBuilder.BuildStep(s, tray, tray.GetPoint3dAt(0), tray.GetPoint3dAt(1), tray.GetPoint3dAt(3), tray.GetPoint3dAt(2), StraightGeometry.Rise(s), StringTable.StepLayerPrefix() + part.Flight, index[part] == 0, ReferenceEquals(part, parts.Last(x => !x.Landing && x.Flight == part.Flight)), entities, layers, part.FFLTread ? "zWELROZO_STAIR_CF" : StringTable.GetString8(), false, !part.FFLTread);
                            }
                        }
                        else if (folded)
                        {
                            SteelThickness(s, part, origin, entities, layers);
                            StairCutter.CutStairSolids(s, part, origin, entities, layers, start);
                        }
                        else if (s.IncludeSteel)
                        {
                            Polyline steel = Folded(s, part, origin, s.SFront, s.Back - s.SBack, part.Elevation - s.Finish);
                            StairBuilder2.RegisterLevel(steel, StraightGeometry.Rise(s), part.Length, null);
                            Add(entities, layers, steel, StringTable.GetString53());
                        }
                        if (BullnoseTreads.Active(s, part)) BullnoseTreads.Steel(s, part, origin, entities, layers);
                        // Derived steel risers are used when folding is active and the mode is 1,
                        // the tread is not first in its flight, or it is in the second flight of a
                        // two-flight stair.
                        if (s.IncludeRisers || s.IncludeSteelRisers)
                            Tread(s, part, origin, part.Elevation, false, entities, layers, tapered, HasSteelFolding(s) && (s.FoldMode == 1 || index[part] > 0 || s.Kind != 0 && part.Flight == 2));
                    }
                }
                // Strings and handrails are routed per flight for each enabled side, one route
                // polyline per placement from StairCalculator.
                foreach (int flight in parts.Select(x => x.Flight).Distinct())
                    foreach (string kind in new[] { StringTable.GetString795(), StringTable.GetCachedString551() })
                        foreach (bool inner in new[] { true, false })
                            if (kind == StringTable.GetString795() ? (inner ? s.SInnerEnabled : s.SOuterEnabled) : (inner ? s.HInnerEnabled : s.HOuterEnabled))
                            {
                                string name = kind + StringTable.SideSeparator() + (inner ? StringTable.GetString954() : StringTable.GetString953());
                                foreach (PartPlacement placement in StairCalculator.BuildFlightSegments(s, name, flight))
                                    Add(entities, layers, StairPlanBuilder.BuildRoutePolyline(s, origin, placement), StringTable.RailLayerPrefix() + name + StringTable.FlightSuffix() + flight);
                            }
                // Mid-flight nosings are built only for the dogleg. A failing one is reported and
                // skipped so the rest of the stair is still generated. The layer gets flight
                // suffix 3 for front and 4 for back.
                if (s.Kind == 1)
                    foreach (string kind in new[] { StringTable.GetString795(), StringTable.GetCachedString551() })
                        foreach (bool front in new[] { true, false })
                            if (kind == StringTable.GetCachedString551() ? (front ? s.HMidFrontEnabled : s.HMidBackEnabled) : (front ? s.SMidFrontEnabled : s.SMidBackEnabled))
                            {
                                string name = kind + StringTable.SideSeparator() + (front ? StringTable.GetString954() : StringTable.GetString953());
                                try { Add(entities, layers, StairPlanBuilder.BuildHandlePolyline(s, origin, name, front), StringTable.RailLayerPrefix() + name + StringTable.FlightSuffix() + (front ? 3 : 4)); }
                                catch (ArgumentException ex) { acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage(StringTable.MidNosingSkipped() + ex.Message); }
                            }
                // Two-flight stairs get a landing at the landing height. Its steel is either a
                // folded build (any fold mode or a return fold) or a flat outline one finish
                // thickness lower.
                if (s.Kind != 0)
                {
                    double height = StraightGeometry.LandingHeight(s);
                    Add(entities, layers, BuildLandingPolygon(s, origin, height, false), TrayModel.IsHoleDropEnabled(s) && s.FoldMode == 3 ? StringTable.GetCachedString386() : StringTable.GetCachedString381());
                    if (s.IncludeSteel && (s.FoldMode > 0 || s.LandingFrontFold >= 2 || s.LandingRearFold >= 2)) StairSolidBuilder.BuildFoldedStair(s, parts, origin, entities, layers);
                    else if (s.IncludeSteel) Add(entities, layers, BuildLandingPolygon(s, origin, height - s.Finish, true), StringTable.GetCachedString384());
                }
                // The top riser of each flight is added above its last tread, one rise higher,
                // unless that tread is an FFL tread.
                if (s.IncludeRisers || s.IncludeSteelRisers)
                    foreach (var flight in parts.Where(x => !x.Landing).GroupBy(x => x.Flight))
                    {
                        StraightPart last = flight.Last();
                        if (!last.FFLTread) Tread(s, last, origin, last.Elevation + StraightGeometry.Rise(s), true, entities, layers, tapered, HasSteelFolding(s) && (s.FoldMode == 2 || s.Kind != 0 && last.Flight == 1));
                    }
                LiveStairSolids.Add(entities, layers, s.Finish, s.Steel, s.FinishedTreadSolid, s);
                // StructureType 0 turns the registered riser plates into cleats, and 1 builds
                // concrete; these are exclusive, as in the dialog.
                if (s.StructureType == 0) Cleats.GenerateCleats(entities, layers, s, tapered);
                else if (s.StructureType == 1) StairConcrete.CreateStraightConcrete(entities, layers, s, origin, parts);
                StairBuilder.ConnectSteps(entities, layers, s.NoTreadFinishes);
                StairBuilder2.ApplyDefaultAttributes(entities, s, StraightGeometry.Rise(s));
                // The root keeps the existing identifier when editing so the old record is
                // replaced, or gets a new GUID. It also stores the origin for reuse on edit, and a
                // child "settings" element with every field in invariant form, which is the shape
                // ReadSettings expects.
                var plan = new XElement("settings",
                    new XAttribute(StringTable.GetString33(), old != null ? (string)old.Attribute(StringTable.GetString33()) : Guid.NewGuid().ToString(StringTable.GetString64())),
                    new XAttribute("x", origin.X), new XAttribute("y", origin.Y), new XAttribute("z", origin.Z),
                    new XElement("settings", typeof(StraightSettings).GetFields().Select(x => new XAttribute(x.Name, Convert.ToString(x.GetValue(s), CultureInfo.InvariantCulture)))));
                // Everything below shares one transaction; if any step throws before Commit, the
                // transaction is disposed uncommitted and none of these changes are kept.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    LiveRecords.Replace(db, tr, StringTable.OwnerKey(), StringTable.PlanStoreKey(), plan, old, entities, layers, "part");
                    StairPalette.Apply(db, tr, layers);
                    // Only layers whose names contain the side separator are passed to
                    // Persistence.Protect.
                    foreach (string layer in layers.Distinct().Where(x => x.Contains(StringTable.SideSeparator()))) Persistence.Protect(db, tr, layer, false);
                    string text = plan.ToString(SaveOptions.DisableFormatting);
                    foreach (Entity e in entities)
                    {
                        // Every entity carries the full plan text, so TryEdit can reopen the stair
                        // from any single part.
                        Persistence.Set(tr, e, Tag, text);
                        StairBuilder.SaveStepData(tr, e);
                    }
                    LiveHoles.Apply(db);
                    tr.Commit();
                }
                acadApp.DocumentManager.MdiActiveDocument.Editor.Regen();
                acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage(StringTable.StairCreatedMessage(), StraightGeometry.Risers(s), StraightGeometry.Rise(s));
            }
            catch
            {
                // Entities never added to the database still have a null ObjectId and are disposed
                // here; those already in the database belong to it. The exception is then rethrown
                // for Show to report.
                foreach (Entity e in entities) if (e.ObjectId.IsNull && !e.IsDisposed) e.Dispose();
                throw;
            }
        }
        public static Model ReadModel(Database db, XElement set, XElement source)
        { return StairPlanBuilder.BuildStraightModel(db, set, source); }
        /// <summary>
        /// Draws the well diagram for the dogleg and falls back to the plan for other kinds. It
        /// fits width plus gap plus second width across, and the span from just before the lower
        /// nosing to the landing's far edge down. Example: widths 900 and 900 with gap 100 give
        /// 1900, and a 640 wide picture gives a scale of 520 / 1900 ≈ 0.274.
        /// </summary>
        static void Draw(Graphics g, int w, int h, Font f, StraightSettings s)
        {
            g.Clear(Color.FromArgb(244, 247, 250)); g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            if (s.Kind != 1) { DrawPlan(g, w, h, f, s); return; }
            try
            {
                StraightGeometry.Validate(s); double first = s.Count1 * s.Going1, well = StraightGeometry.WellY(s), second = StraightGeometry.Flight2Y(s), far = well + s.LandingLength;
                double near = Math.Min(first, second) - Math.Max(s.Going1, s.Going2) * 1.5, wide = s.Width + s.Gap + StraightGeometry.SecondWidth(s);
                double scale = Math.Min((w - 120) / wide, (h - 65) / (far - near)), side = s.Side == 0 ? 1 : -1;
                // A right-hand turn (Side 1) mirrors u as wide − u; v is flipped as far − v so the
                // landing appears at the top.
                Func<double, double, PointF> pt = (u, v) => new PointF((float)(60 + (side == 1 ? u : wide - u) * scale), (float)(35 + (far - v) * scale));
                var raw = StraightGeometry.LandingOutline(s);
                // Landing x values are multiplied by side first, which matches the mirrored
                // mapping of the dimension lines.
                PointF[] outline=Enumerable.Range(0,raw.GetLength(0)).Select(i=>pt(side*raw[i,0],raw[i,1])).ToArray();
                using (var brush=new SolidBrush(Color.FromArgb(40,Color.SaddleBrown))) g.FillPolygon(brush,outline);
                using(var outlinePen=new Pen(Color.SaddleBrown,2)) g.DrawPolygon(outlinePen,outline);
                using (var pen = new Pen(Color.Gray)) { foreach (double dimension in new[] { 0, s.Width }) g.DrawLine(pen, pt(dimension, near), pt(dimension, first)); foreach (double dimension in new[] { s.Width + s.Gap, wide }) g.DrawLine(pen, pt(dimension, near), pt(dimension, second)); }
                using (var flight = new Pen(Color.RoyalBlue, 2)) { g.DrawLine(flight, pt(0, first), pt(s.Width, first)); g.DrawLine(flight, pt(s.Width + s.Gap, second), pt(wide, second)); }
                using (var dashed = new Pen(Color.DarkOrange, 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash }) g.DrawLine(dashed, pt(0, well), pt(wide, well));
                Action<double, double, double, double, string> note = (ax, ay, bx, by, t) => { var p = pt(ax, ay); var q = pt(bx, by); using (var capped = new Pen(Color.Firebrick) { StartCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor, EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor }) g.DrawLine(capped, p, q); g.DrawString(t, f, Brushes.Firebrick, (p.X + q.X) / 2 + 4, (p.Y + q.Y) / 2 + 2); };
                note(s.Width * .45, first, s.Width * .45, well, "Nosing → Well: " + s.NosingToWell1 + "mm");
                note(s.Width + s.Gap + StraightGeometry.SecondWidth(s) * .45, well, s.Width + s.Gap + StraightGeometry.SecondWidth(s) * .45, second, "Well → Nosing: " + s.WellToNosing2 + "mm");
                note(s.Width, well + s.LandingLength * .45, s.Width + s.Gap, well + s.LandingLength * .45, "Stringer going: " + s.Gap + "mm");
                g.DrawString("Firebrick broken lines = stringer going" + Environment.NewLine + "Blue = stair flights • Orange = folding datum", f, Brushes.DarkSlateGray, 8, 5);
            }
            catch (System.Exception ex) { g.DrawString(ex.Message, f, Brushes.Firebrick, new RectangleF(8, 8, w - 16, h - 16)); }
        }
        /// <summary>
        /// Builds a stringer preview at the origin. When the part needs a cut, any vertex further
        /// along the tangent than the cut length, measured from mid-width at the start, is pulled
        /// back to it. Example: cut length 200 and a vertex at 260 moves back by 60.
        /// </summary>
        static Polyline CutSteelPreview(StraightSettings s, StraightPart p)
        {
            Polyline b = BuildSteelStringer(s, p, Point3d.Origin);
            if (FlightChecks.NeedsCut(s, p))
            {
                double back = FlightChecks.GetCutLength(s, p);
                for (int i = 0; i < b.NumberOfVertices; i++)
                {
                    Point2d v = b.GetPoint2dAt(i); double across = (v.X - (p.InnerX + p.OuterX) / 2) * p.TangentX + (v.Y - (p.InnerY + p.OuterY) / 2) * p.TangentY;
                    if (across > back) b.SetPointAt(i, new Point2d(v.X - p.TangentX * (across - back), v.Y - p.TangentY * (across - back)));
                }
            }
            return b;
        }
        /// <summary>
        /// Collects plan polylines with colours at the world origin, fits their total extents into
        /// the picture, and draws each one. All collected polylines are disposed in finally, even
        /// when drawing fails.
        /// </summary>
        static void DrawPlan(Graphics g, int w, int h, Font f, StraightSettings s)
        {
            g.Clear(Color.FromArgb(244, 247, 250)); g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var polygons = new List<Tuple<Polyline, Color>>(); try
            {
                var parts = StraightGeometry.Build(s);
                foreach (var p in parts)
                {
                    if (s.StringerMode == 1) polygons.Add(Tuple.Create(Nosing(s, p, Point3d.Origin), Color.DarkOrange));
                    if (!p.Landing)
                    {
                        polygons.Add(Tuple.Create(BuildTreadPolyline(s, p, Point3d.Origin, 0, p.FFLTread ? 0 : s.Back, 0), p.FFLTread ? Color.Teal : Color.SaddleBrown));
                        if (s.IncludeSteel) polygons.Add(Tuple.Create(TrayModel.IsHoleDropEnabled(s) ? BuildSteelTread(s, p, Point3d.Origin, 0) : (HasSteelFolding(s) && ((s.FoldMode == 1) || !p.FFLTread) ? CutSteelPreview(s, p) : Folded(s, p, Point3d.Origin, s.SFront, s.Back - s.SBack, 0)), Color.DarkOrange));
                        if (BullnoseTreads.Active(s, p))
                            foreach (var d in BullnoseTreads.SteelPreview(s, p)) polygons.Add(Tuple.Create(d, Color.DarkOrange));
                        if (s.IncludeRisers || s.IncludeSteelRisers)
                            foreach (double depth in (s.IncludeSteelRisers ? new[] { 0.0, s.RiserFinishDepth } : new[] { 0.0 }))
                            {
                                if (BullnoseTreads.Active(s, p))
                                {
                                    // A bullnose tread draws only its finished curved riser, set
                                    // back by the larger of the riser setback and the rounding
                                    // offset.
                                    if (depth == 0 && s.IncludeRisers) polygons.Add(Tuple.Create(BullnoseTreads.Curve(s, p, Point3d.Origin, 0, Math.Max(s.RiserSetback, TreadRounding.ReadOffset(s)) + depth, false), depth == 0 ? Color.SaddleBrown : Color.DarkOrange));
                                    continue;
                                }
                                Point3d[] line = ComputeRiserCorners(s, p, Point3d.Origin, false, depth);
                                Polyline segment = new Polyline(); segment.AddVertexAt(0, new Point2d(line[0].X, line[0].Y), 0, 0, 0); segment.AddVertexAt(1, new Point2d(line[1].X, line[1].Y), 0, 0, 0);
                                polygons.Add(Tuple.Create(segment, depth == 0 ? Color.SaddleBrown : Color.DarkOrange));
                            }
                    }
                }
                foreach (int flight in parts.Select(p => p.Flight).Distinct()) { foreach (string kind in new[] { StringTable.GetString795(), StringTable.GetCachedString551() }) foreach (bool inner in new[] { true, false }) if (kind == StringTable.GetString795() ? (inner ? s.SInnerEnabled : s.SOuterEnabled) : (inner ? s.HInnerEnabled : s.HOuterEnabled)) foreach (var placement in StairCalculator.BuildFlightSegments(s, kind + StringTable.SideSeparator() + (inner ? StringTable.GetString954() : StringTable.GetString953()), flight)) polygons.Add(Tuple.Create(StairPlanBuilder.BuildRoutePolyline(s, Point3d.Origin, placement), kind == StringTable.GetCachedString551() ? Color.RoyalBlue : Color.DarkOrange)); }
                if (s.Kind != 0) { polygons.Add(Tuple.Create(BuildLandingPolygon(s, Point3d.Origin, 0, false), Color.SaddleBrown)); if (s.IncludeSteel) polygons.Add(Tuple.Create(BuildLandingPolygon(s, Point3d.Origin, 0, true), Color.DarkOrange)); }
                // Mid-nosings that cannot be built are left out of the preview without any
                // message.
                if (s.Kind == 1) foreach (string kind in new[] { StringTable.GetString795(), StringTable.GetCachedString551() }) foreach (bool front in new[] { true, false }) if (kind == StringTable.GetCachedString551() ? (front ? s.HMidFrontEnabled : s.HMidBackEnabled) : (front ? s.SMidFrontEnabled : s.SMidBackEnabled)) { try { polygons.Add(Tuple.Create(StairPlanBuilder.BuildHandlePolyline(s, Point3d.Origin, kind + StringTable.SideSeparator() + (front ? StringTable.GetString954() : StringTable.GetString953()), front), kind == StringTable.GetCachedString551() ? Color.RoyalBlue : Color.DarkOrange)); } catch (ArgumentException) { } }
                double l = polygons.Min(k => k.Item1.GeometricExtents.MinPoint.X), r = polygons.Max(k => k.Item1.GeometricExtents.MaxPoint.X);
                double t = polygons.Min(k => k.Item1.GeometricExtents.MinPoint.Y), b = polygons.Max(k => k.Item1.GeometricExtents.MaxPoint.Y);
                // The scale fits the extents inside 30 px side margins and 80 px of vertical
                // margin. Example: extents 2000 × 3000 in a 640 × 355 picture give min(580/2000,
                // 275/3000) ≈ 0.092. The centre uses + for Y because screen Y grows downward.
                double scale = Math.Min((w - 60) / (r - l), (h - 80) / (b - t)); var cx = w / 2 - (l + r) * scale / 2; var cy = h / 2 + (t + b) * scale / 2;
                foreach (var item in polygons)
                    using (Pen pen = new Pen(item.Item2, 1.5F))
                    {
                        Polyline p = item.Item1;
                        // Each polyline is sampled at 129 evenly spaced parameters so arcs and
                        // bulges draw as curves.
                        Func<int, Point3d> sample = i => p.GetPointAtParameter(p.StartParam + ((p.EndParam - p.StartParam) * i / 128));
                        var pts = Enumerable.Range(0, 129).Select(sample).Select(x => new PointF((float)(cx + x.X * scale), (float)(cy - x.Y * scale))).ToList();
                        // Closed outlines repeat their first sample so DrawLines closes the shape.
                        if (p.Closed) pts.Add(pts[0]);
                        g.DrawLines(pen, pts.ToArray());
                    }
                using (Font bold = new Font(f.FontFamily, 9, FontStyle.Bold))
                {
                    g.DrawString("Tread 0 at 0.0m NFL → ground floor level." + Environment.NewLine + s.Count1 + " at " + s.Going1 + "mm" + (s.Kind == 0 ? StringTable.GetString8() : " → " + s.Count2 + " at " + s.Going2 + "mm"), bold, Brushes.DarkSlateGray, 10, 8);
                    if (s.Kind == 1) g.DrawString("Dogleg gap " + s.Gap + "mm • landing " + s.NosingToWell1 + " → well → " + s.WellToNosing2 + "mm", bold, Brushes.DarkSlateGray, 10, h - 46);
                    g.DrawString("Finished width " + (r - l).ToString("0.0") + "mm • depth " + (b - t).ToString("0.0") + "mm • Risers " + StraightGeometry.Risers(s) + StringTable.SizeSummarySuffix(), bold, Brushes.DimGray, 10, h - 24);
                }
            }
            catch (System.Exception ex) { g.DrawString(ex.Message, f, Brushes.Firebrick, new RectangleF(10, 30, w - 20, h - 50)); } finally { foreach (var item in polygons) item.Item1.Dispose(); }
        }
    }
}
