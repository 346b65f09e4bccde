// Stand-in for AutoCAD's managed API: the view record that Editor.GetCurrentView hands out and SetCurrentView takes
// (namespace Autodesk.AutoCAD.DatabaseServices, AcDbMgd). Only what the plug-in calls.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A view: the target looked at along the view direction, twisted, with its centre and size in view coordinates.</summary>
    public class ViewTableRecord : SymbolTableRecord
    {
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public Point3d Target { get; set; } = Point3d.Origin;
        public double ViewTwist { get; set; }
        public Point2d CenterPoint { get; set; }
        public double Width { get; set; } = 1;
        public double Height { get; set; } = 1;
    }
}
