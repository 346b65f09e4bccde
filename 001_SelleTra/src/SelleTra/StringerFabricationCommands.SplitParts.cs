/*
 * Builds fabrication blanks for split stringer parts and gathers per-part options from the user.
 * SplitBlank either passes the profile straight to ViewedBlank or, when saw filling is on, first
 * replaces the top edge with a straight face that follows the bottom rail's slope. It then records
 * saw lines wherever that face sits above the original top segments. SplitPartOptions fills a grid
 * with one row per piece, wires the preview and edit handlers, and returns true only when the
 * dialog closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Exception = System.Exception;

namespace SelleTra
{
    public partial class StringerFabricationCommands
    {
        /// <summary>
        /// On failure it returns null and sets reason. Trims always come from ViewedBlank, and saw
        /// lines are only produced on the FillSaw path.
        /// </summary>
        private static Polyline SplitBlank(Polyline profile, SplitPart part, out List<Line> trims, out List<Line> saw, out string reason)
        {
            var state = new BlankSplitState();
            state.profile = profile;
            trims = new List<Line>();
            saw = new List<Line>();
            reason = "";
            // Without saw filling, the profile is used unchanged and saw stays empty.
            if (!part.FillSaw) return ViewedBlank(state.profile, part.Start, part.End, part.UphillLeft, out trims, out reason);
            state.Points = Enumerable.Range(0, state.profile.NumberOfVertices).Select(state.GetPoint).ToList();
            state.LowStation = state.Points.Min(DelegateCache.Instance.GetXFour);
            state.HighStation = state.Points.Max(DelegateCache.Instance.GetXFour);

            // The vertices at each end station are ordered so that First and Last give the two
            // extreme vertices used as rail endpoints below.
            var lowEnd = Enumerable.Range(0, state.Points.Count).Where(state.IsAtLowStation).OrderBy(state.GetY).ToArray();
            var highEnd = Enumerable.Range(0, state.Points.Count).Where(state.IsAtHighStation).OrderBy(state.ReadHeight).ToArray();
            // Each end station needs at least two vertices, a top and a bottom, before the rails
            // can be traced.
            if (lowEnd.Length < 2 || highEnd.Length < 2)
            {
                reason = "slope requires highest and lowest rails";
                return null;
            }
            // EndChain is called twice with the endpoint pairs swapped, giving the upper chain and
            // the lower chain. A null result means no path was found.
            List<Point2d> upper = EndChain(state.Points, lowEnd.Last(), highEnd.Last(), lowEnd.First(), highEnd.First());
            List<Point2d> lower = EndChain(state.Points, lowEnd.First(), highEnd.First(), lowEnd.Last(), highEnd.Last());
            // The upper chain is rejected if any adjacent pair of its points is flagged by the
            // IsLeftOf test.
            if (upper == null || lower == null || Enumerable.Zip(upper, upper.Skip(1), DelegateCache.Instance.IsLeftOf).Any(DelegateCache.Instance.IdentityFlag))
            {
                reason = "slope found no single stable endpoint-rail path";
                return null;
            }
            // The slope is the lower chain's rise over the full station span. For example, a rise
            // from 0 to 150 over stations 0 to 3000 gives 0.05.
            state.slope = (lower.Last().Y - lower.First().Y) / (state.HighStation - state.LowStation);
            // The face starts at maxUpper on the low station and climbs at the lower slope. With
            // maxUpper 200, slope 0.05 and a span of 3000, it ends at 350.
            double maxUpper = upper.Max(state.ResidualHeight);
            var linearFace = new[]
            {
                new Point2d(state.LowStation, maxUpper),
                new Point2d(state.HighStation, maxUpper + state.slope * (state.HighStation - state.LowStation))
            };
            // The planed outline is the face followed by the lower chain reversed. It is disposed
            // here, so only the blank derived from it is returned.
            using (var planedProfile = PreserveEdges(state.profile, linearFace.Concat(lower.AsEnumerable().Reverse()).ToList()))
            {
                var blank = ViewedBlank(planedProfile, part.Start, part.End, part.UphillLeft, out trims, out reason);
                if (blank == null) return null;
                for (int i = 1; i < upper.Count; i++)
                {
                    var a = upper[i - 1];
                    var b = upper[i];
                    // Zero-length segments are skipped.
                    if (a.GetDistanceTo(b) < 1e-6) continue;
                    double x = (a.X + b.X) / 2;
                    double rise = maxUpper + state.slope * (x - state.LowStation);
                    // A vertical segment on an end station is skipped when that end has a nonzero
                    // length. UphillLeft decides whether Start or End belongs to the low station.
                    if (Math.Abs(a.X - b.X) < 1e-7)
                    {
                        if ((part.UphillLeft ? part.End : part.Start) > 0 && Math.Abs(x - state.LowStation) < 1e-7) continue;
                        if ((part.UphillLeft ? part.Start : part.End) > 0 && Math.Abs(x - state.HighStation) < 1e-7) continue;
                    }
                    // A saw line is added where the face at the segment midpoint is above the
                    // segment's mid height. For example, a rise of 230 over a midpoint of 220 adds
                    // a line.
                    if (rise > (a.Y + b.Y) / 2 + 1e-6)
                        saw.Add(new Line(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0)));
                }
                return blank;
            }
        }

        private static bool SplitPartOptions(List<Polyline> pieces, bool[] rolled, bool sawDefault, FabricationSetup setup, List<Tuple<Entity, string>> etchSources, out List<SplitPart> selected)
        {
            var dialog = new FabricationDialog();
            dialog.setup = setup;
            dialog.pieces = pieces;
            dialog.etchSources = etchSources;
            dialog.result = new List<SplitPart>();
            // selected refers to the same list as dialog.result, so anything the dialog handlers
            // add to it appears in the caller's list.
            selected = dialog.result;
            dialog.form = FabDialog("Part Options", 750, 415);
            try
            {
                dialog.form.Controls.Add(new Label { Left = 16, Top = 15, Width = 710, Height = 44, Text = "Face " + dialog.setup.Face + ": Left/Start is the left end of the representative piece, and Right/End is the right end." });
                dialog.grid = new DataGridView { Left = 16, Top = 66, Width = 716, Height = 276, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom };
                dialog.form.Controls.Add(dialog.grid);
                dialog.grid.Columns.Add("Side", "Face"); dialog.grid.Columns.Add("Index", "Part#");
                dialog.grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Rolled", HeaderText = "Rolled" });
                dialog.grid.Columns.Add("LeftStart", "Left/Start mm"); dialog.grid.Columns.Add("RightEnd", "Right/End mm");
                dialog.grid.Columns.Add("Thickness", "Height mm"); dialog.grid.Columns.Add("Count", "Qty");
                dialog.grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Saw", HeaderText = "Fill saw cuts" });
                // Part numbers descend when UphillLeft is set, so three pieces show as 3, 2, 1.
                // Rolled pieces default to 300 at both ends unless Override is set, in which case
                // the setup's Start and End are used. Unrolled pieces default to 0.
                for (int i = 0; i < dialog.pieces.Count; i++)
                    dialog.grid.Rows.Add(dialog.setup.Side, dialog.setup.UphillLeft ? dialog.pieces.Count - i : i + 1, rolled[i],
                        rolled[i] && !dialog.setup.Override ? 300d : (rolled[i] ? dialog.setup.Start : 0), rolled[i] && !dialog.setup.Override ? 300d : (rolled[i] ? dialog.setup.End : 0),
                        dialog.setup.Thickness, 1, sawDefault);
                dialog.view = FabPreview();
                dialog.grid.CurrentCellDirtyStateChanged += dialog.CommitCheckBoxEdit;
                dialog.grid.CellValueChanged += dialog.OnOverrideCellChanged;
                dialog.grid.SelectionChanged += dialog.RefreshPreview;
                dialog.view.Paint += dialog.PaintPreview;
                var ok = FabButton(dialog.form, "Accept", 468, 365, 125); var cancel = FabButton(dialog.form, "Cancel", 605, 365, 125);
                cancel.DialogResult = DialogResult.Cancel; dialog.form.CancelButton = cancel; dialog.form.AcceptButton = ok;
                ok.Click += dialog.AcceptDialog;
                return ShowFabDialog(dialog.form, "Part Options", ok, cancel, false, dialog.view, null, null) == DialogResult.OK;
            }
            finally { dialog.form?.Dispose(); }
        }
    }
}
