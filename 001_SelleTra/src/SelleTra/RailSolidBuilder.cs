/*
 * Builds AutoCAD 3D solids from cross-section entities placed at a run of points, and flat solids
 * from a single outline. Build chooses between SolidFactory, a straight extrusion, a sweep, a
 * spline-guided loft and Ruled. Ruled lofts index ranges of sections through ChunkedAggregate and
 * unites the pieces. RegionOf supplies the region that every extrusion and sweep needs. Each
 * Solid3d created here is disposed if a later step throws, and is otherwise returned for the
 * caller to own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Licensing;
using IxteRo;
using NorvaRo;
using Stairs;
using Y = System.Xml.Linq;
using Strings = UiText.StringTable;

namespace SelleTra
{
    public static class RailSolidBuilder
    {
        /// <summary>
        /// Always returns a new region that the caller must dispose. An existing region is cloned,
        /// and any other curve is turned into regions. Anything other than exactly one region is
        /// disposed and rejected with an ArgumentException.
        /// </summary>
        public static Region RegionOf(Entity profile)
        {
            if (profile is Region existing) return (Region)existing.Clone();

            using (var collection = new DBObjectCollection())
            {
                collection.Add(profile);
                var regions = Region.CreateFromCurves(collection);
                if (regions.Count != 1)
                {
                    foreach (DBObject region in regions) region.Dispose();
                    throw new ArgumentException(Strings.RegionFailedMessage());
                }
                return (Region)regions[0];
            }
        }

        /// <summary>
        /// Returns true when every point lies within 0.001 of the line from the first point to the
        /// last, and the distance along that line never drops back by more than 0.001. For example,
        /// (0,0), (6,0), (4,0), (10,0) fails at (4,0) because 4 &lt; 6 - 0.001. A run shorter than
        /// 0.001 counts as not straight; starting last at -1 lets the first point, at distance 0,
        /// pass.
        /// </summary>
        public static bool Straight(IList<Point3d> points)
        {
            var axis = points.Last() - points[0];
            if (axis.Length < 0.001) return false;

            var direction = axis.GetNormal();
            double last = -1;

            foreach (var point in points)
            {
                var offset = point - points[0];
                var along = offset.DotProduct(direction);

                if (offset.CrossProduct(direction).Length > 0.001 ||
                    along < last - 0.001)
                    return false;

                last = along;
            }

            return true;
        }

        /// <summary>
        /// Compares only the size of each bounding box with the first one, within 0.001, and not
        /// its position.
        /// </summary>
        static bool Matching(IList<Entity> sections)
        {
            var first = sections[0].GeometricExtents;
            var width = first.MaxPoint - first.MinPoint;

            foreach (var section in sections)
            {
                var extents = section.GeometricExtents;

                if ((extents.MaxPoint - extents.MinPoint - width).Length > 0.001)
                    return false;
            }
            return true;
        }

        public static Solid3d Ruled(IList<Entity> sections)
        {
            if (SolidFactory.IsSweepable(sections)) return SolidFactory.BuildSolid(sections);
            if (sections.Count < 2) throw new ArgumentException(Strings.GetString712());

            // Counts calls of the build delegate below. More than one call is reported on the
            // command line once the result is ready.
            var attempts = 0;
            var result = ChunkedAggregate.Aggregate<Solid3d>(sections.Count,
                (first, last) =>
                {
                    attempts++;
                    var members = new List<Entity>();
                    var solid = new Solid3d();

                    try
                    {
                        // Clones of the sections in the range are moved so the first section's
                        // bounding-box centre sits at the origin, then lofted. The solid is moved
                        // back by the inverse, so it ends up where the sections were.
                        var extents = sections[first].GeometricExtents;
                        var centre = extents.MinPoint + (extents.MaxPoint - extents.MinPoint) / 2;
                        var toOrigin = Matrix3d.Displacement(Point3d.Origin - centre);

                        for (var index = first; index <= last; index++)
                        {
                            var member = (Entity)sections[index].Clone();
                            members.Add(member);
                            member.TransformBy(toOrigin);
                        }

                        var options = new LoftOptionsBuilder(new LoftOptions())
                        {
                            NoTwist = true,
                            Ruled = true,
                            Closed = false,
                        };

                        solid.CreateLoftedSolid(members.ToArray(), Array.Empty<Entity>(), null, options.ToLoftOptions());
                        // A loft with a volume of at most 0.001 counts as a failure.
                        if (solid.MassProperties.Volume <= 0.001)
                            throw new ArgumentException(Strings.EmptyLoftMessage());
                        solid.TransformBy(toOrigin.Inverse());
                        return solid;
                    }
                    catch
                    {
                        solid.Dispose();
                        throw;
                    }
                    finally
                    {
                        // The clones are disposed on success and on failure alike; only the solid
                        // leaves the delegate.
                        foreach (var member in members) member.Dispose();
                    }
                },
                (one, another) =>
                {
                    // The union is built on clones, so neither piece passed in is changed by the
                    // boolean operation.
                    var union = (Solid3d)one.Clone();
                    try
                    {
                        using (var added = (Solid3d)another.Clone())
                            union.BooleanOperation(BooleanOperationType.BoolUnite, added);

                        if (union.MassProperties.Volume <= 0.001)
                            throw new ArgumentException(Strings.EmptyUnionMessage());
                        return union;
                    }
                    catch (System.Exception exception)
                    {
                        union.Dispose();
                        // The wrapped error is an InvalidOperationException, so it does not
                        // satisfy the AutoCAD-exception predicate given below.
                        throw new InvalidOperationException(Strings.UnionFailedPrefix() + exception.Message, exception);
                    }
                },
                solid => solid.Dispose(),
                exception => exception is global::Autodesk.AutoCAD.Runtime.Exception);

            if (attempts > 1)
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(
                    Strings.RuledRetryPrefix() + sections.Count + Strings.RuledRetryMiddle() + attempts + Strings.RuledRetrySuffix());
            return result;
        }

        public static Solid3d Build(IList<Entity> sections, IList<Point3d> points, int mode)
        {
            // Sections and points pair up by index, so both lists must have the same count, and
            // that count must be at least two.
            if (sections.Count < 2 || points.Count != sections.Count)
                throw new ArgumentException(Strings.SectionCountMessage());
            // Apart from mode 1, sweepable sections go to SolidFactory first. After that, mode 2
            // is ruled, and mode 0 extrudes when the points are straight and the sections match in
            // size. Mode 1 sweeps the first section, and every other case lofts along a spline.
            if (mode != 1 && SolidFactory.IsSweepable(sections)) return SolidFactory.BuildSolid(sections);

            if (mode == 2) return Ruled(sections);

            var solid = new Solid3d();

            try
            {
                if (mode == 0 && Straight(points) && Matching(sections))
                {
                    // The extrusion moves the first section's region along the vector from the
                    // first point to the last.
                    using (var region = RegionOf(sections[0]))
                        solid.CreateExtrudedSolid(region, points.Last() - points[0], new SweepOptions());
                }
                else
                {
                    // The spline passes through all points, with end tangents taken from the first
                    // and last segments, order 4 and a fit tolerance of 0.001.
                    var leading = (points[1] - points[0]).GetNormal();
                    var trailing = (points.Last() - points[points.Count - 2]).GetNormal();

                    using (var rail = new Spline(new Point3dCollection(points.ToArray()),
                               leading,
                               trailing,
                               4,
                               0.001))
                    {
                        if (rail.IsNull) throw new ArgumentException(Strings.SplineFailedMessage());

                        if (mode == 1)
                        {
                            // The sweep uses only the first section, aligned to the rail with no
                            // banking and based at the first point.
                            var options = new SweepOptionsBuilder
                            {
                                Align = SweepOptionsAlignOption.AlignSweepEntityToPath,
                                Bank = false,
                                BasePoint = points[0],
                            };
                            using (var profile = RegionOf(sections[0]))
                                solid.CreateSweptSolid(profile, rail, options.ToSweepOptions());
                        }
                        else
                        {
                            var options = new LoftOptionsBuilder(new LoftOptions())
                            {
                                NoTwist = true,
                                Ruled = false,
                                Closed = false,
                            };
                            solid.CreateLoftedSolid(sections.ToArray(), Array.Empty<Entity>(), rail, options.ToLoftOptions());
                        }
                    }
                }

                // Every branch is checked for volume here; the catch disposes the unfinished solid
                // before rethrowing.
                if (solid.MassProperties.Volume <= 0.001)
                    throw new ArgumentException(Strings.EmptySolidMessage());
                return solid;
            }
            catch
            {
                solid.Dispose();
                throw;
            }
        }

        public static Solid3d ExtrudeFlat(Entity outline, Matrix3d placement, double thickness)
        {
            // Works on a clone, so the outline stays unchanged. After placement, the clone is
            // moved back half the thickness along the placed Z axis. Extruding by the full
            // thickness then centres the solid on the placement plane: a thickness of 40 spans -20
            // to +20.
            using (var flat = (Entity)outline.Clone())
            {
                flat.TransformBy(placement);
                var normal = Vector3d.ZAxis.TransformBy(placement).GetNormal();
                flat.TransformBy(Matrix3d.Displacement(-normal * thickness / 2));

                using (var profile = RegionOf(flat))
                {
                    var solid = new Solid3d();
                    try
                    {
                        solid.CreateExtrudedSolid(profile, normal * thickness, new SweepOptions());
                        return solid;
                    }
                    catch
                    {
                        solid.Dispose();
                        throw;
                    }
                }
            }
        }
    }
}
