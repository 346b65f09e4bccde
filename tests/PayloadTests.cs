/*
 * Runs VerifyPayload against the build output folders named in the test assembly's
 * AssemblyMetadata attributes, and against temporary copies each altered in one way. CopyOfPayload
 * copies every file with its relative path, so a copy starts out matching the built payload.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MideRo;
using Xunit;

namespace Tests
{
    public class PayloadTests
    {
        internal static string BuildFolder(string name) =>
            typeof(PayloadTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == name).Value;

        static string CopyOfPayload()
        {
            string copy = Path.Combine(Path.GetTempPath(), "payload-" + Guid.NewGuid().ToString("N"));
            string payload = BuildFolder("PluginOutDir");
            foreach (string file in Directory.GetFiles(payload, "*", SearchOption.AllDirectories))
            {
                // The path below the payload folder is recreated under the copy.
                string target = Path.Combine(copy, file.Substring(payload.Length));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return copy;
        }

        [Fact]
        public void VerifyPassesOnTheBuiltPayloadOnly()
        {
            Assert.Equal(0, VerifyPayload.Main(new[] { "verify", BuildFolder("PluginOutDir") }));
            string extra = CopyOfPayload();
            File.WriteAllText(Path.Combine(extra, "extra.txt"), "x");
            // An added file is reported as unexpected, while an appended byte in an existing file
            // puts that file's name in the failure.
            Assert.Contains("unexpected", Assert.Throws<IOException>(() => VerifyPayload.Verify(extra)).Message);
            string changed = CopyOfPayload();
            File.AppendAllText(Path.Combine(changed, "SelleTra.dll"), "x");
            Assert.Equal("Installation verification failed: SelleTra.dll", Assert.Throws<IOException>(() => VerifyPayload.Verify(changed)).Message);
            // Main turns a failure into exit code 1 instead of letting it escape.
            Assert.Equal(1, VerifyPayload.Main(new[] { "verify", Path.Combine(extra, "missing") }));
        }

        [Fact]
        public void CadAcceptsOnlyAutoCad2025Or2026()
        {
            Assert.Equal(0, VerifyPayload.Main(new[] { "cad", BuildFolder("AcadOutDir") }));
            string other = Path.Combine(Path.GetTempPath(), "acad-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(other);
            // Any assembly copied in under the name AcCoreMgd.dll counts as an AutoCAD of another
            // version.
            File.Copy(typeof(VerifyPayload).Assembly.Location, Path.Combine(other, "AcCoreMgd.dll"));
            Assert.Contains("Another AutoCAD version", Assert.Throws<IOException>(() => VerifyPayload.Cad(other)).Message);
            // The plug-in's own output folder fails the cad check with exit code 1.
            Assert.Equal(1, VerifyPayload.Main(new[] { "cad", BuildFolder("PluginOutDir") }));
        }
    }
}
