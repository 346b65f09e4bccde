/*
 * Modal dialog that lists the *.infill files in one folder and filters them with a type drop-down
 * and a search box. It shows a details line and a delayed geometry preview for the selected entry.
 * Load rebuilds the type and entry lists and then calls SelectionChanged, which fills in cheap
 * details and starts a 150 ms timer whose Tick runs Preview. The loading flag stops the change
 * events raised during Load from re-entering Load or SelectionChanged. Callers read SaveRequested,
 * EditRequested and SelectedFile after the dialog closes with OK.
 */
namespace Stairs;

using System.IO;
using System.Windows.Forms;
using ZennoRix.Properties;

internal sealed class BrowserForm : Form
{
    private readonly string folder;
    private readonly ListBox entries = null!;
    private readonly TextBox search = null!;
    private readonly ComboBox filter = null!;
    private readonly Label details = null!;
    private readonly Button insert = null!;
    private readonly Button edit = null!;
    private readonly InfillLibraryPreviewControl preview;
    private readonly System.Windows.Forms.Timer previewTimer;
    /// <summary>
    /// True while Load repopulates the combo box and list; the handlers wired in the constructor
    /// check it so the events those changes raise do nothing.
    /// </summary>
    private bool loading;

    /// <summary>
    /// Set only just before the dialog closes with OK: SaveRequested by the save button,
    /// EditRequested together with SelectedFile by EditEntry, and SelectedFile alone by Insert.
    /// </summary>
    public bool SaveRequested { get; private set; }
    public bool EditRequested { get; private set; }
    public string? SelectedFile { get; private set; }

    public BrowserForm(string infillFolder)
    {
        folder = infillFolder;
        Text = Resources.InfillLibraryTitle;
        Font = new System.Drawing.Font(Resources.InfillDialogFont, 10F);
        ClientSize = new System.Drawing.Size(1000, 680); MinimumSize = new System.Drawing.Size(820, 590);
        StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;
        // Five rows: filters, the list and preview split, the details label, the read-only folder
        // path, and the buttons; only the second row stretches.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 1, RowCount = 5 };
        root.ColumnStyles.Add(new(SizeType.Percent, 100F));
        root.RowStyles.Add(new(SizeType.Absolute, 82F)); root.RowStyles.Add(new(SizeType.Percent, 100F));
        root.RowStyles.Add(new(SizeType.Absolute, 92F)); root.RowStyles.Add(new(SizeType.Absolute, 33F)); root.RowStyles.Add(new(SizeType.Absolute, 48F));
        Controls.Add(root);

        var filters = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        filters.ColumnStyles.Add(new(SizeType.Absolute, 65F)); filters.ColumnStyles.Add(new(SizeType.Percent, 100F));
        filters.RowStyles.Add(new(SizeType.Percent, 50F)); filters.RowStyles.Add(new(SizeType.Percent, 50F));
        filters.Controls.Add(new Label { Text = Resources.InfillSearchLabel, AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        filters.Controls.Add(new Label { Text = Resources.InfillTypeLabel, AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        search = new TextBox { Dock = DockStyle.Fill, MaxLength = 150 }; filter = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        filters.Controls.Add(search, 1, 0); filters.Controls.Add(filter, 1, 1); root.Controls.Add(filters, 0, 0);

        var split = new SplitContainer { Size = new System.Drawing.Size(960, 350), Dock = DockStyle.Fill, SplitterDistance = 300, Panel1MinSize = 180, Panel2MinSize = 250 };
        entries = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
        preview = new() { Dock = DockStyle.Fill, Font = Font };
        split.Panel1.Controls.Add(entries); split.Panel2.Controls.Add(preview); root.Controls.Add(split, 0, 1);
        details = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, Padding = new Padding(3, 7, 3, 0) }; root.Controls.Add(details, 0, 2);
        root.Controls.Add(new TextBox { Text = folder, ReadOnly = true, Dock = DockStyle.Fill }, 0, 3);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 5, 0, 0) };
        var save = new Button { Text = Resources.InfillSaveCurrentButton, Width = 170, Height = 34 }; edit = new() { Text = Resources.InfillEditButton, Width = 115, Height = 34 };
        var refreshButton = new Button { Text = Resources.RefreshButton, Width = 90, Height = 34 }; insert = new() { Text = Resources.InfillInsertButton, Width = 100, Height = 34 };
        var cancel = new Button { Text = Resources.CancelButton, Width = 90, Height = 34, DialogResult = DialogResult.Cancel }; buttons.Controls.AddRange([save, edit, refreshButton, insert, cancel]); root.Controls.Add(buttons, 0, 4);
        // Preview is debounced: each SelectionChanged restarts this timer, and Tick stops it
        // before loading, so Preview runs once, 150 ms after the last selection change.
        previewTimer = new() { Interval = 150 }; previewTimer.Tick += (_, _) => { previewTimer.Stop(); Preview(); };
        // Save needs no selected entry; it only closes with OK and SaveRequested set.
        save.Click += (_, _) => { SaveRequested = true; DialogResult = DialogResult.OK; }; edit.Click += (_, _) => EditEntry();
        refreshButton.Click += (_, _) => Load(); search.TextChanged += (_, _) => { if (!loading) Load(); }; filter.SelectedIndexChanged += (_, _) => { if (!loading) Load(); }; entries.SelectedIndexChanged += (_, _) => { if (!loading) SelectionChanged(); };
        insert.Click += (_, _) => Insert(); entries.DoubleClick += (_, _) => Insert();
        // Load runs here so the dialog opens already populated; Enter triggers insert through
        // AcceptButton.
        AcceptButton = insert; CancelButton = cancel; Load();
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is not in the control tree, so it is disposed here rather than with the child
        // controls.
        if (disposing) previewTimer?.Dispose();
        base.Dispose(disposing);
    }

    private void Load()
    {
        // Stopping the timer keeps a pending preview from running while the list is being rebuilt.
        if (loading) return; loading = true; previewTimer.Stop();
        // The selected path and type are captured before the controls are cleared so they can be
        // restored afterwards.
        var previous = entries.SelectedItem is LibraryEntry selected ? selected.Path : null;
        // Index 0 is the "all" item, so it and no selection (-1) both mean no type filter.
        var currentType = filter.SelectedIndex <= 0 ? null : filter.Text;
        try
        {
            // Names starting with "._" are skipped; each entry's sidecar metadata is read here
            // once per refresh, and entries are sorted by name ignoring case.
            var all = Directory.GetFiles(folder, "*.infill").Where(static path => !Path.GetFileName(path).StartsWith("._")).Select(static path => new LibraryEntry { Name = Path.GetFileNameWithoutExtension(path), Path = path, Metadata = MetadataStore.ReadMetadata(path) }).OrderBy(static item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Built-in types plus types found in the files, deduplicated ignoring case, with the
            // "all" label removed so it appears only once, at index 0.
            var types = MetadataStore.Types.Concat(all.Select(static item => item.Metadata.Type)).Distinct(StringComparer.OrdinalIgnoreCase).Where(static type => !string.Equals(type, Resources.InfillLibraryTypeAll, StringComparison.OrdinalIgnoreCase)).OrderBy(static type => type, StringComparer.CurrentCultureIgnoreCase).ToArray();
            filter.Items.Clear(); filter.Items.Add(Resources.InfillLibraryTypeAll); filter.Items.AddRange(types);
            // Restores the previous type if it is still listed, otherwise falls back to "all", for
            // example when an edit removed the last file of that type.
            filter.SelectedIndex = currentType != null && filter.Items.Contains(currentType) ? filter.Items.IndexOf(currentType) : 0;
            currentType = filter.SelectedIndex == 0 ? null : filter.Text;
            var query = search.Text.Trim();
            // Matches the query as a substring of name, type and size joined by spaces, ignoring
            // case; an empty query matches everything. Example: "brick 20" matches "Wall Brick 20
            // mm".
            var shown = all.Where(item => (currentType == null || string.Equals(item.Metadata.Type, currentType, StringComparison.OrdinalIgnoreCase)) && (item.Name + " " + item.Metadata.Type + " " + item.Metadata.Size).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            entries.Items.Clear(); entries.Items.AddRange(shown);
            // Re-selects the previous entry by path; otherwise the first entry is selected, and
            // with no matches nothing is.
            var selectedItem = shown.FirstOrDefault(item => string.Equals(item.Path, previous, StringComparison.OrdinalIgnoreCase));
            if (selectedItem is not null) entries.SelectedItem = selectedItem;
            else if (shown.Length > 0) entries.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            // On failure the list is emptied and both actions are disabled; the return skips
            // SelectionChanged, which would overwrite this message, while finally still clears
            // loading.
            entries.Items.Clear(); details.Text = Resources.InfillLibraryLoadError + ex.Message; preview.FillText(Resources.InfillLibraryPreviewUnavailable);
            insert.Enabled = edit.Enabled = false; return;
        }
        finally { loading = false; }
        // Needed because loading suppressed the SelectedIndexChanged handler while the selection
        // was set above.
        SelectionChanged();
    }

    private void SelectionChanged()
    {
        previewTimer.Stop();
        var item = entries.SelectedItem as LibraryEntry;
        insert.Enabled = edit.Enabled = item != null;
        if (item == null)
        {
            details.Text = Resources.InfillSelectEntry; preview.FillText(Resources.InfillSelectEntryShort);
            return;
        }

        // Uses sidecar data only; Preview rewrites this line once the definition has loaded.
        details.Text = item.Name + Resources.DimensionSeparator + item.Metadata.Type +
            (string.IsNullOrEmpty(item.Metadata.Size) ? Resources.EmptyText : Resources.SizeLabelSeparator + item.Metadata.Size) +
            (string.IsNullOrEmpty(item.Metadata.Warning) ? Resources.EmptyText : Resources.WarningSeparator + item.Metadata.Warning);
        preview.FillText(Resources.InfillPreviewLoading);
        previewTimer.Start();
    }

    private void Preview()
    {
        var item = entries.SelectedItem as LibraryEntry;
        // The timer can fire after the selection was cleared or the form was disposed.
        if (item == null || IsDisposed) return;
        try
        {
            UseWaitCursor = true;
            var definition = StoredInfillFile.Load(item.Path);
            preview.ShowDefinition(definition);
            // Unlike SelectionChanged, the warning slot always appears and shows the definition's
            // Dimensions when the sidecar has no warning.
            details.Text = item.Name + Resources.DimensionSeparator + item.Metadata.Type +
                (string.IsNullOrEmpty(item.Metadata.Size) ? Resources.EmptyText : Resources.SizeLabelSeparator + item.Metadata.Size) +
                Resources.WarningSeparator +
                (string.IsNullOrEmpty(item.Metadata.Warning) ? definition.Dimensions : item.Metadata.Warning);
        }
        catch (Exception ex) { preview.FillText(Resources.InfillLibraryPreviewError + ex.Message); }
        finally { UseWaitCursor = false; }
    }

    private void EditEntry()
    {
        var item = entries.SelectedItem as LibraryEntry;
        if (item == null) return;
        // Stopped so no preview fires while the modal edit dialog is open.
        previewTimer.Stop();
        try
        {
            using var dialog = new InfillLibraryEditForm(item.Name, item.Metadata);
            // Cancelling leaves the sidecar untouched.
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog) != DialogResult.OK) return;
            // Written before either branch, so metadata is saved even when geometry editing is
            // requested.
            MetadataStore.WriteMetadata(item.Path, dialog.Metadata);
            // Opening geometry closes this dialog with EditRequested; otherwise the list reloads
            // to show the new type and size.
            if (dialog.OpenGeometry)
            {
                SelectedFile = item.Path; EditRequested = true;
                DialogResult = DialogResult.OK;
            }
            else Load();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, Resources.EditInfillTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Also run by double-click and by Enter through AcceptButton; without a selection nothing
    /// happens.
    /// </summary>
    private void Insert()
    {
        var item = entries.SelectedItem as LibraryEntry;
        if (item == null) return;
        SelectedFile = item.Path;
        DialogResult = DialogResult.OK;
    }
}
