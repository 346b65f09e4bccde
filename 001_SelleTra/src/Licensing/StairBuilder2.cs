/*
 * Builds an XML record of sheet-metal fabrication data for each generated solid, in a local 2D
 * frame, and stores it on the entity. A record is created in one of two ways. BuildStair,
 * BuildStairFlight and the segment methods create one, optionally after RegisterLevel attaches
 * rise, going and a frame to the source polyline. RebuildSection creates one from a section cut
 * through an existing solid. Later calls find the same in-memory record in the Built table and add
 * placements, defaults or segments to it. PersistStair adds holes, the frame and mass properties,
 * saves the XML string through SelleTra.Persistence and drops the in-memory record. ReloadStair
 * and ValidateStairFit parse that saved string, strip or add holes, refresh the mass data and save
 * it again, while MatchesMassProperties compares a solid against the saved figures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using UiText;

namespace Licensing
{
    /// <summary>
    /// 生成した部材の製作情報（曲げ・穴・質量特性）を記録し、図形へ保存する。
    /// </summary>
    internal static class StairBuilder2
    {
        internal const string Tag = "WELROZOComponentFab";

        /// <summary>平面多線の高さ情報と座標系を登録する。</summary>
        internal static void RegisterLevel(Polyline boundary, double rise, double going, LocalFrame frame = null)
        {
            // Removing first lets the same polyline be registered again and replaces the earlier
            // values, because ConditionalWeakTable.Add throws when the key already exists.
            Levels.Remove(boundary);
            Levels.Add(boundary, new LevelInfo { Rise = rise, Going = going, Frame = frame });
        }

        /// <summary>生成した solid の記録へ、高さ情報を書く。</summary>
        internal static void WriteLevelAttributes(Entity entity, double rise, double going)
        {
            // Does nothing for entities without an in-memory record. The values overwrite whatever
            // GetOrCreateRecord copied from a registered level.
            if (!Built.TryGetValue(entity, out var record)) return;
            record.Data.SetAttributeValue(StringTable.lr(), BendMath.FormatDouble(rise));
            record.Data.SetAttributeValue(StringTable.MG(), BendMath.FormatDouble(going));
        }

        /// <summary>配置位置と方向を、記録の座標系で追加する。</summary>
        internal static void AddPlacementElement(Solid3d solid, Point3d point, Vector3d direction)
        {
            // Ignored when no record exists yet, so a record must be created before placements are
            // added.
            if (!Built.TryGetValue(solid, out var record)) return;
            // The point is stored in record coordinates and the direction as its components along
            // the two record axes, so any out-of-plane part of the direction is dropped.
            BendMath.Vertex2 local = ToLocal(record, point);
            record.Data.Add(new XElement(StringTable.aNy(),
                BendMath.CreateDoubleAttribute(StringTable.GetString65(), local.X),
                BendMath.CreateDoubleAttribute(StringTable.GetString66(), local.Y),
                BendMath.CreateDoubleAttribute(StringTable.Tk(), direction.DotProduct(record.AxisX)),
                BendMath.CreateDoubleAttribute(StringTable.TL(), direction.DotProduct(record.AxisY))
            ));
            // Flags the record when the stored start point of any recorded segment lies on or
            // ahead of the placement along the in-plane direction, with 0.001 tolerance. Example:
            // a placement at local (0,0) heading (1,0) with a segment starting at (-5,0) gives -5
            // and does not trigger, while a segment starting at (0,10) gives 0 and does. Only
            // segments recorded before this call are seen.
            if (record.Data.Element(StringTable.aNR()).Elements().Any(element =>
                (BendMath.ReadDouble(element, StringTable.aLl(), 0.0) - local.X) * direction.DotProduct(record.AxisX)
                + (BendMath.ReadDouble(element, StringTable.aLM(), 0.0) - local.Y) * direction.DotProduct(record.AxisY) > -0.001))
            {
                record.Data.SetAttributeValue(StringTable.aNZ(), StringTable.aNz());
            }
        }

        /// <summary>
        /// Projects a world point onto the record origin and axes. The offset along the record
        /// normal is discarded, and the third value, the bulge slot, is zero.
        /// </summary>
        private static BendMath.Vertex2 ToLocal(StairRecord record, Point3d point)
        {
            Vector3d vector = point - record.Origin;
            return new BendMath.Vertex2(vector.DotProduct(record.AxisX), vector.DotProduct(record.AxisY), 0.0);
        }

        /// <summary>平面多線の頂点座標を、座標系 frame の直交座標で返す。</summary>
        internal static List<BendMath.Vertex2> ProjectPolylineVertices(Polyline polyline, LocalFrame frame)
        {
            var list = new List<BendMath.Vertex2>();
            // A negative Z of AxisX × AxisY means the frame is mirrored when viewed from +Z, which
            // reverses the turning sense of arcs. Bulges are therefore negated so each arc still
            // bends the same way in local coordinates.
            double z = frame.AxisX.CrossProduct(frame.AxisY).Z;
            for (int i = 0; i < polyline.NumberOfVertices; i++)
            {
                Vector3d vector = polyline.GetPoint3dAt(i) - frame.Origin;
                list.Add(new BendMath.Vertex2(vector.DotProduct(frame.AxisX), vector.DotProduct(frame.AxisY), polyline.GetBulgeAt(i) * (z < 0.0 ? -1 : 1)));
            }
            return list;
        }

        /// <summary>
        /// Returns the existing record for the solid, or builds one whose frame comes from the
        /// first available source: the explicit start/end/side, then the frame registered for the
        /// boundary by RegisterLevel (used only when start is absent), then the boundary's first
        /// two vertices.
        /// </summary>
        private static StairRecord GetOrCreateRecord(Solid3d solid, Polyline boundary, double thickness, Point3d? start = null, Point3d? end = null, Vector3d? side = null)
        {
            if (Built.TryGetValue(solid, out var record))
            {
                return record;
            }
            if (!start.HasValue && Levels.TryGetValue(boundary, out var level) && level.Frame != null)
            {
                start = level.Frame.Origin;
                end = level.Frame.Origin + level.Frame.AxisX;
                side = level.Frame.AxisY;
            }
            Point3d value = start ?? boundary.GetPoint3dAt(0);
            // AxisX is the unit vector from the start point toward the end point. Example: (0,0,0)
            // to (0,50,0) gives (0,1,0).
            Vector3d normal = ((end ?? boundary.GetPoint3dAt(1)) - value).GetNormal();
            // With a side vector, AxisY is that vector with its AxisX component removed, then
            // normalized, so the axes are orthogonal even if side is not. Without one, AxisY is
            // AxisX turned 90° counterclockwise about world Z, e.g. AxisX (1,0,0) gives (0,1,0).
            Vector3d normal2 = (!side.HasValue) ? Vector3d.ZAxis.CrossProduct(normal) : (side.Value - normal * side.Value.DotProduct(normal)).GetNormal();
            // When AxisY was derived rather than given, it is flipped so that the vertex after
            // GetRearSetback's index gets a non-negative local Y. AddSideSegment uses that same
            // vertex as the start of the rear edge.
            if (!side.HasValue && normal2.DotProduct(boundary.GetPoint3dAt(TreadOutlines.GetRearSetback(boundary) + 1) - value) < 0.0)
            {
                normal2 = -normal2;
            }
            record = new StairRecord
            {
                Data = BendMath.CreateBendElement(StringTable.anA(), thickness, null),
                Origin = value,
                AxisX = normal,
                AxisY = normal2
            };
            // The boundary outline is stored in this same frame, so its vertices and the later
            // segments, placements and holes share one coordinate system.
            record.Data.Add(BendMath.CreateVerticesElement(StringTable.ana(), ProjectPolylineVertices(boundary, new LocalFrame
            {
                Origin = value,
                AxisX = normal,
                AxisY = normal2
            })));
            // Rise and going registered for the boundary are copied in when present.
            // BuildStairFlight and ApplyDefaultAttributes fill these attributes later only when
            // they are still missing.
            if (Levels.TryGetValue(boundary, out var levelInfo))
            {
                record.Data.SetAttributeValue(StringTable.lr(), BendMath.FormatDouble(levelInfo.Rise));
                record.Data.SetAttributeValue(StringTable.MG(), BendMath.FormatDouble(levelInfo.Going));
            }
            // The record is cached under the solid, so later calls with the same solid reuse it
            // and ignore their own frame arguments.
            Built.Add(solid, record);
            return record;
        }

        /// <summary>平面多線から、生成した solid の記録を作る。</summary>
        internal static void BuildStair(Solid3d solid, Polyline boundary, double thickness)
        {
            GetOrCreateRecord(solid, boundary, thickness);
        }

        /// <summary>
        /// Appends one bend-segment element to the segment list, which must already exist as a
        /// child of Data, and returns it. Endpoints are stored in record coordinates and ordered so
        /// the side vector lies to the left of the start-to-end direction.
        /// </summary>
        private static XElement AddSegmentElement(StairRecord record, Point3d start, Point3d end, Vector3d side, double radius, double thickness, double leg, bool down, bool clipped, double shift = 0.0)
        {
            BendMath.Vertex2 a = ToLocal(record, start);
            BendMath.Vertex2 b = ToLocal(record, end);
            double num = side.DotProduct(record.AxisX);
            double num2 = side.DotProduct(record.AxisY);
            // A negative 2D cross product of (b - a) and the side vector means side is on the
            // right, so the endpoints are swapped. Example: a=(0,0), b=(10,0), side=(0,-1) gives
            // 10·(-1) - 0 = -10, so the segment is stored from (10,0) to (0,0).
            if ((b.X - a.X) * num2 - (b.Y - a.Y) * num < 0.0)
            {
                BendMath.Vertex2 swap = a;
                a = b;
                b = swap;
            }
            XElement xelement = new XElement(StringTable.Qk(),
                BendMath.CreateDoubleAttribute(StringTable.aLl(), a.X),
                BendMath.CreateDoubleAttribute(StringTable.aLM(), a.Y),
                BendMath.CreateDoubleAttribute(StringTable.aNs(), b.X),
                BendMath.CreateDoubleAttribute(StringTable.aNT(), b.Y),
                BendMath.CreateDoubleAttribute(StringTable.GetCachedString697(), radius),
                BendMath.CreateDoubleAttribute(StringTable.SN(), thickness),
                BendMath.CreateDoubleAttribute(StringTable.anB(), leg),
                new XAttribute(StringTable.anb(), down),
                new XAttribute(StringTable.aNt(), clipped),
                BendMath.CreateDoubleAttribute(StringTable.anC(), shift)
            );
            record.Data.Element(StringTable.aNR()).Add(xelement);
            return xelement;
        }

        /// <summary>平面多線の前端または後端の辺を、曲げ区間として記録する。</summary>
        internal static void AddSideSegment(Solid3d solid, Polyline boundary, bool atFront, double lower, double thickness, double upper)
        {
            // The front edge runs from vertex 0 to vertex 1. The rear edge runs from vertex v+1 to
            // vertex v, where v is the index GetRearSetback returns.
            StairRecord record = GetOrCreateRecord(solid, boundary, thickness);
            int v = TreadOutlines.GetRearSetback(boundary);
            Point3d point3dAt = boundary.GetPoint3dAt(atFront ? 0 : (v + 1));
            Point3d point3dAt2 = boundary.GetPoint3dAt(atFront ? 1 : v);
            // Edge direction × Z gives the edge normal turned clockwise in plan. It is flipped
            // when it points away from the opposite edge's first vertex, so the side vector faces
            // across the boundary.
            Vector3d vector3d2 = (point3dAt2 - point3dAt).GetNormal().CrossProduct(Vector3d.ZAxis);
            if (vector3d2.DotProduct(boundary.GetPoint3dAt(atFront ? (v + 1) : 0) - point3dAt) < 0.0)
            {
                vector3d2 = -vector3d2;
            }
            // The bend radius passed on is lower minus thickness, and the straight leg is upper
            // minus lower. Example: lower=5, thickness=2, upper=45 gives radius 3 and leg 40.
            // Front edges set the down flag, and these segments are stored as not clipped.
            AddSegmentElement(record, point3dAt, point3dAt2, vector3d2, lower - thickness, thickness, upper - lower, atFront, clipped: false);
        }

        /// <summary>任意の直線を、曲げ区間として記録する。</summary>
        internal static void AddOffsetSegment(Solid3d solid, Polyline boundary, Point3d start, Point3d end, Vector3d side, bool flag, double lower, double thickness, double upper)
        {
            // Unlike the side and shifted variants, this line is recorded unshifted and marked
            // clipped. If the record is new, its frame is built from this line and side vector.
            AddSegmentElement(GetOrCreateRecord(solid, boundary, thickness, start, end, side), start, end, side, lower - thickness, thickness, upper - lower, flag, clipped: true);
        }

        /// <summary>直線をずらして、曲げ区間として記録する。</summary>
        internal static void AddShiftedSegment(Solid3d solid, Polyline boundary, Point3d start, Point3d end, Vector3d side, bool flag, double lower, double thickness, double offset, double upper)
        {
            StairRecord record = GetOrCreateRecord(solid, boundary, thickness, start, end, side);
            // Shifts the line by the side vector: with flag set by offset + lower, otherwise by lower - offset -
            // thickness, e.g. lower=10, offset=3, thickness=2 gives 13 or 5. The shift is also stored on
            // the segment.
            double num = flag ? (offset + lower) : (lower - offset - thickness);
            // The record frame uses the unshifted line, while the stored segment uses the shifted
            // endpoints.
            AddSegmentElement(record, start + side * num, end + side * num, side, lower - thickness, thickness, upper - lower, flag, clipped: false, num);
        }

        /// <summary>段板の前後の曲げと穴の位置を記録する。</summary>
        internal static void BuildStairFlight(Solid3d solid, Polyline boundary, Point3d frontStart, Point3d frontEnd, Point3d rearStart, Point3d rearEnd, ProfileDimensions profile, double outer, bool withRear, List<double[]> front, List<double[]> rear)
        {
            // The side vector is the part of frontStart→rearStart perpendicular to the front line,
            // normalized. Example: front (0,0,0)→(100,0,0) and rearStart (0,250,0) give (0,1,0).
            // It becomes AxisY when the record is new.
            Vector3d toRear = rearStart - frontStart;
            Vector3d along = (frontEnd - frontStart).GetNormal();
            Vector3d vector3d2 = toRear - along * toRear.DotProduct((frontEnd - frontStart).GetNormal());
            vector3d2 = vector3d2.GetNormal();
            StairRecord record = GetOrCreateRecord(solid, boundary, profile.Thickness, frontStart, frontEnd, vector3d2);
            // For the front segment, the leg is the profile's front straight, the down flag is set
            // when the profile kind is 4, and the segment is marked clipped.
            AddSegmentElement(record, frontStart, frontEnd, vector3d2, profile.BendRadius, profile.Thickness, profile.FrontStraight, profile.Kind == 4, clipped: true);
            // The rear segment, when requested, is added second. PersistStair relies on this by
            // giving rear holes segment index 1 and requiring more than one segment.
            if (withRear)
            {
                Vector3d vector3d3 = frontStart - rearStart;
                Vector3d normal2 = (rearEnd - rearStart).GetNormal();
                // Its side vector is the part of rearStart→frontStart perpendicular to the rear
                // line, so it faces back toward the front. Its leg is the profile's rear offset
                // for outer, minus the bend radius.
                Vector3d vector3d4 = vector3d3 - normal2 * (frontStart - rearStart).DotProduct((rearEnd - rearStart).GetNormal());
                AddSegmentElement(record, rearStart, rearEnd, vector3d4.GetNormal(), profile.BendRadius, profile.Thickness, profile.RearOffset(outer) - profile.BendRadius, false, clipped: true);
            }
            // Hole lists, the rear line and the bend values are kept in memory only for
            // PersistStair, which turns the hole lists into hole elements.
            record.Front = front;
            record.Rear = rear;
            record.SideStart = rearStart;
            record.SideEnd = rearEnd;
            record.Drop = profile.Drop;
            record.Radius = profile.BendRadius;
            record.Thickness = profile.Thickness;
            // The diameter attribute is read by PersistStair for front and rear holes and removed
            // before saving.
            record.Data.SetAttributeValue(StringTable.anc(), BendMath.FormatDouble(profile.Diameter));
            // outer is a fallback for the attribute that WriteLevelAttributes fills with rise. It
            // is used only when no value is present yet.
            if (record.Data.Attribute(StringTable.lr()) == null)
            {
                record.Data.SetAttributeValue(StringTable.lr(), BendMath.FormatDouble(outer));
            }
        }

        /// <summary>曲げ部材の記録に、設定値から既定の属性を書く。</summary>
        internal static void ApplyDefaultAttributes(IEnumerable<Entity> objects, object settings, double outer)
        {
            foreach (Entity item in objects)
            {
                // Only records whose kind attribute equals the value GetOrCreateRecord passes to
                // CreateBendElement are updated. Records created with the other kind are skipped.
                if (Built.TryGetValue(item, out var record) && record.Data.Attribute(StringTable.Qv()).Value == StringTable.anA())
                {
                    if (record.Data.Attribute(StringTable.lr()) == null)
                    {
                        record.Data.SetAttributeValue(StringTable.lr(), BendMath.FormatDouble(outer));
                    }
                    // The going default is read from one setting, with a second setting and then
                    // 250 as the fallbacks passed to GetFieldDouble. It is written only if no
                    // going value is recorded.
                    double num = TrayModel.GetFieldDouble(settings, StringTable.ns(), TrayModel.GetFieldDouble(settings, StringTable.GetString183(), 250.0));
                    if (record.Data.Attribute(StringTable.MG()) == null)
                    {
                        record.Data.SetAttributeValue(StringTable.MG(), BendMath.FormatDouble(num));
                    }
                    record.Data.SetAttributeValue(StringTable.GetCachedString377(), BendMath.FormatDouble(TrayModel.GetFieldDouble(settings, StringTable.GetString140(), 0.0)));
                    // When the boolean setting is true, the value is the positive numeric setting,
                    // or half of the setting written on the line above if that one is zero or
                    // less; otherwise it is 0. Example: flag true, first value 0, second value 40
                    // gives 20.
                    record.Data.SetAttributeValue(StringTable.aNw(), BendMath.FormatDouble(TrayModel.GetFieldBool(settings, StringTable.GetString128()) ? ((TrayModel.GetFieldDouble(settings, StringTable.GetString130(), 0.0) > 0.0) ? TrayModel.GetFieldDouble(settings, StringTable.GetString130(), 0.0) : (TrayModel.GetFieldDouble(settings, StringTable.GetString140(), 0.0) / 2.0)) : 0.0));
                }
            }
        }

        /// <summary>
        /// Coordinates are in the record's local frame, and the third attribute holds a diameter,
        /// not a radius.
        /// </summary>
        private static XElement CreateHoleElement(double x, double y, double diameter)
        {
            return new XElement(StringTable.GetString938(),
                BendMath.CreateDoubleAttribute(StringTable.GetString65(), x),
                BendMath.CreateDoubleAttribute(StringTable.GetString66(), y),
                BendMath.CreateDoubleAttribute(StringTable.aNP(), diameter)
            );
        }

        /// <summary>生成した solid の記録を、穴と質量特性を加えて図形へ保存する。</summary>
        internal static void PersistStair(Transaction tr, Entity target, string use)
        {
            // Entities without an in-memory record, or that are not solids, are left untouched.
            if (!Built.TryGetValue(target, out var record)) return;
            Solid3d solid = target as Solid3d;
            if (solid == null) return;
            // The copy is what gets saved, so the attributes and holes added below do not change
            // record.Data.
            var info = new XElement(record.Data);
            info.SetAttributeValue(StringTable.GetString823(), use);
            // Volume, handle and frame are saved so that ValidateStairFit can later rebuild the
            // local frame from the stored data alone.
            info.SetAttributeValue(StringTable.GetCachedString458(), BendMath.FormatDouble(solid.MassProperties.Volume));
            info.SetAttributeValue(StringTable.GetString733(), target.Handle.ToString());
            info.Add(new XElement(StringTable.aNX(),
                BendMath.CreateDoubleAttribute(StringTable.Uc(), record.Origin.X),
                BendMath.CreateDoubleAttribute(StringTable.UD(), record.Origin.Y),
                BendMath.CreateDoubleAttribute(StringTable.Ud(), record.Origin.Z),
                BendMath.CreateDoubleAttribute(StringTable.GetString830(), record.AxisX.X),
                BendMath.CreateDoubleAttribute(StringTable.GetString831(), record.AxisX.Y),
                BendMath.CreateDoubleAttribute(StringTable.anD(), record.AxisX.Z),
                BendMath.CreateDoubleAttribute(StringTable.@and(), record.AxisY.X),
                BendMath.CreateDoubleAttribute(StringTable.anE(), record.AxisY.Y),
                BendMath.CreateDoubleAttribute(StringTable.ane(), record.AxisY.Z)
            ));
            XElement holes = info.Element(StringTable.aNo());
            // Holes found on the solid by BoltHoleTool are stored at their local position with a
            // diameter of twice the reported radius. The hole container must already exist in the
            // copied data.
            foreach (BoltHoleTool.HoleSpec spec in BoltHoleTool.GetHoles(solid))
            {
                BendMath.Vertex2 local = ToLocal(record, spec.Point);
                holes.Add(CreateHoleElement(local.X, local.Y, 2.0 * spec.Radius));
            }
            // Front and rear hole lists exist only for records built through BuildStairFlight.
            if (record.Front != null)
            {
                info.Element(StringTable.aNR()).Elements().First();
                // Front holes use flat-pattern coordinates: x is front[0] and y is 2·outer −
                // allowance − front[1], with outer = radius + thickness and allowance from
                // BendAllowance with factor 0.42. Example: radius 2 and thickness 3 give outer 5,
                // so front[1]=20 yields y = −10 − allowance and a recorded height of 20 − 5 = 15.
                double outer = record.Radius + record.Thickness;
                double allowance = BendMath.BendAllowance(record.Radius, record.Thickness, 0.42);
                foreach (double[] front in record.Front)
                {
                    // Each front hole takes the diameter that BuildStairFlight wrote. It also
                    // records segment index 0, its position along the segment and its height above
                    // the outer bend radius.
                    XElement frontHole = CreateHoleElement(front[0], 2.0 * outer - allowance - front[1], BendMath.ReadDouble(info, StringTable.anc(), 0.0));
                    frontHole.Add(
                        new XAttribute(StringTable.aNr(), 0),
                        BendMath.CreateDoubleAttribute(StringTable.aNu(), front[0]),
                        BendMath.CreateDoubleAttribute(StringTable.aNU(), front[1] - outer));
                    holes.Add(frontHole);
                }
                // Rear holes need both the rear list and the second segment element.
                if (record.Rear != null && info.Element(StringTable.aNR()).Elements().Count() > 1)
                {
                    Vector3d along = (record.SideEnd - record.SideStart).GetNormal();
                    // inward is the part of Origin − SideStart perpendicular to the rear line. It
                    // points from the rear line toward the record origin.
                    Vector3d inward = record.Origin - record.SideStart - along * (record.Origin - record.SideStart).DotProduct(along);
                    inward = inward.GetNormal();
                    foreach (double[] rear in record.Rear)
                    {
                        // A rear hole is placed in world space first: rear[0] along the rear line,
                        // then moved against inward by allowance + rear[1] − radius − outer, and
                        // finally projected into the record frame. Its along value is recorded
                        // from SideEnd, as line length − rear[0].
                        Point3d point = record.SideStart + along * rear[0] - inward * (allowance + rear[1] - record.Radius - outer);
                        BendMath.Vertex2 rearLocal = ToLocal(record, point);
                        XElement rearHole = CreateHoleElement(rearLocal.X, rearLocal.Y, BendMath.ReadDouble(info, StringTable.anc(), 0.0));
                        rearHole.Add(
                            new XAttribute(StringTable.aNr(), 1),
                            BendMath.CreateDoubleAttribute(StringTable.aNu(), record.SideEnd.DistanceTo(record.SideStart) - rear[0]),
                            BendMath.CreateDoubleAttribute(StringTable.aNU(), rear[1] - record.Radius));
                        holes.Add(rearHole);
                    }
                }
            }
            // The temporary diameter attribute is dropped before saving. RemoveIfPresent tolerates
            // records that never had it.
            info.Attribute(StringTable.anc()).RemoveIfPresent();
            // Records of the RebuildSection kind get an extra mass block. Its centroid components
            // are measured from the record origin along AxisX, AxisY and their cross product, and
            // its numbers use the table's format string in invariant culture.
            if ((string)info.Attribute(StringTable.Qv()) == StringTable.anF())
            {
                Solid3dMassProperties properties = solid.MassProperties;
                Vector3d centroid = properties.Centroid - record.Origin;
                Vector3d moments = properties.PrincipalMoments;
                Func<double, string> format = value => value.ToString(StringTable.aRh(), CultureInfo.InvariantCulture);
                info.Add(new XElement(StringTable.anf(),
                    new XAttribute(StringTable.GetCachedString458(), format(properties.Volume)),
                    new XAttribute(StringTable.anG(), format(moments.X)),
                    new XAttribute(StringTable.ang(), format(moments.Y)),
                    new XAttribute(StringTable.anH(), format(moments.Z)),
                    new XAttribute(StringTable.zM(), format(centroid.DotProduct(record.AxisX))),
                    new XAttribute(StringTable.zm(), format(centroid.DotProduct(record.AxisY))),
                    new XAttribute(StringTable.anh(), format(centroid.DotProduct(record.AxisX.CrossProduct(record.AxisY))))
                ));
            }
            // The world-space centroid and principal moments are written for every saved record;
            // MatchesMassProperties compares against these.
            WriteMassProperties(solid, info);
            // The record is saved unformatted under one key. The in-memory record is then dropped,
            // so a later call on the same entity starts a fresh record.
            SelleTra.Persistence.Set(tr, target, StringTable.anI(), info.ToString(SaveOptions.DisableFormatting));
            Built.Remove(target);
        }

        /// <summary>領域を分解し、閉じた輪郭の頂点列にする。</summary>
        internal static List<List<BendMath.Vertex2>> ExplodeRegionToLoops(Region region)
        {
            // The exploded curves are disposed in the finally block even when an exception is
            // thrown. Only coordinates are copied out of them.
            DBObjectCollection exploded = new DBObjectCollection();
            region.Explode(exploded);
            var loops = new List<List<BendMath.Vertex2>>();
            var segments = new List<Tuple<Point3d, Point3d, double>>();
            try
            {
                foreach (DBObject item in exploded)
                {
                    Circle circle = item as Circle;
                    if (circle != null)
                    {
                        // A circle becomes a two-vertex loop of two half-circle arcs, bulge 1
                        // each, through its leftmost and rightmost points. Example: centre (0,0),
                        // radius 5 gives (−5,0) and (5,0). RebuildSection recognises holes by this
                        // shape.
                        loops.Add(new List<BendMath.Vertex2>
                        {
                            new BendMath.Vertex2(circle.Center.X - circle.Radius, circle.Center.Y, 1.0),
                            new BendMath.Vertex2(circle.Center.X + circle.Radius, circle.Center.Y, 1.0)
                        });
                        continue;
                    }
                    Polyline polyline = item as Polyline;
                    if (polyline != null)
                    {
                        // Polylines keep their vertices and bulges. Here, as for every other
                        // curve, only X and Y are kept.
                        loops.Add(Enumerable.Range(0, polyline.NumberOfVertices)
                            .Select(index => new BendMath.Vertex2(polyline.GetPoint3dAt(index).X, polyline.GetPoint3dAt(index).Y, polyline.GetBulgeAt(index)))
                            .ToList());
                        continue;
                    }
                    Line line = item as Line;
                    Arc arc = item as Arc;
                    if (line != null)
                    {
                        segments.Add(Tuple.Create(line.StartPoint, line.EndPoint, 0.0));
                    }
                    else if (arc != null)
                    {
                        // The sweep is brought into (0, 2π] so that the bulge, tan(sweep/4),
                        // reflects the arc's size. Example: start 3π/2 and end 0 give −3π/2 + 2π =
                        // π/2 and bulge tan(π/8) ≈ 0.414. A negative normal Z makes the bulge
                        // negative, because the arc then turns clockwise in plan.
                        double sweep = arc.EndAngle - arc.StartAngle;
                        while (sweep <= 0.0)
                        {
                            sweep += 2.0 * Math.PI;
                        }
                        segments.Add(Tuple.Create(arc.StartPoint, arc.EndPoint, Math.Tan(sweep * Math.Sign(arc.Normal.Z) / 4.0)));
                    }
                    else
                    {
                        // Any other curve type aborts with an exception.
                        throw new ArgumentException(StringTable.ani());
                    }
                }
                // Loose lines and arcs are chained into closed loops. Each loop starts from the
                // first remaining segment, repeatedly takes any remaining segment touching the
                // current end within 0.001, and stops when the end returns to the loop's first
                // point.
                while (segments.Count > 0)
                {
                    Tuple<Point3d, Point3d, double> first = segments[0];
                    segments.RemoveAt(0);
                    var loop = new List<BendMath.Vertex2> { new BendMath.Vertex2(first.Item1.X, first.Item1.Y, first.Item3) };
                    Point3d end = first.Item2;
                    // limit bounds the loop length so a chain that never closes cannot run on. An
                    // unmatched end or an overlong loop throws.
                    int limit = segments.Count + 2;
                    while (end.DistanceTo(first.Item1) > 0.001)
                    {
                        int index = segments.FindIndex(segment => segment.Item1.DistanceTo(end) < 0.001 || segment.Item2.DistanceTo(end) < 0.001);
                        if (index < 0 || loop.Count > limit)
                        {
                            throw new ArgumentException(StringTable.anJ());
                        }
                        Tuple<Point3d, Point3d, double> next = segments[index];
                        segments.RemoveAt(index);
                        // A segment met at its end point is walked backwards, so its bulge is
                        // negated and the walk continues from its start point.
                        bool reversed = next.Item2.DistanceTo(end) < 0.001;
                        // Each vertex carries the bulge of the segment that leaves it.
                        loop.Add(new BendMath.Vertex2(end.X, end.Y, reversed ? -next.Item3 : next.Item3));
                        end = reversed ? next.Item1 : next.Item2;
                    }
                    loops.Add(loop);
                }
                return loops;
            }
            finally
            {
                foreach (DBObject item in exploded)
                {
                    item.Dispose();
                }
            }
        }

        /// <summary>solid の断面から、外形と穴の記録を作り直す。</summary>
        internal static void RebuildSection(Solid3d target, Point3d origin, Vector3d direction, XElement info, double width, double thickness)
        {
            // Builds a fresh record of the other kind for a section of an existing solid. It
            // embeds a copy of the source info element and the width.
            XElement xelement = BendMath.CreateBendElement(StringTable.anF(), thickness, (string)info.Attribute(StringTable.yB()));
            xelement.Add(new XElement(StringTable.GetCachedString545(), new XElement(info)));
            xelement.SetAttributeValue(StringTable.anj(), BendMath.FormatDouble(width));
            xelement.SetAttributeValue(StringTable.anK(), (string)info.Attribute(StringTable.YE()) == StringTable.GetCachedString700() ? StringTable.GetString1046() : StringTable.GetString742());
            // The frame's X is the direction flattened onto the XY plane and its Y is world Z, so
            // the section plane is vertical. If sectioning fails, the origin stays at the given
            // point.
            Point3d recordOrigin = origin;
            Vector3d axisX = new Vector3d(direction.X, direction.Y, 0.0).GetNormal();
            Vector3d axisY = Vector3d.ZAxis;
            try
            {
                using (Solid3d copy = (Solid3d)target.Clone())
                {
                    Vector3d horizontal = new Vector3d(direction.X, direction.Y, 0.0).GetNormal();
                    Vector3d up = Vector3d.ZAxis;
                    // The matrix maps the world axes onto (origin, horizontal, up, horizontal ×
                    // up). Applying its inverse to the clone moves the vertical section plane onto
                    // world XY, so the cut at Z=0 yields 2D loops. Only the clone is transformed.
                    Matrix3d m = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, origin, horizontal, up, horizontal.CrossProduct(up));
                    copy.TransformBy(m.Inverse());
                    using (Region section = copy.GetSection(new Plane(Point3d.Origin, Vector3d.ZAxis)))
                    {
                        // A null section, an empty loop list (Min throws when there are no points)
                        // or any failure while exploding is caught below. The failure is stored on
                        // the record as an error message.
                        if (section == null) throw new ArgumentException(StringTable.ank());
                        List<List<BendMath.Vertex2>> paths = ExplodeRegionToLoops(section);
                        double minX = paths.SelectMany(path => path).Min(p => p.X);
                        double minY = paths.SelectMany(path => path).Min(p => p.Y);
                        // Output is shifted so the lower-left corner of the vertices' bounding box
                        // becomes (0,0), and the record origin moves to that corner in world
                        // space. Example: minX=−20 and minY=5 move it 20 back along horizontal and
                        // 5 up.
                        recordOrigin = origin + horizontal * minX + up * minY;
                        foreach (List<BendMath.Vertex2> path in paths)
                        {
                            // A two-vertex loop with bulges of magnitude 1 is a circle. It counts
                            // as a hole only when its midpoint lies inside an odd number of other
                            // loops; its centre is then the midpoint and its diameter the distance
                            // between the two points. Other circles are stored as outlines.
                            if (path.Count == 2
                                && path.All(it => Math.Abs(Math.Abs(it.Bulge) - 1.0) < 1E-08)
                                && paths.Count(it => it != path && BendMath.IsPointInside(new List<BendMath.Vertex2>[] { it }, (path[0].X + path[1].X) / 2.0, (path[0].Y + path[1].Y) / 2.0)) % 2 == 1)
                            {
                                BendMath.Vertex2 first = path[0];
                                BendMath.Vertex2 second = path[1];
                                xelement.Element(StringTable.aNo()).Add(CreateHoleElement((first.X + second.X) / 2.0 - minX, (first.Y + second.Y) / 2.0 - minY, Math.Sqrt((first.X - second.X) * (first.X - second.X) + (first.Y - second.Y) * (first.Y - second.Y))));
                            }
                            else
                            {
                                xelement.Add(BendMath.CreateVerticesElement(StringTable.aNx(), path.Select(p => new BendMath.Vertex2(p.X - minX, p.Y - minY, p.Bulge))));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors do not stop the record from being cached; the message is kept on the
                // data.
                xelement.SetAttributeValue(StringTable.aNZ(), ex.Message);
            }
            // Built.Add throws if target already has an in-memory record, so any earlier record
            // for the same solid must have been persisted and removed first.
            Built.Add(target, new StairRecord
            {
                Data = xelement,
                Origin = recordOrigin,
                AxisX = axisX,
                AxisY = axisY
            });
        }

        /// <summary>
        /// Replaces any previous mass block, so repeated saves keep just one. The values are the
        /// world-space centroid and principal moments.
        /// </summary>
        private static void WriteMassProperties(Solid3d solid, XElement data)
        {
            Solid3dMassProperties solid3dMassProperties = solid.MassProperties;
            Point3d centroid = solid3dMassProperties.Centroid;
            Vector3d principalMoments = solid3dMassProperties.PrincipalMoments;
            data.Elements(StringTable.GetString28()).Remove();
            data.Add(new XElement(StringTable.GetString28(),
                BendMath.CreateDoubleAttribute(StringTable.zM(), centroid.X),
                BendMath.CreateDoubleAttribute(StringTable.zm(), centroid.Y),
                BendMath.CreateDoubleAttribute(StringTable.anh(), centroid.Z),
                BendMath.CreateDoubleAttribute(StringTable.anG(), principalMoments.X),
                BendMath.CreateDoubleAttribute(StringTable.ang(), principalMoments.Y),
                BendMath.CreateDoubleAttribute(StringTable.anH(), principalMoments.Z)
            ));
        }

        /// <summary>solid の体積・重心・主慣性モーメントが、記録と一致するか調べる。</summary>
        internal static bool MatchesMassProperties(Solid3d solid, XElement info)
        {
            Solid3dMassProperties solid3dMassProperties = solid.MassProperties;
            double num = BendMath.ReadDouble(info, StringTable.GetCachedString458(), 0.0);
            // The volume tolerance is the larger of 0.001 and a relative 1e-8. Example: a recorded
            // 1,000,000 allows 0.01, while 1,000 allows 0.001. A missing volume reads as 0.
            if (Math.Abs(solid3dMassProperties.Volume - num) > Math.Max(0.001, num * 1E-08))
            {
                return false;
            }
            XElement xelement = info.Element(StringTable.GetString28());
            // Without a saved mass block, the solid counts as not matching.
            if (xelement == null)
            {
                return false;
            }
            Point3d centroid = solid3dMassProperties.Centroid;
            Vector3d principalMoments = solid3dMassProperties.PrincipalMoments;
            double[] array = new double[6] { centroid.X, centroid.Y, centroid.Z, principalMoments.X, principalMoments.Y, principalMoments.Z };
            string[] array2 = new string[6]
            {
                StringTable.zM(),
                StringTable.zm(),
                StringTable.anh(),
                StringTable.anG(),
                StringTable.ang(),
                StringTable.anH()
            };
            for (int i = 0; i < array2.Length; i++)
            {
                // Centroid coordinates use a fixed 1e-5 tolerance. Principal moments use the same
                // relative rule as volume, based on the current value.
                if (Math.Abs(array[i] - BendMath.ReadDouble(xelement, array2[i], 0.0)) > ((i < 3) ? 1E-05 : Math.Max(0.001, Math.Abs(array[i]) * 1E-08)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>保存した記録から追加した穴を除き、質量特性を更新して保存し直す。</summary>
        internal static void ReloadStair(Transaction tr, Solid3d solid)
        {
            string text = SelleTra.Persistence.Get(tr, solid, StringTable.anI());
            // Solids with no saved record are left unchanged.
            if (text == null)
            {
                return;
            }
            XElement xelement = XElement.Parse(text);
            // Holes whose flag attribute (the one ValidateStairFit sets on the holes it adds)
            // equals the table value are removed, together with the stored error attribute. The
            // hole container must exist.
            xelement.Element(StringTable.aNo()).Elements().Where(it => (string)it.Attribute(StringTable.anp()) == StringTable.GetString1046()).Remove();
            if (xelement.Attribute(StringTable.anL()) != null)
            {
                xelement.Attribute(StringTable.anL()).Remove();
            }
            // Volume and mass data are refreshed from the current solid before the record is saved
            // back under the same key.
            xelement.SetAttributeValue(StringTable.GetCachedString458(), BendMath.FormatDouble(solid.MassProperties.Volume));
            WriteMassProperties(solid, xelement);
            SelleTra.Persistence.Set(tr, solid, StringTable.anI(), xelement.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// 穴を置く位置が、板の範囲・曲げ区間と衝突しないか調べ、穴の記録を追加する。
        /// 違反した場合は、その内容を記録に書く。
        /// </summary>
        internal static void ValidateStairFit(Transaction tr, Solid3d target, Point3d point, Vector3d direction, double diameter, double length, Vector3d orientation, double width)
        {
            // Works on the saved string, not an in-memory record, so PersistStair must already
            // have run for this solid. Otherwise it returns without change.
            string text = SelleTra.Persistence.Get(tr, target, StringTable.anI());
            if (text == null)
            {
                return;
            }
            XElement data = XElement.Parse(text);
            try
            {
                // The frame saved by PersistStair is rebuilt here; missing values read as 0.
                XElement frame = data.Element(StringTable.aNX());
                var origin = new Point3d(
                    BendMath.ReadDouble(frame, StringTable.Uc(), 0.0),
                    BendMath.ReadDouble(frame, StringTable.UD(), 0.0),
                    BendMath.ReadDouble(frame, StringTable.Ud(), 0.0));
                var x = new Vector3d(
                    BendMath.ReadDouble(frame, StringTable.GetString830(), 0.0),
                    BendMath.ReadDouble(frame, StringTable.GetString831(), 0.0),
                    BendMath.ReadDouble(frame, StringTable.anD(), 0.0));
                var y = new Vector3d(
                    BendMath.ReadDouble(frame, StringTable.@and(), 0.0),
                    BendMath.ReadDouble(frame, StringTable.anE(), 0.0),
                    BendMath.ReadDouble(frame, StringTable.ane(), 0.0));
                Vector3d z = x.CrossProduct(y).GetNormal();
                direction = direction.GetNormal();
                XElement host = null;
                double localX, localY, orientX, orientY;
                // A hole direction within about 0.08° of the plane normal is drilled through the
                // flat plate. Otherwise the hole must pass through one of the bent flanges, a case
                // handled only for records of the bent kind.
                if (Math.Abs(direction.DotProduct(z)) > 0.999999)
                {
                    Vector3d vector = point - origin;
                    localX = vector.DotProduct(x);
                    localY = vector.DotProduct(y);
                    orientX = orientation.DotProduct(x);
                    orientY = orientation.DotProduct(y);
                    double thickness = BendMath.ReadDouble(data, StringTable.NQ(), 0.0);
                    // For the bent kind, the plate's mid-surface is taken half a thickness below
                    // the record plane along world Z.
                    Vector3d gap = origin + x * localX + y * localY - ((string)data.Attribute(StringTable.Qv()) == StringTable.anA() ? Vector3d.ZAxis * (thickness / 2.0) : new Vector3d(0.0, 0.0, 0.0)) - point;
                    // The distance from the hole's reference point to the mid-surface along the
                    // hole axis, plus half the thickness, must not exceed half the width, with
                    // 0.0001 slack. Example: width 20 and thickness 3 allow a gap of 8.5.
                    if (Math.Abs(gap.DotProduct(direction)) + thickness / 2.0 > width / 2.0 + 0.0001)
                    {
                        throw new ArgumentException(StringTable.anl());
                    }
                    if ((string)data.Attribute(StringTable.Qv()) == StringTable.anA())
                    {
                        foreach (XElement element in data.Element(StringTable.aNR()).Elements())
                        {
                            double dx = BendMath.ReadDouble(element, StringTable.aNs(), 0.0) - BendMath.ReadDouble(element, StringTable.aLl(), 0.0);
                            double dy = BendMath.ReadDouble(element, StringTable.aNT(), 0.0) - BendMath.ReadDouble(element, StringTable.aLM(), 0.0);
                            double segmentLength = Math.Sqrt(dx * dx + dy * dy);
                            // along and across give the hole position in the segment's frame.
                            // across is measured toward the side the segment was stored with.
                            double along = ((localX - BendMath.ReadDouble(element, StringTable.aLl(), 0.0)) * dx + (localY - BendMath.ReadDouble(element, StringTable.aLM(), 0.0)) * dy) / segmentLength;
                            double across = (-(localX - BendMath.ReadDouble(element, StringTable.aLl(), 0.0)) * dy + (localY - BendMath.ReadDouble(element, StringTable.aLM(), 0.0)) * dx) / segmentLength;
                            // maxExtent is the hole's half-size across the segment: the radius
                            // plus half the slot's extra length times the slot's component across
                            // the segment. Example: diameter 10 and length 30 give 15 for a slot
                            // lying across the segment and 5 for one lying along it.
                            double maxExtent = diameter / 2.0 + Math.Max(0.0, length - diameter) / 2.0 * Math.Abs(-dy / segmentLength * orientX + dx / segmentLength * orientY);
                            // A hole within the segment's span is rejected when it sits closer to
                            // the line than the clearance, on the side-vector side or behind it.
                            // The clearance is radius + thickness for clipped segments or zero
                            // otherwise, plus maxExtent, less 0.0001.
                            if (along >= -maxExtent && along <= segmentLength + maxExtent &&
                                across < (BendMath.AttributeEquals(element, StringTable.aNt()) ? BendMath.ReadDouble(element, StringTable.GetCachedString697(), 0.0) + BendMath.ReadDouble(element, StringTable.SN(), 0.0) : 0.0) + maxExtent - 0.0001)
                            {
                                throw new ArgumentException(StringTable.anM());
                            }
                        }
                    }
                }
                else if ((string)data.Attribute(StringTable.Qv()) == StringTable.anA())
                {
                    XElement topElement = null;
                    Point3d hit = Point3d.Origin;
                    Vector3d axis = Vector3d.XAxis;
                    Vector3d axis2 = Vector3d.YAxis;
                    // Elevation is measured along world Z from the frame origin, matching the up
                    // and down flange directions.
                    double elevation = (point - origin).DotProduct(Vector3d.ZAxis);
                    foreach (XElement element in data.Element(StringTable.aNR()).Elements())
                    {
                        double dx = BendMath.ReadDouble(element, StringTable.aNs(), 0.0) - BendMath.ReadDouble(element, StringTable.aLl(), 0.0);
                        double dy = BendMath.ReadDouble(element, StringTable.aNT(), 0.0) - BendMath.ReadDouble(element, StringTable.aLM(), 0.0);
                        double segmentLength = Math.Sqrt(dx * dx + dy * dy);
                        Vector3d segmentAlong = x * (dx / segmentLength) + y * (dy / segmentLength);
                        Vector3d segmentNormal = x * (-dy / segmentLength) + y * (dx / segmentLength);
                        // Only segments whose in-plane normal is within the same 0.08° of the hole
                        // direction can host the hole.
                        if (!(Math.Abs(direction.DotProduct(segmentNormal)) < 0.999999))
                        {
                            double inner = BendMath.ReadDouble(element, StringTable.GetCachedString697(), 0.0) + BendMath.ReadDouble(element, StringTable.SN(), 0.0);
                            // Unclipped segments have their flange plane moved back by radius +
                            // thickness along the normal. The plate point lies on the flange
                            // mid-surface.
                            double shift = BendMath.AttributeEquals(element, StringTable.aNt()) ? 0.0 : -inner;
                            Point3d plate = origin + x * BendMath.ReadDouble(element, StringTable.aLl(), 0.0) + y * BendMath.ReadDouble(element, StringTable.aLM(), 0.0) + segmentNormal * (shift + BendMath.ReadDouble(element, StringTable.SN(), 0.0) / 2.0);
                            // candidate is where the hole axis meets the flange mid-plane. The
                            // divisor is close to ±1 because of the check above.
                            Point3d candidate = point + direction * ((plate - point).DotProduct(segmentNormal) / direction.DotProduct(segmentNormal));
                            double position = (candidate - plate).DotProduct(segmentAlong);
                            // reach is the hole's height on the flange: below the origin for down
                            // flanges, and above it plus a thickness otherwise. The hole must lie
                            // along the segment and between the bend (inner = radius + thickness)
                            // and the end of the leg, each with 0.001 slack.
                            double reach = BendMath.AttributeEquals(element, StringTable.anb()) ? -elevation : elevation + BendMath.ReadDouble(element, StringTable.SN(), 0.0);
                            if (!(position < -0.001) && !(position > segmentLength + 0.001) && !(reach < inner - 0.001) && !(reach > inner + BendMath.ReadDouble(element, StringTable.anB(), 0.0) + 0.001))
                            {
                                // A hole that fits two flanges is ambiguous and rejected; one that
                                // fits no flange is rejected below.
                                if (topElement != null)
                                {
                                    throw new ArgumentException(StringTable.anm());
                                }
                                topElement = element;
                                hit = candidate;
                                axis = segmentAlong;
                                axis2 = segmentNormal;
                            }
                        }
                    }
                    if (topElement == null)
                    {
                        throw new ArgumentException(StringTable.anN());
                    }
                    // The same through-depth limit as in the flat case, now measured from the
                    // flange hit point.
                    if (Math.Abs((hit - point).DotProduct(direction)) + BendMath.ReadDouble(topElement, StringTable.SN(), 0.0) / 2.0 > width / 2.0 + 0.0001)
                    {
                        throw new ArgumentException(StringTable.ann());
                    }
                    double num30 = BendMath.ReadDouble(topElement, StringTable.GetCachedString697(), 0.0) + BendMath.ReadDouble(topElement, StringTable.SN(), 0.0);
                    double num31 = BendMath.AttributeEquals(topElement, StringTable.anb()) ? -elevation : elevation + BendMath.ReadDouble(topElement, StringTable.SN(), 0.0);
                    // num32 is the hole's offset along the segment normal in the unfolded plate:
                    // the clipped clearance or zero, minus the bend allowance A, minus the height
                    // above the bend. Example: radius 2 and thickness 3 (inner 5) with reach 25
                    // give 5 − A − 20 for a clipped segment and −A − 20 otherwise.
                    double num32 = (BendMath.AttributeEquals(topElement, StringTable.aNt()) ? num30 : 0.0) - BendMath.BendAllowance(BendMath.ReadDouble(topElement, StringTable.GetCachedString697(), 0.0), BendMath.ReadDouble(topElement, StringTable.SN(), 0.0), 0.42) - (num31 - num30);
                    // num33 is the hole's vertical half-size. The height above the bend must leave
                    // that much room both at the bend and at the end of the leg, with 0.0001
                    // slack.
                    double num33 = diameter / 2.0 + Math.Max(0.0, length - diameter) / 2.0 * Math.Abs(orientation.DotProduct(Vector3d.ZAxis));
                    if (num31 - num30 < num33 - 0.0001 || num31 - num30 > BendMath.ReadDouble(topElement, StringTable.anB(), 0.0) - num33 + 0.0001)
                    {
                        throw new ArgumentException(StringTable.anO());
                    }
                    Point3d segmentStart = origin + x * BendMath.ReadDouble(topElement, StringTable.aLl(), 0.0) + y * BendMath.ReadDouble(topElement, StringTable.aLM(), 0.0);
                    // The flat-pattern centre keeps the hole's position along the segment and
                    // moves num32 along the segment normal.
                    Point3d center = segmentStart + axis * (hit - segmentStart).DotProduct(axis) + axis2 * num32;
                    localX = (center - origin).DotProduct(x);
                    localY = (center - origin).DotProduct(y);
                    // The slot orientation is unfolded the same way: its along-segment part stays,
                    // and its vertical part is turned onto the normal, with the sign set by the
                    // down flag.
                    Vector3d projected = axis * orientation.DotProduct(axis) + axis2 * (orientation.DotProduct(Vector3d.ZAxis) * (BendMath.AttributeEquals(topElement, StringTable.anb()) ? 1 : -1));
                    orientX = projected.DotProduct(x);
                    orientY = projected.DotProduct(y);
                    // The host attributes record the segment's index among the segment elements,
                    // the position along it and the height above the bend. This is the same form
                    // PersistStair uses for front and rear holes.
                    host = new XElement(StringTable.ano(),
                        new XAttribute(StringTable.aNr(), data.Element(StringTable.aNR()).Elements().ToList().IndexOf(topElement)),
                        BendMath.CreateDoubleAttribute(StringTable.aNu(), (hit - segmentStart).DotProduct(axis)),
                        BendMath.CreateDoubleAttribute(StringTable.aNU(), num31 - num30));
                }
                else
                {
                    // Any remaining case, a hole not along the normal on a record of the other
                    // kind, is rejected.
                    throw new ArgumentException(StringTable.anP());
                }
                XElement hole = CreateHoleElement(localX, localY, diameter);
                if (host != null)
                {
                    hole.Add(host.Attributes().Select(it => new XAttribute(it)));
                }
                // Holes added here carry a flag attribute. A slot longer than the diameter by more
                // than 0.001 also stores its length and its local angle, computed with atan2.
                hole.Add(new XAttribute(StringTable.anp(), true));
                if (length > diameter + 0.001)
                {
                    hole.Add(BendMath.CreateDoubleAttribute(StringTable.TQ(), length), BendMath.CreateDoubleAttribute(StringTable.anQ(), Math.Atan2(orientY, orientX)));
                }
                data.Element(StringTable.aNo()).Add(hole);
            }
            catch (Exception ex)
            {
                // Validation failures are not thrown to the caller: the message is stored on the
                // data, no hole is added, and the record is still saved with refreshed mass data.
                data.SetAttributeValue(StringTable.anL(), ex.Message);
            }
            data.SetAttributeValue(StringTable.GetCachedString458(), BendMath.FormatDouble(target.MassProperties.Volume));
            WriteMassProperties(target, data);
            SelleTra.Persistence.Set(tr, target, StringTable.anI(), data.ToString(SaveOptions.DisableFormatting));
        }

        private static void RemoveIfPresent(this XAttribute attribute)
        {
            if (attribute != null)
            {
                attribute.Remove();
            }
        }

        /// <summary>
        /// In-memory records keyed by entity. The weak table lets entries disappear together with
        /// their entities and holds at most one record per entity.
        /// </summary>
        private static readonly ConditionalWeakTable<Entity, StairRecord> Built = new ConditionalWeakTable<Entity, StairRecord>();

        /// <summary>
        /// Rise, going and optional frame registered per boundary polyline, read when a record for
        /// that polyline is first created.
        /// </summary>
        private static readonly ConditionalWeakTable<Polyline, LevelInfo> Levels = new ConditionalWeakTable<Polyline, LevelInfo>();

        /// <summary>
        /// Working state for one solid between record creation and PersistStair: the XML data, the
        /// local frame, and for flights the hole lists, rear line and bend values.
        /// </summary>
        private sealed class StairRecord
        {
            internal XElement Data;
            internal Point3d Origin;
            internal Vector3d AxisX;
            internal Vector3d AxisY;
            /// <summary>
            /// Each array holds a position along the line at index 0 and a height at index 1, as
            /// PersistStair reads them.
            /// </summary>
            internal List<double[]> Front;
            internal List<double[]> Rear;
            internal Point3d SideStart;
            internal Point3d SideEnd;
            internal double Drop;
            internal double Radius;
            internal double Thickness;
        }

        private sealed class LevelInfo
        {
            internal double Rise;
            internal double Going;
            internal LocalFrame Frame;
        }

        /// <summary>
        /// ProjectPolylineVertices uses these axes as given, so non-unit axes scale the projected
        /// coordinates.
        /// </summary>
        internal sealed class LocalFrame
        {
            internal Point3d Origin;
            internal Vector3d AxisX;
            internal Vector3d AxisY;
        }
    }
}
