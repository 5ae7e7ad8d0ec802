/*
 * Runs the Example program as a separate dotnet process in a fresh working folder, pipes console
 * commands into its standard input and checks its output and the capture file it writes. This
 * checks the plugin as a user would start it, not inside the test process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        /// <summary>The example as a user runs it: a fresh folder, console lines piped in.</summary>
        [Fact]
        public void StartLoadsThePluginBuildsItsPiecesAndRunsPipedCommands()
        {
            // tests/bin/<configuration>/net10.0 -> example/bin/<configuration>/net10.0
            DirectoryInfo bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // Four levels up from the test's bin folder, then example/bin with the same
            // configuration and target framework folder names.
            string exampleDll = Path.Combine(bin.Parent.Parent.Parent.Parent.FullName, "example", "bin", bin.Parent.Name, bin.Name, "Example.dll");
            // The working folder is new, so the BepInEx folders and the config are created under
            // it.
            string cwd = Content.TempDir();
            var start = new ProcessStartInfo("dotnet", "\"" + exampleDll + "\"")
            {
                WorkingDirectory = cwd, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process p = Process.Start(start))
            {
                // Two walls 2 m apart, then a capture of the pair.
                p.StandardInput.Write("spawn VRH_rh_wall 0 0 3\nspawn VRH_rh_wall 2 0 3\nvrh_capture\n");
                // Closing standard input ends the command stream so that the program can finish
                // and exit.
                p.StandardInput.Close();
                // Output is read to its end before waiting, so that a full output pipe cannot
                // block the child process.
                string output = p.StandardOutput.ReadToEnd();
                // Waits up to 60 seconds; the exit code must be 0.
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
                Assert.Contains("[Info   :TelneRex] TelneRex 0.5.25 loaded (pieces folder: ", output);
                Assert.Matches(@"\[Info   :TelneRex\] TelneRex: \d+ pieces built\.", output);
                Match capture = Regex.Match(output, @"vrh_capture: rh_wall \(\w+\) \+ rh_wall \(\w+\), snap gap [\d.]+ mm -> (\S+\.json)");
                Assert.True(capture.Success, output);
                string file = capture.Groups[1].Value;
                // The capture file is written under the working folder's BepInEx/config/TelneRex.
                Assert.StartsWith(Path.Combine(cwd, "BepInEx", "config", "TelneRex"), file);
                string json = File.ReadAllText(file);
                // The file is compact JSON, so each instance appears as "piece":"rh_wall" with no
                // spaces and whole-number positions are written without decimals.
                Assert.Equal(2, Regex.Matches(json, "\"piece\":\"rh_wall\"").Count);
                Assert.Contains("\"position_unity\":[0,0,3]", json);
                Assert.Contains("\"position_unity\":[2,0,3]", json);
            }
        }
    }
}
