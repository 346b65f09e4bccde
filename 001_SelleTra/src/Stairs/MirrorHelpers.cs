/*
 * Reflects drawing geometry and XML view elements about a vertical line. An element counts as
 * mirrored when its name carries one of two prefixes and its flag attribute holds the marked
 * value. Its axis X is read from another attribute and defaults to 0. The point, offset and entity
 * helpers reflect X as 2a − x and keep Y and Z. WriteSideAttributes writes the flag and side
 * attributes that these reads depend on.
 */
using System;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using UiText;
using static SelleTra.Workflow;
namespace Stairs
{
    static class MirrorHelpers
    {
        internal const string Tag = "WELROZODevelopmentView";

        /// <summary>
        /// A null name never matches; the comparison is ordinal, so case counts.
        /// </summary>
        internal static bool HasDevelopmentPrefix(string name) =>
            name != null && (name.StartsWith(StringTable.GetString795(), StringComparison.Ordinal) || name.StartsWith(StringTable.GetCachedString551(), StringComparison.Ordinal));

        internal static bool IsMirroredElement(XElement el)
            => HasDevelopmentPrefix((string)el.Attribute(StringTable.GetCachedString550())) && (string)el.Attribute(StringTable.GetString1618()) == StringTable.GetString1619();

        /// <summary>
        /// With axis 100, a point at X 130 becomes 70; unmarked elements return p unchanged.
        /// </summary>
        internal static Point3d MirrorPoint(XElement el, Point3d p) => !IsMirroredElement(el)
            ? p : new Point3d(2 * ReadDouble(el, StringTable.GetString65(), 0) - p.X, p.Y, p.Z);

        /// <summary>
        /// A layer is a cleat label only when it has one of four prefixes and also one of three
        /// suffixes.
        /// </summary>
        internal static bool IsCleatLabel(string layer)
            => layer.StartsWith(StringTable.GetString1097(), StringComparison.Ordinal) || layer.StartsWith(StringTable.GetString1099(), StringComparison.Ordinal) ||
               layer.StartsWith(StringTable.GetString1100(), StringComparison.Ordinal) || layer.StartsWith(StringTable.GetString1098(), StringComparison.Ordinal)
                ? layer.EndsWith(StringTable.GetString1620(), StringComparison.Ordinal) || layer.EndsWith(StringTable.GetString1621(), StringComparison.Ordinal) || layer.EndsWith(StringTable.GetString1622(), StringComparison.Ordinal)
                : false;

        internal static int GetDirectionSign(XElement xe) => IsMirroredElement(xe) ? -1 : 1;

        /// <summary>
        /// The sign is ±1, so ReverseOffset and ForwardOffset undo each other: with axis 100 on a
        /// mirrored element, ForwardOffset(30) is 70 and ReverseOffset(70) is 30.
        /// </summary>
        internal static double ReverseOffset(XElement xe, double x) => (x - ReadDouble(xe, StringTable.GetString65(), 0)) * GetDirectionSign(xe);

        internal static double ForwardOffset(XElement xe, double x) => ReadDouble(xe, StringTable.GetString65(), 0) + x * GetDirectionSign(xe);

        internal static string GetSideName(XElement el) => (string)el.Attribute(StringTable.GetString1623()) ?? StringTable.GetString1624();
        internal static bool BoolsMatch(bool a, bool b) => a == b;

        /// <summary>
        /// The sign of the 2D cross product of offset and direction; mirroring swaps which side
        /// counts as left.
        /// </summary>
        internal static bool IsLeftOfLine(double ox, double oy, double dx, double dy, bool mirrored)
            => (ox * dy - oy * dx) * (mirrored ? 1 : -1) > 0;

        internal static void WriteSideAttributes(XElement el, int folding, bool oldM, bool newM)
        {
            // Fold mode 3 is always marked; modes 0 and 1 depend on the old mirror state in
            // opposite senses. When newM is set, the side value depends on whether the marked
            // state equals oldM; otherwise it is fixed.
            bool straight = folding == 3 || (folding == 0 && oldM) || (folding == 1 && !oldM);
            el.SetAttributeValue(StringTable.GetString1618(), straight ? StringTable.GetString1619() : StringTable.GetString1625());
            el.SetAttributeValue(StringTable.GetString1623(), newM ? (straight == oldM ? StringTable.GetString1628() : StringTable.GetString1627()) : StringTable.GetString1626());
        }

        internal static string BuildSideKey(XElement el) => GetSideName(el) + StringTable.GetString1629() + (IsMirroredElement(el) ? StringTable.GetString1619() : StringTable.GetString1625());

        internal static void MirrorEntity(Entity e, double x)
        {
            if (e is Polyline p)
            {
                // Bulges are negated as well: mirroring reverses the sense of every arc.
                for (int i = 0; i < p.NumberOfVertices; i++)
                {
                    var v = p.GetPoint2dAt(i);
                    p.SetPointAt(i, new Point2d(2 * x - v.X, v.Y));
                    p.SetBulgeAt(i, -p.GetBulgeAt(i));
                }
            }
            else if (e is Circle c) c.Center = new Point3d(2 * x - c.Center.X, c.Center.Y, c.Center.Z);
            else if (e is DBText t) t.Position = new Point3d(2 * x - t.Position.X, t.Position.Y, t.Position.Z);
            else e.TransformBy(Matrix3d.Mirroring(new Plane(new Point3d(x, 0, 0), Vector3d.XAxis)));
        }

        internal static Entity MirrorIfMarked(Entity e, XElement el)
        {
            if (IsMirroredElement(el)) MirrorEntity(e, ReadDouble(el, StringTable.GetString65(), 0));
            return e;
        }

        internal static bool IsKnownMarker(string layer)
            => IsCleatLabel(layer) || layer.StartsWith(StringTable.GetString1630(), StringComparison.Ordinal)
               || layer == StringTable.GetString970() || layer == StringTable.GetString1400() || layer == StringTable.GetString1631();

        internal static readonly string[] Choices = { StringTable.GetString1632(), StringTable.GetString1627(), StringTable.GetString1633(), StringTable.GetString1634() };
    }
}
