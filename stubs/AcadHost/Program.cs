// The host example: stands for AutoCAD itself, doing the host's part for the plug-in. It opens a new drawing,
// loads the plug-in, creates and initialises its extension application, registers its commands, then runs one
// command per input line (prompt answers follow on the next lines). At the end of the input it terminates the
// plug-in and lists what the drawing holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: AcadHost.exe PLUGIN.dll");
                return 2;
            }
            return Run(args[0], Console.In, Console.Out);
        }

        public static int Run(string pluginPath, TextReader input, TextWriter output)
        {
            Editor.Input = input;
            Editor.Output = output;
            try
            {
                var document = new Document(new Database(true, false), "Drawing1.dwg");
                Application.DocumentManager.Open(document);
                var plugin = Assembly.LoadFrom(Path.GetFullPath(pluginPath));
                var types = LoadableTypes(plugin);
                var applications = StartApplications(plugin, output);
                var commands = Commands(types);
                output.WriteLine(commands.Count + " commands registered from " + plugin.GetName().Name + ".");
                var instances = new Dictionary<Type, object>();
                Guarded(output, "Idle", Application.RaiseIdle);
                string line;
                while ((line = document.NextSentCommand() ?? input.ReadLine()) != null)
                {
                    string name = line.Trim();
                    if (name.Length == 0) continue;
                    output.WriteLine("Command: " + name);
                    if (commands.TryGetValue(name, out var command)) Execute(document, command.Name, command.Method, instances, output);
                    else output.WriteLine("Unknown command \"" + name + "\".");
                    Guarded(output, "Idle", Application.RaiseIdle);
                }
                foreach (var application in applications) Guarded(output, application.GetType().FullName + ".Terminate", application.Terminate);
                List(document.Database, output);
                return 0;
            }
            finally
            {
                Editor.Input = null;
                Editor.Output = null;
            }
        }

        // Types whose dependencies cannot be loaded here (WPF under Mono) are left out, as the runtime does.
        private static Type[] LoadableTypes(Assembly plugin)
        {
            try { return plugin.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
        }

        // The class named by the assembly's ExtensionApplication attribute.
        private static List<IExtensionApplication> StartApplications(Assembly plugin, TextWriter output)
        {
            var chosen = plugin.GetCustomAttributes(typeof(ExtensionApplicationAttribute), false).Cast<ExtensionApplicationAttribute>().Select(a => a.Type);
            var started = new List<IExtensionApplication>();
            foreach (var type in chosen)
            {
                var application = (IExtensionApplication)Activator.CreateInstance(type);
                started.Add(application);
                Guarded(output, type.FullName + ".Initialize", application.Initialize);
            }
            return started;
        }

        // Global name (typed in any case) to the name as registered and the method.
        private static Dictionary<string, (string Name, MethodInfo Method)> Commands(Type[] types)
        {
            var commands = new Dictionary<string, (string, MethodInfo)>(StringComparer.OrdinalIgnoreCase);
            foreach (var type in types)
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    foreach (CommandMethodAttribute attribute in AttributesOf(method))
                        commands[attribute.GlobalName] = (attribute.GlobalName, method);
            return commands;
        }

        // A method whose signature names a type that cannot be loaded here (WPF under Mono) is no command: commands
        // take nothing and return nothing.
        private static object[] AttributesOf(MethodInfo method)
        {
            try { return method.GetCustomAttributes(typeof(CommandMethodAttribute), false); }
            catch (FileNotFoundException) { return new object[0]; }
            catch (TypeLoadException) { return new object[0]; }
        }

        // One command: the document's command events around the call; instance commands get one object per class.
        private static void Execute(Document document, string name, MethodInfo method, Dictionary<Type, object> instances, TextWriter output)
        {
            Guarded(output, "CommandWillStart", () => document.StartCommand(name));
            bool failed = false;
            try
            {
                object target = null;
                if (!method.IsStatic && !instances.TryGetValue(method.DeclaringType, out target))
                    instances[method.DeclaringType] = target = Activator.CreateInstance(method.DeclaringType);
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                failed = true;
                Report(output, name, e.InnerException);
            }
            catch (System.Exception e)
            {
                failed = true;
                Report(output, name, e);
            }
            Guarded(output, failed ? "CommandFailed" : "CommandEnded", () => document.EndCommand(name, failed));
        }

        // Runs plug-in code the host calls outside a command; an exception is printed and the host goes on.
        private static void Guarded(TextWriter output, string what, Action action)
        {
            try { action(); }
            catch (System.Exception e) { Report(output, what, e); }
        }

        private static void Report(TextWriter output, string where, System.Exception e) =>
            output.WriteLine("Exception in " + where + ": " + e.GetType().FullName + ": " + e.Message);

        private static void List(Database database, TextWriter output)
        {
            var entities = database.Objects.OfType<Entity>().ToArray();
            output.WriteLine("The drawing holds " + entities.Length + " entities:");
            foreach (var entity in entities)
                output.WriteLine(entity.GetType().Name + "\t" + entity.Layer + "\t" + entity.Handle);
        }
    }
}
