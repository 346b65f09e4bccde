// Stand-in for AutoCAD's managed API, namespace Autodesk.AutoCAD.GraphicsInterface: only what the plug-in calls.
// Transient graphics are kept in memory; nothing is drawn on a screen.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>Base of everything that can be drawn (database objects among them).</summary>
    public abstract class Drawable : Autodesk.AutoCAD.Runtime.RXObject
    {
    }

    public enum TransientDrawingMode
    {
        Main,
        DirectShortTerm
    }

    /// <summary>Holds the drawables shown as temporary graphics until they are erased.</summary>
    public sealed class TransientManager
    {
        private readonly List<Drawable> transients = new List<Drawable>();

        public static TransientManager CurrentTransientManager { get; } = new TransientManager();

        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            if (drawable == null || transients.Contains(drawable)) return false;
            transients.Add(drawable);
            return true;
        }

        public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers) => transients.Remove(drawable);
    }

    /// <summary>What a drawable gets when asked to draw itself.</summary>
    public class WorldDraw
    {
        public WorldGeometry Geometry { get; } = new WorldGeometry();
    }

    /// <summary>Records what is drawn, each with the model transform in force at the time.</summary>
    public class WorldGeometry
    {
        private readonly Stack<Matrix3d> transforms = new Stack<Matrix3d>();

        public List<KeyValuePair<Drawable, Matrix3d>> Drawn { get; } = new List<KeyValuePair<Drawable, Matrix3d>>();

        public Matrix3d ModelTransform => transforms.Count == 0 ? Matrix3d.Identity : transforms.Peek();

        public bool PushModelTransform(Matrix3d matrix)
        {
            transforms.Push(ModelTransform * matrix);
            return true;
        }

        public bool PopModelTransform()
        {
            if (transforms.Count == 0) return false;
            transforms.Pop();
            return true;
        }

        public bool Draw(Drawable drawable)
        {
            Drawn.Add(new KeyValuePair<Drawable, Matrix3d>(drawable, ModelTransform));
            return true;
        }
    }
}
