/*
 * Tests the secure container path through telbeTix. Requests are passed to it as task files in one
 * fixed machine-wide folder, it answers in task.result, and SecureContainer logs any failure.
 * RunTelbeTix starts telbeTix.exe under mono with HOME and XDG_CONFIG_HOME pointed at a fresh
 * folder, then returns the answer it wrote. telbeTix takes every task file in the shared folder,
 * so these tests sit in a collection that runs alone. A last test checks that
 * ISecureContainersManager refuses with CommonResource.UnsupportedWindows.
 */
using System;
using System.Diagnostics;
using System.IO;
using Gallerel.L10N.StringRepository.Resources.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.SystemManagement;
using Xunit;

namespace Gallerel.Tests
{
    /// <summary>
    /// With DisableParallelization, this collection never runs at the same time as any other
    /// collection, not only apart from its own tests.
    /// </summary>
    [CollectionDefinition("telbeTix task folder", DisableParallelization = true)]
    public class TelbeTixTaskFolder
    {
    }

    /// <summary>
    /// telbeTix takes every task file of the fixed %ProgramData%\Gallerel\bridafen (/usr/share
    /// under Mono), so these tests run alone.
    /// </summary>
    [Collection("telbeTix task folder")]
    public class SecureContainersTests
    {
        /// <summary>
        /// The same folder that tests here write .task files into directly. It is built with a
        /// literal backslash.
        /// </summary>
        private static readonly string TaskFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Gallerel\bridafen";

        // Starts telbeTix as the scheduled task does, with the user folders in home.
        private static string RunTelbeTix(string home)
        {
            // The path to telbeTix.exe beside the test assembly is quoted for mono.
            // UseShellExecute must be false for EnvironmentVariables to be applied.
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telbeTix.exe")}\"") { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            // MONO_IOMAP=all has Mono accept backslashes and letter case that differ from the
            // files on disk.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                // The test fails if telbeTix has not exited within 60 seconds.
                Assert.True(process.WaitForExit(60000));
            }
            // The answer is whatever telbeTix wrote to task.result under home. If it wrote none,
            // the read throws.
            return File.ReadAllText(Path.Combine(home, "task.result"));
        }

        [Fact]
        public void TelbeTixCarriesOutTheRequestSecureContainerWrites()
        {
            var home = TestComponents.NewFolder();
            var appFolder = Path.Combine(home, ".config", "Gallerel", "bridafen");
            Directory.CreateDirectory(appFolder);
            var configuration = TestComponents.Configuration(appFolder);
            // An empty file is enough as the VHD. The test only checks that Wipe leaves it in
            // place.
            var vhd = Path.Combine(home, "SC_7_localhost.vhd");
            File.WriteAllText(vhd, "");
            // The Task Scheduler stand-in, built beside telbeTix.exe, runs telbeTix. Mono looks for it on
            // LD_LIBRARY_PATH, and aborts where it finds none.
            Assert.Contains(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('/'), (Environment.GetEnvironmentVariable("LD_LIBRARY_PATH") ?? "").Split(':'));
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // XDG_CONFIG_HOME is changed for this process only around Wipe. The finally block
            // restores the old value even if Wipe throws.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
            try
            {
                new SecureContainer(TestComponents.Logger(configuration, home), configuration).Wipe(vhd);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdg);
            }

            // No virtdisk.dll here: telbeTix answers an error, which ScheduledTaskWrapper.RunTelbeTix throws and Wipe
            // logs, keeping the VHD.
            Assert.Contains("Error telbeTixs - Detach failed: ", File.ReadAllText(Path.Combine(home, "bridafenLog.log")));
            // Afterwards the request file in the app folder and every .task file in the shared
            // folder are gone, and the VHD remains.
            Assert.False(File.Exists(Path.Combine(appFolder, "task.txt")));
            Assert.Empty(Directory.GetFiles(TaskFolder, "*.task"));
            Assert.True(File.Exists(vhd));
        }

        /// <summary>
        /// Each request is a verb followed by one parameter per line. The counts in the expected
        /// answers match the number of lines, verb included: attach plus a path gives 2, lock alone
        /// gives 1.
        /// </summary>
        [Theory]
        [InlineData("create\nx.vhd\nF:\nF\n7\n0\n", "Error - Create Secure Container Failed: Bitlocker WMI is not available on this system")]
        [InlineData("attach\nx.vhd\n", "Error telbeTixs - wrong number of parameter to OpenAndAttach: 2")]
        [InlineData("lock\n", "Error telbeTixs - wrong number of parameter to lock: 1")]
        public void TelbeTixAnswersAFailedRequestWithAnError(string request, string expected)
        {
            var home = TestComponents.NewFolder();
            Directory.CreateDirectory(TaskFolder);
            // A task file under a random name holds the home folder on its first line, which tells
            // telbeTix where to read task.txt and write task.result.
            File.WriteAllText(Path.Combine(TaskFolder, Guid.NewGuid().ToString("N") + ".task"), home + "\n");
            File.WriteAllText(Path.Combine(home, "task.txt"), request);

            Assert.Equal(expected, RunTelbeTix(home));
        }

        [Fact]
        public void ManagerRefusesASystemWithoutBitLocker()
        {
            var folder = TestComponents.NewFolder();
            var configuration = TestComponents.Configuration(folder);
            var logger = TestComponents.Logger(configuration, folder);
            var signIns = TestComponents.Create<IUsersSignIns>(configuration, logger, Path.Combine(folder, "bridafen.User'sSignIns.rec"));
            var manager = TestComponents.Create<ISecureContainersManager>(logger, configuration, signIns, new TestComponents.Brandable());
            string error = null;
            // The Error handler keeps the last message, which SetSecureContainer raises before it
            // returns false.
            manager.Error += (message, _) => error = message;

            Assert.False(manager.SetSecureContainer());

            // No Windows version to name: the text comes unformatted.
            Assert.Equal(CommonResource.UnsupportedWindows, error);
        }
    }
}
