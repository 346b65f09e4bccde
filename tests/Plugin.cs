using System.Reflection;

namespace Tests
{
    // The plug-in's own members, reached by name as the program itself joins them (most are internal).
    static class Plugin
    {
        internal static readonly Assembly Assembly = typeof(Licensing.LicenseManager).Assembly;
        internal const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        internal static object Call(string type, string name, params object[] args) => Assembly.GetType(type).GetMethod(name, Any).Invoke(null, args);
    }
}
