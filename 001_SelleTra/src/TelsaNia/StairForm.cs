/*
 * A WinForms dialog edits one Settings object for a curved stair: numeric fields, checkboxes and
 * combo boxes spread over many tabs, with plan, section and elevation previews beside them. Every
 * control change goes through OnControlChanged, and that acts only while `ready` is true. When it
 * acts, Refresh_ copies the controls into Value (Readout), updates which controls are enabled,
 * runs Validate against the stair geometry builders, writes the summary and repaints the previews.
 * Code that writes controls itself lowers `ready` (or `syncingFold` for the fold controls) so that
 * the handlers don't re-enter halfway. AttachSurvey switches the form into a survey mode, in which
 * a StairModel supplies count, direction and drawing. Presets round-trip through TreadPresetStore
 * as XML attributes, which are matched to Settings fields by reflection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using App.FieldReset;
using Licensing;
using Stairs;
using UiText;

namespace TelsaNia;

/// <summary>
/// When ok_Click closes the dialog with DialogResult.OK, Value has just been read out from the
/// controls and has passed Validate.
/// </summary>
public class StairForm : Form
{
    /// <summary>
    /// Loaded from Value at construction and after a preset or LoadSettings. Readout reads it back,
    /// and every Readout ends by passing it the finished Value through Context.
    /// </summary>
    private SelleTra.CleatPanel cleatPanel = new();
    /// <summary>
    /// Assigned partway through the constructor, once the section, steel and stringer tabs exist.
    /// The null checks elsewhere cover calls made before that assignment.
    /// </summary>
    private SelleTra.StairOptionControls options;
    private readonly ComboBox foldMode = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox customFold = new() { Text = StringTable.GetString191() };
    /// <summary>
    /// Its Name is the key under which it is added to the configuration fields handed to
    /// ParameterPanel. Its 0.01 to 10000 range is the same clamp that SyncFoldingControls and the
    /// custom-fold handler apply before writing to it.
    /// </summary>
    private readonly NumericUpDown foldRadius = new()
    { Minimum = 0.01m, Maximum = 10000, DecimalPlaces = 2, Name = StringTable.GetString149(), Increment = 5, Value = 6 };
    private readonly Label foldAllowance = new() { ForeColor = Color.DimGray };
    /// <summary>
    /// True while code is writing the fold controls. Their change handlers and
    /// FoldingControlsChanged return early while it is set, so writing a control does not trigger
    /// another refresh.
    /// </summary>
    private bool syncingFold;
    /// <summary>
    /// Pushes the fold settings from Value into the three fold controls. The mode index is clamped
    /// to 0..4, so a stored 7 shows as 4 and -1 shows as 0. The radius falls back to the steel
    /// thickness when no custom radius is stored. It is then clamped, because NumericUpDown rejects
    /// values outside its range: CustomFoldRadius 0 with Steel 6 shows 6, and Steel 0 shows 0.01.
    /// </summary>
    void SyncFoldingControls()
    {
        syncingFold = true;
        try
        {
            foldMode.SelectedIndex = Math.Max(0, Math.Min(4, Value.FoldMode));
            customFold.Checked = Value.CustomFolding;
            foldRadius.Value = (decimal)Math.Max(0.01, Math.Min(10000, Value.CustomFoldRadius > 0 ? Value.CustomFoldRadius : Value.Steel));
        }
        finally
        {
            syncingFold = false;
        }
    }
    /// <summary>
    /// Runs from Readout after Value.Steel is set. It copies the mode and custom flag into Value
    /// and works out whether folding applies. Folding applies only when the steel checkbox is
    /// ticked and a mode above 0 is selected. In that case the allowance label shows
    /// StairSteelBuilder.FoldArcLength(Value); otherwise it shows a fixed text.
    /// </summary>
    void FoldingControlsChanged()
    {
        if (syncingFold) return;
        // A SelectedIndex of -1 (no selection) is stored as mode 0.
        int mode = Math.Max(0, foldMode.SelectedIndex);
        bool supported = steel.Checked && (foldMode.SelectedIndex > 0);
        Value.FoldMode = mode;
        Value.CustomFolding = customFold.Checked;
        // The flag is raised again because resetting foldRadius.Value below would fire
        // ValueChanged and re-enter OnControlChanged().
        syncingFold = true;
        try
        {
            foldMode.Enabled = true;
            // The custom checkbox and the radius box are usable only when folding applies, and the
            // radius box also needs the custom box ticked.
            customFold.Enabled = supported;
            foldRadius.Enabled = supported && customFold.Checked;
            // Only a ticked custom box writes the control's radius into Value. An unticked box
            // leaves Value.CustomFoldRadius as it was and resets the control to the steel
            // thickness. The thickness field's 0.1 to 1000 range always fits inside the radius
            // control's range.
            if (customFold.Checked) Value.CustomFoldRadius = (double)foldRadius.Value;
            else foldRadius.Value = (decimal)Value.Steel;
            foldAllowance.Text = supported ? string.Format(StringTable.GetString151(), StairSteelBuilder.FoldArcLength(Value)) : StringTable.GetString150();
        }
        finally { syncingFold = false; }
    }
    /// <summary>
    /// Ticking this sets StructureType to 1 in Readout. The concrete waist fields stay disabled
    /// unless it is ticked.
    /// </summary>
    private CheckBox concrete = new();
    /// <summary>
    /// The structure type used when the concrete box is unticked. It is set to 2 only outside
    /// survey mode when loaded settings ask for type 2, and to 0 in every other case. A value of 2
    /// also disables the steel tab, through UpdateStructureMode.
    /// </summary>
    private int nonConcreteType;
    private TabPage cleatPage;
    internal bool IsSurvey => surveyPlan is not null;
    /// <summary>
    /// Null in normal mode. AttachSurvey sets it, and from then on Readout, Validate, Refresh_ and
    /// the paint methods branch to the StairModel instead of the form's own geometry.
    /// </summary>
    private StairModel surveyPlan;
    private ComboBox bullnoseSide = new();
    private ComboBox bullnoseWrap = new();
    private ComboBox bullnoseLayout = new();
    public Settings Value = new();
    private Dictionary<string, NumericUpDown> fields = new();
    private CheckBox fflTread = new();
    private CheckBox steel = new();
    private CheckBox cw = new();
    private CheckBox finishBoth = new();
    private CheckBox steelBoth = new();
    private CheckBox risers = new();
    private CheckBox firstRiser = new();
    private CheckBox lastRiser = new();
    private CheckBox treadSolid = new();
    private CheckBox riserSolid = new();
    private CheckBox riserFinishBoth = new();
    private CheckBox steelRisers = new();
    private CheckBox riserSteelBoth = new();
    private ComboBox presetList = new();
    private CheckBox hInner = new();
    private CheckBox hOuter = new();
    private CheckBox sInner = new();
    private CheckBox sOuter = new();
    private ComboBox sInnerPosition = new();
    private ComboBox sOuterPosition = new();
    private ComboBox hInnerSide = new();
    private ComboBox hOuterSide = new();
    private Label handrailInfo = new();
    private PictureBox handrailDiagram = new();
    private Label presetInfo = new();
    private ComboBox radiusMode = new();
    private Label radiusInfo = new();
    private TabPage treadTab;
    /// <summary>
    /// Chooses what the right-hand picture shows: 1 while the stringer tab is selected, 2 while the
    /// handrail tab is selected, 0 otherwise.
    /// </summary>
    private int referencePreview;
    /// <summary>
    /// True while the tread-section tab or the steel tab is selected. DrawShopPreview then draws a
    /// tread section instead of the plan.
    /// </summary>
    private bool sectionPreview;
    private RichTextBox summary = new() { ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White, TabStop = false };
    private PictureBox picture = new();
    private TabPage steelTab;
    private PictureBox preview = new();
    /// <summary>
    /// False during construction and bulk loads. OnControlChanged, the options callback and the
    /// tab-change handler do nothing while it is false, so many control writes end in a single
    /// Refresh_.
    /// </summary>
    private bool ready;
    /// <summary>
    /// True only on the tread-section tab. DrawTreadSection then draws the finish chart frame
    /// instead of the line section.
    /// </summary>
    private bool finishSection;

    /// <summary>
    /// Switches an already built form into survey mode; it relies on treadTab, `fields` and the
    /// handrail controls existing. A polyline source gets an extra tab for source type, nosing
    /// overhang, landing threshold and the survey's edit and link actions. In every case the method
    /// then relabels the handrail controls and disables the plan fields the survey supplies, and it
    /// finishes with a Refresh_.
    /// </summary>
    internal void AttachSurvey(StairModel plan)
    {
        surveyPlan = plan;
        // A survey never keeps structure type 2, so the steel tab is not disabled on that account.
        nonConcreteType = 0;
        if (plan.PolylineSource)
        {
            var tab = new TabPage(StringTable.GetString152())
            {
                AutoScroll = true
            };
            ((TabControl)treadTab.Parent).TabPages.Add(tab);
            // A structural source whose geometry is not structural counts as unconfirmed, so the
            // source combo below starts at index 0.
            if (this.surveyPlan.StructuralSource && !this.surveyPlan.StructuralGeometry)
                this.surveyPlan.SourceConfirmed = false;

            tab.Controls.Add(new Label
            {
                Text = StringTable.GetString153(),
                Left = 18,
                Top = 20,
                Width = 410,
                Height = 40
            });
            var source = new ComboBox
            {
                Left = 18,
                Top = 65,
                Width = 410,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            source.Items.AddRange(new object[]
            {
                StringTable.GetString154(),
                StringTable.GetString155(),
                StringTable.GetString156()
            });
            // Combo index 0 means unconfirmed, 1 means confirmed non-structural and 2 means
            // confirmed structural.
            source.SelectedIndex = this.surveyPlan.SourceConfirmed ? this.surveyPlan.StructuralSource ? 2 : 1 : 0;
            tab.Controls.Add(source);
            tab.Controls.Add(new Label
            {
                Text = StringTable.GetString157(),
                Left = 18,
                Top = 115,
                Width = 410,
                Height = 30
            });
            // The initializer sets Minimum and Maximum before Value, so NosingOverhang must lie
            // within 0..1000 or the assignment throws.
            var overhang = new NumericUpDown
            {
                Left = 18,
                Top = 148,
                Width = 160,
                Minimum = 0,
                Maximum = 1000,
                DecimalPlaces = 2,
                Value = (decimal)this.surveyPlan.NosingOverhang
            };
            tab.Controls.Add(overhang);
            tab.Controls.Add(new Label
            {
                Text = StringTable.GetString158(),
                Left = 18,
                Top = 195,
                Width = 410,
                Height = 30
            });
            var threshold = new NumericUpDown
            {
                Left = 18,
                Top = 228,
                Width = 160,
                Minimum = 1,
                Maximum = 100000,
                DecimalPlaces = 1,
                Value = (decimal)this.surveyPlan.LandingThreshold
            };
            tab.Controls.Add(threshold);
            var captureBase = new Button
            {
                Text = StringTable.GetString159(),
                Left = 18,
                Top = 280,
                Width = 360,
                Height = 40
            };
            tab.Controls.Add(captureBase);
            // Refreshes only when EditLandings reports a change.
            captureBase.Click += (s, a) =>
            {
                if (this.surveyPlan.EditLandings())
                    Refresh_();
            };
            var editSettings = new Button
            {
                Text = StringTable.GetString160(),
                Left = 18,
                Top = 335,
                Width = 360,
                Height = 40
            };
            tab.Controls.Add(editSettings);
            // The caption picks one of four texts from the grouped, live and planned flags. The
            // button is usable only when nothing is grouped yet and either live sources exist or
            // live blocks are not yet planned.
            var link = new Button
            {
                Text = this.surveyPlan.HasGroupedSources ? StringTable.GetString164() : this.surveyPlan.HasLiveSources ? StringTable.GetString163() :
                    this.surveyPlan.LiveBlocksPlanned ? StringTable.GetString162() : StringTable.GetString161(),
                Left = 18,
                Top = 390,
                Width = 360,
                Height = 40,
                Enabled = !this.surveyPlan.HasGroupedSources && (this.surveyPlan.HasLiveSources || !this.surveyPlan.LiveBlocksPlanned)
            };
            tab.Controls.Add(link);
            // Groups the existing live sources, or calls BoundarySpan when there are none. It then
            // shows a pending caption and disables itself, so a second click in this dialog is not
            // possible.
            link.Click += (s, a) =>
            {
                if (this.surveyPlan.HasLiveSources)
                    this.surveyPlan.GroupSources();
                else
                    this.surveyPlan.BoundarySpan();
                link.Text = StringTable.GetLinkPendingText();
                link.Enabled = false;
            };
            // The grouped-or-not choice is offered only when there are no live sources. Index 0
            // sets UseGroupedBlocks and index 1 clears it.
            if (!this.surveyPlan.HasLiveSources)
            {
                var sourceMode = new ComboBox
                {
                    Left = 18,
                    Top = 445,
                    Width = 360,
                    DropDownStyle = ComboBoxStyle.DropDownList
                };
                sourceMode.Items.AddRange(new object[] { StringTable.GetString165(), StringTable.GetString166() });
                sourceMode.SelectedIndex = this.surveyPlan.UseGroupedBlocks ? 0 : 1;
                tab.Controls.Add(sourceMode);
                sourceMode.SelectedIndexChanged += (s, a) => this.surveyPlan.UseGroupedBlocks =
                    sourceMode.SelectedIndex == 0;
            }
            tab.Controls.Add(new Label
            {
                Text = StringTable.GetString167(),
                Left = 18,
                Top = 500,
                Width = 410,
                Height = 140
            });
            // The nosing overhang only applies to a structural source (index 2). It runs once now
            // and again after each source change.
            Action updateSourceControls = () =>
            {
                overhang.Enabled = source.SelectedIndex == 2;
            };
            updateSourceControls();
            source.SelectedIndexChanged += (s, a) =>
            {
                // Computed before StructuralSource is overwritten below. It is true only when the
                // user moves from a non-structural source to index 2.
                bool zeroThicknessSource = source.SelectedIndex == 2 && !this.surveyPlan.StructuralSource;
                // Choosing index 0 unconfirms the source and leaves the three structural flags as
                // they were.
                this.surveyPlan.SourceConfirmed = source.SelectedIndex != 0;
                if (this.surveyPlan.SourceConfirmed)
                {
                    this.surveyPlan.StructuralSource = source.SelectedIndex == 2;
                    this.surveyPlan.StructuralGeometry = this.surveyPlan.StructuralSource;
                    // Structural levels follow only when LevelMode is 0 and the source is
                    // structural.
                    this.surveyPlan.StructuralLevels =
                        this.surveyPlan.LevelMode == 0 &&
                        this.surveyPlan.StructuralSource;
                }
                if (zeroThicknessSource && !this.surveyPlan.HasLiveSources)
                {
                    // Zeroes the two fields that Readout copies into SFront and SBack. `ready` is
                    // lowered so that their ValueChanged handlers do not refresh in between, and
                    // the previous state is restored afterwards. The one Refresh_ below then picks
                    // up both zeros.
                    bool was = ready;
                    ready = false;
                    fields[StringTable.GetString142()].Value = 0;
                    fields[StringTable.GetString143()].Value = 0;
                    ready = was;
                }
                updateSourceControls();
                Refresh_();
            };
            overhang.ValueChanged +=
                (s, a) =>
                {
                    this.surveyPlan.NosingOverhang = (double)overhang.Value;
                    Refresh_();
                };
            // The threshold is only stored; it does not change the preview, so no refresh follows.
            threshold.ValueChanged +=
                (s, a) =>
                {
                    this.surveyPlan.LandingThreshold = (double)threshold.Value;
                };
            editSettings.Click += (s, a) =>
            {
                // On a confirmed edit, the source combo is set to match, which can fire its
                // handler and a Refresh_ that reads the old field values back into Value. Base and
                // Height are therefore copied from the survey after the combo change. LoadSettings
                // then pushes them into the fields and refreshes once more.
                if (this.surveyPlan.EditSettings())
                {
                    this.surveyPlan.SourceConfirmed = true;
                    source.SelectedIndex = this.surveyPlan.StructuralSource ? 2 : 1;
                    Value.Base = this.surveyPlan.Base;
                    Value.Height = this.surveyPlan.InitialHeight;
                    LoadSettings(Value);
                    Refresh_();
                }
            };
        }
        // The fold controls are resynced and their enabled states and allowance text reapplied for
        // the new mode.
        SyncFoldingControls();
        FoldingControlsChanged();
        // Relabels the inner and outer handrail checkboxes and their side choices for survey use.
        foreach (bool inner in new[] { true, false })
        {
            (inner ? hInner : hOuter).Text = inner ? StringTable.GetString169() : StringTable.GetString168();
            ComboBox side = inner ? hInnerSide : hOuterSide;
            // Items.Clear drops the selection, so the index is saved here and restored after the
            // new items are added.
            int selected = side.SelectedIndex;
            side.Items.Clear();
            side.Items.AddRange(new object[] { StringTable.GetString170(), StringTable.GetString171() });
            side.SelectedIndex = selected;
            NumericUpDown offset = fields[inner ? StringTable.GetString173() : StringTable.GetString172()];
            // AddField places each label 5 pixels below its NumericUpDown's Top, and that is how
            // the offset's own label is found. First throws if no label sits there.
            offset.Parent.Controls.OfType<Label>().First(lbl => lbl.Top == offset.Top + 5).Text =
                inner ? StringTable.GetString175() : StringTable.GetString174();
        }
        // Disables the ten fields that Readout maps to Radius, Width, Sweep, Count, Start,
        // StraightBefore, StraightAfter, BeforeGoing, AfterGoing and FFLGoing, because the survey
        // supplies those values.
        foreach (string key in new[] { StringTable.GetString176(), StringTable.GetString177(), StringTable.GetString178(), StringTable.GetString179(), StringTable.GetString180(),
                     StringTable.GetString181(), StringTable.GetString182(), StringTable.GetString183(), StringTable.GetString184(), StringTable.GetString185() })
            fields[key].Enabled = false;
        radiusMode.Enabled = false;
        cw.Enabled = false;
        fflTread.Text = StringTable.GetString186();
        // Last() finds the note label, because AddNote adds each of these tabs' final label.
        hInner.Parent.Controls.OfType<Label>().Last().Text = StringTable.GetString187();
        // The plan tab's note text depends on whether the survey has levels.
        cw.Parent.Controls.OfType<Label>().Last().Text = plan.HasLevels ? StringTable.GetString189() : StringTable.GetString188();
        fflTread.Parent.Controls.OfType<Label>().Last().Text = StringTable.GetString190();
        Refresh_();
    }

    /// <summary>
    /// Concrete mode (ticked box or structure type 2) disables the steel tab, and the cleat tab
    /// too. The cleat tab is also disabled in survey mode. The three concrete fields follow the
    /// checkbox alone, so type 2 leaves them disabled.
    /// </summary>
    private void UpdateStructureMode()
    {
        bool concreteMode = concrete.Checked || nonConcreteType == 2;
        steelTab.Enabled = !concreteMode;
        if (cleatPage is not null) cleatPage.Enabled = !concreteMode && surveyPlan is null;
        foreach (string key in new[] { StringTable.GetString135(), StringTable.GetString136(), StringTable.GetString137() })
            fields[key].Enabled = concrete.Checked;
    }

    /// <summary>
    /// Builds every tab in order. Each AddField registers its NumericUpDown in `fields` under its
    /// key. `ready` stays false until the end, so the many change events raised while the controls
    /// get their defaults do nothing. Then one Refresh_ fills Value and the summary, and the preset
    /// list is loaded.
    /// </summary>
    public StairForm()
    {
        SelleTra.SideTabs.Enable(this);
        Text = StringTable.GetString192();
        ClientSize = new Size(920, 690);
        MinimumSize = new Size(936, 729);
        Font = new Font(StringTable.GetString193(), 10);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        Controls.Add(new Label
        {
            Text = StringTable.GetString194(),
            Font = new Font(StringTable.GetString193(), 19, FontStyle.Bold),
            Location = new Point(22, 14),
            AutoSize = true
        });
        // The tabs stretch vertically with the form. The picture and summary sit at fixed
        // positions to their right.
        TabControl tabs = new() { Location = new Point(22, 65), Size = new Size(465, 550), Multiline = true, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left };
        Controls.Add(tabs);
        TabPage planTab = new(StringTable.GetString195());
        tabs.TabPages.Add(planTab);
        radiusMode.DropDownStyle = ComboBoxStyle.DropDownList;
        radiusMode.Items.AddRange(new object[] { StringTable.GetString196(), StringTable.GetString197() });
        radiusMode.SelectedIndex = 0;
        radiusMode.SetBounds(18, 20, 410, 30);
        planTab.Controls.Add(radiusMode);
        radiusMode.SelectedIndexChanged += radiusMode_SelectedIndexChanged;
        // The AddField arguments are key, label, default, minimum, maximum, vertical position and
        // decimal places (2 unless given).
        AddField(planTab, StringTable.GetString176(), StringTable.GetString198(), 500, .01, 100000, 65);
        AddField(planTab, StringTable.GetString177(), StringTable.GetString199(), 1000, .01, 100000, 105);
        AddField(planTab, StringTable.GetString178(), StringTable.GetString200(), 180, .1, 360, 145);
        // The tread count field has 0 decimals, so it steps by 1. Readout casts it to int for
        // Value.Count.
        AddField(planTab, StringTable.GetString179(), StringTable.GetString201(), 15, 1, 500, 185, 0);
        AddField(planTab, StringTable.GetString202(), StringTable.GetString203(), 2800, 1, 100000, 225);
        AddField(planTab, StringTable.GetString180(), StringTable.GetString204(), 0, -360, 360, 265);
        AddField(planTab, StringTable.GetString205(), StringTable.GetString206(), 0, -100000, 100000, 305);

        radiusInfo.SetBounds(18, 345, 410, 42);
        planTab.Controls.Add(radiusInfo);
        cw.Text = StringTable.GetString207();
        cw.SetBounds(18, 391, 300, 30);
        planTab.Controls.Add(cw);
        cw.CheckedChanged += (_, _) => OnControlChanged();
        AddNote(planTab, StringTable.GetString208(), 427);

        TabPage roundingTab = new(StringTable.GetString209());
        tabs.TabPages.Add(roundingTab);
        // A whole-number field from 0 to 2. The reflection loop in Readout copies it into the
        // Settings field of the same name.
        AddField(roundingTab, StringTable.GetString210(), StringTable.GetString211(),
            0, 0, 2, 20, 0);

        bullnoseSide.DropDownStyle = ComboBoxStyle.DropDownList;
        bullnoseSide.Items.AddRange(new object[] { StringTable.GetString212(),
            StringTable.GetString213(), StringTable.GetString214() });
        // Defaults to the third of the three side choices.
        bullnoseSide.SelectedIndex = 2;
        bullnoseSide.SetBounds(18, 65, 410, 30);
        roundingTab.Controls.Add(bullnoseSide);
        bullnoseSide.SelectedIndexChanged += (_, _) => OnControlChanged();

        bullnoseLayout.DropDownStyle = ComboBoxStyle.DropDownList;
        bullnoseLayout.Items.AddRange(new object[] { StringTable.GetString215(), StringTable.GetString216() });
        bullnoseLayout.SelectedIndex = 0;
        bullnoseLayout.SetBounds(18, 110, 410, 30);
        roundingTab.Controls.Add(bullnoseLayout);
        bullnoseLayout.SelectedIndexChanged += (_, _) => OnControlChanged();

        // Copied into BullnoseRearAdjustment. Readout enables it only for bullnose layout 0, and
        // enables the next three fields and the wrap combo only for layout 1.
        AddField(roundingTab, StringTable.GetString217(),
            StringTable.GetString218(), 0, -1000, 1000, 160);
        AddField(roundingTab, StringTable.GetString219(),
            StringTable.GetString220(), 150, 0, 2000, 215);
        AddField(roundingTab, StringTable.GetString221(),
            StringTable.GetString222(), 75, 0, 2000, 260);
        AddField(roundingTab, StringTable.GetString223(),
            StringTable.GetString224(), 0, 0, 2000, 305);
        bullnoseWrap.DropDownStyle = ComboBoxStyle.DropDownList;
        bullnoseWrap.Items.AddRange(new object[] { StringTable.GetString225(), StringTable.GetString226(), StringTable.GetString227(), StringTable.GetString228() });
        bullnoseWrap.SelectedIndex = 0;
        bullnoseWrap.SetBounds(18, 350, 410, 30);
        roundingTab.Controls.Add(bullnoseWrap);
        bullnoseWrap.SelectedIndexChanged += (_, _) => OnControlChanged();

        AddNote(roundingTab, StringTable.GetString229(), 405);

        TabPage steepTab = new(StringTable.GetString230());
        tabs.TabPages.Add(steepTab);
        // The straight-tread counts before and after the curve are whole numbers from 0 to 499.
        // The goings for those treads follow each count.
        AddField(steepTab, StringTable.GetString181(), StringTable.GetString231(), 0, 0, 499, 25, 0);
        AddField(steepTab, StringTable.GetString183(), StringTable.GetString232(), 250, 1, 10000, 75, 2);
        AddField(steepTab, StringTable.GetString182(), StringTable.GetString233(), 0, 0, 499, 145, 0);
        AddField(steepTab, StringTable.GetString184(), StringTable.GetString234(), 250, 1, 10000, 195);
        AddNote(steepTab, StringTable.GetString235(), 270);

        TabPage fflTab = new(StringTable.GetString236());
        tabs.TabPages.Add(fflTab);
        fflTread.Text = StringTable.GetString237();
        fflTread.SetBounds(18, 25, 410, 30);
        fflTab.Controls.Add(fflTread);
        fflTread.CheckedChanged += fflTread_CheckedChanged;
        AddField(fflTab, StringTable.GetString185(), StringTable.GetString238(), 150, 1, 10000, 80);
        AddNote(fflTab, StringTable.GetString239(), 145);

        TabPage sectionTab = new(StringTable.GetString240());
        sectionTab.AutoScroll = true;
        treadTab = sectionTab;
        tabs.TabPages.Add(sectionTab);
        AddHeading(sectionTab, StringTable.GetString241(), 18);
        AddField(sectionTab, StringTable.GetString139(), StringTable.GetString242(), 0, -10000, 10000, 58);
        AddField(sectionTab, StringTable.GetString140(), StringTable.GetString243(), 40, 0, 10000, 98);
        finishBoth.Text = StringTable.GetString244();
        finishBoth.SetBounds(18, 140, 410, 30);
        sectionTab.Controls.Add(finishBoth);
        finishBoth.CheckedChanged += (_, _) => OnControlChanged();
        treadSolid.Text = StringTable.GetString245();
        treadSolid.SetBounds(18, 226, 410, 30);
        sectionTab.Controls.Add(treadSolid);
        // Solid finished treads and risers start ticked.
        treadSolid.Checked = true;
        treadSolid.CheckedChanged += (_, _) => OnControlChanged();
        riserSolid.Text = StringTable.GetString246();
        riserSolid.SetBounds(18, 552, 410, 30);
        sectionTab.Controls.Add(riserSolid);
        riserSolid.Checked = true;
        riserSolid.CheckedChanged += (_, _) => OnControlChanged();
        sectionTab.Controls.Add(new Label { Text = StringTable.GetString247(),
            Location = new Point(18, 176), Size = new Size(410, 46), ForeColor = Color.DimGray });
        AddHeading(sectionTab, StringTable.GetString248(), 275);
        risers.Text = StringTable.GetString249(); risers.SetBounds(18, 312, 410, 30); sectionTab.Controls.Add(risers);
        risers.CheckedChanged += (_, _) => OnControlChanged();
        // The field read into RiserSetback, which may be negative. The next field is
        // RiserFinishDepth, which also offsets the steel riser lines in the previews.
        AddField(sectionTab, StringTable.GetString117(), StringTable.GetString250(), 25, -10000, 10000, 354);
        AddField(sectionTab, StringTable.GetString118(), StringTable.GetString251(), 25, 0, 10000, 394);
        riserFinishBoth.Text = StringTable.GetString252(); riserFinishBoth.SetBounds(18, 435, 410, 30); sectionTab.Controls.Add(riserFinishBoth);
        riserFinishBoth.CheckedChanged += (_, _) => OnControlChanged();
        firstRiser.Text = StringTable.GetString253(); firstRiser.Checked = true; firstRiser.SetBounds(18, 474, 410, 30); sectionTab.Controls.Add(firstRiser);
        firstRiser.CheckedChanged += (_, _) => OnControlChanged();
        lastRiser.Text = StringTable.GetString254(); lastRiser.Checked = true; lastRiser.SetBounds(18, 512, 410, 30); sectionTab.Controls.Add(lastRiser);
        lastRiser.CheckedChanged += (_, _) => OnControlChanged();
        AddNote(sectionTab, StringTable.GetString255(), 601);

        TabPage concreteTab = new(StringTable.GetString256());
        concreteTab.AutoScroll = true;
        tabs.TabPages.Add(concreteTab);
        AddHeading(concreteTab, StringTable.GetString257(), 18);
        concrete.Text = StringTable.GetString258();
        concrete.SetBounds(18, 56, 410, 32);
        concreteTab.Controls.Add(concrete);
        concrete.CheckedChanged += (_, _) => OnControlChanged();
        // Read into ConcreteWaist, ConcreteLandingWaist and ConcreteJunctionRadius. Validate
        // rejects a waist of 0 or less when the structure type is concrete.
        AddField(concreteTab, StringTable.GetString135(), StringTable.GetString259(), 200, 1, 10000, 107);
        AddField(concreteTab, StringTable.GetString136(), StringTable.GetString260(), 200, 1, 10000, 151);
        AddField(concreteTab, StringTable.GetString137(), StringTable.GetString261(), 0, 0, 10000, 195);
        AddNote(concreteTab, StringTable.GetString262(), 244);

        steelTab = new TabPage(StringTable.GetString263());
        steelTab.AutoScroll = true;
        tabs.TabPages.Add(steelTab);
        AddHeading(steelTab, StringTable.GetString264(), 18);
        steel.Text = StringTable.GetString265();
        steel.SetBounds(18, 58, 410, 30); steelTab.Controls.Add(steel);
        steel.CheckedChanged += (_, _) => OnControlChanged();
        // The steel thickness (default 6) also seeds the fold radius control. The two fields below
        // become SFront and SBack, the amounts the steel outline is set in from the tread's front
        // and back.
        AddField(steelTab, StringTable.GetString141(), StringTable.GetString266(), 6, 0.1, 1000, 100);
        AddField(steelTab, StringTable.GetString142(), StringTable.GetString267(), -25, -10000, 10000, 140);
        AddField(steelTab, StringTable.GetString143(), StringTable.GetString268(), -25, -10000, 10000, 180);
        steelBoth.Text = StringTable.GetString269();
        steelBoth.SetBounds(18, 220, 410, 30); steelTab.Controls.Add(steelBoth);
        steelBoth.CheckedChanged += (_, _) => OnControlChanged();
        steelTab.Controls.Add(new Label
        {
            Text = StringTable.GetString270(),
            Location = new Point(18, 258), Size = new Size(410, 46), ForeColor = Color.DimGray
        });

        foldMode.Items.AddRange(ParameterPanel.Choices);
        // Moves every steel-tab control at or below y=55 down by 156 pixels, which opens a gap for
        // the fold controls under the heading; the steel checkbox at 58, for example, moves to
        // 214. This must run before the fold controls are added, or they would move too. Controls
        // added later are already placed in the shifted layout.
        foreach (Control c in steelTab.Controls)
            if (c.Top >= 55) c.Top += 156;
        foldMode.SetBounds(18, 54, 410, 28); steelTab.Controls.Add(foldMode);
        customFold.SetBounds(18, 89, 250, 25); steelTab.Controls.Add(customFold);
        steelTab.Controls.Add(new Label { Text = StringTable.GetString271(), Left = 18, Top = 125, Width = 248, Height = 25 });
        foldRadius.SetBounds(278, 123, 150, 28); steelTab.Controls.Add(foldRadius);
        foldAllowance.SetBounds(18, 160, 410, 43); steelTab.Controls.Add(foldAllowance);
        // The fold controls take their values from Value before their handlers are attached.
        SyncFoldingControls();
        // Picking any fold mode above 0 ticks the steel checkbox. Steel risers are ticked for
        // modes 1 and 2 and cleared for 3 and 4. Those checkbox changes raise their own refreshes
        // once `ready` is true.
        foldMode.SelectedIndexChanged += (_, _) =>
        {
            if (syncingFold) return;
            if (foldMode.SelectedIndex > 0)
            {
                steel.Checked = true;
                steelRisers.Checked = foldMode.SelectedIndex <= 2;
            }
            OnControlChanged();
        };
        customFold.CheckedChanged += (_, _) =>
        {
            if (syncingFold) return;
            // Ticking the custom box seeds the radius from the stored custom radius, or from the
            // steel thickness when none is stored, clamped like SyncFoldingControls.
            if (customFold.Checked) foldRadius.Value = (decimal)Math.Max(0.01, Math.Min(10000, Value.CustomFoldRadius > 0 ? Value.CustomFoldRadius : Value.Steel));
            OnControlChanged();
        };
        foldRadius.ValueChanged += (_, _) =>
        {
            if (!syncingFold) OnControlChanged();
        };

        AddHeading(steelTab, StringTable.GetString272(), 466);
        steelRisers.Text = StringTable.GetString273();
        steelRisers.SetBounds(18, 504, 410, 30); steelTab.Controls.Add(steelRisers);
        steelRisers.CheckedChanged += (_, _) => OnControlChanged();
        // These become RiserSteelThickness, RiserTopGap and RiserBottomGap in Readout.
        AddField(steelTab, StringTable.GetString123(), StringTable.GetString274(), 6, 0.1, 1000, 546);
        AddField(steelTab, StringTable.GetString74(), StringTable.GetString275(), 0, 0, 1000, 586);
        AddField(steelTab, StringTable.GetString125(), StringTable.GetString276(), 5, 0, 1000, 626);
        riserSteelBoth.Text = StringTable.GetString277();
        riserSteelBoth.SetBounds(18, 667, 410, 30); steelTab.Controls.Add(riserSteelBoth);
        riserSteelBoth.CheckedChanged += (_, _) => OnControlChanged();

        AddNote(steelTab, StringTable.GetString278(), 711);

        TabPage stringerTab = new(StringTable.GetString279());
        stringerTab.AutoScroll = true;
        tabs.TabPages.Add(stringerTab);
        sInner.Text = StringTable.GetString280();
        sInner.Checked = true;
        sInner.SetBounds(18, 18, 410, 30);
        stringerTab.Controls.Add(sInner);
        sInner.CheckedChanged += (_, _) => OnControlChanged();
        // Inner stringer width, then its offset, which Readout copies into SInnerWidth and
        // SInnerOffset. The outer stringer below follows the same pattern.
        AddField(stringerTab, StringTable.GetString281(), StringTable.GetString282(), 10, 0.1, 1000, 58, 2);
        AddField(stringerTab, StringTable.GetString283(), StringTable.GetString284(), 0, -100000, 100000, 100);
        sInnerPosition.DropDownStyle = ComboBoxStyle.DropDownList;
        sInnerPosition.Items.AddRange(new object[] { StringTable.GetString285(), StringTable.GetString286(), StringTable.GetString287() });
        sInnerPosition.SelectedIndex = 0;
        sInnerPosition.SetBounds(18, 142, 410, 30);
        stringerTab.Controls.Add(sInnerPosition);
        sInnerPosition.SelectedIndexChanged += (_, _) => OnControlChanged();

        sOuter.Text = StringTable.GetString288();
        sOuter.Checked = true;
        sOuter.SetBounds(18, 193, 410, 30);
        stringerTab.Controls.Add(sOuter);
        sOuter.CheckedChanged += (_, _) => OnControlChanged();
        AddField(stringerTab, StringTable.GetString289(), StringTable.GetString290(), 10, 0.1, 1000, 235, 2);
        AddField(stringerTab, StringTable.GetString291(), StringTable.GetString292(), 0, -100000, 100000, 277);
        sOuterPosition.DropDownStyle = ComboBoxStyle.DropDownList;
        sOuterPosition.Items.AddRange(new object[] { StringTable.GetString285(), StringTable.GetString286(), StringTable.GetString287() });
        sOuterPosition.SelectedIndex = 0;
        sOuterPosition.SetBounds(18, 319, 410, 30);
        stringerTab.Controls.Add(sOuterPosition);
        sOuterPosition.SelectedIndexChanged += (_, _) => OnControlChanged();
        AddNote(stringerTab, StringTable.GetString293(), 375);

        TabPage referenceTab = new(StringTable.GetString294());
        referenceTab.AutoScroll = true;
        tabs.TabPages.Add(referenceTab);
        // Read into ExtraInnerOffset and ExtraOuterOffset.
        AddField(referenceTab, StringTable.GetString295(), StringTable.GetString296(), 0, -100000, 100000, 25, 2);
        AddField(referenceTab, StringTable.GetString297(), StringTable.GetString298(), 0, -100000, 100000, 70, 2);
        AddNote(referenceTab, StringTable.GetString299(), 125);

        TabPage handrailTab = new(StringTable.GetString300());
        handrailTab.AutoScroll = true;
        tabs.TabPages.Add(handrailTab);
        hInner.Text = StringTable.GetString301();
        hInner.SetBounds(18, 18, 420, 30);
        handrailTab.Controls.Add(hInner);
        hInner.CheckedChanged += (_, _) => OnControlChanged();
        hInnerSide.DropDownStyle = ComboBoxStyle.DropDownList;
        hInnerSide.Items.AddRange(new object[] { StringTable.GetString302(), StringTable.GetString303() });
        hInnerSide.SelectedIndex = 0;
        hInnerSide.SetBounds(18, 58, 410, 30);
        handrailTab.Controls.Add(hInnerSide);
        hInnerSide.SelectedIndexChanged += (_, _) => OnControlChanged();
        // Read into HInnerOffset. Readout treats side index 1 as outward, so the outer rail
        // defaults to outward and the inner rail to inward.
        AddField(handrailTab, StringTable.GetString173(), StringTable.GetString304(), 75, 0, 100000, 100, 2);

        hOuter.Text = StringTable.GetString305();
        hOuter.SetBounds(18, 155, 420, 30);
        handrailTab.Controls.Add(hOuter);
        hOuter.CheckedChanged += (_, _) => OnControlChanged();
        hOuterSide.DropDownStyle = ComboBoxStyle.DropDownList;
        hOuterSide.Items.AddRange(new object[] { StringTable.GetString302(), StringTable.GetString303() });
        hOuterSide.SelectedIndex = 1;
        hOuterSide.SetBounds(18, 195, 410, 30);
        handrailTab.Controls.Add(hOuterSide);
        hOuterSide.SelectedIndexChanged += (_, _) => OnControlChanged();
        AddField(handrailTab, StringTable.GetString172(), StringTable.GetString306(), 75, 0, 100000, 237, 2);

        handrailInfo.SetBounds(18, 284, 415, 72);
        handrailTab.Controls.Add(handrailInfo);

        handrailDiagram.SetBounds(18, 365, 410, 245);
        handrailDiagram.Paint += handrailDiagram_Paint;
        handrailTab.Controls.Add(handrailDiagram);
        AddNote(handrailTab, StringTable.GetString307(), 625);

        TabPage presetTab = new(StringTable.GetString308());
        tabs.TabPages.Add(presetTab);
        presetTab.Controls.Add(new Label { Text = StringTable.GetString309(), Location = new Point(18, 22), Size = new Size(410, 30), Font = new Font(StringTable.GetString193(), 12, FontStyle.Bold) });
        presetList.DropDownStyle = ComboBoxStyle.DropDownList;
        presetList.SetBounds(18, 70, 410, 30);
        presetTab.Controls.Add(presetList);
        // Every preset button runs through ApplyPresetNeutrally, so failures are reported instead
        // of escaping the click handler.
        Button load = new() { Text = StringTable.GetString310(), Location = new Point(18, 115), Size = new Size(90, 34) };
        load.Click += presetLoad_Click;
        presetTab.Controls.Add(load);
        Button capture = new() { Text = StringTable.GetString311(), Location = new Point(116, 115), Size = new Size(105, 34) };
        capture.Click += presetCapture_Click;
        presetTab.Controls.Add(capture);
        Button save = new() { Text = StringTable.GetString312(), Location = new Point(229, 115), Size = new Size(90, 34) };
        save.Click += presetSave_Click;
        presetTab.Controls.Add(save);
        Button delete = new() { Text = StringTable.GetString313(), Location = new Point(327, 115), Size = new Size(90, 34) };
        delete.Click += presetDelete_Click;
        presetTab.Controls.Add(delete);
        presetInfo.SetBounds(18, 165, 410, 65);
        presetTab.Controls.Add(presetInfo);

        AddNote(presetTab, StringTable.GetString314(), 245);

        TabPage cleatTab = new(StringTable.GetString315());
        cleatTab.AutoScroll = true;
        cleatPage = cleatTab;
        tabs.TabPages.Add(cleatTab);
        cleatTab.Controls.Add(cleatPanel);
        cleatPanel.Load(Value);

        // Built once the section, steel and stringer tabs exist. Its change callback refreshes
        // only when `ready` is true.
        options = new SelleTra.StairOptionControls(this, sectionTab, steelTab, stringerTab, Value, () =>
        {
            if (ready) OnControlChanged();
        });

        TabPage previewTab = new(StringTable.GetString316());
        tabs.TabPages.Add(previewTab);
        preview.Dock = DockStyle.Fill;
        preview.Paint += preview_Paint;
        previewTab.Controls.Add(preview);

        // Switching tabs changes the preview mode flags and repaints. The final preview tab hides
        // the side picture and summary. A refresh follows because the summary text depends on
        // referencePreview.
        tabs.SelectedIndexChanged += (_, _) =>
        {
            referencePreview = tabs.SelectedTab == stringerTab ? 1 : tabs.SelectedTab == handrailTab ? 2 : 0;
            sectionPreview = tabs.SelectedTab == treadTab || tabs.SelectedTab == steelTab;
            finishSection = tabs.SelectedTab == treadTab;
            picture.Invalidate();
            bool finalPreview = tabs.SelectedTab == previewTab;
            picture.Visible = !finalPreview;
            summary.Visible = !finalPreview;
            SelleTra.StairDialogLayout.Refresh(this);
            preview.Invalidate();
            if (ready) OnControlChanged();
        };

        picture.SetBounds(510, 65, 385, 255);
        picture.Paint += picture_Paint;
        Controls.Add(picture);
        summary.SetBounds(510, 330, 385, 265);
        summary.Font = new Font(StringTable.GetString193(), 10);
        Controls.Add(summary);

        Button ok = new() { Text = StringTable.GetString317(), Location = new Point(690, 632), Size = new Size(205, 40), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        ok.Click += ok_Click;
        Controls.Add(ok);
        Button cancel = new() { Text = StringTable.GetString318(), Location = new Point(570, 632), Size = new Size(105, 40), DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        Controls.Add(cancel);
        CancelButton = cancel;

        // A copy of `fields` with the fold radius added, so ParameterPanel can reach foldRadius.
        // LoadSettings and LoadSelectedPreset, which walk `fields` by reflection, do not see it;
        // SyncFoldingControls handles the fold radius instead.
        var configurationFields = new Dictionary<string, NumericUpDown>(fields)
        {
            [StringTable.GetString149()] = foldRadius
        };
        ParameterPanel.Attach(this, steelTab, Value, foldMode, configurationFields,
                     new Dictionary<string, CheckBox>
           {
            { StringTable.GetString144(), steel },
            { StringTable.GetString122(), steelRisers },
            { StringTable.GetString116(), risers },
               { StringTable.GetString132(), treadSolid },
               { StringTable.GetString133(), riserSolid },
               { StringTable.GetString145(), finishBoth },
               { StringTable.GetString119(), riserFinishBoth },
               { StringTable.GetString148(), customFold } },
            () => OnControlChanged());

        // From here on control changes refresh. The first Refresh_ fills Value from the defaults.
        ready = true;
        Refresh_();
        LoadPresetList();
    }
    /// <summary>
    /// Adds thumbnail pictures to the first TabControl, drawn by DrawTreadSectionThumbnail. It
    /// needs the finished form.
    /// </summary>
    public void AttachInlinePreviews() =>
        FormTabPictures.AttachPictures(this, Controls.OfType<TabControl>().First(), 410,
            DrawTreadSectionThumbnail);

    /// <summary>
    /// Runs a preset action. The action sets presetInfo's text, and success only sets the colour
    /// afterwards. Any exception turns the info red, shows its message there and in a message box,
    /// and leaves the form open.
    /// </summary>
    void ApplyPresetNeutrally(Action apply)
    {
        try { apply(); presetInfo.ForeColor = Color.FromArgb(25, 90, 65); }
        catch (Exception ex)
        {
            presetInfo.ForeColor = Color.Firebrick;
            presetInfo.Text = ex.Message;
            MessageBox.Show(ex.Message, StringTable.GetString319());
        }
    }
    string SelectedPresetName()
    {
        // Throws when nothing is selected. ApplyPresetNeutrally turns that into a message.
        if (presetList.SelectedItem is not string name) throw new ArgumentException(StringTable.GetString320());
        return name;
    }
    /// <summary>
    /// Rebuilds the combo from the store's names. When `selected` is given, the first entry
    /// matching it without regard to case is selected; otherwise nothing is selected. Store
    /// failures are written to presetInfo instead of being thrown.
    /// </summary>
    void LoadPresetList(string selected = null)
    {
        try
        {
            List<string> names = TreadPresetStore.Names();
            presetList.Items.Clear();
            foreach (var n in names) presetList.Items.Add(n);
            if (selected != null)
                for (int i = 0; i < presetList.Items.Count; i++)
                    if (string.Equals((string)presetList.Items[i], selected, StringComparison.OrdinalIgnoreCase))
                    { presetList.SelectedIndex = i; break; }
            if (names.Count == 0) presetInfo.Text = StringTable.GetString321();
        }
        catch (Exception ex) { presetInfo.ForeColor = Color.Firebrick; presetInfo.Text = StringTable.GetString322() + ex.Message; }
    }
    /// <summary>
    /// Works in two phases. First every attribute is converted and range-checked into `loaded`, so
    /// a bad preset throws before any control changes. Only then are the controls and Value set,
    /// with `ready` lowered, and one Refresh_ follows. The panel's current cleat values are read
    /// into Value first, so the reflection writes below land on top of them.
    /// </summary>
    void LoadSelectedPreset()
    {
        cleatPanel.Read(Value);
        string name = SelectedPresetName();
        XElement saved = TreadPresetStore.Load(name);
        Dictionary<string, object> loaded = new();
        foreach (string key in TreadPresetStore.Keys)
        {
            if (key == StringTable.GetString138()) continue;
            XAttribute attribute = saved.Attribute(key);
            // When either riser gap attribute is missing, the single attribute under the other key
            // is used for both gaps.
            if (attribute == null && (key == StringTable.GetString74() || key == StringTable.GetString125())) attribute = saved.Attribute(StringTable.GetString75());
            if (attribute == null)
            {
                // Riser, tray-extra and cleat keys may be absent and keep their current values.
                // Any other missing key rejects the whole preset.
                if (TreadPresetStore.RiserKeys.Contains(key) || TrayModel.ExtraKeys.Contains(key) || SelleTra.CleatConfig.Keys.Contains(key)) continue;
                throw new ArgumentException(StringTable.GetString323() + key + StringTable.GetString324());
            }
            FieldInfo f = typeof(Settings).GetField(key);
            // Text is parsed with the invariant culture into the Settings field's own type, so
            // "1.5" reads the same on any locale.
            object v = Convert.ChangeType(attribute.Value, f.FieldType, System.Globalization.CultureInfo.InvariantCulture);
            if (fields.ContainsKey(key))
            {
                decimal d = Convert.ToDecimal(v);
                // Checked against the control's range, because writing an out-of-range value to a
                // NumericUpDown would throw halfway through loading. A count field limited to
                // 1..500 rejects "600", for example.
                if (d < fields[key].Minimum || d > fields[key].Maximum)
                    throw new ArgumentException(StringTable.GetString325() + key + StringTable.GetString324());
            }
            loaded.Add(key, v);
        }

        // Controls are set without refreshing. The single Refresh_ comes after Value is complete.
        ready = false;
        foreach (KeyValuePair<string, object> kv in loaded)
            if (fields.ContainsKey(kv.Key)) fields[kv.Key].Value = Convert.ToDecimal(kv.Value);
        steel.Checked = (bool)loaded[StringTable.GetString144()];
        // The optional keys are checked with ContainsKey, so a missing value leaves that checkbox
        // as it is.
        if (loaded.ContainsKey(StringTable.GetString132())) treadSolid.Checked = (bool)loaded[StringTable.GetString132()];
        if (loaded.ContainsKey(StringTable.GetString133())) riserSolid.Checked = (bool)loaded[StringTable.GetString133()];
        finishBoth.Checked = (bool)loaded[StringTable.GetString145()];
        steelBoth.Checked = (bool)loaded[StringTable.GetString146()];
        if (loaded.ContainsKey(StringTable.GetString116())) risers.Checked = (bool)loaded[StringTable.GetString116()];
        if (loaded.ContainsKey(StringTable.GetString119())) riserFinishBoth.Checked = (bool)loaded[StringTable.GetString119()];
        if (loaded.ContainsKey(StringTable.GetString120())) firstRiser.Checked = (bool)loaded[StringTable.GetString120()];
        if (loaded.ContainsKey(StringTable.GetString121())) lastRiser.Checked = (bool)loaded[StringTable.GetString121()];
        if (loaded.ContainsKey(StringTable.GetString122())) steelRisers.Checked = (bool)loaded[StringTable.GetString122()];
        if (loaded.ContainsKey(StringTable.GetString124())) riserSteelBoth.Checked = (bool)loaded[StringTable.GetString124()];
        // Every loaded value is also written straight into Value, including keys that have no
        // control.
        foreach (KeyValuePair<string, object> kv in loaded) typeof(Settings).GetField(kv.Key).SetValue(Value, kv.Value);
        // Only a preset carrying this key changes the structure mode. The rule matches
        // LoadSettings: type 2 is kept only outside survey mode.
        if (loaded.ContainsKey(StringTable.GetString134()))
        { nonConcreteType = surveyPlan is null && Value.StructureType == 2 ? 2 : 0; concrete.Checked = Value.StructureType == 1; }
        cleatPanel.Load(Value);
        SyncFoldingControls();
        if (options != null) options.Load(Value);
        // A preset without this key turns NoTreadFinishes off, instead of keeping the form's
        // earlier value.
        if (!loaded.ContainsKey(StringTable.GetString326())) Value.NoTreadFinishes = false;
        ParameterPanel.LoadAttached(this, Value);
        ready = true;
        Refresh_();
        // The confirmation text differs when any riser key was absent from the preset.
        presetInfo.Text = StringTable.GetString327() + name + StringTable.GetString328() + (TreadPresetStore.RiserKeys.Any(k => saved.Attribute(k) == null) ? StringTable.GetString330() : StringTable.GetString329());
    }
    /// <summary>
    /// Reads the controls into Value before saving, so the preset stores what is on screen. The
    /// name comes from the selection or from a new-name dialog; a cancelled dialog returns null and
    /// nothing is saved. The list is then reloaded with the saved name selected.
    /// </summary>
    void SaveSelectedPreset(bool useSelected)
    {
        Readout();
        string name = useSelected ? SelectedPresetName() : CaptureNewPresetName();
        if (name == null) return;
        TreadPresetStore.Save(name, Value, useSelected); LoadPresetList(name);
        presetInfo.Text = (useSelected ? StringTable.GetString332() : StringTable.GetString331()) + name + StringTable.GetString328();
    }
    /// <summary>
    /// A modal name prompt that is disposed on return. OK returns the trimmed text, up to 80
    /// characters; Cancel or closing returns null.
    /// </summary>
    string CaptureNewPresetName()
    {
        using Form dialog = new();
        dialog.Text = StringTable.GetString333();
        dialog.ClientSize = new Size(440, 155);
        dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.MinimizeBox = dialog.MaximizeBox = false;
        dialog.Font = this.Font;
        dialog.Controls.Add(new Label { Text = StringTable.GetString334(), Location = new Point(18, 18), AutoSize = true });
        TextBox text = new() { Location = new Point(18, 48), Size = new Size(402, 30), MaxLength = 80 };
        dialog.Controls.Add(text);
        Button save = new() { Text = StringTable.GetString335(), Location = new Point(226, 104), Size = new Size(90, 32), DialogResult = DialogResult.OK };
        Button cancel = new() { Text = StringTable.GetString318(), Location = new Point(328, 104), Size = new Size(90, 32), DialogResult = DialogResult.Cancel };
        dialog.Controls.Add(save); dialog.Controls.Add(cancel);
        dialog.AcceptButton = save; dialog.CancelButton = cancel;
        return dialog.ShowDialog(this) == DialogResult.OK ? text.Text.Trim() : null;
    }
    /// <summary>
    /// Pushes a whole Settings object into the controls with `ready` lowered, then refreshes once.
    /// That refresh reads the controls back into Value, so Value ends up matching what the controls
    /// hold. The fold values are copied into Value before SyncFoldingControls because it reads
    /// Value, not `settings`.
    /// </summary>
    public void LoadSettings(Settings settings)
    {
        ready = false;
        bullnoseLayout.SelectedIndex = settings.BullnoseLayout;
        bullnoseSide.SelectedIndex = settings.BullnoseSide;
        bullnoseWrap.SelectedIndex = settings.BullnoseWrapSide;
        Value.SquareWinders = settings.SquareWinders;
        if (options != null) options.Load(settings);
        cleatPanel.Load(settings);
        Value.FoldMode = settings.FoldMode;
        Value.CustomFolding = settings.CustomFolding;
        Value.CustomFoldRadius = settings.CustomFoldRadius;
        SyncFoldingControls();
        foreach (KeyValuePair<string, NumericUpDown> kv in fields)
        {
            // Each field's value is read by reflection from the Settings field named by its key. A
            // value outside the control's range throws.
            decimal value = Convert.ToDecimal(typeof(Settings).GetField(kv.Key).GetValue(settings));
            // Only the field that Readout copies into Value.Radius widens its maximum to fit, so a
            // stored 150000 raises the maximum to 150000.
            if (kv.Key == StringTable.GetString176() && value > kv.Value.Maximum)
                kv.Value.Maximum = value;
            kv.Value.Value = value;
        }
        radiusMode.SelectedIndex = settings.RadiusIsOuter ? 1 : 0;
        fflTread.Checked = settings.IncludeFFLTread;
        cw.Checked = settings.CW;
        // Structure type 2 is kept only outside survey mode; any other non-concrete type becomes
        // 0.
        nonConcreteType = surveyPlan is null && settings.StructureType == 2 ? 2 : 0;
        concrete.Checked = settings.StructureType == 1;
        steel.Checked = settings.IncludeSteel;
        treadSolid.Checked = settings.FinishedTreadSolid;
        riserSolid.Checked = settings.FinishedRiserSolid;
        finishBoth.Checked = settings.FinishBoth;
        steelBoth.Checked = settings.SteelBoth;
        risers.Checked = settings.IncludeRisers;
        firstRiser.Checked = settings.FirstRiser;
        lastRiser.Checked = settings.LastRiser;
        riserFinishBoth.Checked = settings.RiserFinishBoth;
        steelRisers.Checked = settings.IncludeSteelRisers;
        riserSteelBoth.Checked = settings.RiserSteelBoth;
        sInner.Checked = settings.SInnerEnabled;
        sOuter.Checked = settings.SOuterEnabled;
        sInnerPosition.SelectedIndex = settings.SInnerPosition;
        sOuterPosition.SelectedIndex = settings.SOuterPosition;
        hInner.Checked = settings.HInnerEnabled;
        hOuter.Checked = settings.HOuterEnabled;
        hInnerSide.SelectedIndex = settings.HInnerOutward ? 1 : 0;
        hOuterSide.SelectedIndex = settings.HOuterOutward ? 1 : 0;
        ParameterPanel.LoadAttached(this, settings);
        ready = true;
        Refresh_();
    }

    private void AddHeading(TabPage p, string text, int y) =>
        p.Controls.Add(new Label { Text = text, Location = new Point(18, y), Size = new Size(410, 30), Font = new Font(StringTable.GetString193(), 12, FontStyle.Bold), ForeColor = Color.FromArgb(25, 65, 80) });
    /// <summary>
    /// Registers a labelled NumericUpDown under `key`; a duplicate key throws in Dictionary.Add.
    /// The label sits 5 pixels lower than the box, and AttachSurvey finds labels by that offset.
    /// Decimal places of 0 give an increment of 1; others step by 5. Each value change calls
    /// OnControlChanged.
    /// </summary>
    private void AddField(TabPage p, string key, string label, decimal val, double min, double max, int y, int dp = 2)
    {
        Label l = new() { Text = label, Location = new Point(18, y + 5), Size = new Size(290, 27) };
        p.Controls.Add(l);
        NumericUpDown n = new()
        { Name = key, Minimum = (decimal)min, Maximum = (decimal)max, Value = val, DecimalPlaces = dp, Increment = dp == 0 ? 1 : 5, ThousandsSeparator = true, Location = new Point(310, y), Size = new Size(120, 29) };
        fields.Add(key, n);
        p.Controls.Add(n);
        n.ValueChanged += (_, _) => OnControlChanged();
    }
    private void AddNote(TabPage p, string text, int y) =>
        p.Controls.Add(new Label { Text = text, Location = new Point(18, y), Size = new Size(420, 170), ForeColor = Color.FromArgb(65, 75, 90) });
    /// <summary>
    /// Throws KeyNotFoundException for a key that AddField never registered.
    /// </summary>
    private double NumberValue(string key) => (double)fields[key].Value;

    /// <summary>
    /// Copies every control into Value and derives the dependent geometry. Some bullnose enabled
    /// states are set here as well. Survey overrides come next, then attached parameters,
    /// normalisation and flag resets. It ends by handing the finished Value to the cleat panel.
    /// </summary>
    private void Readout()
    {
        Value.BullnoseLayout = bullnoseLayout.SelectedIndex;
        Value.BullnoseRearAdjustment = NumberValue(StringTable.GetString217());
        // The three shape fields and the wrap combo apply only to bullnose layout 1, and the rear
        // adjustment only to layout 0.
        foreach (string k in new[] { StringTable.GetString219(), StringTable.GetString221(), StringTable.GetString223() }) fields[k].Enabled = Value.BullnoseLayout == 1;
        bullnoseWrap.Enabled = Value.BullnoseLayout == 1;
        fields[StringTable.GetString217()].Enabled = Value.BullnoseLayout == 0;
        Value.BullnoseSide = bullnoseSide.SelectedIndex;
        Value.BullnoseWrapSide = bullnoseWrap.SelectedIndex;
        // Copies these four fields by name through reflection, converting each double to the
        // Settings field's type.
        foreach (string key in new[] {
            StringTable.GetString210(),
            StringTable.GetString219(),
            StringTable.GetString221(),
            StringTable.GetString223() })
            typeof(Settings).GetField(key).SetValue(Value,
                Convert.ChangeType(NumberValue(key), typeof(Settings).GetField(key).FieldType));
        Value.StructureType = concrete.Checked ? 1 : nonConcreteType;
        Value.ConcreteWaist = NumberValue(StringTable.GetString135());
        Value.ConcreteLandingWaist = NumberValue(StringTable.GetString136());
        Value.ConcreteJunctionRadius = NumberValue(StringTable.GetString137());
        if (options != null) options.Read(Value);
        cleatPanel.Read(Value);
        Value.IncludeFFLTread = fflTread.Checked;
        Value.FFLGoing = NumberValue(StringTable.GetString185());
        Value.StraightBefore = (int)NumberValue(StringTable.GetString181());
        Value.StraightAfter = (int)NumberValue(StringTable.GetString182());
        Value.BeforeGoing = NumberValue(StringTable.GetString183());
        Value.AfterGoing = NumberValue(StringTable.GetString184());
        Value.ExtraInnerOffset = NumberValue(StringTable.GetString295());
        Value.ExtraOuterOffset = NumberValue(StringTable.GetString297());
        Value.SInnerWidth = NumberValue(StringTable.GetString281());
        Value.SOuterWidth = NumberValue(StringTable.GetString289());
        Value.SInnerOffset = NumberValue(StringTable.GetString283());
        Value.SOuterOffset = NumberValue(StringTable.GetString291());
        Value.SInnerEnabled = sInner.Checked;
        Value.SOuterEnabled = sOuter.Checked;
        Value.SInnerPosition = sInnerPosition.SelectedIndex;
        Value.SOuterPosition = sOuterPosition.SelectedIndex;
        Value.Radius = NumberValue(StringTable.GetString176());
        Value.Width = NumberValue(StringTable.GetString177());
        Value.RadiusIsOuter = radiusMode.SelectedIndex == 1;
        // With the radius as inner edge, Radius 500 and Width 1000 give Inner 500, Outer 1500 and
        // Check 1000. Treated as outer edge, the same numbers give Inner -500, which Validate
        // rejects.
        Value.Inner = Value.RadiusIsOuter ? Value.Radius - Value.Width : Value.Radius;
        Value.Outer = Value.RadiusIsOuter ? Value.Radius : Value.Radius + Value.Width;
        Value.Sweep = NumberValue(StringTable.GetString178());
        Value.Count = (int)NumberValue(StringTable.GetString179());
        Value.Height = NumberValue(StringTable.GetString202());
        Value.Start = NumberValue(StringTable.GetString180());
        Value.Base = NumberValue(StringTable.GetString205());
        Value.Check = (Value.Inner + Value.Outer) / 2;
        // Front is always 0; the tread's rear set-in comes from Back.
        Value.Front = 0;
        Value.Back = NumberValue(StringTable.GetString139());
        Value.Finish = NumberValue(StringTable.GetString140());
        Value.Steel = NumberValue(StringTable.GetString141());
        // Runs after Value.Steel is set, because an unticked custom fold copies the thickness into
        // the radius control and the allowance is computed from the current Value.
        FoldingControlsChanged();
        Value.SFront = NumberValue(StringTable.GetString142());
        Value.SBack = NumberValue(StringTable.GetString143());
        Value.CW = cw.Checked;
        // Steel treads and steel risers are included only for structure type 0, even when their
        // boxes are ticked.
        Value.IncludeSteel = Value.StructureType == 0 && steel.Checked;
        Value.FinishedTreadSolid = treadSolid.Checked;
        Value.FinishedRiserSolid = riserSolid.Checked;
        Value.FinishBoth = finishBoth.Checked;
        Value.SteelBoth = steelBoth.Checked;
        Value.IncludeRisers = risers.Checked;
        Value.FirstRiser = firstRiser.Checked;
        Value.LastRiser = lastRiser.Checked;
        Value.RiserSetback = NumberValue(StringTable.GetString117());
        Value.RiserFinishDepth = NumberValue(StringTable.GetString118());
        Value.RiserSteelThickness = NumberValue(StringTable.GetString123());
        Value.RiserTopGap = NumberValue(StringTable.GetString74());
        Value.RiserBottomGap = NumberValue(StringTable.GetString125());
        Value.RiserFinishBoth = riserFinishBoth.Checked;
        Value.IncludeSteelRisers = Value.StructureType == 0 && steelRisers.Checked;
        Value.RiserSteelBoth = riserSteelBoth.Checked;
        Value.HInnerEnabled = hInner.Checked; Value.HOuterEnabled = hOuter.Checked;
        Value.HInnerOutward = hInnerSide.SelectedIndex == 1; Value.HOuterOutward = hOuterSide.SelectedIndex == 1;
        Value.HInnerOffset = NumberValue(StringTable.GetString173());
        Value.HOuterOffset = NumberValue(StringTable.GetString172());
        if (surveyPlan is not null)
        {
            // The survey's count includes the FFL tread, so 16 surveyed treads with the FFL tread
            // included give Count 15. Direction comes from the survey, and square winders and
            // cleats are turned off.
            Value.Count = surveyPlan.Count - (Value.IncludeFFLTread ? 1 : 0);
            Value.CW = surveyPlan.Clockwise;
            Value.SquareWinders = false;
            Value.IncludeCleats = false;
            // With Levels, the selected structural top remains the dominant FFL.
            if (surveyPlan.HasLevels && Value.IncludeFFLTread)
                Value.Height = surveyPlan.ComputeTopHeight(Value) - Value.Base;
        }
        // These run last, so attached parameters, normalisation and flag resets all see the fully
        // populated Value.
        ParameterPanel.SaveAttached(this, Value);
        SelleTra.StairOptions.Normalize(Value);
        FieldFlagResetter.ResetFlags(Value);
        cleatPanel.Context(Value);
    }

    /// <summary>
    /// Throws ArgumentException with a user-facing message on the first problem it finds; its
    /// callers catch it and show the message. Survey mode rejects bullnose treads and then hands
    /// the rest to the survey's own check. Otherwise the stair is laid out and checked, and sample
    /// tread outlines are built and disposed at once, only so that the geometry code can throw.
    /// </summary>
    private new void Validate()
    {
        if (surveyPlan is not null && Value.BullnoseCount > 0)
            throw new ArgumentException(StringTable.GetString336());
        SelleTra.BullnoseTreads.Validate(Value, Value.StraightBefore);
        if (surveyPlan is not null) { surveyPlan.Validate(Value); return; }
        if (Value.StructureType == 1 && Value.ConcreteWaist <= 0)
            throw new ArgumentException(StringTable.GetString337());
        StairSteelBuilder.ValidateSteelSettings(Value);
        StairCommands.Layout(Value, Point3d.Origin);
        if (Value.Inner <= 0) throw new ArgumentException(StringTable.GetString338());
        StairCommands.ValidateStringers(Value);
        StairCommands.ValidateHandrails(Value);
        StairCommands.ValidateRisers(Value);
        if (Value.Outer <= Value.Inner) throw new ArgumentException(StringTable.GetString339());
        if (Value.Check < Value.Inner || Value.Check > Value.Outer)
            throw new ArgumentException(StringTable.GetString340());
        // Samples the first tread, the first curved tread, the last tread and, when present, the
        // FFL tread. Count 15 with StraightBefore 3 and the FFL tread gives {0, 3, 14, 15}.
        // Distinct drops repeats, so StraightBefore 0 gives {0, 14, 15}.
        var sample = new[] { 0, Value.StraightBefore, Value.Count - 1, Value.Count - 1 + (Value.IncludeFFLTread ? 1 : 0) }.Distinct();
        foreach (int i in sample) {
            using (StairCommands.Outline(Value, i, Value.Front, Value.Back, 0, Point3d.Origin, StringTable.GetString47(), double.NaN, double.NaN)) { }
            if (Value.IncludeSteel)
            {
                using (StairCommands.SteelOutline(Value, i, Value.Front + Value.SFront, Value.Back - Value.SBack, 0, Point3d.Origin)) { }
            }
        }
    }

    /// <summary>
    /// Has the EventHandler signature, so it can be wired directly to events and also called with
    /// no arguments.
    /// </summary>
    private void OnControlChanged(object sender = null, EventArgs e = null) { if (ready) Refresh_(); }

    /// <summary>
    /// The central update. It reads out, sets enabled states, fills the summary and info texts,
    /// validates, and repaints. Survey mode takes its own branch and returns early.
    /// </summary>
    private void Refresh_()
    {
        Readout();
        UpdateStructureMode();
        UpdateControlStates();
        if (surveyPlan is not null)
        {
            if (surveyPlan.AddsFrontBuildUp) fields[StringTable.GetString117()].Enabled = false;
            fields[StringTable.GetString185()].Enabled = false;
            // With levels and the FFL tread included, the height is computed by Readout, so the
            // field is locked and shows that result.
            fields[StringTable.GetString202()].Enabled = !surveyPlan.HasLevels || !Value.IncludeFFLTread;
            if (!fields[StringTable.GetString202()].Enabled)
            {
                NumericUpDown heightField = fields[StringTable.GetString202()];
                decimal value = (decimal)Value.Height;
                // The field is updated only when the computed height fits its range and differs.
                // `ready` is lowered so the write does not start a nested refresh.
                if (value >= heightField.Minimum && value <= heightField.Maximum && heightField.Value != value)
                {
                    bool setting = ready; ready = false;
                    heightField.Value = value; ready = setting;
                }
            }
            radiusInfo.Text = surveyPlan.HasLevels ? StringTable.GetString342() : StringTable.GetString341();
            handrailInfo.Text = StringTable.GetString343();
            summary.ForeColor = Color.FromArgb(25, 65, 80);
            summary.Text = surveyPlan.Count.ToString() + StringTable.GetString344() + Environment.NewLine
                + StringTable.GetString345() + Value.Height.ToString(StringTable.GetString346()) + StringTable.GetString347();
            try { Validate(); }
            catch (Exception ex) { summary.Text = ex.Message; summary.ForeColor = Color.Firebrick; }
            picture.Invalidate();
            handrailDiagram.Invalidate();
            preview.Invalidate();
            return;
        }
        // Normal mode: the radius info shows inner, outer and check radii, and the FFL going field
        // follows its checkbox.
        radiusInfo.Text = string.Format(StringTable.GetString348(), Value.Inner, Value.Outer, Value.Check);
        fields[StringTable.GetString185()].Enabled = fflTread.Checked;
        double angle = StairCommands.TreadAngle(Value);
        handrailInfo.Text = string.Format(StringTable.GetString349(),
            hInner.Checked ? string.Format(StringTable.GetString351(), StairCommands.HandrailRadius(Value, true), StairCommands.HandrailRadius(Value, true) * angle) : StringTable.GetString350(),
            hOuter.Checked ? string.Format(StringTable.GetString351(), StairCommands.HandrailRadius(Value, false), StairCommands.HandrailRadius(Value, false) * angle) : StringTable.GetString350());
        try { StairCommands.ValidateStringers(Value); StairCommands.ValidateHandrails(Value); handrailInfo.ForeColor = Color.FromArgb(25, 65, 80); }
        catch (Exception ex) { handrailInfo.Text = ex.Message; handrailInfo.ForeColor = Color.Firebrick; }
        handrailDiagram.Invalidate();
        if (referencePreview == 2) picture.Invalidate();
        double a = StairCommands.TreadAngle(Value);
        // Fills the summary with width, tread count, rise count (Count + 1), rise height, tread
        // angle in degrees, goings at the inner, mid, outer and check radii, and the chord
        // 2·Check·sin(a/2). Height 2800 with Count 15 gives 16 rises of 175. Check 1000 with a =
        // 0.2 rad gives a going of 200 and a chord of about 199.67.
        summary.Text =
            string.Format(StringTable.GetString352(),
                Value.Outer - Value.Inner, Value.Count + (Value.IncludeFFLTread ? 1 : 0), Value.Count + 1, Value.Height / (Value.Count + 1),
                StairCommands.TreadAngle(Value) * 180 / Math.PI, Value.Inner * a, (Value.Inner + Value.Outer) * .5 * a, Value.Outer * a, Value.Check * a,
                2 * Value.Check * Math.Sin(a / 2));
        summary.Text += StringTable.GetString353() + Value.StraightBefore + StringTable.GetCachedString354() + Value.StraightAfter + StringTable.GetCachedString355()
            + Value.BeforeGoing + StringTable.GetCachedString354() + Value.AfterGoing + StringTable.GetString347();
        // A validation failure replaces the whole summary with the error in red.
        try { Validate(); summary.ForeColor = Color.FromArgb(25, 65, 80); }
        catch (Exception ex) { summary.Text = ex.Message; summary.ForeColor = Color.Firebrick; }
        // On the stringer and handrail tabs the summary becomes fixed guidance text instead,
        // whatever the validation result.
        if (referencePreview > 0)
        {
            bool treads = referencePreview == 1;
            summary.Text = treads
                ? StringTable.GetCachedString357()
                : StringTable.GetCachedString356();
        }
        SelleTra.StairOptions.Emphasize(summary);
        picture.Invalidate();
        preview.Invalidate();
    }

    /// <summary>
    /// Enables controls from the current checkboxes and Value. In survey mode the steel state is
    /// read from Value, where Readout has already applied the structure-type rule.
    /// </summary>
    void UpdateControlStates()
    {
        hInnerSide.Enabled = fields[StringTable.GetString173()].Enabled = hInner.Checked;
        hOuterSide.Enabled = fields[StringTable.GetString172()].Enabled = hOuter.Checked;
        bool steelOn = surveyPlan == null ? steel.Checked : Value.IncludeSteel;
        bool steelRisersOn = surveyPlan == null ? steelRisers.Checked : Value.IncludeSteelRisers;
        fields[StringTable.GetString142()].Enabled = fields[StringTable.GetString143()].Enabled = steelOn;
        steelBoth.Enabled = steelOn;
        // In normal mode the steel thickness field matters when tread steel is drawn on both faces
        // or steel risers are on.
        fields[StringTable.GetString141()].Enabled = surveyPlan != null
            ? Value.IncludeSteel || Value.IncludeSteelRisers
            : steel.Checked && steelBoth.Checked || steelRisers.Checked;
        // The riser setback and depth apply when either finish risers or steel risers are on.
        bool risersOn = Value.IncludeRisers | steelRisersOn;
        fields[StringTable.GetString117()].Enabled = fields[StringTable.GetString118()].Enabled = risersOn;
        firstRiser.Enabled = lastRiser.Enabled = risersOn;
        riserFinishBoth.Enabled = riserSolid.Enabled = Value.IncludeRisers;
        riserSteelBoth.Enabled = steelRisersOn;
        // The riser steel thickness field is enabled only with steel risers drawn on both faces.
        fields[StringTable.GetString123()].Enabled = steelRisersOn && riserSteelBoth.Checked;
        fields[StringTable.GetString74()].Enabled = fields[StringTable.GetString125()].Enabled = steelRisersOn;
    }

    /// <summary>
    /// Unticking the FFL tread in a survey with levels can leave the height at the level-driven
    /// top. If the field is at or below that top rise (within 0.01), it is reset from the survey's
    /// default height. With the top at 3000, the base field and survey base at 0, and a default
    /// height of 2800, the new height is 3000 + 2800 - 3000 = 2800, clamped to the field's range. A
    /// refresh follows in every case.
    /// </summary>
    private void fflTread_CheckedChanged(object sender, EventArgs e)
    {
        if (!ready) return;
        if (surveyPlan != null && surveyPlan.HasLevels && !fflTread.Checked)
        {
            double topRise = surveyPlan.ComputeTopHeight(Value) - NumberValue(StringTable.GetString205());
            NumericUpDown heightField = fields[StringTable.GetString202()];
            if (NumberValue(StringTable.GetString202()) <= topRise + 0.01)
            {
                decimal height = (decimal)(topRise + surveyPlan.DefaultHeight - (surveyPlan.ComputeTopHeight(Value) - surveyPlan.Base));
                ready = false;
                heightField.Value = Math.Min(heightField.Maximum, Math.Max(heightField.Minimum, height));
                ready = true;
            }
        }
        Refresh_();
    }

    /// <summary>
    /// Samples each polyline segment at 25 evenly spaced parameters, converts them to screen points
    /// with Y flipped, and closes the shape by repeating the first point.
    /// </summary>
    private void DrawOutline(Graphics g, Settings settings, int index, double front, double back, Pen pen, float left, float top, float scale)
    {
        using (Polyline outline = StairCommands.Outline(settings, index, front, back, 0, Point3d.Origin, StringTable.GetString47(), double.NaN, double.NaN))
        {
            var points = new List<PointF>();
            for (int i = 0; i < outline.NumberOfVertices; i++)
                for (int j = 0; j < 25; j++)
                {
                    Point3d p = outline.GetPointAtParameter(i + j / 25d);
                    points.Add(new PointF(left + (float)p.X * scale, top - (float)p.Y * scale));
                }
            points.Add(points[0]);
            g.DrawLines(pen, points.ToArray());
        }
    }

    /// <summary>
    /// The full preview tab. On a validation error it draws only the message. Otherwise the left
    /// 59% holds the plan and the rest holds an elevation, or the survey's own elevation in survey
    /// mode.
    /// </summary>
    private void preview_Paint(object sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.FromArgb(244, 247, 250));
        g.DrawString(StringTable.GetCachedString358(), Font, Brushes.DimGray, 16, 12);
        try { Validate(); }
        catch (Exception ex)
        {
            g.DrawString(ex.Message, Font, Brushes.Firebrick, 16, 55);
            return;
        }
        int width = preview.ClientSize.Width;
        int height = preview.ClientSize.Height;
        float split = width * 0.59f;
        DrawPreview(g, new RectangleF(20, 65, split - 40, height - 115));
        float left = split + 20;
        float right = width - 20;
        float top = 85;
        float bottom = height - 75;
        g.DrawString(StringTable.GetCachedString359(), Font, Brushes.DimGray, left, 48);
        if (surveyPlan != null)
        {
            surveyPlan.DrawElevation(g, new RectangleF(left, top, right - left, bottom - top), Value);
            return;
        }
        double going = Value.Check * StairCommands.TreadAngle(Value);
        var parts = StairCommands.Layout(Value, Point3d.Origin);
        double total = parts.Sum(part => part.Length);
        double run = 0;
        // The horizontal scale fits the summed lengths of all layout parts. The vertical scale
        // fits the height plus one finish and one steel thickness.
        float scaleX = (right - left) / (float)total;
        float scaleY = (bottom - top) / (float)(Value.Height + Value.Finish + Value.Steel);
        using (Pen treadPen = new(Color.SaddleBrown, 2f))
        using (Pen steelPen = new(Color.DarkOrange, 1.3f))
        {
            // Each tread line sits at (i+1)·Height/(Count+1). With Height 2800 and Count 15, tread
            // 0 is drawn at 175. The loop indexes parts[i] for every tread including the FFL
            // tread.
            for (int i = 0; i < Value.Count + (Value.IncludeFFLTread ? 1 : 0); i++)
            {
                float x0 = left + (float)run * scaleX;
                float x1 = left + (float)(run + parts[i].Length) * scaleX;
                run += parts[i].Length;
                double rise = (i + 1) * Value.Height / (Value.Count + 1);
                float y = bottom - (float)rise * scaleY;
                g.DrawLine(treadPen, x0, y, x1, y);
                if (Value.FinishBoth)
                    g.DrawLine(treadPen, x0, y + (float)Value.Finish * scaleY, x1, y + (float)Value.Finish * scaleY);
                if (Value.IncludeSteel)
                {
                    // The steel line extends past the tread by SFront at the front and SBack at
                    // the back, and hangs one finish thickness below it.
                    float steelLeft = x0 - (float)Value.SFront * scaleX;
                    float steelRight = x1 + (float)Value.SBack * scaleX;
                    float steelY = y + (float)Value.Finish * scaleY;
                    g.DrawLine(steelPen, steelLeft, steelY, steelRight, steelY);
                    if (Value.SteelBoth)
                        g.DrawLine(steelPen, steelLeft, steelY + (float)Value.Steel * scaleY, steelRight, steelY + (float)Value.Steel * scaleY);
                }
            }
        }
        // Draws risers 0..Count, skipping the first or last when that riser is switched off. The
        // run advances only for k < Count, because there is one more riser than tread.
        foreach (var set in RiserVisibleSets())
            using (Pen pen = new(set.Item2, 2f))
            {
                run = 0;
                for (int k = 0; k <= Value.Count; k++)
                {
                    double start = run;
                    if (k < Value.Count) run += parts[k].Length;
                    if (k == 0 && !Value.FirstRiser || k == Value.Count && !Value.LastRiser) continue;
                    Point3d[] p = set.Item3 ? StairCommands.SteelRiserPoints(Value, k, Point3d.Origin, set.Item1) :
                        StairCommands.RiserFacePoints(Value, k, Point3d.Origin, set.Item1, double.NaN, double.NaN);
                    // Riser end heights come from the first and third returned points, measured
                    // from Base.
                    double lowZ = p[0].Z - Value.Base;
                    double highZ = p[2].Z - Value.Base;
                    float x = left + (float)(start - Value.Front + Value.RiserSetback + set.Item1) * scaleX;
                    g.DrawLine(pen, x, bottom - (float)lowZ * scaleY, x, bottom - (float)highZ * scaleY);
                }
            }
        g.DrawLine(Pens.Gray, left, bottom, right, bottom);
        float ffl = bottom - (float)Value.Height * scaleY;
        g.DrawLine(Pens.Gray, left, ffl, right, ffl);
        g.DrawString(StringTable.GetCachedString360(), Font, Brushes.DimGray, left, ffl - 24);
        g.DrawString(StringTable.GetCachedString361(), Font, Brushes.DimGray, left, bottom + 8);
        g.DrawString(string.Format(StringTable.GetCachedString362(), Value.Count + (Value.IncludeFFLTread ? 1 : 0), Value.Count + 1, Value.Height / (Value.Count + 1), going),
            Font, Brushes.DimGray, left, height - 52);
        g.DrawString(StringTable.GetCachedString363(), Font, Brushes.DimGray, 16, height - 27);
    }

    /// <summary>
    /// Reads and validates before closing. A failure shows the message and keeps the dialog open.
    /// </summary>
    void ok_Click(object sender, EventArgs e)
    {
        try { Readout(); Validate(); DialogResult = DialogResult.OK; Close(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, StringTable.GetCachedString374()); }
    }

    /// <summary>
    /// Draws the thumbnail for one tab category. Stair profile, finish chart and stringer offsets
    /// each have their own drawer, and any other category gets the plan preview with a caption. The
    /// going is taken at the check radius, or is the survey's mean going in survey mode.
    /// </summary>
    private void DrawTreadSectionThumbnail(Graphics g, int w, int h, string mode)
    {
        double midGoing = surveyPlan == null ? Value.Check * StairCommands.TreadAngle(Value) : surveyPlan.MeanGoing;
        double below = Value.Height / (Value.Count + 1);
        string m = TextFormatting.GetCategoryName(mode);
        if (m == StringTable.GetCachedString375() || m == StringTable.GetCachedString376())
        {
            StairProfile.DrawStair(g, w, h, Font, Value, midGoing, below,
                m == StringTable.GetCachedString376(), PreviewRear, PreviewRiserSetback);
            return;
        }
        if (m == StringTable.GetCachedString377())
        {
            ChartRenderer.DrawChartFrame(g, new Rectangle(8, 8, w - 16, h - 16), Font, midGoing, below,
                PreviewRear, Value.Finish, Value.IncludeRisers, PreviewRiserSetback, Value.RiserFinishDepth);
            return;
        }
        if (m == StringTable.GetCachedString378())
        {
            // In stringer mode 1 the inner stringer is drawn at the mid radius and always shown,
            // and the outer one is hidden.
            SelleTra.OffsetSectionPreview.Draw(g, w, h, Font, true, Value.Inner, Value.Outer,
                Value.StringerMode == 1 ? (Value.Inner + Value.Outer) / 2 : StairCommands.StringerRadius(Value, true),
                StairCommands.StringerRadius(Value, false), Value.SInnerWidth,
                Value.SOuterWidth, Value.SInnerOffset, Value.SOuterOffset,
                Value.StringerMode == 1 || Value.SInnerEnabled, Value.StringerMode != 1 && Value.SOuterEnabled, null, null, 0, 0);
            return;
        }
        DrawPreview(g, new RectangleF(12, 35, w - 24, h - 65));
        g.DrawString(mode + StringTable.GetCachedString379(), Font, Brushes.DimGray, 10, 8);
    }
    /// <summary>
    /// In survey mode the setback and rear depth are resolved by the survey instead of being used
    /// as entered.
    /// </summary>
    private double PreviewRiserSetback =>
        surveyPlan != null ? surveyPlan.ResolveDepth(Value.RiserSetback) : Value.RiserSetback;
    private double PreviewRear =>
        surveyPlan != null ? surveyPlan.ComputeTreadDepth(Value.Back, Value.RiserFinishDepth) : Value.Back;
    /// <summary>
    /// Lists the riser lines to draw as (offset from the riser face, colour, is steel). Finish
    /// risers sit at 0 and, when both faces are drawn, at RiserFinishDepth. Steel starts at
    /// RiserFinishDepth and adds the thickness for a second face; depth 25 and thickness 6 give 25
    /// and 31.
    /// </summary>
    private List<Tuple<double, Color, bool>> RiserVisibleSets()
    {
        var sets = new List<Tuple<double, Color, bool>>();
        if (Value.IncludeRisers) {
            sets.Add(Tuple.Create(0.0, Color.SaddleBrown, false));
            if (Value.RiserFinishBoth) sets.Add(Tuple.Create(Value.RiserFinishDepth, Color.SaddleBrown, false));
        }
        if (Value.IncludeSteelRisers) {
            sets.Add(Tuple.Create(Value.RiserFinishDepth, Color.DarkOrange, true));
            if (Value.RiserSteelBoth) sets.Add(Tuple.Create(Value.RiserFinishDepth + Value.RiserSteelThickness, Color.DarkOrange, true));
        }
        return sets;
    }
    /// <summary>
    /// The largest radius any enabled element reaches: the outer edge, each stringer's centre plus
    /// half its width, and each handrail. It is never below 1. An outer edge of 1500 with an outer
    /// stringer at 1510 and width 10 gives 1515.
    /// </summary>
    private double PreviewRadius()
    {
        double extremity = Value.Outer;
        if (Value.SInnerEnabled) extremity = Math.Max(extremity, StairCommands.StringerRadius(Value, true) + Value.SInnerWidth / 2);
        if (Value.SOuterEnabled) extremity = Math.Max(extremity, StairCommands.StringerRadius(Value, false) + Value.SOuterWidth / 2);
        if (Value.HInnerEnabled) extremity = Math.Max(extremity, StairCommands.HandrailRadius(Value, true));
        if (Value.HOuterEnabled) extremity = Math.Max(extremity, StairCommands.HandrailRadius(Value, false));
        return Math.Max(1, extremity);
    }

    /// <summary>
    /// The plan drawing; survey mode hands it to the survey. Otherwise each curve is sampled at 65
    /// points in stair coordinates and disposed. Risers are added as straight lines, or as bullnose
    /// curves. The whole set is then scaled uniformly and centred in `area`.
    /// </summary>
    private void DrawPreview(Graphics g, RectangleF area)
    {
        if (surveyPlan != null) { surveyPlan.DrawPlan(g, area, Value); return; }
        var outlines = new List<Tuple<List<PointF>, Color>>();
        Action<Curve, Color> add = (c, color) =>
        {
            using (c)
            {
                var pts = new List<PointF>();
                for (int i = 0; i <= 64; i++)
                {
                    Point3d p = c.GetPointAtParameter(c.StartParam + (c.EndParam - c.StartParam) * i / 64);
                    pts.Add(new PointF((float)p.X, (float)p.Y));
                }
                outlines.Add(Tuple.Create(pts, color));
            }
        };
        for (int i = 0; i < Value.Count + (Value.IncludeFFLTread ? 1 : 0); i++)
        {
            if (Value.StringerMode == 1)
                add(StairCommands.ReferenceArc(Value, i, (Value.Inner + Value.Outer) / 2, 0, Point3d.Origin), Color.DarkOrange);
            add(StairCommands.Outline(Value, i, Value.Front, PreviewRear, 0, Point3d.Origin, StringTable.GetString47(), double.NaN, double.NaN), Color.SaddleBrown);
            if (Value.IncludeSteel)
            {
                // With hole drop enabled the steel outline uses the tray model's offsets instead
                // of SFront and SBack.
                double steelFront = TrayModel.IsHoleDropEnabled(Value) ? TrayModel.ComputeFrontOffset(Value, Value.Front) : Value.Front + Value.SFront;
                double steelRear = TrayModel.IsHoleDropEnabled(Value) ? TrayModel.ComputeRearOffset(Value, PreviewRear) : PreviewRear - Value.SBack;
                add(StairCommands.SteelOutline(Value, i, steelFront, steelRear, 0, Point3d.Origin), Color.DarkOrange);
            }
            if (SelleTra.BullnoseTreads.Active(Value, i))
                foreach (Polyline steelItem in SelleTra.BullnoseTreads.SteelPreview(Value, i, Point3d.Origin))
                    add(steelItem, Color.DarkOrange);
            foreach (bool inner in new[] { true, false })
            {
                if (inner ? (Value.SInnerEnabled) : (Value.SOuterEnabled))
                    add(StairCommands.ReferenceArc(Value, i, StairCommands.StringerRadius(Value, inner), 0, Point3d.Origin), Color.DarkOrange);
                if (inner ? (Value.HInnerEnabled) : (Value.HOuterEnabled))
                    add(StairCommands.ReferenceArc(Value, i, StairCommands.HandrailRadius(Value, inner), 0, Point3d.Origin),
                        inner ? Color.RoyalBlue : Color.Magenta);
            }
        }
        foreach (var set in RiserVisibleSets())
            for (int k = 0; k <= Value.Count; k++)
            {
                if (k == 0 && !Value.FirstRiser || k == Value.Count && !Value.LastRiser) continue;
                // Finish risers on bullnose treads follow the bullnose curve, set back by the
                // larger of the riser setback and the rounding offset, plus this set's offset.
                if (!set.Item3 && SelleTra.BullnoseTreads.Active(Value, k))
                    add(SelleTra.BullnoseTreads.Curve(Value, k, Point3d.Origin, 0,
                        Math.Max(Value.RiserSetback, SelleTra.TreadRounding.ReadOffset(Value)) + set.Item1, false), set.Item2);
                else
                {
                    Point3d[] p = set.Item3 ? StairCommands.SteelRiserPoints(Value, k, Point3d.Origin, set.Item1) :
                        StairCommands.RiserFacePoints(Value, k, Point3d.Origin, set.Item1, double.NaN, double.NaN);
                    outlines.Add(Tuple.Create(new List<PointF> {
                        new PointF((float)p[0].X,(float)p[0].Y),
                        new PointF((float)p[1].X,(float)p[1].Y) }, set.Item2));
                }
            }
        // Clockwise stairs are drawn with both coordinates negated, a half turn of the
        // anticlockwise plan.
        if (Value.CW)
            foreach (Tuple<List<PointF>, Color> tuple in outlines)
                for (int i = 0; i < tuple.Item1.Count; i++) { PointF q = tuple.Item1[i]; tuple.Item1[i] = new PointF(-q.X, -q.Y); }
        var points = outlines.SelectMany(tuple => tuple.Item1).ToList();
        float minX = points.Min(p => p.X), maxX = points.Max(p => p.X), minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
        // Extents below 1 are treated as 1, which avoids dividing by zero for a flat set of
        // points. The smaller ratio keeps the aspect, and Y is flipped for the screen.
        float scale = Math.Min(area.Width / Math.Max(1, maxX - minX), area.Height / Math.Max(1, maxY - minY));
        float cx = area.Left + area.Width / 2 - (minX + maxX) * scale / 2;
        float cy = area.Top + area.Height / 2 + (minY + maxY) * scale / 2;
        PointF T(PointF p) => new PointF(cx + p.X * scale, cy - p.Y * scale);
        foreach (Tuple<List<PointF>, Color> tuple in outlines)
            using (Pen pen = new(tuple.Item2, 1.5f)) g.DrawLines(pen, tuple.Item1.Select(T).ToArray());
    }
    private void handrailDiagram_Paint(object sender, PaintEventArgs e) =>
        DrawHandrailOffsets(e.Graphics, handrailDiagram.Width, handrailDiagram.Height);

    /// <summary>
    /// Draws the handrail offset section. The offsets passed are each rail radius minus the inner
    /// or outer edge, and a stringer is passed only when enabled.
    /// </summary>
    private void DrawHandrailOffsets(Graphics g, int w, int h)
    {
        SelleTra.OffsetSectionPreview.Draw(g, w, h, Font, false, Value.Inner, Value.Outer,
            StairCommands.HandrailRadius(Value, true),
            StairCommands.HandrailRadius(Value, false), 0, 0,
            StairCommands.HandrailRadius(Value, true) - Value.Inner,
            StairCommands.HandrailRadius(Value, false) - Value.Outer,
            Value.HInnerEnabled, Value.HOuterEnabled,
            Value.SInnerEnabled ? StairCommands.StringerRadius(Value, true) : default(double?),
            Value.SOuterEnabled ? StairCommands.StringerRadius(Value, false) : default(double?),
            Value.SInnerWidth, Value.SOuterWidth);
    }

    /// <summary>
    /// Draws the tread section on a 385 by 255 design canvas, scaled to the picture's real size, so
    /// a 770 by 510 picture doubles every coordinate. X runs along the going from the nosing at 0,
    /// and Y is height above the tread below. Validation errors replace the drawing.
    /// </summary>
    private void DrawTreadSection(Graphics g)
    {
        g.ScaleTransform(picture.Width / 385f, picture.Height / 255f);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.FromArgb(244, 247, 250));
        g.DrawString(StringTable.GetCachedString364(), Font, Brushes.DimGray, 10, 8);
        try { Validate(); }
        catch (Exception ex)
        {
            g.DrawString(ex.Message, Font, Brushes.Firebrick, new RectangleF(10, 44, 365, 180));
            return;
        }
        double going = surveyPlan == null ? Value.Check * StairCommands.TreadAngle(Value) : surveyPlan.MeanGoing;
        // The rise is the height over Count + 1 rises, or the first survey tread level above Base.
        double rise = surveyPlan == null ? Value.Height / (Value.Count + 1) : surveyPlan.GetTreadLevel(Value, 0) - Value.Base;
        if (finishSection)
        {
            ChartRenderer.DrawChartFrame(g, new Rectangle(10, 35, 365, 205), Font, going, rise, PreviewRear, Value.Finish,
                Value.IncludeRisers, PreviewRiserSetback, Value.RiserFinishDepth);
            return;
        }
        var lines = new List<Tuple<double, double, double, double, Color>>();
        lines.Add(Tuple.Create(0.0, rise, going - PreviewRear, rise, Color.SaddleBrown));
        if (Value.FinishBoth)
            lines.Add(Tuple.Create(0.0, rise - Value.Finish, going - PreviewRear, rise - Value.Finish, Color.SaddleBrown));
        if (Value.IncludeSteel)
        {
            double steelStart = -Value.SFront;
            double steelEnd = going - PreviewRear + Value.SBack;
            lines.Add(Tuple.Create(steelStart, rise - Value.Finish, steelEnd, rise - Value.Finish, Color.Firebrick));
            if (Value.SteelBoth)
                lines.Add(Tuple.Create(steelStart, rise - Value.Finish - Value.Steel, steelEnd, rise - Value.Finish - Value.Steel, Color.IndianRed));
        }
        foreach (var set in RiserVisibleSets())
        {
            double x = PreviewRiserSetback + set.Item1;
            // Steel risers start at FirstRiserAdjustment when AdjustFirstRiser is set, and at 0
            // otherwise. They stop below the finish, the steel and the top gap; finish risers stop
            // under the finish.
            double low = set.Item3 ? Value.AdjustFirstRiser ? Value.FirstRiserAdjustment : 0 : 0;
            double high = set.Item3 ? rise - Value.Finish - Value.Steel - Value.RiserTopGap : rise - Value.Finish;
            lines.Add(Tuple.Create(x, low, x, high, set.Item2));
        }
        // Pads the view by 12% of the going on each side. With a going of 250, x spans at least
        // -30 to 280, so scaleX is about 340/310.
        double minX = Math.Min(-going * 0.12, lines.Min(t => Math.Min(t.Item1, t.Item3)));
        double maxX = Math.Max(going * 1.12, lines.Max(t => Math.Max(t.Item1, t.Item3)));
        double minY = Math.Min(0, lines.Min(t => Math.Min(t.Item2, t.Item4)));
        double maxY = rise * 1.12;
        float scaleX = 340f / (float)(maxX - minX);
        float scaleY = 112f / (float)(maxY - minY);
        PointF ToCanvasPoint(double x, double y) =>
            new PointF(24f + (float)(x - minX) * scaleX, 192f - (float)(y - minY) * scaleY);
        using (Pen guide = new(Color.Gray, 1f))
        {
            guide.DashStyle = DashStyle.Dash;
            g.DrawLine(guide, ToCanvasPoint(0, minY), ToCanvasPoint(0, maxY));
            g.DrawLine(guide, ToCanvasPoint(going, minY), ToCanvasPoint(going, maxY));
        }
        g.DrawLine(Pens.Gray, ToCanvasPoint(-going * 0.1, 0), ToCanvasPoint(0, 0));
        if (Value.IncludeSteelRisers)
        {
            using (Pen steelGuide = new(Color.DarkOrange, 1f))
            {
                steelGuide.DashStyle = DashStyle.Dash;
                g.DrawLine(steelGuide, ToCanvasPoint(-going * 0.1, -Value.Finish),
                    ToCanvasPoint(PreviewRiserSetback + Value.RiserFinishDepth + 10, -Value.Finish));
                g.DrawLine(steelGuide, ToCanvasPoint(0, rise - Value.Finish - Value.Steel),
                    ToCanvasPoint(going * 0.45, rise - Value.Finish - Value.Steel));
            }
        }
        foreach (var line in lines)
            using (Pen pen = new(line.Item5, 2.4f))
                g.DrawLine(pen, ToCanvasPoint(line.Item1, line.Item2), ToCanvasPoint(line.Item3, line.Item4));
        g.DrawString(string.Format(StringTable.GetCachedString365(), PreviewRear, Value.Finish), Font, Brushes.DimGray, 10, 34);
        g.DrawString(string.Format(StringTable.GetCachedString366(), Value.SFront, Value.SBack), Font, Brushes.DimGray, 10, 54);
        g.DrawString(string.Format(StringTable.GetCachedString367(), Value.RiserTopGap, Value.RiserBottomGap), Font, Brushes.DimGray, 10, 211);
        g.DrawString(StringTable.GetCachedString368(), Font, Brushes.DimGray, 10, 233);
    }

    /// <summary>
    /// Paints the side picture, which shows whatever preview mode the selected tab calls for.
    /// </summary>
    private void picture_Paint(object sender, PaintEventArgs e) =>
        DrawShopPreview(e.Graphics);

    /// <summary>
    /// In priority order: the survey plan when neither the section nor a reference view is wanted;
    /// handrail offsets; a single centred stringer in stringer mode 1; stringer or handrail
    /// offsets; the tread section; and otherwise the validated plan.
    /// </summary>
    private void DrawShopPreview(Graphics g)
    {
        if (surveyPlan != null && !sectionPreview && referencePreview == 0)
        {
            g.Clear(Color.FromArgb(244, 247, 250));
            g.DrawString(StringTable.GetCachedString369(), Font, Brushes.DimGray, 10, 8);
            surveyPlan.DrawPlan(g, new RectangleF(12, 42, picture.Width - 24, picture.Height - 54), Value);
            return;
        }
        if (referencePreview == 2) { DrawHandrailOffsets(g, picture.Width, picture.Height); return; }
        if (referencePreview == 1 && Value.StringerMode == 1)
        {
            SelleTra.OffsetSectionPreview.Draw(g, picture.Width, picture.Height, Font, true,
                Value.Inner, Value.Outer, (Value.Inner + Value.Outer) / 2, Value.Outer,
                Value.SInnerWidth, 0, 0, 0, true, false, null, null, 0, 0);
            return;
        }
        if (referencePreview > 0)
        {
            bool treads = referencePreview == 1;
            SelleTra.OffsetSectionPreview.Draw(g, picture.Width, picture.Height, Font, treads,
                Value.Inner, Value.Outer,
                treads ? StairCommands.StringerRadius(Value, true) : StairCommands.HandrailRadius(Value, true),
                treads ? StairCommands.StringerRadius(Value, false) : StairCommands.HandrailRadius(Value, false),
                treads ? Value.SInnerWidth : 0, treads ? Value.SOuterWidth : 0,
                treads ? Value.SInnerOffset : StairCommands.HandrailRadius(Value, true) - Value.Inner,
                treads ? Value.SOuterOffset : StairCommands.HandrailRadius(Value, false) - Value.Outer,
                treads ? Value.SInnerEnabled : Value.HInnerEnabled,
                treads ? Value.SOuterEnabled : Value.HOuterEnabled, null, null, 0, 0);
            return;
        }
        if (sectionPreview) { DrawTreadSection(g); return; }
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.FromArgb(244, 247, 250));
        g.DrawString(StringTable.GetCachedString370(), Font, Brushes.DimGray, 10, 8);
        try
        {
            Validate(); DrawPreview(g, new RectangleF(12, 42, picture.Width - 24, picture.Height - 54));
        }
        catch (Exception ex) { g.DrawString(ex.Message, Font, Brushes.Firebrick, 10, 45); }
    }

    private void radiusMode_SelectedIndexChanged(object sender, EventArgs e) => RadiusModeChanged();
    /// <summary>
    /// Switching between an inner and an outer radius keeps the stair the same. The field gets the
    /// edge radius from the last Readout: Inner 500 with Width 1000 switched to outer writes 1500,
    /// and Readout then recovers Inner 500. A target below 0.01 restores the previous selection
    /// with `ready` lowered, so the handler does not run again.
    /// </summary>
    private void RadiusModeChanged()
    {
        if (!ready) return;
        ready = false;
        double diameter = radiusMode.SelectedIndex == 1 ? Value.Outer : Value.Inner;
        if (diameter < .01) { radiusMode.SelectedIndex = Value.RadiusIsOuter ? 1 : 0; ready = true; return; }
        fields[StringTable.GetString176()].Maximum = Math.Max(100000, Convert.ToDecimal(diameter));
        fields[StringTable.GetString176()].Value = Convert.ToDecimal(diameter);
        ready = true;
        Refresh_();
    }

    private void presetCapture_Click(object sender, EventArgs e) => ApplyPresetNeutrally(() => SaveSelectedPreset(false));
    private void presetLoad_Click(object sender, EventArgs e) => ApplyPresetNeutrally(LoadSelectedPreset);
    private void presetSave_Click(object sender, EventArgs e) => ApplyPresetNeutrally(() => SaveSelectedPreset(true));
    private void presetDelete_Click(object sender, EventArgs e) => ApplyPresetNeutrally(DeleteSelectedPreset);
    /// <summary>
    /// Asks for confirmation. Only OK deletes; the list is then reloaded with nothing selected.
    /// </summary>
    void DeleteSelectedPreset()
    {
        string name = SelectedPresetName();
        if (MessageBox.Show(StringTable.GetCachedString371() + name + StringTable.GetCachedString372(),
            StringTable.GetString319(), MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        TreadPresetStore.Delete(name); LoadPresetList();
        presetInfo.Text = StringTable.GetCachedString373();
    }
}
