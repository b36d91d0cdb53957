/*
 * Runs the example host as a separate mono process in a temporary folder holding copies of the
 * host, Subassembly.dll and the template, then checks the combined output and exit code. The
 * constructor fills the folder, RunHost drives one run, and Dispose deletes the folder. The tests
 * check three things: every host call reaches a proxy built beside the executable, a built proxy
 * is reused until the template is newer, and a template that fails to compile ends the run.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Subassembly.Tests
{
    /// <summary>
    /// Each test runs the example host in a fresh folder, since a static constructor runs once a
    /// process and reads the template beside the process's executable.
    /// </summary>
    public class HostRunTests : IDisposable
    {
        /// <summary>
        /// Format "N" gives 32 hex digits with no hyphens, so each test instance gets its own
        /// folder name.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public HostRunTests()
        {
            Directory.CreateDirectory(_folder);
            foreach (string file in new string[] { "Host.exe", "Subassembly.dll", "ProxyDllTemplate.tpl" })
            {
                // File.Copy without overwrite would throw on an existing target, which cannot
                // occur in a newly created folder.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(_folder, file));
            }
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private string TemplatePath
        {
            get { return Path.Combine(_folder, "ProxyDllTemplate.tpl"); }
        }

        private string RunHost(string className, out int exitCode)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "Host.exe " + className);
            start.WorkingDirectory = _folder;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            {
                string error = process.StandardError.ReadToEndAsync().Result;
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                // Stdout comes first and stderr is appended, so the exact comparisons below also
                // require stderr to be empty.
                return output + error;
            }
        }

        [Theory]
        [InlineData("BatterTransition", "473773abe113431993703ee7f50d7eae")]
        [InlineData("MIRATOR_Barriers", "ed80bf3875d74556aab6679c254c0f06")]
        [InlineData("MIRATOR_Kerbs", "2a389821366c437db6e760428bd2ea35")]
        [InlineData("MIRATOR_Batters", "c002a838b5064c13879fff00d6435022")]
        public void HostCallsReachTheClassProxy(string className, string xamlId)
        {
            int exitCode;
            string output = RunHost(className, out exitCode);

            string expected = "";
            foreach (string method in new string[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
            {
                // Builds one line per host call, in the host's call order, each ending with the
                // platform newline.
                expected += className + "." + method + " " + xamlId + ".xaml 10.4.524.0" + Environment.NewLine;
            }
            Assert.Equal(expected, output);
            Assert.Equal(0, exitCode);
            // The first run must leave a proxy file named from the id plus "_Proxy.dll" in the
            // working folder.
            Assert.True(File.Exists(Path.Combine(_folder, xamlId + "_Proxy.dll")));

            // A proxy that is already built is loaded without the template.
            File.Delete(TemplatePath);
            Assert.Equal(expected, RunHost(className, out exitCode));
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void ProxyIsRebuiltOnlyWhenTheTemplateIsNewer()
        {
            int exitCode;
            RunHost("BatterTransition", out exitCode);
            string proxyPath = Path.Combine(_folder, "473773abe113431993703ee7f50d7eae_Proxy.dll");
            // Appends " changed" after the placeholder, so output from a rebuilt proxy carries
            // that text.
            File.WriteAllText(TemplatePath, File.ReadAllText(TemplatePath).Replace("%Version_Proxy%", "%Version_Proxy% changed"));
            DateTime time = new DateTime(2026, 1, 1, 12, 0, 0);

            // With equal write times the proxy counts as current, so the edited template is not
            // used.
            File.SetLastWriteTime(proxyPath, time);
            File.SetLastWriteTime(TemplatePath, time);
            Assert.DoesNotContain("changed", RunHost("BatterTransition", out exitCode));

            // One minute newer than the proxy, the template forces a rebuild, and Draw prints the
            // marker.
            File.SetLastWriteTime(TemplatePath, time.AddMinutes(1));
            Assert.Contains("BatterTransition.Draw 473773abe113431993703ee7f50d7eae.xaml 10.4.524.0 changed", RunHost("BatterTransition", out exitCode));
        }

        [Fact]
        public void TemplateThatDoesNotCompileFailsTheRun()
        {
            // The unclosed brace makes the generated source fail to compile.
            File.WriteAllText(TemplatePath, "public class %SubassemblyClassName_Proxy% {");
            int exitCode;
            string output = RunHost("MIRATOR_Kerbs", out exitCode);

            Assert.NotEqual(0, exitCode);
            Assert.Contains("Failed to compile assembly from source!", output);
        }
    }
}
