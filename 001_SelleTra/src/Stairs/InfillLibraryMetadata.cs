/*
 * Keeps type and size metadata for each .infill file in an XML sidecar next to it, found by
 * swapping the extension. ReadMetadata turns any read or validation failure into default values
 * with Warning set. WriteMetadata validates values with CleanValue first, then writes to a
 * uniquely named temp file and replaces or moves it over the sidecar. NewEntryDialog collects a
 * name, type and size for a new entry, validating them with LibraryPaths.ValidateName and
 * CleanValue before closing with OK.
 */
namespace Stairs;

using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using ZennoRix.Properties;

/// <summary>
/// The defaults apply when no sidecar exists or a value is blank; Warning is never written to the
/// sidecar, only set by ReadMetadata.
/// </summary>
internal sealed class EntryMetadata
{
    public string Type = Resources.InfillLibraryTypeOther;
    public string Size = Resources.EmptyText;
    public string Warning = Resources.EmptyText;
}

internal static class MetadataStore
{
    public static string GetSidecarPath(string infillPath) => Path.ChangeExtension(infillPath, Resources.InfillSidecarExtension);

    public static EntryMetadata ReadMetadata(string infillPath)
    {
        var result = new EntryMetadata();
        var sidecar = GetSidecarPath(infillPath);
        if (!File.Exists(sidecar)) return result;
        try
        {
            // DTDs are prohibited, external resolution is off and documents are capped at 16384
            // characters; a violation throws and ends in the warning path.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16384 };
            using var reader = XmlReader.Create(sidecar, settings);
            var root = XElement.Load(reader);
            // A wrong root element is treated like any other parse failure.
            if (root.Name != Resources.InfillMetadataRoot) throw new FormatException(Resources.InfillLibraryMetadataUntrusted);
            // Assigned one at a time, so if Size fails validation, Type keeps its parsed value
            // while Size stays at its default.
            result.Type = CleanValue((string?)root.Attribute(Resources.InfillTypeAttribute), Resources.InfillLibraryTypeOther);
            result.Size = CleanValue((string?)root.Attribute(Resources.InfillSizeAttribute), Resources.EmptyText);
        }
        catch (Exception) { result.Warning = Resources.InfillLibraryInvalidMetadata; }
        return result;
    }

    /// <summary>
    /// Trims, returns the fallback when nothing is left, and throws ArgumentException for more than
    /// 100 characters or any control character. Example: "  Brick " gives "Brick"; a 101-character
    /// value throws.
    /// </summary>
    public static string CleanValue(string? value, string fallback)
    {
        value = (value ?? Resources.EmptyText).Trim();
        if (value.Length == 0) return fallback;
        if (value.Length > 100 || value.Any(char.IsControl))
            throw new ArgumentException(Resources.InfillMetadataInvalidValues);
        return value;
    }

    /// <summary>
    /// Only a version, type and size are written; Warning is dropped. Values are validated before
    /// any file is touched, so an invalid one leaves the sidecar unchanged.
    /// </summary>
    public static void WriteMetadata(string infillPath, EntryMetadata metadata)
    {
        // Requires the .infill file itself, so no orphan sidecar is created.
        if (!File.Exists(infillPath)) throw new FileNotFoundException(Resources.InfillRename_FileMissing);
        var sidecar = GetSidecarPath(infillPath);
        // The temp file lives in the sidecar's folder with a GUID name, so concurrent writes do
        // not collide.
        var temp = Path.Combine(Path.GetDirectoryName(sidecar)!, Resources.InfillMetadataTempPrefix + Guid.NewGuid().ToString("N") + Resources.InfillSidecarExtension);
        var root = new XElement(Resources.InfillMetadataRoot,
            new XAttribute(Resources.VersionAttribute, Resources.FormatVersion),
            new XAttribute(Resources.InfillTypeAttribute, CleanValue(metadata.Type, Resources.InfillLibraryTypeOther)),
            new XAttribute(Resources.InfillSizeAttribute, CleanValue(metadata.Size, Resources.EmptyText)));
        // The finally removes the temp file if saving or the swap failed; after a successful swap
        // it is already gone.
        try
        {
            root.Save(temp);
            // File.Replace needs an existing destination, so Move is used for a first write.
            if (File.Exists(sidecar)) File.Replace(temp, sidecar, null);
            else File.Move(temp, sidecar);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Built-in types offered in both dialogs; BrowserForm merges them with the types found in
    /// files.
    /// </summary>
    public static readonly string[] Types = [Resources.InfillTypeHatch, Resources.InfillTypeBrick, Resources.InfillTypeBlock, Resources.InfillTypeStone, Resources.InfillTypeMetal, Resources.InfillTypeVegetation, Resources.InfillTypeMineral, Resources.InfillLibraryTypeOther];
}

internal sealed class NewEntryDialog : Form
{
    private readonly TextBox name = null!;
    private readonly TextBox size = null!;
    private readonly ComboBox type = null!;

    public string? InfillName { get; private set; }
    /// <summary>
    /// Assigned only when OK validation succeeds; read it only after DialogResult.OK.
    /// </summary>
    public EntryMetadata Metadata { get; private set; } = null!;
    public NewEntryDialog()
    {
        Text = Resources.InfillLibraryEditTitle;
        Font = new System.Drawing.Font(Resources.InfillDialogFont, 10F);
        ClientSize = new System.Drawing.Size(480, 285);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;
        Controls.Add(new Label { Text = Resources.InfillNameLabel, Left = 18, Top = 16, Width = 430 });
        name = new TextBox { Left = 18, Top = 41, Width = 440, MaxLength = 100 }; Controls.Add(name);
        Controls.Add(new Label { Text = Resources.InfillTypeLabel, Left = 18, Top = 80, Width = 440 });
        // DropDown style allows free text, so types outside MetadataStore.Types are accepted.
        type = new ComboBox { Left = 18, Top = 105, Width = 440, DropDownStyle = ComboBoxStyle.DropDown, MaxLength = 100 };
        type.Items.AddRange(MetadataStore.Types);
        type.Text = Resources.InfillLibraryTypeOther;
        Controls.Add(type);
        Controls.Add(new Label { Text = Resources.InfillRealSizeLabel, Left = 18, Top = 145, Width = 440 });
        size = new TextBox { Left = 18, Top = 170, Width = 440, MaxLength = 100 }; Controls.Add(size);
        var ok = new Button { Text = Resources.SaveButton, Left = 248, Top = 230, Width = 100, Height = 34 };
        var cancel = new Button { Text = Resources.CancelButton, Left = 358, Top = 230, Width = 100, Height = 34, DialogResult = DialogResult.Cancel };
        // Validation errors keep the dialog open with a message, and the properties are set only
        // when every value passes.
        ok.Click += (_, _) =>
        {
            try
            {
                InfillName = LibraryPaths.ValidateName(name.Text);
                Metadata = new EntryMetadata { Type = MetadataStore.CleanValue(type.Text, Resources.InfillLibraryTypeOther), Size = MetadataStore.CleanValue(size.Text, Resources.EmptyText) };
                DialogResult = DialogResult.OK;
            }
            catch (ArgumentException ex) { MessageBox.Show(ex.Message, Resources.InfillDetails_Title); }
        };
        Controls.Add(ok); Controls.Add(cancel); AcceptButton = ok; CancelButton = cancel;
    }
}
