// Stand-in for AutoCAD's managed API, namespace Autodesk.AutoCAD.Runtime (AcCoreMgd): the assembly attribute
// that names the plug-in's IExtensionApplication class, which the host creates and initialises.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }
}
