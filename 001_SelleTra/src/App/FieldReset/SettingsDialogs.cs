/*
 * Adds a settings tab whose buttons export and import either one panel type with its fixing values
 * or the whole configuration: form values, pattern text, every panel type and the rail values. The
 * caller owns the types list, the pattern box and the callbacks. Each import validates what it
 * read, changes types, calls refresh, updates the form through ApplyValues and ends with
 * invalidate. Files live in a folder under Store.Root, which is created before each dialog opens.
 * An exception raised by any button action is shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using IxteRo;
using SelleTra;
using UiText;

namespace App.FieldReset;

internal static class SettingsDialogs
{
    /// <summary>
    /// Attribute names that a single-panel export keeps from the form values.
    /// </summary>
    private static readonly string[] Fixings = { StringTable.GetString887(), StringTable.GetString884(), StringTable.GetString883(), StringTable.GetString889(), StringTable.GetString890(), StringTable.GetString892(), StringTable.GetString893(), StringTable.GetString894(), StringTable.GetString904(), StringTable.GetString903(), StringTable.GetString895(), StringTable.GetString905(), StringTable.GetString888() };
    private static string Folder => Path.Combine(Store.Root, StringTable.GetString1020());

    /// <summary>
    /// Returns a deep copy with one attribute removed, since setting an attribute to null deletes
    /// it. It is applied to rail values both when saving and when loading.
    /// </summary>
    private static XElement CleanCopy(XElement source)
    {
        if (source == null) throw new ArgumentException(StringTable.aAS());
        var copy = new XElement(source);
        copy.SetAttributeValue(StringTable.PL(), null);
        return copy;
    }

    private static void Save(IWin32Window owner, XElement content, string fileName)
    {
        Directory.CreateDirectory(Folder);
        using (var dialog = new SaveFileDialog
        {
            InitialDirectory = Folder,
            FileName = fileName,
            Filter = StringTable.aAs(),
            DefaultExt = StringTable.aAT()
        })
            if (dialog.ShowDialog(owner) == DialogResult.OK) content.Save(dialog.FileName);
    }

    /// <summary>
    /// Returns null when the user cancels. A file whose root element name differs from rootName is
    /// rejected, with a message chosen according to which root was expected.
    /// </summary>
    private static XElement Open(IWin32Window owner, string rootName)
    {
        Directory.CreateDirectory(Folder);
        using (var dialog = new OpenFileDialog { InitialDirectory = Folder, Filter = StringTable.aAs(), CheckFileExists = true })
        {
            if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
            var loaded = XElement.Load(dialog.FileName);
            if (loaded.Name != rootName) throw new ArgumentException(StringTable.aAt() + (rootName == StringTable.GetString1051() ? StringTable.aAu() : StringTable.aAU()) + StringTable.aAV());
            return loaded;
        }
    }

    /// <summary>
    /// Two check boxes are reset to false and one number to 75 first, so a file lacking those
    /// attributes still sets them. Any attribute present in the file then overrides these values.
    /// </summary>
    private static void ApplyValues(SettingsForm form, XElement values)
    {
        form.Checks[StringTable.GetString895()].Checked = Workflow.ReadBool(values, StringTable.GetString895(), false);
        form.Checks[StringTable.GetString888()].Checked = Workflow.ReadBool(values, StringTable.GetString888(), false);
        form.Numbers[StringTable.GetString905()].Value = 75;
        foreach (var attribute in values.Attributes())
        {
            var name = attribute.Name.LocalName;
            if (form.Numbers.ContainsKey(name))
            {
                var number = form.Numbers[name];
                // Values are clamped into the control's range, so a stored 500 against a maximum
                // of 100 becomes 100 instead of raising an out-of-range error.
                number.Value = Math.Min(number.Maximum, Math.Max(number.Minimum, (decimal)Workflow.ReadDouble(values, name, 0d)));
            }
            else if (form.Checks.ContainsKey(name)) form.Checks[name].Checked = Workflow.ReadBool(values, name, false);
            else if (form.Choices.ContainsKey(name))
            {
                var choice = form.Choices[name]; int index = (int)Workflow.ReadDouble(values, name, 0d);
                // An index outside the item list is ignored, and the current selection stays.
                if (index >= 0 && index < choice.Items.Count) choice.SelectedIndex = index;
            }
        }
    }

    private static void AddButton(TabPage page, int top, string text, Action action)
    {
        var button = new Button { Left = 18, Top = top, Width = 290, Height = 34, Text = text };
        page.Controls.Add(button);
        button.Click += (sender, e) =>
        {
            // Catching here means a failed save or load reports its message to the user rather
            // than escaping the click handler.
            try { action(); }
            catch (Exception error) { MessageBox.Show(page.FindForm(), error.Message, StringTable.aQP()); }
        };
    }

    internal static void BuildPanel(SettingsForm form, List<XElement> types, TextBox pattern, Action refresh, Func<XElement> getRails, Action<XElement> loadRails, Action invalidate)
    {
        var page = form.Tab(StringTable.aAv());
        var state = new Label { Left = 18, Top = 355, Width = 585, Height = 60 };
        page.Controls.Add(state);
        AddButton(page, 18, StringTable.aAW(), () =>
        {
            var all = form.Values(StringTable.GetString812());
            Save(form, new XElement(StringTable.GetString1051(),
                new XElement(types[form.Choices[StringTable.GetString1053()].SelectedIndex]),
                // Only the fixing attributes are copied from the form.
                new XElement(StringTable.GetString812(), all.Attributes().Where(attribute => Fixings.Contains(attribute.Name.LocalName)))),
                StringTable.akG());
        });
        AddButton(page, 62, StringTable.aAw(), () =>
        {
            var vals = Open(form, StringTable.GetString1051());
            if (vals == null) return;
            var panel = vals.Element(StringTable.GetCachedString662());
            var fix = vals.Element(StringTable.GetString812());
            if (panel == null || fix == null) throw new ArgumentException(StringTable.aQp());

            SectionInfills.ValidateSection(panel);
            int selected = form.Choices[StringTable.GetString1053()].SelectedIndex;
            // If the pattern already contains the letter of the selected type, the import is
            // appended; otherwise it overwrites the selected slot. For example, pattern "AB" with
            // index 1 tests 'B', finds it, and sets slot to types.Count.
            int slot = !((pattern.Text ?? StringTable.GetString8()).ToUpperInvariant().Contains((char)('A' + selected)))
                ? selected
                : types.Count;
            // Slots correspond to the letters A to Z, so at most 26 types fit.
            if (slot >= 26) throw new ArgumentException(StringTable.aQQ());
            if (slot < types.Count) types[slot] = new XElement(panel);
            else types.Add(new XElement(panel));

            // refresh runs after types changes and before the choice index is set to the new slot.
            // The imported fixing values are applied after that, and then one check box is forced
            // on.
            refresh(); form.Choices[StringTable.GetString1053()].SelectedIndex = slot; ApplyValues(form, fix); form.Checks[StringTable.GetString1052()].Checked = true; invalidate();
            state.Text = StringTable.aQq();
        });
        AddButton(page, 151, StringTable.aAX(), () =>
        {
            var config = form.Values(StringTable.GetCachedString545());
            config.SetAttributeValue(StringTable.GetCachedString640(), pattern.Text);
            Save(form, new XElement(StringTable.GetString1049(),
                config,
                new XElement(StringTable.GetCachedString666(), types.Select(type => new XElement(type))),
                CleanCopy(getRails())),
                StringTable.GetCachedString522());
        });
        AddButton(page, 195, StringTable.aAx(), () =>
        {
            var vals = Open(form, StringTable.GetString1049());
            if (vals == null) return;
            var cfg = vals.Element(StringTable.GetCachedString545());
            var rails = vals.Element(StringTable.GetString878());
            var bank = vals.Element(StringTable.GetCachedString666());
            if (cfg == null || rails == null || bank == null) throw new ArgumentException(StringTable.aQR());
            var loaded = bank.Elements(StringTable.GetCachedString662()).Select(element => new XElement(element)).ToList();
            if (loaded.Count < 1 || loaded.Count > 26) throw new ArgumentException(StringTable.aQr());
            // Every section is validated and the rails are copied before types is cleared, so a
            // bad file throws with the current types left intact.
            foreach (var item in loaded) SectionInfills.ValidateSection(item);
            var railValues = CleanCopy(rails);
            types.Clear();
            types.AddRange(loaded);
            refresh();
            // A file without the pattern attribute gets a fallback pattern instead of null.
            pattern.Text = (string)cfg.Attribute(StringTable.GetCachedString640()) ?? StringTable.GetCachedString583();
            ApplyValues(form, cfg);
            loadRails(railValues);
            invalidate();
            state.Text = StringTable.aQS();
        });
        form.Help(page, StringTable.aAY(), 260);
    }
}
