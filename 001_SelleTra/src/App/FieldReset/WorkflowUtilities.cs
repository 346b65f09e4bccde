/*
 * Shared helpers for settings forms and linked drawing entities: they copy XML attribute values
 * into a form's numeric, check and choice controls, build buttons whose clicks run an action and
 * report errors in a message box, and delete a saved element's tagged entities and its
 * named-object entry inside a caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using System.Xml.Linq;

using Autodesk.AutoCAD.DatabaseServices;

using SelleTra;

namespace App.FieldReset
{
    internal static class WorkflowUtilities
    {
        /// <summary>
        /// Skips attributes outside names when a filter is given; numbers parse with the invariant
        /// culture and are clamped, so 150 against a maximum of 100 becomes 100; an out-of-range
        /// choice index is ignored.
        /// </summary>
        internal static void ApplySettings(SettingsForm form, XElement settings, ISet<string> names = null) { if (settings == null) return; foreach (XAttribute attribute in settings.Attributes()) { string name = attribute.Name.LocalName; if (names != null && !names.Contains(name)) continue; if (form.Numbers.ContainsKey(name)) { var number = form.Numbers[name]; if (!decimal.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) throw new ArgumentException(UiText.StringTable.WB() + name); number.Value = Math.Max(number.Minimum, Math.Min(number.Maximum, value)); } else if (form.Checks.ContainsKey(name)) form.Checks[name].Checked = Boolean.Parse(attribute.Value); else if (form.Choices.ContainsKey(name)) { int index = Int32.Parse(attribute.Value, CultureInfo.InvariantCulture); if (index >= 0 && index < form.Choices[name].Items.Count) form.Choices[name].SelectedIndex = index; } } }
        /// <summary>
        /// The handler keeps the action and tab so the click can locate the owning form afterwards.
        /// </summary>
        internal static Button CreateButton(Control tab, int top, string text, System.Action action, int left = 18, int width = 300) { var handler = new ButtonClickHandler { action = action, tab = tab }; Button button = new Button { Left = left, Top = top, Width = width, Height = 34, Text = text }; handler.tab.Controls.Add(button); button.Click += handler.OnClick; return button; }
        /// <summary>
        /// Null elements are ignored; the named-object entry is removed after the tagged entities,
        /// keyed by the element's attribute value.
        /// </summary>
        internal static void RemoveLinkedEntities(Database database, Transaction transaction, XElement element) { if (element == null) return; LiveRemove.RemoveTaggedEntities(database, transaction, element, UiText.StringTable.GetCachedString523(), false, false, null); LiveRemove.RemoveNamedObjectEntry(database, transaction, UiText.StringTable.GetCachedString524(), (string)element.Attribute(UiText.StringTable.GetString33())); }

        private sealed class ButtonClickHandler
        {
            public System.Action action;
            public Control tab;

            /// <summary>
            /// The whole form is repainted after the action; any exception shows its message
            /// instead of propagating.
            /// </summary>
            internal void OnClick(object sender, EventArgs e) { try { action(); var form = tab.FindForm(); if (form != null) form.Invalidate(true); } catch (Exception ex) { MessageBox.Show(tab.FindForm(), ex.Message, UiText.StringTable.GetString991()); } }
        }
    }
}
