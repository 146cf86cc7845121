/*
 * Runs kitedrive.exe under mono with a temporary HOME whose configuration names version 9.9, and
 * with a compiled program placed as SyncIt.exe in that version's folder. It then checks the
 * program was run twice with the same arguments, and that the crash log, the restart entry in the
 * main log and the saved BooterPath were all written.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using Microsoft.CSharp;
using Xunit;

namespace Gallerel.Tests
{
    public class KitedriveTests
    {
        // Stands in for SyncIt.exe: records its arguments, asks for a restart the first time and
        // hands back a return value that is no number the second time.
        private const string FakeSyncIt = @"
class P {
    static int Main(string[] args) {
        var runs = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, ""runs.txt"");
        System.IO.File.AppendAllText(runs, string.Join("" "", args) + ""\n"");
        var count = System.IO.File.ReadAllLines(runs).Length;
        System.AppDomain.CurrentDomain.SetData(""return"", count == 1 ? (object)2 : ""not a number"");
        return 0;
    }
}";

        [Fact]
        public void LauncherRestartsSyncItOnTwoAndWritesTheCrashLog()
        {
            var home = TestComponents.NewFolder();
            // Mono places the application-data folder under HOME/.config when XDG_CONFIG_HOME is
            // unset, which is why that variable is removed below.
            var userData = Path.Combine(home, ".config", "Gallerel", "bridafen");
            var versionFolder = Path.Combine(userData, "9.9");
            Directory.CreateDirectory(versionFolder);
            var configuration = TestComponents.Create<Gallerel.Sync.Common.Interfaces.IConfiguration>(
                new TestComponents.Brandable(), Path.Combine(userData, "bridafen.config"));
            configuration.CurrentVersion = "9.9";
            configuration.Save().Wait();
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(versionFolder, "SyncIt.exe") }, FakeSyncIt);
            // If compilation fails, the launcher would find no SyncIt.exe, so the test stops here.
            Assert.Empty(compiled.Errors);

            var kitedrive = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kitedrive.exe");
            var start = new ProcessStartInfo("mono", $"\"{kitedrive}\" -starthidden") { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (var process = Process.Start(start))
            {
                // Waits up to 120 seconds for the launcher to finish.
                Assert.True(process.WaitForExit(120000));
            }

            // Exactly two lines prove one restart after the first run and none after the second,
            // and both runs got the brand name followed by the forwarded flag.
            Assert.Equal(new[] { "bridafen -starthidden", "bridafen -starthidden" }, File.ReadAllLines(Path.Combine(versionFolder, "runs.txt")));
            Assert.Contains("Terminal Error", File.ReadAllText(Path.Combine(userData, "bridafenCrashLog.log")));
            Assert.Contains("Application restart", File.ReadAllText(Path.Combine(userData, "bridafenLog.log")));
            Assert.Equal(kitedrive, TestComponents.Configuration(userData).BooterPath);
        }
    }
}
