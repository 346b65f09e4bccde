// Stand-in for AutoCAD's managed API, namespace Autodesk.AutoCAD.Internal (AcMgd). The plug-in imports the
// namespace (StringerFabricationCommands.Dialogs.cs) but calls nothing in it; this marker only makes the namespace exist.
namespace Autodesk.AutoCAD.Internal
{
    internal static class NamespaceMarker
    {
    }
}
