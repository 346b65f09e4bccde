/*
 * Loads a bridge library that sits beside the executing assembly, creates an instance of a named
 * type from it, and checks that the instance also works as a host. CreateBridge collects candidate
 * host folders from several sources and filters them through
 * PartTargets.EnumerateCandidateDirectories into the shared apiFolders list. ResolveAeccAssemblies
 * is hooked to AssemblyResolve and reads that list to load matching dependencies on demand, so the
 * list must be filled before any resolution happens. Each folder is tried in turn, and if none
 * works, all the collected failures are reported in one exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

using SelleTra;
using UiText;

namespace Stairs
{
    internal static class BridgeLoader
    {
        /// <summary>
        /// Shared between the two methods: CreateBridge clears and refills it on every call, and
        /// the resolve handler searches it in this order.
        /// </summary>
        private static readonly List<string> apiFolders = new List<string>();

        private static Assembly ResolveAeccAssemblies(object sender, ResolveEventArgs args)
        {
            string assemblyName = new AssemblyName(args.Name).Name;
            // Names that match neither the prefix nor the exact name return null, so the runtime
            // goes on with its other handlers and its default probing.
            if (!assemblyName.StartsWith(StringTable.GetString851(), StringComparison.Ordinal) &&
                assemblyName != StringTable.GetString852())
            {
                return null;
            }

            // An assembly whose name is already loaded, compared case-insensitively, is returned
            // as is, so the same name is not loaded a second time from a folder.
            var loaded = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(assembly => string.Equals(assembly.GetName().Name, assemblyName,
                    StringComparison.OrdinalIgnoreCase));
            if (loaded != null)
            {
                return loaded;
            }

            // Folder order sets priority: the first folder that holds the file wins.
            foreach (var folder in apiFolders)
            {
                string fileName = assemblyName + StringTable.GetString853();
                string candidate = Path.Combine(folder, fileName);
                if (File.Exists(candidate))
                {
                    return Assembly.LoadFrom(candidate);
                }
            }

            return null;
        }

        internal static IAdvanceSteelBridge CreateBridge()
        {
            string executingFileLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string bridgeLibraryFile = Path.Combine(executingFileLocation, StringTable.GetString854());
            // Fails early, before any folder probing, when the bridge library is missing.
            if (!File.Exists(bridgeLibraryFile))
            {
                throw new FileNotFoundException(
                    StringTable.GetString855(),
                    bridgeLibraryFile);
            }

            var hostCandidateFolders = new List<string>();
            foreach (var loadedAssembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (loadedAssembly.GetName().Name != StringTable.GetString856())
                {
                    continue;
                }

                // A loaded assembly can lack a usable Location, and the error is swallowed so that
                // the search continues.
                try
                {
                    hostCandidateFolders.Add(Path.GetDirectoryName(loadedAssembly.Location));
                }
                catch (Exception)
                {
                }
            }

            string adapterMarkerFile = Path.Combine(executingFileLocation, StringTable.GetString857());
            if (File.Exists(adapterMarkerFile))
            {
                try
                {
                    // The marker file's trimmed text is taken as one more folder path; a read
                    // error skips it.
                    hostCandidateFolders.Add(File.ReadAllText(adapterMarkerFile).Trim());
                }
                catch (Exception)
                {
                }
            }

            hostCandidateFolders.Add(Path.GetDirectoryName(
                typeof(Entity).Assembly.Location));
            try
            {
                hostCandidateFolders.Add(Path.GetDirectoryName(
                    System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName));
            }
            catch (Exception)
            {
            }
            hostCandidateFolders.Add(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringTable.GetString858(), StringTable.GetString859()));

            apiFolders.Clear();
            apiFolders.AddRange(PartTargets.EnumerateCandidateDirectories(hostCandidateFolders));
            // Removing before adding keeps one registration of the handler even when CreateBridge
            // runs several times.
            AppDomain.CurrentDomain.AssemblyResolve -= ResolveAeccAssemblies;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAeccAssemblies;

            var probeFailures = new List<string>();
            // With no candidate folders the resolver has nothing to search, so the call stops
            // here.
            if (apiFolders.Count == 0)
            {
                throw new InvalidOperationException(
                    StringTable.GetString860());
            }

            // Loops over a copy of the shared list.
            foreach (var folder in apiFolders.ToArray())
            {
                try
                {
                    // The named assembly is loaded from this folder only when no assembly of that
                    // name is loaded yet, so after a successful load, later folders reuse it.
                    if (AppDomain.CurrentDomain.GetAssemblies()
                        .FirstOrDefault(loadedAssembly => loadedAssembly.GetName().Name == StringTable.GetString856()) == null)
                    {
                        Assembly.LoadFrom(Path.Combine(folder, StringTable.GetString861()));
                    }

                    var bridgeAssembly = Assembly.LoadFrom(bridgeLibraryFile);
                    var bridgeType = bridgeAssembly.GetType(
                        StringTable.GetString862(),
                        throwOnError: true);
                    var bridge = (IAdvanceSteelBridge)Activator.CreateInstance(bridgeType);
                    // The instance must implement both interfaces, and ValidateHost may throw;
                    // either failure is caught as a failure of this folder.
                    if (!(bridge is IAdvanceSteelHost host))
                    {
                        throw new InvalidOperationException(StringTable.GetString863());
                    }

                    host.ValidateHost();
                    return bridge;
                }
                catch (Exception loadFailure)
                {
                    // Each entry is the folder, a separator and the innermost exception's message,
                    // while the editor gets the full exception.
                    probeFailures.Add(folder + StringTable.GetCachedString678() + loadFailure.GetBaseException().Message);
                    Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    document?.Editor.WriteMessage(
                        StringTable.GetString864() + folder + StringTable.GetCachedString447() + loadFailure);
                }
            }

            // Distinct folds identical failure lines together before they are joined into the
            // message.
            throw new InvalidOperationException(
                StringTable.GetString865() + string.Join(StringTable.GetCachedString447(), probeFailures.Distinct()) + StringTable.GetString866());
        }
    }
}
