/*
 * Shows a fixed-size dialog with the pattern's name read-only, a type box and a size box. The Save
 * and Edit geometry buttons run the same checks through MetadataStore.CleanValue. When both values
 * pass, Metadata is replaced and the dialog closes with OK, and OpenGeometry records which of the
 * two buttons was pressed.
 */
namespace Stairs;

using System.Windows.Forms;
using ZennoRix.Properties;

/// <summary>
/// Edits the type and size of a library pattern. OpenGeometry tells the browser to close and open
/// the pattern's drawing as well.
/// </summary>
internal sealed class InfillLibraryEditForm : Form
{
    /// <summary>
    /// Holds the object passed in until a save succeeds, so after Cancel it is still the caller's
    /// original metadata.
    /// </summary>
    public EntryMetadata Metadata { get; private set; }
    public bool OpenGeometry { get; private set; }

    public InfillLibraryEditForm(string infillName, EntryMetadata metadata)
    {
        Metadata = metadata;
        Text = Resources.EditInfillTitle;
        Font = new System.Drawing.Font(Resources.InfillDialogFont, 10F);
        ClientSize = new System.Drawing.Size(480, 285);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;
        Controls.Add(new Label { Text = Resources.InfillNameLabel, Left = 18, Top = 16, Width = 430 });
        Controls.Add(new TextBox { Text = infillName, ReadOnly = true, Left = 18, Top = 41, Width = 440 });
        Controls.Add(new Label { Text = Resources.InfillTypeLabel, Left = 18, Top = 80, Width = 440 });
        // The DropDown style accepts typed text as well as the listed MetadataStore.Types, so a
        // new type can be entered, up to 100 characters.
        var type = new ComboBox { Left = 18, Top = 105, Width = 440, DropDownStyle = ComboBoxStyle.DropDown, MaxLength = 100 };
        type.Items.AddRange(MetadataStore.Types);
        type.Text = metadata.Type;
        Controls.Add(type);
        Controls.Add(new Label { Text = Resources.InfillRealSizeLabel, Left = 18, Top = 145, Width = 440 });
        var size = new TextBox { Text = metadata.Size, Left = 18, Top = 170, Width = 440, MaxLength = 100 };
        Controls.Add(size);
        var geometry = new Button { Text = "Edit geometry", Left = 18, Top = 230, Width = 140, Height = 34 };
        var ok = new Button { Text = Resources.SaveButton, Left = 248, Top = 230, Width = 100, Height = 34 };
        var cancel = new Button { Text = Resources.CancelButton, Left = 358, Top = 230, Width = 100, Height = 34, DialogResult = DialogResult.Cancel };
        // The values are checked as NewEntryDialog checks them; a refused value keeps the dialog
        // open with its message.
        void accept(bool openGeometry)
        {
            try
            {
                // Both values are cleaned before the assignment, so a throw from either one leaves
                // Metadata and OpenGeometry as they were.
                Metadata = new EntryMetadata { Type = MetadataStore.CleanValue(type.Text, Resources.InfillLibraryTypeOther), Size = MetadataStore.CleanValue(size.Text, Resources.EmptyText) };
                OpenGeometry = openGeometry;
                // Only this line closes the dialog on Save or Edit geometry, because neither
                // button has its own DialogResult, unlike cancel.
                DialogResult = DialogResult.OK;
            }
            catch (ArgumentException ex) { MessageBox.Show(ex.Message, Resources.InfillDetails_Title); }
        }
        ok.Click += (_, _) => accept(false);
        geometry.Click += (_, _) => accept(true);
        // Enter goes through the same checks as Save, and Escape closes with Cancel.
        Controls.Add(geometry); Controls.Add(ok); Controls.Add(cancel); AcceptButton = ok; CancelButton = cancel;
    }
}
