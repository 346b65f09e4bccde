/*
 * Supplies the state holders and helpers behind the stringer fabrication command: the dialog event
 * handlers, small objects that carry one captured value into a predicate or action method, and two
 * hand-written iterators. FabricationDialog keeps grid rows index-aligned with the pieces list; it
 * previews the current row by cutting its blank, and on accept it turns every row into a
 * SplitPart. CarryEtchIterator clips a line, an arc-free polyline or a whole circle to a piece
 * outline. For lines and polyline edges it calls ClipEtch, whose ClipEtchIterator splits one
 * segment at its crossings with the outline and yields the inside parts.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Linq;
using System.Xml.Serialization;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using App.FieldReset;
using UiText;

namespace SelleTra
{
    public partial class StringerFabricationCommands
    {
        /// <summary>
        /// Handler state shared by one dialog: row i of grid describes pieces[i], so the preview
        /// and accept handlers both index pieces by row index.
        /// </summary>
        private sealed class FabricationDialog
        {
            /// <summary>
            /// Supplies UphillLeft for every split, plus Override, Start and End, which fill the
            /// height cells when a row's checkbox is ticked.
            /// </summary>
            public StringerFabricationCommands.FabricationSetup setup;
            public List<Polyline> pieces;
            public List<Tuple<Entity, string>> etchSources;
            /// <summary>
            /// Filled only by AcceptDialog; it is cleared at the start of each accept attempt and
            /// holds one SplitPart per piece once the form result is OK.
            /// </summary>
            public List<StringerFabricationCommands.SplitPart> result;
            public Form form;
            public DataGridView grid;
            public Panel view;

            public FabricationDialog()
            { }

            /// <summary>
            /// WinForms reports a checkbox value change only after the edit is committed, so
            /// committing while the cell is dirty makes OnOverrideCellChanged react as soon as the
            /// box is clicked rather than when focus leaves the cell.
            /// </summary>
            internal void CommitCheckBoxEdit(object sender, EventArgs e)
            {
                if (this.grid.IsCurrentCellDirty && this.grid.CurrentCell is DataGridViewCheckBoxCell)
                {
                    this.grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            }

            /// <summary>
            /// Column 2 is the checkbox and columns 3 and 4 take the two heights. Ticking with
            /// setup.Override true copies setup.Start and setup.End; with Override false both
            /// become 300; unticking sets both to 0. The redraw runs for a change in any cell, not
            /// only the checkbox.
            /// </summary>
            internal void OnOverrideCellChanged(object sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0 && e.ColumnIndex == 2)
                {
                    DataGridViewRow row = this.grid.Rows[e.RowIndex];
                    int height = Convert.ToBoolean(row.Cells[2].Value) ? 300 : 0;
                    row.Cells[3].Value = height > 0 && this.setup.Override ? this.setup.Start : height;
                    row.Cells[4].Value = height > 0 && this.setup.Override ? this.setup.End : height;
                }
                this.view.Invalidate();
            }

            internal void RefreshPreview(object sender, EventArgs e)
            {
                this.view.Invalidate();
            }

            /// <summary>
            /// Draws the current row: its SplitPart is cut from the matching piece, etch sources
            /// are clipped to the cut outline, and the profile is drawn with a text label. When the
            /// cut fails, the failure text is drawn in its place.
            /// </summary>
            internal void PaintPreview(object sender, PaintEventArgs e)
            {
                DataGridViewRow current = this.grid.CurrentRow;
                StringerFabricationCommands.SplitPart split;
                // Rows past the pieces list, or rows whose cells do not read as a valid SplitPart,
                // leave the panel blank.
                if (current == null || current.Index < 0 || current.Index >= this.pieces.Count || !StringerFabricationCommands.ReadSplitPart(current, out split))
                {
                    return;
                }

                // The uphill side comes from the shared setup, not from the grid row, so preview
                // and accept cut the same way.
                split.UphillLeft = this.setup.UphillLeft;
                List<Line> flanges;
                List<Line> etches;
                string failure;
                // The cut outline is disposed by the using block and the flange and etch lines by
                // the finally below; the finally walks both lists even when piece is null.
                using (Polyline piece = StringerFabricationCommands.SplitBlank(this.pieces[current.Index], split, out flanges, out etches, out failure))
                {
                    try
                    {
                        if (piece != null)
                        {
                            List<Point2d> points = StringerFabricationCommands.PreviewPoints(piece);
                            List<Point2d> original = StringerFabricationCommands.PreviewPoints(this.pieces[current.Index]);
                            // Bounds the cut outline by the minimum and then the maximum X of the
                            // uncut piece, so etches are carried only into the part of the cut
                            // inside the original piece's span.
                            List<Point2d> view = StringerFabricationCommands.ClipX(
                                StringerFabricationCommands.ClipX(points, original.Min(z => z.X), true),
                                original.Max(z => z.X), false);
                            // Each entity yielded by CarryEtch is disposed right after use; a line
                            // is cloned first so the etches list owns a separate copy.
                            foreach (Tuple<Entity, string> source in this.etchSources)
                            {
                                foreach (Entity clipped in StringerFabricationCommands.CarryEtch(source.Item1, view))
                                {
                                    using (clipped)
                                    {
                                        Line clippedLine = clipped as Line;
                                        if (clippedLine != null)
                                        {
                                            etches.Add((Line)clippedLine.Clone());
                                        }
                                        Circle circle = clipped as Circle;
                                        if (circle != null)
                                        {
                                            // A whole circle is drawn as 36 chords of PI/18 (10
                                            // degrees) each; step 35 ends at parameter 36·PI/18 =
                                            // 2·PI, which closes the ring.
                                            for (int step = 0; step < 36; step++)
                                            {
                                                etches.Add(new Line(circle.GetPointAtParameter(step * Math.PI / 18d),
                                                    circle.GetPointAtParameter((step + 1) * Math.PI / 18d)));
                                            }
                                        }
                                    }
                                }
                            }

                            // The label joins side, formatted number, separator, thickness,
                            // thickness suffix and quantity, then one of two endings picked by
                            // whether FitsBed accepts the cut piece's extents.
                            StringerFabricationCommands.DrawFabProfile(e, this.view, points, flanges.Concat(etches),
                                split.Side + split.Number.ToString(StringTable.NumberFormat()) + StringTable.StringerPieceSeparator() +
                                split.Thickness.ToString() + StringTable.StringerThicknessSuffix() +
                                split.Quantity.ToString() +
                                (StringerFabricationCommands.FitsBed(piece.GeometricExtents) ? StringTable.GetString8() :
                                    StringTable.StringerOversizeSuffix()));
                        }
                        else
                        {
                            // The text box keeps a 12-pixel margin on each side, and its size is
                            // clamped to at least 1 so a very small panel never yields a zero or
                            // negative rectangle.
                            TextRenderer.DrawText(e.Graphics, failure, this.view.Font,
                                new Rectangle(12, 12, Math.Max(1, this.view.Width - 24), Math.Max(1, this.view.Height - 24)),
                                Color.Firebrick, TextFormatFlags.WordBreak);
                        }
                    }
                    finally
                    {
                        // Disposes the cloned etch copies and the circle chords as well as what
                        // SplitBlank returned.
                        foreach (Line geometry in flanges.Concat(etches))
                        {
                            geometry.Dispose();
                        }
                    }
                }
            }

            /// <summary>
            /// Checks every row in order and stops at the first bad one with a message, leaving the
            /// dialog open. A row fails if it cannot be read, repeats an earlier Side and Number
            /// pair, or cannot be cut. Bed-size warnings are collected and confirmed together at
            /// the end; only then is DialogResult set to OK.
            /// </summary>
            internal void AcceptDialog(object sender, EventArgs e)
            {
                // EndEdit returns false when the cell being edited holds a value it cannot accept;
                // the dialog then stays open so the user can correct it.
                if (!this.grid.EndEdit())
                {
                    return;
                }
                this.result.Clear();
                // Key is Side and Number joined as strings; for example two rows that both read
                // side L with number 3 give the same key, and the second row is rejected.
                HashSet<string> pieceNumbers = new HashSet<string>();
                List<string> warnings = new List<string>();
                for (int row = 0; row < this.pieces.Count; row++)
                {
                    StringerFabricationCommands.SplitPart split;
                    if (!StringerFabricationCommands.ReadSplitPart(this.grid.Rows[row], out split) || !pieceNumbers.Add(split.Side + split.Number))
                    {
                        // Row numbers in messages are 1-based (row + 1).
                        MessageBox.Show(this.form, StringTable.StringerPieceRow() + (row + 1) + StringTable.StringerPieceRowDetail(), StringTable.CommandName());
                        return;
                    }
                    split.UphillLeft = this.setup.UphillLeft;
                    List<Line> flanges;
                    List<Line> etches;
                    string blockingFailure;
                    using (Polyline clipped = StringerFabricationCommands.SplitBlank(this.pieces[row], split, out flanges, out etches, out blockingFailure))
                    {
                        // Accepting needs only the cut outline, so the flange and etch lines are
                        // disposed at once.
                        foreach (Line geometry in flanges.Concat(etches))
                        {
                            geometry.Dispose();
                        }

                        if (clipped == null)
                        {
                            MessageBox.Show(this.form, StringTable.StringerPieceRow() + (row + 1) + StringTable.GetCachedString678() + blockingFailure,
                                StringTable.CommandName());
                            return;
                        }

                        // An empty warning means the piece needs no warning; any other text is
                        // listed with the piece's side and number.
                        string warning = StringerFabricationCommands.BedWarning(clipped.GeometricExtents);
                        if (warning.Length > 0)
                        {
                            warnings.Add(split.Side + split.Number.ToString(StringTable.NumberFormat()) +
                                StringTable.GetCachedString678() + warning);
                        }
                    }

                    this.result.Add(split);
                }

                // All warnings are shown together in one confirmation; declining returns with
                // DialogResult unchanged, so the form stays open.
                if (warnings.Count > 0 && !StringerFabricationCommands.ConfirmOversize(string.Join(StringTable.GetCachedString447(), warnings),
                    StringTable.CancelBlockCutting()))
                {
                    return;
                }
                this.form.DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// Opens an ID and text pair for reading in a transaction set by the caller, which must
        /// still be open when OpenEntity runs.
        /// </summary>
        private sealed class EntityLookup
        {
            public Transaction ActiveTransaction;

            public EntityLookup()
            { }

            internal Tuple<Entity, string> OpenEntity(Tuple<ObjectId, string> u)
            {
                // The entity belongs to the transaction; an object that is not an Entity gives a
                // null first item instead of an exception.
                return Tuple.Create(this.ActiveTransaction.GetObject(u.Item1, OpenMode.ForRead) as Entity, u.Item2);
            }
        }

        /// <summary>
        /// Holds a polygon's points and its source polyline for predicates that need them.
        /// </summary>
        private sealed class SourceContext
        {
            public List<Point2d> Points;
            public Polyline src;

            public SourceContext()
            { }

            internal bool IsNotSource(Tuple<ObjectId, string> u)
            {
                // Drops the pair that refers to the source polyline itself, so a polyline is not
                // matched against its own outline.
                return u.Item1 != this.src.ObjectId;
            }
        }

        /// <summary>
        /// Holds an X value and a polygon for an edge-crossing predicate.
        /// </summary>
        private sealed class CrossingTest
        {
            public double probe;
            public SourceContext Polygon;

            public CrossingTest()
            { }

            /// <summary>
            /// True when the edge from point u to the next point, wrapping at the end, has its ends
            /// on opposite sides of the vertical line at probe.
            /// </summary>
            internal bool IsEdgeCrossing(int u)
            {
                // For points (0,0), (10,0), (10,5) and probe 5: edge 0 runs from X 0 to X 10 and
                // crosses; edge 1 stays at X 10 and does not; edge 2 wraps from (10,5) back to
                // (0,0) and crosses. With strict less-than, a vertex exactly at probe counts as
                // lying to the right.
                return ((this.Polygon.Points[u].X < this.probe) != (this.Polygon.Points[(u + 1) % this.Polygon.Points.Count].X < this.probe));
            }
        }

        /// <summary>
        /// Holds one hole entity so ContainsCut and CutOverlap can serve as one-argument predicates
        /// over many candidates.
        /// </summary>
        private sealed class CutFilter
        {
            public Entity hole;

            public CutFilter()
            { }

            internal bool ContainsHole2(Polyline u)
            {
                return StringerFabricationCommands.ContainsCut(u, this.hole);
            }

            internal bool OverlapsHole(Entity u)
            {
                return StringerFabricationCommands.CutOverlap(u, this.hole);
            }
        }

        /// <summary>
        /// Holds the document, transaction, target block, layer, title height and an add action for
        /// creating entities in one place.
        /// </summary>
        private sealed class CreateContext
        {
            public Document doc;
            public Transaction ActiveTransaction;
            public string layer;
            public BlockTableRecord block;
            public double titleHeight;
            public Action<Entity> @add;

            public CreateContext()
            { }

            internal void AddToBlock(Entity u)
            {
                // The layer is set before the entity is appended, so it enters the block already
                // on the target layer.
                u.Layer = this.layer;
                this.block.AppendEntity(u);
                // The usual AutoCAD order: append to the owning block first, then register with
                // the transaction so it is committed or rolled back with it.
                this.ActiveTransaction.AddNewlyCreatedDBObject(u, true);
            }

            internal void AddTitleText(string text, double x, double y)
            {
                // Goes through the add action instead of AddToBlock, so the caller decides where
                // titles land; the text style comes from FabDetailDrawer.EnsureTextStyle on each
                // call.
                DBText label = new DBText { TextString = text, Position = new Point3d(x, y, 0), Height = this.titleHeight, TextStyleId = FabDetailDrawer.EnsureTextStyle(this.doc.Database, this.ActiveTransaction) };
                this.@add.Invoke(label);
            }
        }

        private sealed class BatchContext
        {
            public string folder;

            public BatchContext()
            { }

            /// <summary>
            /// Item2 is a file name relative to folder; this tests whether that file already exists
            /// there.
            /// </summary>
            internal bool FileExists(Tuple<ObjectId, string, string> u)
            {
                return File.Exists(Path.Combine(this.folder, u.Item2));
            }
        }

        private sealed class OverlapFilter
        {
            public Entity Cut;

            public OverlapFilter()
            { }

            /// <summary>
            /// Tests the entity half of an entity and text pair against the single cut held here.
            /// </summary>
            internal bool OverlapsCut(Tuple<Entity, string> u)
            {
                return StringerFabricationCommands.CutOverlap(u.Item1, this.Cut);
            }
        }

        // Yields the parts of an etch line, polyline or circle that lie inside a piece outline.
        private sealed class CarryEtchIterator : IEnumerable<Entity>, IEnumerable, IEnumerator<Entity>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Progress codes: -2 means not yet started, 0 starting, -1 running or finished, 1, 2
            /// and 3 suspended after yielding a line piece, an edge piece or the circle, and -3 or
            /// -4 while inside a line or edge sub-enumeration.
            /// </summary>
            private int state;
            private Entity current;
            private int initialThreadId;
            private Entity source;
            /// <summary>
            /// Source and Polygon are the inputs; GetEnumerator copies them into source and poly,
            /// so each enumeration works from its own references.
            /// </summary>
            public Entity Source;
            private IList<Point2d> poly;
            public IList<Point2d> Polygon;
            private Polyline polyline;
            /// <summary>
            /// The ClipEtch enumeration in progress, either for a whole Line or for the current
            /// polyline edge.
            /// </summary>
            private IEnumerator<Line> lineEnumerator;
            /// <summary>
            /// Number of edges to clip: a closed polyline with 4 vertices has 4 edges, the last
            /// running from vertex 3 back to 0; an open one has 3.
            /// </summary>
            private int vertexCount;
            private int vertexIndex;

            [DebuggerHidden]
            public CarryEtchIterator(int u)
            {
                this.state = u;
                this.initialThreadId = Environment.CurrentManagedThreadId;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Stopping early from a suspended line or edge state disposes the inner ClipEtch
                // enumerator too.
                switch (this.state)
                {
                    case -3:
                    case 1:
                        this.DisposeLines();
                        break;
                    case -4:
                    case 2:
                        this.DisposeEdges();
                        break;
                }
                this.polyline = null;
                this.lineEnumerator = null;
                this.state = -2;
            }

            /// <summary>
            /// If Advance throws, the iterator disposes itself before the exception propagates.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                bool handled = false;
                try
                {
                    bool result = this.Advance();
                    handled = true;
                    return result;
                }
                finally
                {
                    if (!handled)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            /// <summary>
            /// Dispatches on state: 0 begins, while 1 and 2 resume the line or edge enumeration
            /// after an earlier yield.
            /// </summary>
            private bool Advance()
            {
                switch (this.state)
                {
                    // Source is tried in order as Line, then as arc-free Polyline with a +Z
                    // normal, then as Circle; anything else, including polylines that fail these
                    // checks, yields nothing.
                    case 0:
                        this.state = -1;
                        Line line = this.source as Line;
                        if (line != null)
                        {
                            this.lineEnumerator = StringerFabricationCommands.ClipEtch(this.poly, line.StartPoint, line.EndPoint).GetEnumerator();
                            this.state = -3;
                            return this.NextLinePiece();
                        }
                        this.polyline = this.source as Polyline;
                        if (this.polyline != null && !StringerFabricationCommands.HasArcs(this.polyline) && StringerFabricationCommands.IsPositiveZNormal(this.polyline.Normal))
                        {
                            this.vertexCount = this.polyline.Closed ? this.polyline.NumberOfVertices : this.polyline.NumberOfVertices - 1;
                            this.vertexIndex = 0;
                            return this.NextEdgePiece();
                        }
                        return this.CarryCircle();
                    case 1:
                        this.state = -3;
                        return this.NextLinePiece();
                    case 2:
                        this.state = -4;
                        return this.NextEdgePiece();
                    // A circle is yielded at most once, so the next call ends the sequence.
                    case 3:
                        this.state = -1;
                        return false;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// When the line's pieces run out, the inner enumerator is disposed and the sequence
            /// ends.
            /// </summary>
            private bool NextLinePiece()
            {
                if (this.lineEnumerator.MoveNext())
                {
                    this.current = this.lineEnumerator.Current;
                    this.state = 1;
                    return true;
                }
                this.DisposeLines();
                this.lineEnumerator = null;
                return false;
            }

            /// <summary>
            /// Opens one edge's clip enumeration at a time and yields its pieces; an edge with no
            /// inside part is skipped by looping to the next vertex. After the last edge,
            /// CarryCircle runs; it yields nothing here because the source is not a Circle.
            /// </summary>
            private bool NextEdgePiece()
            {
                while (true)
                {
                    if (this.lineEnumerator == null)
                    {
                        if (this.vertexIndex >= this.vertexCount)
                        {
                            return this.CarryCircle();
                        }
                        // The modulo only takes effect on a closed polyline's last edge; for an
                        // open one vertexIndex + 1 is always below NumberOfVertices.
                        this.lineEnumerator = StringerFabricationCommands.ClipEtch(this.poly, this.polyline.GetPoint3dAt(this.vertexIndex),
                            this.polyline.GetPoint3dAt((this.vertexIndex + 1) % this.polyline.NumberOfVertices)).GetEnumerator();
                        this.state = -4;
                    }
                    if (this.lineEnumerator.MoveNext())
                    {
                        this.current = this.lineEnumerator.Current;
                        this.state = 2;
                        return true;
                    }
                    this.DisposeEdges();
                    this.lineEnumerator = null;
                    this.vertexIndex++;
                }
            }

            /// <summary>
            /// A circle is carried only whole, never cut. It must lie in the Z = 0 plane with a +Z
            /// normal, have its center inside poly, and have no outline edge closer to the center
            /// than its radius.
            /// </summary>
            private bool CarryCircle()
            {
                Circle circle = this.source as Circle;
                if (circle == null || Math.Abs(circle.Center.Z) > 1e-06 || !StringerFabricationCommands.IsPositiveZNormal(circle.Normal)
                    || !StringerFabricationCommands.InsideFab(this.poly, circle.Center.X, circle.Center.Y))
                {
                    return false;
                }

                Point2d center = new Point2d(circle.Center.X, circle.Center.Y);
                for (int i = 0; i < this.poly.Count; i++)
                {
                    Point2d start = this.poly[i];
                    Point2d end = this.poly[(i + 1) % this.poly.Count];
                    double deltaX = end.X - start.X;
                    double deltaY = end.Y - start.Y;
                    double lengthSquared = deltaX * deltaX + deltaY * deltaY;
                    // Zero-length edges are skipped so the projection below never divides by a
                    // near-zero length.
                    if (lengthSquared < 1e-12)
                    {
                        continue;
                    }
                    // Projection parameter clamped to 0..1, so the nearest point is on the
                    // segment, not the infinite line. For an edge (0,0)-(10,0) and center (12,3):
                    // raw 1.2 clamps to 1, nearest is (10,0), and the distance is about 3.6.
                    double along = Math.Max(0.0, Math.Min(1.0, ((center.X - start.X) * deltaX + (center.Y - start.Y) * deltaY) / lengthSquared));
                    Point2d nearest = new Point2d(start.X + (along * deltaX), start.Y + (along * deltaY));
                    // The 1e-7 allowance lets a circle that just touches an edge through. A
                    // radius-3 circle with an edge 3.6 away is kept; a radius-4 circle is dropped.
                    if (nearest.GetDistanceTo(center) < (circle.Radius - 1e-07))
                    {
                        return false;
                    }
                }
                // A new Circle is yielded so the caller may dispose it without affecting the
                // source entity.
                this.current = new Circle(circle.Center, circle.Normal, circle.Radius);
                this.state = 3;
                return true;
            }

            private void DisposeLines()
            {
                this.state = -1;
                if (this.lineEnumerator != null)
                {
                    this.lineEnumerator.Dispose();
                }
            }

            private void DisposeEdges()
            {
                this.state = -1;
                if (this.lineEnumerator != null)
                {
                    this.lineEnumerator.Dispose();
                }
            }

            Entity IEnumerator<Entity>.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            /// <summary>
            /// On the creating thread, an instance still in state -2 serves as its own enumerator;
            /// any other call gets a fresh instance starting at 0, so repeated enumerations never
            /// share progress.
            /// </summary>
            [DebuggerHidden]
            IEnumerator<Entity> IEnumerable<Entity>.GetEnumerator()
            {
                CarryEtchIterator iterator;
                if (this.state == -2 && this.initialThreadId == Environment.CurrentManagedThreadId)
                {
                    this.state = 0;
                    iterator = this;
                }
                else
                {
                    iterator = new CarryEtchIterator(0);
                }
                iterator.source = this.Source;
                iterator.poly = this.Polygon;
                return iterator;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<Entity>)this).GetEnumerator();
            }
        }

        // Yields the segments of a line that lie inside a polygon.
        private sealed class ClipEtchIterator : IEnumerable<Line>, IEnumerable, IEnumerator<Line>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Progress codes: -2 not yet started, 0 starting, 1 suspended after yielding a piece,
            /// -1 finished.
            /// </summary>
            private int state;
            private Line current;
            private int initialThreadId;
            private Point3d start2;
            public Point3d Start2;
            private Point3d end;
            public Point3d End2;
            private IList<Point2d> poly;
            public IList<Point2d> Polygon;
            private double deltaX;
            private double deltaY;
            /// <summary>
            /// Sorted positions along the segment, as fractions from start (0) to end (1), where it
            /// meets outline edges; the two ends are always included.
            /// </summary>
            private List<double> crossings;
            /// <summary>
            /// Index of the upper end of the next interval to test; the interval runs from
            /// crossings[crossingIndex - 1] to crossings[crossingIndex].
            /// </summary>
            private int crossingIndex;

            [DebuggerHidden]
            public ClipEtchIterator(int u)
            {
                this.state = u;
                this.initialThreadId = Environment.CurrentManagedThreadId;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                this.crossings = null;
                this.state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                switch (this.state)
                {
                    // Segments off the Z = 0 plane, or with squared length below 1e-14, yield
                    // nothing.
                    case 0:
                        this.state = -1;
                        if (Math.Abs(this.start2.Z) > 1e-06 || Math.Abs(this.end.Z) > 1e-06)
                        {
                            return false;
                        }
                        this.deltaX = this.end.X - this.start2.X;
                        this.deltaY = this.end.Y - this.start2.Y;
                        if (this.deltaX * this.deltaX + this.deltaY * this.deltaY < 1e-14)
                        {
                            return false;
                        }
                        this.crossings = new List<double> { 0.0, 1.0 };
                        for (int i = 0; i < this.poly.Count; i++)
                        {
                            Point2d edgeStart = this.poly[i];
                            Point2d edgeEnd = this.poly[(i + 1) % this.poly.Count];
                            double edgeX = edgeEnd.X - edgeStart.X;
                            double edgeY = edgeEnd.Y - edgeStart.Y;
                            double denominator = StringerFabricationCommands.Cross(this.deltaX, this.deltaY, edgeX, edgeY);
                            // Edges with a near-zero Cross value are skipped; otherwise along is
                            // the crossing's position on the segment and onEdge its position on
                            // the edge.
                            if (!(Math.Abs(denominator) < 1e-09))
                            {
                                double along = StringerFabricationCommands.Cross(edgeStart.X - this.start2.X, edgeStart.Y - this.start2.Y, edgeX, edgeY) / denominator;
                                double onEdge = StringerFabricationCommands.Cross(edgeStart.X - this.start2.X, edgeStart.Y - this.start2.Y, this.deltaX, this.deltaY) / denominator;
                                // Only crossings strictly inside the segment are added, because 0
                                // and 1 are already present; onEdge may go just past the edge ends
                                // so a crossing at a vertex is not lost.
                                if (along > 0.0 && along < 1.0 && onEdge >= -1e-07 && onEdge <= 1.0000001)
                                {
                                    this.crossings.Add(along);
                                }
                            }
                        }
                        this.crossings.Sort();
                        this.crossingIndex = 1;
                        break;
                    // Resumes after a yield by moving on to the next interval.
                    case 1:
                        this.state = -1;
                        this.crossingIndex++;
                        break;
                    default:
                        return false;
                }

                // For a segment from (-5,5) to (15,5) over a 10 by 10 square at the origin,
                // crossings are {0, 0.25, 0.75, 1}. Only the interval 0.25 to 0.75 has its
                // midpoint, x = 5, inside, so it yields (0,5)-(10,5).
                for (; this.crossingIndex < this.crossings.Count; this.crossingIndex++)
                {
                    double from = this.crossings[this.crossingIndex - 1];
                    double to = this.crossings[this.crossingIndex];
                    double middle = (from + to) * 0.5;
                    // Intervals of width 1e-8 or less are skipped, which drops the repeated value
                    // that appears when the segment passes through a vertex shared by two edges.
                    if (to - from > 1e-08 && StringerFabricationCommands.InsideFab(this.poly, this.start2.X + (this.deltaX * middle), this.start2.Y + (this.deltaY * middle)))
                    {
                        // Pieces are new Line objects at Z = 0, owned by the caller.
                        this.current = new Line(new Point3d(this.start2.X + (this.deltaX * from), this.start2.Y + (this.deltaY * from), 0.0),
                            new Point3d(this.start2.X + (this.deltaX * to), this.start2.Y + (this.deltaY * to), 0.0));
                        this.state = 1;
                        return true;
                    }
                }
                return false;
            }

            Line IEnumerator<Line>.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            /// <summary>
            /// Same reuse rule as CarryEtchIterator: an instance in state -2 serves as its own
            /// enumerator on the creating thread; otherwise a fresh one is made, and the inputs are
            /// copied either way.
            /// </summary>
            [DebuggerHidden]
            IEnumerator<Line> IEnumerable<Line>.GetEnumerator()
            {
                ClipEtchIterator iterator;
                if (this.state == -2 && this.initialThreadId == Environment.CurrentManagedThreadId)
                {
                    this.state = 0;
                    iterator = this;
                }
                else
                {
                    iterator = new ClipEtchIterator(0);
                }
                iterator.poly = this.Polygon;
                iterator.start2 = this.Start2;
                iterator.end = this.End2;
                return iterator;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<Line>)this).GetEnumerator();
            }
        }
    }
}
