/*
 * Lets the user keep a library of saved PFD definitions as XML files and browse, preview, apply,
 * save, rename, duplicate, import and export them from a settings tab. The browser form reads each
 * library file through LoadEntry, which converts it to the rail-node form and turns infill
 * references into absolute paths. Every write goes through SaveEntry, which copies the referenced
 * infill files into a new folder beside the target. It then rewrites each reference as a path
 * relative to that folder. The browser gets the live settings from the capture delegate and passes
 * a chosen entry back through apply.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using App.FieldReset;
using IxteRo;
using SelleTra;
using UiText;

namespace Stairs
{
    static class InfillLibrary
    {
        /// <summary>
        /// The main library folder lives under Store.Root. Entries saved from the browser always go
        /// here as GUID-named files, and only files here are overwritten in place.
        /// </summary>
        internal static string Folder => Path.Combine(Store.Root, "PfdLibrary");

        /// <summary>
        /// Each invalid file-name character becomes a hyphen, so "a/b:c" becomes "a-b-c" on
        /// Windows.
        /// </summary>
        internal static string SanitizeFileName(string name) => string.Join("-", name.Split(Path.GetInvalidFileNameChars()));

        /// <summary>
        /// Returns the trimmed text only when the user confirms with OK and the text is not blank;
        /// it returns null on cancel or empty input, and callers treat null as "do nothing".
        /// </summary>
        internal static string ShowTextInputDialog(Form owner, string title, string text)
        {
            using (Form dialog = new Form { Text = title, Width = 500, Height = 160, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false })
            {
                TextBox input = new TextBox { Left = 14, Top = 15, Width = 450, Text = text };
                Button ok = new Button { Left = 350, Top = 55, Width = 110, Height = 32, Text = "OK", DialogResult = DialogResult.OK };
                dialog.Controls.Add(input);
                dialog.Controls.Add(ok);
                dialog.AcceptButton = ok;
                // The dialog is shown through AutoCAD's modal-dialog call rather than
                // Form.ShowDialog, and its result decides whether the text is returned.
                return Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog) == DialogResult.OK &&
                    !string.IsNullOrWhiteSpace(input.Text) ? input.Text.Trim() : null;
            }
        }

        #region PFD saved-library files: one XML file per saved PFD

        /// <summary>
        /// Creating the main folder first means it always exists for saves and for prefix checks.
        /// The two sibling folders are only read if they already exist.
        /// </summary>
        static List<string> ListLibraryFiles()
        {
            Directory.CreateDirectory(Folder);
            List<string> files = new List<string>(Directory.GetFiles(Folder, "*.xml"));
            foreach (string folderName in new string[] { "PfdLibrary-Branch", "PfdLibrary-Profile" })
            {
                string folder = Path.Combine(Store.Root, folderName);
                if (Directory.Exists(folder)) files.AddRange(Directory.GetFiles(folder, "*.xml"));
            }
            return files;
        }

        static XElement LoadEntry(string file)
        {
            // Files larger than 4194304 bytes (4 MiB) are rejected before parsing; the browser
            // counts that as an unreadable file.
            if (new FileInfo(file).Length > 4194304L) throw new ArgumentException("PFD file is too large.");
            XElement root = XElement.Load(file);
            XElement entry;
            // The && binds tighter than the ||, so the LayerMembers case needs both a missing kind
            // attribute and at least one PfdRef child. Any other root goes to ConvertElement.
            if (root.Name == "Operation" || root.Name == "Combination" ||
                root.Name == "LayerMembers" && root.Attribute("kind") == null && root.Elements("PfdRef").Any())
            {
                // Copies of Settings and the PfdRef children are wrapped in a new Pfd element, so
                // the loaded root is not changed. The file name without extension becomes the node
                // name.
                XElement pfd = new XElement("Pfd", root.Element("Settings") == null ? null : new XElement(root.Element("Settings")),
                    new XElement("PfdRefs", root.Elements("PfdRef").Select(reference => new XElement(reference))));
                entry = RailXmlConverter.BuildRailNode(Path.GetFileNameWithoutExtension(file), null, pfd, 2);
            }
            else entry = RailXmlConverter.ConvertElement(root);
            // Entries with no name, or a name that starts with "Member:", are shown under the file
            // name instead.
            if (entry.Attribute("name") == null || ((string)entry.Attribute("name")).StartsWith("Member:", StringComparison.Ordinal))
                entry.SetAttributeValue("name", Path.GetFileNameWithoutExtension(file));
            foreach (XElement reference in entry.Descendants("PfdRefs").SelectMany(refs => refs.Elements("PfdRef")))
            {
                string relative = (string)reference.Attribute("File");
                if (!string.IsNullOrEmpty(relative))
                {
                    // Each relative File path is resolved against the entry file's own folder. For
                    // example, with C:\Lib\a.xml, "a.Infills.1a2b3c4d.pfdinfills\infill0.adinfill"
                    // becomes C:\Lib\a.Infills.1a2b3c4d.pfdinfills\infill0.adinfill and is
                    // accepted. A path like "..\x.adinfill" resolves to C:\x.adinfill and throws.
                    string full = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), relative));
                    if (!full.StartsWith(Path.GetFullPath(Path.GetDirectoryName(file)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException("PFD reference path is outside the library.");
                    // Storing the absolute path lets SaveEntry later copy the file from wherever
                    // this entry came from.
                    reference.SetAttributeValue("File", full);
                    string sidecar = Path.ChangeExtension(full, ".xml");
                    // A sidecar XML beside the infill file fills in name, width, measured and
                    // fixingAxis, but only where the reference does not already set them.
                    if (File.Exists(sidecar))
                    {
                        XElement metadata = XElement.Load(sidecar);
                        foreach (string key in new string[] { "name", "width", "measured", "fixingAxis" })
                            if (reference.Attribute(key) == null && metadata.Attribute(key) != null) reference.SetAttributeValue(key, (string)metadata.Attribute(key));
                    }
                }
            }
            return entry;
        }

        // Copies each referenced infill into a folder beside the saved file and
        // stores the reference relative to it, so the saved entry stays portable.
        static void SaveEntry(XElement source, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The caller's element is left untouched; only the copy has its references rewritten.
            XElement copy = new XElement(source);
            // Only references that match a marker attribute value, or whose Pfd parent has
            // Settings but lacks a second named child, are packaged. Other references are saved
            // exactly as they are.
            List<XElement> references = copy.Descendants("PfdRefs").SelectMany(refs => refs.Elements("PfdRef"))
                .Where(reference => (string)reference.Attribute(StringTable.YE()) == StringTable.ajw() ||
                    reference.Parent.Parent.Element("Settings") != null && reference.Parent.Parent.Element(StringTable.GetCachedString545()) == null).ToList();
            string temporary;
            if (references.Count > 0)
            {
                // The random eight-hex-digit suffix gives each save a new folder name, so a
                // re-save never writes over the infill files an earlier save still points to.
                string infillFolderName = Path.GetFileNameWithoutExtension(path) + ".Infills." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".pfdinfills";
                string infillFolder = Path.Combine(Path.GetDirectoryName(path), infillFolderName);
                Directory.CreateDirectory(infillFolder);
                int index = 0;
                foreach (XElement reference in references)
                {
                    string fileName, target, sourceFile, block;
                    // Files are numbered in reference order: infill0.adinfill, infill1.adinfill
                    // and so on.
                    fileName = "infill" + (index++) + ".adinfill";
                    target = Path.Combine(infillFolder, fileName);
                    sourceFile = (string)reference.Attribute("File");
                    block = (string)reference.Attribute("Infill");
                    if (!string.IsNullOrEmpty(sourceFile) && File.Exists(sourceFile))
                    {
                        // The copy is skipped when the source already is the target path; the
                        // sidecar copy below is guarded the same way.
                        if (!string.Equals(Path.GetFullPath(sourceFile), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                            File.Copy(sourceFile, target, true);
                        string sidecar = Path.ChangeExtension(sourceFile, ".xml");
                        if (File.Exists(sidecar) && !string.Equals(sidecar, Path.ChangeExtension(target, ".xml"), StringComparison.OrdinalIgnoreCase))
                            File.Copy(sidecar, Path.ChangeExtension(target, ".xml"), true);
                    }
                    else
                    {
                        // When no readable file is referenced, the infill is written from the
                        // block named in the reference, using the active AutoCAD document's
                        // database. A missing block name aborts the save.
                        if (string.IsNullOrEmpty(block)) throw new ArgumentException("Infill block name is missing.");
                        Infill infill = new Infill
                        {
                            Name = (string)reference.Attribute("name") ?? "Infill",
                            Block = block,
                            Width = Workflow.ReadDouble(reference, "width", 12d),
                            Measured = Workflow.ReadDouble(reference, "measured", 12d),
                            FixingAxis = Workflow.ReadBool(reference, "fixingAxis", false)
                        };
                        Store.SaveInfill(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database, infill, target);
                    }
                    // The relative path is the form LoadEntry resolves against the saved file's
                    // folder. Infill is cleared because the reference now points to a file.
                    reference.SetAttributeValue("File", Path.Combine(infillFolderName, fileName));
                    reference.SetAttributeValue("Infill", null);
                }
            }
            // Writing to a temporary file first keeps the old entry whole if Save throws. An
            // existing file is then swapped in through File.Replace, which keeps the previous
            // version as path.bak.
            temporary = path + StringTable.GetString114();
            copy.Save(temporary);
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
            else File.Move(temporary, path);
        }

        #endregion

        #region PFD settings pages

        /// <summary>
        /// The capture delegate must return the current dialog settings as XElement, and apply
        /// receives a copy of the chosen library entry.
        /// </summary>
        internal static void BuildSettingsTab(SettingsForm maker, Func<XElement> capture, Action<XElement> apply)
        {
            TabPage tab = maker.Tab("PFD Library");
            Label label = new Label { Left = 18, Top = 18, Width = 610, Height = 75, Text = "Saved PFD Library" };
            tab.Controls.Add(label);
            WorkflowUtilities.CreateButton(tab, 112, "Open library", () => ShowLibraryBrowser(maker, capture, apply), 18, 300);
        }

        static void ShowLibraryBrowser(SettingsForm maker, Func<XElement> capture, Action<XElement> apply)
        {
            Form form = new Form { Text = "Saved PFD Library", ClientSize = new Size(1120, 700), MinimumSize = new Size(900, 600), StartPosition = FormStartPosition.CenterParent, Font = new Font(StringTable.GetString193(), 10) };
            try
            {
                var list = new ListBox { Left = 12, Top = 52, Width = 275, Height = 505, Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Bottom };
                var search = new TextBox { Left = 12, Top = 14, Width = 275 };
                var preview = new PictureBox { Left = 305, Top = 14, Width = 795, Height = 300, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = System.Drawing.Color.WhiteSmoke };
                var contents = new TextBox { Left = 305, Top = 327, Width = 795, Height = 288, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom };
                form.Controls.AddRange(new Control[] { list, search, preview, contents });
                // Rows are filled in the same order as the list items, so list.SelectedIndex
                // indexes rows directly; entries filtered out by the search are left out of both.
                var rows = new List<Tuple<string, XElement>>();
                XElement selected = null;
                string selectedFile = null;

                // Each refresh reloads and converts every library file from disk. It runs on every
                // keystroke in the search box, and any file that fails to load is counted rather
                // than reported one by one.
                Action refresh = () =>
                {
                    rows.Clear(); list.Items.Clear(); int failed = 0;
                    foreach (string file in ListLibraryFiles())
                    {
                        try
                        {
                            XElement entry = LoadEntry(file);
                            string name = (string)entry.Attribute("name") ?? Path.GetFileNameWithoutExtension(file);
                            if (name.IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) < 0) continue;
                            rows.Add(Tuple.Create(file, entry));
                            // The [Operation] tag marks files in the main folder; files from the
                            // two sibling folders are tagged [Member].
                            list.Items.Add(name + (file.StartsWith(Folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? " [Operation]" : " [Member]"));
                        }
                        catch { failed++; }
                    }
                    // Setting the index raises SelectedIndexChanged, which fills the contents box
                    // and repaints the preview.
                    if (list.Items.Count > 0) list.SelectedIndex = 0;
                    else
                    {
                        selected = null; selectedFile = null;
                        contents.Text = failed > 0 ? failed + " file(s) could not be read as PFDs." : "No saved PFDs in the library.";
                        preview.Invalidate();
                    }
                };
                list.SelectedIndexChanged += (sender, e) =>
                {
                    if (list.SelectedIndex < 0) return;
                    selectedFile = rows[list.SelectedIndex].Item1;
                    // A copy is stored so later edits, such as a rename, cannot change the cached
                    // row until the next refresh reloads it.
                    selected = new XElement(rows[list.SelectedIndex].Item2);
                    contents.Text = RailXmlConverter.BuildDescription(selected).Replace("|", Environment.NewLine);
                    preview.Invalidate();
                };
                search.TextChanged += (sender, e) => refresh();
                preview.Paint += (sender, e) =>
                {
                    try
                    {
                        if (selected != null)
                        {
                            // The left 65% shows the elevation and the rest shows the rail
                            // profile. With a 795-pixel preview the elevation gets 516 pixels and
                            // the profile 795 - 516 - 4 = 275.
                            int width = (int)(preview.Width * 0.65);
                            // The live settings are captured on every paint, so the preview merges
                            // the saved entry with what the dialog currently holds.
                            XElement current = capture();
                            XElement merged = RailXmlConverter.MergeRailElement(current.Element("Infill"), selected);
                            merged.SetAttributeValue("width", Workflow.ReadBool(selected.Element("Infill"), "effectiveWidth", false));
                            merged.SetAttributeValue("measured", Workflow.ReadBool(selected.Element("Infill"), "profileWidth", false));
                            SheetDrawing.DrawElevation(e.Graphics, new Rectangle(0, 0, width, preview.Height), merged, selected, (int)(selected.Attribute("orientation") ?? new XAttribute("orientation", 1)), false);
                            System.Drawing.Drawing2D.GraphicsState state = e.Graphics.Save();
                            try
                            {
                                e.Graphics.TranslateTransform((float)(width + 4), 0);
                                XElement style = merged;
                                XElement profile = RailProfilePicker.Existing(style, "railProfile");
                                // Any older PreviewStyle is removed first, so the profile carries
                                // only the allowed attributes from this merge.
                                if (profile.Element("PreviewStyle") != null) profile.Element("PreviewStyle").Remove();
                                if (style != null) profile.Add(new XElement("PreviewStyle", style.Attributes().Where(attribute => new string[] { "railTop", "railBottom", "barSpacing", "barWidth", "height", "safetyHeight", "orientation" }.Contains(attribute.Name.LocalName))));
                                RailProfiles.Preview(e.Graphics, preview.Width - width - 4, preview.Height, profile);
                            }
                            finally { e.Graphics.Restore(state); }
                        }
                        else e.Graphics.Clear(System.Drawing.Color.WhiteSmoke);
                    }
                    catch (Exception ex) { e.Graphics.ResetTransform(); e.Graphics.Clear(System.Drawing.Color.WhiteSmoke); e.Graphics.DrawString("Unable to preview this PFD: " + ex.Message, form.Font, System.Drawing.Brushes.Firebrick, new RectangleF(10, 10, (float)(preview.Width - 20), preview.Height - 20)); }
                };

                Action<string, Action> addButton = (text, action) =>
                {
                    // Buttons are placed by how many already exist, four per row, 275 pixels apart
                    // and 34 pixels per row. For example, the fifth button (count 4) lands at Left
                    // 12, Top 659.
                    int count = form.Controls.OfType<Button>().Count();
                    Button button = new Button { Left = 12 + (count % 4) * 275, Top = 625 + (count / 4) * 34, Width = 262, Height = 30, Text = text, Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
                    form.Controls.Add(button);
                    // Any exception from a button action, including the "Select an entry first."
                    // checks, is shown as a message box and the browser stays open.
                    button.Click += (sender, e) => { try { action(); } catch (Exception ex) { MessageBox.Show(form, ex.Message, "PFD Library"); } };
                };
                // A copy goes to apply, so whatever the caller does to it cannot change the
                // library entry being viewed.
                addButton("Use", () => { if (selected == null) throw new ArgumentException("Select an entry first."); apply(new XElement(selected)); form.Close(); });
                addButton("Save what is in the dialog box now...", () =>
                {
                    // The name box starts filled with "Combination"; cancelling or leaving it
                    // blank saves nothing.
                    string name = ShowTextInputDialog(form, "Save PFD", "Combination"); if (name == null) return;
                    XElement current = capture(); current.SetAttributeValue("name", name);
                    SaveEntry(current, Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".xml")); refresh();
                });
                addButton("Update selected from dialog box", () =>
                {
                    if (selected == null) throw new ArgumentException("Select an entry first.");
                    XElement latest = capture();
                    latest.SetAttributeValue("name", (string)selected.Attribute("name"));
                    // Entries from the sibling folders are never overwritten. Updating or renaming
                    // one writes a new GUID-named file in the main folder, and the original stays
                    // listed.
                    string path = selectedFile.StartsWith(Folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? selectedFile : Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".xml");
                    SaveEntry(latest, path); refresh();
                });
                addButton("Duplicate selected", () =>
                {
                    if (selected == null) throw new ArgumentException("Select an entry first.");
                    // The duplicate keeps every setting and infill reference; SaveEntry then
                    // copies the infill files into the new entry's own folder.
                    XElement duplicate = new XElement(selected); duplicate.SetAttributeValue("name", (string)duplicate.Attribute("name") + " Copy");
                    SaveEntry(duplicate, Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".xml")); refresh();
                });
                addButton("Rename selected...", () =>
                {
                    if (selected == null) throw new ArgumentException("Select an entry first.");
                    string name = ShowTextInputDialog(form, "Rename PFD", (string)selected.Attribute("name")); if (name == null) return;
                    XElement renamed = new XElement(selected); renamed.SetAttributeValue("name", name);
                    string path = selectedFile.StartsWith(Folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? selectedFile : Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".xml");
                    SaveEntry(renamed, path); refresh();
                });
                addButton("Import PFD file...", () =>
                {
                    using (OpenFileDialog dialog = new OpenFileDialog { Title = "Import a saved PFD", Filter = "PFD file|*.xml|All files|*.*" })
                        if (dialog.ShowDialog(form) == DialogResult.OK) { SaveEntry(LoadEntry(dialog.FileName), Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".xml")); refresh(); }
                });
                addButton("Export selected PFD...", () =>
                {
                    if (selected == null) throw new ArgumentException("Select an entry first.");
                    using (SaveFileDialog dialog = new SaveFileDialog { Title = "Export a saved PFD", Filter = "PFD file|*.xml|All files|*.*", FileName = SanitizeFileName((string)selected.Attribute("name")) + ".xml" })
                        if (dialog.ShowDialog(form) == DialogResult.OK) SaveEntry(selected, dialog.FileName);
                });
                addButton(StringTable.GetString770(), () => form.Close());
                // The list is filled before the modal form opens, so the first entry is already
                // selected and previewed when it appears.
                refresh(); Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form);
            }
            finally { if (form != null) form.Dispose(); }
        }

        #endregion
    }
}
