using System;
using System.Collections.Generic;
using System.Reflection;
using SelleTra;

namespace Licensing
{
    /// <summary>
    /// The tray (fold mode 3) and bolted (fold mode 4) steel tread profile, read from any settings
    /// class by field name: StraightSettings, TelsaNia.Settings and LorbeVik.Settings keep the same
    /// public fields, and the parameter panel addresses them by the same keys.
    /// </summary>
    internal static class TrayModel
    {
        /// <summary>
        /// The tray and bolt rows that the parameter panel adds (tray depth, front and rear; bolt
        /// nosing drop, rear upstand, overlap, clearance, hole diameter, hole drop, hole count and
        /// edge), in the panel's order.
        /// </summary>
        internal static string[] ExtraKeys => new[] { StringTable.aMj(), StringTable.aMK(), StringTable.aML(), StringTable.aMl(), StringTable.aMk(), StringTable.aMM(), StringTable.aMm(), StringTable.aMN(), StringTable.aMn(), StringTable.aMO(), StringTable.aMo() };

        static FieldInfo Field(object settings, string key) => settings?.GetType().GetField(key, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>A settings class without the field gives the fallback.</summary>
        internal static double GetFieldDouble(object settings, string key, double fallback)
        {
            object value = Field(settings, key)?.GetValue(settings);
            return value is IConvertible && !(value is string) ? Convert.ToDouble(value) : fallback;
        }

        internal static bool GetFieldBool(object settings, string key) => Field(settings, key)?.GetValue(settings) is bool b && b;

        /// <summary>The value is converted to the field's type; a missing field is skipped.</summary>
        internal static void SetFieldValue(object settings, string key, object value)
        {
            FieldInfo field = Field(settings, key);
            if (field != null) field.SetValue(settings, field.FieldType == typeof(int) ? (object)(int)Math.Round(Convert.ToDouble(value)) : Convert.ChangeType(value, field.FieldType));
        }

        /// <summary>Tray and bolted treads are built as bent steel blanks (StairBuilder.BuildStep) when steel is included.</summary>
        internal static bool IsHoleDropEnabled(object settings) => GetFieldBool(settings, nameof(StraightSettings.IncludeSteel)) && GetFieldDouble(settings, nameof(StraightSettings.FoldMode), 0) >= 3;

        /// <summary>The fold mode is one of the panel's five choices (0..4), and the bolt count stays within 0..50.</summary>
        internal static void NormalizeSettings(object settings)
        {
            SetFieldValue(settings, nameof(StraightSettings.FoldMode), Math.Max(0, Math.Min(4, GetFieldDouble(settings, nameof(StraightSettings.FoldMode), 0))));
            SetFieldValue(settings, nameof(StraightSettings.BoltHoleCount), Math.Max(0, Math.Min(50, GetFieldDouble(settings, nameof(StraightSettings.BoltHoleCount), 2))));
        }

        internal static ProfileDimensions ReadSettings(object settings)
        {
            int kind = (int)GetFieldDouble(settings, nameof(StraightSettings.FoldMode), 0);
            double steel = GetFieldDouble(settings, nameof(StraightSettings.Steel), 6);
            return new ProfileDimensions
            {
                Kind = kind,
                Count = (int)GetFieldDouble(settings, nameof(StraightSettings.BoltHoleCount), 2),
                Thickness = steel,
                BendRadius = GetFieldBool(settings, nameof(StraightSettings.CustomFolding)) ? GetFieldDouble(settings, nameof(StraightSettings.CustomFoldRadius), steel) : steel,
                TrayDepth = GetFieldDouble(settings, nameof(StraightSettings.TrayDepth), 40),
                Front = GetFieldDouble(settings, nameof(StraightSettings.TrayFront), 40),
                // A tray's rear leg is its own height; a bolted tread's rear leg is the upstand,
                // or (0) worked out from the rise by ProfileDimensions.RearOffset.
                Rear = kind == 3 ? GetFieldDouble(settings, nameof(StraightSettings.TrayRear), 40) : GetFieldDouble(settings, nameof(StraightSettings.BoltRearUpstand), 0),
                Drop = GetFieldDouble(settings, nameof(StraightSettings.BoltNosingDrop), 75),
                Overlap = GetFieldDouble(settings, nameof(StraightSettings.BoltOverlap), 40),
                Gap = GetFieldDouble(settings, nameof(StraightSettings.BoltClearance), 2),
                Diameter = GetFieldDouble(settings, nameof(StraightSettings.BoltHoleDiameter), 14),
                HoleDrop = GetFieldDouble(settings, nameof(StraightSettings.BoltHoleDrop), 0),
                Edge = GetFieldDouble(settings, nameof(StraightSettings.BoltEdge), 50),
                None = GetFieldBool(settings, nameof(StraightSettings.NoTreadFinishes))
            };
        }

        /// <summary>
        /// How far the bolted tread's steel front stands behind the nosing. StraightSettings keeps
        /// SFront negative for a setback and the plan designers positive, so the size is taken.
        /// </summary>
        internal static double ComputeBaseLength(object settings) => Math.Abs(GetFieldDouble(settings, nameof(StraightSettings.SFront), 0));

        /// <summary>The steel front line from a finish front line: the steel front offset, as the other fold modes use it.</summary>
        internal static double ComputeFrontOffset(object settings, double front) => front + GetFieldDouble(settings, nameof(StraightSettings.SFront), 0);

        /// <summary>
        /// The steel rear line from a finish rear line. A bolted tread's rear upstand stands behind the
        /// next tread's front leg: two steel thicknesses and the bolt clearance.
        /// </summary>
        internal static double ComputeRearOffset(object settings, double back) => back - GetFieldDouble(settings, nameof(StraightSettings.SBack), 0)
            - (GetFieldDouble(settings, nameof(StraightSettings.FoldMode), 0) == 4 ? 2 * GetFieldDouble(settings, nameof(StraightSettings.Steel), 6) + GetFieldDouble(settings, nameof(StraightSettings.BoltClearance), 2) : 0);

        /// <summary>
        /// One bend and its leg as a closed outline (Z holds each vertex's bulge): the outer arc of
        /// radius outerRadius from (outerRadius, 0) up to (0, outerRadius), the leg up to length, and
        /// back down the inner arc, one thickness in.
        /// </summary>
        internal static List<Point3D> BuildCornerPath(double outerRadius, double thickness, double length)
        {
            double quarter = Math.Tan(Math.PI / 8);
            return new List<Point3D>
            {
                new Point3D(outerRadius, 0, -quarter),
                new Point3D(0, outerRadius),
                new Point3D(0, length),
                new Point3D(thickness, length),
                new Point3D(thickness, outerRadius, quarter),
                new Point3D(outerRadius, thickness)
            };
        }

        /// <summary>
        /// The finish inside a tray of the given width, standing on the plate top (y = 0): between
        /// the legs' inner faces, tray depth high, with the bends' inner radius at both bottom corners.
        /// </summary>
        internal static List<Point3D> BuildTrayOutline(ProfileDimensions profile, double width)
        {
            double t = profile.Thickness, r = profile.BendRadius, quarter = Math.Tan(Math.PI / 8);
            return new List<Point3D>
            {
                new Point3D(t, profile.TrayDepth),
                new Point3D(t, r, quarter),
                new Point3D(t + r, 0),
                new Point3D(width - t - r, 0, quarter),
                new Point3D(width - t, r),
                new Point3D(width - t, profile.TrayDepth)
            };
        }
    }
}
