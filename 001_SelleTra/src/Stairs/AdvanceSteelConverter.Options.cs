/*
 * Reports whether a solid has any edge that is not a straight line by walking the edges of its
 * boundary representation. The first non-linear edge ends the walk with true. An external curve is
 * judged by its native curve, and any exception gives false, the same answer as for a solid with
 * only straight edges.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.BoundaryRepresentation;
using SelleTra;
using UiText;

namespace Stairs
{
    internal static class SolidGeometry
    {
        /// <summary>Returns true when any edge of the solid is not a straight line.</summary>
        internal static bool HasCurvedEdges(Solid3d solid)
        {
            try
            {
                using (Brep brep = new Brep((Entity)solid))
                {
                    foreach (Autodesk.AutoCAD.BoundaryRepresentation.Edge edge in brep.Edges)
                    {
                        // Each edge, and each curve below, is disposed when its block ends,
                        // including on an early return.
                        using (edge)
                        {
                            using (Curve3d curve = edge.Curve)
                            {
                                // An external curve wraps another curve, so the LinearEntity3d
                                // test is made on the native curve it holds.
                                if (curve is ExternalCurve3d ExternalCurve3d)
                                {
                                    using (Curve3d native = ExternalCurve3d.NativeCurve)
                                    {
                                        if (!(native is LinearEntity3d)) return true;
                                    }
                                }
                                else if (!(curve is LinearEntity3d)) return true;
                            }
                        }
                    }
                }
                return false;
            }
            catch { return false; }
        }
    }
}
