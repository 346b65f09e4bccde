/*
 * Shows generated geometry following the cursor and records where the user drops it as the set's
 * offset. Place builds and mirrors the entities and hands them to PlacementJig for the drag. It
 * then writes the picked point minus their lower-left corner into the set, and the entities are
 * disposed in every case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using App.FieldReset;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using SelleTra;
using UiText;

namespace Stairs;

internal static class Placer
{
    /// <summary>
    /// Drag a preview of the generated geometry and store the picked offset. Returns false when
    /// the drag is cancelled.
    /// </summary>
    internal static bool Place(Editor ed, Database db, XElement set)
    {
        List<Entity> entities = new();
        try
        {
            // The model is disposed as soon as the geometry is built; an empty result throws
            // before any prompt.
            using (var model = Workflow.ReadModel(db, set)) entities = Workflow.BuildGeometry(db, model, set);
            if (entities.Count == 0) throw new ArgumentException(StringTable.Pj());
            foreach (var e in entities) { e.SetDatabaseDefaults(db); MirrorHelpers.MirrorIfMarked(e, set); }
            // The corner is the minimum X and Y over all entity extents, taken after mirroring, so
            // it belongs to the geometry as shown.
            var lowerLeft = new Point3d(entities.Min(e => e.GeometricExtents.MinPoint.X),
                entities.Min(e => e.GeometricExtents.MinPoint.Y), 0);
            var jig = new PlacementJig(entities, lowerLeft);
            if (ed.Drag(jig).Status != PromptStatus.OK || !jig.HasPoint) return false;
            // The stored offset is the picked point minus that corner; e.g. corner (2, 3) dropped
            // at (10, 5) stores 8 and 2.
            set.SetAttributeValue(StringTable.GetString59(), Arithmetic.Subtract(jig.Point.X, lowerLeft.X));
            set.SetAttributeValue(StringTable.GetString66(), Arithmetic.Subtract(jig.Point.Y, lowerLeft.Y));
            return true;
        }
        finally { foreach (var e in entities) e.Dispose(); }
    }

    /// <summary>Previews the entities moved so their lower left corner follows the cursor.</summary>
    private sealed class PlacementJig : DrawJig
    {
        private readonly List<Entity> entities;
        private readonly Point3d lowerLeft;

        public PlacementJig(List<Entity> entities, Point3d lowerLeft)
        {
            this.entities = entities;
            this.lowerLeft = lowerLeft;
        }

        public Point3d Point { get; private set; }
        public bool HasPoint { get; private set; }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var options = new JigPromptPointOptions(StringTable.apC());
            options.UserInputControls = UserInputControls.Accept3dCoordinates;
            var result = prompts.AcquirePoint(options);
            if (result.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            // Z is flattened to 0, and cursor moves under 1e-8 return NoChange so the preview
            // isn't redrawn.
            var next = new Point3d(result.Value.X, result.Value.Y, 0);
            if (HasPoint && next.DistanceTo(Point) < 1e-8) return SamplerStatus.NoChange;
            Point = next;
            HasPoint = true;
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
        {
            if (!HasPoint || (object?)draw.Geometry == null) return true;
            // The entities themselves are never moved: a displacement from the corner to the
            // cursor is pushed on the model transform and popped in finally to keep the stack
            // balanced.
            var move = Matrix3d.Displacement(Point - lowerLeft);
            draw.Geometry.PushModelTransform(move);
            try
            {
                foreach (var entity in entities) draw.Geometry.Draw(entity);
            }
            finally { draw.Geometry.PopModelTransform(); }
            return true;
        }
    }
}
