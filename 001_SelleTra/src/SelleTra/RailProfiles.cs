/*
 * Stores rail cross-section profiles, turns them into AutoCAD curves, and places them along stair
 * rails. Profiles are XML "profile" elements kept in one library file per key, in a settings
 * folder under local application data. Library, Kinds and SaveProfiles read and write these files,
 * Capture builds a profile from a drawn curve, and Curve rebuilds a curve from a profile.
 * BindSettingsForm adds three profile choosers to a settings tab and returns a delegate that
 * writes the chosen profiles and their measured sizes into a settings element. Selected, Depth and
 * ProfileSpan read those settings back, Centre works out the centreline vertices for the handrail,
 * strut or rope, and Section places a profile at one point on that line.
 */
using App.FieldReset;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Licensing;
using Stairs;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using UiText;
using ProfileXmlEditor = App.FieldReset.ProfileXmlEditor;

namespace SelleTra
{
    /// <summary>
    /// All members are static. The keys "handrail", "handrailstruts" and "rope" choose both the
    /// library file and the settings attributes that are read or written.
    /// </summary>
    public static class RailProfiles
    {
        /// <summary>
        /// This is the shared library file. KeyPath puts the per-key files in the same folder, and
        /// Library falls back to this file for a non-handrail key that has no file of its own.
        /// </summary>
        private static string FileName => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZennoRix",
            "settings",
            "rail-profiles.xml");

        /// <summary>
        /// The file name comes from SectionXml.MapKey, so two keys that map to the same name share
        /// one file.
        /// </summary>
        private static string KeyPath(string key)
        {
            return Path.Combine(Path.GetDirectoryName(FileName), SectionXml.MapKey(key));
        }

        /// <summary>
        /// Returns deep copies of the stored profiles, so a caller's edits do not reach the loaded
        /// document; a missing file gives an empty list. Each profile goes through
        /// CenterAndMeasure, and if any of them reports a change the whole list is saved back once.
        /// The handrail list ends there. Other keys are seeded from the shared file's internal-rail
        /// profiles when their own file is missing, and then merged with the built-in flat
        /// elements.
        /// </summary>
        public static List<XElement> Library(string key = "handrail")
        {
            string keyFile = KeyPath(key);
            List<XElement> list = File.Exists(keyFile)
                ? XElement.Load(keyFile).Elements("profile").Select(e => new XElement(e)).ToList()
                : new List<XElement>();
            bool changed = false;
            foreach (XElement profile in list)
            {
                changed |= RailProfiles2.CenterAndMeasure(profile);
            }
            // Passing null kinds makes SaveProfiles rebuild them with Kinds(key), which still
            // reads the old file because this happens before it is overwritten.
            if (changed) SaveProfiles(list, null, key);
            if (key == "handrail") return list;
            // Seeding happens only when the key file is absent. Once it has been saved, the
            // internal-rail profiles from the shared file are no longer added.
            if (!File.Exists(keyFile) && File.Exists(FileName))
                list.AddRange(XElement.Load(FileName).Elements("profile").Where(e => (string)e.Attribute("rail") == "internal").Select(e => new XElement(e)));
            return SectionXml.MergeUnique(list, SectionXml.BuildFlatElements());
        }

        /// <summary>
        /// Starts from the three built-in kinds, then adds the names in the file's kinds element
        /// and each profile's normalized kind. Blanks are dropped, names are trimmed,
        /// case-insensitive duplicates are removed keeping the first, and the result is sorted. For
        /// example, file kinds "Circle" and " ellipse" give arc, boundary, circle, ellipse.
        /// </summary>
        internal static List<string> Kinds(string key = "handrail")
        {
            List<string> list = new List<string> { "boundary", "circle", "arc" };
            string keyFile = KeyPath(key);
            if (File.Exists(keyFile))
            {
                XElement root = XElement.Load(keyFile);
                XElement kinds = root.Element("kinds");
                if (kinds != null) list.AddRange(kinds.Elements("kind").Select(e => (string)e.Attribute("name")));
                list.AddRange(root.Elements("profile").Select(DimensionLabels.NormalizeKind));
            }
            return list.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()).Distinct(System.StringComparer.OrdinalIgnoreCase).OrderBy(k => k).ToList();
        }

        /// <summary>
        /// Centers and measures every profile in place, then writes a "library" root holding a
        /// kinds element and the profiles. The file is written to a .tmp file first, so a failed
        /// save leaves the existing library untouched.
        /// </summary>
        internal static void SaveProfiles(List<XElement> list, List<string> kinds = null, string key = "handrail")
        {
            foreach (XElement e in list) RailProfiles2.CenterAndMeasure(e);
            string keyFile = KeyPath(key);
            Directory.CreateDirectory(Path.GetDirectoryName(keyFile));
            string temp = keyFile + ".tmp";
            // Kinds(key) runs before the save, so the default kinds come from the file as it was
            // before this call.
            new XElement("library", new XElement("kinds", (kinds ?? Kinds(key)).Select(k => new XElement("kind", new XAttribute("name", k)))), list).Save(temp);
            // When a file exists, File.Replace swaps in the new file and keeps the previous one as
            // .bak; on first save the temp file is just moved into place.
            if (File.Exists(keyFile)) File.Replace(temp, keyFile, keyFile + ".bak");
            else File.Move(temp, keyFile);
        }

        /// <summary>
        /// All editing happens in the dialog for this key; nothing is returned here.
        /// </summary>
        public static void Manage(string key = "handrail")
        {
            RailProfileDialogs.ShowProfileDialog(key);
        }

        /// <summary>
        /// Builds a profile element from a selected curve. SplineConverter.ToXml is tried first,
        /// and its result is returned without the checks below. If it returns null, only a closed
        /// polyline or circle lying flat in plan is accepted. The stored width and height come from
        /// the curve's bounds, and polyline vertices are stored relative to the centre of those
        /// bounds.
        /// </summary>
        public static XElement Capture(Curve curve, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new System.ArgumentException("Enter a drawing profile name before capturing the selected curve.");
            }
            XElement source = SplineConverter.ToXml(curve, name);
            if (source != null)
            {
                return source;
            }
            Polyline polyline = curve as Polyline;
            Circle circle = curve as Circle;
            if ((polyline == null && circle == null) || !curve.Closed)
            {
                throw new System.ArgumentException("Select the profile's closed boundary, closed circle or complete arc in plan.");
            }
            // A dot product of at least 0.999 with Z allows a tilt of about 2.6 degrees. A curve
            // whose normal points down gives about −1 and is rejected as well.
            Vector3d normal = curve is Polyline ? polyline.Normal : circle.Normal;
            normal = normal.GetNormal();
            if (normal.DotProduct(Vector3d.ZAxis) < 0.999)
            {
                throw new System.ArgumentException("Select a plan-parallel profile boundary; rotated curves are not yet supported.");
            }
            Extents3d extents = SplineConverter.GetBounds(curve);
            // Example: extents (10,20)-(50,80) give centre (30,50), width 40 and height 60, and a
            // vertex at (10,20) is stored as (−20,−30).
            double cx = (extents.MinPoint.X + extents.MaxPoint.X) / 2.0;
            double cy = (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0;
            XElement profile = new XElement(
                "profile",
                new XAttribute("name", name),
                new XAttribute("kind", circle == null ? "boundary" : "circle"),
                new XAttribute("width", extents.MaxPoint.X - extents.MinPoint.X),
                new XAttribute("height", extents.MaxPoint.Y - extents.MinPoint.Y));
            // Circles get no vertex elements; Curve rebuilds them from the diameter attribute and
            // from cx and cy, which default to 0.
            if (circle != null)
            {
                profile.SetAttributeValue("diameter", circle.Radius);
            }
            else
            {
                for (int i = 0; i < polyline.NumberOfVertices; i++)
                {
                    Point2d p = polyline.GetPoint2dAt(i);
                    profile.Add(new XElement(
                        "vertex",
                        new XAttribute("x", p.X - cx),
                        new XAttribute("y", p.Y - cy),
                        new XAttribute("bulge", polyline.GetBulgeAt(i))));
                }
            }
            // As a final check, the profile is rebuilt and turned into regions. Anything other
            // than one region with an area of at least 0.001 throws. The rebuilt curve, the
            // collection and every created region are disposed even when the check throws.
            using (Curve cap = Curve(profile))
            using (DBObjectCollection cCol = new DBObjectCollection())
            {
                cCol.Add(cap);
                DBObjectCollection regions = Autodesk.AutoCAD.DatabaseServices.Region.CreateFromCurves(cCol);
                try
                {
                    if (regions.Count != 1 || ((Autodesk.AutoCAD.DatabaseServices.Region)regions[0]).Area < 0.001)
                    {
                        throw new System.ArgumentException("The rail profile must create exactly one sensible closed region.");
                    }
                }
                finally
                {
                    foreach (DBObject reg in regions) reg.Dispose();
                }
            }
            return profile;
        }

        /// <summary>
        /// Measures the profile, then chooses by kind. Boundary and arc go through
        /// SplineConverter.FromXml, and circle becomes a Circle in the XY plane built from cx, cy
        /// and diameter. A missing kind or radial-stretch becomes a vertex polyline, and any other
        /// kind throws. The caller owns the returned curve and must dispose it.
        /// </summary>
        public static Curve Curve(XElement profile)
        {
            RailProfiles2.CenterAndMeasure(profile);
            string kind = (string)profile.Attribute("kind");
            if (kind == "boundary" || kind == "arc")
            {
                return SplineConverter.FromXml(profile);
            }
            if (kind != null && kind != "circle" && kind != "radial-stretch")
            {
                throw new System.ArgumentException("Unsupported rail profile kind '" + kind);
            }
            if ((string)profile.Attribute("kind") == "circle")
            {
                return new Circle(
                    new Point3d(Workflow.ReadDouble(profile, "cx", 0.0), Workflow.ReadDouble(profile, "cy", 0.0), 0.0),
                    Vector3d.ZAxis,
                    Workflow.ReadDouble(profile, "diameter", 0.0));
            }
            return VertexPolyline(profile);
        }

        /// <summary>The profile's vertex elements (x, y, bulge) as a closed polyline.</summary>
        internal static Polyline VertexPolyline(XElement profile)
        {
            Polyline polyline = new Polyline();
            // Vertices are added in document order, and a missing x, y or bulge reads as 0.
            foreach (XElement v in profile.Elements("vertex"))
            {
                polyline.AddVertexAt(
                    polyline.NumberOfVertices,
                    new Point2d(Workflow.ReadDouble(v, "x", 0.0), Workflow.ReadDouble(v, "y", 0.0)),
                    Workflow.ReadDouble(v, "bulge", 0.0),
                    0.0,
                    0.0);
            }
            // Closing the polyline joins the last vertex back to the first, so the XML does not
            // repeat the first vertex. With no vertex elements, the result is an empty closed
            // polyline.
            polyline.Closed = true;
            return polyline;
        }

        /// <summary>
        /// Draws the profile centred on its own origin, with one scale for both axes that leaves 50
        /// px of width and 75 px of height free. Example: a 40 × 60 profile in 610 × 160 gives
        /// min(560/40, 85/60) ≈ 1.417. A route or strut element and any legacy channel or strut
        /// rectangles are drawn at the same scale, followed by an orange cross at the origin and a
        /// label near the bottom.
        /// </summary>
        public static void Preview(Graphics g, int width, int height, XElement profile)
        {
            g.Clear(Color.FromArgb(244, 247, 250));
            using (Curve curve = Curve(profile))
            {
                Extents3d ext = SplineConverter.GetBounds(curve);
                double pw = ext.MaxPoint.X - ext.MinPoint.X;
                double ph = ext.MaxPoint.Y - ext.MinPoint.Y;
                double scale = System.Math.Min((width - 50) / pw, (height - 75) / ph);
                List<PointF> pts = new List<PointF>();
                for (int i = 0; i <= 160; i++)
                {
                    // There are 161 samples, evenly spaced by parameter rather than by length. The
                    // last one, at i = 160, lands on EndParam, which closes the loop for closed
                    // curves. Y is negated because screen Y grows downward.
                    Point3d p = curve.GetPointAtParameter(curve.StartParam + (curve.EndParam - curve.StartParam) * i / 160.0);
                    pts.Add(new PointF((float)(width / 2 + p.X * scale), (float)(height / 2 - p.Y * scale)));
                }
                g.DrawLines(Pens.RoyalBlue, pts.ToArray());
                XElement strut = ProfileXmlEditor.GetRouteElement(profile);
                if (strut != null)
                {
                    // The strut curve shares the handrail's centre and scale, so both outlines
                    // line up in one frame.
                    using (Curve bCurve = Curve(strut))
                    {
                        List<PointF> bPts = new List<PointF>();
                        for (int i = 0; i <= 160; i++)
                        {
                            Point3d p = bCurve.GetPointAtParameter(bCurve.StartParam + (bCurve.EndParam - bCurve.StartParam) * i / 160.0);
                            bPts.Add(new PointF((float)(width / 2 + p.X * scale), (float)(height / 2 - p.Y * scale)));
                        }
                        g.DrawLines(Pens.DarkSlateGray, bPts.ToArray());
                    }
                }
                XElement legacy = profile.Element("channel");
                // A rectangle is drawn only when its flag is set and both sizes are positive. The
                // strut rectangle's lower edge sits ph/2 below the origin, at the bottom of the
                // profile's bounds when the profile is centred.
                if (Workflow.ReadBool(legacy, "coverPlate", false)
                    && Workflow.ReadDouble(legacy, "strutDepth", 0.0) > 0.0 && Workflow.ReadDouble(legacy, "strutWidth", 0.0) > 0.0)
                {
                    double cw = Workflow.ReadDouble(legacy, "strutDepth", 0.0), ch = Workflow.ReadDouble(legacy, "strutWidth", 0.0);
                    g.DrawRectangle(Pens.SaddleBrown, (float)(width / 2 - cw * scale / 2.0), (float)(height / 2 + (ph / 2.0 - ch) * scale), (float)(cw * scale), (float)(ch * scale));
                }
                if (Workflow.ReadBool(legacy, "channel", false)
                    && Workflow.ReadDouble(legacy, "channelDepth", 0.0) > 0.0
                    && Workflow.ReadDouble(legacy, "channelWidth", 0.0) > 0.0)
                {
                    double w = Workflow.ReadDouble(legacy, "channelDepth", 0.0), h = Workflow.ReadDouble(legacy, "channelWidth", 0.0), l = Workflow.ReadDouble(legacy, "stringerClearance", 0.0);
                    // The channel rectangle sits stringerClearance above that same bottom edge, so
                    // a clearance of 0 puts it flush with the cover-plate rectangle's lower edge.
                    g.DrawRectangle(Pens.Teal, (float)(width / 2 - w * scale / 2.0), (float)(height / 2 + (ph / 2.0 - l - h) * scale), (float)(w * scale), (float)(h * scale));
                }
                g.DrawLine(Pens.DarkOrange, width / 2 - 8, height / 2, width / 2 + 8, height / 2);
                g.DrawLine(Pens.DarkOrange, width / 2, height / 2 - 8, width / 2, height / 2 + 8);
                using (Font f = new Font("Segoe UI", 9F))
                {
                    g.DrawString(DimensionLabels.BuildLabel(profile) + " (scaled to fit)", f, Brushes.DimGray, 8, height - 42);
                }
            }
        }

        /// <summary>Hosts rail/strut profile selectors on a normal settings tab; publishes the selected section.</summary>
        public static System.Action<XElement> Attach(SettingsForm f, XElement saved)
        {
            // The refresh delegate that BindSettingsForm also builds is discarded here.
            return BindSettingsForm(f, saved, out _);
        }

        /// <summary>
        /// On the "rail" tab, each key gets a label and a "Choose profile" button, placed at tops
        /// 16, 62 and 108. The tab also gets a preview of the chosen handrail and the rotation,
        /// setback and lift inputs, and the legacy tab gets channel and strut inputs. The chosen
        /// dictionary is shared by the click handlers, the preview painter, refresh and the
        /// returned delegate. refresh reloads the three choices from another settings element; the
        /// returned delegate writes the current choices into a target.
        /// </summary>
        internal static System.Action<XElement> BindSettingsForm(SettingsForm f, XElement saved, out System.Action<XElement> refresh)
        {
            TabPage tab = f.Tab("rail");
            Dictionary<string, XElement> chosen = new Dictionary<string, XElement>();
            int top = 16;
            foreach (string key in new[] { "handrail", "handrailstruts", "rope" })
            {
                chosen[key] = RailProfilePicker.Existing(saved, key);
                Label lbl = new Label { Left = 18, Top = top + 4, Width = 405, Height = 32, Text = (key == "handrail" ? "Handrail" : key == "handrailstruts" ? "Parallel strut" : "Rope") + ": " + DimensionLabels.BuildLabel(chosen[key]) };
                Button btn = new Button { Left = 435, Top = top, Width = 195, Height = 34, Text = "Choose profile" };
                tab.Controls.Add(lbl);
                tab.Controls.Add(btn);
                // Each click handler keeps its own copy of the key for this pass of the loop.
                string k = key;
                btn.Click += delegate
                {
                    XElement picked = RailProfilePicker.Pick(f, chosen[k], k);
                    if (picked != null)
                    {
                        chosen[k] = picked;
                        // Choosing a handrail resets strutLeg to 0. A round handrail with no
                        // channel element also unticks channel and coverPlate.
                        if (k == "handrail")
                        {
                            f.Numbers["strutLeg"].Value = 0m;
                            if (DimensionLabels.NormalizeKind(picked).Equals("circle", System.StringComparison.OrdinalIgnoreCase)
                                && picked.Element("channel") == null)
                            {
                                f.Checks["channel"].Checked = false;
                                f.Checks["coverPlate"].Checked = false;
                            }
                        }
                        XElement channel = picked.Element("channel");
                        if (k == "handrail" && channel != null)
                        {
                            // For a handrail with a channel element, each form number or check
                            // whose name matches a channel attribute takes that attribute's value.
                            // For example, channelDepth="25" sets the channelDepth number to 25.
                            foreach (System.Collections.Generic.KeyValuePair<string, NumericUpDown> n in f.Numbers) if (channel.Attribute(n.Key) != null) n.Value.Value = (decimal)Workflow.ReadDouble(channel, n.Key, 0.0);
                            foreach (System.Collections.Generic.KeyValuePair<string, CheckBox> c in f.Checks) if (channel.Attribute(c.Key) != null) c.Value.Checked = Workflow.ReadBool(channel, c.Key, false);
                        }
                        lbl.Text = (k == "handrail" ? "Handrail" : k == "handrailstruts" ? "Parallel strut" : "Rope") + ": " + DimensionLabels.BuildLabel(picked);
                        // Invalidate(true) also repaints child controls, so the preview redraws
                        // with the new choice.
                        f.Invalidate(true);
                    }
                };
                top += 46;
            }
            PictureBox preview = new PictureBox { Left = 18, Top = 160, Width = 610, Height = 160 };
            // The painter reads chosen["handrail"] at paint time, so it follows later picks and
            // refreshes.
            preview.Paint += delegate (object sender, PaintEventArgs e) { RailProfiles.Preview(e.Graphics, preview.Width, preview.Height, chosen["handrail"]); };
            tab.Controls.Add(preview);
            f.AddNumber(tab, "railRotation", "Rotation (deg)", Workflow.ReadDouble(saved, "railRotation", 0.0), -180, 180, 338);
            f.AddNumber(tab, "stringerSetback", "Stringer setback", Workflow.ReadDouble(saved, "stringerSetback", 0.0), -1000, 1000, 387);
            f.AddNumber(tab, "stringerLift", "Stringer lift", Workflow.ReadDouble(saved, "stringerLift", 0.0), -1000, 1000, 437);

            TabPage legacy = f.Tab("legacy plan profiles");
            f.AddCheck(legacy, "channel", "Use legacy built-in channel when no channel / internal strut profile is defined", Workflow.ReadBool(saved, "channel", false), 15);
            f.AddNumber(legacy, "channelDepth", "Legacy channel depth mm", Workflow.ReadDouble(saved, "channelDepth", 30), 0, 500, 60);
            f.AddNumber(legacy, "channelWidth", "Legacy channel width mm", Workflow.ReadDouble(saved, "channelWidth", 8), 0, 500, 108);
            f.AddNumber(legacy, "stringerClearance", "Legacy stringer clearance mm", Workflow.ReadDouble(saved, "stringerClearance", 0.0), 0, 500, 156);
            f.AddCheck(legacy, "coverPlate", "Use legacy external strut independently of profile choice", Workflow.ReadBool(saved, "coverPlate", true), 207);
            f.AddNumber(legacy, "strutDepth", "Legacy strut depth mm", Workflow.ReadDouble(saved, "strutDepth", 30), 0, 500, 252);
            f.AddNumber(legacy, "strutWidth", "Legacy strut width mm", Workflow.ReadDouble(saved, "strutWidth", 8), 0, 500, 300);
            f.AddNumber(legacy, "strutLeg", "Legacy strut clearance mm", Workflow.ReadDouble(saved, "strutLeg", 0.0), 0, 100, 348);
            f.Help(legacy, "These optional distances offset rail sections from the resolved flight stringer using the sloped mid-sketch normal.", 392);

            // Labels are found by their text prefix, so this depends on the label texts built
            // above starting with Handrail, Parallel strut or Rope.
            refresh = delegate (XElement target) {
                chosen["handrail"] = RailProfilePicker.Existing(target, "handrail");
                chosen["handrailstruts"] = RailProfilePicker.Existing(target, "handrailstruts");
                chosen["rope"] = RailProfilePicker.Existing(target, "rope");
                foreach (Label lbl in tab.Controls.OfType<Label>())
                    foreach (string key in chosen.Keys)
                        if (lbl.Text.StartsWith(key == "handrail" ? "Handrail" : key == "handrailstruts" ? "Parallel strut" : "Rope", System.StringComparison.Ordinal))
                            lbl.Text = (key == "handrail" ? "Handrail" : key == "handrailstruts" ? "Parallel strut" : "Rope") + ": " + DimensionLabels.BuildLabel(chosen[key]);
                preview.Invalidate();
            };
            // Clears the coverPlate and channel flags when either of their sizes is at most 0.001,
            // and copies coverPlateOffset from the handrail profile. Any old rail element is
            // replaced with a fresh one holding a copy of each chosen profile under its key. Each
            // profile is rotated by railRotation and the bounds are written as its width and
            // height. railStyle becomes 1 for a circle handrail and 0 otherwise.
            return delegate (XElement target) {
                if (Workflow.ReadDouble(target, "strutDepth", 0.0) <= 0.001 || Workflow.ReadDouble(target, "strutWidth", 0.0) <= 0.001)
                    target.SetAttributeValue("coverPlate", false);
                target.SetAttributeValue("coverPlateOffset", Workflow.ReadBool(chosen["handrail"], "coverPlateOffset", false));
                if (Workflow.ReadDouble(target, "channelDepth", 0.0) <= 0.001 || Workflow.ReadDouble(target, "channelWidth", 0.0) <= 0.001)
                    target.SetAttributeValue("channel", false);
                target.SetAttributeValue("railProfile", DimensionLabels.NormalizeKind(chosen["handrail"]));
                if (target.Element("rail") != null) target.Element("rail").Remove();
                XElement rail = new XElement("rail");
                foreach (System.Collections.Generic.KeyValuePair<string, XElement> kvp in chosen)
                {
                    rail.Add(new XElement(kvp.Key, new XElement(kvp.Value)));
                    using (Curve curve = RailProfiles.Curve(kvp.Value))
                    {
                        // Sizes are measured after rotation. A 40 × 60 rectangle at 90 degrees is
                        // stored as 60 wide and 40 high.
                        curve.TransformBy(Matrix3d.Rotation(Workflow.ReadDouble(target, "railRotation", 0.0) * System.Math.PI / 180.0, Vector3d.ZAxis, Point3d.Origin));
                        Extents3d ext = SplineConverter.GetBounds(curve);
                        target.SetAttributeValue(kvp.Key == "handrail" ? "railWidth" : kvp.Key == "handrailstruts" ? "strutProfileWidth" : "ropeWidth",
                            ext.MaxPoint.X - ext.MinPoint.X);
                        target.SetAttributeValue(kvp.Key == "handrail" ? "railHeight" : kvp.Key == "handrailstruts" ? "strutHeight" : "ropeHeight",
                            ext.MaxPoint.Y - ext.MinPoint.Y);
                    }
                }
                target.SetAttributeValue("railStyle", (string)chosen["handrail"].Attribute("kind") == "circle" ? 1 : 0);
                target.Add(rail);
            };
        }

        /// <summary>
        /// Returns the profile stored under rail/key, or null when there is none (or no settings). For spline
        /// profiles the measured width and depth are also written back into c.
        /// </summary>
        public static XElement Selected(XElement c, string key)
        {
            // Null propagation gives null when c, rail, the key element or its profile is missing.
            XElement source = c?.Element("rail")?.Element(key)?.Element("profile");
            RailProfiles2.CenterAndMeasure(source);
            if (RailProfiles2.IsRailSpline(source))
            {
                // For rail splines, the width and depth come from RailProfiles2.GetBounds with the
                // rotation in radians. They are rounded and overwrite any sizes written earlier.
                SplineMath.ControlBounds rs = RailProfiles2.GetBounds(source, Workflow.ReadDouble(c, "railRotation", 0) * Math.PI / 180);
                c.SetAttributeValue(key == "handrail" ? "railWidth" : key == "handrailstruts" ? "strutProfileWidth" : "ropeWidth", RailProfiles2.RoundDecimal(rs.Width));
                c.SetAttributeValue(key == "handrail" ? "railHeight" : key == "handrailstruts" ? "strutHeight" : "ropeHeight", RailProfiles2.RoundDecimal(rs.Depth));
            }
            return source;
        }

        /// <summary>
        /// With a selected profile, the depth is the height of its bounds after rotation by
        /// railRotation. Without one, the stored attributes are used: strutHeight or ropeHeight
        /// (default 10), and railHeight (default 50) for the handrail. When railStyle is 1,
        /// railWidth is used instead, matching the width and depth of a round rail.
        /// </summary>
        public static double Depth(XElement c, string key)
        {
            XElement profile = Selected(c, key);
            if (profile != null)
            {
                using (Curve curve = Curve(profile))
                {
                    curve.TransformBy(Matrix3d.Rotation(Workflow.ReadDouble(c, "railRotation", 0) * Math.PI / 180, Vector3d.ZAxis, Point3d.Origin));
                    Extents3d ext = SplineConverter.GetBounds(curve);
                    return ext.MaxPoint.Y - ext.MinPoint.Y;
                }
            }
            if (key != "handrail")
            {
                return Workflow.ReadDouble(c, key == "handrailstruts" ? "strutHeight" : "ropeHeight", 10);
            }
            if ((int)Workflow.ReadDouble(c, "railStyle", 0) != 1)
            {
                return Workflow.ReadDouble(c, "railHeight", 50);
            }
            return Workflow.ReadDouble(c, "railWidth", 50);
        }

        /// <summary>
        /// When the model uses a straight reference and its flights are not combined, the sections
        /// are clipped with start and length, and every clipped point's X is increased by start.
        /// The result is developed with zero offsets; Centre always passes a start of 0.
        /// </summary>
        internal static List<NorvaRo.RailVertex> DevelopSections(Model model, List<NorvaRo.Section> sections, double start, double length)
        {
            if (model.StraightReference && !model.CombinedFlights)
            {
                List<NorvaRo.Section> clipped = StairPlanBuilder.ClipDevelopment(new NorvaRo.Development { Sections = sections }, start, length, length, true).Sections;
                foreach (NorvaRo.Section section in clipped)
                {
                    section.Points = section.Points.Select(p => new Point2d(p.X + start, p.Y)).ToList();
                }
                sections = clipped;
            }
            return NorvaRo.Develop.RailProfile(sections, 0.0, 0.0, 0.0);
        }

        /// <summary>
        /// Returns the centreline vertices for one key; the first case that matches wins. An active
        /// side must give exactly one handrail path. A design-mode handrail uses a stored manual
        /// centre if there is one, otherwise the base centre. Aligned struts, path-mode ropes and
        /// other ropes have their own branches. Everything else is developed from the flight
        /// sections. With sharp set, junction rounding is skipped.
        /// </summary>
        public static List<NorvaRo.RailVertex> Centre(Database db, Model m, XElement set, string key, bool sharp = false)
        {
            XElement c = set.Element(StringTable.GetString878());
            if (RailBuilder2.IsSideActive(c, key))
            {
                List<HandrailDesign.Path> paths = RailBuilder2.BuildHandrailPaths(m, set, key);
                if (paths.Count != 1)
                {
                    throw new System.ArgumentException(StringTable.SinglePathRequiredMessage());
                }
                return paths[0].Vertices;
            }
            if (key == "handrail" && HandrailDesign.Enabled(c))
            {
                using (Polyline manualPath = DevelopmentEdits.Read(set, StringTable.ManualCentreKey(), m.Plan.Length))
                {
                    if (manualPath != null)
                    {
                        return Enumerable.Range(0, manualPath.NumberOfVertices)
                            .Select(i => new NorvaRo.RailVertex { Point = manualPath.GetPoint2dAt(i), Bulge = manualPath.GetBulgeAt(i) })
                            .ToList();
                    }
                }
                return HandrailDesign.BaseCentre(m, c, sharp);
            }
            if (key == "handrailstruts" && Workflow.ReadDouble(c, StringTable.StrutAlignmentKey(), 0.0) == 1.0)
            {
                // The copy sets the value that IsReversed reads to 0, so WallSetbackRail takes the
                // linked-profile path. Any linkedProfile it stores lands on the copy, not on c.
                XElement strutSettings = new XElement(c);
                strutSettings.SetAttributeValue(StringTable.GetString1008(), 0);
                List<NorvaRo.RailVertex> baseRail = WallSetbackRail(db, m, set, strutSettings);
                // The sign of the offset picks the side and its size is the distance. Example: a
                // strut offset of −100 with a strut depth of 20 gives −90, an offset of 90 to the
                // side chosen by false.
                double offset = Workflow.ReadDouble(c, StringTable.StrutOffsetKey(), 75.0) + Depth(c, "handrailstruts") / 2.0;
                List<NorvaRo.RailVertex> offsetRail = Workflow.OffsetCurve(baseRail, System.Math.Abs(offset), offset >= 0.0);
                if (!sharp)
                {
                    return JunctionRadii.Round(offsetRail, c, "handrailstruts", Workflow.ReadDouble(c, "diameter", 100.0));
                }
                return offsetRail;
            }
            if (key == "rope" && Workflow.ReadDouble(c, StringTable.GetString1008(), 0.0) == 2.0)
            {
                // Single throws unless exactly one path is built.
                return RailBuilder2.BuildHandrailPaths(m, set, key).Single().Vertices;
            }
            double depth = Depth(c, "handrail");
            double radius = sharp ? 0.0 : Workflow.ReadDouble(c, "diameter", 100.0);
            if (key == "rope")
            {
                return RopeCentre(db, m, set, c, sharp, radius);
            }
            // Each section height (upper default 1100, lower default 900) is lowered by half the
            // handrail depth times √(1 + slope²), which turns the perpendicular half-depth into a
            // vertical drop. Example: depth 50 and slope 0.75 give 25 × 1.25 = 31.25, so an upper
            // height of 1100 becomes 1068.75.
            List<NorvaRo.RailVertex> developed = DevelopSections(
                m,
                Workflow.OffsetSections(m.Development.Sections, (upper, slope) =>
                    Workflow.ReadDouble(c, upper ? StringTable.UpperHeightKey() : StringTable.LowerHeightKey(), upper ? 1100 : 900)
                    - depth / 2.0 * System.Math.Sqrt(1.0 + slope * slope)),
                0.0,
                m.Plan.Length);
            List<NorvaRo.RailVertex> rounded = sharp ? developed : JunctionRadii.Round(developed, c, "handrail", radius);
            using (Polyline manual = DevelopmentEdits.Read(set, StringTable.ManualCentreKey(), m.Plan.Length))
            {
                if (manual != null)
                {
                    // A stored manual centre replaces both the rounded and the unrounded line, so
                    // the strut offset below also follows it.
                    rounded = Enumerable.Range(0, manual.NumberOfVertices)
                        .Select(i => new NorvaRo.RailVertex { Point = manual.GetPoint2dAt(i), Bulge = manual.GetBulgeAt(i) })
                        .ToList();
                    developed = rounded;
                }
            }
            if (key == "handrail")
            {
                return rounded;
            }
            // The strut sits beside the handrail at half the handrail depth plus the gap (default
            // 75) plus half the strut depth. Example: 25 + 75 + 15 = 115. When a channel part has
            // the handrailstruts role, the unrounded line is offset and then rounded. Otherwise
            // the already rounded line is offset.
            if (key == "handrailstruts")
            {
                double strutDepth = Depth(c, "handrailstruts");
                bool secondary = c.Element("channel") != null
                    && c.Element("channel").Elements(StringTable.ChannelPartKey()).Any(e => (string)e.Attribute(StringTable.ChannelPartRoleKey()) == "handrailstruts");
                List<NorvaRo.RailVertex> offsetRail = Workflow.OffsetCurve(
                    sharp || secondary ? developed : rounded,
                    depth / 2.0 + Workflow.ReadDouble(c, StringTable.StrutGapKey(), 75.0) + strutDepth / 2.0,
                    false);
                if (sharp || !secondary)
                {
                    return offsetRail;
                }
                return JunctionRadii.Round(offsetRail, c, "handrailstruts", radius);
            }
            // Any key other than handrail, handrailstruts or rope ends up here.
            throw new System.ArgumentException(StringTable.UnknownRailKeyMessage() + key);
        }

        /// <summary>
        /// The rope follows the wall setback rail, offset by the rope offset (default 75) plus half
        /// the rope depth. With a bottom landing, the signed offset goes to the landing builder
        /// instead of a plain offset. The radius passed in is 0 when sharp is set.
        /// </summary>
        private static List<NorvaRo.RailVertex> RopeCentre(Database db, Model m, XElement set, XElement c, bool sharp, double radius)
        {
            List<NorvaRo.RailVertex> baseRail = WallSetbackRail(db, m, set, c);
            double offset = Workflow.ReadDouble(c, StringTable.RopeOffsetKey(), 75.0) + Depth(c, "rope") / 2.0;
            List<NorvaRo.RailVertex> rail = LandingSections.HasBottomLanding(c)
                ? LandingSections.BuildLandingProfile(m, c, baseRail, offset)
                : Workflow.OffsetCurve(baseRail, System.Math.Abs(offset), offset >= 0.0);
            if (!sharp)
            {
                return JunctionRadii.Round(rail, c, "rope", radius);
            }
            return rail;
        }

        /// <summary>
        /// Returns the rope's lower and upper Y. Without a profile, the span is symmetric about
        /// zero and lift is not applied: the default ropeHeight of 10 gives [−5, 5]. With a
        /// profile, the rotated bounds plus stringerLift are used: a centred 20-high profile with
        /// lift 5 gives [−5, 15].
        /// </summary>
        internal static double[] ProfileSpan(XElement c)
        {
            XElement profile = Selected(c, "rope");
            if (profile == null)
            {
                double half = Depth(c, "rope") / 2.0;
                return new double[] { -half, half };
            }
            using (Curve curve = Curve(profile))
            {
                curve.TransformBy(Matrix3d.Rotation(Workflow.ReadDouble(c, "railRotation", 0) * Math.PI / 180, Vector3d.ZAxis, Point3d.Origin));
                Extents3d ext = SplineConverter.GetBounds(curve);
                double lift = Workflow.ReadDouble(c, "stringerLift", 0.0);
                return new double[] { ext.MinPoint.Y + lift, ext.MaxPoint.Y + lift };
            }
        }

        internal static bool IsReversed(XElement c)
        {
            // Only an exact value of 1.0 counts as reversed.
            return Workflow.ReadDouble(c, StringTable.GetString1008(), 0.0) == 1.0;
        }

        /// <summary>
        /// A reversed setting clears linkedProfile and uses the flight vertices. Otherwise the
        /// handrail set to follow is found: manual development uses this set if it has a profile.
        /// Among sets on the same plan, with the matching role and z and a profile, the linked name
        /// wins, or the single match when nothing is linked; no match throws. The target's rail top
        /// is then mapped into this model's stations and heights.
        /// </summary>
        private static System.Collections.Generic.List<NorvaRo.RailVertex> WallSetbackRail(Database database, Model m, XElement set, XElement profile)
        {
            if (IsReversed(profile))
            {
                profile.SetAttributeValue("linkedProfile", null);
                return Workflow.FlightVertices(m);
            }
            string role = StringTable.GetString967() + (m.Role.EndsWith("-top") ? "-top" : StringTable.GetString953());
            double z = Workflow.ReadDouble(set, "z", 1);
            // z is compared exactly, so sets must carry the same stored value (default 1).
            List<XElement> matches = Workflow.Sets(database).Where(e => (string)e.Attribute("plan") == m.PlanId
                && (string)e.Attribute("targetRole") == role
                && Workflow.ReadDouble(e, "z", 1) == z
                && e.Element("profile") != null).ToList();
            string link = (string)profile.Attribute("linkedProfile");
            XElement target = ManualDevelopment.Is(set) ? (set.Element("profile") == null ? null : set)
                : link == null ? (matches.Count == 1 ? matches[0] : null)
                : matches.FirstOrDefault(e => (string)e.Attribute("name") == link);
            if (target == null)
                throw new System.ArgumentException(
                    "Select a linked handrail profile before setback; SettingsForm keeps struts independent of the built-in channel/coverPlate switches.");
            // The found name is stored so later runs pick the same set even when several match.
            profile.SetAttributeValue("linkedProfile", ManualDevelopment.Is(set) ? null : (string)target.Attribute("name"));
            using (Model targetModel = Workflow.ReadModel(database, target))
            {
                // The copy drops pedestals and the channel, so the rail top comes from the bare
                // profile without changing the target's settings.
                XElement resolvedRail = new XElement(target.Element("profile"));
                resolvedRail.SetAttributeValue("pedestals", false);
                if (resolvedRail.Element("channel") != null) resolvedRail.Element("channel").Remove();
                System.Collections.Generic.List<NorvaRo.RailVertex> resolved = StringerCuts.RailTop(
                    Workflow.StringerTop(targetModel, target, resolvedRail), targetModel, resolvedRail);
                // The target's added lengths are cut off only when this model adds none of its
                // own. Example: a target plan length of 4000 with AddedUpper 300 and no added
                // upper here gives a cap of 3700. Trimming happens only when the rail runs past
                // either limit by more than 0.001.
                double cap = targetModel.Plan.Length
                    - (m.AddedUpper <= 0.001 ? targetModel.AddedUpper : 0.0);
                double floor = m.AddedLower <= 0.001 ? targetModel.AddedLower : 0.0;
                if (resolved.Last().Point.X > cap + 0.001 || resolved[0].Point.X < floor - 0.001)
                    resolved = JunctionRadii.Trim(resolved, System.Math.Max(resolved[0].Point.X, floor), System.Math.Min(cap, resolved.Last().Point.X));
                // Heights shift by the difference in base level; a target BaseZ of 200 against a
                // local 0 raises every point by 200.
                List<NorvaRo.RailVertex> local = resolved.Select(v => new NorvaRo.RailVertex { Point = new Point2d(Workflow.MapStation(targetModel, m, v.Point.X), v.Point.Y + targetModel.BaseZ - m.BaseZ) }).ToList();
                // When this model adds lower length, a flat start at station 0 is added at the
                // first height. lowerCapOverlap similarly adds a flat end at the plan length.
                if (m.AddedLower > 0.001 && local[0].Point.X > 0.001) local.Insert(0, new NorvaRo.RailVertex { Point = new Point2d(0, local[0].Point.Y) });
                if (set.Element("lowerCapOverlap") != null && local.Last().Point.X < m.Plan.Length - 0.001)
                    local.Add(new NorvaRo.RailVertex { Point = new Point2d(m.Plan.Length, local.Last().Point.Y) });
                return local;
            }
        }

        /// <summary>
        /// Expands one captured rail section into graphics that point locally down the rake.
        /// Circle, ellipse and spline profiles stay curves under a mitre scale; polyline
        /// profiles are scaled vertex by vertex.
        /// </summary>
        public static Entity Section(XElement c, string key, Point3d origin, Vector3d radial, Vector3d up, double mitreScale = 1.0)
        {
            XElement profile = Selected(c, key);
            // With no profile, a stored-size box or round section is built. RailOutput.Section is
            // used for a mitre and Workflow.Section otherwise, and only the latter also takes
            // railWeight. Scales within 1.000001 count as no mitre.
            if (profile == null && mitreScale > 1.000001)
            {
                return RailOutput.Section(origin, radial, up,
                    key == "handrail" ? Workflow.ReadDouble(c, "railWidth", 50) : Workflow.ReadDouble(c, key == "handrailstruts" ? "strutProfileWidth" : "ropeWidth", 40),
                    Depth(c, key), key == "handrail" && (int)Workflow.ReadDouble(c, "railStyle", 0) == 1, mitreScale);
            }
            if (profile == null)
                return Workflow.Section(
                    origin, radial, up,
                    key == "handrail" ? Workflow.ReadDouble(c, "railWidth", 50) : Workflow.ReadDouble(c, key == "handrailstruts" ? "strutProfileWidth" : "ropeWidth", 40),
                    Depth(c, key), key == "handrail" && (int)Workflow.ReadDouble(c, "railStyle", 0) == 1,
                    key == "handrail" ? Workflow.ReadDouble(c, "railWeight", 0) : 0.0);
            // A plain circle under a mitre becomes an Ellipse directly in the section plane. Its
            // centre is moved by setback along radial and lift along up, and its major axis lies
            // along up with length diameter × scale and a ratio of 1/scale. Example: diameter 25
            // at scale 1.2 gives a major of 30 and a minor of 25. Rotation and cx/cy are not
            // applied here.
            if ((string)profile.Attribute("kind") == "circle"
                && mitreScale > 1.000001
                && !Workflow.ReadBool(profile, "archedTube", false)
                && profile.Element("polarControls") == null
                && profile.Attribute("toleranceMm") == null)
            {
                return new Ellipse(origin + radial * Workflow.ReadDouble(c, "stringerSetback", 0) + up * Workflow.ReadDouble(c, "stringerLift", 0), radial.CrossProduct(up), up * (Workflow.ReadDouble(profile, "diameter", 0.0) * mitreScale), 1.0 / mitreScale, 0.0, 2.0 * System.Math.PI);
            }
            // c0 is owned here, so each curve it replaces is disposed before being swapped out.
            Curve c0 = Curve(profile);
            // Under a mitre, ellipses and splines are rotated before stretching, so the stretch
            // follows the final vertical; everything else is rotated after scaling.
            bool rotatedFirst = mitreScale > 1.000001 && (c0 is Ellipse || c0 is Spline);
            if (rotatedFirst)
            {
                c0.TransformBy(Matrix3d.Rotation(Workflow.ReadDouble(c, "railRotation", 0) * System.Math.PI / 180.0, Vector3d.ZAxis, Point3d.Origin));
            }
            // A circle that reaches here (arched tube, polar controls or tolerance set) is rebuilt
            // as an ellipse stretched along Y, with its centre Y also scaled.
            if (mitreScale > 1.000001 && (string)profile.Attribute("kind") == "circle")
            {
                c0.Dispose();
                c0 = new Ellipse(
                    new Point3d(Workflow.ReadDouble(profile, "cx", 0.0), Workflow.ReadDouble(profile, "cy", 0.0) * mitreScale, 0.0),
                    Vector3d.ZAxis,
                    Vector3d.YAxis * (Workflow.ReadDouble(profile, "diameter", 0.0) * mitreScale),
                    1.0 / mitreScale,
                    0.0,
                    2.0 * System.Math.PI);
            }
            else if (mitreScale > 1.000001)
            {
                if (c0 is Ellipse || c0 is Spline)
                {
                    Curve strided = SplineConverter.StretchY2(c0, mitreScale);
                    c0.Dispose();
                    c0 = strided;
                }
                else
                {
                Polyline poly = c0 as Polyline;
                if (poly == null)
                {
                    throw new System.ArgumentException("Mitre/vertical section mapping supports the built-in circle or a polyline profile only.");
                }
                // Each vertex's Y is multiplied by the scale; for example, (10, 20) at 1.25
                // becomes (10, 25). A bulged vertex with a scale above 1.0001 throws after
                // disposing c0, so small scales between 1.000001 and 1.0001 keep their bulges.
                for (int i = 0; i < poly.NumberOfVertices; i++)
                {
                    if (System.Math.Abs(poly.GetBulgeAt(i)) > 1e-8 && mitreScale > 1.0001)
                    {
                        c0.Dispose();
                        throw new System.ArgumentException("Arc profiles require continuous centreline normals. Draw an unbulged profile for mitred fifteen-degree runs, or use 90-degree winders.");
                    }
                    Point2d p = poly.GetPoint2dAt(i);
                    poly.SetPointAt(i, new Point2d(p.X, p.Y * mitreScale));
                }
                }
            }
            if (!rotatedFirst)
            {
                c0.TransformBy(Matrix3d.Rotation(Workflow.ReadDouble(c, "railRotation", 0) * System.Math.PI / 180.0, Vector3d.ZAxis, Point3d.Origin));
            }
            // Setback moves the profile along X and lift along Y. The alignment then maps X to
            // radial, Y to up and Z to radial × up at origin. The caller owns and must dispose the
            // returned entity.
            c0.TransformBy(Matrix3d.Displacement(new Vector3d(Workflow.ReadDouble(c, "stringerSetback", 0), Workflow.ReadDouble(c, "stringerLift", 0), 0)));
            c0.TransformBy(Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, origin, radial, up, radial.CrossProduct(up)));
            return c0;
        }
    }
}
