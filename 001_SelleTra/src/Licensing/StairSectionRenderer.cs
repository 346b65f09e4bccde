/*
 * Paints a two-bay stair section preview onto a GDI+ surface. DrawStairSection first builds every
 * part as an AutoCAD polyline in model units and collects each one with a colour in a
 * SectionDrawing. It then measures their combined extents to set up a SectionMapper, which scales
 * model coordinates into the picture and flips them vertically. Each shape is sampled into a
 * polygon, filled and outlined, and a title and a caption built from the profile values are drawn.
 * The polylines exist only for drawing and are disposed in a finally block once painting ends or
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using SelleTra;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using UiText;

namespace Licensing
{
    static class StairSectionRenderer
    {
        /// <summary>
        /// Draws two identical bays, the second shifted right by clearSpan and up by totalRise, so
        /// the joint between consecutive treads is visible. A failure in ValidateProfile propagates
        /// to the caller before anything is drawn, while a failure in the hole check only replaces
        /// the caption text.
        /// </summary>
        internal static void DrawStairSection(Graphics g, int width, int height, Font font, object settings, double clearSpan, double totalRise)
        {
            var modelDrawingContext = new SectionDrawing { height = height };
            ProfileDimensions profile = TrayModel.ReadSettings(settings);
            // With no profile the support depth is zero, which skips the support shape below and
            // puts the tread top at the full rise.
            double supportDepth = profile.None ? 0.0 : TrayModel.GetFieldDouble(settings, StringTable.GetString140(), 40);
            double backOffset = TrayModel.GetFieldDouble(settings, StringTable.GetString139(), 0.0);
            // leftShift and treadRight place the tread within the bay: it starts at minus the
            // front offset, and its width is the span less the rear offset plus the front offset.
            // Example: clearSpan 1000, front offset 30 and rear offset 20 give leftShift -30 and
            // treadRight 1010.
            double leftShift = -TrayModel.ComputeFrontOffset(settings, 0);
            double treadRight = clearSpan - TrayModel.ComputeRearOffset(settings, backOffset) + TrayModel.ComputeFrontOffset(settings, 0);
            // Throws for dimensions the profile cannot fit; this happens outside the try, before
            // any polyline exists.
            profile.ValidateProfile(treadRight, totalRise, true);
            // Assigned before the try and before the AddRectangle delegate is used, because
            // AddRectangle appends to this list and the finally block iterates it.
            modelDrawingContext.shapes = new List<Tuple<Polyline, Color>>();
            Action<double, double, double, double, Color> addRectangle = modelDrawingContext.AddRectangle;
            try
            {
                // The mapper reads the canvas height at conversion time; its bounds and scale are
                // set only after all shapes exist.
                SectionMapper modelScale = new SectionMapper();
                modelScale.Canvas = modelDrawingContext;
                for (int bayIndex = 0; bayIndex < 2; bayIndex++)
                {
                    double bayLeft = bayIndex * clearSpan + leftShift;
                    // Top of the support block in this bay, which is also the top of the tread
                    // plate; bay 1 sits one rise higher than bay 0.
                    double supportTop = (bayIndex + 1) * totalRise - supportDepth;
                    if (supportDepth > 0.0)
                    {
                        if (profile.Kind == 3)
                        {
                            // Kind 3 uses the profile's own tray outline, moved to the bay origin;
                            // other kinds get a plain rectangle of depth supportDepth that stops
                            // backOffset short of the span.
                            Polyline supportJointShape = StairBuilder.BuildOutline((IEnumerable<Point3D>)TrayModel.BuildTrayOutline(profile, treadRight));
                            ((Autodesk.AutoCAD.DatabaseServices.Entity)supportJointShape).TransformBy(Matrix3d.Displacement(new Vector3d(bayLeft, supportTop, 0.0)));
                            modelDrawingContext.shapes.Add(Tuple.Create<Polyline, Color>(supportJointShape, Color.SaddleBrown));
                        }
                        else
                        {
                            addRectangle(bayIndex * clearSpan, (bayIndex + 1) * totalRise - supportDepth, clearSpan - backOffset, supportDepth, Color.SaddleBrown);
                        }
                    }
                    // Optional extra block, drawn only when the flag field is on and its width
                    // field is positive; it fills the height from the bay floor up to the
                    // underside of the support.
                    if (TrayModel.GetFieldBool(settings, StringTable.GetString116()) && TrayModel.GetFieldDouble(settings, StringTable.GetString118(), 0.0) > 0.0)
                    {
                        addRectangle(bayIndex * clearSpan + TrayModel.GetFieldDouble(settings, StringTable.GetString117(), 0.0), bayIndex * totalRise, TrayModel.GetFieldDouble(settings, StringTable.GetString118(), 0.0), totalRise - supportDepth, Color.Peru);
                    }
                    // Flat part of the tread plate between the two bends: each end is inset by
                    // bend radius plus thickness, where the corner paths take over.
                    addRectangle(bayLeft + profile.BendRadius + profile.Thickness, supportTop - profile.Thickness, treadRight - 2.0 * (profile.BendRadius + profile.Thickness), profile.Thickness, Color.DarkOrange);
                    foreach (bool rearJoint in new bool[] {
                        false,
                        true
                    })
                    {
                        // Only the front joint of kind 4 profiles is the wide variant; it uses the
                        // profile drop as its leg length and is not lowered by the plate
                        // thickness.
                        bool wideSupportJoint = !rearJoint && profile.Kind == 4;
                        double jointProjection = 0;
                        Polyline drawToNose;
                        if (rearJoint)
                        {
                            // The rear leg length depends on the rise; the rear and the ordinary
                            // front legs are extended by one thickness, the wide front leg is not.
                            jointProjection = profile.RearOffset(totalRise);
                            drawToNose = StairBuilder.BuildOutline((IEnumerable<Point3D>)TrayModel.BuildCornerPath(profile.BendRadius + profile.Thickness, profile.Thickness, jointProjection + profile.Thickness));
                        }
                        else
                        {
                            if (wideSupportJoint)
                            {
                                jointProjection = profile.Drop;
                                drawToNose = StairBuilder.BuildOutline((IEnumerable<Point3D>)TrayModel.BuildCornerPath(profile.BendRadius + profile.Thickness, profile.Thickness, jointProjection));
                            }
                            else
                            {
                                jointProjection = profile.Front;
                                drawToNose = StairBuilder.BuildOutline((IEnumerable<Point3D>)TrayModel.BuildCornerPath(profile.BendRadius + profile.Thickness, profile.Thickness, jointProjection + profile.Thickness));
                            }
                        }
                        ((Autodesk.AutoCAD.DatabaseServices.Entity)drawToNose).TransformBy(Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, new Point3d(bayLeft + (rearJoint ? treadRight : 0.0), supportTop - (wideSupportJoint ? 0.0 : profile.Thickness), 0.0), rearJoint ? -Vector3d.XAxis : Vector3d.XAxis, wideSupportJoint ? -Vector3d.YAxis : Vector3d.YAxis, (rearJoint | wideSupportJoint) ? -Vector3d.ZAxis : Vector3d.ZAxis));
                        // The transform above maps the corner path's local frame into the bay.
                        // Rear joints are placed at the far end of the tread with X reversed so
                        // the path is mirrored. Wide joints reverse Y and flip vertically. Z is
                        // reversed whenever one of those axes is, which keeps the frame
                        // right-handed.
                        modelDrawingContext.shapes.Add(Tuple.Create<Polyline, Color>(drawToNose, Color.DarkOrange));
                    }
                }
                // Combined model bounds over every shape's geometric extents, with the selectors
                // cached in static fields so each delegate is created once. The list always holds
                // at least the tread plate and two joints per bay, so Min and Max never see an
                // empty sequence.
                modelScale.minX = Enumerable.Min<Tuple<Polyline, Color>>((IEnumerable<Tuple<Polyline, Color>>)modelDrawingContext.shapes, ExtentsSelectors.MinXSelector ?? (ExtentsSelectors.MinXSelector = new Func<Tuple<Polyline, Color>, double>(ExtentsSelectors.Instance.GetMinX)));
                double modelMaxX = Enumerable.Max<Tuple<Polyline, Color>>((IEnumerable<Tuple<Polyline, Color>>)modelDrawingContext.shapes, ExtentsSelectors.MaxXSelector ?? (ExtentsSelectors.MaxXSelector = new Func<Tuple<Polyline, Color>, double>(ExtentsSelectors.Instance.GetMaxX)));
                modelScale.minY = Enumerable.Min<Tuple<Polyline, Color>>((IEnumerable<Tuple<Polyline, Color>>)modelDrawingContext.shapes, ExtentsSelectors.MinYSelector ?? (ExtentsSelectors.MinYSelector = new Func<Tuple<Polyline, Color>, double>(ExtentsSelectors.Instance.GetMinY)));
                double modelMaxY = Enumerable.Max<Tuple<Polyline, Color>>((IEnumerable<Tuple<Polyline, Color>>)modelDrawingContext.shapes, ExtentsSelectors.MaxYSelector ?? (ExtentsSelectors.MaxYSelector = new Func<Tuple<Polyline, Color>, double>(ExtentsSelectors.Instance.GetMaxY)));
                // Uniform scale that fits the model into the area left after margins of 40 pixels
                // in width and 115 in height; Math.Max keeps the available size at least one
                // pixel. Example: width 440 over a 2000-unit span gives 0.2, and height 415 over a
                // 1000-unit rise gives 0.3, so 0.2 is used and width limits the drawing.
                modelScale.scale = Math.Min(Math.Max(1, width - 40) / (modelMaxX - modelScale.minX), Math.Max(1, modelDrawingContext.height - 115) / (modelMaxY - modelScale.minY));
                Func<double, double, PointF> modelToScreenPoint = new Func<double, double, PointF>(modelScale.ToPoint);
                g.DrawString(profile.Kind == 3 ? StringTable.GetString4023() : StringTable.GetString4022(), font, Brushes.DarkSlateGray, 10f, 10f);
                foreach (Tuple<Polyline, Color> shape in modelDrawingContext.shapes)
                {
                    List<PointF> polygonPoints = new List<PointF>();
                    for (int shapeVertex = 0; shapeVertex < shape.Item1.NumberOfVertices; shapeVertex++)
                    {
                        // A straight segment contributes only its start vertex; a segment with a
                        // nonzero bulge is an arc and is sampled at 24 evenly spaced parameters,
                        // so it renders as a chain of chords.
                        int arcSegmentCount = (Math.Abs(shape.Item1.GetBulgeAt(shapeVertex)) < 1E-10 ? 1 : 24);
                        for (int arcSegment = 0; arcSegment < arcSegmentCount; arcSegment++)
                        {
                            Point3d arcPoint3d = ((Curve)shape.Item1).GetPointAtParameter((double)shapeVertex + (double)arcSegment / (double)arcSegmentCount);
                            polygonPoints.Add(modelToScreenPoint(arcPoint3d.X, arcPoint3d.Y));
                        }
                    }
                    // The fill uses the shape colour at alpha 55, so overlapping parts stay
                    // visible under the opaque two-pixel outline.
                    using (SolidBrush shapeBrush = new SolidBrush(Color.FromArgb(55, shape.Item2)))
                    {
                        g.FillPolygon((Brush)shapeBrush, polygonPoints.ToArray());
                    }
                    using (Pen shapePen = new Pen(shape.Item2, 2f))
                    {
                        g.DrawPolygon(shapePen, polygonPoints.ToArray());
                    }
                }
                // The caption text differs between kind 3 and the other kinds; kind 4 with a hole
                // count of zero gets an extra remark appended.
                string modelNote = ((profile.Kind == 3 ? StringTable.GetString4026() + (profile.None ? StringTable.GetString4028() : StringTable.GetString4027() + profile.TrayDepth.ToString() + StringTable.GetString347()) + StringTable.GetString4029() + profile.Front.ToString() + StringTable.GetCachedString354() + profile.Rear.ToString() + StringTable.GetString347() : StringTable.GetString4024() + profile.RearOffset(totalRise).ToString(StringTable.GetString346()) + StringTable.GetString4025() + profile.Gap.ToString() + StringTable.GetString347()) + (profile.Kind == 4 && profile.Count == 0 ? StringTable.GetString4030() : ""));
                // Holes are drawn only for kind 4 with a positive count. An exception anywhere in
                // this block replaces the whole caption with its message.
                if (profile.Kind == 4 && profile.Count > 0)
                {
                    try
                    {
                        profile.ValidateHole(totalRise, profile.RearOffset(totalRise), profile.Drop);
                        // Height of the hole centre, measured down from the support top of the
                        // second bay.
                        double holeFloorY = 2.0 * totalRise - supportDepth - profile.HoleOffset();
                        // Two positions, one at the left end of the second tread and one a
                        // thickness short of the right end of the first tread; each hole is one
                        // plate thickness wide and one diameter tall.
                        foreach (double bearinglineX in new double[] {
                            clearSpan + leftShift,
                            leftShift + treadRight - profile.Thickness
                        })
                        {
                            PointF holeTopLeft = modelToScreenPoint(bearinglineX, holeFloorY + profile.Diameter / 2.0);
                            PointF holeBottomRight = modelToScreenPoint(bearinglineX + profile.Thickness, holeFloorY - profile.Diameter / 2.0);
                            // Min and Abs normalise the rectangle because ToPoint flips Y, so the
                            // upper model corner maps to the smaller screen Y.
                            RectangleF holeRect = new RectangleF(Math.Min(holeTopLeft.X, holeBottomRight.X), Math.Min(holeTopLeft.Y, holeBottomRight.Y), Math.Abs(holeTopLeft.X - holeBottomRight.X), Math.Abs(holeTopLeft.Y - holeBottomRight.Y));
                            g.FillRectangle(Brushes.WhiteSmoke, holeRect);
                            g.DrawRectangle(Pens.Teal, holeRect.X, holeRect.Y, holeRect.Width, holeRect.Height);
                        }
                        // Centre line through both holes, overhanging each by 10 model units.
                        g.DrawLine(Pens.Teal, modelToScreenPoint(clearSpan + leftShift - 10.0, holeFloorY), modelToScreenPoint(leftShift + treadRight + 10.0, holeFloorY));
                        modelNote = modelNote + StringTable.GetString4031() + profile.Diameter.ToString() + StringTable.GetString4032();
                    }
                    catch (Exception modelException)
                    {
                        modelNote = modelException.Message;
                    }
                }
                // The caption goes in a 58-pixel band starting 62 pixels above the bottom, below
                // the drawing, whose lowest point ToPoint places 78 pixels above the bottom.
                g.DrawString(modelNote + StringTable.GetString4033() + profile.Thickness.ToString() + StringTable.GetString4034() + profile.BendRadius.ToString() + StringTable.GetString2154() + (profile.None ? StringTable.GetString4036() : StringTable.GetString4035() + supportDepth.ToString() + StringTable.GetString347()), font, Brushes.DimGray, new RectangleF(10f, (float)(modelDrawingContext.height - 62), (float)(width - 20), 58f));
            }
            finally
            {
                // Disposes every polyline that was built, including when validation or drawing
                // throws inside the try.
                foreach (Tuple<Polyline, Color> temporaryShape in modelDrawingContext.shapes)
                {
                    ((Autodesk.AutoCAD.Runtime.DisposableWrapper)temporaryShape.Item1).Dispose();
                }
            }
        }

        /// <summary>
        /// Holds the four extent functions for the bounds computation, each reading one coordinate
        /// of a polyline's GeometricExtents; the static fields cache delegates bound to the single
        /// Instance.
        /// </summary>
        [Serializable]
        private sealed class ExtentsSelectors
        {
            public static Func<Tuple<Polyline, Color>, double> MinXSelector;
            public static Func<Tuple<Polyline, Color>, double> MaxXSelector;
            public static Func<Tuple<Polyline, Color>, double> MinYSelector;
            public static Func<Tuple<Polyline, Color>, double> MaxYSelector;
            public static readonly ExtentsSelectors Instance = new ExtentsSelectors();

            public ExtentsSelectors()
            {
            }

            internal double GetMinX(Tuple<Polyline, Color> shape)
            {
                return ((Autodesk.AutoCAD.DatabaseServices.Entity)shape.Item1).GeometricExtents.MinPoint.X;
            }

            internal double GetMaxX(Tuple<Polyline, Color> shape)
            {
                return ((Autodesk.AutoCAD.DatabaseServices.Entity)shape.Item1).GeometricExtents.MaxPoint.X;
            }

            internal double GetMinY(Tuple<Polyline, Color> shape)
            {
                return ((Autodesk.AutoCAD.DatabaseServices.Entity)shape.Item1).GeometricExtents.MinPoint.Y;
            }

            internal double GetMaxY(Tuple<Polyline, Color> shape)
            {
                return ((Autodesk.AutoCAD.DatabaseServices.Entity)shape.Item1).GeometricExtents.MaxPoint.Y;
            }
        }

        /// <summary>
        /// Collects the shapes to draw with their colours and carries the picture height that the
        /// mapper uses; shapes must be assigned before AddRectangle is called.
        /// </summary>
        private sealed class SectionDrawing
        {
            public List<Tuple<Polyline, Color>> shapes;

            public int height;

            public SectionDrawing()
            {
            }

            /// <summary>
            /// Adds an axis-aligned rectangle as a four-vertex outline that starts at its
            /// lower-left corner (x, y) and runs counterclockwise when width and height are
            /// positive.
            /// </summary>
            internal void AddRectangle(double xCoordinate, double yCoordinate, double widthDimension, double heightDimension, Color fillColor)
            {
                shapes.Add(Tuple.Create<Polyline, Color>(StairBuilder.BuildOutline((IEnumerable<Point3D>)new Point3D[] {
                    new Point3D(xCoordinate, yCoordinate, 0.0),
                    new Point3D(xCoordinate + widthDimension, yCoordinate, 0.0),
                    new Point3D(xCoordinate + widthDimension, yCoordinate + heightDimension, 0.0),
                    new Point3D(xCoordinate, yCoordinate + heightDimension, 0.0)
                }), fillColor));
            }
        }

        private sealed class SectionMapper
        {
            public double minX;

            public double scale;

            public double minY;

            public SectionDrawing Canvas;

            public SectionMapper()
            {
            }

            /// <summary>
            /// Maps model coordinates to pixels: X starts 20 pixels from the left edge, and Y is
            /// flipped so the lowest model point sits 78 pixels above the bottom. With minX 0, minY
            /// 0, scale 0.2 and height 415, the model point (500, 0) lands at (120, 337).
            /// </summary>
            internal PointF ToPoint(double xValue, double yValue)
            {
                return new PointF((float)(20.0 + (xValue - minX) * scale), (float)((double)Canvas.height - 78.0 - (yValue - minY) * scale));
            }
        }
    }
}
