/*
 * Builds a custom AutoCAD ribbon tab and keeps it present, with buttons that run commands in the
 * active drawing. Initialize hooks the application Idle event, and every idle pass calls Build.
 * Build returns at once when a tab with TabId already exists, so the tab is created on the first
 * idle pass where the ribbon is available, and again if it is later removed. Failures are
 * throttled through retryAfter and reported once per distinct message through lastError. Buttons
 * pass their command text to one of two ICommand handlers, which either type the command or load a
 * LISP helper and call it.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using WELROZO;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SelleTra
{
    public static class LiveRibbon
    {
        /// <summary>
        /// The tab is found by this Id, both for reuse and for removal, so every lookup must match
        /// it exactly.
        /// </summary>
        private const string TabId       = "WELROZO_AUTOCAD_LIVE_TAB";

        /// <summary>
        /// Earliest UTC time the idle handler may try to build again after a failure; MinValue lets
        /// it try on the very next idle pass.
        /// </summary>
        private static DateTime retryAfter = DateTime.MinValue;
        /// <summary>
        /// Stops a second Initialize call from subscribing Ready twice.
        /// </summary>
        private static bool enabled;
        /// <summary>
        /// Message of the last failure shown, so a failure that repeats every retry is printed only
        /// once.
        /// </summary>
        private static string lastError;

        public static void Initialize()
        {
            if (enabled) return;
            enabled = true;
            Application.Idle += Ready;
        }

        public static void Terminate()
        {
            // Unhooks before removing the tab, so a later idle pass cannot rebuild the tab
            // straight away.
            Application.Idle -= Ready;
            enabled = false;
            var ribbon = ComponentManager.Ribbon;
            if (ribbon == null) return;
            var tab = ribbon.Tabs.FirstOrDefault(d => d.Id == TabId);
            if (tab != null) ribbon.Tabs.Remove(tab);
        }

        private static void Ready(object sender, EventArgs e)
        {
            // Runs on every idle pass, so this check is what spaces out retries after a failure.
            if (DateTime.UtcNow < retryAfter) return;
            try
            {
                Build();
            }
            catch (Exception ex)
            {
                // A failure at 10:00:00 makes idle passes skip building until 10:00:05, after
                // which Build is tried again.
                retryAfter = DateTime.UtcNow.AddSeconds(5);
                var document = Application.DocumentManager.MdiActiveDocument;
                // Nothing is printed when no drawing is open, and lastError is then left
                // unchanged, so the same message can still show once a drawing is active.
                if (document != null && lastError != ex.Message)
                {
                    lastError = ex.Message;
                    document.Editor.WriteMessage("\nLIVE ribbon: " + ex.Message + "\n");
                }
            }
        }

        /// <summary>
        /// Build leaves the visibility of an existing tab as it is; Restore also makes a hidden tab
        /// visible again.
        /// </summary>
        public static void Build() => EnsureTab(show: false);
        internal static bool Restore() => EnsureTab(show: true);

        private static bool EnsureTab(bool show)
        {
            var ribbon = ComponentManager.Ribbon;
            // With no ribbon yet this returns false without throwing, so the idle handler just
            // tries again on the next pass.
            if (ribbon == null) return false;

            var existing = ribbon.Tabs.FirstOrDefault(d => d.Id == TabId);
            if (existing != null)
            {
                if (show) existing.IsVisible = true;
                return true;     // live tab: no rebuild per call, no command echo
            }

            // Panels appear in the order Panel is called below; each ButtonSpec gives label,
            // command, then an optional icon key and tooltip text.
            var tab = new RibbonTab
            {
                Id = TabId,
                Title = "Converter & TC LIVE"
            };

            var p0 = Panel(tab, "Hub & Setup");
            // The third argument is the icon key, so this large button shows the LIVE_BUILD icon
            // while it sends ACCORECMD.
            p0.Items.Add(Make(new ButtonSpec("WELROZO Hub", "ACCORECMD", "LIVE_BUILD"), true));
            AddStack(p0,
                new ButtonSpec("Rebuild", "LIVE_BUILD"),
                new ButtonSpec("Hide/Unhide", "LIVE_UNDO_TOGGLE", "LIVE_BUILD"),
                new ButtonSpec("Clean Hide", "LIVE_CLEAN_HIDE", "LIVE_BUILD"));
            AddStack(p0, new ButtonSpec("Options / Defaults", "ACCORECMD", "ACCORECMD"));

            var p1 = Panel(tab, "Draw");
            Add(p1, "Plan", "PLAN", true);
            AddStack(p1, new ButtonSpec("Edit Plan", "LIVE_EDIT_PLAN", "PLAN"), new ButtonSpec("Add Surface", "ADD_SURFACE"));

            var p2 = Panel(tab, "Structure");
            AddStack(p2, new ButtonSpec("Tread Mat", "LIVE_TREAD"), new ButtonSpec("Landing", "LIVE_LAND", "LIVE_TREAD", "Add or edit a landing"), new ButtonSpec("Frame", "LIVE_FRAME"));
            AddStack(p2, new ButtonSpec("Rail Options", "LIVE_RAIL"), new ButtonSpec("Rail Fill", "LIVE_RAILFILL", "LIVE_TREAD"), new ButtonSpec("Pillar Data", "LIVE_PILLARDATA", "LIVE_TREAD"));
            AddStack(p2, new ButtonSpec("Base Plates", "LIVE_FOOTPLATE", "LIVE_TREAD"), new ButtonSpec("Floor Plate", "LIVE_FLOORPLATE", "LIVE_TREAD"), new ButtonSpec("STB", "LIVE_STB", "LIVE_TREAD"));

            var p3 = Panel(tab, "Setup");
            p3.Items.Add(Make(new ButtonSpec("Project", "LIVE_PROJECT"), true));
            AddStack(p3, new ButtonSpec("Data File", "LIVE_DATA"), new ButtonSpec("Baseline", "LIVE_BASELINE", "LIVE_PROJECT"), new ButtonSpec("Base Plate Holes", "LIVE_BPHOLES", "LIVE_TREAD"));
            AddStack(p3, new ButtonSpec("Pillar Options", "LIVE_PILLAR", "LIVE_PILLAR"), new ButtonSpec("All Info", "LIVE_INFO_ALL", "LIVE_INFO_ALL"));

            var p4 = Panel(tab, "Profiles");
            Add(p4, "Walk line", "LIVE_WALKLINE", true);
            AddStack(p4, new ButtonSpec("Risers only", "LIVE_RISER"), new ButtonSpec("Back risers", "LIVE_BACKRISER"), new ButtonSpec("Twinline", "LIVE_TWINLINE"));

            var p5 = Panel(tab, "Checks");
            AddStack(p5, new ButtonSpec("Validate", "LIVE_CHECK"), new ButtonSpec("Line-by-line", "LIVE_LINE_CHECK", "LIVE_CHECK"));
            AddStack(p5, new ButtonSpec("All Reports", "LIVE_REPORT_ALL", "LIVE_REPORT"), new ButtonSpec("Info", "LIVE_INFO", "LIVE_REPORT"));

            var p6 = Panel(tab, "Converter");
            var mr = new RibbonRowPanel();
            p6.Items.Add(mr);
            // Makes two converter buttons: true gives "Convert files" with CNV_DXF, false gives
            // "Convert drawing" with CNV_DWG, each with its own converter icon.
            foreach (bool files in new[] { true, false })
            {
                var command = files ? "CNV_DXF" : "CNV_DWG";
                var ic = TryIcon(() => DxfConverter.ConverterIcon(files));
                // A row break goes only between buttons, which stacks them one above the other in
                // the row panel.
                if (mr.Items.Count > 0) mr.Items.Add(new RibbonRowBreak());
                // These buttons are built directly rather than through Make, so they have no Id
                // and always use SendCommand.
                mr.Items.Add(new RibbonButton
                {
                    Text = files ? "Convert files" : "Convert drawing", ShowText = true, ShowImage = ic != null,
                    Size = RibbonItemSize.Standard, Orientation = Orientation.Horizontal, Image = ic, LargeImage = ic, CommandParameter = command, CommandHandler = new SendCommand()
                });
            }
            // Separates the Converter info button from the two buttons above it.
            mr.Items.Add(new RibbonRowBreak());
            mr.Items.Add(Make(new ButtonSpec("Converter", "WELROZO_CONVERTER", "WELROZO_CONVERTER", "Use the Convert drawing / Convert files commands here.\r\n\r\nIn AutoCAD, if the command line shows:\r\n  Options: "), false));

            var p7 = Panel(tab, "Reports");
            AddStack(p7, new ButtonSpec("Reports", "LIVE_REPORT", "LIVE_TREAD"), new ButtonSpec("Filter report", "LIVE_FILTER_REPORT", "LIVE_TREAD"), new ButtonSpec("Summary", "LIVE_SUMMARY", "LIVE_TREAD"));
            AddStack(p7, new ButtonSpec("Tread list", "LIVE_TREAD_LIST", "LIVE_TREAD"), new ButtonSpec("Landing list", "LIVE_LAND_LIST", "LIVE_TREAD"), new ButtonSpec("Walk run", "LIVE_WALKRUN", "LIVE_TWINLINE"));
            AddStack(p7, new ButtonSpec("3D outline", "LIVE_OUTLINE3D", "LIVE_TWINLINE"), new ButtonSpec("Twinline 3D", "LIVE_TWINLINE3D", "LIVE_TWINLINE"));

            // After a successful build the retry state is cleared, so a later failure is retried
            // and reported fresh.
            ribbon.Tabs.Add(tab);
            tab.IsVisible = true;
            retryAfter = DateTime.MinValue;
            lastError = null;
            return true;
        }

        private static RibbonPanelSource Panel(RibbonTab tab, string title)
        {
            var s = new RibbonPanelSource { Title = title };
            tab.Panels.Add(new RibbonPanel { Source = s });
            return s;
        }

        /// <summary>
        /// Any exception while loading an icon gives null, so a missing image never stops the tab
        /// from being built.
        /// </summary>
        private static ImageSource TryIcon(Func<ImageSource> load)
        {
            try { return load(); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Icon falls back to the command name and Description falls back to the label when they
        /// are not given.
        /// </summary>
        private sealed class ButtonSpec
        {
            public readonly string Label, Command, Icon, Description;
            public ButtonSpec(string label, string command, string icon = null, string description = null) { Label = label; Command = command; Icon = icon ?? command; Description = description ?? label; }
        }

        private static RibbonButton Make(ButtonSpec spec, bool large)
        {
            // These command names go through RunFileCommand; in the tab built above that includes
            // the "Info" button (LIVE_INFO).
            bool settings = spec.Command == "LIVE_HIDE" || spec.Command == "LIVE_INFO";
            // Both sizes are loaded, and each falls back to the other below, so one available icon
            // is enough for either button size.
            ImageSource small = TryIcon(() => LiveIcons.Wpf(spec.Icon, 16));
            ImageSource laid = TryIcon(() => LiveIcons.Wpf(spec.Icon, 32));
            var b = new RibbonButton
            {
                Id = "WELROZO_AUTOCAD_LIVE_CMD_" + spec.Command,
                Text = spec.Label, ShowText = true,
                ShowImage = (large ? laid ?? small : small ?? laid) != null,
                Size = large ? RibbonItemSize.Large : RibbonItemSize.Standard,
                Orientation = large ? Orientation.Vertical : Orientation.Horizontal,
                Image = small ?? laid, LargeImage = laid ?? small,
                CommandParameter = spec.Command,
                CommandHandler = settings ? (ICommand)new RunFileCommand() : new SendCommand(),
                ToolTip = spec.Description + "\nCommand: " + spec.Command
            };
            return b;
        }

        private static void Add(RibbonPanelSource panel, string label, string command, bool large) => panel.Items.Add(Make(new ButtonSpec(label, command), large));

        /// <summary>
        /// Puts one to three small buttons into a single row panel, with a break between each, so
        /// they stack vertically in the panel.
        /// </summary>
        private static void AddStack(RibbonPanelSource panel, params ButtonSpec[] specs)
        {
            var r = new RibbonRowPanel();
            foreach (var s in specs)
            {
                if (r.Items.Count > 0) r.Items.Add(new RibbonRowBreak());
                r.Items.Add(Make(s, false));
            }
            panel.Items.Add(r);
        }

        private sealed class RunFileCommand : ICommand
        {
            public event EventHandler CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }

            /// <summary>
            /// With no active drawing the button is disabled, since there is no document to send
            /// the command to.
            /// </summary>
            public bool CanExecute(object parameter) => Application.DocumentManager.MdiActiveDocument != null;

            public void Execute(object parameter)
            {
                var button = parameter as RibbonButton;
                // The parameter may be the ribbon button itself or the command string; both lead
                // to the same command text.
                string command = button == null ? parameter as string : button.CommandParameter as string;
                if (string.IsNullOrEmpty(command)) return;

                var document = Application.DocumentManager.MdiActiveDocument;
                if (document == null) return;

                // The LISP helper is looked for in the folder that holds this assembly.
                var helper = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "welrozo_ribbon_cmd.lsp");
                if (!System.IO.File.Exists(helper))
                {
                    document.Editor.WriteMessage("ZennoRix bundle files are not installed: " + helper);
                    return;
                }

                // Forward slashes are needed because a backslash is an escape character inside an
                // AutoLISP string.
                var path = helper.Replace('\\', '/');
                // For LIVE_INFO this sends (progn (load "<folder>/welrozo_ribbon_cmd.lsp")
                // (c:LIVE_INFO)) followed by a carriage return to submit it; the helper is
                // reloaded on every click.
                document.SendStringToExecute("(progn (load \"" + path + "\") (c:" + command + "))\r", true, false, false);
            }
        }

        /// <summary>
        /// Types the command into the active drawing as if it had been entered on the command line.
        /// </summary>
        private sealed class SendCommand : ICommand
        {
            public event EventHandler CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }

            public bool CanExecute(object parameter) => Application.DocumentManager.MdiActiveDocument != null;

            public void Execute(object parameter)
            {
                var button = parameter as RibbonButton;
                string command = button == null ? parameter as string : button.CommandParameter as string;
                if (string.IsNullOrEmpty(command)) return;
                Document document = Application.DocumentManager.MdiActiveDocument;
                // The trailing space submits the command as if typed and
                // entered.
                if (document != null) document.SendStringToExecute(command + " ", true, false, false);
            }
        }
    }
}
