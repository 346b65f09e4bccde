/*
 * Turns on a non-public Control property, found by reflection under a name from StringTable, for a
 * form and its Panel, TabControl, TabPage and PictureBox descendants. It keeps doing so for
 * controls added later through ControlAdded handlers. Each form is registered once in a static set
 * and removed when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using UiText;

namespace Licensing {
    static class DoubleBufferingHelper {
        static readonly HashSet<Form> Forms = [];
        static readonly PropertyInfo Buffered = typeof(Control).GetProperty(StringTable.GetString4077(),
            BindingFlags.Instance | BindingFlags.NonPublic);
        internal static void AttachBufferedHandlers(Form form) {
            // A second call for the same form does nothing, so its handlers are never attached
            // twice.
            if(!Forms.Add(form))
                return;
            HashSet<Control> watched = [];
            Action<Control> attach = null;
            attach = control => {
                // The per-form watched set keeps each control from being handled or hooked more
                // than once, even though Load walks the tree again.
                if(control.IsDisposed || !watched.Add(control))
                    return;
                // If the property lookup failed, the handlers are still attached but nothing is
                // set.
                if(Buffered != null
                    && control is Form or Panel or TabControl or TabPage or PictureBox)
                    Buffered.SetValue(control, true, null);
                control.ControlAdded += (_, e) => attach(e.Control);
                foreach(Control child in control.Controls)
                    attach(child);
            };
            attach(form);
            // Load walks the tree again to catch controls created between attaching and loading.
            // Controls already seen are skipped.
            form.Load += (_, _) => {
                attach(form);
                foreach(Control child in form.Controls)
                    attach(child);
            };
            form.Disposed += (_, _) => {
                // Removing the form drops the static set's reference, so the set does not keep a
                // disposed form alive.
                Forms.Remove(form);
                watched.Clear();
            };
        }
    }
}
