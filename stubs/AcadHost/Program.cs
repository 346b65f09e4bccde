// The host example: stands for AutoCAD itself, doing the host's part for the plug-in.
using System;

namespace AcadHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.Error.WriteLine("usage: AcadHost.exe PLUGIN.dll");
            return args.Length == 1 ? 0 : 2;
        }
    }
}
