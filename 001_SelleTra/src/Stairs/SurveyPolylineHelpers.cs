/*
 * Stores live survey stair plans in the drawing and re-emits them when their source polylines
 * change. Plans are saved only when their model has live sources. Refreshing reads every stored
 * plan and drops any plan whose emitted entities no longer carry its tag, that lacks live sources,
 * that matches none of the selected sources unless selection is ignored, or whose sources fail to
 * refresh. Each surviving plan has its settings rebuilt from XML and is emitted again at its
 * stored origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using TelsaNia;
using SelleTra;
using UiText;

namespace Stairs
{
    static class SurveyPolylineHelpers
    {
        internal const string Store = "WELROZOLiveSurveySources";
        internal const string SourceTag = "WELROZOLiveSurveyTread";
        internal const string PlanTag = "WELROZOLiveStairPlanSettings";
        internal const string SourceLayer = "JSDLIVE-SURVEY-SOURCES";

        /// <summary>
        /// Adds elevation, closed flag and normal to the base signature, using invariant culture,
        /// so a change in any of them changes the string.
        /// </summary>
        internal static string PolylineSignature(Polyline pl)
        {
            return LivePitch.Signature(pl) +
                "|Z=" + pl.Elevation.ToString(StringTable.GetCachedString707(), System.Globalization.CultureInfo.InvariantCulture) +
                "|C=" + pl.Closed +
                "|N=" + pl.Normal.X.ToString(StringTable.GetCachedString707(), System.Globalization.CultureInfo.InvariantCulture) +
                "," + pl.Normal.Y.ToString(StringTable.GetCachedString707(), System.Globalization.CultureInfo.InvariantCulture) +
                "," + pl.Normal.Z.ToString(StringTable.GetCachedString707(), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns 1 for counter-clockwise, -1 for clockwise and 0 for zero net area, arcs
        /// included.
        /// </summary>
        internal static int GetWindingDirection(Polyline pl)
        {
            var ix = Enumerable.Range(0, pl.NumberOfVertices).ToArray();
            double s = PolylineGeometry.ComputeBulgedArea(ix.Select(i => pl.GetPoint3dAt(i).X).ToArray(),
                ix.Select(i => pl.GetPoint3dAt(i).Y).ToArray(), ix.Select(i => pl.GetBulgeAt(i)).ToArray());
            return Math.Sign(s);
        }

        internal static bool IsSystemFlagSet()
        {
            // Any failure here, such as an unknown variable, falls through to the second check.
            try { if (Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("STAIRSMSPACE"))
                != 0) return true; } catch {}
            try { return !string.IsNullOrEmpty(Convert.ToString(
                Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("STAIRSMODELSPACE"))); }
            catch { return false; }
        }

        internal static void SaveLiveRecord(Database db, Transaction tr, XElement plan, StairModel live)
        {
            if (live == null || !live.HasLiveSources) return;
            LiveRecords.Save(db, tr, Store, plan);
        }

        /// <summary>
        /// True when at least one resolvable, unerased entity listed under Results carries a plan
        /// tag whose Id equals this plan's Id.
        /// </summary>
        static bool CurrentPlanStillHasResults(Database db, Transaction tr, XElement plan)
        {
            foreach (var token in plan.Element("Results").Elements("Entity"))
            {
                ObjectId id;
                // Handles that no longer resolve are skipped rather than failing the whole check.
                try { id = LiveRecords.Resolve(db, token.Value); }
                catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                if (id.IsNull || !id.IsValid || id.IsErased) continue;
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent == null) continue;
                var tag = Persistence.Get(tr, ent, PlanTag);
                if (tag == null) continue;
                if ((string)XElement.Parse(tag).Attribute("Id") == (string)plan.Attribute("Id")) return true;
            }
            return false;
        }

        /// <summary>
        /// A selected object counts when its own handle or its owner's handle is among the model's
        /// source names; erased objects may still be opened here.
        /// </summary>
        static bool TrackSelectionContainsSources(Database db, Transaction tr, StairModel live, ObjectId[] sel)
        {
            var wanted = live.GetSourceNames();
            foreach (var id in sel)
            {
                if (id.IsNull || !id.IsValid) continue;
                try
                {
                    var obj = tr.GetObject(id, OpenMode.ForRead, true);
                    if (wanted.Contains(obj.Handle.ToString())) return true;
                    if (!obj.OwnerId.IsNull && wanted.Contains(obj.OwnerId.Handle.ToString())) return true;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { }
            }
            return false;
        }

        /// <summary>
        /// Returns the Id attributes of the plans that were re-emitted, not entity handles.
        /// </summary>
        internal static HashSet<string> CollectEmittedHandles(Database db, Transaction tr, ObjectId[] sel, bool ignoreSelection)
        {
            var refreshed = new HashSet<string>();
            foreach (var plan in LiveRecords.Read(db, Store))
            {
                if (!CurrentPlanStillHasResults(db, tr, plan)) continue;
                var live = StairModel.FromXml(plan.Element("LiveWorkflow"));
                if (live == null || !live.HasLiveSources) continue;
                if (!ignoreSelection && !TrackSelectionContainsSources(db, tr, live, sel)) continue;
                // Sources must refresh successfully before emitting; plans whose refresh fails are
                // left as they are.
                if (!live.RefreshSources(db, tr)) continue;

                var s = new Settings();
                // Each public Settings field takes the attribute of the same name, converted with
                // invariant culture; fields without an attribute keep their defaults.
                foreach (var field in typeof(Settings).GetFields())
                {
                    var attr = plan.Element("Settings").Attribute(field.Name);
                    if (attr != null) field.SetValue(s, Convert.ChangeType(attr.Value, field.FieldType, System.Globalization.CultureInfo.InvariantCulture));
                }
                // Height becomes the computed top minus the base, so a top of 3000 and a base of
                // 200 give 2800.
                if (s.IncludeFFLTread && live.HasLevels) s.Height = live.ComputeTopHeight(s) - s.Base;
                // A missing Ox, Oy or Oz places the origin coordinate at 0.
                StairCommands.EmitSurvey(s, new Point3d(
                    Workflow.ReadDouble(plan, "Ox", 0), Workflow.ReadDouble(plan, "Oy", 0), Workflow.ReadDouble(plan, "Oz", 0)),
                    plan, live, true);
                refreshed.Add((string)plan.Attribute("Id"));
            }
            return refreshed;
        }
    }
}
