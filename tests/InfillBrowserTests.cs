/*
 * The browser form, its private fields and the resource strings are reached only through
 * reflection on the plug-in assembly. Pattern writes each file and stores its type with
 * MetadataStore.WriteMetadata before the form is made, which is when the form reads the folder.
 * Both temporary folders are removed in finally, even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    // The infill library browser (Stairs.BrowserForm) on a folder of pattern files: it lists the
    // .infill files by name, skips "._" side files, filters by the type kept beside each file, and
    // asks for a selection when the folder holds none.
    public class InfillBrowserTests
    {
        /// <summary>
        /// Type names and prompts come from the plug-in's resources, so the test compares against
        /// the same strings the browser shows and filters on.
        /// </summary>
        static string Text(string name) => (string)Plugin.Assembly.GetType("ZennoRix.Properties.Resources").GetProperty(name, Plugin.Any).GetValue(null);
        static T Field<T>(Form form, string name) => (T)form.GetType().GetField(name, Plugin.Any).GetValue(form);
        static Form Browser(string folder) => (Form)Activator.CreateInstance(Plugin.Assembly.GetType("Stairs.BrowserForm"), Plugin.Any, null, new object[] { folder }, null);

        static void Pattern(string folder, string name, string type)
        {
            string path = Path.Combine(folder, name + ".infill");
            File.WriteAllText(path, "0");
            // Passing true lets Activator use a non-public constructor. Only the metadata's Type
            // field is set before it is written beside the file.
            object metadata = Activator.CreateInstance(Plugin.Assembly.GetType("Stairs.EntryMetadata"), true);
            metadata.GetType().GetField("Type", Plugin.Any).SetValue(metadata, type);
            Plugin.Call("Stairs.MetadataStore", "WriteMetadata", path, metadata);
        }

        [Fact]
        public void BrowserListsFiltersAndReportsAnEmptyFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "infill-browser-" + Guid.NewGuid().ToString("N"));
            string empty = folder + "-empty";
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(empty);
            try
            {
                Pattern(folder, "Beta", Text("InfillTypeStone"));
                // Alpha is written after Beta yet expected first, so the list follows the names,
                // not the order of creation.
                Pattern(folder, "Alpha", Text("InfillTypeBrick"));
                // This side file has no metadata, and it must not appear as a third entry.
                File.WriteAllText(Path.Combine(folder, "._Alpha.infill"), "0");
                using (Form form = Browser(folder))
                {
                    ListBox entries = Field<ListBox>(form, "entries");
                    Assert.Equal(new[] { "Alpha", "Beta" }, entries.Items.Cast<object>().Select(o => o.ToString()));
                    ComboBox filter = Field<ComboBox>(form, "filter");
                    // Setting SelectedIndex raises the combo box's change event, after which only
                    // the entry stored as Stone remains.
                    filter.SelectedIndex = filter.Items.IndexOf(Text("InfillTypeStone"));
                    Assert.Equal(new[] { "Beta" }, entries.Items.Cast<object>().Select(o => o.ToString()));
                }
                using (Form form = Browser(empty))
                {
                    Assert.Empty(Field<ListBox>(form, "entries").Items);
                    // With nothing listed, the details label shows the resource prompt to pick an
                    // entry.
                    Assert.Equal(Text("InfillSelectEntry"), Field<Label>(form, "details").Text);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
                Directory.Delete(empty, true);
            }
        }
    }
}
