/*
 * Runs the console host on the built plug-in assembly, feeding it four command lines from a
 * StringReader and reading the transcript back from a StringWriter.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class HostTests
    {
        // The README's run: the host loads the built plug-in, starts it, registers its commands and runs what it reads.
        [Fact]
        public void HostStartsThePluginAndRunsCommandsUpToTheirLicenceCheck()
        {
            var output = new StringWriter();
            int code = AcadHost.Program.Run(typeof(SelleTra.LiveEngine).Assembly.Location,
                new StringReader("JSDLIVESTATUS\njsdlivepause\nJSDLAYERSETUP\nNOSUCHCOMMAND\n"), output);
            // Splitting on the prompt gives the start-up text followed by one piece per command,
            // so four commands make five pieces.
            string[] runs = output.ToString().Split(new[] { "Command: " }, StringSplitOptions.None);
            Assert.Equal(0, code);
            Assert.Contains("65 commands registered from SelleTra.", runs[0]);
            Assert.Equal(5, runs.Length);
            // The three plug-in commands, one typed in lower case, each stop at the licence check.
            Assert.All(runs.Skip(1).Take(3), run => Assert.Contains("Not licensed", run));
            Assert.StartsWith("NOSUCHCOMMAND" + Environment.NewLine + "Unknown command \"NOSUCHCOMMAND\".", runs[4]);
            Assert.Contains("The drawing holds 0 entities:", runs[4]);
        }
    }
}
