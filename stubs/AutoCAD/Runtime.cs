// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime namespace (AcCoreMgd/AcDbMgd): only what the plug-in calls.
namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}
