/*
 * Draws a schematic preview of the inner and outer face sections with GDI+, and manages optional
 * per-layer overrides stored in an XElement set. Component turns recognised failures inside a
 * build into ManualProfileFailure, which carries the layer name. Generate catches that exception,
 * deletes the layer's entry from the set's Overrides and runs the whole build again in a new
 * transaction, up to 20 times. Dependent runs follow-up work and reports any failure without
 * rethrowing it. SaveCleaned copies the Overrides and the Treads/Nosings SectionLateral elements
 * of an attempted set into the drawing's saved set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace SelleTra
{
    /// <summary>Preview of the inner and outer face sections with their profile lines.</summary>
    public static class OffsetSectionPreview
    {
        /// <summary>
        /// Paints a header and three fixed text lines, then two Face bands: the inner face at y 73
        /// and the outer face at y 157. The stringer arguments are optional; when they are null,
        /// neither band draws a stringer rectangle. The smaller font is created here and disposed
        /// when drawing ends.
        /// </summary>
        public static void Draw(System.Drawing.Graphics g, int width, int height,
            System.Drawing.Font font, bool stringer, double inner, double outer,
            double innerCL, double outerCL, double innerWidth, double outerWidth,
            double innerOffset, double outerOffset, bool innerEnabled, bool outerEnabled,
            double? innerStringer = null, double? outerStringer = null,
            double innerStringerWidth = 0, double outerStringerWidth = 0)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The whole surface is cleared first, so redrawing after a setting changes does not
            // paint over the previous preview.
            g.Clear(System.Drawing.Color.FromArgb(244, 247, 250));
            using (System.Drawing.Font small = new System.Drawing.Font(font.FontFamily, 8.5f))
            {
                g.DrawString(stringer ? "Stringer profile section" : "Joist bottom-chord section",
                    font, System.Drawing.Brushes.DarkSlateGray, 10, 8);
                g.DrawString("Editable dashed curve: centreline.  Solid events: live or fixed-width layer lines.",
                    small, System.Drawing.Brushes.DimGray, 10, 32);
                g.DrawString("Both outward faces use the stated thickness before these offsets.",
                    small, System.Drawing.Brushes.DimGray, 10, 48);
                Face(g, width, 73, small, true, stringer, inner, innerCL, innerWidth,
                    innerOffset, innerEnabled, innerStringer, innerStringerWidth);
                Face(g, width, 157, small, false, stringer, outer, outerCL, outerWidth,
                    outerOffset, outerEnabled, outerStringer, outerStringerWidth);
                g.DrawString("Additional layers repeat the selected lateral controls from the centreline.",
                    small, System.Drawing.Brushes.DimGray, 10, height - 16);
            }
        }

        /// <summary>
        /// Draws one face band: a surface strip, a dashed centreline at mid-width, an inner/outer
        /// arrow and, when enabled, the profile line. Lateral model distances are scaled so the
        /// largest one fits into at most min(100, 0.28·width) pixels on either side of the centre.
        /// </summary>
        private static void Face(System.Drawing.Graphics g, int width, int y,
            System.Drawing.Font f, bool left, bool stringer, double outward, double levelCL,
            double geometryWidth, double sideOffset, bool enabled,
            double? stringerOffset, double stringerWidth)
        {
            g.DrawString((left ? "Inner" : "Outer") + " face outward " +
                outward.ToString("0.0###")
                + (enabled ? " CL-to-CL level " + levelCL.ToString("0.0###")
                    : " widths without level dimension"),
                f, System.Drawing.Brushes.DarkSlateGray, 10, y);
            float center = width * 0.5f;
            // delta is the profile line's lateral offset from the centreline. cx is drawn at that
            // offset.
            double delta = levelCL - outward;
            // half is the largest lateral extent to fit, in model units, with a floor of 1 for
            // stringers or 300 for joists. The floor keeps the scale finite when every offset is
            // zero. Example: width 600, joist, delta 50, width 20, side 0 gives half = max(300,
            // 70, 20) = 300. The scale is then 100/300 ≈ 0.33 px per unit, so cx ≈ centre + 16.7.
            double half = System.Math.Max(
                stringer ? 1.0 : 300.0, System.Math.Max(System.Math.Abs(delta) + geometryWidth,
                System.Math.Abs(sideOffset) + geometryWidth));
            if (stringerOffset.HasValue)
            {
                // The stringer rectangle must also fit, so its centre offset plus half its width
                // can widen the scale range.
                half = System.Math.Max(half, System.Math.Abs(stringerOffset.Value - outward)
                    + stringerWidth / 2.0);
            }
            float scale = (float)(System.Math.Min(100.0, width * 0.28) / half);
            float cx = center + (float)delta * scale;
            float side = center + (float)sideOffset * scale;
            float top = y + 29;
            // The inner face's surface strip runs from the centre to the right margin, and the
            // outer face's strip runs from the left margin to the centre.
            float left0 = left ? center : 25;
            float right = left ? width - 25 : center;
            g.FillRectangle(System.Drawing.Brushes.LightGray, left0, top, right - left0, 10);
            g.DrawRectangle(System.Drawing.Pens.SeaGreen, left0, top, right - left0, 10);
            using (System.Drawing.Pen cl = new System.Drawing.Pen(System.Drawing.Color.Gray))
            {
                cl.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                // The dashed grey vertical at mid-width marks the centreline for both faces.
                g.DrawLine(cl, center, y + 20, center, y + 73);
            }
            g.DrawString("Surface", f, System.Drawing.Brushes.SeaGreen,
                left ? width - 67 : 27, top - 15);
            using (System.Drawing.Pen span = new System.Drawing.Pen(
                System.Drawing.Color.DimGray))
            {
                span.StartCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor;
                span.EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor;
                // A fixed 110 px double-headed arrow under the band shows which side is inner and
                // which is outer; it is not scaled.
                g.DrawLine(span, center - 55, y + 67, center + 55, y + 67);
            }
            g.DrawString("inner", f, System.Drawing.Brushes.DimGray, center - 69, y + 58);
            g.DrawString("outer", f, System.Drawing.Brushes.DimGray, center + 58, y + 58);
            // Matching stringer position relative to the joist centreline.
            if (!stringer && stringerOffset.HasValue)
            {
                // The stringer offset is measured from the same outward reference as delta, so the
                // two can be compared on screen.
                float sc = center + (float)(stringerOffset.Value - outward) * scale;
                // A minimum of 1 px keeps a zero or tiny stringer width visible.
                float sw = System.Math.Max(1, (float)stringerWidth * scale);
                g.FillRectangle(System.Drawing.Brushes.PeachPuff,
                    sc - sw / 2, top + 10, sw, 23);
                g.DrawRectangle(System.Drawing.Pens.DarkOrange,
                    sc - sw / 2, top + 10, sw, 23);
                g.DrawString("stringer CL", f, System.Drawing.Brushes.DarkOrange,
                    sc + sw / 2 + 3, top + 17);
            }
            // A disabled face stops here, after the surface, centreline, arrow and any stringer.
            // No profile line or marker is drawn for it.
            if (!enabled) return;
            // Stringer mode draws a box of geometryWidth centred on the profile and a dash-dot
            // marker at the side offset. Joist mode draws only a small circle above the profile
            // line.
            if (stringer)
            {
                float sw = System.Math.Max(1, (float)geometryWidth * scale);
                g.FillRectangle(System.Drawing.Brushes.PeachPuff, cx - sw / 2,
                    top + 10, sw, 24);
                g.DrawRectangle(System.Drawing.Pens.DarkOrange, cx - sw / 2,
                    top + 10, sw, 24);
                using (System.Drawing.Pen marker = new System.Drawing.Pen(
                    System.Drawing.Color.IndianRed)
                { DashStyle = System.Drawing.Drawing2D.DashStyle.DashDot })
                    g.DrawLine(marker, side, top - 3, side, top + 36);
            }
            else
            {
                g.DrawEllipse(System.Drawing.Pens.RoyalBlue, cx - 5, top - 17, 10, 10);
            }
            // The dashed profile line and its label share one colour: orange for stringers, blue
            // for joists.
            using (System.Drawing.Pen line = new System.Drawing.Pen(
                stringer ? System.Drawing.Color.DarkOrange : System.Drawing.Color.RoyalBlue,
                1.5f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                g.DrawLine(line, cx, top - 20, cx, top + 35);
            g.DrawString("profile",
                f, stringer ? System.Drawing.Brushes.DarkOrange : System.Drawing.Brushes.RoyalBlue,
                cx + 5, top + 40);
        }
    }

    /// <summary>Local failure from an optional joist-profile override layer.</summary>
    public sealed class ManualProfileFailure : System.ArgumentException
    {
        /// <summary>Override layer that failed.</summary>
        public readonly string Layer;
        /// <summary>Wraps the local failure, keeping its message and recording
        /// it as the InnerException.</summary>
        /// <param name="layer">The override layer that failed.</param>
        /// <param name="inner">The underlying failure.</param>
        public ManualProfileFailure(string layer, System.Exception inner)
            : base(inner.Message, inner) { Layer = layer; }
    }

    /// <summary>Bounded, attributable self-healing of optional overrides.</summary>
    public static class OverrideRecovery
    {
        /// <summary>Writes one operator-facing notice into the active AutoCAD
        /// command line, if a document is present to receive it.</summary>
        public static void Notice(string message)
        {
            // With no active document the notice is silently dropped.
            var d = Autodesk.AutoCAD.ApplicationServices.Core.Application
                .DocumentManager.MdiActiveDocument;
            // The prefix marks these notices in the command line, and the trailing newline keeps
            // the next prompt on its own line.
            if (d != null) d.Editor.WriteMessage("[WELROZO] " + message + "\n");
        }

        /// <summary>True when the set currently records one overridable layer.</summary>
        public static bool Has(XElement set, string layer)
        {
            // Entries are matched by their Layer attribute. A set without Overrides returns false.
            // Casting a missing attribute gives null, so such entries never match a non-null layer
            // name.
            var o = set.Element("Overrides");
            return o != null && o.Elements("Layer").Any(d => (string)d.Attribute("Layer") == layer);
        }

        /// <summary>Forgets one optional layer and says what happened.</summary>
        public static bool Remove(XElement set, string layer, string reason)
        {
            var o = set.Element("Overrides");
            // Only the first matching entry is removed. A return of false, meaning nothing was
            // found, is what makes Generate rethrow instead of retrying.
            var l = o == null ? null
                : o.Elements("Layer").FirstOrDefault(d => (string)d.Attribute("Layer") == layer);
            if (l == null) return false;
            l.Remove();
            // Underscores in the layer name are shown as spaces, and the failure message becomes
            // the stated reason.
            Notice("Override " + layer.Replace("_", " ") + " was reset to live calculation: " + reason
                + ".  The current CL-to-CL setting was accepted.");
            return true;
        }
        /// <summary>Converts a recognised local failure of an overridden layer
        /// into a ManualProfileFailure.</summary>
        public static void Component(XElement set, string layer, System.Action build)
        {
            try { build(); }
            catch (System.Exception e)
            {
                // A failure is converted only when the layer currently has an override and the
                // exception is an AutoCAD runtime exception or carries one of the listed message
                // texts. The last text is compared case-sensitively at the start of the message.
                // Everything else is rethrown with `throw;`, which keeps the original stack trace.
                if (Has(set, layer)
                    && (e is Autodesk.AutoCAD.Runtime.Exception
                        || e.Message.IndexOf("creation/validation",
                            StringComparison.OrdinalIgnoreCase) >= 0
                        || e.Message.IndexOf("Invalid graph layer",
                            StringComparison.OrdinalIgnoreCase) >= 0
                        || e.Message.StartsWith("controlPoint is outside")))
                    throw new ManualProfileFailure(layer, e);
                throw;
            }
        }

        /// <summary>Writes the attempted overrides and section profiles into the
        /// saved set of the drawing.</summary>
        public static void SaveCleaned(Database db, XElement attempted)
        {
            XElement saved;
            // The saved set is looked up by the attempted set's Drawing attribute. If that read
            // fails, the method returns and nothing is written.
            try { saved = Workflow.ReadSet(db, (string)attempted.Attribute("Drawing")); }
            catch (System.Exception) { return; }
            // Overrides is replaced as a whole. If the attempted set has none, the saved set ends
            // up with none. The XElement copy constructor makes a deep copy, so the two trees
            // share no nodes.
            foreach (string name in new[] { "Overrides" })
            {
                if (saved.Element(name) != null) saved.Element(name).Remove();
                if (attempted.Element(name) != null)
                    saved.Add(new XElement(attempted.Element(name)));
            }
            // For Treads and Nosings only the SectionLateral child is replaced, and only when both
            // sets contain that path element. All other saved content is kept.
            foreach (string name in new[] { "Treads", "Nosings" })
            {
                var savedPath = saved.Element(name);
                var attemptedPath = attempted.Element(name);
                if (savedPath == null || attemptedPath == null) continue;
                if (savedPath.Element("SectionLateral") != null) savedPath.Element("SectionLateral").Remove();
                if (attemptedPath.Element("SectionLateral") != null)
                    savedPath.Add(new XElement(attemptedPath.Element("SectionLateral")));
            }
            // Writing happens in its own committed transaction, separate from any generation
            // transaction.
            using (var t = db.TransactionManager.StartTransaction())
            {
                Workflow.Save(t, db, saved);
                t.Commit();
            }
        }

        /// <summary>Runs a generation, removing a failed override layer and
        /// retrying, at most 20 times.</summary>
        /// <param name="db">The target drawing database.</param>
        /// <param name="set">The in-memory set being generated; its Overrides
        /// list may be trimmed during the retry loop.</param>
        /// <param name="build">One full generation attempt against the target
        /// database; re-run after each recovered failure.</param>
        /// <exception cref="System.ArgumentException">Thrown when every retry
        /// has been used.</exception>
        public static void Generate(Database db, XElement set, System.Action build)
        {
            // Each attempt runs in a fresh transaction. If build throws, the transaction is
            // disposed without a commit, so that attempt's drawing changes are aborted before the
            // override is removed and the loop tries again.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    using (var t = db.TransactionManager.StartTransaction())
                    { build(); t.Commit(); }
                    return;
                }
                catch (ManualProfileFailure e)
                {
                    // If the failing layer is no longer in the set, retrying would repeat the same
                    // failure, so the exception is rethrown. Exceptions other than
                    // ManualProfileFailure are not caught and leave at once.
                    if (!Remove(set, e.Layer, e.Message)) throw;
                }
            }
            // This is reached only after 20 attempts have each ended in a recovered removal.
            throw new System.ArgumentException(
                "The drawing has too many failed centreline commands to recover in one run.");
        }

        /// <summary>Runs follow-up work in its own transaction.</summary>
        /// <param name="db">The target drawing database.</param>
        /// <param name="label">Human-readable name of the follow-up work,
        /// used only for the notice.</param>
        /// <param name="build">Builds that follow-up; a failure here is
        /// reported and swallowed rather than rethrown.</param>
        public static void Dependent(
            Database db, string label, System.Action build)
        {
            try
            {
                // A failure disposes the uncommitted transaction, so the follow-up's partial
                // changes are aborted. The caller receives only the command-line notice.
                using (var t = db.TransactionManager.StartTransaction())
                { build(); t.Commit(); }
            }
            catch (System.Exception e)
            {
                Notice(label + " could not be updated and was skipped: " + e.Message
                    + ".  The drawing and saved settings are unchanged.");
            }
        }
    }
}
