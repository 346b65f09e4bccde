// Stand-in for the Advance Steel API, namespace Autodesk.AdvanceSteel.Profiles (section types and the profile
// registry): only what 003_SolmeMex/src/Bridge.cs calls. A registered section is kept by name in memory; a beam
// draws its cross-section from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using ADB = Autodesk.AutoCAD.DatabaseServices;
using AG = Autodesk.AutoCAD.Geometry;

namespace Autodesk.AdvanceSteel.Profiles
{
    /// <summary>A parametric section, measured in the beam's frame: width along its side, height along its up direction.</summary>
    public abstract class ProfileType : IDisposable
    {
        /// <summary>The section's name, or null when its dimensions make no section.</summary>
        internal abstract string Name { get; }
        internal abstract double Width { get; }
        internal abstract double Height { get; }

        /// <summary>The cross-section as a region centred on centre, in the plane spanned by side and up.</summary>
        internal abstract ADB.Region Section(AG.Point3d centre, AG.Vector3d side, AG.Vector3d up);

        internal ProfileType Copy() => (ProfileType)MemberwiseClone();

        protected static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        internal static ADB.Region Rectangle(AG.Point3d centre, AG.Vector3d side, AG.Vector3d up, double width, double height)
        {
            var w = side * (width / 2); var h = up * (height / 2);
            return Shapes.Region(new[] { centre - w - h, centre + w - h, centre + w + h, centre - w + h }, new double[4], side.CrossProduct(up));
        }

        public void Dispose() { }
    }

    /// <summary>Flat bar: B by H.</summary>
    public sealed class ProfileTypeF : ProfileType
    {
        public double B { get; set; }
        public double H { get; set; }
        internal override string Name => B > 0 && H > 0 ? "FL" + N(B) + "x" + N(H) : null;
        internal override double Width => B;
        internal override double Height => H;
        internal override ADB.Region Section(AG.Point3d centre, AG.Vector3d side, AG.Vector3d up) => Rectangle(centre, side, up, B, H);
    }

    /// <summary>Rectangular hollow section: B by H, wall S. The corner radii R1 and R2 are held; the section is drawn with sharp corners.</summary>
    public sealed class ProfileTypeH : ProfileType
    {
        public double B { get; set; }
        public double H { get; set; }
        public double S { get; set; }
        public double R1 { get; set; }
        public double R2 { get; set; }
        internal override string Name => B > 0 && H > 0 && S > 0 && 2 * S < Math.Min(B, H) ? "RHS" + N(B) + "x" + N(H) + "x" + N(S) : null;
        internal override double Width => B;
        internal override double Height => H;
        internal override ADB.Region Section(AG.Point3d centre, AG.Vector3d side, AG.Vector3d up)
        {
            var outer = Rectangle(centre, side, up, B, H);
            outer.BooleanOperation(ADB.BooleanOperationType.BoolSubtract, Rectangle(centre, side, up, B - 2 * S, H - 2 * S));
            return outer;
        }
    }

    /// <summary>Round section: diameter D, wall T (0: a solid bar).</summary>
    public sealed class ProfileTypeR : ProfileType
    {
        public double D { get; set; }
        public double T { get; set; }
        internal override string Name => D > 0 && T >= 0 && 2 * T < D ? (T > 0 ? "CHS" + N(D) + "x" + N(T) : "RD" + N(D)) : null;
        internal override double Width => D;
        internal override double Height => D;
        internal override ADB.Region Section(AG.Point3d centre, AG.Vector3d side, AG.Vector3d up)
        {
            var normal = side.CrossProduct(up);
            var outer = Shapes.Region(new ADB.Circle(centre, normal, D / 2));
            if (T > 0) outer.BooleanOperation(ADB.BooleanOperationType.BoolSubtract, Shapes.Region(new ADB.Circle(centre, normal, D / 2 - T)));
            return outer;
        }
    }

    public static class ProfilesManager
    {
        private static readonly Dictionary<string, ProfileType> registered = new Dictionary<string, ProfileType>();

        /// <summary>Registers the section under a name made from its kind and dimensions; an empty name when it makes no section.</summary>
        public static string RegisterDynamic(ProfileType type)
        {
            var name = type.Name;
            if (name == null) return "";
            registered[name] = type.Copy();
            return name;
        }

        internal static ProfileType Find(string name) =>
            name != null && registered.TryGetValue(name, out var type) ? type : throw new ArgumentException("No section is registered as \"" + name + "\".");
    }
}
