/*
 * Extends a stair's plan path with upper and lower landing routes stored as XML on a set, and runs
 * the interactive commands that capture those routes. Apply splices the stored routes into a
 * Model: the Model overload of Attach appends the upper route at the path end, then the lower
 * route is mapped onto the path start and prepended, with development stations and steps shifted
 * to match. Extend collects a route by keyword (Direction, Dimension, Crossing or None) and writes
 * it back as an Upper or Lower element. The XElement overload of Attach then shows a transient
 * preview and saves only after confirmation. Routes are stored in a local frame with X along the
 * flight, Z up and the origin at the nosing, so Frame and StartFrame carry them onto the plan.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using IxteRo;
using NorvaRo;
using Stairs;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace SelleTra;

public static class LivePathExtensions {
    // Z-up section-plane frame at the path end.
    public static Matrix3d Frame(Route route) {
        var tangent = route.Tangent(route.Length);
        tangent = new Vector3d(tangent.X, tangent.Y, 0).GetNormal();
        // The tangent is flattened to XY, so local X runs along the horizontal heading, local Y is
        // Z×tangent (left of travel) and Z stays up. Example: local (100,0,0) lands 100 units
        // ahead of the path end, at Z 0.
        return Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis,
            Vector3d.ZAxis, new Point3d(route.End.X, route.End.Y, 0), tangent, Vector3d.ZAxis.CrossProduct(tangent), Vector3d.ZAxis);
    }

    /// <summary>
    /// The upper landing is attached first, and the lower landing then shifts every station by its
    /// length, upper landing sections included.
    /// </summary>
    public static void Apply(Model m, XElement set, bool preserveManualPitch = false) {
        Attach(m, set, preserveManualPitch);
        var lower = set.Element("Lower");
        if (lower == null) return;
        // The start frame is taken before the lower parts are inserted, so it is anchored at the
        // flight's own start.
        var map = StartFrame(m.Plan);
        using var route = Route.Import(lower.Element("Path"));
        var nose = new List<RoutePart>();
        try {
            foreach (var part in route.Parts) {
                // Each part is cloned because the imported route, and its curves, are disposed
                // when the using scope ends.
                var curve = (Curve)part.Curve.Clone();
                // A clone whose transform fails is disposed before rethrowing; once added, it is
                // disposed by the finally block unless the plan takes it.
                try { curve.TransformBy(map); nose.Add(new RoutePart { Curve = curve, Reverse = part.Reverse, Length = part.Length }); }
                catch { curve.Dispose(); throw; }
            }
            // In its local frame the lower route must end at the origin, so after mapping it has
            // to meet the plan start within 0.01. An empty route makes Last throw here.
            if (nose.Last().End.DistanceTo(m.Plan.Start) > 0.01) throw new System.ArgumentException("Lower landing route must end at the flight nosing.");
            // Clearing nose after the insert hands the curves to the plan, so the finally block
            // does not dispose curves the plan now holds.
            m.Plan.Parts.InsertRange(0, nose); nose.Clear();
            m.Plan.Length += route.Length;
        } finally { foreach (var part in nose) part.Dispose(); }
        // Extend later reads these values to skip the lower parts in the plan and to add the lower
        // length to path totals.
        m.AddedLower = route.Length; m.AddedLowerSteps = route.Parts.Count;
        var len = route.Length; var level = m.LowerLandingDatum ?? 0.0;
        // The path now begins at the far end of the lower landing, so every station moves by len.
        // With len 1200, a point at x=0 moves to x=1200.
        foreach (var section in m.Development.Sections)
            section.Points = section.Points.Select(p => new Point2d(p.X + len, p.Y)).ToList();
        var top = len; var first = m.Development.Sections[0];
        // A sloped first section that starts above the landing level is extended down to it, so
        // the rail meets the landing.
        if (!first.Landing && first.Points[0].Y > level + 0.001) {
            var a = first.Points[0]; var b = first.Points[1];
            top = LandingTools.FindLevelIntercept(a.X, a.Y, b.X, b.Y, level);
            // Example: if FindLevelIntercept returns 750 while the first point sits at 1200, (750,
            // level) is inserted and the landing section spans 0 to 750. Otherwise top stays at
            // len.
            if (a.X - top > 0.001) first.Points.Insert(0, new(top, level));
        }
        m.Development.Sections.Insert(0, new() { Landing = true, Points = new() { new(0, level), new(top, level) } });
        var stepped = m.Development.Stepped.Select(p => new Point2d(p.X + len, p.Y)).ToList();
        // The stepped line gets a point at the flight start on the landing level, unless one is
        // already within 0.001, and then a point at 0, so it runs flat across the lower landing.
        if (stepped[0].GetDistanceTo(new(len, level)) > 0.001) stepped.Insert(0, new(len, level));
        stepped.Insert(0, new(0, level)); m.Development.Stepped = stepped;
        // Each lower part becomes a landing step at BaseZ plus the level; straight parts are Flat
        // and curved parts are Balustrade.
        m.Steps.InsertRange(0, route.Parts.Select(p => new Step { Length = p.Length, Z = m.BaseZ + level, Landing = true, Kind = p.Curve is Line ? "Flat" : "Balustrade" }));
        // Writes the level back, so a missing datum becomes 0.
        m.LowerLandingDatum = level;
    }

    /// <summary>
    /// Same frame as Frame, but at the path start, and it keeps the start point's Z instead of
    /// dropping it to 0.
    /// </summary>
    static Matrix3d StartFrame(Route route) {
        var tangent = route.Tangent(0);
        tangent = new Vector3d(tangent.X, tangent.Y, 0).GetNormal();
        return Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis,
            Vector3d.ZAxis, route.Start, tangent, Vector3d.ZAxis.CrossProduct(tangent), Vector3d.ZAxis);
    }

    static void Attach(Model m, XElement set, bool stretchBalustrade) {
        var upper = set.Element("Upper"); if (upper == null) return;
        // A "Direction" upper is rebuilt from its gap values on each call; any other upper imports
        // its stored Path.
        using var route = (string)upper.Attribute("Path") == "Direction"
            ? Upper(m, upper) : Route.Import(upper.Element("Path"));
        m.AddedUpper = route.Length; m.AddedUpperSteps = route.Parts.Count;
        // level is the absolute finished floor height at the top, used as the Z of every upper
        // landing step.
        var map = Frame(m.Plan); var level = m.BaseZ + m.FinishedHeight;
        foreach (var part in route.Parts) {
            var curve = (Curve)part.Curve.Clone(); curve.TransformBy(map);
            var next = new RoutePart { Curve = curve, Reverse = part.Reverse, Length = part.Length };
            // Each part is checked against the current plan end, so parts must chain end to start
            // and the first must start at the top nosing. Parts added before a failing part stay
            // in the plan.
            if (next.Start.DistanceTo(m.Plan.End) > 0.01) { curve.Dispose(); throw new System.ArgumentException("Upper landing route must start at the top nosing."); }
            var oldLength = m.Plan.Length; m.Plan.Parts.Add(next); m.Plan.Length += part.Length;
            if (stretchBalustrade) {
                // With stretching, each part appends a flat section at FinishedHeight from the old
                // to the new length and one stepped point, leaving the existing development
                // untouched. Without stretching, the development is rebuilt from the steps after
                // the loop.
                m.Development.Sections.Add(new() { Landing = true, Points = [new Point2d(oldLength, m.FinishedHeight), new Point2d(m.Plan.Length, m.FinishedHeight)] });
                m.Development.Stepped.Add(new Point2d(m.Plan.Length, m.FinishedHeight));
            }
            m.Steps.Add(new Step { Length = part.Length, Z = level, Landing = true, Kind = curve is Line ? "Flat" : "Balustrade" });
        }
        m.Final = 0;
        if (!stretchBalustrade) m.Development = Develop.BuildDevelopment(m.Steps, m.Initial, m.Final, 1);
    }

    /// <summary>
    /// Counts how many trailing plan parts belong to the upper landing, which is what the preview
    /// highlights. A recorded path counts its stored Path children; the set must have an Upper
    /// element.
    /// </summary>
    public static int ReferenceCount(Model m, XElement set) {
        var upper = set.Element("Upper");
        if ((string)upper.Attribute("Path") != "Direction")
            return upper.Element("Path").Elements().Count();
        var width = Workflow.ReadDouble(upper, "Gap"); var count = 1;
        // A Direction landing must end with a part whose length matches Gap within 0.01, or the
        // call throws.
        if (System.Math.Abs(m.Plan.Parts.Last().Length - width) > 0.01) throw new System.ArgumentException("Upper balustrade crosses form a step and cannot cross-slide.");
        if (m.Plan.Parts.Count > 1) {
            var step = m.Steps[^2];
            // The second-to-last step is counted too when it is a plain landing with no FFLTread
            // and no Handle, as the gap part before the landing.
            if (step.Landing && !step.FFLTread && step.Handle == null) count = 2;
        }
        return count;
    }

    /// <summary>
    /// Returns the start station of the last step that is not a landing, or that has FFLTread.
    /// Example: treads of 250 and 250, then a 900 landing, give 250. A path with no such step
    /// throws.
    /// </summary>
    public static double LastNosing(Model model) {
        var d = 0.0; var nosing = -1.0;
        foreach (var step in model.Steps) {
            if (!step.Landing || step.FFLTread) nosing = d;
            d += step.Length;
        }
        if (nosing < 0) throw new System.ArgumentException("Stair path has no nosing.");
        return nosing;
    }

    static Route Upper(Model m, XElement upper) {
        var width = LandingExtensionSettings.Gap(Workflow.ReadDouble(upper, "GapWidth"),
            m.Plan.Length - LastNosing(m), Workflow.ReadDouble(upper, "Gap"));
        var route = new Route();
        // A width of 0.001 or less leaves out the gap line, and the landing line then starts at
        // the origin.
        if (width > 0.001) route.Parts.Add(new RoutePart {
            Curve = new Line(Point3d.Origin, new Point3d(width, 0, 0)), Length = width
        });
        var width2 = Workflow.ReadDouble(upper, "Gap");
        route.Parts.Add(new RoutePart {
            Curve = new Line(new Point3d(width, 0, 0), new Point3d(width + width2, 0, 0)),
            Length = width2
        });
        route.Length = width + width2;
        return route;
    }

    static string Kind(XElement lower) {
        var side = (string)lower.Attribute("Side");
        // Example: Side "OutRight" gives "C1Spacer", "InLeft" gives "A2Spacer", and any other
        // start gives a 3.
        return (side.EndsWith("Right") ? "C" : "A") + (side.StartsWith("Out") ? "1" : side.StartsWith("In") ? "2" : "3") + "Spacer";
    }
    /// <summary>
    /// A picked Stair is returned directly. Otherwise the user chooses among sets whose Parent
    /// equals the picked element's Set, labelled by Kind and Order (default 1). Cancelling returns
    /// null.
    /// </summary>
    static XElement Pick() {
        var editor = Application.DocumentManager.MdiActiveDocument;
        var selected = Workflow.Pick(false);
        if (selected == null) return null;
        if (selected.Name == "Stair") return selected;
        var sets = Workflow.Sets(editor.Database).Where(s =>
            (string)s.Attribute("Parent") == (string)selected.Attribute("Set")).ToList();
        if (sets.Count == 0) throw new System.ArgumentException("Choose a stair or its run.");
        using (var dialog = new SettingsForm("Select Stair Set", false)) {
            var tab = dialog.Tab("General");
            dialog.AddChoice(tab, "Stair", sets.Select(s => LivePathExtensions.Kind(s)+" "+Workflow.ReadDouble(s,"Order",1).ToString()).ToArray(), 0, 20);
            dialog.Help(tab, "Spacers cross-slide with their stair.", 85);
            return Application.ShowModalDialog(dialog) != DialogResult.OK ? null : sets[dialog.Choices["Stair"].SelectedIndex];
        }
    }

    public static void Extend() {
        var document = Application.DocumentManager.MdiActiveDocument;
        try {
            var source = Pick(); if (source == null) return;
            using (var dialog = new SettingsForm("Select Stair or Spacer", false)) {
                var tab = dialog.Tab("General"); dialog.AddChoice(tab, "Select", new[] { "Stair", "Spacer" }, 0, 20); dialog.Help(tab, "Spacers cross-slide with their stair.", 75);
                if (Application.ShowModalDialog(dialog) != DialogResult.OK) return;
                // Choosing Spacer switches to the lower landing command for the picked element.
                if (dialog.Choices["Select"].SelectedIndex == 1) { Extend(source); return; }
            }
            var options = new PromptKeywordOptions("\nAttach side or remove lower path");
            foreach (var keyword in new[] { "Direction", "Dimension", "Crossing", "None" }) options.Keywords.Add(keyword);
            options.AllowNone = true;
            var result = document.Editor.GetKeywords(options);
            if (result.Status != PromptStatus.OK && result.Status != PromptStatus.None) return;
            // Pressing Enter with no keyword selects Direction.
            var mode = string.IsNullOrEmpty(result.StringResult) ? "Direction" : result.StringResult;
            double oldTotal, newTotal;
            // before is the full model with its current extensions; host is read from a copy
            // stripped of Upper and Lower, giving the bare flight whose end and height anchor
            // every mode.
            using (var before = Workflow.ReadModel(document.Database, source)) {
                oldTotal = before.Plan.Length;
                var clean = new XElement(source); clean.Element("Upper")?.Remove(); clean.Element("Lower")?.Remove();
                using (var host = Workflow.ReadModel(document.Database, clean)) {
                    document.Editor.WriteMessage("Draw only this flight's nosing: {0},{1} to top {2}. Keep other landings.\n", before.Plan.End.X, before.Plan.End.Y, host.BaseZ + host.FinishedHeight);
                    // None drops the upper landing, so the new total is the bare flight plus the
                    // lower length already present.
                    if (mode == "None") { if (source.Element("Upper") == null) { document.Editor.WriteMessage("No balustrade extension.\n"); return; } source.Element("Upper").Remove(); newTotal = host.Plan.Length + before.AddedLower; }
                    else if (mode == "Direction") {
                        var upper = source.Element("Upper");
                        // The default gap is the distance from the last nosing to the end of the
                        // bare flight.
                        var width = host.Plan.Length - LivePathExtensions.LastNosing(host);
                        using (var dialog = new SettingsForm("Landing Direction", false)) {
                            var tab = dialog.Tab("General");
                            dialog.AddNumber(tab, "GapWidth", "Upper landing gap", Workflow.ReadDouble(upper, "GapWidth", width), 0, 100000, 20);
                            dialog.AddNumber(tab, "Gap", "Upper landing width", Workflow.ReadDouble(upper,"Gap",1000), 0.1, 100000, 75);
                            dialog.Help(tab, "Gap is key in from this flight's nosing at " + width.ToString("0.###") + ". The transition is drawn at this flight's pitch.", 135);
                            if (Application.ShowModalDialog(dialog) != DialogResult.OK) return;
                            // The dialog values become the new Upper element. The computed route
                            // is exported with it, and its length sets the new total.
                            var linked = dialog.Values("Upper"); linked.SetAttributeValue("Path", "Direction");
                            using (var route = Upper(host, linked)) { linked.Add(route.Export("Path")); newTotal = host.Plan.Length + before.AddedLower + route.Length; }
                            if (upper != null) upper.Remove(); source.Add(linked);
                        }
                    }
                    else {
                        var curves = new List<Curve>();
                        try {
                            if (mode == "Dimension") {
                                var popt = new PromptPointOptions("Upper landing end") { UseBasePoint = true };
                                popt.BasePoint = new Point3d(before.Plan.End.X, before.Plan.End.Y, host.BaseZ + host.FinishedHeight);
                                var pr = document.Editor.GetPoint(popt); if (pr.Status != PromptStatus.OK) return;
                                curves.Add(new Line(before.Plan.End, new Point3d(pr.Value.X, pr.Value.Y, 0)));
                            }
                            else {
                                // Crossing selects existing flat curves, marked at the top nosing.
                                var selection = ExtendSelection(new Point3d(before.Plan.End.X, before.Plan.End.Y, host.BaseZ + host.FinishedHeight), "Select landing balustrade");
                                if (selection.Status != PromptStatus.OK) return;
                                using (var tr = document.Database.TransactionManager.StartTransaction())
                                    foreach (ObjectId id in selection.Value.GetObjectIds()) {
                                        // Drawing entities are cloned so that they are left
                                        // unchanged. Each clone must be flat and is then moved to
                                        // Z 0 by its own start Z.
                                        var curve = (Curve)((Curve)tr.GetObject(id, OpenMode.ForRead)).Clone(); curves.Add(curve);
                                        var extents = curve.GeometricExtents;
                                        if (System.Math.Abs(extents.MaxPoint.Z - extents.MinPoint.Z) > 0.001) throw new System.ArgumentException("Selected balustrades must be flat at one level.");
                                        curve.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, -curve.StartPoint.Z)));
                                    }
                            }
                            // Once joined, the curves are cleared from the list, so the finally
                            // block leaves them to the route.
                            using (var route = Route.Join(curves, before.Plan.End)) {
                                curves.Clear();
                                if (route.Start.DistanceTo(before.Plan.End) > 0.01) throw new System.ArgumentException("Upper landing record must start at the top nosing.");
                                // The inverse end frame of the bare flight maps world geometry
                                // back into the local upper frame.
                                var map = Frame(host.Plan).Inverse(); var transformed = new Route();
                                try {
                                    // Upper parts already in the path, which follow the lower and
                                    // host parts, are kept ahead of the new curves, so earlier
                                    // upper landings survive. The result is stored as a Record
                                    // path.
                                    foreach (var part in before.Plan.Parts.Skip(before.AddedLowerSteps + host.Plan.Parts.Count).Concat(route.Parts)) { var curve = (Curve)part.Curve.Clone(); curve.TransformBy(map); transformed.Parts.Add(new RoutePart { Curve = curve, Reverse = part.Reverse, Length = part.Length }); }
                                    transformed.Length = transformed.Parts.Sum(p => p.Length); newTotal = host.Plan.Length + before.AddedLower + transformed.Length;
                                    if (source.Element("Upper")!=null) source.Element("Upper").Remove();
                                    source.Add(new XElement("Upper",new XAttribute("Path","Record"),transformed.Export("Path")));
                                } finally { transformed.Dispose(); }
                            }
                        } finally { foreach (var curve in curves) if (!curve.IsDisposed) curve.Dispose(); }
                    }
                }
            }
            // The old and new path totals let the stored pitch settings be rescaled before the
            // preview.
            LandingExtensionSettings.ResizePitch(source, oldTotal, newTotal);
            // Only None previews from the stored set (preview mode); the other modes preview the
            // edited element.
            Attach(source, mode == "None", false);
        } catch (System.Exception exception) {
            document.Editor.WriteMessage("Balustrade extension stopped: " + exception.Message);
        }
    }

    /// <summary>
    /// Records or removes the lower landing route of a spacer or stair element. Pressing Enter
    /// selects Crossing here.
    /// </summary>
    static void Extend(XElement side) {
        var document = Application.DocumentManager.MdiActiveDocument;
        var options = new PromptKeywordOptions("\nAttach side or remove path extensions");
        foreach (var keyword in new[] { "Direction", "Dimension", "Crossing", "None" }) options.Keywords.Add(keyword);
        options.AllowNone = true;
        var result = document.Editor.GetKeywords(options);
        if (result.Status != PromptStatus.OK && result.Status != PromptStatus.None) return;
        var mode = string.IsNullOrEmpty(result.StringResult) ? "Crossing" : result.StringResult;
        var lower = side.Element("Lower");
        if (mode == "None" && lower == null) {
            document.Editor.WriteMessage("No extension.\n");
            return;
        }
        SetUpdater.ValidateSet(document.Database, side);
        // settings is read while Lower is still attached and gives the old length; model is read
        // after its removal and gives the bare start and length.
        using (var settings = Workflow.ReadModel(document.Database, side)) {
            if (lower != null) lower.Remove();
            using (var model = Workflow.ReadModel(document.Database, side)) {
                var highEnd = 0.0;
                if (mode != "None") {
                    var end = model.Plan.Start; var map = StartFrame(model.Plan);
                    var curves = new List<Curve>();
                    try {
                        if (mode == "Direction") {
                            var editor = document.Editor;
                            var dimension = editor.GetDouble(new PromptDoubleOptions("Subtract landing distance") { AllowNegative = false, AllowZero = false });
                            if (dimension.Status != PromptStatus.OK) return;
                            // Direction draws a line that starts dimension units behind the start
                            // along the local −X axis and ends at the start. Example: 800 maps
                            // local (−800,0,0) to world.
                            curves.Add(new Line(new Point3d(-dimension.Value, 0, 0).TransformBy(map), end));
                        } else if (mode == "Dimension") {
                            var pointOptions = new PromptPointOptions("Lower landing corner") { UseBasePoint = true };
                            pointOptions.BasePoint = end;
                            var point = document.Editor.GetPoint(pointOptions);
                            if (point.Status != PromptStatus.OK) return;
                            curves.Add(new Line(new Point3d(point.Value.X, point.Value.Y, end.Z), end));
                        } else {
                            var selection = LivePathExtensions.ExtendSelection(
                                new Point3d(end.X, end.Y, model.BaseZ + (model.LowerLandingDatum ?? 0)),
                                "Select flat balustrade/spacer for the lower landing");
                            if (selection.Status != PromptStatus.OK) return;
                            using (var transaction = document.Database.TransactionManager.StartTransaction())
                                foreach (ObjectId id in selection.Value.GetObjectIds()) {
                                    var input = (Curve)((Curve)transaction.GetObject(id,
                                        OpenMode.ForRead)).Clone(); curves.Add(input);
                                    var extents = input.GeometricExtents;
                                    if (System.Math.Abs(extents.MaxPoint.Z - extents.MinPoint.Z) > 0.001)
                                        throw new System.ArgumentException("The selected spacer or balustrade must be flat for a direct crossing.");
                                    // Crossing curves are moved so that their start Z equals the
                                    // start point's Z.
                                    input.TransformBy(Matrix3d.Displacement(new Vector3d(0,0,end.Z-input.StartPoint.Z)));
                                }
                        }
                        using (var route = Route.Join(curves, end)) {
                            curves.Clear();
                            if (route.Start.DistanceTo(end) > 0.01) throw new System.ArgumentException("Lower crossing must begin at the flight nosing.");
                            // The joined route runs away from the nosing. Reversing the part order
                            // and flipping each Reverse flag makes it run toward the nosing, and
                            // the inverse start frame stores it locally so that it ends at the
                            // origin, as Apply requires.
                            route.Parts.Reverse();
                            var inverse = map.Inverse();
                            foreach (var part in route.Parts) { part.Reverse = !part.Reverse; part.Curve.TransformBy(inverse); }
                            highEnd = route.Length;
                            side.Add(new XElement("Lower", route.Export("Path")));
                        }
                    } finally { foreach (var curve in curves) if (!curve.IsDisposed) curve.Dispose(); }
                }
                // Runs are rescaled from the old length, which included any previous lower
                // landing, to the bare length plus the new lower length, with the mirror direction
                // sign.
                ProfileXmlEditor.RescaleRuns(side, settings.Plan.Length, model.Plan.Length + highEnd, model.Plan.Length + highEnd - settings.Plan.Length, MirrorHelpers.GetDirectionSign(side));
            }
        }
        Attach(side, mode == "None", true);
    }

    /// <summary>
    /// Shows a cyan circle of radius 45 at the point as a transient marker during selection,
    /// limited to lines, arcs and polylines, and erases it only if it was added.
    /// </summary>
    static PromptSelectionResult ExtendSelection(Point3d point, string message) {
        var editor = Application.DocumentManager.MdiActiveDocument.Editor;
        var manager = TransientManager.CurrentTransientManager;
        var clicked = new IntegerCollection();
        using (var marker = new Circle(point, Vector3d.ZAxis, 45) { ColorIndex = 4 }) {
            var added = manager.AddTransient(marker, TransientDrawingMode.DirectShortTerm, 128, clicked);
            try {
                editor.UpdateScreen();
                return editor.GetSelection(new PromptSelectionOptions { MessageForAdding = message },
                    new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LINE,ARC,LWPOLYLINE,POLYLINE") }));
            } finally { if (added) manager.EraseTransient(marker, clicked); }
        }
    }

    /// <summary>
    /// Previews the rail outline and the landing parts as transients and asks for confirmation;
    /// cancelling returns before anything is saved.
    /// </summary>
    static void Attach(XElement side, bool preview, bool placeNosing) {
        var document = Application.DocumentManager.MdiActiveDocument; var database = document.Database;
        using (var model = Workflow.ReadModel(database, side)) {
            var items = new List<Entity>(); var preview2 = new List<Entity>();
            var clicked = new IntegerCollection();
            var manager = TransientManager.CurrentTransientManager;
            var mode = TransientDrawingMode.DirectShortTerm;
            try {
                // The outline is built from the current development's rail profile with the set's
                // rail width and bar height, and mirrored for mirrored elements.
                var outline = Workflow.Poly(Develop.RailProfile(model.Development.Sections, 0, 0, 0), Workflow.ReadDouble(side,"RailWidth"), Workflow.ReadDouble(side,"BarHeight")); if (MirrorHelpers.IsMirroredElement(side)) MirrorHelpers.MirrorEntity(outline, Workflow.ReadDouble(side,"RailWidth")); items.Add(outline);
                // In preview mode the set stored in the drawing is reread and its parts are shown
                // in red; otherwise the edited element is shown in cyan.
                var source = preview ? Workflow.ReadSet(database, (string)side.Attribute("Set")) : side;
                using (var oldModel = preview ? Workflow.ReadModel(database, source) : null) {
                    var current = oldModel ?? model;
                    // Lower placement highlights the first parts, counted from the stored Lower
                    // path; upper placement highlights the last ReferenceCount parts.
                    var old = placeNosing ? source.Element("Lower").Element("Path").Elements().Count() : ReferenceCount(current, source);
                    foreach (var part in (placeNosing ? current.Plan.Parts.Take(old) : current.Plan.Parts.Skip(current.Plan.Parts.Count-old))) {
                        var curve = (Curve)part.Curve.Clone(); items.Add(curve); curve.ColorIndex = preview ? 1 : 4;
                        // Parts are lifted to the lower landing level or to the top finished
                        // height above BaseZ.
                        curve.TransformBy(Matrix3d.Displacement(new Vector3d(0,0,current.BaseZ + (placeNosing ? current.LowerLandingDatum ?? 0 : current.FinishedHeight))));
                    }
                }
                outline.ColorIndex = 4;
                // Only transients that were added are erased later, but every item is disposed.
                foreach (var item in items) if (manager.AddTransient(item, mode, 128, clicked)) preview2.Add(item);
                document.Editor.UpdateScreen();
                if (MessageBox.Show(preview ? "Adjust this set's dimensions for these landing balustrades?" : "Use this crossing for the lower landing balustrade?", "WELROZO Landing", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            } finally {
                foreach (var item in preview2) manager.EraseTransient(item, clicked);
                foreach (var item in items) item.Dispose();
            }
        }
        if (placeNosing) {
            SetUpdater.ApplySetChange(side); document.Editor.Regen(); document.Editor.WriteMessage("\nLower balusters adjusted.\n");
        }
        else {
            using (var transaction = database.TransactionManager.StartTransaction()) {
                // The set is saved in a nested transaction while live updates are suspended, and
                // then pending updates are flushed. If the flush fails, the outer transaction is
                // never committed, so AutoCAD rolls back the inner save when the outer transaction
                // is disposed.
                LiveEngine.WithoutUpdates(() => { using (var t = database.TransactionManager.StartTransaction()) { Workflow.Save(t, database, side); t.Commit(); } });
                if (!LiveEngine.Flush(document, true, (string)side.Attribute("Set"))) throw new System.ArgumentException("This stair must update its own balusters before lower attachment.");
                transaction.Commit(); }
            document.Editor.WriteMessage("\nLower balustrade updated left/right only; existing ladders and balusters stayed under the stair.\n");
        }
    }

    public static List<System.Tuple<double,string,string>> Breaks(Model m) { return RouteMarkers.DisplayChanges(m); }
    public static void CheckSpan(Model m, double station, double width, double buffer = 5) {
        // Warns when any display change lies within width/2 plus buffer of the station. Example:
        // station 1000, width 200 and buffer 5 cover 895 to 1105.
        if (Breaks(m).FirstOrDefault(b => System.Math.Abs(b.Item1 - station) <= width/2 + buffer) != null) {
            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("Seam/sequence near {0}; verify balustrade spacing through {1}mm.\n", station, buffer);
        }
    }
}
