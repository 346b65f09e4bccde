/*
 * Runs one of two install-time checks, chosen by the command-line arguments, and reports the
 * result through the exit code and console text. Verify compares the files under a folder with a
 * SHA-256 manifest embedded in the assembly. Cad checks the file version of a folder's
 * AcCoreMgd.dll. Main turns any exception into its message on standard error and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace MideRo
{
    public static class VerifyPayload
    {
        public static void Verify(string folder)
        {
            // Keys ignore case, so two manifest names that differ only in case make Add throw.
            var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("WELROZO.Setup.Hashes"))
                foreach (XElement e in XElement.Load(s).Elements("File"))
                    hashes.Add((string)e.Attribute("name"), (string)e.Attribute("sha256"));
            if (!Directory.Exists(folder)) throw new IOException("The installation payload is missing.");
            // Together with the per-entry existence check below, a matching recursive count means
            // the folder holds no extra files.
            if (Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length != hashes.Count)
                throw new IOException("The installation payload has missing or unexpected files.");
            foreach (var pair in hashes)
            {
                // Manifest names use '/' separators and are relative to folder.
                string path = Path.Combine(folder, pair.Key.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path)) throw new IOException("Missing installation file: " + pair.Key);
                // Hash bytes become uppercase hex without dashes, for example "AB-01" becomes
                // "AB01", and are compared case-insensitively with the manifest value.
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(path))
                    if (!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), pair.Value, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Installation verification failed: " + pair.Key);
            }
        }

        public static void Cad(string folder)
        {
            string core = Path.Combine(folder, "AcCoreMgd.dll");
            if (!File.Exists(core)) throw new IOException("Choose the AutoCAD 2025-2026 folder containing AcCoreMgd.dll.");
            // A missing FileVersion becomes "", so the regex fails instead of throwing.
            string version = FileVersionInfo.GetVersionInfo(core).FileVersion ?? "";
            if (!Regex.IsMatch(version, @"^25\.[01]\."))
                throw new IOException("This installer requires AutoCAD 2025-2026 (API 25.0 / 25.1). Another AutoCAD version was selected.");
        }

        public static int Main(string[] args)
        {
            try
            {
                // The first argument selects the check and the second is the folder.
                if (args.Length != 2) throw new ArgumentException("Invalid installation check.");
                if (args[0] == "verify") Verify(args[1]);
                else if (args[0] == "cad") Cad(args[1]);
                else throw new ArgumentException("Unknown installation check.");
                // Exit code 0 is returned only when the selected check returns without throwing.
                Console.WriteLine("Verified.");
                return 0;
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }
    }
}
