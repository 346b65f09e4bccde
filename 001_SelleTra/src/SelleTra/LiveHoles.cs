/*
 * Regenerates live fixing-hole patterns in AutoCAD. The patterns are kept as XML records, and the
 * holes are cut into saved live parts, with optional bolt solids. Configure builds or edits one
 * record through a settings dialog and then calls Apply. Manage lets the user pick a record to
 * edit or delete, and then calls Apply again. Apply runs in one transaction. It first unites each
 * saved part with its baseline, then walks every hole record's row/column grid, cutting each
 * linked part and checking edges and volume. It then replaces the managed bolt record with freshly
 * built bolt solids, each tagged with the id of the pattern that owns it. Every failure throws
 * ArgumentException, so nothing is committed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Licensing;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Region = Autodesk.AutoCAD.DatabaseServices.Region;

namespace SelleTra
{
    public static class LiveHoles
    {
        /// <summary>
        /// Store holds the pattern records, BoltStore holds the managed bolt record, and BoltTag is
        /// the key under which each bolt solid stores its owning pattern's id.
        /// </summary>
        public const string Store = "WELROZOLiveFixingPatterns", BoltStore = "WELROZOLiveBolts", BoltTag = "WELROZOLiveBoltOwner";
        /// <summary>
        /// Returns a unit vector perpendicular to axis by removing axis's component from a helper
        /// vector. For example, axis (0,0,1) uses the X axis and gives (1,0,0). An axis that is
        /// mostly along X (|X| ≥ 0.9) uses the Y axis instead, so the subtraction never collapses
        /// to zero.
        /// </summary>
        static Vector3d Normal(Vector3d axis)
        {
            var up = Math.Abs(axis.X) < .9 ? Vector3d.XAxis : Vector3d.YAxis;
            return (up - axis * up.DotProduct(axis)).GetNormal();
        }
        static Region Region(Curve curve) { return SectionInfills.RegionOf(curve); }
        /// <summary>
        /// Builds a cutter or bolt body extruded along dir, centred on point so that it reaches
        /// depth/2 on each side. The profile is a circle of diameter dia, or a slot whose overall
        /// length is hexWidth. The slot's long direction follows z0, or a perpendicular from Normal
        /// when z0 is null, turned by rotation radians about dir. The caller owns and must dispose
        /// the returned solid.
        /// </summary>
        internal static Solid3d CreateHoleSolid(Point3d point, Vector3d dir, double dia, double hexWidth, double rotation, double depth, Vector3d? z0 = null)
        {
            var r = dia / 2;
            // A non-zero hexWidth narrower than the diameter cannot form a slot, so it is rejected
            // together with non-positive sizes.
            if (dia <= 0 || depth <= 0 || hexWidth > 0 && hexWidth < dia) throw new ArgumentException("Invalid bolt settings.");
            var z = z0 != null ? z0.Value.GetNormal() : Normal(dir);
            var x = dir.CrossProduct(z).GetNormal();
            // Rotates z toward x about dir. x is then recomputed, so (z, x, dir) stays an
            // orthonormal right-handed frame.
            z = z * Math.Cos(rotation) + x * Math.Sin(rotation);
            x = dir.CrossProduct(z).GetNormal();
            Curve profile;
            // The 0.001 tolerance treats a width equal to the diameter as a plain round hole.
            if (hexWidth <= dia + .001) profile = new Circle(Point3d.Origin, Vector3d.ZAxis, r);
            else
            {
                // The straight edges run from -half to +half at y = ±r, and bulge 1 turns each end
                // into a semicircle of radius r. For example, dia 14 and hexWidth 30 give half =
                // 8, so the total length is 16 + 14 = 30.
                var half = (hexWidth - dia) / 2; var poly = new Polyline();
                poly.AddVertexAt(0, new Point2d(-half, -r), 0, 0, 0);
                poly.AddVertexAt(1, new Point2d(half, -r), 1, 0, 0);
                poly.AddVertexAt(2, new Point2d(half, r), 0, 0, 0);
                poly.AddVertexAt(3, new Point2d(-half, r), 1, 0, 0);
                poly.Closed = true;
                profile = poly;
            }
            using (profile) using (var region = Region(profile))
            {
                var solid = new Solid3d();
                try
                {
                    solid.CreateExtrudedSolid(region, new Vector3d(0, 0, depth), new SweepOptions());
                    // Maps the profile's X, Y and Z onto z, x and dir. The start is shifted back
                    // by depth/2, so a 1000-deep cutter spans ±500 along dir around point.
                    solid.TransformBy(Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, point - dir * depth / 2, z, x, dir));
                    return solid;
                }
                catch { solid.Dispose(); throw; }
            }
        }
        /// <summary>
        /// Rebuilds all live hole cuts and bolts from the stored records in one transaction. If
        /// neither store has records, nothing is touched.
        /// </summary>
        public static void Apply(Database db)
        {
            var holes = LiveRecords.Read(db, Store);
            var bolts = LiveRecords.Read(db, BoltStore);
            if (holes.Count == 0 && bolts.Count == 0) return;
            // These three lists are parallel. Index i of each gives one bolt solid, its layer name
            // and its owning pattern id.
            var boltsCreated = new List<Entity>();
            var boltLayers = new List<string>();
            var boltOwners = new List<string>();
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var parts = LiveParts.Current(db, tr);
                    // Checks every distinct linked part id up front, so a missing part aborts the
                    // run before any solid is modified.
                    foreach (var id in new HashSet<string>(holes.SelectMany(h => h.Element("links").Elements("link")).Select(e => (string)e.Attribute("partID")))) if (!parts.TryGetValue(id, out var dummy)) throw new ArgumentException("Each live hole's links must name saved parts: " + id + ".");
                    foreach (var part in parts.Values)
                    {
                        // Each saved part is united with the solid from LiveParts.Baseline and
                        // reloaded through StairBuilder2 before any hole is cut. The cuts below
                        // therefore start from that combined body on every regeneration.
                        part.Item1.UpgradeOpen();
                        using (var baseline = LiveParts.Baseline(db, tr, part.Item2)) part.Item1.BooleanOperation(BooleanOperationType.BoolUnite, baseline);
                        StairBuilder2.ReloadStair(tr, part.Item1);
                    }
                    foreach (var holeRec in holes)
                    {
                        var id = (string)holeRec.Attribute("partID");
                        if (!parts.TryGetValue(id, out var partInfo)) throw new ArgumentException("Each saved hole must names a saved part.");
                        // Each link stores the part's baseScale captured when the pattern was
                        // picked. A mismatch with the part's current baseScale means the stored
                        // offsets no longer match the part, so regeneration stops.
                        foreach (var link in holeRec.Element("links").Elements("link")) { if (Workflow.ReadDouble(link, "baseScale", 0) != Workflow.ReadDouble(parts[(string)link.Attribute("partID")].Item2, "baseScale", 0)) throw new ArgumentException("Live hole " + (string)holeRec.Attribute("note") + " was regenerated against changed source-part scaling. Re-pick the links/place the holes again in Fixing Holes Manager."); }

                        var matrix = LiveParts.Matrix(partInfo.Item2);
                        var local = LiveParts.LocalBounds(db, tr, partInfo.Item2);
                        // The stored origin is an offset from the minimum corner of the source
                        // part's local bounds. It is turned into world space through the part's
                        // matrix, which reverses how Configure computed it.
                        var origin = new Point3d(local.MinPoint.X + Workflow.ReadDouble(holeRec, "originX", 0), local.MinPoint.Y + Workflow.ReadDouble(holeRec, "originY", 0), local.MinPoint.Z + Workflow.ReadDouble(holeRec, "originZ", 0)).TransformBy(matrix);
                        var axis = new Vector3d(Workflow.ReadDouble(holeRec, "axisX", 0), Workflow.ReadDouble(holeRec, "axisY", 0), Workflow.ReadDouble(holeRec, "axisZ", 1)).GetNormal();
                        var worldAxis = axis.TransformBy(matrix).GetNormal();
                        // Builds the pattern frame. localX is a world-space direction, which is
                        // worldZ rotated toward worldX by the pattern angle in degrees. worldY
                        // completes the frame across the axis.
                        var localZ = Normal(axis);
                        var worldZ = localZ.TransformBy(matrix).GetNormal();
                        var worldX = worldAxis.CrossProduct(worldZ).GetNormal();
                        var angle = Workflow.ReadDouble(holeRec, "angle", 0) * Math.PI / 180;
                        var localX = worldZ * Math.Cos(angle) + worldX * Math.Sin(angle);
                        var worldY = worldAxis.CrossProduct(localX).GetNormal();
                        var cols = (int)Workflow.ReadDouble(holeRec, "columns", 1);
                        var rows = (int)Workflow.ReadDouble(holeRec, "rows", 1);
                        // Limits the total hole count per pattern. For example, 20×20 is accepted,
                        // but 21×20 = 420 is rejected.
                        if (cols * rows > 400) throw new ArgumentException("Live hole pattern cannot contain more than 400 rows and columns.");
                        foreach (var link in holeRec.Element("links").Elements("link"))
                        {
                            var target = parts[(string)link.Attribute("partID")].Item1;
                            var baseVolume = target.MassProperties.Volume;
                            for (var r = 0; r < rows; r++)
                                for (var c = 0; c < cols; c++)
                                {
                                    // Grid positions step from the origin. For example, three
                                    // columns at 50 spacing give offsets of 0, 50 and 100 along
                                    // localX, and rows step along worldY in the same way.
                                    var center = origin + localX * (c * Workflow.ReadDouble(holeRec, "columnSpacing", 50)) + worldY * (r * Workflow.ReadDouble(holeRec, "rowSpacing", 50));
                                    var edge = Workflow.ReadDouble(holeRec, "edgeCheck", 0);
                                    if (edge > 0)
                                    {
                                        // The edge check runs in the linked part's own local
                                        // space. That part can differ from the source part used
                                        // for the origin.
                                        var parts2 = parts[(string)link.Attribute("partID")].Item2;
                                        var inverse = LiveParts.Matrix(parts2).Inverse();
                                        var centreL = center.TransformBy(inverse);
                                        var axisL = worldAxis.TransformBy(inverse);
                                        var xL = localX.TransformBy(inverse);
                                        var yL = worldY.TransformBy(inverse);
                                        var bounds = LiveParts.LocalBounds(db, tr, parts2);
                                        var cs = new[] { centreL.X, centreL.Y, centreL.Z };
                                        var mn = new[] { bounds.MinPoint.X, bounds.MinPoint.Y, bounds.MinPoint.Z };
                                        var mx = new[] { bounds.MaxPoint.X, bounds.MaxPoint.Y, bounds.MaxPoint.Z };
                                        var ax = new[] { axisL.X, axisL.Y, axisL.Z };
                                        var xa = new[] { xL.X, xL.Y, xL.Z };
                                        var ya = new[] { yL.X, yL.Y, yL.Z };
                                        // The local dimension where the axis is strongest is
                                        // treated as the through direction and skipped. Only the
                                        // other two dimensions are checked against the bounds.
                                        int longest = Enumerable.Range(0, 3).OrderByDescending(d => Math.Abs(ax[d])).First();
                                        for (var d = 0; d < 3; d++) if (d != longest)
                                            {
                                                // Half the extent of the hole in dimension d, plus
                                                // the required clearance. For example, dia 14, no
                                                // slot, xL = (1,0,0), yL = (0,1,0) and edgeCheck 10
                                                // give a radius of 7 + 0 + 10 = 17 in X. The centre
                                                // must then lie at least 17 from both X bounds.
                                                var radius = Workflow.ReadDouble(holeRec, "diameter", 14) / 2 * Math.Sqrt(xa[d] * xa[d] + ya[d] * ya[d]) + Math.Max(0, Workflow.ReadDouble(holeRec, "hexWidth", 0) - Workflow.ReadDouble(holeRec, "diameter", 14)) / 2 * Math.Abs(xa[d]) + edge;
                                                if (cs[d] - radius < mn[d] || cs[d] + radius > mx[d]) throw new ArgumentException("Live hole would be within the configured edge distance of the saved part.");
                                            }
                                    }
                                    // Each cutter must remove more than 0.001 of volume. A hole
                                    // that misses its part is reported instead of silently doing
                                    // nothing.
                                    var previousVolume = target.MassProperties.Volume;
                                    // localX is passed as z0, so a slotted cutter lies lengthwise
                                    // along the pattern's rotated column direction, which the edge
                                    // check also assumes.
                                    using (var cutter = CreateHoleSolid(center, worldAxis, Workflow.ReadDouble(holeRec, "diameter", 14), Workflow.ReadDouble(holeRec, "hexWidth", 0), 0, Workflow.ReadDouble(holeRec, "depth", 1000), localX))
                                        target.BooleanOperation(BooleanOperationType.BoolSubtract, cutter);
                                    if (previousVolume - target.MassProperties.Volume <= .001) throw new ArgumentException("Live hole " + (string)holeRec.Attribute("note") + " did not remove material from its assigned part.");
                                    StairBuilder2.ValidateStairFit(tr, target, center, worldAxis, Workflow.ReadDouble(holeRec, "diameter", 14), Workflow.ReadDouble(holeRec, "hexWidth", 0), localX, Workflow.ReadDouble(holeRec, "depth", 1000));
                                }
                            // A second check over the whole pattern on this link, compared against
                            // the volume before any of its holes.
                            if (baseVolume - target.MassProperties.Volume <= .001) throw new ArgumentException("Live hole pattern " + (string)holeRec.Attribute("note") + " did not change its linked part.");
                        }
                        if (Workflow.ReadBool(holeRec, "generateBolts", false))
                        {
                            var boltHeadHeight = Workflow.ReadDouble(holeRec, "headHeight", 12);
                            var boltExtension = Workflow.ReadDouble(holeRec, "extension", 50);
                            // headHeight is used as the shaft diameter below. This check keeps it
                            // under the hole diameter.
                            if (boltHeadHeight >= Workflow.ReadDouble(holeRec, "diameter", 14)) throw new ArgumentException("Bolt parameter headHeight must be less than its diameter.");
                            for (var r = 0; r < rows; r++) for (var c = 0; c < cols; c++)
                                {
                                    var center = origin + localX * (c * Workflow.ReadDouble(holeRec, "columnSpacing", 50)) + worldY * (r * Workflow.ReadDouble(holeRec, "rowSpacing", 50));
                                    // Two solids are made per grid position. The first is a shaft
                                    // of diameter headHeight and length extension, centred on the
                                    // hole; it goes on layer "SY".
                                    boltsCreated.Add(CreateHoleSolid(center, worldAxis, boltHeadHeight, 0, 0, boltExtension)); boltLayers.Add("SY"); boltOwners.Add((string)holeRec.Attribute("id"));
                                    // The second is a head of diameter 1.6·headHeight and
                                    // thickness 0.6·headHeight, on layer "Sx". It is centred so
                                    // that one face meets the shaft end. For example, headHeight
                                    // 12 and extension 50 give a shaft from -25 to +25 along the
                                    // axis and a head from -32.2 to -25.
                                    boltsCreated.Add(CreateHoleSolid(center - worldAxis * (boltExtension / 2 + boltHeadHeight * .3), worldAxis, boltHeadHeight * 1.6, 0, 0, boltHeadHeight * .6)); boltLayers.Add("Sx"); boltOwners.Add((string)holeRec.Attribute("id"));
                                }
                        }
                    }
                    var managed = new XElement("entity", new XAttribute("id", "WELROZOHolesRegeneration"));
                    // Replaces the previous managed bolt record, or the first one read, with a
                    // fixed-id record covering all new bolt solids and their layers.
                    LiveRecords.Replace(db, tr, BoltStore, "entity", managed, bolts.FirstOrDefault(), boltsCreated, boltLayers, "partID");
                    // Owner tags are written after Replace, matching by index into the parallel
                    // lists.
                    for (var i = 0; i < boltsCreated.Count; i++) Persistence.Set(tr, boltsCreated[i], BoltTag, boltOwners[i]);
                    tr.Commit();
                }
            }
            catch { foreach (var created in boltsCreated) if (created.ObjectId.IsNull && !created.IsDisposed) created.Dispose(); throw; }
        }
        /// <summary>
        /// Creates a new pattern when existing is null, or edits a copy of existing. It then saves
        /// the result and regenerates everything. Cancelling any prompt or the dialog returns
        /// without saving.
        /// </summary>
        public static void Configure(XElement existing = null)
        {
            var doc = Application.DocumentManager.MdiActiveDocument; XElement record;
            if (existing == null)
            {
                var selection = new PromptSelectionOptions { MessageForAdding = "Select one or more saved parts" };
                // DXF code 0 with "3DSOLID" limits the selection to solids. Each pick must also
                // carry live-part data, or the method throws.
                var picked = doc.Editor.GetSelection(selection, new SelectionFilter(new[] { new TypedValue(0, "3DSOLID") }));
                if (picked.Status != PromptStatus.OK) return;
                var links = new List<XElement>(); XElement sample = null;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // The first selected part becomes the source part for origin and direction.
                    // Every part is stored as a link together with the baseScale it has now, for
                    // later comparison in Apply.
                    foreach (var id in picked.Value.GetObjectIds()) { var s = (Solid3d)tr.GetObject(id, OpenMode.ForRead); var rec = LiveParts.Data(tr, s); if (rec == null) throw new ArgumentException("Every selected object must be a saved live part."); if (sample == null) sample = rec; links.Add(new XElement("link", new XAttribute("partID", (string)rec.Attribute("id")), new XAttribute("baseScale", Workflow.ReadDouble(rec, "baseScale", 0)))); }
                    var p = doc.Editor.GetPoint("\nHole centre to start at"); if (p.Status != PromptStatus.OK) return;
                    var matrix = LiveParts.Matrix(sample);
                    // The picked point is converted into the source part's local space and stored
                    // relative to its bounds' minimum corner. The axis defaults to local +Z.
                    var local = p.Value.TransformBy(matrix.Inverse());
                    var bounds = LiveParts.LocalBounds(doc.Database, tr, sample);
                    record = new XElement("entity", new XAttribute("id", Guid.NewGuid().ToString("N")), new XAttribute("note", "Hole"), new XAttribute("partID", (string)sample.Attribute("id")),
                        new XAttribute("originX", local.X - bounds.MinPoint.X), new XAttribute("originY", local.Y - bounds.MinPoint.Y), new XAttribute("originZ", local.Z - bounds.MinPoint.Z),
                        new XAttribute("axisX", 0), new XAttribute("axisY", 0), new XAttribute("axisZ", 1), new XElement("links", links));
                }
            }
            else record = new XElement(existing);
            using (var f = new SettingsForm("Live Hole", false))
            {
                var general = f.Tab("Hole"); var name = new TextBox { Left = 18, Top = 15, Width = 610, Text = (string)record.Attribute("note") }; general.Controls.Add(name);
                // Each field key is also the attribute name. f.Values("entity") later copies the
                // field values back onto the record under these names.
                f.AddNumber(general, "diameter", "Diameter", Workflow.ReadDouble(record, "diameter", 14), .1, 500, 60); f.AddNumber(general, "hexWidth", "Hex / square width (blank for circle)", Workflow.ReadDouble(record, "hexWidth", 0), 0, 2000, 108); f.AddNumber(general, "rows", "Rows", Workflow.ReadDouble(record, "rows", 1), 1, 100, 156); f.AddNumber(general, "columns", "Columns", Workflow.ReadDouble(record, "columns", 1), 1, 100, 204);
                f.AddNumber(general, "columnSpacing", "Column spacing", Workflow.ReadDouble(record, "columnSpacing", 50), .1, 5000, 252); f.AddNumber(general, "rowSpacing", "Row spacing", Workflow.ReadDouble(record, "rowSpacing", 50), .1, 5000, 300); f.AddNumber(general, "angle", "Pattern angle", Workflow.ReadDouble(record, "angle", 0), -360, 360, 348); f.AddNumber(general, "edgeCheck", "Minimum centre distance from saved part edges", Workflow.ReadDouble(record, "edgeCheck", 0), 0, 1000, 397);
                var position = f.Tab("Origin and direction"); f.AddNumber(position, "originX", "Start X from source part", Workflow.ReadDouble(record, "originX", 0), -100000, 100000, 15); f.AddNumber(position, "originY", "Start Y", Workflow.ReadDouble(record, "originY", 0), -100000, 100000, 65); f.AddNumber(position, "originZ", "Start Z", Workflow.ReadDouble(record, "originZ", 0), -100000, 100000, 115); f.AddNumber(position, "axisX", "Direction X", Workflow.ReadDouble(record, "axisX", 0), -1, 1, 165); f.AddNumber(position, "axisY", "Direction Y", Workflow.ReadDouble(record, "axisY", 0), -1, 1, 215); f.AddNumber(position, "axisZ", "Direction Z", Workflow.ReadDouble(record, "axisZ", 1), -1, 1, 265);
                f.AddNumber(position, "depth", "Cut depth", Workflow.ReadDouble(record, "depth", 1000), .1, 100000, 315); var picker = new Button { Left = 18, Top = 370, Width = 400, Height = 32, Text = "Pick start point and direction points" }; position.Controls.Add(picker);
                // Sets the direction from two picked points. The difference is taken into the
                // source part's local space through the inverse matrix, then normalised so each
                // component fits the -1..1 field range.
                picker.Click += (s, e) =>
                {
                    using (doc.Editor.StartUserInteraction(f.Handle))
                    {
                        var start = doc.Editor.GetPoint("\nStart point"); if (start.Status != PromptStatus.OK) return;
                        var end = doc.Editor.GetPoint("\nDirection point"); if (end.Status != PromptStatus.OK) return;
                        using (var tr = doc.Database.TransactionManager.StartTransaction())
                        {
                            var pair = LiveParts.Current(doc.Database, tr)[(string)record.Attribute("partID")]; var matrix = LiveParts.Matrix(pair.Item2);
                            var local = (end.Value - start.Value).TransformBy(matrix.Inverse());
                            var direction = local.GetNormal();
                            f.Numbers["axisX"].Value = (decimal)direction.X; f.Numbers["axisY"].Value = (decimal)direction.Y; f.Numbers["axisZ"].Value = (decimal)direction.Z;
                        }
                    }
                };
                f.Help(position, "Pick the edges of a covered saved part. WELROZO adds the local origin, chosen direction, and row/column offsets.", 420);
                var bolts = f.Tab("Linked bolts"); f.AddCheck(bolts, "generateBolts", "Also generate connection-ready bolts when the selected part updates", Workflow.ReadBool(record, "generateBolts", false), 15);
                f.AddNumber(bolts, "headHeight", "Head height; must be less than diameter", Workflow.ReadDouble(record, "headHeight", 12), 1, 100, 60); f.AddNumber(bolts, "extension", "Shaft extension", Workflow.ReadDouble(record, "extension", 50), 1, 2000, 110);
                var preview = new PictureBox { Left = 18, Top = 175, Width = 610, Height = 240 };
                // The preview shows at most 10 rows by 12 columns of circles, whatever the actual
                // counts.
                preview.Paint += (s, e) => { e.Graphics.Clear(Color.WhiteSmoke); int cols = (int)f.Numbers["columns"].Value, rows = (int)f.Numbers["rows"].Value; for (int row = 0; row < Math.Min(rows, 10); row++) for (int col = 0; col < Math.Min(cols, 12); col++) e.Graphics.DrawEllipse(Pens.RoyalBlue, 20 + col * 40, 15 + row * 20, 14, 14); };
                bolts.Controls.Add(preview);
                EventHandler redraw = (s, e) => preview.Invalidate();
                // Any numeric change redraws the preview, not only changes to rows and columns.
                foreach (var number in f.Numbers.Values) number.ValueChanged += redraw;
                if (Application.ShowModalDialog(f) != System.Windows.Forms.DialogResult.OK) return;
                foreach (var attribute in f.Values("entity").Attributes()) record.SetAttributeValue(attribute.Name, attribute.Value);
                record.SetAttributeValue("note", name.Text.Trim());
                // A direction shorter than 0.001 cannot be normalised into a hole axis. It is
                // rejected before anything is saved.
                var validNormal = new Vector3d(Workflow.ReadDouble(record, "axisX", 0), Workflow.ReadDouble(record, "axisY", 0), Workflow.ReadDouble(record, "axisZ", 0)).Length; if (validNormal < .001) throw new ArgumentException("Direction vector cannot be zero.");
                // Saving and regeneration run with live updates suspended and the document locked.
                // Apply opens its own transaction inside this one, and both are committed together
                // only if Apply succeeds.
                LiveEngine.WithoutUpdates(() => { using (doc.LockDocument()) using (var tr = doc.Database.TransactionManager.StartTransaction()) { LiveRecords.Save(doc.Database, tr, "WELROZOLiveFixingPatterns", record); LiveHoles.Apply(doc.Database); tr.Commit(); } }); doc.Editor.Regen();
            }
        }
        /// <summary>
        /// Lists the saved patterns by note and either opens the chosen one in Configure or deletes
        /// it and regenerates.
        /// </summary>
        public static void Manage() {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var available = LiveRecords.Read(doc.Database, LiveHoles.Store);
            if (available.Count == 0) throw new ArgumentException("There are no fixing patterns to manage.");
            using (var f = new SettingsForm("Manage Fixing Patterns", false)) {
                // The choice index matches the order of available, which is used below to find the
                // selected record.
                var selector = f.Tab("Existing patterns"); f.AddChoice(selector, "Saved fixing pattern", available.Select(e => (string)e.Attribute("note")).ToArray(), 0, 20);
                f.AddChoice(selector, "Action", new[] { "Edit selected pattern", "Delete selected pattern" }, 0, 80);
                if (Application.ShowModalDialog(f) != DialogResult.OK) return;
                var record = available[f.Choices["Saved fixing pattern"].SelectedIndex];
                if (f.Choices["Action"].SelectedIndex == 0) { Configure(record); return; }
                // Deletes the pattern by removing its entry, keyed by the record's id, from the
                // store dictionary and erasing the entry object. Apply then rebuilds cuts and
                // bolts from the remaining records in the same transaction.
                LiveEngine.WithoutUpdates(() => { using (doc.LockDocument()) using (var tr = doc.Database.TransactionManager.StartTransaction()) { var nod = (DBDictionary)tr.GetObject(doc.Database.NamedObjectsDictionaryId, OpenMode.ForRead); var live = (DBDictionary)tr.GetObject(nod.GetAt(LiveHoles.Store), OpenMode.ForWrite); var id = live.GetAt((string)record.Attribute("id")); live.Remove((string)record.Attribute("id")); tr.GetObject(id, OpenMode.ForWrite).Erase(); LiveHoles.Apply(doc.Database); tr.Commit(); } }); doc.Editor.Regen();
            }
        }
    }
}
