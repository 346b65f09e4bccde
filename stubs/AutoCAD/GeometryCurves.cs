// Stand-in for AutoCAD's managed API, namespace Autodesk.AutoCAD.Geometry (curves, surfaces, intervals):
// only what the plug-in calls. Curves compute from their own points.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>Base of the geometric (not database) objects; nothing to free here.</summary>
    public abstract class Entity3d : IDisposable
    {
        public void Dispose() { }
    }

    public abstract class Entity2d : IDisposable
    {
        public void Dispose() { }
    }

    /// <summary>A parameter range.</summary>
    public sealed class Interval : IDisposable
    {
        public Interval(double lowerBound, double upperBound) { LowerBound = lowerBound; UpperBound = upperBound; }
        public double LowerBound { get; }
        public double UpperBound { get; }
        public void Dispose() { }
    }

    public abstract class Curve3d : Entity3d
    {
        public abstract Interval GetInterval();
        public abstract Point3d EvaluatePoint(double parameter);
        public Point3d StartPoint => EvaluatePoint(GetInterval().LowerBound);
        public Point3d EndPoint => EvaluatePoint(GetInterval().UpperBound);
    }

    public abstract class LinearEntity3d : Curve3d
    {
        private readonly Point3d point;
        private readonly Vector3d direction;
        protected LinearEntity3d(Point3d point, Vector3d direction) { this.point = point; this.direction = direction; }
        /// <summary>Parameter t gives point + t * direction.</summary>
        public override Point3d EvaluatePoint(double parameter) => point + direction * parameter;
    }

    /// <summary>A bounded line from its start to its end point, parameter 0 to 1.</summary>
    public sealed class LineSegment3d : LinearEntity3d
    {
        public LineSegment3d(Point3d startPoint, Point3d endPoint) : base(startPoint, endPoint - startPoint) { }
        public override Interval GetInterval() => new Interval(0, 1);
    }

    /// <summary>An arc (or full circle) about Center in the plane of Normal; the parameter is the angle
    /// from the reference vector, counter-clockwise about Normal, from StartAngle to EndAngle.</summary>
    public sealed class CircularArc3d : Curve3d
    {
        private readonly Vector3d referenceVector;
        public CircularArc3d(Point3d center, Vector3d normal, Vector3d referenceVector, double radius, double startAngle, double endAngle)
        {
            Center = center; Normal = normal.GetNormal(); Radius = radius; StartAngle = startAngle; EndAngle = endAngle;
            var r = referenceVector - Normal * referenceVector.DotProduct(Normal);
            this.referenceVector = (r.IsZeroLength() ? Normal.GetPerpendicularVector() : r).GetNormal();
        }

        public Point3d Center { get; }
        public Vector3d Normal { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }

        public override Interval GetInterval() => new Interval(StartAngle, EndAngle);
        public override Point3d EvaluatePoint(double parameter) =>
            Center + (referenceVector * Math.Cos(parameter) + Normal.CrossProduct(referenceVector) * Math.Sin(parameter)) * Radius;
    }

    /// <summary>A curve of another modeller, carried through to its native curve.</summary>
    public sealed class ExternalCurve3d : Curve3d
    {
        private readonly Curve3d native;
        public ExternalCurve3d(Curve3d nativeCurve) { native = nativeCurve; }
        public Curve3d NativeCurve => native;
        public override Interval GetInterval() => native.GetInterval();
        public override Point3d EvaluatePoint(double parameter) => native.EvaluatePoint(parameter);
    }

    public abstract class Curve2d : Entity2d
    {
    }

    /// <summary>A 2d arc about Center from StartAngle to EndAngle, measured from the X axis,
    /// counter-clockwise unless IsClockWise.</summary>
    public sealed class CircularArc2d : Curve2d
    {
        public CircularArc2d(Point2d center, double radius, double startAngle, double endAngle, bool isClockWise)
        {
            Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; IsClockWise = isClockWise;
        }
        public Point2d Center { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }
        public bool IsClockWise { get; }
    }

    public abstract class Surface : Entity3d
    {
    }

    /// <summary>A cylinder of the given radius about an axis through origin.</summary>
    public sealed class Cylinder : Surface
    {
        public double Radius { get; }
        public Point3d Origin { get; }
        public Vector3d AxisOfSymmetry { get; }
    }

    /// <summary>A surface of another modeller, carried through to its base surface.</summary>
    public sealed class ExternalBoundedSurface : Surface
    {
        public ExternalBoundedSurface(Surface baseSurface) { BaseSurface = baseSurface; }
        public Surface BaseSurface { get; }
        public bool IsPlane => BaseSurface is Plane;
    }
}
