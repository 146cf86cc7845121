/*
 * Checks that components keep their state on disk and that the logger filters and reports
 * failures. Configuration values are saved and read back from the same folder. A folder selection
 * is written to a file and loaded into a fresh instance. Sign-in records are added, found and
 * deleted. A logger keeps or skips entries by severity and raises ErrorOccurred when it cannot
 * write. Each test starts from its own TestComponents.NewFolder(), so no test reads another's
 * files.
 */
using System.IO;
using System.Linq;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Xunit;

namespace Gallerel.Tests
{
    public class ComponentsTests
    {
        [Fact]
        public void ConfigurationIsSavedAndLoadedBack()
        {
            var folder = TestComponents.NewFolder();
            // The second Configuration(folder) call below reads what Save wrote, so both calls
            // must get the same folder.
            var configuration = TestComponents.Configuration(folder);
            configuration.SyncFolder = Path.Combine(folder, "Sync");
            configuration.Auth = "localhost";
            configuration.User = "42";
            configuration.AutoSync = false;
            // Save returns a Task, and Wait blocks until the write has finished, so the reload
            // below cannot run ahead of it.
            configuration.Save().Wait();

            var loaded = TestComponents.Configuration(folder);

            Assert.Equal(Path.Combine(folder, "Sync"), loaded.SyncFolder);
            Assert.Equal("localhost", loaded.Auth);
            Assert.Equal("42", loaded.User);
            Assert.False(loaded.AutoSync);
        }

        [Fact]
        public void FolderSelectionIsSavedAndReadBack()
        {
            var folder = TestComponents.NewFolder();
            var configuration = TestComponents.Configuration(folder);
            var logger = TestComponents.Logger(configuration, folder);
            var path = Path.Combine(folder, "bridafen.folders.config");
            // The null goes where SyncEngineTests passes a file-info repository. The selection
            // here is kept by name only.
            var folders = TestComponents.Create<IFoldersToSync>(configuration, logger, null);
            folders.Load(path);
            folders.UpdateFolder("Documents", true);
            folders.UpdateFolder("Photos", false);
            folders.UpdateFolder("Notes [Shared by ", true);

            // No Save is called between the updates and this Load, so the values read back can
            // only have been written by UpdateFolder itself.
            var loaded = TestComponents.Create<IFoldersToSync>(configuration, logger, null);
            loaded.Load(path);

            Assert.True(loaded.GetFolderToSync("Documents").Sync);
            Assert.False(loaded.GetFolderToSync("Photos").Sync);
            // A name holding the old shared-by marker without its end is kept as it is.
            Assert.True(loaded.GetFolderToSync("Notes [Shared by ").Sync);
            // A folder chosen before the server gave it an id is not asked for by id.
            Assert.Empty(loaded.FoldersIdsToSync());
        }

        [Fact]
        public void SignInRecordIsAddedFoundAndDeleted()
        {
            var folder = TestComponents.NewFolder();
            var configuration = TestComponents.Configuration(folder);
            configuration.Auth = "localhost";
            configuration.User = "7";
            var path = Path.Combine(folder, "bridafen.User'sSignIns.rec");
            // The record file's path is given here, so the File.Exists check below looks at
            // exactly this file.
            var signIns = TestComponents.Create<IUsersSignIns>(configuration, TestComponents.Logger(configuration, folder), path);

            // A blank record is purged when another one is added.
            signIns.AddAndSave(new UserSignIn("", "localhost", true));
            // The configuration's Auth and User were set to "localhost" and "7", which match this
            // record, and GetCurrentUserSignIn below is expected to return it with its
            // LastSyncFolder.
            signIns.AddAndSave(new UserSignIn("7", "localhost", true) { LastSyncFolder = "x" });

            Assert.Equal("x", signIns.GetCurrentUserSignIn().LastSyncFolder);
            Assert.True(File.Exists(path));
            signIns.Delete("7", "localhost");
            // The cast reaches the concrete list, which the interface does not expose. The check
            // asserts that both the deleted "7" record and the blank one are gone.
            Assert.DoesNotContain(((Gallerel.Components.UsersSignIns)signIns).UsersSignInsList, r => r.User == "7" || r.User == "");
        }

        [Fact]
        public void LoggerSkipsLessSevereEntriesAndReportsFailedWrites()
        {
            var folder = TestComponents.NewFolder();
            // The threshold is Warning and the file sits in a "log" subfolder. 1024L * 1024 is
            // 1,048,576.
            var logger = TestComponents.Create<ILogger>(Severity.Warning, Path.Combine(folder, "log", "x.log"), 1024L * 1024, 5);
            var failures = 0;
            logger.ErrorOccurred += () => failures++;

            // Error is at least Warning, so it is written. Information is below Warning, so it is
            // dropped. The file is read straight afterwards, so the entry must already be on disk
            // when WriteLine returns.
            logger.WriteLine(Severity.Error, "kept");
            logger.WriteLine(Severity.Information, "skipped");
            var text = File.ReadAllText(Path.Combine(folder, "log", "x.log"));

            Assert.Contains("kept", text);
            Assert.DoesNotContain("skipped", text);
            Assert.Equal(0, failures);

            // The path puts y.log under x.log, which already exists as a file, so the write cannot
            // succeed. Verbose lets the Error entry through the filter, so the failure comes from
            // the write and not from the filter. failures was 0, so 1 means exactly one event.
            var blocked = TestComponents.Create<ILogger>(Severity.Verbose, Path.Combine(folder, "log", "x.log", "y.log"), 1024L, 5);
            blocked.ErrorOccurred += () => failures++;
            blocked.WriteLine(Severity.Error, "nowhere");
            Assert.Equal(1, failures);
        }
    }
}
