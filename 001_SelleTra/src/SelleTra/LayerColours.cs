/*
 * Lets the user view and override per-layer colours for the stair layers, storing the overrides in
 * an XML file in the user's roaming application data folder. The saved overrides are loaded once
 * into a static dictionary. ApplySavedColour reads that dictionary and falls back to the
 * StairPalette colour, leaving layers that have neither untouched. The JSDLAYERSETUP command reads
 * the current drawing's layer colours and lets the user edit a draft copy of the overrides in a
 * list dialog. The draft can be written to the drawing's layer table or to the file, and only
 * saving the file replaces the static dictionary.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Color = System.Drawing.Color;
using Exception = System.Exception;
namespace SelleTra
{
    /// <summary>Optional per-user layer colour overrides. Layers without an override keep the
    /// shared stair palette colour.</summary>
    public sealed class LayerColours
    {
        static readonly string FileName = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData), "Autodesk", "WELROZO layer colours.xml");
        /// <summary>
        /// Loaded once, when the type is first used; afterwards it is only replaced by the
        /// command's Save step, so edits to the file made outside the command are not seen until
        /// AutoCAD restarts.
        /// </summary>
        static Dictionary<string, int> saved = LoadSaved();
        static readonly string[] Known =
        {
            "0", "1", "7", "L101", "L102", "L103", "L104", "L106", "L107", "L108",
            "LLE1", "LLE2", "LLK1", "LLK2", "LRA1", "LRA2", "L103-IG", "100H-WELROZOLayout", "100H-WELROZOSection",
            "100H-WELROZOTitleBlock", "100H-WELROZOViewPort", "102H-WELROZOLayout", "102H-WELROZOSection", "102H-WELROZOTitleBlock",
            "102H-WELROZOViewPort", "106H_107H-WELROZOLayout", "106H_107H-WELROZOSection", "106H_107H-WELROZOTitleBlock",
            "106H_107H-WELROZOViewPort", "108H-WELROZOLayout", "108H-WELROZOSection", "108H-WELROZOTitleBlock",
            "108H-WELROZOViewPort", "10ST", "10TH", "13_DIM", "13_TXT", "14_DIM", "14_TXT", "15_DIM", "15_TXT",
            "16_DIM", "16_TXT", "200H-WELROZOLayout", "200H-WELROZOSection", "200H-WELROZOTitleBlock",
            "200H-WELROZOViewPort", "2ND", "3RD", "4TH", "5TH", "6TH", "7TH", "8TH", "9TH",
            "A_BORDER", "A_FILL", "A_LINES", "A_PEAK", "A_TEXT", "BALUSTER", "BALUSTER-ANNO",
            "CB", "CB_DIM", "CB_TXT", "CIRLCE", "CIRLCE_DIM", "CIRLCE_TXT", "DESC", "Defpoints",
            "DIM", "DIMENSION", "DOOR", "EVACUATION", "FMAN", "FMAN_DIM", "FMAN_TXT", "GRD",
            "GRD_DIM", "GRD_TXT", "HAN", "HAN_ANNO", "HAN_DIM", "HAN_TXT", "HANDRAIL", "HANDRAIL-ANNO",
            "WELROZO-MDYA", "MULLION_ACCESSORIES", "NOTE", "NS", "NS_DIM", "NS_TXT", "NSHOPSTD", "OPTIMA.PLUS", "PRIVACY",
            "QERP", "QERP_DIM", "QERP_TXT", "RING", "S1", "S1_DIM", "S1_TXT", "S2", "S2_DIM", "S2_TXT",
            "S3", "S3_DIM", "S3_TXT", "S4", "S4_DIM", "S4_TXT", "SEC1", "SEC2", "SHELTER",
            "SITE LAYOUT", "SKIRTING", "SQF", "SQF_DIM", "SQF_TXT", "STARCASE", "STARCASE NAME",
            "Stringers", "STRINGERS_0", "STRINGERS_1", "STRINGERS_10", "STRINGERS_11", "STRINGERS_12",
            "STRINGERS_13", "STRINGERS_14", "STRINGERS_15", "STRINGERS_16", "STRINGERS_17",
            "STRINGERS_18", "STRINGERS_19", "STRINGERS_2", "STRINGERS_3", "STRINGERS_4",
            "STRINGERS_5", "STRINGERS_6", "STRINGERS_7", "STRINGERS_8", "STRINGERS_9", "STRINGERS_ANNO",
            "TEXT", "TURNER.TENSKED", "ULTIMA.T3", "ULTIMA.T3.PLUS", "ULTIMA.VO3", "VO3.PLUS", "WIDTH"
        };
        /// <summary>
        /// Reads each layer element's name and rgb attributes into a case-insensitive map, so a
        /// later element with the same name in any casing overwrites an earlier one. If a missing
        /// or malformed attribute throws partway through, the entries already read are kept and
        /// returned.
        /// </summary>
        static Dictionary<string, int> LoadSaved()
        {
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(FileName))
                    foreach (XElement e in XElement.Load(FileName).Elements("layer"))
                        result[(string)e.Attribute("name")] = (int)e.Attribute("rgb");
            }
            // A malformed optional file must not prevent AutoCAD from creating Stair layers.
            catch (Exception) { /* fall back to defaults */ }
            return result;
        }
        /// <summary>
        /// Layers that have no palette colour fall back to white.
        /// </summary>
        static Color Default(string layer) { return StairPalette.Colour(layer) ?? Color.White; }
        static Color Effective(string layer)
        {
            int rgb;
            // Stored values come from Color.ToArgb, so they include the alpha byte.
            return saved.TryGetValue(layer, out rgb) ? Color.FromArgb(rgb) : Default(layer);
        }
        internal static void ApplySavedColour(LayerTableRecord record)
        {
            int rgb;
            // A layer that has neither a saved override nor a palette colour keeps whatever colour
            // it already has.
            if (!saved.TryGetValue(record.Name, out rgb) && StairPalette.Colour(record.Name) == null) return;
            Color color = Effective(record.Name);
            // Only red, green and blue are copied, so the stored alpha is dropped when the colour
            // becomes a true-colour layer colour.
            record.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(color.R, color.G, color.B);
        }
        [CommandMethod("JSDLAYERSETUP")]
        public void Setup()
        {
            // Does nothing when the licence check fails or no drawing is active.
            if (!Licensing.LicenseManager.CheckLicense()) return;
            Document doc = Application.DocumentManager.MdiActiveDocument; if (doc == null) return;
            Database db = doc.Database;
            List<string> existing = new List<string>();
            Dictionary<string, Color> drawing = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> byLayer = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
                {
                    LayerTableRecord layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    // Only Known layers and layers whose names start with L or S are read from the
                    // drawing; other Known layers appear in the list only through Known.
                    if (!Known.Contains(layer.Name, StringComparer.OrdinalIgnoreCase) && !layer.Name.StartsWith("L", StringComparison.OrdinalIgnoreCase) && !layer.Name.StartsWith("S", StringComparison.OrdinalIgnoreCase)) continue;
                    existing.Add(layer.Name);
                    // Each matching layer's current colour is captured for the Drawing column.
                    // Layers set to ACI 7 are remembered separately so the list can show them as
                    // "ByLayer" instead of a hex value.
                    Autodesk.AutoCAD.Colors.Color c = layer.Color; drawing[layer.Name] = c.ColorValue;
                    if (c.ColorMethod == ColorMethod.ByAci && c.ColorIndex == 7) byLayer.Add(layer.Name);
                }
                tr.Commit();
            }
            // The list rows are the union of Known and the layers read from the drawing. Because
            // Known comes first, Distinct keeps its spelling when a drawing layer differs only in
            // case.
            string[] names = Known.Concat(existing).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n).ToArray();
            // Edits go to this copy, so closing without saving leaves the static overrides
            // unchanged.
            Dictionary<string, int> draft = new Dictionary<string, int>(saved, StringComparer.OrdinalIgnoreCase);
            // This flag is set by "Use Shared" and cleared after each apply. While it is set,
            // applying also rewrites drawing layers that have no draft entry, restoring their
            // palette colour or ACI 7.
            bool reset = false;
            // Writes to a temporary file first and then replaces or moves it over the real file,
            // so a failed write does not truncate the existing overrides. The in-memory overrides
            // are updated only after the file operation succeeds. After "Use Shared" the draft is
            // empty, so saving writes a file with no layers and removes every override.
            void Save()
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                string temp = FileName + ".tmp";
                new XElement("welrozoLayerColours", draft.Select(p => new XElement("layer", new XAttribute("name", p.Key), new XAttribute("rgb", p.Value)))).Save(temp);
                if (File.Exists(FileName)) File.Replace(temp, FileName, null); else File.Move(temp, FileName);
                saved = new Dictionary<string, int>(draft, StringComparer.OrdinalIgnoreCase);
            }
            using (Form f = new Form { Text = "WELROZO Layer Colours", StartPosition = FormStartPosition.CenterParent, Size = new Size(680, 550), MinimumSize = new Size(430, 300) })
            {
                ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
                list.Columns.Add("Layer", 350); list.Columns.Add("Drawing", 130); list.Columns.Add("Draft / Default", 150);
                Func<Color, string> hex = c => "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
                Action<ListViewItem, string, Color> cell = (item, text, c) =>
                {
                    ListViewItem.ListViewSubItem s = item.SubItems.Add(text);
                    s.BackColor = c;
                    // Use a dark text colour for pale autoCAD colours for readability
                    s.ForeColor = c.GetBrightness() < 0.45 ? Color.White : Color.Black;
                };
                // Rebuilds every row from names, drawing, byLayer and draft, so it must be called
                // after any of them change. The third column prefers the draft colour, then the
                // palette colour, then shows "ACI default".
                Action fill = () =>
                {
                    list.BeginUpdate(); list.Items.Clear();
                    foreach (string name in names)
                    {
                        Color currentColor;
                        ListViewItem item = new ListViewItem(name) { UseItemStyleForSubItems = false };
                        if (drawing.TryGetValue(name, out currentColor))
                            cell(item, byLayer.Contains(name) ? "ByLayer" : hex(currentColor), currentColor);
                        else item.SubItems.Add("Not in drawing");
                        Color? fallback = StairPalette.Colour(name);
                        int draftColor;
                        if (draft.TryGetValue(name, out draftColor))
                        { Color draftChoice = Color.FromArgb(draftColor); cell(item, hex(draftChoice), draftChoice); }
                        else if (fallback != null) cell(item, hex(fallback.Value), fallback.Value);
                        else item.SubItems.Add("ACI default");
                        list.Items.Add(item);
                    }
                    list.EndUpdate();
                };
                Action pick = () =>
                {
                    if (list.SelectedItems.Count != 1) return;
                    string layer = list.SelectedItems[0].Text;
                    // The dialog starts at the draft colour if one exists, otherwise the drawing's
                    // current colour, otherwise the default.
                    using (ColorDialog d = new ColorDialog { FullOpen = true, Color =
                        draft.TryGetValue(layer, out int draftRgb) ? Color.FromArgb(draftRgb) :
                        drawing.TryGetValue(layer, out Color drawingColor) ? drawingColor : Default(layer) })
                        if (d.ShowDialog(f) == DialogResult.OK) { draft[layer] = d.Color.ToArgb(); fill(); }
                };
                FlowLayoutPanel footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 82 };
                footer.AutoScroll = true;
                // Every button action runs inside a try block, so a failure such as a file or
                // transaction error is shown in a message box instead of escaping the modal
                // dialog.
                Action<string, Action> Add = (text, action) =>
                {
                    Button b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(95, 30) };
                    b.Click += (sender, e) => { try { action(); } catch (Exception ex) { MessageBox.Show(f, ex.Message); } };
                    footer.Controls.Add(b); return;
                };
                Add("Choose Colour", pick);
                Add("Use Shared", () => { draft.Clear(); reset = true; fill(); });
                Add("Save and Close", () => { Save(); f.Close(); });
                Add("Apply to Drawing", () =>
                {
                    // Only layers that exist in the drawing are written; rows listed only through
                    // Known are never created.
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        LayerTable table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                        foreach (string name in existing)
                        {
                            int draftRgb;
                            bool drafted = draft.TryGetValue(name, out draftRgb);
                            // Without a draft entry a layer is skipped unless "Use Shared" was
                            // pressed since the last apply.
                            if (!drafted && !reset) continue;
                            Color wanted = drafted ? Color.FromArgb(draftRgb) : Default(name);
                            LayerTableRecord layer = (LayerTableRecord)tr.GetObject(table[name], OpenMode.ForWrite);
                            // A reset layer with no palette colour goes back to ACI 7. Example:
                            // after "Use Shared", a drawing layer "S1" with no palette entry
                            // becomes ACI 7 and is shown as "ByLayer" with the white default
                            // behind it.
                            bool shared = !drafted && StairPalette.Colour(name) == null;
                            layer.Color = shared ? Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, 7) : Autodesk.AutoCAD.Colors.Color.FromRgb(wanted.R, wanted.G, wanted.B);
                            // The cached drawing colours are updated to match the layer table, so
                            // the refreshed list shows what was just written without rereading the
                            // database.
                            drawing[name] = wanted;
                            if (shared) byLayer.Add(name); else byLayer.Remove(name);
                        }
                        tr.Commit();
                    }
                    // Applying changes only the drawing; the draft must still be saved for the
                    // override to persist.
                    reset = false; fill(); doc.Editor.Regen();
                });
                // This button closes the form without calling Save, so unsaved draft changes are
                // discarded.
                Add(UiText.StringTable.GetString770(), () => f.Close());
                list.DoubleClick += (sender, e) => pick();
                f.Controls.Add(list); f.Controls.Add(footer);
                // The list is filled before showing, and the call blocks until the form closes.
                fill(); Application.ShowModalDialog(f);
            }
        }
    }
}
