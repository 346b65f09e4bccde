/*
 * Builds a tabbed dialog for a curved stair with a landing and keeps one Settings object, Value,
 * in step with its controls. Almost every control's change event goes to Changed, which, once the
 * ready flag is set, runs UpdatePreview. That copies all controls into Value through Read,
 * refreshes the info labels and summary, runs CreateFinal as a dry run that only builds and
 * disposes outlines, and repaints the preview pictures. Bulk loaders (LoadSettings, LoadPreset,
 * RadiusMode) clear ready while they set controls, then raise one Changed at the end. Draw Final
 * reads and checks once more before closing with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace LorbeVik
{
    /// <summary>
    /// Controls are created in field initializers, laid out in the constructor, and read back only
    /// through Read, so adding an input means touching the constructor, Read and LoadSettings
    /// together.
    /// </summary>
    public class StairForm:Form{
        /// <summary>
        /// Each box maps to one boolean Settings field in Read, and LoadSettings maps it back;
        /// fflTread, for example, maps to IncludeFFLTread.
        /// </summary>
        CheckBox concrete=new CheckBox(),steel=new CheckBox(),cw=new CheckBox(),finishBoth=new CheckBox(),steelBoth=new CheckBox(),risers=new CheckBox(),firstRiser=new CheckBox(),lastRiser=new CheckBox(),treadSolid=new CheckBox(),riserSolid=new CheckBox(),riserFinishBoth=new CheckBox(),steelRisers=new CheckBox(),riserSteelBoth=new CheckBox(),fflTread=new CheckBox();
        private TabPage cleatPage;
        /// <summary>
        /// Holds the StructureType used when the concrete box is unticked. Read stores 1 when
        /// concrete is ticked and this value otherwise. The loaders set it to 2 only when the
        /// loaded type is 2, and to 0 for anything else, so a loaded type 1 falls back to 0 once
        /// concrete is unticked.
        /// </summary>
        int nonConcreteType;
        /// <summary>
        /// Cleat inputs live in this panel rather than in fields; Read, LoadPreset and LoadSettings
        /// move them through Value with the panel's Read and Load calls.
        /// </summary>
        SelleTra.CleatPanel cleatPanel=new SelleTra.CleatPanel();
        ComboBox landingShape=new ComboBox();
        CheckBox autoLanding=new CheckBox();
        Label landingWarning=new Label();
        /// <summary>
        /// Stays null until near the end of the constructor, so Read, LoadPreset and LoadSettings
        /// check for null before using it.
        /// </summary>
        SelleTra.StairOptionControls options;
        /// <summary>
        /// The one Settings instance that the whole dialog shares. Read overwrites it from the
        /// controls on every change, and the option and cleat panels are given this same object.
        /// </summary>
        public Settings Value=new Settings();
        /// <summary>
        /// Keyed by the name passed to nums. Most keys equal a Settings field name; the eight that
        /// differ are translated by FieldOf for LoadSettings, while Read reads each key by hand.
        /// </summary>
        Dictionary<string,NumericUpDown> fields=new Dictionary<string,NumericUpDown>();
        /// <summary>
        /// ready is still false during construction, so the many ValueChanged and CheckedChanged
        /// events raised while defaults are assigned do not run UpdatePreview against a half-built
        /// form.
        /// </summary>
        public StairForm(){
            SelleTra.SideTabs.Enable(this);
            Text="WELROZO - Live Landing";ClientSize=new Size(920,690);MinimumSize=new Size(936,729);Font=new Font("Segoe UI",10F);StartPosition=FormStartPosition.CenterScreen;BackColor=Color.White;
            Controls.Add(new Label{Text="WELROZO - Live Landing",Font=new Font("Segoe UI",19F,FontStyle.Bold),Location=new Point(22,14),AutoSize=true});
        // Anchored to top, left and bottom, so the tab area grows vertically with the form while
        // the preview column on the right keeps its width.
        var tabs=new TabControl{Location=new Point(22,65),Size=new Size(465,550),Multiline=true,Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Bottom};Controls.Add(tabs);
            var landing=new TabPage("Landing");tabs.TabPages.Add(landing);
// Index 0 makes Radius the inner edge of the run, and index 1 makes it the outer edge; Read
// derives Inner and Outer from this choice.
radiusMode.DropDownStyle=ComboBoxStyle.DropDownList;
radiusMode.Items.AddRange(new object[]{"Treads align radially at the handrail","Treads align radially at the outside of the tread"});
radiusMode.SelectedIndex=0;radiusMode.SetBounds(18,20,410,30);landing.Controls.Add(radiusMode);
// Wired to RadiusMode instead of Changed, because switching the reference must first convert the
// Radius box to the other edge.
radiusMode.SelectedIndexChanged+=RadiusMode;
// nums arguments are: field key, label, default, minimum, maximum, top pixel and decimals. Count
// uses 0 decimals and a minimum of 2, so Read's int cast never truncates it.
nums(landing,"Radius","r (m)",500,0.01,100000,65);nums(landing,"Width","w (m)",1000,0.01,100000,105);
nums(landing,"StairSweepDegrees","Sweep (deg)",180,0.1,360,145);nums(landing,"Count","count",15,2,500,185,0);
nums(landing,"Height","h (m)",2800,1,100000,225);nums(landing,"Start","start (m)",0,-360,360,265);
nums(landing,"Base","z (m)",0,-100000,100000,305);
radiusInfo.SetBounds(18,345,410,42);landing.Controls.Add(radiusInfo);
// cw feeds Value.CW, which the plan preview uses to rotate every drawn point by a half-turn.
cw.Text="Clockwise (when viewed from above)";cw.SetBounds(18,391,300,30);landing.Controls.Add(cw);cw.CheckedChanged+=Changed;info(landing,"Reference radius is the treads' radial alignment point at the handrail's inner or outer edge, as selected above. The original circular footprint, sweep, rotation direction, top level and start angle remain unchanged.",427);
var shape=new TabPage("Landing Shape");tabs.TabPages.Add(shape);
// Index 1 sets Value.StraightLanding; the summary reports it as "straight outside".
landingShape.DropDownStyle=ComboBoxStyle.DropDownList;landingShape.Items.AddRange(new object[]{"Original curved geometry","Straight after this one tread"});landingShape.SetBounds(18,25,410,30);landingShape.SelectedIndex=0;shape.Controls.Add(landingShape);landingShape.SelectedIndexChanged+=Changed;
nums(shape,"LandingAfter","Tread sequence",7,1,499,75,0);
// While this stays ticked, UpdatePreview overwrites LandingLength with the Width value and
// disables the LandingLength box.
autoLanding.Text="Automatically from stringer offsets";autoLanding.Checked=true;autoLanding.SetBounds(18,120,410,30);shape.Controls.Add(autoLanding);autoLanding.CheckedChanged+=Changed;
nums(shape,"LandingLength","Manual length",1000,1,100000,165);
landingWarning.SetBounds(18,210,410,55);shape.Controls.Add(landingWarning);
info(shape,"Normally the straight landing is as long as the stringer side height, making the landing as wide as the whole stringer assembly. Tread 6 is first straight tread of landing 2 on CCW stairs, so untick Automatically to restore a manual 1.000 m. Exact straight-to-straight geometry is not assumed.",275);
var ext=new TabPage("Straight Extensions");tabs.TabPages.Add(ext);
// Both counts use 0 decimals because Read casts them to int for StraightBefore and StraightAfter.
nums(ext,"StraightBefore","Before landing (mm)",0,0,499,25,0);nums(ext,"BeforeGoing","Before going (m)",250,1,10000,75);nums(ext,"StraightAfter","After landing (mm)",0,0,499,145,0);nums(ext,"AfterGoing","After going (m)",250,1,10000,195);
info(ext,"Equal planes outside of the original curved runs. Generated curved geometry remains unchanged.",270);
var fflTab=new TabPage("FFL Tread");tabs.TabPages.Add(fflTab);
fflTread.Text="Draw FFL pad tread";fflTread.SetBounds(18,25,410,30);fflTab.Controls.Add(fflTread);fflTread.CheckedChanged+=Changed;nums(fflTab,"FFLGoing","Going (m)",150,1,10000,80);
info(fflTab,"Optional cuboid tread resting on the bottom of the bottom flight. Its depth is shared with the top tread 1/2 distance.",145);
// The page is kept in treadTab so the tab-change handler can switch the side picture to the
// section view.
var middle=new TabPage("Treads && Risers");middle.AutoScroll=true;treadTab=middle;tabs.TabPages.Add(middle);
sectionHeading(middle,"Tread Geometry",18);
// SteelFinish is stored into Value.Finish, and StairBackExtend into Value.Back; FieldOf gives the
// same mapping for loading.
nums(middle,"StairBackExtend","Back extension (behind radius line)",0,-10000,10000,58,2);nums(middle,"SteelFinish","Steel finish (max 39 mm)",40,0,10000,98,2);
finishBoth.Text="Draw finish on both top and bottom";finishBoth.SetBounds(18,140,410,30);middle.Controls.Add(finishBoth);finishBoth.CheckedChanged+=Changed;
// Both solid-finish boxes start ticked; riserSolid is greyed out by UpdatePreview while finished
// risers are off.
treadSolid.Text="Solid finished treads";treadSolid.SetBounds(18,226,410,30);middle.Controls.Add(treadSolid);treadSolid.Checked=true;treadSolid.CheckedChanged+=Changed;
riserSolid.Text="Solid finished risers";riserSolid.SetBounds(18,552,410,30);middle.Controls.Add(riserSolid);riserSolid.Checked=true;riserSolid.CheckedChanged+=Changed;
middle.Controls.Add(new Label{Text="Top surface is the selected run level. Underside follows radial tread angles. Leaving height in mm between steel and finish is remembered for this drawing session only.",Location=new Point(18,176),Size=new Size(410,46),ForeColor=Color.DimGray});
sectionHeading(middle,"Finish Treads",275);
risers.Text="Draw finished risers";risers.SetBounds(18,312,410,30);middle.Controls.Add(risers);risers.CheckedChanged+=Changed;
nums(middle,"RiserSetback","Riser setback (behind horizontal plane)",25,-10000,10000,354,2);nums(middle,"RiserFinishDepth","Riser depth (max 39 mm)",25,0,10000,394,2);
riserFinishBoth.Text="Draw riser depth on both sides";riserFinishBoth.SetBounds(18,435,410,30);middle.Controls.Add(riserFinishBoth);riserFinishBoth.CheckedChanged+=Changed;
firstRiser.Text="Include first riser";firstRiser.Checked=true;firstRiser.SetBounds(18,474,410,30);middle.Controls.Add(firstRiser);firstRiser.CheckedChanged+=Changed;
lastRiser.Text="Include last riser";lastRiser.Checked=true;lastRiser.SetBounds(18,512,410,30);middle.Controls.Add(lastRiser);lastRiser.CheckedChanged+=Changed;
info(middle,"Only the finish surface sets height; the steel backing remains included and changes the separate steel tread size.",601);
// The concrete page only gathers waist values; UpdatePreview disables them, and the steel and
// cleat pages, according to the structure type.
var structure=new TabPage("Concrete");structure.AutoScroll=true;tabs.TabPages.Add(structure);
sectionHeading(structure,"Concrete Structure",18);
concrete.Text="Concrete stair";concrete.SetBounds(18,56,410,32);structure.Controls.Add(concrete);concrete.CheckedChanged+=Changed;
// The three waist boxes are enabled only while the concrete box is ticked.
nums(structure,"ConcreteWaist","Waist (mm)",200,1,10000,107,2);nums(structure,"ConcreteLandingWaist","Landing waist (mm)",200,1,10000,151,2);nums(structure,"ConcreteJunctionRadius","Junction radius (mm)",0,0,10000,195,2);
info(structure,"Structural waist is to the landing's outside edge. Landing and junction values overlay the original run waist values. End landing waists can be chosen independently from the two adjoining run values. Existing original run values remain unchanged.",244);
// The local variable shadows the steelTab field, so the field is assigned through this.
var steelTab=new TabPage("Steel Treads");steelTab.AutoScroll=true;this.steelTab=steelTab;tabs.TabPages.Add(steelTab);
sectionHeading(steelTab,"Steel Treads",18);
steel.Text="Draw separate steel treads";steel.SetBounds(18,58,410,30);steelTab.Controls.Add(steel);steel.CheckedChanged+=Changed;
nums(steelTab,"SteelThickness","Thickness",6,0.1,1000,100,2);nums(steelTab,"SteelStepBack","Step back (behind previous riser)",-25,-10000,10000,140,2);nums(steelTab,"SteelBackExtend","Back extension (behind radius line)",-25,-10000,10000,180,2);
steelBoth.Text="Show top and bottom steel surfaces";steelBoth.SetBounds(18,220,410,30);steelTab.Controls.Add(steelBoth);steelBoth.CheckedChanged+=Changed;
steelTab.Controls.Add(new Label{Text="The underside is the top surface plus the selected thickness. Steel height follows the tread radial angle automatically.",Location=new Point(18,258),Size=new Size(410,46),ForeColor=Color.DimGray});
sectionHeading(steelTab,"Steel Risers",320);
steelRisers.Text="Draw steel risers";steelRisers.SetBounds(18,358,410,30);steelTab.Controls.Add(steelRisers);steelRisers.CheckedChanged+=Changed;
nums(steelTab,"RiserSteelThickness","Thickness",6,0.1,1000,400,2);nums(steelTab,"RiserTopGap","Gap below tread underside",0,0,1000,440,2);nums(steelTab,"RiserBottomGap","Gap below base",5,0,1000,480,2);
riserSteelBoth.Text="Show top and bottom steel riser surfaces";riserSteelBoth.SetBounds(18,521,410,30);steelTab.Controls.Add(riserSteelBoth);riserSteelBoth.CheckedChanged+=Changed;
info(steelTab,"Steel risers fall below the tread steel. Top side is the riser depth and the bottom side depth is the top depth plus selected thickness.",565);
// foldMode index 0 means unfolded. Any higher index ticks both steel and steel-riser boxes in its
// handler, and UpdatePreview treats folding as active only when steel treads are on as well.
foldMode.Items.AddRange(new object[]{"Unfolded","Folded at fixed datum","Unfolded, folded at post clears"});
// Pushes every control already on the page at or below y=55 down by 156 pixels. This runs before
// the fold controls are added at y=54 to y=203, so only the earlier controls move and the new ones
// fill the gap.
foreach(Control c in steelTab.Controls)if(c.Top>=55)c.Top+=156;
foldMode.SetBounds(18,54,410,28);steelTab.Controls.Add(foldMode);
customFold.SetBounds(18,89,250,25);steelTab.Controls.Add(customFold);
steelTab.Controls.Add(new Label{Text="Custom radius (mm)",Left=18,Top=125,Width=248,Height=25});
foldRadius.SetBounds(278,123,150,28);steelTab.Controls.Add(foldRadius);
// SyncFolding puts Value's folding state into the new controls with syncingFold set, so their
// handlers ignore those assignments.
foldAllowance.SetBounds(18,160,410,43);steelTab.Controls.Add(foldAllowance);SyncFolding();
// Selecting a folded mode ticks both steel boxes, which raise their own Changed events. The
// explicit call still refreshes when both were already ticked. The guard skips all of this while
// SyncFolding or UpdateFolding is setting the combo.
foldMode.SelectedIndexChanged+=delegate{if(!syncingFold){if(foldMode.SelectedIndex>0){steel.Checked=true;steelRisers.Checked=true;}Changed(this,EventArgs.Empty);}};
// On ticking, the radius box is seeded from the saved custom radius, or from the steel thickness
// when that radius is 0 or less, then clamped to 0.01..10000. For example, CustomFoldRadius 0 and
// Steel 6 gives 6.
customFold.CheckedChanged+=delegate{if(!syncingFold){if(customFold.Checked)foldRadius.Value=(decimal)Math.Max(0.01,Math.Min(10000,Value.CustomFoldRadius>0?Value.CustomFoldRadius:Value.Steel));Changed(this,EventArgs.Empty);}};
// The fold radius box is not made through nums, so it is not in fields and needs its own change
// hook.
foldRadius.ValueChanged+=delegate{if(!syncingFold)Changed(this,EventArgs.Empty);};
var stringer=new TabPage("Stringers");stringerTab=stringer;stringer.AutoScroll=true;tabs.TabPages.Add(stringerTab);
sInner.Text="Inner stringer";sInner.Checked=true;sInner.SetBounds(18,18,410,30);stringerTab.Controls.Add(sInner);sInner.CheckedChanged+=Changed;
nums(stringerTab,"SInnerWidth","Width (m)",10,0.1,1000,58);
nums(stringerTab,"SInnerOffset","Offset from horizontal plane (m)",0,-100000,100000,100);
// The selected index is stored as Value.SInnerPosition, and LoadSettings sets it back by index.
sInnerPosition.DropDownStyle=ComboBoxStyle.DropDownList;sInnerPosition.Items.AddRange(new object[]{"Below handrail to top of stringer (about 28 deg)","Directly below handrail (about 36 deg)","Below riser to top of stringer (about 36 deg)"});sInnerPosition.SelectedIndex=0;sInnerPosition.SetBounds(18,142,410,30);stringerTab.Controls.Add(sInnerPosition);sInnerPosition.SelectedIndexChanged+=Changed;
sOuter.Text="Outer stringer";sOuter.Checked=true;sOuter.SetBounds(18,193,410,30);stringerTab.Controls.Add(sOuter);sOuter.CheckedChanged+=Changed;
nums(stringerTab,"SOuterWidth","Width (m)",10,0.1,1000,235);
nums(stringerTab,"SOuterOffset","Offset from riser target (m)",0,-100000,100000,277);
sOuterPosition.DropDownStyle=ComboBoxStyle.DropDownList;sOuterPosition.Items.AddRange(new object[]{"Below handrail to top of stringer (about 28 deg)","Directly below handrail (about 36 deg)","Below riser to top of stringer (about 36 deg)"});sOuterPosition.SelectedIndex=0;sOuterPosition.SetBounds(18,319,410,30);stringerTab.Controls.Add(sOuterPosition);sOuterPosition.SelectedIndexChanged+=Changed;
info(stringerTab,"Width is the outer card-offset width. Offsets remain radial and apply only to the selected stringer sections. Default acute position offsets inward beyond the handrail arc: /cos(11deg); outer offsets radially inward beyond the riser/tread arc: /cos(30deg). Positions are true card spacing between members-+94 mm on the 39 mm top surface. Exact intersections and measured arc lengths are reported.",375);
var rail=new TabPage("Handrails");handrailTab=rail;rail.AutoScroll=true;tabs.TabPages.Add(handrailTab);
hInner.Text="Inner handrail";hInner.SetBounds(18,18,420,30);rail.Controls.Add(hInner);hInner.CheckedChanged+=Changed;
// Index 1 sets HInnerOutward; the outer side combo below starts on index 1.
hInnerSide.DropDownStyle=ComboBoxStyle.DropDownList;hInnerSide.Items.AddRange(new object[]{"Inward of handrail reference radius","Outward of handrail reference radius"});hInnerSide.SelectedIndex=0;hInnerSide.SetBounds(18,58,410,30);rail.Controls.Add(hInnerSide);hInnerSide.SelectedIndexChanged+=Changed;
nums(rail,"HandrailInwardOffset","Offset (mm)",75,0,100000,100);
hOuter.Text="Outer handrail";hOuter.SetBounds(18,155,420,30);rail.Controls.Add(hOuter);hOuter.CheckedChanged+=Changed;
hOuterSide.DropDownStyle=ComboBoxStyle.DropDownList;hOuterSide.Items.AddRange(new object[]{"Inward of handrail reference radius","Outward of handrail reference radius"});hOuterSide.SelectedIndex=1;hOuterSide.SetBounds(18,195,410,30);rail.Controls.Add(hOuterSide);hOuterSide.SelectedIndexChanged+=Changed;
nums(rail,"HandrailOutwardOffset","Offset (mm)",75,0,100000,237);
handrailInfo.SetBounds(18,284,415,72);rail.Controls.Add(handrailInfo);
// The diagram is drawn by RailPaint, which calls the three-argument Section with the handrail
// radii; UpdatePreview invalidates it on every change.
handrailDiagram.SetBounds(18,365,410,245);handrailDiagram.Paint+=RailPaint;rail.Controls.Add(handrailDiagram);
info(rail,"Offset shapes cut every handrail section from its reference radius. Tracing is sectioned; the elevation above is a skew-compensated projection so traced footprint distance is preserved. Scaling is preserved when clockwise mirroring is selected. Default inner offsets inward ending on the tread/riser-direction arc by dividing by cos(22deg). Landing and adjacent run sections remain joined. Setting either value back to 0 gives sectioned clones of the original handrail footprint.",625);
var presets=new TabPage("Preset");tabs.TabPages.Add(presets);
presets.Controls.Add(new Label{Text="Shared by Straight and Single Flight torsion landings",Location=new Point(18,22),Size=new Size(410,30),Font=new Font("Segoe UI",12F,FontStyle.Bold)});
presetList.DropDownStyle=ComboBoxStyle.DropDownList;presetList.SetBounds(18,70,410,30);presets.Controls.Add(presetList);
// Each preset button runs through PresetAction, so a thrown exception, such as one for no
// selection, is shown in the preset label and in a message box instead of escaping the click.
var loadPreset=new Button{Text="Load",Location=new Point(18,115),Size=new Size(90,34)};loadPreset.Click+=delegate{PresetAction(()=>LoadPreset());};presets.Controls.Add(loadPreset);
// The bool becomes SavePreset's selected parameter: true takes the name from the list, and false
// prompts for a new one.
var savePreset=new Button{Text="Save Current",Location=new Point(116,115),Size=new Size(105,34)};savePreset.Click+=delegate{PresetAction(()=>SavePreset(false));};presets.Controls.Add(savePreset);
var newPreset=new Button{Text="Save As",Location=new Point(229,115),Size=new Size(90,34)};newPreset.Click+=delegate{PresetAction(()=>SavePreset(true));};presets.Controls.Add(newPreset);
var delete=new Button{Text="Delete",Location=new Point(327,115),Size=new Size(90,34)};delete.Click+=delegate{PresetAction(()=>DeletePreset());};presets.Controls.Add(delete);
presetInfo.SetBounds(18,165,410,65);presets.Controls.Add(presetInfo);
info(presets,"Stores geometry and finish/steel tread/riser settings. Hidden Straight Extensions are included; hidden record structure, landing shape, stringers and handrails stay in the current file. Thickness is in mm; step/backing and other lengths are in metres.",245);
// The cleat panel is filled from the default Value before the first Read, so that Read takes back
// the same defaults.
var cleat=new TabPage("Cleats");cleat.AutoScroll=true;cleatPage=cleat;tabs.TabPages.Add(cleatPage);cleatPage.Controls.Add(cleatPanel);cleatPanel.Load(Value);
// Receives the tread, steel and stringer pages, Value and Changed, so the controls it adds on
// those pages feed the same refresh path.
this.options=new SelleTra.StairOptionControls(this,middle,steelTab,stringer,Value,Changed);
previewTab=new TabPage("Preview");tabs.TabPages.Add(previewTab);preview.Dock=DockStyle.Fill;preview.Paint+=Preview;previewTab.Controls.Add(preview);
// Runs on every tab switch and works out which drawing the side picture shows.
tabs.SelectedIndexChanged+=delegate{
 // referencePreview is 1 on the stringer page, 2 on the handrail page and 0 elsewhere;
 // PicturePaint and UpdatePreview branch on it.
 referencePreview=(tabs.SelectedTab==stringerTab)?1:(tabs.SelectedTab==handrailTab?2:0);
 // The section view is used on the tread and steel pages, and the finish chart only on the tread
 // page.
 sectionPreview=(tabs.SelectedTab==treadTab)||(tabs.SelectedTab==this.steelTab);
 finishSection=(tabs.SelectedTab==treadTab);
 picture.Invalidate();
 // On the Preview page the side picture and summary are hidden, because that page fills its tab
 // with its own drawing.
 bool full=tabs.SelectedTab==previewTab;picture.Visible=!full;summary.Visible=!full;
 SelleTra.StairDialogLayout.Refresh(this);
 preview.Invalidate();
 if(ready)Changed(this,EventArgs.Empty);
};
// The side picture is 385 by 255 pixels, the same design size that the two-argument Section scales
// from.
picture.SetBounds(510,65,385,255);picture.Paint+=PicturePaint;Controls.Add(picture);
summary.SetBounds(510,330,385,265);summary.Font=new Font("Segoe UI",10F);Controls.Add(summary);
// Draw Final goes through Create, which reads and checks everything again and closes only if no
// exception is thrown.
var create=new Button{Text="Draw Final",Location=new Point(690,632),Size=new Size(205,40),Anchor=AnchorStyles.Bottom|AnchorStyles.Right};create.Click+=Create;Controls.Add(create);
// Cancel closes through DialogResult.Cancel, with no Read or check.
var cancel=new Button{Text="Cancel",Location=new Point(570,632),Size=new Size(105,40),DialogResult=DialogResult.Cancel,Anchor=AnchorStyles.Bottom|AnchorStyles.Right};Controls.Add(cancel);CancelButton=cancel;
// ready is set before this call, so the first refresh actually runs and fills Value, the labels
// and the summary from the defaults.
ready=true;Changed(null,EventArgs.Empty);
// Presets load last; RefreshPresets catches its own errors, so a store that cannot be read does
// not stop the dialog from opening.
RefreshPresets();
        }
        /// <summary>
        /// Finds the dialog's only TabControl and hands Code over as the drawing callback for
        /// per-tab pictures.
        /// </summary>
        public void AttachInlinePreviews()
        {
            var tabs=Controls.OfType<TabControl>().First();
            App.FieldReset.FormTabPictures.AttachPictures(this,tabs,410,Code);
        }
        /// <summary>
        /// On success, the label keeps whatever text the action wrote and only its colour turns
        /// green. On failure, the message goes to both the label and a message box.
        /// </summary>
        void PresetAction(Action action){try{action();presetInfo.ForeColor=Color.FromArgb(25,90,65);}catch(Exception ex){
            presetInfo.ForeColor=Color.Firebrick;presetInfo.Text=ex.Message;MessageBox.Show(ex.Message,"WELROZO - Live Landing");}}
        /// <summary>
        /// Throws when nothing is selected; callers rely on PresetAction to show the message.
        /// </summary>
        string SelectedPreset()
        {
            if(presetList.SelectedItem==null)throw new ArgumentException("Select a shared preset first.");
            return(string)presetList.SelectedItem;
        }
        /// <summary>
        /// Rebuilds the list from the store. Clearing the items drops the selection, so a name is
        /// reselected only when one is passed, matched without regard to case.
        /// </summary>
        void RefreshPresets(string select=null)
        {
            try
            {
                var names=TreadPresetStore.Names();presetList.Items.Clear();
                foreach(var name in names)presetList.Items.Add(name);
                // The loop stops at the first match, so of two names that differ only in case the
                // earlier one is chosen.
                if(select!=null)for(int i=0;i<presetList.Items.Count;i++)
                        if(string.Equals((string)presetList.Items[i],select,StringComparison.OrdinalIgnoreCase)){presetList.SelectedIndex=i;break;}
                // An empty store leaves the list empty and shows a hint instead of an error.
                if(names.Count==0)presetInfo.Text="No shared presets exist yet. Use Save As to keep this geometry for both tools.";
            }catch(Exception ex){presetInfo.ForeColor=Color.Firebrick;presetInfo.Text="Preset file is unavailable: "+ex.Message;}
        }
        /// <summary>
        /// Checks and converts every preset value into a dictionary before changing any control, so
        /// a missing or out-of-range value throws before anything is applied.
        /// </summary>
        void LoadPreset()
        {
            // Copies the current cleat panel into Value first. Cleat keys missing from the preset
            // are skipped below, so those values carry over when the panel is reloaded from Value.
            cleatPanel.Read(Value);
            string name=SelectedPreset();var saved=TreadPresetStore.Load(name);
            var values=new Dictionary<string,object>();
            foreach(var key in TreadPresetStore.Keys)
            {
                // AdjustFirstRiser is never taken from a preset, so Value keeps its current value.
                if(key=="AdjustFirstRiser")continue;var a=saved.Attribute(key);
                // When a preset lacks RiserTopGap or RiserBottomGap, a single RiserGap attribute,
                // if present, supplies both.
                if(a==null){if(key=="RiserTopGap"||key=="RiserBottomGap")a=saved.Attribute("RiserGap");}
                // Only riser keys and cleat keys may be absent; any other missing key aborts the
                // whole load.
                if(a==null)
                {
                    if(!TreadPresetStore.RiserKeys.Contains(key)&&!SelleTra.CleatConfig.Keys.Contains(key))
                        throw new ArgumentException("Preset is missing value "+key+".");
                    continue;
                }
                // Each key must be a public field of Settings. The text is converted with the
                // invariant culture, so "0.025" reads as 0.025 whatever the system locale.
                var field=typeof(Settings).GetField(key);
                object converted=Convert.ChangeType(a.Value,field.FieldType,System.Globalization.CultureInfo.InvariantCulture);
                // Numeric values that have a box are range-checked here, because assigning an
                // out-of-range Value to a NumericUpDown throws ArgumentOutOfRangeException.
                if(fields.ContainsKey(key)){decimal n=Convert.ToDecimal(converted);if(n<fields[key].Minimum||n>fields[key].Maximum)
                        throw new ArgumentException("Preset value "+key+" is outside this dialog's supported range.");}
                values.Add(key,converted);
            }
            // ready is cleared so that each control assignment below does not run UpdatePreview,
            // which would Read half-loaded controls back into Value.
            ready=false;
            foreach(var pair in values)if(fields.ContainsKey(pair.Key))fields[pair.Key].Value=Convert.ToDecimal(pair.Value);
            // These three flags are cast without a presence check, so the preset must supply them;
            // otherwise the dictionary indexer throws KeyNotFoundException.
            steel.Checked=(bool)values["IncludeSteel"];
            if(values.ContainsKey("FinishedTreadSolid"))treadSolid.Checked=(bool)values["FinishedTreadSolid"];
            if(values.ContainsKey("FinishedRiserSolid"))riserSolid.Checked=(bool)values["FinishedRiserSolid"];
            finishBoth.Checked=(bool)values["FinishBoth"];steelBoth.Checked=(bool)values["SteelBoth"];
            if(values.ContainsKey("IncludeRisers"))risers.Checked=(bool)values["IncludeRisers"];
            if(values.ContainsKey("RiserFinishBoth"))riserFinishBoth.Checked=(bool)values["RiserFinishBoth"];
            if(values.ContainsKey("FirstRiser"))firstRiser.Checked=(bool)values["FirstRiser"];
            if(values.ContainsKey("LastRiser"))lastRiser.Checked=(bool)values["LastRiser"];
            if(values.ContainsKey("IncludeSteelRisers"))steelRisers.Checked=(bool)values["IncludeSteelRisers"];
            // Puts Value's current folding fields into the fold controls under syncingFold, so
            // their handlers do not react.
            SyncFolding();
            if(values.ContainsKey("RiserSteelBoth"))riserSteelBoth.Checked=(bool)values["RiserSteelBoth"];
            // Copies every converted value into Value by reflection, including fields that have no
            // control on this dialog.
            foreach(var pair in values)typeof(Settings).GetField(pair.Key).SetValue(Value,pair.Value);
            // The structure type is restored through the same rule as LoadSettings: 1 ticks
            // concrete, and only 2 is kept as the non-concrete choice.
            if(values.ContainsKey("StructureType")){nonConcreteType=Value.StructureType==2?2:0;concrete.Checked=Value.StructureType==1;}
            // The cleat panel and options are reloaded from Value, which now holds the preset's
            // values plus any carried-over cleat values.
            cleatPanel.Load(Value);
            if(options!=null)options.Load(Value);
            // One refresh at the end; its Read overwrites the Value fields that have controls with
            // the values just loaded into them.
            ready=true;Changed(this,EventArgs.Empty);
            // The note changes when any riser key was absent from the saved preset.
            presetInfo.Text="Loaded "+name+"."+(TreadPresetStore.RiserKeys.Any(k=>saved.Attribute(k)==null)?" Missing values were left unchanged.":" Values are numeric; thickness is mm.");
        }
        /// <summary>
        /// Read runs first so the saved Settings match what is on screen. A null name from a
        /// cancelled prompt returns without saving.
        /// </summary>
        void SavePreset(bool selected)
        {
            Read();string name=selected?SelectedPreset():PromptPresetName();if(name==null)return;
            // After saving, the list is rebuilt and the saved name reselected.
            TreadPresetStore.Save(name,Value,selected);RefreshPresets(name);
            presetInfo.Text=(selected?"Saved new preset ":"Updated preset ")+name+".";
        }
        /// <summary>
        /// A modal name prompt that returns the trimmed text on Save, or null on Cancel. The text
        /// box allows at most 80 characters, and the form is disposed by using.
        /// </summary>
        string PromptPresetName()
        {
            using(var form=new Form()){
                form.Text="Save Stair Tread Preset";form.ClientSize=new Size(440,155);form.FormBorderStyle=FormBorderStyle.FixedDialog;
                form.StartPosition=FormStartPosition.CenterParent;form.MinimizeBox=form.MaximizeBox=false;form.Font=Font;
                form.Controls.Add(new Label{Text="Preset name",Location=new Point(18,18),AutoSize=true});
                var box=new TextBox{Location=new Point(18,48),Size=new Size(402,30),MaxLength=80};form.Controls.Add(box);
                var ok=new Button{Text="Save",Location=new Point(226,104),Size=new Size(90,32),DialogResult=DialogResult.OK};
                var cancel=new Button{Text="Cancel",Location=new Point(328,104),Size=new Size(90,32),DialogResult=DialogResult.Cancel};
                form.Controls.Add(ok);form.Controls.Add(cancel);form.AcceptButton=ok;form.CancelButton=cancel;
                // Trimming can leave an empty string; that is returned as is and not turned into
                // null.
                return form.ShowDialog(this)==DialogResult.OK?box.Text.Trim():null;
            }
        }
/// <summary>
/// Fills this form from saved stair arguments.
/// </summary>
        public void LoadSettings(Settings settings)
        {
            // ready is cleared so that each assignment below does not trigger a Read and refresh
            // while other controls still hold old values.
            ready=false;nonConcreteType=settings.StructureType==2?2:0;concrete.Checked=settings.StructureType==1;
            // The folding fields are copied into Value before SyncFolding, because SyncFolding
            // reads Value and not the settings argument.
            Value.FoldMode=settings.FoldMode;Value.CustomFolding=settings.CustomFolding;Value.CustomFoldRadius=settings.CustomFoldRadius;SyncFolding();
            if(options!=null)options.Load(settings);
            cleatPanel.Load(settings);
            // Each box is filled from the Settings field that FieldOf names for it. Only Radius
            // widens its maximum to fit; for example, a saved radius of 150000 raises the limit
            // from 100000. Any other out-of-range value throws from the NumericUpDown.
            foreach(var pair in fields){decimal value=Convert.ToDecimal(typeof(Settings).GetField(FieldOf(pair.Key)).GetValue(settings));
                if(pair.Key=="Radius"&&value>pair.Value.Maximum)pair.Value.Maximum=value;pair.Value.Value=value;}
            // RadiusIsOuter picks combo index 1, and false picks 0, matching what Read reads back.
            radiusMode.SelectedIndex=settings.RadiusIsOuter?1:0;fflTread.Checked=settings.IncludeFFLTread;cw.Checked=settings.CW;steel.Checked=settings.IncludeSteel;treadSolid.Checked=settings.FinishedTreadSolid;riserSolid.Checked=settings.FinishedRiserSolid;finishBoth.Checked=settings.FinishBoth;
            steelBoth.Checked=settings.SteelBoth;risers.Checked=settings.IncludeRisers;firstRiser.Checked=settings.FirstRiser;
            lastRiser.Checked=settings.LastRiser;riserFinishBoth.Checked=settings.RiserFinishBoth;
            steelRisers.Checked=settings.IncludeSteelRisers;riserSteelBoth.Checked=settings.RiserSteelBoth;
            sInner.Checked=settings.SInnerEnabled;sOuter.Checked=settings.SOuterEnabled;sInnerPosition.SelectedIndex=settings.SInnerPosition;sOuterPosition.SelectedIndex=settings.SOuterPosition;
            hInner.Checked=settings.HInnerEnabled;hOuter.Checked=settings.HOuterEnabled;hInnerSide.SelectedIndex=settings.HInnerOutward?1:0;hOuterSide.SelectedIndex=settings.HOuterOutward?1:0;
            // StraightLanding true selects index 1, "Straight after this one tread".
            autoLanding.Checked=settings.AutoLanding;landingShape.SelectedIndex=settings.StraightLanding?1:0;
            // A single refresh after everything is set brings Value, the labels and the pictures
            // into line with the loaded settings.
            ready=true;Changed(this,EventArgs.Empty);
        }

        /// <summary>
        /// The Settings field behind a field box: eight boxes carry their own names, the rest the
        /// field's, as Read assigns them.
        /// </summary>
        static string FieldOf(string key)=>key switch{"StairSweepDegrees"=>"Sweep","StairBackExtend"=>"Back","SteelFinish"=>"Finish","SteelThickness"=>"Steel","SteelStepBack"=>"SFront","SteelBackExtend"=>"SBack","HandrailInwardOffset"=>"HInnerOffset","HandrailOutwardOffset"=>"HOuterOffset",_=>key};

        /// <summary>
        /// Adds a bold section title across the page width at the given top.
        /// </summary>
        void sectionHeading(TabPage p,string text,int top)
        {
            p.Controls.Add(new Label{Text=text,Location=new Point(18,top),Size=new Size(410,30),Font=new Font("Segoe UI",12F,FontStyle.Bold),ForeColor=Color.FromArgb(25,65,80)});
        }

        /// <summary>
        /// Each call adds a label and a numeric box at the same top and registers the box in fields
        /// under name. A repeated name makes Dictionary.Add throw.
        /// </summary>
        void nums(TabPage p,string name,string label,double value,double minimum,double maximum,int top,int decimals=2)
        {
            var l=new Label{Text=label,Location=new Point(18,top+5),Size=new Size(290,27)};p.Controls.Add(l);
            // The initializer sets Minimum and Maximum before Value, so the default must lie in
            // the range. Integer boxes step by 1, and decimal boxes step by 5.
            var n=new NumericUpDown{Name=name,Minimum=(decimal)minimum,Maximum=(decimal)maximum,Value=(decimal)value,DecimalPlaces=decimals,Increment=decimals==0?1:(decimal)5,ThousandsSeparator=true,Location=new Point(310,top),Size=new Size(120,29)};
            // Every numeric box raises Changed, so any edit goes through the ready-guarded
            // refresh.
            fields.Add(name,n);p.Controls.Add(n);n.ValueChanged+=Changed;
        }
        /// <summary>
        /// Adds a grey note 420 by 170 pixels at the given top; later notes do not check for
        /// overlap.
        /// </summary>
        void info(TabPage p,string text,int top)
        {
            p.Controls.Add(new Label{Text=text,Location=new Point(18,top),Size=new Size(420,170),ForeColor=Color.FromArgb(65,75,90)});
        }
        /// <summary>
        /// Returns the box value as a double and throws KeyNotFoundException for an unregistered
        /// name.
        /// </summary>
        double value(string name)
        {
            return (double)fields[name].Value;
        }

        /// <summary>
        /// Copies every control into Value and derives the radius fields. Option and cleat panels
        /// are read early; the derived Inner, Outer and Check are set before Normalize and
        /// UpdateFolding run at the end.
        /// </summary>
        void Read()
        {
            // Concrete ticked always gives 1; otherwise the remembered non-concrete type, 0 or 2,
            // is used.
            Value.StructureType=concrete.Checked?1:nonConcreteType;
            Value.ConcreteWaist=value("ConcreteWaist");
            Value.ConcreteLandingWaist=value("ConcreteLandingWaist");
            Value.ConcreteJunctionRadius=value("ConcreteJunctionRadius");
            // The options panel reads before the fields below, so a Settings field set both by it
            // and by a later line here takes the later value.
            if(options!=null)options.Read(Value);
            cleatPanel.Read(Value);
            Value.IncludeFFLTread=fflTread.Checked;
            Value.FFLGoing=value("FFLGoing");
            // The int casts are exact because these boxes have 0 decimals.
            Value.StraightBefore=(int)value("StraightBefore");Value.StraightAfter=(int)value("StraightAfter");
            Value.BeforeGoing=value("BeforeGoing");Value.AfterGoing=value("AfterGoing");
            Value.SInnerWidth=value("SInnerWidth");Value.SOuterWidth=value("SOuterWidth");Value.SInnerOffset=value("SInnerOffset");Value.SOuterOffset=value("SOuterOffset");Value.SInnerEnabled=sInner.Checked;Value.SOuterEnabled=sOuter.Checked;
            Value.SInnerPosition=sInnerPosition.SelectedIndex;
            Value.SOuterPosition=sOuterPosition.SelectedIndex;
            // Radius and Width come from the boxes; whether Radius is the inner or outer edge is
            // decided next.
            Value.Radius=value("Radius");Value.Width=value("Width");
            Value.RadiusIsOuter=radiusMode.SelectedIndex==1;
            // With Radius 500 and Width 1000, index 0 gives Inner 500 and Outer 1500, while index
            // 1 gives Inner -500 and Outer 500, which CreateFinal then rejects.
            Value.Inner=Value.RadiusIsOuter?Value.Radius-Value.Width:Value.Radius;Value.Outer=Value.RadiusIsOuter?Value.Radius:Value.Radius+Value.Width;
            Value.Sweep=value("StairSweepDegrees");Value.Count=(int)value("Count");Value.Height=value("Height");
            // Check is the midpoint of Inner and Outer whichever edge is the reference; the
            // previews use it as the handrail reference radius.
            Value.Start=value("Start");Value.Base=value("Base");Value.Check=(Value.Inner+Value.Outer)/2;
            // Front is always reset to 0. The steel outline offsets SFront and SBack are taken
            // from the step-back and back-extension boxes.
            Value.Front=0;Value.Back=value("StairBackExtend");Value.Finish=value("SteelFinish");Value.Steel=value("SteelThickness");Value.SFront=value("SteelStepBack");Value.SBack=value("SteelBackExtend");
            Value.CW=cw.Checked;Value.IncludeSteel=steel.Checked;Value.FinishedTreadSolid=treadSolid.Checked;Value.FinishedRiserSolid=riserSolid.Checked;Value.FinishBoth=finishBoth.Checked;Value.SteelBoth=steelBoth.Checked;
            Value.IncludeRisers=risers.Checked;Value.FirstRiser=firstRiser.Checked;
            Value.LastRiser=lastRiser.Checked;Value.RiserSetback=value("RiserSetback");
            Value.RiserFinishDepth=value("RiserFinishDepth");Value.RiserSteelThickness=value("RiserSteelThickness");
            Value.RiserTopGap=value("RiserTopGap");Value.RiserBottomGap=value("RiserBottomGap");
            Value.RiserFinishBoth=riserFinishBoth.Checked;Value.IncludeSteelRisers=steelRisers.Checked;Value.RiserSteelBoth=riserSteelBoth.Checked;
            Value.HInnerEnabled=hInner.Checked;Value.HOuterEnabled=hOuter.Checked;
            Value.HInnerOutward=hInnerSide.SelectedIndex==1;Value.HOuterOutward=hOuterSide.SelectedIndex==1;
            Value.HInnerOffset=value("HandrailInwardOffset");Value.HOuterOffset=value("HandrailOutwardOffset");
            Value.LandingAfter=(int)value("LandingAfter");Value.LandingLength=value("LandingLength");
            Value.AutoLanding=autoLanding.Checked;Value.StraightLanding=landingShape.SelectedIndex==1;
            // Normalize runs after every field is assigned, so it sees the full set; the cleat
            // panel is given the finished Value afterwards.
            SelleTra.StairOptions.Normalize(Value);cleatPanel.Context(Value);
            // UpdateFolding comes last and writes the fold mode and radius into Value from the
            // fold controls.
            UpdateFolding();
        }
        /// <summary>
        /// A dry run of the final geometry: it checks the inputs, builds the layout and every
        /// outline, then disposes each at once. Any exception reaches the caller, which shows its
        /// message.
        /// </summary>
        void CreateFinal()
        {
            // The inner radius is checked first, because reference-outer mode with Width at least
            // Radius makes Inner zero or negative.
            if(Value.Inner<=0)throw new System.ArgumentException("Radius minus width must be greater than zero.");
            LandingCommands.ValidateStringers(Value);
            LandingCommands.ValidateHandrails(Value);
            // The layout is built at the origin; only its validity matters here.
            var layout=LandingCommands.Layout(Value,Autodesk.AutoCAD.Geometry.Point3d.Origin);
            // Riser checks need the finished layout, so they come after Layout and not with the
            // stringer and handrail checks.
            LandingCommands.ValidateRisers(Value,layout);
            foreach(var s in layout)
            {
                // The finish outline uses Front and Back with unset (NaN) limits, the same call
                // that Footprint draws.
                LandingCommands.Outline(Value,s,Value.Front,Value.Back,0,double.NaN,double.NaN).Dispose();
                // The steel outline is moved by SFront at the front and shortened by SBack at the
                // back, and is built only when steel treads are on.
                if(Value.IncludeSteel)LandingCommands.Outline(Value,s,Value.Front+Value.SFront,(Value.Back-Value.SBack),0,double.NaN,double.NaN).Dispose();
            }
        }
        /// <summary>
        /// The single event target for inputs; while ready is false, every event is ignored.
        /// </summary>
        void Changed(object sender,EventArgs e)
        {
            if(ready)UpdatePreview();
        }
        /// <summary>
        /// Refreshes everything that depends on the inputs, in order: landing length, Read, control
        /// enabling, info texts, dry-run check, then repaints.
        /// </summary>
        void UpdatePreview()
        {
            // With automatic landing, Width is copied into LandingLength clamped to that box's
            // range; for example, Width 0.5 becomes 1, its minimum. ready is cleared around the
            // assignment so the box's ValueChanged does not recurse.
            if(autoLanding.Checked){ready=false;fields["LandingLength"].Value=Math.Max(fields["LandingLength"].Minimum,Math.Min(fields["LandingLength"].Maximum,fields["Width"].Value));ready=true;}
            // Read must follow the landing length copy, so Value takes the adjusted length.
            Read();
            // The steel and cleat pages are usable only when the structure type is 0, neither
            // concrete nor the remembered type 2.
            steelTab.Enabled=Value.StructureType==0;if(cleatPage!=null)cleatPage.Enabled=steelTab.Enabled;
            foreach(string name in new[]{"ConcreteWaist","ConcreteLandingWaist","ConcreteJunctionRadius"})fields[name].Enabled=concrete.Checked;
            fields["LandingLength"].Enabled=!autoLanding.Checked;
            // The landing length that is actually available is compared with Width within 0.001 m.
            // With Width 1.0, 0.9985 shows the red warning and 0.9995 does not.
            double available=LandingCommands.LandLength(Value);
            landingWarning.ForeColor=available<Value.Width-.001?Color.Firebrick:Color.FromArgb(25,90,65);
            landingWarning.Text=available<Value.Width-.001?"Warning: the stringer offsets give less than the requested landing length.":"Length will equal the whole stringer side height automatically.";
            // Shows the derived edges and the midpoint reference from Read, for example 0.5, 1.5
            // and 1.0.
            radiusInfo.Text=string.Format("Inner radius: {0:0.###}   Outer radius: {1:0.###}   Reference: {2:0.###} m",Value.Inner,Value.Outer,Value.Check);
// The side combos and offset boxes follow their handrail checkboxes.
hInnerSide.Enabled=fields["HandrailInwardOffset"].Enabled=hInner.Checked;hOuterSide.Enabled=fields["HandrailOutwardOffset"].Enabled=hOuter.Checked;
// TreadAngle is used as radians: the traced length below is radius times this angle, and the
// summary converts it with 180/PI.
fields["FFLGoing"].Enabled=fflTread.Checked;double ang=LandingCommands.TreadAngle(Value);
            // Each enabled handrail shows its centre radius and that radius times the tread angle;
            // a disabled one shows "hidden".
            handrailInfo.Text=string.Format("Inner center: {0}    outer center: {1}",hInner.Checked?string.Format("{0:0.###} / traced {1:0.###} m",LandingCommands.HandrailRadius(Value,true),LandingCommands.HandrailRadius(Value,true)*ang):"hidden",hOuter.Checked?string.Format("{0:0.###} / traced {1:0.###} m",LandingCommands.HandrailRadius(Value,false),LandingCommands.HandrailRadius(Value,false)*ang):"hidden");
            // Stringer and handrail validation errors replace the handrail text in red, without
            // stopping the rest of the refresh.
            try{LandingCommands.ValidateStringers(Value);LandingCommands.ValidateHandrails(Value);handrailInfo.ForeColor=Color.FromArgb(25,65,80);}
            catch(Exception ex){handrailInfo.Text=ex.Message;handrailInfo.ForeColor=Color.Firebrick;}
            handrailDiagram.Invalidate();
            // The side picture needs repainting here only while it shows the handrail section; it
            // is repainted again at the end anyway.
            if(referencePreview==2)picture.Invalidate();
            // These three boxes follow the steel-tread box. SteelThickness is assigned again
            // below, and that later assignment wins.
            foreach(string name in new[]{"SteelThickness","SteelBackExtend","SteelStepBack"})fields[name].Enabled=steel.Checked;
            fields["SteelFinish"].Enabled=true;foreach(string name in new[]{"RiserSetback","RiserFinishDepth"})fields[name].Enabled=risers.Checked||steelRisers.Checked;riserFinishBoth.Enabled=risers.Checked;riserSolid.Enabled=risers.Checked;
            fields["RiserSteelThickness"].Enabled=steelRisers.Checked;riserSteelBoth.Enabled=steelRisers.Checked;
            firstRiser.Enabled=lastRiser.Enabled=risers.Checked||steelRisers.Checked;
            // Steel thickness stays editable while either steel treads or steel risers are on. The
            // gap boxes belong to steel risers only.
            steelBoth.Enabled=steel.Checked;fields["SteelThickness"].Enabled=(steel.Checked||steelRisers.Checked);fields["RiserTopGap"].Enabled=fields["RiserBottomGap"].Enabled=steelRisers.Checked;
            // The same tread angle is used for every arc in the summary.
            double riserAngle=LandingCommands.TreadAngle(Value);
            // The rise is Height divided by Count+2; Height 2800 with Count 15 gives about
            // 164.706. Arc lengths are radius times angle, and the chord is 2·r·sin(angle/2).
            summary.Text=
                "Run: "+(Value.Outer-Value.Inner).ToString("0.###")+" m radial\n"+
                "Top level: "+(Value.Count+(Value.IncludeFFLTread?1:0))+" rises from FFL, "+(Value.Count+2)+" riser points on the visible landing\n"+
                "Run rise: "+(Value.Height/(Value.Count+2)).ToString("0.###")+" m\n"+
                "Reference angle: "+(riserAngle*180/Math.PI).ToString("0.##")+" deg"+Environment.NewLine+"Inner radius: "+(Value.Inner*riserAngle).ToString("0.###")+" m    Outer: "+((Value.Inner+Value.Outer)*.5*riserAngle).ToString("0.###")+" m   Measured reference arc: "+(Value.Outer*riserAngle).ToString("0.###")+" m"+Environment.NewLine+
                "Handrail reference radius: "+Value.Check.ToString("0.###")+" m   traced arc: "+(Value.Check*riserAngle).ToString("0.###")+" m"+Environment.NewLine+
                "Handrail chord at reference: "+(2*Value.Check*Math.Sin(riserAngle/2)).ToString("0.###")+" m"+Environment.NewLine+
                "Landing length: "+available.ToString("0.###")+" m"+(Value.StraightLanding?" (straight outside)":" (original curved)")+Environment.NewLine;
            // The straight-extension counts and goings are appended after the main block.
            summary.Text+="Straight before/after: "+Value.StraightBefore+" / "+Value.StraightAfter+"   going: "+Value.BeforeGoing+" / "+Value.AfterGoing+" m"+Environment.NewLine;
            // The dry run decides the summary colour; on failure the whole text is replaced by the
            // error message.
            try{CreateFinal();summary.ForeColor=Color.FromArgb(25,65,80);}catch(Exception ex){summary.Text=ex.Message;summary.ForeColor=Color.Firebrick;}
            // On the stringer and handrail pages the summary text is replaced with a short note,
            // whatever the dry run found.
            if(referencePreview>0)
            {
                bool forStringers=referencePreview==1;
                summary.Text=forStringers?"Previewing actual stringer section cuts. Schedule updates when stringer or tread settings change.":"Previewing actual handrail section cuts. Schedule updates when handrail or tread settings change.";
            }
            // Styling is applied to the final text, whichever branch produced it.
            SelleTra.StairOptions.Emphasize(summary);
            picture.Invalidate();
            preview.Invalidate();
        }
        /// <summary>
        /// Samples a closed outline for drawing: 25 points on each of the first four segments, at
        /// parameters side+i/25, plus the first point again, 101 points in all. For example, side 2
        /// and i=5 gives parameter 2.2.
        /// </summary>
        System.Collections.Generic.List<PointF> FootprintPoints(Autodesk.AutoCAD.DatabaseServices.Polyline outline)
        {
            var points=new System.Collections.Generic.List<PointF>();
            // The loop reaches parameter 3.96, so the outline needs at least four segments.
            for(int side=0;side<4;side++)
                for(int i=0;i<25;i++)
                {
                    var p=outline.GetPointAtParameter(side+i/25.0);
                    points.Add(new PointF((float)p.X,(float)p.Y));
                }
            // Repeating the first point closes the shape when it is drawn with DrawLines.
            points.Add(points[0]);
            return points;
        }
        /// <summary>
        /// Gathers every plan element as a coloured point list in model units, then fits the whole
        /// set into area and draws it.
        /// </summary>
        void Footprint(Graphics graphics,RectangleF area)
        {
            // The layout is rebuilt on each paint from the current Value.
            var sections=LandingCommands.Layout(Value,Autodesk.AutoCAD.Geometry.Point3d.Origin);
            var lines=new System.Collections.Generic.List<Tuple<System.Collections.Generic.List<PointF>,Color>>();
            foreach(var s in sections)
            {
                // Landing outlines are blue and run outlines brown; each polyline is disposed once
                // it is sampled.
                using(var o=LandingCommands.Outline(Value,s,Value.Front,Value.Back,0,double.NaN,double.NaN))
                    lines.Add(Tuple.Create(FootprintPoints(o),s.Landing?Color.RoyalBlue:Color.SaddleBrown));
                // The steel outline uses the same offsets as CreateFinal and is drawn in orange.
                if(Value.IncludeSteel)using(var o=LandingCommands.Outline(Value,s,Value.Front+Value.SFront,(Value.Back-Value.SBack),0,double.NaN,double.NaN))
                        lines.Add(Tuple.Create(FootprintPoints(o),Color.DarkOrange));
            }
            // Each enabled handrail is sampled at 33 points over parameters 0 to 1 of its
            // reference curve for every section.
            foreach(bool inner in new[]{true,false})
                if(inner?Value.HInnerEnabled:Value.HOuterEnabled)
                    foreach(var s in sections)
                        using(var o=LandingCommands.Reference(Value,s,LandingCommands.HandrailRadius(Value,inner)))
                        {
                            var handrail=new System.Collections.Generic.List<PointF>();
                            // 33 points is the count that the drawing loop uses to dash inner
                            // handrails without dashing blue landing outlines.
                            for(int i=0;i<=32;i++){var p=o.GetPointAtParameter(i/32.0);handrail.Add(new PointF((float)p.X,(float)p.Y));}
                            lines.Add(Tuple.Create(handrail,inner?Color.RoyalBlue:Color.Magenta));
                        }
            // Stringer reference curves are sampled the same way and drawn in orange.
            foreach(bool inner in new[]{true,false})
                if(inner?Value.SInnerEnabled:Value.SOuterEnabled)
                    foreach(var s in sections)
                        using(var o=LandingCommands.Reference(Value,s,LandingCommands.StringerRadius(Value,inner)))
                        {
                            var stringer=new System.Collections.Generic.List<PointF>();
                            for(int i=0;i<=32;i++){var p=o.GetPointAtParameter(i/32.0);stringer.Add(new PointF((float)p.X,(float)p.Y));}
                            lines.Add(Tuple.Create(stringer,Color.DarkOrange));
                        }
            // One line per riser position for each riser face from Steels. Indices run from 0 to
            // the section count, one fewer when the FFL tread is on.
            foreach(var side in Steels())
                for(int i=0;i<=sections.Count-(Value.IncludeFFLTread?1:0);i++)
                {
                    // Index 0 is the first riser and is skipped unless FirstRiser is set.
                    if(i==0&&!Value.FirstRiser)continue;
                    // The last index is skipped unless LastRiser is set, using the same bound as
                    // the loop.
                    if(i==sections.Count-(Value.IncludeFFLTread?1:0)&&!Value.LastRiser)continue;
                    // Steel entries use the steel riser geometry and finished entries the riser
                    // face; only the first two points are drawn in plan.
                    var pts=side.Item3?LandingCommands.SteelRiserPoints(Value,sections,i,side.Item1):LandingCommands.RiserFacePoints(Value,sections,i,side.Item1,double.NaN,double.NaN);
                    lines.Add(Tuple.Create(new System.Collections.Generic.List<PointF>{new PointF((float)pts[0].X,(float)pts[0].Y),
                     new PointF((float)pts[1].X,(float)pts[1].Y)},side.Item2));
                }
            // In stringer mode 1 a single reference at the run midpoint is drawn for each section.
            if(Value.StringerMode==1)
            {
                foreach(var s in sections)
                    using(var o=LandingCommands.Reference(Value,s,(Value.Inner+Value.Outer)/2))
                        lines.Add(Tuple.Create(FootprintPoints(o),Color.DarkOrange));
            }
            // Clockwise stairs negate both coordinates of every point, a half-turn about the
            // origin, before the bounds are taken.
            if(Value.CW)foreach(var f in lines)for(int i=0;i<f.Item1.Count;i++){var p=f.Item1[i];f.Item1[i]=new PointF(-p.X,-p.Y);}
            // All points are pooled so one bounding box fits every element.
            var all=lines.SelectMany(f=>f.Item1).ToList();
            // An empty point set would make Min throw InvalidOperationException; the sections
            // always add outlines, so it is not empty when sections exist.
            float minX=all.Min(p=>p.X),maxX=all.Max(p=>p.X),minY=all.Min(p=>p.Y),maxY=all.Max(p=>p.Y);
            // The smaller of the two fits keeps the aspect ratio, and Math.Max(1,…) avoids
            // dividing by a zero span. For example, a 345 by 190 area and a 3000 by 1500 span give
            // min(0.115, 0.1267) = 0.115.
            float scale=Math.Min(area.Width/Math.Max(1,maxX-minX),area.Height/Math.Max(1,maxY-minY));
            // Centres the box in area; Y is added here and subtracted when mapping, so plan +Y
            // points up on screen.
            float cx=area.Left+area.Width/2-(minX+maxX)*scale/2,cy=area.Top+area.Height/2+(minY+maxY)*scale/2;
            foreach(var f in lines)
            {
                using(var pen=new Pen(f.Item2,1.5F))
                {
                    // Magenta (outer handrail) lines are dashed, and blue lines only when they
                    // have exactly 33 points, which marks the inner handrail rather than a
                    // 101-point landing outline.
                    if(f.Item2==Color.Magenta||(f.Item2==Color.RoyalBlue&&f.Item1.Count==33))pen.DashStyle=System.Drawing.Drawing2D.DashStyle.Dash;
                    graphics.DrawLines(pen,f.Item1.Select(p=>new PointF(cx+p.X*scale,cy-p.Y*scale)).ToArray());
                }
            }
        }
        /// <summary>
        /// Paints the full Preview page: the plan footprint takes the left 57% and a run
        /// cross-section with riser lines takes the right.
        /// </summary>
        void Preview(object sender,PaintEventArgs e)
        {
            var g=e.Graphics;g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;g.Clear(Color.FromArgb(244,247,250));
            g.DrawString("Plan footprint    |    elevation",Font,Brushes.DimGray,16,12);
            // If the dry run fails, only the error is drawn and both views are skipped.
            try{CreateFinal();}catch(Exception ex){g.DrawString(ex.Message,Font,Brushes.Firebrick,16,55);return;}
            // split is 57% of the width; the plan area uses 20 pixels of margin on each side of
            // it.
            int w=preview.ClientSize.Width,h=preview.ClientSize.Height;float split=w*.57F;
            Footprint(g,new RectangleF(20,65,split-40,h-115));
            float left=split+20,right=w-20,top=85,bottom=h-90;
            // The layout gives each section's length and Z for the elevation.
            var layout=LandingCommands.Layout(Value,Autodesk.AutoCAD.Geometry.Point3d.Origin);
            // The rise uses the same Height/(Count+2) rule as the summary, and runLength is the
            // sum of all section lengths.
            double rise=Value.Height/(Value.Count+2),runLength=layout.Sum(s=>s.Length);
            // Horizontal scale fits the total run; vertical scale fits Height plus finish and
            // steel thickness, so the lowest steel line stays inside.
            float scaleX=(right-left)/(float)runLength,scaleZ=(float)((bottom-top)/(Value.Height+Value.Finish+Value.Steel));
            double distance=0;
            g.DrawString("Run cross-section",Font,Brushes.DimGray,left,48);
            foreach(var s in layout)
            {
                // Each tread line starts at the running distance and ends Back short of the
                // section end; y is the section Z above Base, flipped so higher is up.
                float x0=left+(float)distance*scaleX,x1=left+(float)(distance+s.Length-Value.Back)*scaleX;float y=bottom-(float)(s.Z-Value.Base)*scaleZ;
                using(var pen=new Pen(s.Landing?Color.RoyalBlue:Color.SaddleBrown,2))
                {
                    g.DrawLine(pen,x0,y,x1,y);
                    // The optional underside line sits Finish lower, drawn downward on screen.
                    if(Value.FinishBoth)g.DrawLine(pen,x0,y+(float)Value.Finish*scaleZ,x1,y+(float)Value.Finish*scaleZ);
                }
                if(Value.IncludeSteel)
                    using(var pen=new Pen(Color.DarkOrange,1.3F))
                    {
                        // The steel line sits at the finish underside and reaches SFront before
                        // and SBack past the tread line.
                        g.DrawLine(pen,x0-(float)Value.SFront*scaleX,y+(float)Value.Finish*scaleZ,x1+(float)Value.SBack*scaleX,y+(float)Value.Finish*scaleZ);
                        if(Value.SteelBoth)g.DrawLine(pen,x0-(float)Value.SFront*scaleX,y+(float)(Value.Finish+Value.Steel)*scaleZ,x1+(float)Value.SBack*scaleX,y+(float)(Value.Finish+Value.Steel)*scaleZ);
                    }
                distance+=s.Length;
            }
            // Riser lines reuse Steels and restart the running distance for each face.
            foreach(var item in Steels())
                using(var pen=new Pen(item.Item2,2))
                {
                    distance=0;
                    // The bound matches Footprint: one more index than sections, one fewer with
                    // the FFL tread.
                    for(int i=0;i<=layout.Count-(Value.IncludeFFLTread?1:0);i++)
                    {
                        // Same first and last riser rules as the plan, folded into one condition.
                        if((i!=0||Value.FirstRiser)&&(i!=layout.Count-(Value.IncludeFFLTread?1:0)||Value.LastRiser))
                        {
                            var pts=item.Item3?LandingCommands.SteelRiserPoints(Value,layout,i,item.Item1):LandingCommands.RiserFacePoints(Value,layout,i,item.Item1,double.NaN,double.NaN);
                            // x is the running distance plus the riser setback and the face's
                            // depth offset from Steels, minus Front.
                            float x=left+(float)(distance-Value.Front+Value.RiserSetback+item.Item1)*scaleX;
                            // Each riser is drawn from the Z of its first point to the Z of its
                            // third, so the riser point lists need at least three points.
                            g.DrawLine(pen,x,bottom-(float)(pts[0].Z-Value.Base)*scaleZ,x,bottom-(float)(pts[2].Z-Value.Base)*scaleZ);
                        }
                        // The guard stops before reading past the end, because the last riser
                        // index equals the section count.
                        if(i<layout.Count)distance+=layout[i].Length;
                    }
                }
            g.DrawLine(Pens.Gray,left,bottom,right,bottom);
            // The top line sits Height above the base line drawn just before it.
            float finishZ=bottom-(float)Value.Height*scaleZ;
            g.DrawLine(Pens.Gray,left,finishZ,right,finishZ);
            g.DrawString("top of finished treads",Font,Brushes.DimGray,left,finishZ-24);
            g.DrawString("base",Font,Brushes.DimGray,left,bottom+8);
            // The caption counts cards as Count (plus one with the FFL tread) and riser points as
            // Count+2.
            g.DrawString(string.Format("Segment 1: {0} landing cards + {1} measured riser reference points; rise {2:0.###} m.",Value.Count+(Value.IncludeFFLTread?1:0),Value.Count+2,rise),Font,Brushes.DimGray,left,h-57);
            g.DrawString("Config/rise datum follows the consolidated Straight landing. Optional straight runs are exact along original finished planes.",Font,Brushes.DimGray,16,h-27);
        }
        /// <summary>
        /// Lists the riser faces to draw as (depth offset, colour, is steel). With riser depth 25
        /// and steel thickness 6, all options on gives 0, 25, 25 and 31.
        /// </summary>
        List<Tuple<double,Color,bool>> Steels()
        {var result=new List<Tuple<double,Color,bool>>();
            // Finished risers draw their front face at offset 0, and their back face at the riser
            // depth only when RiserFinishDepth both-sides is ticked.
            if(Value.IncludeRisers)
            {
                result.Add(Tuple.Create(0.0,Color.SaddleBrown,false));
                if(Value.RiserFinishBoth)result.Add(Tuple.Create(Value.RiserFinishDepth,Color.SaddleBrown,false));
            }
            // Steel risers start behind the finish depth, with a second face one steel thickness
            // further back when both sides are shown.
            if(Value.IncludeSteelRisers)
            {
                result.Add(Tuple.Create(Value.RiserFinishDepth,Color.DarkOrange,true));
                if(Value.RiserSteelBoth)result.Add(Tuple.Create(Value.RiserFinishDepth+Value.RiserSteelThickness,Color.DarkOrange,true));
            }
            return result;
        }
        /// <summary>
        /// The handrail page diagram always draws the handrail section, whatever tab is selected.
        /// </summary>
        void RailPaint(object sender,PaintEventArgs e){Section(e.Graphics,handrailDiagram.Width,handrailDiagram.Height);}        
        /// <summary>
        /// Draws the handrail offset section; each offset is the handrail radius minus the matching
        /// edge, and the stringer radii are passed only for enabled stringers.
        /// </summary>
        void Section(Graphics g,int w,int h){
            SelleTra.OffsetSectionPreview.Draw(g,w,h,Font,false,Value.Inner,Value.Outer,
                LandingCommands.HandrailRadius(Value,true),LandingCommands.HandrailRadius(Value,false),0,0,
                LandingCommands.HandrailRadius(Value,true)-Value.Inner,LandingCommands.HandrailRadius(Value,false)-Value.Outer,
                Value.HInnerEnabled,Value.HOuterEnabled,
                Value.SInnerEnabled?(double?)LandingCommands.StringerRadius(Value,true):null,
                Value.SOuterEnabled?(double?)LandingCommands.StringerRadius(Value,false):null,
                Value.SInnerWidth,Value.SOuterWidth);}
        /// <summary>
        /// Draws the tread or steel section in the side picture. Coordinates are written for a 385
        /// by 255 box and scaled to the picture's real size.
        /// </summary>
        void Section(Graphics g){
            // The scale transform keeps every fixed pixel position below valid after the picture
            // resizes.
            g.ScaleTransform(picture.Width/385F,picture.Height/255F);
            g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;g.Clear(Color.FromArgb(244,247,250));
            g.DrawString("Plain arrangement",Font,Brushes.DimGray,10,8);
            // A failed dry run shows only the error text.
            try{CreateFinal();}catch(Exception ex){g.DrawString(ex.Message,Font,Brushes.Firebrick,new RectangleF(10,44,365,180));return;}
            // angle here is an arc length, the reference radius times the tread angle, used as the
            // tread going in the section.
            double angle=Value.Check*LandingCommands.TreadAngle(Value);
            // Same rise rule as the summary and the Preview page.
            double rise=Value.Height/(Value.Count+2);
            // On the tread page the finish chart replaces the plain section.
            if(finishSection){
                App.FieldReset.ChartRenderer.DrawChartFrame(g,new Rectangle(10,35,365,205),Font,angle,rise,Value.Back,Value.Finish,Value.IncludeRisers,Value.RiserSetback,Value.RiserFinishDepth);
                return;}
            // Each entry is (x1, z1, x2, z2, colour): one line segment in section units.
            var plain=new List<Tuple<double,double,double,double,Color>>();
            // The finished tread top is at height rise, from the riser line to the going minus
            // Back.
            plain.Add(Tuple.Create(0.0,rise,angle-Value.Back,rise,Color.SaddleBrown));
            if(Value.FinishBoth)plain.Add(Tuple.Create(0.0,rise-Value.Finish,angle-Value.Back,rise-Value.Finish,Color.SaddleBrown));
            // The steel top is at the finish underside and reaches SFront before the riser and
            // SBack past the tread; its underside is Steel lower.
            if(Value.IncludeSteel){double start=-Value.SFront,end=angle-Value.Back+Value.SBack;plain.Add(Tuple.Create(start,rise-Value.Finish,end,rise-Value.Finish,Color.Firebrick));if(Value.SteelBoth)plain.Add(Tuple.Create(start,rise-Value.Finish-Value.Steel,end,rise-Value.Finish-Value.Steel,Color.IndianRed));}
            // Each riser face from Steels becomes a vertical line at the setback plus its depth
            // offset.
            foreach(var st in Steels()){
                double rx=Value.RiserSetback+st.Item1;
                // Steel risers stop RiserTopGap below the steel underside; finished risers stop at
                // the finish underside.
                double ry=st.Item3?rise-Value.Finish-Value.Steel-Value.RiserTopGap:rise-Value.Finish;
                // Steel risers start at FirstRiserAdjustment when AdjustFirstRiser is set;
                // everything else starts at level 0.
                plain.Add(Tuple.Create(rx,st.Item3&&Value.AdjustFirstRiser?Value.FirstRiserAdjustment:0,rx,ry,st.Item2));
            }
            // The view spans at least 12% beyond both ends of the going and always includes level
            // 0 and 12% above the rise.
            double left=Math.Min(-angle*.12,plain.Min(p=>Math.Min(p.Item1,p.Item3))),right=Math.Max(angle*1.12,plain.Max(p=>Math.Max(p.Item1,p.Item3))),
                bottom=Math.Min(0,plain.Min(p=>Math.Min(p.Item2,p.Item4))),top=rise*1.12;
            // P maps section units into a 340 by 112 pixel box whose lower left is at (24, 192),
            // with z up.
            float sx=340/(float)(right-left),sy=112/(float)(top-bottom);Func<double,double,PointF> P=(x,z)=>new PointF(24+(float)(x-left)*sx,192-(float)(z-bottom)*sy);
            using(Pen line=new Pen(Color.Gray,1f)){line.DashStyle=System.Drawing.Drawing2D.DashStyle.Dash;
                // Dashed guides mark the riser line at 0 and the end of the going.
                g.DrawLine(line,P(0,bottom),P(0,top));g.DrawLine(line,P(angle,bottom),P(angle,top));}
            g.DrawLine(Pens.Gray,P(-angle*.1,0),P(0,0));
            // With steel risers on, dashed orange guides show the level one finish thickness below
            // 0 and the steel underside under the tread.
            if(Value.IncludeSteelRisers)using(Pen pen=new Pen(Color.DarkOrange,1f)){pen.DashStyle=System.Drawing.Drawing2D.DashStyle.Dash;g.DrawLine(pen,P(-angle*.1,-Value.Finish),P(Value.RiserSetback+Value.RiserFinishDepth+10,-Value.Finish));g.DrawLine(pen,P(0,rise-Value.Finish-Value.Steel),P(angle*.45,rise-Value.Finish-Value.Steel));}
            foreach(var item in plain)using(Pen pen=new Pen(item.Item5,2.4F))g.DrawLine(pen,P(item.Item1,item.Item2),P(item.Item3,item.Item4));
            g.DrawString("Setback behind treads: "+Value.Back+" mm   step back: "+Value.Finish+" mm",Font,Brushes.DimGray,10,34);
            g.DrawString("Steel tread steps behind treads: "+Value.SFront+" / "+Value.SBack+" mm",Font,Brushes.DimGray,10,54);
            g.DrawString("Steel riser gaps below tread underside: "+Value.RiserTopGap+" mm, below base: "+Value.RiserBottomGap+" mm",Font,Brushes.DimGray,10,211);
            g.DrawString("Level 0 is the assigned FFL. The first finished tread is one sequential level above FFL; the thin line is the measured reference guide.",Font,Brushes.DimGray,10,233);
        }
        /// <summary>
        /// Chooses the side picture by priority: handrail section, stringer midline mode, stringer
        /// or handrail offsets, tread or steel section, then the plan footprint.
        /// </summary>
        void PicturePaint(object sender,PaintEventArgs e)
        {
            // On the handrail page the same drawing as the handrail diagram is used.
            if(referencePreview==2){Section(e.Graphics,picture.Width,picture.Height);return;}
            // Stringer mode 1 draws only an inner member at the run midpoint, with the outer one
            // disabled.
            if(referencePreview==1&&Value.StringerMode==1)
            {
                SelleTra.OffsetSectionPreview.Draw(e.Graphics,picture.Width,picture.Height,Font,true,Value.Inner,Value.Outer,(Value.Inner+Value.Outer)/2,Value.Outer,Value.SInnerWidth,0,0,0,true,false,null,null,0,0);
                return;
            }
            // Other stringer previews pass stringer radii, widths and offsets; handrail previews
            // pass zero widths and offsets from the edges.
            if(referencePreview>0)
            {
                bool forStringers=referencePreview==1;
                SelleTra.OffsetSectionPreview.Draw(e.Graphics,picture.Width,picture.Height,Font,forStringers,Value.Inner,Value.Outer,
                    forStringers?LandingCommands.StringerRadius(Value,true):LandingCommands.HandrailRadius(Value,true),
                    forStringers?LandingCommands.StringerRadius(Value,false):LandingCommands.HandrailRadius(Value,false),
                    forStringers?Value.SInnerWidth:0,forStringers?Value.SOuterWidth:0,
                    forStringers?Value.SInnerOffset:LandingCommands.HandrailRadius(Value,true)-Value.Inner,
                    forStringers?Value.SOuterOffset:LandingCommands.HandrailRadius(Value,false)-Value.Outer,
                    forStringers?Value.SInnerEnabled:Value.HInnerEnabled,forStringers?Value.SOuterEnabled:Value.HOuterEnabled,
                    null,null,0,0);
                return;
            }
            // Tread and steel pages show the section view.
            if(sectionPreview){Section(e.Graphics);return;}
            var g=e.Graphics;g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;g.Clear(Color.FromArgb(244,247,250));
            g.DrawString("Plan footprint",Font,Brushes.DimGray,10,8);
            // The plan view also runs the dry run first, so a failure shows its message instead of
            // a partial footprint.
            try{CreateFinal();Footprint(g,new RectangleF(20,45,picture.Width-40,picture.Height-65));}
            catch(Exception ex){g.DrawString(ex.Message,Font,Brushes.Firebrick,new RectangleF(15,55,picture.Width-30,170));}
        }
        /// <summary>
        /// Changes which edge Radius refers to without changing the geometry: the box takes the
        /// value of the newly chosen edge from the last Read.
        /// </summary>
        void RadiusMode(object sender,EventArgs e)
        {
            // Ignored while a loader sets the combo with ready cleared.
            if(!ready)return;
            // ready is cleared so the box change, and any reverted selection that raises this
            // handler again, returns early.
            ready=false;
            // For example, Inner 0.5 and Outer 1.5: choosing outer sets Radius to 1.5, and Read
            // then gives Inner 1.5−1.0 = 0.5 again.
            double edge=radiusMode.SelectedIndex==1?Value.Outer:Value.Inner;
            // An edge below 0.01 cannot be shown in the box, so the selection goes back to the
            // mode stored in Value.
            if(edge<0.01)
            {
                radiusMode.SelectedIndex=Value.RadiusIsOuter?1:0;
                ready=true;return;
            }
            // The maximum only grows, so an edge above 100000 still fits.
            fields["Radius"].Maximum=Math.Max((decimal)100000,Convert.ToDecimal(edge));
            // Assigned while ready is false; the single Changed below does the refresh.
            fields["Radius"].Value=Convert.ToDecimal(edge);
            // The refresh Read picks up the new mode and radius together.
            ready=true;Changed(this,EventArgs.Empty);
        }
        /// <summary>
        /// The remaining controls are declared here and laid out in the constructor.
        /// </summary>
        ComboBox radiusMode=new ComboBox(),presetList=new ComboBox(),sInnerPosition=new ComboBox(),sOuterPosition=new ComboBox(),hInnerSide=new ComboBox(),hOuterSide=new ComboBox();
        CheckBox hInner=new CheckBox(),hOuter=new CheckBox(),sInner=new CheckBox(),sOuter=new CheckBox();
        Label handrailInfo=new Label();PictureBox handrailDiagram=new PictureBox();Label presetInfo=new Label(),radiusInfo=new Label();
        /// <summary>
        /// referencePreview: 0 for no reference view, 1 for stringers and 2 for handrails, set by
        /// the tab handler.
        /// </summary>
        TabPage treadTab;int referencePreview;bool sectionPreview;
        RichTextBox summary=new RichTextBox{ReadOnly=true,BorderStyle=BorderStyle.None,BackColor=Color.White,TabStop=false};PictureBox picture=new PictureBox();TabPage steelTab,stringerTab,handrailTab,previewTab;PictureBox preview=new PictureBox();bool ready;
        /// <summary>
        /// The fold controls are made here and placed on the steel page. syncingFold tells their
        /// handlers that the code, not the user, is changing them.
        /// </summary>
        readonly ComboBox foldMode=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};readonly CheckBox customFold=new CheckBox{Text="Custom folding"};readonly NumericUpDown foldRadius=new NumericUpDown{Minimum=0.01M,Maximum=10000,DecimalPlaces=2,Name="CustomFoldRadius",Increment=5,Value=6};readonly Label foldAllowance=new Label{ForeColor=Color.DimGray};bool syncingFold,finishSection;
        /// <summary>
        /// Sets the fold controls from Value, clamping FoldMode to 0..2 and the radius to the box
        /// range.
        /// </summary>
        void SyncFolding()
        {
            // A radius of 0 or less falls back to the steel thickness, as in the custom-fold
            // handler.
            syncingFold=true;try{foldMode.SelectedIndex=Math.Max(0,Math.Min(2,Value.FoldMode));customFold.Checked=Value.CustomFolding;
                foldRadius.Value=(decimal)Math.Max(.01,Math.Min(10000,Value.CustomFoldRadius>0?Value.CustomFoldRadius:Value.Steel));}
            finally{syncingFold=false;}
        }
        /// <summary>
        /// Writes the fold controls into Value and sets which fold controls are enabled; Read calls
        /// it on every refresh.
        /// </summary>
        void UpdateFolding()
        {
            // Skipped while a sync is already under way, so the two fold methods do not call each
            // other.
            if(syncingFold)return;
            // Folding counts as active only with steel treads on and a folded mode chosen.
            bool active=steel.Checked&&foldMode.SelectedIndex>0;
            Value.FoldMode=Math.Max(0,foldMode.SelectedIndex);Value.CustomFolding=customFold.Checked;
            // syncingFold is set because assigning foldRadius below would otherwise raise Changed
            // and start another refresh.
            syncingFold=true;try{foldMode.Enabled=true;customFold.Enabled=active;foldRadius.Enabled=active&&customFold.Checked;
                // Without custom folding, the radius box shows the steel thickness, and the custom
                // radius in Value is left as it was.
                if(customFold.Checked)Value.CustomFoldRadius=(double)foldRadius.Value;else foldRadius.Value=(decimal)Value.Steel;
                // Allowance is π/2 × (radius + 0.42 × thickness). With radius 6 and thickness 6:
                // 1.5708 × 8.52 ≈ 13.4 mm.
                foldAllowance.Text=active?string.Format("{0:0.#} mm outside each line on the 70 mm reference stock.",Math.PI/2*((Value.CustomFolding?Value.CustomFoldRadius:Value.Steel)+.42*Value.Steel)):"No automatic steel overhang. Only staggered preview rendering is read-only in this mode.";}
            finally{syncingFold=false;}
        }
        /// <summary>
        /// A parameterless overload with the same ready guard.
        /// </summary>
        void Changed(){if(ready)UpdatePreview();}
/// <summary>
/// Asks for confirmation, deletes by name, then rebuilds the list with no name selected.
/// </summary>
void DeletePreset()
        {
            string name=SelectedPreset();
            // Any answer but OK leaves the store unchanged.
            if(MessageBox.Show("Delete shared preset "+name+"?","WELROZO - Live Landing",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;
            TreadPresetStore.Delete(name);RefreshPresets();presetInfo.Text="Preset deleted.";
        }
        /// <summary>
        /// Read runs first so the check uses the latest input. Any exception keeps the dialog open
        /// and shows the message, and OK is set only after a clean dry run.
        /// </summary>
        private void Create(object sender,EventArgs e){try{Read();CreateFinal();DialogResult=DialogResult.OK;Close();}catch(Exception ex){MessageBox.Show(ex.Message,"WELROZO - Live Landing");}}

        /// <summary>
        /// Draws the picture for one feature: its family name picks a tread or riser profile, the
        /// finish chart, a stringer section or, for anything else, the plan footprint.
        /// </summary>
        void Code(Graphics g,int w,int h,string feature)
        {
            // Uses the same arc-length going and Height/(Count+2) rise as the side section.
            double angle=Value.Check*LandingCommands.TreadAngle(Value),rise=Value.Height/(Value.Count+2);
            string family=App.FieldReset.TextFormatting.GetCategoryName(feature);
            // Riser Section and Tread Section share one profile call and differ only in its riser
            // flag.
            if(family=="Tread Section"||family=="Riser Section")
                App.FieldReset.StairProfile.DrawStair(g,w,h,Font,Value,angle,rise,family=="Riser Section",null,null);
            else if(family=="Finish Tread")
                App.FieldReset.ChartRenderer.DrawChartFrame(g,new Rectangle(8,8,w-16,h-16),Font,angle,rise,Value.Back,Value.Finish,Value.IncludeRisers,Value.RiserSetback,Value.RiserFinishDepth);
            else if(family=="Stringer")SelleTra.OffsetSectionPreview.Draw(g,w,h,Font,true,Value.Inner,Value.Outer,
                Value.StringerMode==1?(Value.Inner+Value.Outer)/2:LandingCommands.StringerRadius(Value,true),
                LandingCommands.StringerRadius(Value,false),Value.SInnerWidth,Value.SOuterWidth,Value.SInnerOffset,Value.SOuterOffset,
                Value.StringerMode==1||Value.SInnerEnabled,Value.StringerMode!=1&&Value.SOuterEnabled,null,null,0,0);
            else{Footprint(g,new RectangleF(12,35,w-24,h-65));g.DrawString(feature+" section - staggered footprint",Font,Brushes.DimGray,10,8);}
        }
    }
}
