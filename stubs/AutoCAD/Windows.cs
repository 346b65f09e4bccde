// Stand-in for AutoCAD's managed API, namespace Autodesk.AutoCAD.Windows (AcMgd). The plug-in imports the
// namespace (CleatPanel.cs) but calls nothing in it; this marker only makes the namespace exist.
namespace Autodesk.AutoCAD.Windows
{
    internal static class NamespaceMarker
    {
    }
}
