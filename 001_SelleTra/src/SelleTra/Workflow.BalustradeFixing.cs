/*
 * Links one balustrade record to a source record in AutoCAD so guide geometry marked on one can be
 * mapped onto the other, and derives that mapped geometry. The JSDFABBALFIX command picks a target
 * and a source, writes a link element holding the source id, and can move selected circles onto a
 * layer belonging to the target. StationBetween turns a plan point into a station along a model's
 * plan, and StairSectionStation rescales stations step by step between matching stairs.
 * BuildGuidesFromRecord and DrawStringerRuns sample guide polylines into new polylines tagged with
 * an id. CollectCircleStations turns the target's layer circles into a sorted digest, which
 * IsCircleLinked and SerializeChildXml later read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using ACApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using IxteRo;
using Licensing;
using Stairs;
using UiText;

namespace SelleTra
{
    public class BalustradeFixingLink
    {
        internal const string OutlineLayer = "JSDLIVE-BAL-STRINGER-GUIDE";
        const string AutoGuideStore = "WELROZOAutoStringerGuides";
        const string AutoGuideTag = "WELROZOAutoStringerGuide";

        /// <summary>
        /// An absent attribute casts to null, so a record with no identifier gets null here and in
        /// the layer name built from it.
        /// </summary>
        static string Id(XElement x) => (string)x.Attribute(StringTable.GetString33());
        /// <summary>
        /// Every target gets its own layer made of a fixed prefix plus its id; Link uses the bare
        /// prefix to spot circles already claimed by another target.
        /// </summary>
        internal static string LayerNameFor(XElement x) => StringTable.GetString935() + Id(x);

        internal static string SerializeChildXml(XElement x)
        {
            XElement d = x.Element(StringTable.GetString936());
            // Returns the digest unformatted, or the fallback string when there is no digest or it
            // has no child entries.
            return d != null && d.HasElements ? d.ToString(SaveOptions.DisableFormatting) : StringTable.GetString8();
        }

        internal static bool IsGuideCircle(XElement x, Circle c) => x.Element(StringTable.GetString937()) != null && string.Equals(c.Layer, LayerNameFor(x), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A circle counts as linked if it is live on the target's layer, or if its handle is
        /// listed in the digest, so recorded circles still count after being erased or moved off
        /// the layer.
        /// </summary>
        internal static bool IsCircleLinked(XElement x, Circle c)
        {
            // With no link element nothing is linked, even if an old digest is still present.
            if (x.Element(StringTable.GetString937()) == null) return false;
            var digest = x.Element(StringTable.GetString936());
            return (!c.IsErased && IsGuideCircle(x, c)) || (digest != null && digest.Elements(StringTable.GetString938()).Any(m => (string)m.Attribute(StringTable.GetString982()) == c.Handle.ToString()));
        }

        /// <summary>
        /// Returns null when the prompt is cancelled; the transaction is only read from and is
        /// disposed without a commit.
        /// </summary>
        static XElement Pick(Editor e, Database db, string prompt)
        {
            var r = e.GetEntity(new PromptEntityOptions(prompt));
            if (r.Status != PromptStatus.OK) return null;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var o = tr.GetObject(r.ObjectId, OpenMode.ForRead);
                // Rejects entities on the layer that BuildGuidesFromRecord gives to its generated
                // polylines, so derived geometry cannot be picked as a record.
                if (o is Entity en && en.Layer == StringTable.GetString939()) throw new ArgumentException(StringTable.GetString940());
                var rec = Workflow.Data(tr, o);
                // The picked object must have a record whose handle list contains that object's
                // own handle; the record is then read again by id.
                if (rec == null || rec.Element(StringTable.GetString61()) == null || !rec.Element(StringTable.GetString61()).Elements(StringTable.GetString62()).Any(f => f.Value == o.Handle.ToString())) throw new ArgumentException(StringTable.GetString941());
                return Workflow.ReadSet(db, Id(rec));
            }
        }

        [CommandMethod("JSDFABBALFIX", CommandFlags.Modal)]
        public void Link()
        {
            // Without a license the command ends silently, before any prompt.
            if (!LicenseManager.CheckLicense()) return;
            Document doc = ACApp.DocumentManager.MdiActiveDocument; Editor ed = doc.Editor; Database db = doc.Database;
            try
            {
                XElement target = Pick(ed, db, StringTable.GetString942());
                if (target == null) return;
                if (StringerBuilder.IsEnabled(target.Element(StringTable.GetString943()))) throw new ArgumentException(StringTable.GetString944());
                // The target needs this element, and the boolean setting read from it, which
                // defaults to true when absent, must be true.
                if (target.Element(StringTable.GetString943()) == null || !Workflow.ReadBool(target.Element(StringTable.GetString943()), StringTable.GetString945(), true)) throw new ArgumentException(StringTable.GetString946());

                // AllowNone lets Enter answer the prompt; Enter gives PromptStatus.None, which the
                // next lines treat like the draw keyword.
                var option = ed.GetKeywords(new PromptKeywordOptions(StringTable.GetString947(), StringTable.GetString948()) { AllowNone = true });
                if (option.Status != PromptStatus.OK && option.Status != PromptStatus.None) return;
                // Three outcomes: unlink; draw, chosen by Enter or its keyword; or the keyword
                // tested below, which selects existing circles and is neither unlink nor draw.
                bool unlink = option.StringResult == StringTable.GetString949(), draw = option.Status == PromptStatus.None || option.StringResult == StringTable.GetString950();
                XElement source = null; ObjectId[] marks = new ObjectId[0];

                if (!unlink)
                {
                    if (draw)
                    {
                        var current = target.Element(StringTable.GetString937());
                        // An existing link is kept as the default source, so drawing again keeps
                        // the same pairing.
                        if (current != null) source = Workflow.ReadSet(db, (string)current.Attribute(StringTable.GetString733()));
                        else if (!ManualDevelopment.Is(target))
                        {
                            // Restrict the default source to the same plan and to the side of the plan
                            // actually marked by the fixing.
                            string original = (string)target.Attribute(StringTable.GetCachedString550()) ?? StringTable.GetString8();
                            // The suffix of the target's role picks the side token to look for; a
                            // role with neither suffix gives the fallback string.
                            string side = original.EndsWith(StringTable.GetString951()) ? StringTable.GetString954() : original.EndsWith(StringTable.GetString952()) ? StringTable.GetString953() : StringTable.GetString8();
                            // Candidates must be non-manual, share the plan attribute, carry the
                            // role built from the prefix and the side, and have the same numeric
                            // setting, which defaults to 1.
                            XElement[] matches = Workflow.Sets(db).Where(f => !ManualDevelopment.Is(f) && (string)f.Attribute(StringTable.GetString966()) == (string)target.Attribute(StringTable.GetString966()) && (string)f.Attribute(StringTable.GetCachedString550()) == StringTable.GetString968() + side && Workflow.ReadDouble(f, StringTable.GetString51(), 1) == Workflow.ReadDouble(target, StringTable.GetString51(), 1)).ToArray();
                            // Only a single match is used; none or several leave source null so
                            // the user is asked to pick.
                            if (matches.Length == 1) source = matches[0];
                        }
                    }
                    if (source == null) source = Pick(ed, db, StringTable.GetString955());
                    if (source == null) return;
                    // Linking a record to itself is refused by comparing ids.
                    if (Id(source) == Id(target)) throw new ArgumentException(StringTable.GetString956());

                    if (option.StringResult == StringTable.GetString957())
                    {
                        // The filter uses the same DXF name that CollectCircleStations checks, so
                        // only circles can be selected.
                        var pick = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = StringTable.GetString958() }, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, StringTable.GetString959()) }));
                        // Other statuses, such as an empty selection, leave marks empty and the
                        // link is still written; only Cancel stops the command.
                        if (pick.Status == PromptStatus.OK) marks = pick.Value.GetObjectIds();
                        else if (pick.Status == PromptStatus.Cancel) return;
                    }
                }

                LiveEngine.WithoutUpdates(() =>
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // Old link elements are removed first, so a relink replaces the pairing
                        // and an unlink leaves none.
                        target.Elements(StringTable.GetString937()).Remove();
                        if (!unlink)
                        {
                            target.Add(new XElement(StringTable.GetString937(), new XAttribute(StringTable.GetString733(), Id(source))));
                            // The target's layer is prepared before circles are moved onto it and
                            // before it is looked up as the current layer below.
                            Persistence.Layer(db, tr, LayerNameFor(target), false);
                            foreach (ObjectId id in marks)
                            {
                                // The cast relies on the selection filter having returned only
                                // circles.
                                var circle = (Circle)tr.GetObject(id, OpenMode.ForRead);
                                if (circle.Layer == StringTable.GetString1824()) throw new ArgumentException(StringTable.GetString4280());
                                // A circle already on another target's layer is refused, so each
                                // circle feeds at most one target; throwing here skips Commit and
                                // reaches the outer catch.
                                if (circle.Layer.StartsWith(StringTable.GetString935(), StringComparison.OrdinalIgnoreCase) && !IsGuideCircle(target, circle)) throw new ArgumentException(StringTable.GetString4281());
                                circle.UpgradeOpen(); circle.Layer = LayerNameFor(target);
                            }
                        }
                        // The target record is emitted before rail bases and holes are refreshed.
                        Workflow.Emit(db, target); LiveParts.RefreshRailBases(db, null); LiveHoles.Apply(db);
                        if (draw)
                        {
                            // Making the target's layer current means circles the user draws next
                            // land on it and count as guide circles.
                            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead); db.Clayer = lt[LayerNameFor(target)];
                        }
                        tr.Commit();
                    }
                });
                // Regen runs after the update wrapper returns, so the display reflects the
                // committed edit.
                ed.Regen();
                if (draw) ed.WriteMessage(StringTable.GetString960());
                // An unlink prints its own message; otherwise the message names the target's
                // layer.
                ed.WriteMessage(unlink ? StringTable.GetString963() : StringTable.GetString961() + LayerNameFor(target) + StringTable.GetString962());
            }
            catch (System.Exception ex) { ed.WriteMessage(StringTable.GetString964() + ex.Message); }
        }
        /// <summary>Convert a marked plan coordinate to the station on the given balustrade's plan.</summary>
        static double StationBetween(Model source, Point3d marker, Vector3d normal)
        {
            // Flattening to Z = 0 matches the plan curves, which are moved to their start height
            // of zero below.
            var flat = new Point3d(marker.X, marker.Y, 0);
            var hits = new List<Tuple<double, double>>();
            double offset = 0;
            // A probe 1000 units long, centred on the marker and lying along the normal, crosses
            // the plan parts it meets near the marker.
            using (var probe = new Line(flat - normal * 500, flat + normal * 500))
                foreach (RoutePart part in source.Plan.Parts)
                {
                    // Parts are cloned so that moving them to Z = 0 leaves the model's curves
                    // untouched.
                    using (Curve curve = (Curve)part.Curve.Clone())
                    {
                        curve.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, -curve.StartPoint.Z)));
                        Point3dCollection points = new Point3dCollection();
                        curve.IntersectWith(probe, Intersect.OnBothOperands, points, IntPtr.Zero, IntPtr.Zero);
                        foreach (Point3d point in points)
                        {
                            // Distance from the curve's own start; on a reversed part the next
                            // line measures it from the other end instead.
                            double raw = curve.GetDistAtPoint(point) - curve.GetDistanceAtParameter(curve.StartParam);
                            double local = part.Reverse ? part.Length - raw : raw;
                            // Crossings are kept only where the part runs nearly square to the
                            // probe, with an absolute dot product of at most 0.02, about 1.15
                            // degrees off perpendicular.
                            if (Math.Abs(part.Tangent(local).DotProduct(normal)) > 0.02) continue;
                            // The station adds the lengths of all earlier parts; offset grows
                            // after each part even when that part had no crossing.
                            double station = offset + local;
                            // Stations within 0.01 of one already found are dropped, so a point
                            // where two parts meet is counted once.
                            if (!hits.Any(h => Math.Abs(h.Item2 - station) < 0.01)) hits.Add(Tuple.Create(flat.DistanceTo(point), station));
                        }
                    }
                    offset += part.Length;
                }
            var ordered = hits.OrderBy(h => h.Item1).ToArray();
            // The nearest crossing wins unless the two nearest are within 0.1 in distance:
            // crossings at 3.00 and 3.05 throw, while 3.0 and 8.0 return the first one's station.
            if (ordered.Length == 0 || (ordered.Length > 1 && ordered[1].Item1 - ordered[0].Item1 < 0.1))
                throw new ArgumentException(StringTable.GetString965());
            return ordered[0].Item2;
        }

        /// <summary>True only when the imported stringer is the exact generated stringer of an imported stair.</summary>
        static bool UsesStairSectionStations(Model target, Model source, XElement targetRecord, XElement sourceRecord) =>
            !ManualDevelopment.Is(targetRecord) && !ManualDevelopment.Is(sourceRecord) &&
            (string)targetRecord.Attribute(StringTable.GetString966()) == (string)sourceRecord.Attribute(StringTable.GetString966()) &&
            Workflow.ReadDouble(targetRecord, StringTable.GetString51(), 1) == Workflow.ReadDouble(sourceRecord, StringTable.GetString51(), 1) &&
            ((target.Role.EndsWith(StringTable.GetString954()) && source.Role.EndsWith(StringTable.GetString954())) || (target.Role.EndsWith(StringTable.GetString953()) && source.Role.EndsWith(StringTable.GetString953()))) &&
            target.Steps.Count > 0 && target.Steps.Count == source.Steps.Count &&
            target.Steps.Zip(source.Steps, (f, g) => f.Length > 1e-3 && g.Length > 1e-3 && Math.Abs(f.Z - g.Z) < 1e-2 && f.Landing == g.Landing && f.FFLTread == g.FFLTread).All(x => x);

        /// <summary>
        /// Maps a station through the first model's steps into the second's, scaling within each
        /// step; at the call below the drawing record's model is passed first.
        /// </summary>
        static double StairSectionStation(Model source, Model target, double station)
        {
            // Negative stations pass through unchanged.
            if (station < 0) return station;
            double result = 0;
            for (int i = 0; i < source.Steps.Count; i++)
            {
                double sourceLength = source.Steps[i].Length, targetLength = target.Steps[i].Length;
                // Example: lengths 250,250 mapped onto 300,280 with station 300: step one leaves
                // 50 and a result of 300, then step two gives 300 + 50/250 × 280 = 356.
                if (station <= sourceLength) return result + station / sourceLength * targetLength;
                station -= sourceLength; result += targetLength;
            }
            // Whatever lies past the last step is added unscaled; equal step counts and lengths
            // above 1e-3 are ensured by UsesStairSectionStations.
            return result + station;
        }

        internal static void BuildGuidesFromRecord(Database db, XElement record)
        {
            string role = (string)record.Attribute(StringTable.GetCachedString550()) ?? StringTable.GetString8();
            // Only roles starting with either of the two prefixes are processed.
            if (!role.StartsWith(StringTable.GetString967()) && !role.StartsWith(StringTable.GetString968())) return;
            string plan = (string)record.Attribute(StringTable.GetString966());
            if (string.IsNullOrEmpty(plan) || ManualDevelopment.Is(record)) return;
            XElement[] sets = Workflow.Sets(db).Where(f => !ManualDevelopment.Is(f) && (string)f.Attribute(StringTable.GetString966()) == plan).ToArray();
            XElement[] stored = LiveRecords.Read(db, StringTable.GetString969()).Where(f => (string)f.Attribute(StringTable.GetString966()) == plan).ToArray();
            // Ids come from the balustrade-prefixed sets plus the stored records, so an id whose
            // set is gone still has its old geometry erased.
            var ids = sets.Where(f => ((string)f.Attribute(StringTable.GetCachedString550()) ?? StringTable.GetString8()).StartsWith(StringTable.GetString968())).Select(Id).Concat(stored.Select(Id)).Distinct();
            foreach (string id in ids)
            {
                XElement balustrade = sets.FirstOrDefault(f => Id(f) == id);
                XElement previous = stored.FirstOrDefault(f => Id(f) == id);
                var items = new List<Entity>();
                var layers = new List<string>();
                try
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // Regeneration is skipped when any set on the plan links to this id, and
                        // only the stored geometry is cleared.
                        if (balustrade != null && !sets.Any(f => f.Element(StringTable.GetString937()) != null && (string)f.Element(StringTable.GetString937()).Attribute(StringTable.GetString733()) == id))
                        {
                            // The side is the role text after the balustrade prefix; that prefix
                            // is assured by the filter that produced the id.
                            string side = ((string)balustrade.Attribute(StringTable.GetCachedString550())).Substring(StringTable.GetString968().Length);
                            // A stair qualifies when it has the element Link also checks, has no
                            // link of its own, carries the stair prefix with the same side, and
                            // has the same numeric setting.
                            XElement[] stairs = sets.Where(f => f.Element(StringTable.GetString943()) != null && f.Element(StringTable.GetString937()) == null && (string)f.Attribute(StringTable.GetCachedString550()) == StringTable.GetString967() + side && Workflow.ReadDouble(f, StringTable.GetString51(), 1) == Workflow.ReadDouble(balustrade, StringTable.GetString51(), 1)).ToArray();
                            if (stairs.Length == 1)
                            {
                                XElement stair = stairs[0];
                                var stairItems = new List<Entity>();
                                var stairLayers = new List<string>();
                                // Handles that fail to resolve, or are null or erased, are skipped
                                // instead of failing the whole id.
                                foreach (XElement handle in stair.Element(StringTable.GetString61()).Elements(StringTable.GetString62()))
                                {
                                    ObjectId objectId;
                                    try { objectId = LiveRecords.Resolve(db, handle.Value); }
                                    catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                                    if (objectId.IsNull || objectId.IsErased) continue;
                                    var polyline = tr.GetObject(objectId, OpenMode.ForRead) as Polyline;
                                    // Only polylines on the guide layer are gathered, together
                                    // with a parallel layer list; DrawStringerRuns reads guides
                                    // from both lists.
                                    if (polyline != null && polyline.Layer == StringTable.GetString970()) { stairItems.Add(polyline); stairLayers.Add(polyline.Layer); }
                                }
                                // Only entities that DrawStringerRuns appends after this count are
                                // new; the guides already in the drawing are not copied.
                                int existing = stairItems.Count;
                                using (Model model = Workflow.ReadModel(db, stair))
                                    DrawStringerRuns(db, model, stair, stairItems, stairLayers, balustrade, true);
                                items.AddRange(stairItems.Skip(existing));
                                layers.AddRange(stairLayers.Skip(existing));
                            }
                        }
                        // With nothing to erase and nothing to add, this id is skipped without a
                        // commit.
                        if (previous == null && items.Count == 0) continue;
                        if (previous != null)
                        {
                            foreach (XElement handle in previous.Element(StringTable.GetString61()).Elements(StringTable.GetString62()))
                            {
                                ObjectId objectId;
                                try { objectId = LiveRecords.Resolve(db, handle.Value); }
                                catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                                if (objectId.IsNull || objectId.IsErased) continue;
                                var entity = tr.GetObject(objectId, OpenMode.ForRead) as Entity;
                                // Only entities still tagged with this id are erased.
                                if (entity != null && Persistence.Get(tr, entity, StringTable.GetString971()) == id) { entity.UpgradeOpen(); entity.Erase(); }
                            }
                        }
                        if (items.Count > 0)
                        {
                            Persistence.ShowSections(db, tr, StringTable.GetString939());
                            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                            foreach (Entity e in items)
                            {
                                // New entities get defaults, the output layer and colour 4, are
                                // added to model space and the transaction, and are then tagged
                                // with the id.
                                e.SetDatabaseDefaults(db);
                                e.Layer = StringTable.GetString939();
                                e.ColorIndex = 4;
                                ms.AppendEntity(e);
                                tr.AddNewlyCreatedDBObject(e, true);
                                Persistence.Set(tr, e, StringTable.GetString971(), id);
                            }
                        }
                        // The handle list is saved even when empty, so a record whose geometry was
                        // only erased stores no handles.
                        LiveRecords.Save(db, tr, StringTable.GetString969(), new XElement(StringTable.GetString972(), new XAttribute(StringTable.GetString33(), id), new XAttribute(StringTable.GetString966(), plan), new XElement(StringTable.GetString61(), items.Select(e => new XElement(StringTable.GetString62(), e.Handle.ToString())))));
                        tr.Commit();
                    }
                }
                catch (System.Exception ex) { ACApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage(StringTable.GetString973() + ex.Message); }
                finally
                {
                    // Entities never added to the database, such as after an exception, have a
                    // null ObjectId and are disposed here.
                    foreach (Entity e in items) if (e.ObjectId.IsNull) e.Dispose();
                }
            }
        }

        /// <summary>
        /// Samples each guide polyline in items, maps the samples into the source's coordinates,
        /// and appends the new polylines to items with matching layers entries.
        /// </summary>
        internal static void DrawStringerRuns(Database db, Model model, XElement s, List<Entity> items, List<string> layers, XElement source = null, bool stairStations = false)
        {
            XElement manual = s.Element(StringTable.GetString937());
            if (source == null && manual == null) return;
            // Without an explicit source, the source is the record that the link element names.
            if (source == null) source = Workflow.ReadSet(db, (string)manual.Attribute(StringTable.GetString733()));
            // Horizontal and vertical origins are read from the drawing record; the vertical
            // origin is also read from the source.
            double sourceX = Workflow.ReadDouble(s, StringTable.GetString65(), 0), sourceY = Workflow.ReadDouble(s, StringTable.GetString66(), 0), targetY = Workflow.ReadDouble(source, StringTable.GetString66(), 0);
            // Guides are chosen by index from the parallel layers list, so items and layers must
            // stay aligned.
            Polyline[] guides = items.Where((e, i) => layers[i] == StringTable.GetString970()).OfType<Polyline>().ToArray();
            // The count taken before sampling shows whether anything was added; border records
            // that section stations were used, and mismatch that some sample failed.
            int before = items.Count; bool border = false, mismatch = false;
            Editor editor;
            using (Model sourceModel = Workflow.ReadModel(db, source))
            {
                // For stair->stair detail, stations are moved through stair section space: same stair line and risers,
                // convert source tread ratio into target tread ratio. For other sources retain the plan/elevation sampling.
                bool useSectionStations = UsesStairSectionStations(model, sourceModel, s, source);

                foreach (Polyline guide in guides)
                {
                    var run = new List<Point2d>();
                    // Flushes the current run as a polyline when it has at least two points;
                    // shorter runs are dropped.
                    Action finish = () =>
                    {
                        if (run.Count >= 2)
                        {
                            Polyline p = new Polyline { ColorIndex = 4 };
                            foreach (Point2d v in run) p.AddVertexAt(p.NumberOfVertices, v, 0, 0, 0);
                            // Items and layers are appended together to keep them aligned; the
                            // caller sets the entity's own layer.
                            items.Add(p); layers.Add(StringTable.GetString939());
                        }
                        run.Clear();
                    };
                    for (int i = 0; i < (guide.Closed ? guide.NumberOfVertices : guide.NumberOfVertices - 1); i++)
                    {
                        // The modulo closes the loop back to vertex 0, so for a closed polyline the
                        // last segment runs from the final vertex to the first.
                        Point3d a = guide.GetPoint3dAt(i), b = guide.GetPoint3dAt((i + 1) % guide.NumberOfVertices);
                        // About one sample per 40 units, limited to 1 to 250: a 100-unit segment
                        // gives ceil(2.5) = 3, and a 20000-unit one gives 250.
                        int n = Math.Max(1, Math.Min(250, (int)Math.Ceiling(a.DistanceTo(b) / 40)));
                        // Arc segments, those with a nonzero bulge, get at least 24 samples.
                        if (Math.Abs(guide.GetBulgeAt(i)) > 1e-9) n = Math.Max(24, n);
                        for (int j = 0; j <= n; j++)
                        {
                            // Polyline parameter i lies at vertex i, so i + j/n walks the segment;
                            // the last sample takes the vertex exactly.
                            Point3d r = j == n ? b : ((Curve)guide).GetPointAtParameter(i + j / (double)n);
                            // For stair stations the X is reverse-offset through the record;
                            // otherwise the record's horizontal origin is subtracted.
                            double local = stairStations ? MirrorHelpers.ReverseOffset(s, r.X) : r.X - sourceX;
                            Vector3d n0, axis;
                            Point3d on = Workflow.OnPlan(model, local, r.Y - sourceY, 0, out n0, out axis);
                            double station;
                            try
                            {
                                // The direction returned as axis is the probe direction that
                                // StationBetween uses.
                                station = useSectionStations ? StairSectionStation(model, sourceModel, local) : StationBetween(sourceModel, on, axis);
                                if (useSectionStations) border = true;
                            }
                            catch (ArgumentException) { mismatch = true; finish(); continue; }
                            // X is forward-offset through the source; Y is the source origin plus
                            // the height above the source model's base.
                            Point2d p = new Point2d(MirrorHelpers.ForwardOffset(source, station), targetY + on.Z - sourceModel.BaseZ);
                            // Samples within 1e-3 of the previous point are skipped, such as a
                            // shared vertex at a segment end.
                            if (run.Count > 0 && run[run.Count - 1].GetDistanceTo(p) <= 1e-3) continue;
                            run.Add(p);
                        }
                    }
                    // Runs join across segments of one guide but never across guides.
                    finish();
                }
            }
            editor = ACApp.DocumentManager.MdiActiveDocument.Editor;
            // Messages are ranked: nothing added, then section stations used, then mismatches,
            // then plain success.
            if (items.Count == before) editor.WriteMessage(StringTable.GetString974());
            else if (border) editor.WriteMessage(StringTable.GetString975());
            else if (mismatch) editor.WriteMessage(StringTable.GetString976());
            else editor.WriteMessage(StringTable.GetString977());
        }

        internal static void CollectCircleStations(Database db, Model targetModel, XElement target)
        {
            // Old digests are removed first, so an unlinked target, or one whose collection
            // throws, is left without a digest.
            target.Elements(StringTable.GetString936()).Remove();
            XElement manual = target.Element(StringTable.GetString937());
            if (manual == null) return;
            XElement source = Workflow.ReadSet(db, (string)manual.Attribute(StringTable.GetString733()));
            var removed = new List<XElement>();
            using (Model model = Workflow.ReadModel(db, source)) using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    // The DXF name is compared before opening, so other entities are never opened.
                    if (id.ObjectClass.DxfName != StringTable.GetString959()) continue;
                    Circle c = tr.GetObject(id, OpenMode.ForRead) as Circle;
                    if (c == null || !IsGuideCircle(target, c)) continue;
                    double station = MirrorHelpers.ReverseOffset(source, c.Center.X);
                    // A circle must lie at Z = 0, face up with a normal dot Z of at least
                    // 0.999999, and sit within the source plan's length; one bad circle fails the
                    // whole collection and is named by its handle.
                    if (Math.Abs(c.Center.Z) > .001 || c.Normal.DotProduct(Vector3d.ZAxis) < .999999 || station < 0 || station > model.Plan.Length)
                        throw new System.ArgumentException(StringTable.GetString978() + c.Handle.ToString() + StringTable.GetString979());
                    Vector3d normal, along;
                    Point3d on = Workflow.OnPlan(model, station, c.Center.Y - Workflow.ReadDouble(source, StringTable.GetString66(), 0), 0, out normal, out along);
                    double local;
                    // A station that cannot be resolved on the target is thrown again with the
                    // circle's handle added.
                    try { local = StationBetween(targetModel, on, along); }
                    catch (System.ArgumentException ex) { throw new System.ArgumentException(StringTable.GetString978() + c.Handle.ToString() + StringTable.GetCachedString678() + ex.Message); }
                    // Each entry keeps the target station, the height above the target's base, the
                    // radius and the circle's handle, the handle that IsCircleLinked matches.
                    removed.Add(new XElement(StringTable.GetString938(), new XAttribute(StringTable.GetString980(), local), new XAttribute(StringTable.GetString981(), (on.Z - targetModel.BaseZ)), new XAttribute(StringTable.GetCachedString697(), c.Radius), new XAttribute(StringTable.GetString982(), c.Handle.ToString())));
                }
            }
            // Entries are sorted by station, then height, then radius, and a digest is added only
            // when at least one circle was found.
            if (removed.Count > 0) target.Add(new XElement(StringTable.GetString936(), removed.OrderBy(x => Workflow.ReadDouble(x, StringTable.GetString980(), 0)).ThenBy(x => Workflow.ReadDouble(x, StringTable.GetString981(), 0)).ThenBy(x => Workflow.ReadDouble(x, StringTable.GetCachedString697(), 0))));
        }
    }
}
