/*
 * Builds flat rail blanks for one hand-rail piece and places them in the current drawing space.
 * GenerateRailPieces measures the rail profile section once. It then splits each visible path
 * range at its active stations and plans a detail for each subpiece. AddBlank outlines each
 * subpiece as a closed polyline between the low and high offsets of its clipped path, optionally
 * extending the ends and recording trim lines. After checking that every station was used, it asks
 * for a placement point, stacks the pieces downward in one transaction and disposes the shared
 * BlankPiece list in a finally block.
 */
namespace App.FieldReset
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Geometry;
    using NorvaRo;
    using SelleTra;
    using Stairs;
    using UiText;

    /// <summary>
    /// Builds flat rail blanks and their removed-trim lines.
    /// </summary>
    internal static class RailBlankBuilder
    {
        /// <summary>
        /// Interlocking blank auto-Polyline layer.
        /// </summary>
        private const string BlankLayer = "WELROZO_FAB_RAIL_BLANK";

        /// <summary>
        /// Removed-trim auto-Line layer.
        /// </summary>
        private const string TrimLayer = "WELROZO_FAB_RAIL_TRIM";

        /// <summary>
        /// InvariantCulture decimal-point number text.
        /// </summary>
        /// <param name="number">The value.</param>
        /// <returns>Invariant text.</returns>
        private static string N(double number) =>
            number.ToString(StringTable.GetString346(), CultureInfo.InvariantCulture);

        /// <summary>
        /// Appends a generated entity to ModelSpace on a named layer.
        /// </summary>
        /// <param name="tr">The open transaction.</param>
        /// <param name="space">ModelSpace, write-open.</param>
        /// <param name="ent">The entity.</param>
        /// <param name="layer">The layer name.</param>
        private static void Add(Transaction tr, BlockTableRecord space, Entity ent, string layer)
        {
            // The layer is only named here; GenerateRailPieces calls Persistence.Layer for every
            // layer used before any Add.
            ent.Layer = layer;
            space.AppendEntity(ent);
            // Registering with the transaction ties the entity to its commit or abort, and gives
            // it a non-null ObjectId, so BlankPiece.Dispose will then leave it alone.
            tr.AddNewlyCreatedDBObject(ent, true);
        }

        /// <summary>
        /// Offsets a rail path to one side by the absolute distance.
        /// </summary>
        /// <param name="vertices">The rail path.</param>
        /// <param name="distance">Signed offset distance.</param>
        /// <returns>The offset path.</returns>
        private static System.Collections.Generic.List<RailVertex> OffsetEdge(System.Collections.Generic.List<RailVertex> vertices, double distance) =>
            SelleTra.Workflow.OffsetCurve(vertices, Math.Abs(distance), distance >= 0);

        /// <summary>
        /// Lifts a plane point to a 3D point at zero elevation.
        /// </summary>
        /// <param name="point">The plane point.</param>
        /// <returns>The 3D point.</returns>
        private static Point3d ToPoint3d(Point2d point) => new Point3d(point.X, point.Y, 0);

        /// <summary>
        /// Outlines one blank between its lower and upper edges, lengthening the ends for
        /// interlocking when requested.
        /// </summary>
        /// <param name="piece">The piece receiving the blank.</param>
        /// <param name="vertices">The clipped rail path.</param>
        /// <param name="low">Lower edge offset.</param>
        /// <param name="high">Upper edge offset.</param>
        /// <param name="fe">Start interlocking extra length.</param>
        /// <param name="fr">End interlocking extra length.</param>
        private static void AddBlank(BlankPiece piece, System.Collections.Generic.List<RailVertex> vertices, double low, double high, double fe, double fr)
        {
            // Both edges are offset copies of the same path, and OffsetEdge picks the side from
            // the sign. For example, low = -20 and high = 30 give edges 20 and 30 away, on
            // opposite sides.
            var upper = OffsetEdge(vertices, high);
            var lower = OffsetEdge(vertices, low);
            // An edge with fewer than two vertices cannot bound an area, and the end handling
            // below reads first and last vertices.
            if (upper.Count < 2 || lower.Count < 2)
            {
                throw new ArgumentException(StringTable.yz());
            }

            // MinX and MaxX come from the end vertices before any extension, so they describe the
            // unextended piece; placement later shifts them by the same x as the blank.
            piece.MinX = Math.Min(upper[0].Point.X, lower[0].Point.X);
            piece.MaxX = Math.Max(upper.Last().Point.X, lower.Last().Point.X);
            // Extensions at or below 0.001 count as none, matching the RangeSplitter tolerance.
            if (fe > 0.001 || fr > 0.001)
            {
                // The temporary polyline is built only to read end tangents and is disposed by the
                // using block.
                using (var path = SelleTra.Workflow.Poly(vertices, 0, 0))
                {
                    // Polyline parameter 0 is the first vertex and Count - 1 is the last, so these
                    // are unit tangents at the two ends.
                    var startDirection = path.GetFirstDerivative(0.0).GetNormal();
                    var endDirection = path.GetFirstDerivative((double)(vertices.Count - 1)).GetNormal();
                    // The start shift points backward along the start tangent and the end shift
                    // forward along the end tangent; a tangent of (1,0) with fe = 5 gives a start
                    // shift of (-5,0).
                    var startShift = new Vector2d(-startDirection.X, -startDirection.Y) * fe;
                    var endShift = new Vector2d(endDirection.X, endDirection.Y) * fr;
                    if (fe > 0.001)
                    {
                        // Trim lines span the original ends before extension, marking where the
                        // extra interlocking length will be cut off.
                        piece.Trim.Add(new Line(ToPoint3d(lower[0].Point), ToPoint3d(upper[0].Point)));
                    }

                    if (fr > 0.001)
                    {
                        piece.Trim.Add(new Line(ToPoint3d(lower.Last().Point), ToPoint3d(upper.Last().Point)));
                    }

                    // Both edges get the same shift, so the extended ends stay square to each
                    // other; the added vertex sets only Point.
                    foreach (var edge in new[] { upper, lower })
                    {
                        if (fe > 0.001)
                        {
                            edge.Insert(0, new RailVertex { Point = edge[0].Point + startShift });
                        }

                        if (fr > 0.001)
                        {
                            edge.Add(new RailVertex { Point = edge.Last().Point + endShift });
                        }
                    }
                }
            }

            // The upper edge is walked forward and the lower edge backward, so the vertices trace
            // around the piece once.
            var blank = new Polyline(upper.Count + lower.Count);
            piece.Blank = blank;
            foreach (var vertex in upper)
            {
                blank.AddVertexAt(blank.NumberOfVertices, vertex.Point, vertex.Bulge, 0, 0);
            }

            for (int i = lower.Count - 1; i >= 0; i--)
            {
                // Walking the lower edge backward traverses segment i-1 in reverse, which flips
                // its arc, so its bulge is negated. The final vertex, lower[0], gets 0 so the
                // closing segment back to upper[0] is straight.
                blank.AddVertexAt(blank.NumberOfVertices, lower[i].Point, i > 0 ? -lower[i - 1].Bulge : 0, 0, 0);
            }

            blank.Closed = true;
            // A near-zero area means the two edges collapsed onto each other and no usable blank
            // exists.
            if (blank.Area < 0.001)
            {
                throw new ArgumentException(StringTable.ZA());
            }
        }

        /// <summary>
        /// Builds and places the flat blanks of one rail piece.
        /// </summary>
        /// <param name="document">AutoCAD document.</param>
        /// <param name="user">The stair model.</param>
        /// <param name="pieceXElement">Just-generated hand-rail PIECE element.</param>
        /// <param name="side">Hand-rail side.</param>
        /// <param name="fe">Start interlocking extra thickness.</param>
        /// <param name="fr">End interlocking extra thickness.</param>
        internal static void GenerateRailPieces(
            Document document,
            SelleTra.Model user,
            XElement pieceXElement,
            string side,
            double fe,
            double fr)
        {
            var database = document.Database;
            var editor = document.Editor;
            var handrail = pieceXElement.Element(StringTable.GetString878());
            var outputs = new System.Collections.Generic.List<BlankPiece>();
            double[] stations = SelleTra.RailPieceCommands.Stations(pieceXElement, side);
            // Holds each station that some visible range reports as active; a HashSet counts a
            // station shared by several ranges once.
            var activeStations = new System.Collections.Generic.HashSet<double>();
            // The copy keeps the attribute change on the next line off the caller's element; only
            // the copy goes to BuildFabDetail and ForwardOffset.
            var model = new XElement(pieceXElement);
            model.SetAttributeValue(StringTable.pD(), StringTable.pg());
            double length;
            double low;
            double high;
            double cleanX;
            // The section is drawn at the origin along X at unit scale only to measure it. Length
            // is its X span, low and high are its Y bounds used as edge offsets, and cleanX adds
            // the profile centre X to the read offsets. The second offset is added for one side
            // only; extents of 10..50 put the centre at 30.
            using (var cleanFrame = SelleTra.RailProfiles.Section(handrail, side, Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, 1))
            {
                var cleanExt = cleanFrame.GeometricExtents;
                length = cleanExt.MaxPoint.X - cleanExt.MinPoint.X;
                low = cleanExt.MinPoint.Y;
                high = cleanExt.MaxPoint.Y;
                cleanX = (SelleTra.Workflow.ReadDouble(handrail, StringTable.GetString876(), 0) + (side == StringTable.GetString1057() ? SelleTra.Workflow.ReadDouble(handrail, StringTable.yd(), 0) : 0))
                    + ((cleanExt.MaxPoint.X + cleanExt.MinPoint.X) / 2);
            }

            // The finally block disposes every BlankPiece created, even when a check below throws.
            try
            {
                foreach (var visible in SelleTra.RailPieceCommands.Visible(database, user, pieceXElement, side))
                {
                    double[] locallyActive = SelleTra.RailPieceCommands.Active(visible.Item1, stations, [visible.Item2]);
                    foreach (double r in locallyActive)
                    {
                        _ = activeStations.Add(r);
                    }

                    // For example, range [0,100] with active stations 40 and 70 yields [0,40],
                    // [40,70] and [70,100]; stations within tolerance of an end are skipped.
                    foreach (double[] localRange in RangeSplitter.SplitRanges([visible.Item2], locallyActive))
                    {
                        // The piece is listed before it is filled, so the finally block still
                        // disposes it if a later step throws.
                        var current = new BlankPiece();
                        outputs.Add(current);
                        // On one side with the design enabled, a subpiece running below 0 or past
                        // the plan length is refused when that end's flag reads exactly 1.
                        if (side == StringTable.GetString896() && SelleTra.HandrailDesign.Enabled(handrail)
                            && ((localRange[0] < -0.001 && SelleTra.Workflow.ReadDouble(handrail, StringTable.Za(), 0) == 1)
                            || (localRange[1] > user.Plan.Length + 0.001 && SelleTra.Workflow.ReadDouble(handrail, StringTable.ZB(), 0) == 1)))
                        {
                            throw new System.ArgumentException(StringTable.Zb());
                        }

                        // The x offset takes the model's Clockwise sign, and both ends pass
                        // through ForwardOffset on the copied model.
                        current.Plan = FabDetailDrawer.BuildFabDetail(user, model, MirrorHelpers.ForwardOffset(model, localRange[0]), MirrorHelpers.ForwardOffset(model, localRange[1]), length, (user.Clockwise ? 1 : -1) * cleanX);
                        // Pieces with a plan corner, or rolled pieces with a straight, are
                        // refused; the message lists breaks strictly inside the range, formatted
                        // with N.
                        if (current.Plan.HasPlanCorner || (current.Plan.Rolled && current.Plan.HasStraight))
                        {
                            var s = SelleTra.LivePathExtensions.Breaks(user).Where(ab => RangeSplitter.IsStrictlyInside(ab.Item1, localRange)).Select(ab => N(ab.Item1)).ToArray();
                            throw new System.ArgumentException(StringTable.ZC() + (s.Length != 0 ? StringTable.Zc() + string.Join(StringTable.kw(), s) + StringTable.GetCachedString622() : StringTable.GetString113()));
                        }

                        // A non-rolled plan is replaced by an empty DetailResult, and such pieces
                        // get zero extensions below, so they have no trim lines.
                        if (!current.Plan.Rolled)
                        {
                            current.Plan.Dispose();
                            current.Plan = new FabDetailDrawer.DetailResult();
                        }

                        var bladeVertices = SelleTra.RailPieceCommands.Clip(visible.Item1, localRange[0], localRange[1]);
                        AddBlank(current, bladeVertices, low, high, current.Plan.Rolled ? fe : 0, current.Plan.Rolled ? fr : 0);
                    }
                }

                // If any station was never reported active by a visible range, the whole run is
                // refused before anything is placed.
                if (activeStations.Count != stations.Length)
                {
                    throw new System.ArgumentException(StringTable.ZD());
                }

                if (outputs.Count == 0)
                {
                    throw new System.ArgumentException(StringTable.Zd());
                }

                // Nothing has been added to the drawing yet, so cancelling just returns and the
                // finally block frees all pieces.
                var placement = editor.GetPoint(StringTable.ZE());
                if (placement.Status != PromptStatus.OK)
                {
                    return;
                }

                // GetPoint returns UCS coordinates; transforming gives world coordinates to match
                // the blanks.
                var plane = placement.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                double y = plane.Y;
                string prefix = side == StringTable.GetString896() ? StringTable.Zf() : side == StringTable.GetString1056() ? StringTable.ZF() : StringTable.Ze();
                using (var tr = database.TransactionManager.StartTransaction())
                {
                    foreach (string l in new[] { BlankLayer, TrimLayer, StringTable.sK() })
                    {
                        SelleTra.Persistence.Layer(database, tr, l, false);
                    }

                    var space = (BlockTableRecord)tr.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
                    int index = 0;
                    foreach (var output in outputs)
                    {
                        var ext = output.Blank.GeometricExtents;
                        // With plane.X = 500 and blank extents 100..300, x = 300, centring the
                        // blank on the picked X.
                        double x = plane.X - ((ext.MinPoint.X + ext.MaxPoint.X) / 2);
                        // The blank top lands 60 plus Room below y; y = 0, MaxY = 40 and Room = 20
                        // give targetY = -120, with the top at -80.
                        double targetY = y - ext.MaxPoint.Y - output.Plan.Room - 60;
                        var shift = Matrix3d.Displacement(new Vector3d(x, targetY, 0));
                        // The same matrix moves the blank and its trim lines, so they stay
                        // aligned.
                        output.Blank.TransformBy(shift);
                        Add(tr, space, output.Blank, BlankLayer);
                        foreach (var line in output.Trim)
                        {
                            line.TransformBy(shift);
                            line.ColorIndex = 4;
                            Add(tr, space, line, TrimLayer);
                        }

                        // Index is incremented before use, so labels number from 1 and follow the
                        // order of outputs.
                        string label = prefix + StringTable.GetString7() + (++index).ToString(StringTable.LI()) + StringTable.ZH() + N(length) + StringTable.GetString717() + N(high - low) + StringTable.Zh();
                        if (output.Plan.Rolled)
                        {
                            label += StringTable.ZI() + N(fe) + StringTable.GetCachedString354() + N(fr) + StringTable.GetString347();
                        }

                        // Only x is added to MinX and MaxX because they are x coordinates of the
                        // unshifted blank.
                        FabDetailDrawer.DrawDetailBlock(database, tr, space, output.Blank, output.Plan, output.MinX + x, output.MaxX + x, label, StringTable.GetString8(), true);
                        // The next piece is stacked 465 below the bottom of this one.
                        y = output.Blank.GeometricExtents.MinPoint.Y - 465;
                    }

                    tr.Commit();
                }

                editor.WriteMessage(StringTable.Zi() + outputs.Count.ToString() + StringTable.ZJ());
            }
            finally
            {
                // Pieces already appended to the database are skipped inside Dispose, so this only
                // frees unplaced entities.
                foreach (var output in outputs)
                {
                    output.Dispose();
                }
            }
        }

        /// <summary>
        /// One generated blank piece with its removed-trim lines and detail data.
        /// </summary>
        private sealed class BlankPiece : IDisposable
        {
            /// <summary>
            /// Gets or sets the piece blank polyline.
            /// </summary>
            internal Polyline Blank { get; set; }

            /// <summary>
            /// Gets or sets the piece planned cuts.
            /// </summary>
            internal FabDetailDrawer.DetailResult Plan { get; set; }

            /// <summary>
            /// Gets the removed-trim line entities.
            /// </summary>
            internal System.Collections.Generic.List<Line> Trim { get; } = new ();

            /// <summary>
            /// Gets or sets the minimum local x of this material piece.
            /// </summary>
            internal double MinX { get; set; }

            /// <summary>
            /// Gets or sets the maximum local x of this material piece.
            /// </summary>
            internal double MaxX { get; set; }

            /// <inheritdoc/>
            public void Dispose()
            {
                // Blank stays null when a check threw before AddBlank assigned it.
                if (this.Blank != null)
                {
                    // A null ObjectId means the entity was never appended; once appended, the
                    // database owns it and it must not be disposed here.
                    if (this.Blank.ObjectId.IsNull)
                    {
                        this.Blank.Dispose();
                    }
                }

                foreach (var line in this.Trim)
                {
                    if (line.ObjectId.IsNull)
                    {
                        line.Dispose();
                    }
                }

                // Plan is null when BuildFabDetail never returned for this piece.
                this.Plan?.Dispose();
            }
        }
    }
}
