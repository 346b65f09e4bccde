/*
 * Adds AutoCAD commands and a ribbon tab that convert drawing files in bulk. One command converts
 * a chosen folder tree and another converts picked files; both first pass a license check and then
 * call Convert. Convert asks for a destination and a mode, reads each input into a side database
 * and writes the output through a temporary file. It counts converted, skipped and failed inputs
 * and writes a log. EnsureRibbon re-shows or rebuilds the tab, and its buttons run those commands
 * through CommandRelay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System.Windows.Forms;
using System.Windows.Input;
using Autodesk.Windows;
using Licensing;
using UiText;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;

namespace WELROZO
{
    public partial class DxfConverter : IExtensionApplication
    {
        /// <summary>
        /// The earliest UTC time at which EnsureRibbon does any work; MinValue lets the first call
        /// run.
        /// </summary>
        private DateTime nextRibbonCheck = DateTime.MinValue;

        public void Initialize() { }
        public void Terminate() { }

        /// <summary>
        /// Returns silently without a license; otherwise it defers to SelleTra.LiveRibbon.Build.
        /// </summary>
        [CommandMethod("JSDDXFRIBBON")]
        public void RestoreRibbon()
        {
            if (!LicenseManager.CheckLicense()) return;
            SelleTra.LiveRibbon.Build();
        }

        /// <summary>The converter buttons' icon, embedded like the other command icons under the command's name.</summary>
        internal static System.Windows.Media.ImageSource ConverterIcon(bool files) => SelleTra.LiveIcons.Wpf(files ? "CNV_DXF" : "CNV_DWG", 32);

        /// <summary>
        /// Does work at most once per second. If a tab with the expected Id exists, it only makes
        /// it visible; otherwise it builds the tab with one panel of two large buttons. Any failure
        /// pushes the next attempt back five seconds.
        /// </summary>
        private void EnsureRibbon(object sender, EventArgs e)
        {
            if (DateTime.UtcNow < nextRibbonCheck) return;
            nextRibbonCheck = DateTime.UtcNow.AddSeconds(1);
            // Without an active document or a loaded ribbon, it waits only the one-second
            // throttle.
            if (Application.DocumentManager.MdiActiveDocument == null || ComponentManager.Ribbon == null) return;
            try
            {
                RibbonControl ribbon = ComponentManager.Ribbon;
                foreach (RibbonTab tab in ribbon.Tabs)
                    if (tab.Id == StringTable.GetCachedString467())
                    {
                        tab.IsVisible = true;
                        return;
                    }
                RibbonTab ribTab = new RibbonTab { Title = StringTable.GetCachedString468(), Id = StringTable.GetCachedString467() };
                RibbonPanelSource panel = new RibbonPanelSource { Title = StringTable.GetCachedString469() };
                // The true pass adds its button first, so the two buttons keep a fixed order.
                foreach (bool onScreen in new[] { true, false })
                {
                    RibbonButton button = new RibbonButton();
                    button.Text = onScreen ? StringTable.GetCachedString471() : StringTable.GetCachedString470();
                    button.ShowText = true;
                    button.ShowImage = true;
                    button.Size = RibbonItemSize.Large;
                    button.Image = ConverterIcon(onScreen);
                    button.LargeImage = ConverterIcon(onScreen);
                    button.CommandHandler = new CommandRelay(onScreen ? StringTable.GetCachedString473() : StringTable.GetCachedString472());
                    panel.Items.Add(button);
                }
                ribTab.Panels.Add(new RibbonPanel { Source = panel });
                ribbon.Tabs.Add(ribTab);
                ribTab.IsVisible = true;
            }
            catch { nextRibbonCheck = DateTime.UtcNow.AddSeconds(5); }
        }

        /// <summary>
        /// A minimal ICommand that types a command into the active document. It is enabled whenever
        /// a document is active, and its change-event accessors ignore handlers, so it raises no
        /// change notification.
        /// </summary>
        private class CommandRelay : ICommand
        {
            private readonly string command;
            public CommandRelay(string command) { this.command = command; }
            public bool CanExecute(object p) { return Application.DocumentManager.MdiActiveDocument != null; }
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public void Execute(object p)
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                // Sends the text with the document activated, without wrapping up an inactive
                // document, and without echo.
                if (doc != null) doc.SendStringToExecute(command + StringTable.GetString723(), true, false, false);
            }
        }

        /// <summary>
        /// Folder mode; any exception from Convert is shown as an alert with its message.
        /// </summary>
        [CommandMethod("JSDDXF")]
        public void ConvertFolder()
        {
            if (!LicenseManager.CheckLicense()) return;
            try { Convert(false); }
            catch (Exception ex) { Application.ShowAlertDialog(StringTable.GetCachedString477() + ex.Message); }
        }

        [CommandMethod("JSDDXFFILES")]
        public void ConvertFiles()
        {
            if (!LicenseManager.CheckLicense()) return;
            try { Convert(true); }
            catch (Exception ex) { Application.ShowAlertDialog(StringTable.GetCachedString477() + ex.Message); }
        }

        /// <summary>
        /// Returns the chosen folder as a full path, or null when the dialog is not confirmed.
        /// </summary>
        private static string Browse(string description)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = description;
                dialog.ShowNewFolderButton = true;
                return dialog.ShowDialog() == DialogResult.OK ? Path.GetFullPath(dialog.SelectedPath) : null;
            }
        }

        private static void Convert(bool selectFiles)
        {
            string source = null;
            List<string> inputs = new List<string>();
            if (selectFiles)
            {
                using (OpenFileDialog files = new OpenFileDialog { Title = StringTable.GetCachedString478(), Filter = StringTable.GetCachedString479(), Multiselect = true, CheckFileExists = true })
                {
                    if (files.ShowDialog() != DialogResult.OK) return;
                    inputs.AddRange(files.FileNames);
                }
            }
            else
            {
                source = Browse(StringTable.GetCachedString480());
                if (source == null) return;
            }
            string destination = Browse(StringTable.GetCachedString481());
            if (destination == null) return;
            // In folder mode, a destination equal to the source, compared case-insensitively with
            // trailing backslashes trimmed, is refused before any options are asked.
            if (!selectFiles && string.Equals(source.TrimEnd('\\'), destination.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                Application.ShowAlertDialog(StringTable.GetCachedString482());
                return;
            }
            bool subfolders, binary;
            // Options dialog. The subfolder box is hidden and disabled in file mode, but its
            // default checked value is still read.
            using (Form form = new Form { Text = StringTable.GetCachedString483(), Width = 360, Height = 210, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
            {
                Label modeLabel = new Label { Text = StringTable.GetCachedString484(), Left = 18, Top = 18, Width = 280 };
                ComboBox modeBox = new ComboBox { Left = 18, Top = 44, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
                modeBox.Items.Add(StringTable.GetCachedString485());
                modeBox.Items.Add(StringTable.GetCachedString486());
                modeBox.SelectedIndex = 0;
                CheckBox recursive = new CheckBox { Text = StringTable.GetCachedString487(), Left = 18, Top = 80, Width = 280, Checked = true, Enabled = !selectFiles, Visible = !selectFiles };
                Button ok = new Button { Text = StringTable.GetCachedString488(), Left = 130, Top = 118, Width = 90, DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = StringTable.GetString318(), Left = 228, Top = 118, Width = 90, DialogResult = DialogResult.Cancel };
                form.Controls.AddRange(new Control[] { modeLabel, modeBox, recursive, ok, cancel });
                form.AcceptButton = ok; form.CancelButton = cancel;
                // Anything but OK ends the command with nothing converted.
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form) != DialogResult.OK) return;
                subfolders = recursive.Checked;
                // The first list entry selects the DxfOut path; the second selects SaveAs.
                binary = modeBox.SelectedIndex == 0;
            }
            List<string> log = new List<string>();
            // Folder mode fills inputs by scanning, and folders that cannot be read are logged
            // rather than aborting.
            if (!selectFiles) Collect(source, destination, subfolders, inputs, log);
            if (inputs.Count == 0)
            {
                Application.ShowAlertDialog(StringTable.GetCachedString489());
                return;
            }
            int converted = 0, skipped = 0, failed = 0;
            // In folder mode each input's relative path is the input with baseFolder.Length
            // characters cut from its front; file mode uses only the file name, so this prefix
            // does not affect it there.
            string baseFolder = (source ?? destination).TrimEnd('\\') + StringTable.GetCachedString490();
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            using (ProgressMeter meter = new ProgressMeter())
            {
                meter.Start(StringTable.GetCachedString491());
                meter.SetLimit(inputs.Count);
                try
                {
                    foreach (string input in inputs)
                    {
                        // Keeping the relative path reproduces the source subfolder layout under
                        // the destination.
                        string relative = selectFiles ? Path.GetFileName(input) : input.Substring(baseFolder.Length);
                        string extension = binary ? StringTable.GetCachedString493() : StringTable.GetCachedString492();
                        string output = Path.Combine(destination, Path.ChangeExtension(relative, extension));
                        string tempFile = null;
                        try
                        {
                            // An output that already exists is never overwritten; it counts as
                            // skipped.
                            if (File.Exists(output)) { skipped++; log.Add(StringTable.GetCachedString494() + relative); continue; }
                            Directory.CreateDirectory(Path.GetDirectoryName(output));
                            // The temporary file sits in the output folder under a GUID name. The
                            // finished file is therefore moved within one directory, and a partial
                            // write never carries the final name.
                            tempFile = Path.Combine(Path.GetDirectoryName(output), StringTable.GetCachedString495() + Guid.NewGuid().ToString(StringTable.GetString64()) + extension);
                            // A database with no default objects and no document. CloseInput(true)
                            // loads everything and releases the input before writing; DxfOut uses
                            // 16 decimal places and SaveAs uses the current drawing format.
                            using (Database db = new Database(false, true))
                            {
                                db.ReadDwgFile(input, FileOpenMode.OpenForReadAndReadShare, false, StringTable.GetString8());
                                db.CloseInput(true);
                                if (binary) db.DxfOut(tempFile, 16, DwgVersion.Current);
                                else db.SaveAs(tempFile, DwgVersion.Current);
                            }
                            // A missing or empty temporary file counts as a failure, and the
                            // finally block deletes any leftover temporary file.
                            if (!File.Exists(tempFile) || new FileInfo(tempFile).Length == 0) throw new IOException(StringTable.GetCachedString496());
                            File.Move(tempFile, output);
                            converted++;
                            log.Add(StringTable.GetCachedString497() + relative);
                        }
                        catch (Exception ex) { failed++; log.Add(StringTable.GetCachedString498() + relative + StringTable.GetCachedString499() + ex.Message); }
                        finally { if (tempFile != null && File.Exists(tempFile)) try { File.Delete(tempFile); } catch { } meter.MeterProgress(); }
                    }
                }
                finally { meter.Stop(); }
            }
            string summary = converted + StringTable.GetCachedString500() + skipped + StringTable.GetCachedString501() + failed + StringTable.GetCachedString502();
            log.Insert(0, StringTable.GetCachedString503() + DateTime.Now.ToString(StringTable.GetCachedString504()) + StringTable.GetCachedString505() + summary);
            // The log name combines a timestamp with the first six characters of a new GUID, so
            // repeated runs do not collide.
            string logFile = Path.Combine(destination, StringTable.GetCachedString506() + DateTime.Now.ToString(StringTable.GetCachedString507()) + StringTable.GetString7() + Guid.NewGuid().ToString(StringTable.GetString64()).Substring(0, 6) + StringTable.GetCachedString508());
            // If writing fails, logFile is replaced by the error text, so the messages below show
            // the error instead of a path.
            try { File.WriteAllLines(logFile, log, System.Text.Encoding.UTF8); }
            catch (Exception ex) { logFile = StringTable.GetCachedString509() + ex.Message; }
            // The same summary goes to the command line and to an alert that names the
            // destination.
            ed.WriteMessage(StringTable.GetCachedString447() + summary + StringTable.GetCachedString447() + logFile + StringTable.GetCachedString447());
            Application.ShowAlertDialog(summary + StringTable.GetCachedString510() + destination + StringTable.GetCachedString511() + logFile);
        }

        /// <summary>
        /// Adds matching files from folder and, when asked, from its subfolders. It skips the
        /// destination folder itself, so a destination inside the source is not rescanned, and it
        /// skips reparse points. An error is logged for that folder alone; files already added
        /// stay, and sibling folders are still scanned.
        /// </summary>
        private static void Collect(string folder, string destination, bool subfolders, List<string> files, List<string> failures)
        {
            if (string.Equals(Path.GetFullPath(folder).TrimEnd('\\'), destination.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                files.AddRange(Directory.GetFiles(folder, StringTable.GetCachedString512(), SearchOption.TopDirectoryOnly));
                // Deeper levels always recurse, because subfolders is passed on as true.
                if (subfolders) foreach (string child in Directory.GetDirectories(folder))
                    if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) Collect(child, destination, true, files, failures);
            }
            catch (Exception ex) { failures.Add(StringTable.GetCachedString513() + folder + StringTable.GetCachedString499() + ex.Message); }
        }
    }
}
