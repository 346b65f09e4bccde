/*
 * Builds a list of model-space entities that can be converted, shows it in a modal dialog, and
 * turns chosen rows into destination objects through an IAdvanceSteelBridge. Run prompts for
 * scope, CollectConversionRows classifies each entity into a ConversionRow, and ConversionForm
 * receives the rows. ConvertRow creates a destination, saves a registry record that links source
 * and destination, tags both entities and hides the source. ApplyRows and RestoreRows then switch
 * visibility between the two. Every call reads the registry fresh from the database, and a row's
 * Request.SourceKey is the key that ties it to its registry record.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Licensing;
using Stairs;
using UiText;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SelleTra
{
    /// <summary>
    /// Command class with static helpers; it keeps no instance state, so each command run starts
    /// from the current drawing database.
    /// </summary>
    public sealed class AdvanceSteelConverter
    {
        [CommandMethod("JSDASCONVERT")]
        public void Run()
        {
            // Without a valid license the command ends silently, before any prompt.
            if (!LicenseManager.CheckLicense()) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            try
            {
                // AllowNone lets the user press Enter, which takes the default keyword instead of
                // cancelling.
                var option = new PromptKeywordOptions(StringTable.GetString818(), StringTable.GetString819())
                {
                    Keywords = { Default = StringTable.GetString745() },
                    AllowNone = true
                };
                var result = doc.Editor.GetKeywords(option);
                // Only Cancel ends the command here; Enter or any keyword goes on.
                if (result.Status == PromptStatus.Cancel) return;
                // A null set means "no explicit selection" and is passed on as such to
                // CollectConversionRows.
                HashSet<ObjectId> requested = null;
                // Only this one keyword leads to an object pick; every other answer scans the
                // whole model space.
                if (result.StringResult == StringTable.GetString820())
                {
                    var sel = doc.Editor.GetSelection();
                    // A cancelled or empty pick ends the command without a message.
                    if (sel.Status != PromptStatus.OK) return;
                    requested = new HashSet<ObjectId>(sel.Value.GetObjectIds());
                }
                var rows = CollectConversionRows(doc.Database, requested);
                if (rows.Count == 0)
                {
                    doc.Editor.WriteMessage(StringTable.GetString821());
                    return;
                }
                // The using block disposes the form once the modal dialog closes.
                using (var window = new ConversionForm(rows))
                {
                    Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(window);
                }
            }
            catch (System.Exception exception)
            {
                // The full exception text, including the stack trace, goes to the command line,
                // while the alert shows only the message.
                doc.Editor.WriteMessage(StringTable.GetString822() + exception);
                Application.ShowAlertDialog(exception.Message);
            }
        }

        /// <summary>
        /// Finds the identifier of the source an entity came from by trying, in order: live part
        /// data; a persisted record key that the dictionary confirms; workflow data; three
        /// persisted XML entries. If none of them applies, it returns a fallback constant.
        /// </summary>
        private static string SourceKey(Transaction transaction, Entity entity,
                                        Dictionary<string, XElement> registry)
        {
            var live = LiveParts.Data(transaction, entity);
            // Live data is taken as is, with no handle check, and can yield null if the attribute
            // is missing.
            if (live != null) return (string)live.Attribute(StringTable.GetString823());
            var recordKey = Persistence.Get(transaction, entity, StringTable.GetCachedString523());
            // A stored key counts only when the matching dictionary entry lists this entity's
            // handle among its child rows, so a key copied onto another entity falls through.
            if (recordKey != null && registry.TryGetValue(recordKey, out var record) &&
                record.Element(StringTable.GetString61()).Elements()
                      .Any(row => row.Value == entity.Handle.ToString()))
            {
                return recordKey;
            }

            var workflow = Workflow.Data(transaction, entity);
            if (workflow != null && workflow.Element(StringTable.GetString61()).Elements()
                   .Any(part => part.Value == entity.Handle.ToString()))
            {
                return (string)workflow.Attribute(StringTable.GetString33());
            }

            // Each persisted entry is parsed as XML and used only if its child list contains this
            // entity's handle; the first match in array order wins.
            foreach (var name in new[] { StringTable.GetString69(), StringTable.GetCachedString387(), StringTable.GetString824() })
            {
                var text = Persistence.Get(transaction, entity, name);
                if (text == null) continue;
                var element = XElement.Parse(text);
                if (element.Element(StringTable.GetString61()).Elements()
                     .Any(row => row.Value == entity.Handle.ToString()))
                {
                    return (string)element.Attribute(StringTable.GetString33());
                }
            }

            // The fallback value is compared later to build a handle-based key and to leave the
            // row unselected by default.
            return StringTable.GetString825();
        }

        /// <summary>
        /// Returns one row per eligible model-space entity, in database iteration order; requested
        /// limits which rows are returned but not how ordinals are counted.
        /// </summary>
        internal static List<ConversionRow> CollectConversionRows(Database database,
                                                                  HashSet<ObjectId> requested)
        {
            var rows = new List<ConversionRow>();
            var registry = AdvanceConversionRegistry.Read(database);
            // Counts entities per baseSource so that each one gets a running ordinal.
            var serials = new Dictionary<string, int>();
            // Keyed by an id attribute; ToDictionary throws if two records share one, and Run
            // reports that exception.
            var destinations = LiveRecords.Read(database, StringTable.GetCachedString524())
                .ToDictionary(record => (string)record.Attribute(StringTable.GetString33()));
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                var model = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace],
                    OpenMode.ForRead);
                foreach (ObjectId objectId in model)
                {
                    if (transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity) continue;
                    // An entity is kept if its type and layer match the plate suffix rule, or if
                    // it is an explicitly selected block reference. A selected solid on a
                    // non-matching layer is therefore still skipped.
                    if (!PlateFitter.MatchesSuffix(entity is Solid3d, entity is BlockReference, entity.Layer) &&
                        (requested == null || !requested.Contains(objectId) ||
                         entity is not BlockReference)) continue;
                    // Block references whose solids cannot be extracted are skipped; the solids
                    // extracted here only probe the block and are disposed at once.
                    if (entity is BlockReference)
                    {
                        try
                        {
                            foreach (var blockSolid in AdvanceConversionGeometry.Solids(entity))
                                blockSolid.Dispose();
                        }
                        catch (System.Exception)
                        {
                            continue;
                        }
                    }
                    // ConvertRow writes this entry on every created destination, so destinations
                    // from earlier conversions never show up as rows.
                    if (Persistence.Get(transaction, entity, StringTable.GetString826()) != null) continue;

                    // The dictionary passed here is the destination list, not the conversion
                    // registry.
                    var source = SourceKey(transaction, entity, destinations);
                    var baseSource = source +
                        StringTable.GetString827() + entity.Layer;
                    // The ordinal is taken before the selection filter below, so numbering does
                    // not depend on the pick: three entities sharing one baseSource get 0, 1 and
                    // 2, and selecting only the third still gives it 2.
                    var ordinal = serials.ContainsKey(baseSource) ? serials[baseSource] : 0;
                    serials[baseSource] = ordinal + 1;
                    if (requested != null && !requested.Contains(objectId)) continue;
                    var current = LiveParts.Data(transaction, entity);
                    // Key precedence: the live data attribute if present; else, for an unknown
                    // source, a prefix plus the handle; else baseSource, separator and ordinal.
                    var sourceKey = current == null
                        ? source == StringTable.GetString825()
                            ? StringTable.GetString828() + entity.Handle
                            : baseSource + StringTable.GetString827() + ordinal
                        : (string)current.Attribute(StringTable.GetString17());
                    // The layer sets the default category, but a category that ConvertRow
                    // persisted on the entity takes precedence.
                    var category = PlateFitter.ClassifyCategory(entity.Layer);
                    var categoryText = Persistence.Get(transaction, entity, StringTable.GetString829());
                    if (categoryText != null)
                        category = (string)XElement.Parse(categoryText).Attribute(StringTable.GetString734()) ?? category;
                    var request = new AdvanceConversionRequest
                    {
                        SourceHandle = entity.Handle.ToString(),
                        SourceKey = sourceKey,
                        Category = category,
                        Layer = entity.Layer
                    };
                    var platelike = false;
                    var pulled = false;
                    var shapes = AdvanceConversionGeometry.Solids(entity);
                    try
                    {
                        // Recognition runs only when the entity yields exactly one solid;
                        // multi-solid entities stay non-plate, with no beam or fold.
                        if (shapes.Count == 1)
                        {
                            var shape = shapes[0];
                            // The second plate test runs only if the first fails.
                            platelike = AdvancePlateGeometry.Recognise(shape, request) ||
                                        AdvanceConversionGeometry.Plate(shape, request);
                            pulled = SolidGeometry.HasCurvedEdges(shape);
                            // Two categories force the Z axis. Otherwise live data supplies the X
                            // and Y components, defaulting to 1 and 0 (the X axis), and without
                            // live data the axis is null.
                            Vector3d? axis = category == StringTable.GetCachedString557() || category == StringTable.GetString803()
                                ? Vector3d.ZAxis
                                : current == null ? (Vector3d?)null
                                : new Vector3d(Workflow.ReadDouble(current, StringTable.GetString830(), 1.0),
                                               Workflow.ReadDouble(current, StringTable.GetString831(), 0.0), 0.0);
                            request.Beam = AdvanceBeamGeometry.Recognise(shape, axis);
                            // A fold is tried only when neither a plate nor a beam was found and
                            // the category is one of four.
                            if (!platelike && request.Beam == null && (category == StringTable.GetString806() ||
                                category == StringTable.GetString805() || category == StringTable.GetString809() ||
                                category == StringTable.GetString813()))
                            {
                                request.Folded = AdvanceFoldGeometry.Recognise(shape);
                            }
                        }
                    }
                    finally
                    {
                        // Shapes are disposed even if recognition throws.
                        foreach (var solid in shapes) solid.Dispose();
                    }
                    // A recognised beam is preferred for the listed categories, for categories
                    // ending in the suffix, or whenever the shape is not plate-like. For example,
                    // a beam that is also plate-like in an unlisted category is not preferred.
                    request.PreferBeam = request.Beam != null &&
                        (category == StringTable.GetString782() || category.EndsWith(StringTable.GetString832()) ||
                         category == StringTable.GetCachedString554() || category == StringTable.GetCachedString557() ||
                         category == StringTable.GetString803() || !platelike);
                    var hasNative = platelike || request.Beam != null || request.Folded != null;
                    request.Target = PartTargets.ChooseTargetName(category, hasNative, pulled);
                    // record can be non-null while has is false, when the destination no longer
                    // exists; the branch further down relies on this.
                    var has = registry.TryGetValue(sourceKey, out var record) &&
                              AdvanceConversionRegistry.DestinationExists(database, record);
                    // Status precedence: fold with its formatted radius, then preferred beam, then
                    // plate (noting a beam if one was found), then a message based on the target.
                    var status = request.Folded != null
                        ? StringTable.GetString838() + request.Folded.Radius.ToString(StringTable.GetCachedString521()) + StringTable.GetString347()
                        : request.PreferBeam
                            ? StringTable.GetString837() + request.Beam.Description
                            : platelike
                                ? StringTable.GetString835() + (request.Beam != null ? StringTable.GetString836() : StringTable.GetString8())
                                : request.Target == StringTable.GetString784() ? StringTable.GetString834() : StringTable.GetString833();
                    if (has)
                    {
                        // For an existing conversion, the stored state or target replaces the
                        // computed target.
                        request.Target = (string)record.Attribute(StringTable.GetString739()) == StringTable.GetString742()
                            ? StringTable.GetString774()
                            : (string)record.Attribute(StringTable.GetString735()) ?? request.Target;
                    }

                    if (has)
                    {
                        // Compares a stored record attribute with the entity's current fingerprint
                        // to choose between two statuses.
                        status = (string)record.Attribute(StringTable.GetString738()) == AdvanceConversionGeometry.Fingerprint(entity)
                            ? StringTable.GetString840()
                            : StringTable.GetString839();
                    }
                    else if (record != null)
                    {
                        // The record exists but its destination is gone.
                        status = StringTable.GetString841();
                    }
                    rows.Add(new ConversionRow
                    {
                        Id = objectId,
                        Request = request,
                        Use = !has && request.Target != StringTable.GetString774() &&
                              (source != StringTable.GetString825() || requested != null),
                        Native = hasNative,
                        Status = status,
                        Current = has && (string)record.Attribute(StringTable.GetString739()) != StringTable.GetString742()
                            ? StringTable.GetString775()
                            : StringTable.GetString774()
                    });
                }
                // Commit ends the read-only transaction normally.
                transaction.Commit();
            }

            return rows;
        }

        internal static IAdvanceSteelBridge GetBridge()
        {
            return BridgeLoader.CreateBridge();
        }

        /// <summary>
        /// Copies the entity's solids into a new uniquely named block and centres them on the
        /// midpoint of the extents; the block name and origin are stored on the request for the
        /// bridge. Extents from (0,0,0) to (10,4,2) give origin (5,2,1), and the solids move by
        /// (-5,-2,-1).
        /// </summary>
        private static void CreateBlock(Database database, AdvanceConversionRequest request)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var entity = (Entity)transaction.GetObject(LiveRecords.Resolve(database, request.SourceHandle), OpenMode.ForRead);
                var extents = entity.GeometricExtents;
                request.SpecialOrigin = extents.MinPoint + (extents.MaxPoint - extents.MinPoint) / 2d;
                var shapes = AdvanceConversionGeometry.Solids(entity);
                try
                {
                    var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForWrite);
                    request.BlockName = StringTable.GetString842() + System.Guid.NewGuid().ToString(StringTable.GetString64());
                    var block = new BlockTableRecord { Name = request.BlockName };
                    blockTable.Add(block);
                    transaction.AddNewlyCreatedDBObject(block, true);
                    foreach (var solid in shapes)
                    {
                        // Moving by origin minus centre places the extents midpoint at the block's
                        // base point.
                        solid.TransformBy(Matrix3d.Displacement(Point3d.Origin - request.SpecialOrigin));
                        solid.Layer = StringTable.GetString47();
                        solid.Visible = true;
                        block.AppendEntity(solid);
                        transaction.AddNewlyCreatedDBObject(solid, true);
                    }
                    transaction.Commit();
                }
                finally
                {
                    foreach (var solid in shapes)
                    {
                        // Solids that were appended belong to the database; only those never
                        // added, because of an earlier failure, are disposed here.
                        if (solid.ObjectId.IsNull && !solid.IsDisposed) solid.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Erases the block definition only if no references point to it; an empty or null name
        /// does nothing.
        /// </summary>
        private static void PurgeBlock(Database database, string blockName)
        {
            if (string.IsNullOrEmpty(blockName)) return;
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                if (blockTable.Has(blockName))
                {
                    var block = (BlockTableRecord)transaction.GetObject(blockTable[blockName], OpenMode.ForRead);
                    if (block.GetBlockReferenceIds(true, false).Count == 0)
                    {
                        block.UpgradeOpen();
                        block.Erase();
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Converts one row and returns a status message; it throws on conflict, mismatch or
        /// failure, after undoing what it created.
        /// </summary>
        internal static string ConvertRow(ConversionRow row, IAdvanceSteelBridge bridge)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var request = row.Request;
            // The skip target creates nothing and only restores the source's visibility.
            if (request.Target == StringTable.GetString774())
            {
                ApplyRows(new[] { row }, false);
                return StringTable.GetString843();
            }
            var registry = AdvanceConversionRegistry.Read(db);
            // If a live destination already exists, its stored target must match. The single
            // exception is when the request asks for one particular target and the stored one is
            // not the block target; a match only switches visibility to the destination.
            if (registry.TryGetValue(request.SourceKey, out var existing) &&
                AdvanceConversionRegistry.DestinationExists(db, existing))
            {
                var target = (string)existing.Attribute(StringTable.GetString735());
                if (request.Target != target &&
                    (request.Target != StringTable.GetString783() || target == StringTable.GetString784()))
                {
                    throw new System.InvalidOperationException(StringTable.GetString844() +
                        target + StringTable.GetString845());
                }
                ApplyRows(new[] { row }, true);
                return StringTable.GetString846() + target + StringTable.GetString847();
            }
            // The target must agree with the recognised beam, plate or fold geometry.
            if (!PartTargets.IsTargetMatch(request.Target, request.Beam != null,
                                           request.PlateMiddle != null,
                                           request.Folded != null)) throw new System.ArgumentException(StringTable.GetString848());
            string destination = null;
            // The whole conversion runs with live updates suspended.
            LiveEngine.WithoutUpdates(() =>
            {
                try
                {
                    // Only the block target needs a temporary block; its name is recorded so the
                    // catch branch can purge it.
                    if (request.Target == StringTable.GetString784()) CreateBlock(db, request);
                    using (var transaction = db.TransactionManager.StartTransaction())
                    {
                        // The category layer is ensured and committed in its own transaction
                        // before the bridge runs; spaces and slashes become hyphens, so "A B/C"
                        // turns into "A-B-C".
                        Persistence.Layer(db, transaction, StringTable.GetString4270() +
                            request.Category.Replace(' ', '-').Replace('/', '-'), false);
                        transaction.Commit();
                    }
                    destination = bridge.Convert(request);
                    using (var transaction = db.TransactionManager.StartTransaction())
                    {
                        var id = LiveRecords.Resolve(db, destination);
                        // The handle returned by the bridge must resolve to a live object, or the
                        // work is rolled back.
                        if (id.IsNull || !id.IsValid || id.IsErased) throw new System.InvalidOperationException(StringTable.GetString4271());
                        // Opening with forceOpenOnLockedLayer true lets entities on locked layers
                        // be changed.
                        var source = (Entity)transaction.GetObject(row.Id, OpenMode.ForWrite, false, true);
                        var record = AdvanceConversionRegistry.Record(request, destination,
                            AdvanceConversionGeometry.Fingerprint(source));
                        LiveRecords.Save(db, transaction, StringTable.GetString730(), record);
                        // The category and key written here are what CollectConversionRows reads
                        // back on later scans.
                        Persistence.Set(transaction, source, StringTable.GetString829(),
                            new XElement(StringTable.GetString4272(),
                                new XAttribute(StringTable.GetString734(), request.Category),
                                new XAttribute(StringTable.GetString4273(), request.SourceKey))
                                .ToString(SaveOptions.DisableFormatting));
                        source.Visible = false;
                        var created = (Entity)transaction.GetObject(id, OpenMode.ForWrite, false, true);
                        // This tag makes later scans skip the destination.
                        Persistence.Set(transaction, created, StringTable.GetString826(),
                            record.ToString(SaveOptions.DisableFormatting));
                        transaction.Commit();
                    }
                }
                catch
                {
                    // On any failure a created destination is deleted, with errors only logged,
                    // and the block is purged with errors ignored. The exception is then rethrown,
                    // and the open transaction is aborted when it is disposed.
                    if (destination != null)
                    {
                        try { bridge.DeleteCreated(destination); }
                        catch (System.Exception exception)
                        {
                            doc.Editor.WriteMessage(StringTable.GetString4274() + destination + StringTable.GetCachedString678() + exception.Message);
                        }
                    }
                    try { PurgeBlock(db, request.BlockName); }
                    catch (System.Exception) { }
                    throw;
                }
            });
            return StringTable.GetString849() + request.Target + StringTable.GetString723() + destination + StringTable.GetString850();
        }

        /// <summary>
        /// Shows sources again and hides their destinations.
        /// </summary>
        internal static void RestoreRows(IEnumerable<ConversionRow> rows)
        {
            ApplyRows(rows, false);
        }

        /// <summary>
        /// Processes all rows in one transaction. Any exception aborts the whole batch, and advance
        /// true requires a live destination for every row.
        /// </summary>
        internal static void ApplyRows(IEnumerable<ConversionRow> rows, bool advance)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            LiveEngine.WithoutUpdates(() =>
            {
                var registry = AdvanceConversionRegistry.Read(doc.Database);
                using (var transaction = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (var row in rows)
                    {
                        var has = registry.TryGetValue(row.Request.SourceKey, out var record) &&
                                  AdvanceConversionRegistry.DestinationExists(doc.Database, record);
                        if (advance && !has) throw new System.ArgumentException(StringTable.GetString4275() +
                            row.Request.SourceHandle + StringTable.GetString4276());
                        var sourceId = row.Id;
                        // The source handle stored in the record wins over row.Id when it
                        // resolves; resolution errors are ignored.
                        if (record != null)
                        {
                            try
                            {
                                var live = LiveRecords.Resolve(doc.Database, (string)record.Attribute(StringTable.GetString733()));
                                if (!live.IsNull && live.IsValid && !live.IsErased) sourceId = live;
                            }
                            catch (System.Exception) { }
                        }
                        if (sourceId.IsNull || sourceId.IsErased) throw new System.ArgumentException(StringTable.GetString4277());
                        var source = (Entity)transaction.GetObject(sourceId, OpenMode.ForWrite, false, true);
                        // The source and destination visibility are always set opposite to each
                        // other.
                        source.Visible = !advance;
                        if (has)
                        {
                            var created = transaction.GetObject(LiveRecords.Resolve(doc.Database,
                                    (string)record.Attribute(StringTable.GetString731())), OpenMode.ForWrite, false, true) as Entity;
                            if (created == null) throw new System.ArgumentException(StringTable.GetString4278());
                            created.Visible = advance;
                            // The state is saved in two record attributes, which
                            // CollectConversionRows reads back.
                            record.SetAttributeValue(StringTable.GetString739(), advance);
                            record.SetAttributeValue(StringTable.GetString4279(), advance);
                            LiveRecords.Save(doc.Database, transaction, StringTable.GetString730(), record);
                        }
                    }
                    transaction.Commit();
                }
            });
            // Regen makes the visibility changes appear.
            doc.Editor.Regen();
        }

        /// <summary>
        /// One dialog row: Use is the preselection, Native means some geometry was recognised, and
        /// Current holds one of two values depending on the saved state.
        /// </summary>
        internal sealed class ConversionRow
        {
            internal ObjectId Id;
            internal AdvanceConversionRequest Request;
            internal bool Use;
            internal bool Native;
            internal string Status;
            internal string Current;
        }
    }
}
