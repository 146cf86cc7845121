/*
 * Tests the parts of SyncIt that work without WPF, against the program's static ComponentsFactory,
 * Controller and StateModel. The static constructor points the config folder at a fresh temporary
 * folder. It then loads the component map and touches the logger and sign-ins so their files are
 * written there, and the first test checks for those files. Other tests cover sync-folder choice
 * and reporting, the readiness rule, and message suppression. One test compiles a small program
 * and runs it under mono to check that building only the engine lets the process exit.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using Gallerel.Utilities.Reflection;
using Microsoft.CSharp;
using Syncit;
using Syncit.MessagesQueuing;
using Syncit.Model;
using Xunit;

namespace Gallerel.Tests
{
    /// <summary>
    /// The parts of SyncIt that run without WPF, through the program's own ComponentsFactory.
    /// </summary>
    public class SyncItTests
    {
        /// <summary>
        /// Static field initializers run before the static constructor body, so this folder exists
        /// when the variable is pointed at it.
        /// </summary>
        static readonly string AppData = TestComponents.NewFolder();

        static SyncItTests()
        {
            // SyncIt keeps its files under %AppData%\Gallerel\bridafen: for the factory's
            // configuration, log and sign-ins that is a fresh folder, then the variable is
            // restored (Mono's certificate store is under it too). The map is loaded from the
            // tests' folder (the test host is not SyncIt's entry assembly).
            var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
            ComponentLoader.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Components.xml.dll"));
            // Writing a log entry and saving the sign-ins while the variable points at AppData is
            // what creates the two files asserted in the first test.
            ComponentsFactory.Logger.WriteLine(Gallerel.Sync.Common.Severity.Error, "started");
            ComponentsFactory.UsersSignIns.Save();
            // If the variable was unset, config is null, and setting null removes the variable
            // again.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        }

        [Fact]
        public void FactoryMakesTheComponentsFromTheMap()
        {
            Assert.True(File.Exists(Path.Combine(AppData, "Gallerel", "bridafen", "bridafenLog.log")));
            Assert.True(File.Exists(Path.Combine(AppData, "Gallerel", "bridafen", "bridafen.User'sSignIns.rec")));
            Assert.Equal("Gallerel.Components.Configuration", ComponentsFactory.Configuration.GetType().FullName);
            Assert.Equal("Gallerel.Components.FoldersToSynchronize", ComponentsFactory.FoldersToSync.GetType().FullName);
            Assert.Equal("Gallerel.Components.FileInfoRepository", ComponentsFactory.FileInfoRepository.GetType().FullName);
            Assert.Equal("Gallerel.SystemManagement.SecureContainersManager", ComponentsFactory.SecureContainersManager.GetType().FullName);
        }

        [Fact]
        public void ChosenSyncFolderIsCreatedAndVerified()
        {
            var folder = Path.Combine(TestComponents.NewFolder(), "bridafen");
            var verified = false;
            Action onVerified = () => verified = true;
            // The event is static, so the handler is detached right after the call to keep it off
            // later tests.
            Controller.SyncFolderVerified += onVerified;

            // Only the parent folder exists beforehand, so the Exists check shows that
            // verification creates the chosen folder.
            Controller.VerifySyncFolder(folder);
            Controller.SyncFolderVerified -= onVerified;

            Assert.True(Directory.Exists(folder));
            Assert.True(verified);
            Assert.Equal(folder, StateModel.Instance.SyncFolder);
            Assert.True(StateModel.Instance.IsSyncFolderVerified);
        }

        [Fact]
        public void FirstFolderChangeReportsTheConfiguredFolder()
        {
            var configured = Path.Combine(TestComponents.NewFolder(), "bridafen");
            // This is set before the StateModel is made, so the first change reports the
            // configured folder as the previous one.
            ComponentsFactory.Configuration.SyncFolder = configured;
            var state = new StateModel();
            string oldFolder = null;
            state.SyncFolderUpdated += (previous, chosen) => oldFolder = previous;

            // A different fresh folder, so previous and chosen cannot be equal.
            state.SyncFolder = Path.Combine(TestComponents.NewFolder(), "bridafen");

            Assert.Equal(configured, oldFolder);
        }

        // Makes the engine as SyncIt does (the map, then ComponentsFactory) and ends at once.
        private const string EngineOnly = @"
class P {
    static void Main(string[] args) {
        Gallerel.Utilities.Reflection.ComponentLoader.Load(System.IO.Path.Combine(args[0], ""Components.xml.dll""));
        var factory = System.Reflection.Assembly.LoadFrom(System.IO.Path.Combine(args[0], ""SyncIt.exe"")).GetType(""Syncit.ComponentsFactory"");
        System.Console.Write(factory.GetProperty(""SyncEngine"").GetValue(null));
    }
}";

        [Fact]
        public void ProgramWithTheEngineEndsCleanlyWhenNoFolderWasChosen()
        {
            var home = TestComponents.NewFolder();
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var program = Path.Combine(home, "EngineOnly.exe");
            // Only Gallerel.Utilities.dll is referenced, because SyncIt.exe is reached through
            // reflection at run time.
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(
                new[] { Path.Combine(bin, "Gallerel.Utilities.dll") }, program) { GenerateExecutable = true }, EngineOnly);
            Assert.Empty(compiled.Errors);

            // The second argument becomes args[0], the folder holding the map and SyncIt.exe.
            var start = new ProcessStartInfo("mono", $"\"{program}\" \"{bin}\"") { UseShellExecute = false, RedirectStandardOutput = true };
            // With HOME set to an empty folder and XDG_CONFIG_HOME removed, no sync folder has
            // been chosen in the child process.
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["MONO_PATH"] = bin;
            start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (var process = Process.Start(start))
            {
                // Console.Write prints the engine's ToString, which gives the type's full name
                // unless the type overrides it. Reading all output before waiting keeps a full
                // pipe from stalling the child.
                Assert.Equal("Gallerel.Sync.Engine.SyncEngine", process.StandardOutput.ReadToEnd());
                // WaitForExit returns false after 60000 ms (60 seconds), so a process that never
                // ends fails the test.
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void SyncIsReadyOnlyWhenSignedInEnabledAndVerified()
        {
            // A null SyncFolderMessage means no folder problem, so readiness depends only on
            // SyncEnabled here.
            var state = new StateModel { IsUserAuthorized = true, SyncFolderMessage = null };
            var changes = 0;
            state.SyncEnabledChanged += enabled => changes++;

            state.SyncEnabled = true;
            // Setting the same value again raises no event, which keeps the count at 1.
            state.SyncEnabled = true;
            Assert.Equal(1, changes);
            Assert.True(state.IsReadyToSync);

            // Any folder message makes the state not ready, even while signed in and enabled.
            state.SyncFolderMessage = "missing";
            Assert.False(state.IsReadyToSync);
        }

        [Fact]
        public void SuppressedMessageStaysHiddenUntilItsIntervalPasses()
        {
            var gatekeeper = new MessageGatekeeper(1);
            Assert.True(gatekeeper.CanDisplay("id"));

            gatekeeper.SuppressItem("id");
            Assert.False(gatekeeper.CanDisplay("id"));
            // A zero interval means the suppression has already passed.
            Assert.True(gatekeeper.CanDisplay("id", TimeSpan.Zero));
            Assert.True(gatekeeper.CanDisplay("other"));

            // Clear drops every suppression.
            gatekeeper.Clear();
            Assert.True(gatekeeper.CanDisplay("id"));
        }
    }
}
