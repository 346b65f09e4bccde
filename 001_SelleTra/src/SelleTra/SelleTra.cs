/*
 * Rounds the top and bottom edges of a tread or landing solid by subtracting quarter-round cutters
 * along chosen edges of its plan outline. Each edge's role comes from a table filled beforehand by
 * AssignBottomRoles or AssignIndexedRoles, or else from a default computed in Apply, so any
 * assignment must happen before Apply for that outline. The same settings object also drives
 * ReadOffset and InsetEndpoints, which pull edge endpoints in by the landing radius. Model holds
 * the numeric and flag data of one stair. SettingsForm builds a tabbed dialog of keyed controls
 * and exports their values as one XML element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Xml.Linq;
using Licensing;
using UiText;
using DevelopmentStep = NorvaRo.Step;
using Region = Autodesk.AutoCAD.DatabaseServices.Region;

namespace SelleTra
{
    /// <summary>
    /// Rounds the edges of solid tread and landing outlines.
    /// </summary>
    public static class TreadRounding
    {
        /// <summary>
        /// Per-edge role codes keyed by outline, where entry i covers the edge from vertex i to
        /// vertex i+1: 0 leaves the edge alone, 1 rounds it with the tread radius and 2 with the
        /// landing radius. The weak table lets an entry go away with its polyline.
        /// </summary>
        private static readonly ConditionalWeakTable<Polyline, int[]> Roles = new();

        /// <summary>
        /// Example: for vertices (0,0), (300,0), (300,40), (0,40), edge 0 runs along the lowest Y
        /// left to right and gets 1, the two vertical edges get 2 and the top edge gets 0.
        /// ConditionalWeakTable.Add throws if the outline already has roles.
        /// </summary>
        internal static void AssignBottomRoles(Polyline outline, List<BullnoseProfile.Vertex> vertices, double value)
        {
            var bottom = double.PositiveInfinity;
            foreach (BullnoseProfile.Vertex vertex in vertices) bottom = Math.Min(bottom, vertex.Y);
            var roles = new int[vertices.Count];
            for (var k = 0; k < vertices.Count; k++)
            {
                var current = vertices[k];
                var next = vertices[(k + 1) % vertices.Count];
                // The tests run in order, so an arc edge is always 2 even when it lies on the
                // bottom, and a bottom edge running right to left falls through to 0.
                roles[k] = Math.Abs(current.Bulge) > 1.0E-10 ? 2 : Math.Abs(current.Y - bottom) < 1.0E-07 && Math.Abs(next.Y - bottom) < 1.0E-07 && next.X > current.X ? 1 : Math.Abs(current.X - next.X) < 1.0E-07 ? 2 : 0;
            }
            Roles.Add(outline, roles);
        }

        /// <summary>
        /// When both indexes are equal the skipped role wins; an index outside the vertex range
        /// simply matches no edge.
        /// </summary>
        internal static void AssignIndexedRoles(Polyline outline, int treadEdge, int skippedEdge)
        {
            var roles = new int[outline.NumberOfVertices];
            for (var index = 0; index < roles.Length; index++)
                roles[index] = index == skippedEdge ? 0 : index == treadEdge ? 1 : 2;
            Roles.Add(outline, roles);
        }

        /// <summary>
        /// Returns without change when settings is null or both rounding flags are off, but throws
        /// when the enabled flags select no edge, for example treads only with roles {0, 2, 2}.
        /// </summary>
        public static void Apply(Solid3d solid, Polyline outline, double thickness, object? settings)
        {
            if (settings == null)
                return;
            var roundTreads = StairOptions.Flag(settings, StringTable.GetString128());
            var roundLandings = StairOptions.Flag(settings, StringTable.GetString129());
            if (!roundTreads && !roundLandings)
                return;
            var treadRadius = ReadRadius(settings, StringTable.GetString130(), thickness, roundTreads);
            var landingRadius = ReadRadius(settings, StringTable.GetString131(), thickness, roundLandings);
            int[] roles;
            // Without registered roles, edge 0 is the tread edge, the rear setback edge is
            // skipped, and every other edge is treated as a landing edge.
            if (!Roles.TryGetValue(outline, out roles))
            {
                roles = new int[outline.NumberOfVertices];
                var rearEdge = TreadOutlines.GetRearSetback(outline);
                for (var index = 0; index < roles.Length; ++index)
                {
                    roles[index] = index == 0 ? 1 : index == rearEdge ? 0 : 2;
                }
            }
            // Twice the signed area: the shoelace sum over the chords plus r²(θ − sin θ) for each
            // arc, which is twice the segment area and carries the sign of the bulge.
            var area = 0.0;
            for (var i = 0; i < outline.NumberOfVertices; i++)
            {
                Point3d start = outline.GetPoint3dAt(i), end = outline.GetPoint3dAt((i + 1) % outline.NumberOfVertices);
                var bulge = outline.GetBulgeAt(i);
                area += start.X * end.Y - end.X * start.Y;
                if (Math.Abs(bulge) > 1.0E-10)
                {
                    var angle = 4 * Math.Atan(bulge);
                    using var arc = outline.GetArcSegment2dAt(i);
                    area += arc.Radius * arc.Radius * (angle - Math.Sin(angle));
                }
            }
            // +1 for a counter-clockwise outline, so that the left normal of each edge points into
            // the shape; a clockwise outline flips it.
            var direction = area >= 0 ? 1.0 : -1.0;
            var rounded = 0;
            for (var index = 0; index < roles.Length; ++index)
            {
                var role = roles[index];
                // An edge is cut only if its role is non-zero and the flag for that role is on.
                if (role != 0 && (role != 1 || roundTreads) && (role != 2 || roundLandings))
                {
                    RoundEdge(solid, outline, index, thickness, role == 1 ? treadRadius : landingRadius, direction);
                    ++rounded;
                }
            }
            if (rounded == 0)
                throw new ArgumentException(StringTable.NothingToRound());
        }

        /// <summary>
        /// Cuts both the top edge at the outline's level and the bottom edge thickness below it, so
        /// the outline plane is taken as the solid's top face.
        /// </summary>
        private static void RoundEdge(Solid3d solid, Polyline outline, int index, double thickness, double radius, double direction)
        {
            Point3d start = outline.GetPoint3dAt(index), end = outline.GetPoint3dAt((index + 1) % outline.NumberOfVertices);
            var bulge = outline.GetBulgeAt(index);
            var sweep = 4 * Math.Atan(bulge);
            var isArc = Math.Abs(bulge) > 1.0E-10;
            var center = Point3d.Origin;
            Vector3d inward, along;
            if (isArc)
            {
                using (CircularArc2d arc = outline.GetArcSegment2dAt(index))
                    center = new Point3d(arc.Center.X, arc.Center.Y, start.Z);
                var radial = (start - center).GetNormal();
                var sign = Math.Sign(sweep);
                along = Vector3d.ZAxis.CrossProduct(radial) * sign;
                // In both branches inward works out to ZAxis × along × direction, since ZAxis ×
                // (ZAxis × radial) = −radial.
                inward = radial * (-sign * direction);
            }
            else
            {
                along = (end - start).GetNormal();
                inward = Vector3d.ZAxis.CrossProduct(along) * direction;
            }
            // Maps profile X to the inward direction and profile Y to world Z, with the origin at
            // the edge start, so the profile stands across the edge.
            Matrix3d placement = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, start, inward, Vector3d.ZAxis, inward.CrossProduct(Vector3d.ZAxis));
            foreach (var top in new[] { true, false })
            {
                using var profile = new Polyline();
                // Top corner: (0,0), (r,0), then a quarter arc with bulge tan(π/8) centred at
                // (r,−r) to (0,−r). The closed shape is the sliver outside the fillet. The bottom
                // corner mirrors it about the level −thickness.
                var level = top ? 0.0 : -thickness;
                var side = top ? -1.0 : 1.0;
                profile.AddVertexAt(0, new Point2d(0.0, level), 0.0, 0.0, 0.0);
                profile.AddVertexAt(1, new Point2d(radius, level), top ? Math.Tan(Math.PI / 8) : -Math.Tan(Math.PI / 8), 0.0, 0.0);
                profile.AddVertexAt(2, new Point2d(0.0, level + side * radius), 0.0, 0.0, 0.0);
                profile.Closed = true;
                profile.TransformBy(placement);
                using Region region = RailSolidBuilder.RegionOf(profile);
                using var cutter = new Solid3d();
                // An arc edge sweeps the profile about the arc centre through the arc's angle; a
                // straight edge extrudes it over the edge length.
                if (isArc)
                    cutter.CreateRevolvedSolid(region, center, Vector3d.ZAxis * Math.Sign(sweep), Math.Abs(sweep), 0.0, new RevolveOptions());
                else
                    cutter.CreateExtrudedSolid(region, along * start.DistanceTo(end), new SweepOptions());
                solid.BooleanOperation(BooleanOperationType.BoolSubtract, cutter);
            }
        }

        /// <summary>
        /// Non-zero only when both the landing rounding flag and a second flag are on; the
        /// thickness comes from a separate setting, and a zero value there leads ReadRadius to
        /// throw.
        /// </summary>
        internal static double ReadOffset(object? settings) => settings != null && StairOptions.Flag(settings, StringTable.GetString129()) && StairOptions.Flag(settings, StringTable.GetString132()) ? ReadRadius(settings, StringTable.GetString131(), StairOptions.Number(settings, StringTable.GetString140(), 0.0), true) : 0.0;

        /// <summary>
        /// Example: with offset 20, (0,0), (1000,0), (1000,300), (0,300) becomes (20,0), (980,0),
        /// (980,300), (20,300); the far edge is shortened with the same shift.
        /// </summary>
        internal static Point3d[] InsetEndpoints(object? settings, Point3d[] points)
        {
            var offset = ReadOffset(settings);
            // Returns the caller's own array, not a copy, when no inset applies.
            if (offset <= 0)
                return points;
            var edge = points[1] - points[0];
            var flatEdge = new Vector3d(edge.X, edge.Y, 0.0);
            // Insetting both ends must leave more than 0.001 of plan length, otherwise the edge
            // would vanish or reverse.
            if (flatEdge.Length <= 2 * offset + 0.001)
                throw new ArgumentException(StringTable.GetString89());
            var shift = flatEdge.GetNormal() * offset;
            var result = (Point3d[])points.Clone();
            result[0] = points[0] + shift;
            result[1] = points[1] - shift;
            // Only inputs of exactly four points get their rear pair shifted; any other length
            // keeps every point after the first two.
            if (points.Length == 4)
            {
                result[2] = points[2] - shift;
                result[3] = points[3] + shift;
            }
            return result;
        }

        /// <summary>
        /// Example with thickness 40: a stored 0 defaults to 20, 20.0000005 is clamped to 20, and
        /// 25 or −5 throws. The limit of half the thickness keeps the top and bottom fillets from
        /// overlapping.
        /// </summary>
        private static double ReadRadius(object settings, string key, double thickness, bool enabled)
        {
            if (!enabled)
                return 0.0;
            var radius = StairOptions.Number(settings, key, 0.0);
            if (radius == 0.0)
                radius = thickness / 2;
            if (radius <= 0 || radius > thickness / 2 + 1E-06)
                throw new ArgumentException(StringTable.RadiusTooLarge());
            return Math.Min(radius, thickness / 2);
        }
    }

    /// <summary>
    /// Holds the data of one stair. Dispose releases only Plan; Steps, Development and the point
    /// lists are not disposed here and start as null unless assigned.
    /// </summary>
    public sealed class Model : IDisposable
    {
        /// <summary>The set element that links a stringer to the balustrade whose fixings it carries.</summary>
        public static string LinkedBalustrade => UiText.StringTable.GetString937();

        /// <summary>The fixing key of a set with no linked fixings (what SerializeChildXml gives then).</summary>
        public static string WELROZO => UiText.StringTable.GetString8();

        public int ReferencePosition;

        public string PlanId;

        public string Role;

        public bool Clockwise;

        public bool Surveyed;
        public bool CombinedFlights;
        public bool StraightReference;
        internal List<App.FieldReset.StationPoint> RoundedCorners;
        internal List<App.FieldReset.StationPoint> RadiusFailures;
        public bool? CleatViewLeft;

        /// <summary>Finished top level of the lower end</summary>
        public double BaseZ;

        /// <summary>Finished top level of the upper end</summary>
        public double FinishedHeight;

        public double Width;

        public double Initial;

        public double Final;

        public double FinishThickness;

        public double SteelThickness;

        public bool HasSteelTreads;

        public bool HasSteelRisers;

        public double RiserSetback;

        public double RiserFinishDepth;

        public double SteelRiserThickness;

        public double RiserTopGap;

        public double RiserBottomGap;

        public double FinishRear;

        public List<DevelopmentStep> Steps;
        public double? LowerLandingDatum;
        public double AddedLower, AddedUpper;
        public int AddedLowerSteps, AddedUpperSteps;

        public NorvaRo.Development? Development;

        public IxteRo.Route? Plan;

        /// <summary>Releases the route plan owned by this model, if any</summary>
        public void Dispose()
        {
            Plan?.Dispose();
        }

        /// <summary>
        /// Defaults to 4 unless a caller assigns another count.
        /// </summary>
        public int SectionsPerTread = 4;
    }

    /// <summary>
    /// Each control is registered under a key in the dictionary for its kind; Dictionary.Add throws
    /// on a repeated key within a kind.
    /// </summary>
    public sealed class SettingsForm : Form
    {
        public Dictionary<string, NumericUpDown> Numbers = new();
        public Dictionary<string, CheckBox> Checks = new();
        public Dictionary<string, ComboBox> Choices = new();
        public TabControl Tabs = null!;
        public SettingsForm(string title, bool resizable = false) : this(title, resizable, false) { }
        /// <summary>
        /// With ownLayout set, both SideTabs.Enable and StairDialogLayout.Apply are skipped. Apply
        /// runs last so that it sees every control created here.
        /// </summary>
        public SettingsForm(string title, bool resizable, bool ownLayout)
        {
            DoubleBufferingHelper.AttachBufferedHandlers(this);
            if (!ownLayout) SideTabs.Enable(this);
            Text = title;
            ClientSize = new Size(730, 620); Font = new Font(StringTable.GetString193(), 10); StartPosition = FormStartPosition.CenterScreen; BackColor = Color.White;
            // A fixed dialog locks both minimum and maximum to the current size.
            if (!resizable) MinimumSize = MaximumSize = Size;
            Controls.Add(new Label { Text = title, Left = 20, Top = 16, Width = 690, Height = 40, Font = new Font(StringTable.GetString193(), 18, FontStyle.Bold) });
            Tabs = new TabControl { Left = 20, Top = 70, Width = 690, Height = 475 }; Controls.Add(Tabs);
            // The OK caption depends on whether the title contains the modify-spiral text.
            var ok = new Button { Text = title.Contains(StringTable.ModifySpiral()) ? StringTable.Modify() : StringTable.CreateStair(), Left = 505, Top = 565, Width = 205, Height = 36, DialogResult = DialogResult.OK };
            Controls.Add(ok); AcceptButton = ok;
            var no = new Button { Text = StringTable.GetString318(), Left = 375, Top = 565, Width = 115, Height = 36, DialogResult = DialogResult.Cancel };
            Controls.Add(no); CancelButton = no;
            if (resizable)
            {
                FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true; SizeGripStyle = SizeGripStyle.Show;
                Tabs.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
                // Resizable dialogs clamp and centre themselves once loaded, through fit.
                ok.Anchor = no.Anchor = AnchorStyles.Bottom | AnchorStyles.Right; Load += fit;
            }
            if (!ownLayout) StairDialogLayout.Apply(this);
        }
        public TabPage Tab(string name) { var p = new TabPage(name) { AutoScroll = true }; Tabs.TabPages.Add(p); return p; }
        public void AddNumber(Control tab, string key, string label, double value, double min, double max, int y)
        {
            tab.Controls.Add(new Label { Text = label, Left = 18, Top = y + 4, Width = 430, Height = 28 });
            // Minimum and Maximum are set before Value in the initializer; a value outside that
            // range makes NumericUpDown throw.
            var c = new NumericUpDown { Left = 455, Top = y, Width = 175, Minimum = (decimal)min, Maximum = (decimal)max, Value = (decimal)value, DecimalPlaces = 2, ThousandsSeparator = true };
            Numbers.Add(key, c); tab.Controls.Add(c);
        }
        public void AddCheck(Control tab, string key, string label, bool value, int y)
        {
            var c = new CheckBox { Text = label, Left = 18, Top = y, Width = 620, Height = 30, Checked = value };
            Checks.Add(key, c); tab.Controls.Add(c);
        }
        public void AddChoice(Control tab, string key, string[] items, int value, int y)
        {
            var c = new ComboBox { Left = 18, Top = y, Width = 612, DropDownStyle = ComboBoxStyle.DropDownList };
            // Items must be added before SelectedIndex is set; an index outside the item list
            // throws.
            c.Items.AddRange(items); c.SelectedIndex = value; Choices.Add(key, c); tab.Controls.Add(c);
        }
        public void Help(Control tab, string text, int y) => tab.Controls.Add(new Label { Text = text, Left = 18, Top = y, Width = 615, Height = 130, ForeColor = Color.DimGray });
        /// <summary>Collects the dialog's values as attributes of one element</summary>
        public XElement Values(string name) => new XElement(name,
            Numbers.Select(d => new XAttribute(d.Key, d.Value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))),
            Checks.Select(d => new XAttribute(d.Key, d.Value.Checked)),
            Choices.Select(d => new XAttribute(d.Key, d.Value.SelectedIndex)));
        /// <summary>
        /// Keeps the form within the screen's working area and centres it. Example: on a 1024×600
        /// area the minimum becomes 640×380 and the height is cut to 600.
        /// </summary>
        private void fit(object? sender, EventArgs ev)
        {
            var w = Screen.FromControl(this).WorkingArea;
            MinimumSize = new Size(Math.Min(640, w.Width), Math.Min(380, w.Height));
            Size = new Size(Math.Min(Width, w.Width), Math.Min(Height, w.Height));
            Location = new Point(w.Left + (w.Width - Width) / 2, w.Top + (w.Height - Height) / 2);
        }
    }
}
