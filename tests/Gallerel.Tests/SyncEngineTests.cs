/*
 * Exercises one shared sync engine against the server run by StubServerFixture. The first test
 * instance builds the chain into static fields: configuration, logger, sign-ins, secure
 * containers, file-info repository, folders store, server facade and engine. It then loads the
 * cache and the folder selection, signs in, pings and starts the engine, and later instances reuse
 * all of it. Each test creates a uniquely named top folder, changes files on the server through
 * _api or locally under _syncFolder, then either awaits SyncNow or polls ServerTree through
 * WaitFor until the server matches.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Gallerel.EnterpriseApi;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Gallerel.Tests
{
    /// <summary>
    /// The sync engine made as SyncIt's ComponentsFactory makes it, against the stub server. The
    /// program has one engine (its action queue is a singleton), so the tests share it; each test
    /// works in top folders of its own.
    /// </summary>
    [Collection(StubServerCollection.Name)]
    public class SyncEngineTests
    {
        /// <summary>
        /// The fields are static because xUnit creates a new class instance for every test.
        /// </summary>
        static ISyncEngine _engine;
        static IFoldersToSync _folders;
        static IServerFacade _server;
        static IConfiguration _configuration;
        static string _log;
        static EnterpriseApiProvider _api;
        static string _syncFolder, _scratch;
        /// <summary>
        /// The user's base folder id, under which TopFolder creates every top folder.
        /// </summary>
        static int _baseDir;

        public SyncEngineTests(StubServerFixture stub)
        {
            // Only the first instance builds the engine.
            if (_engine != null) return;
            var folder = TestComponents.NewFolder();
            _scratch = Directory.CreateDirectory(Path.Combine(folder, "scratch")).FullName;
            _syncFolder = Directory.CreateDirectory(Path.Combine(folder, "bridafen")).FullName;
            var configuration = _configuration = TestComponents.Configuration(folder);
            configuration.Auth = StubServerFixture.Host;
            configuration.User = "1";
            configuration.SyncFolder = _syncFolder;
            var logger = TestComponents.Logger(configuration, folder);
            _log = Path.Combine(folder, "bridafenLog.log");
            var brandable = new TestComponents.Brandable();
            var signIns = TestComponents.Create<IUsersSignIns>(configuration, logger, Path.Combine(folder, "bridafen.User'sSignIns.rec"));
            // The record's user "1" and host match the configuration set above.
            signIns.AddAndSave(new UserSignIn("1", StubServerFixture.Host, true));
            var containers = TestComponents.Create<ISecureContainersManager>(logger, configuration, signIns, brandable);
            var repository = TestComponents.Create<IFileInfoRepository>(configuration, logger, signIns, containers);
            _folders = TestComponents.Create<IFoldersToSync>(configuration, logger, repository);
            _server = TestComponents.Create<IServerFacade>(logger, TestComponents.Create<IListCallsLogger>(folder, 1000000L, 1),
                configuration, brandable, _folders, repository);
            // The engine gets the same repository, folders store, facade, sign-ins and containers
            // that the other components were built with.
            _engine = TestComponents.Create<ISyncEngine>(logger, repository, configuration, _folders, _server, signIns, containers);
            // The cache and the selection are loaded before sign-in and before the engine starts.
            repository.Load(Path.Combine(folder, "bridafen.cache"));
            _folders.Load(Path.Combine(folder, "bridafen.folders.config"));
            _server.AccessToken = stub.SignIn();
            // The authorized state is set directly because no sign-in window runs here.
            _server.AuthState = AuthorizationState.Authorized;
            _server.Ping().Wait();
            _api = new EnterpriseApiProvider($"https://{StubServerFixture.Host}/", null, _server.AccessToken, logger);
            _baseDir = _api.GetCurrentUserAsync().Result.Data.BasedirId;
            // Awaited so the engine is running before the first test body starts.
            _engine.Start().Wait();
        }

        /// <summary>
        /// For example, Local("Docs1", "a.txt") gives &lt;sync folder&gt;/Docs1/a.txt.
        /// </summary>
        static string Local(params string[] names) => Path.Combine(new[] { _syncFolder }.Concat(names).ToArray());

        /// <summary>A new top folder on the server, chosen (or not) in the folders-to-sync store as the Sync tab does.</summary>
        static int TopFolder(string name, bool chosen = true)
        {
            var id = _api.AddFolderAsync(_baseDir, name, true).Result.Data.Id;
            // The entry holds the server id as text, the name and the chosen flag. Save makes the
            // stored selection match.
            _folders.FoldersToSync.Add(new FolderToSync(id.ToString(), name, chosen));
            _folders.Save();
            return id;
        }

        static string ScratchFile(string text, string name = "file.txt")
        {
            // Each file gets its own GUID subfolder, so the same name can be used many times. The
            // file is written in full before a test moves it into the sync folder.
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(_scratch, Guid.NewGuid().ToString("N"))).FullName, name);
            File.WriteAllText(path, text);
            return path;
        }

        static int ServerFile(int folderId, string name, string text)
        {
            // Uploading the same name to the same folder again, as the change test does, is how
            // server-side edits are made.
            return _api.UploadFileToFolderAsync(ScratchFile(text, name), folderId, new Progress<int>()).Result.Data.Id;
        }

        /// <summary>What the server holds in the top folder: folder paths, and "name=text" for files.</summary>
        static string[] ServerTree(int topFolder)
        {
            using (var client = new WebClient())
            {
                // full_depth lists the whole tree under the one top folder. Folder paths include
                // the top folder itself, for example "name" and "name/made". Files appear by name
                // only, so moves between folders show only as a file's presence.
                var reply = JObject.Parse(Encoding.UTF8.GetString(client.UploadValues($"https://{StubServerFixture.Host}/seos/v3/acfs/folders/list",
                    new NameValueCollection { ["access_token"] = _server.AccessToken, ["full_depth"] = "1", ["sids[0]"] = topFolder.ToString() })));
                var folders = reply["payload"]["folders"].Select(f => (string)f["path"]);
                client.Headers["Authorization"] = "Bearer " + _server.AccessToken;
                // Each file's content is downloaded with the bearer header so it can be compared
                // as "name=text".
                var files = reply["payload"]["files"].Select(f => (string)f["name"] + "=" + Encoding.UTF8.GetString(
                    client.DownloadData($"https://{StubServerFixture.Host}/rest/files/{f["fileId"]}/content")));
                // Ordinal sort makes the arrays comparable. For example, "Local…" sorts before
                // "Local…/made", which sorts before "new.txt=…", because uppercase letters come
                // before lowercase ones.
                return folders.Concat(files).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            }
        }

        static void WaitFor(Func<bool> done, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            // Polls every 500 ms for up to 60 seconds. The caller's line number goes into the
            // failure message.
            for (var end = DateTime.Now.AddSeconds(60); !done(); Thread.Sleep(500))
                Assert.True(DateTime.Now < end, "timed out, line " + line);
        }

        [Fact]
        public async Task FullSyncBringsTheChosenServerFoldersOnly()
        {
            var name = "Docs" + Guid.NewGuid().ToString("N");
            var docs = TopFolder(name);
            ServerFile(docs, "a.txt", "alpha");
            ServerFile(_api.AddFolderAsync(docs, "sub", false).Result.Data.Id, "b.txt", "beta");
            // This folder is added but not chosen, so the sync must leave it out locally.
            ServerFile(TopFolder("Other" + name, false), "c.txt", "gamma");

            await _engine.SyncNow();

            Assert.Equal("alpha", File.ReadAllText(Local(name, "a.txt")));
            Assert.Equal("beta", File.ReadAllText(Local(name, "sub", "b.txt")));
            Assert.False(Directory.Exists(Local("Other" + name)));
        }

        [Fact]
        public async Task ServerChangesAndDeletesReachTheSyncFolder()
        {
            var name = "Changes" + Guid.NewGuid().ToString("N");
            var top = TopFolder(name);
            ServerFile(top, "a.txt", "first");
            var gone = ServerFile(top, "gone.txt", "x");
            var sub = _api.AddFolderAsync(top, "sub", false).Result.Data.Id;
            ServerFile(sub, "b.txt", "y");
            await _engine.SyncNow();
            Assert.True(File.Exists(Local(name, "sub", "b.txt")));

            Thread.Sleep(1100); // the server's times are in whole seconds
            ServerFile(top, "a.txt", "second version");
            _api.DeleteFileAsync(gone).Wait();
            // Deleting sub on the server must also remove b.txt's folder locally.
            _api.DeleteFolderAsync(sub).Wait();
            await _engine.SyncNow();

            Assert.Equal("second version", File.ReadAllText(Local(name, "a.txt")));
            Assert.False(File.Exists(Local(name, "gone.txt")));
            Assert.False(Directory.Exists(Local(name, "sub")));
        }

        [Fact]
        public async Task LocalChangesReachTheServer()
        {
            var name = "Local" + Guid.NewGuid().ToString("N");
            var top = TopFolder(name);
            await _engine.SyncNow();

            // New files are moved in: Mono may report a written file's Changed before its Created.
            File.Move(ScratchFile("made here"), Local(name, "new.txt"));
            Directory.CreateDirectory(Local(name, "made"));
            // The expected tree is the top folder, the new subfolder and the moved file with its
            // text.
            WaitFor(() => ServerTree(top).SequenceEqual(new[] { name, name + "/made", "new.txt=made here" }));
            File.Move(ScratchFile("inner"), Local(name, "made", "inner.txt"));
            WaitFor(() => ServerTree(top).Contains("inner.txt=inner"));

            File.WriteAllText(Local(name, "new.txt"), "changed here");
            WaitFor(() => ServerTree(top).Contains("new.txt=changed here"));

            File.Move(Local(name, "new.txt"), Local(name, "renamed.txt"));
            Directory.Move(Local(name, "made"), Local(name, "made.2"));
            // Both renames must arrive as renames: the file keeps its content and inner.txt stays
            // inside made.2.
            WaitFor(() => ServerTree(top).SequenceEqual(new[] { name, name + "/made.2", "inner.txt=inner", "renamed.txt=changed here" }));

            File.Move(Local(name, "renamed.txt"), Local(name, "made.2", "renamed.txt"));
            File.Delete(Local(name, "made.2", "inner.txt"));
            // renamed.txt now lies inside made.2, but files are listed by name only, so the check
            // shows just that inner.txt is gone.
            WaitFor(() => ServerTree(top).SequenceEqual(new[] { name, name + "/made.2", "renamed.txt=changed here" }));
        }

        [Fact]
        public async Task StopEndsTheQueueUntilSyncStartsAgain()
        {
            var name = "Stop" + Guid.NewGuid().ToString("N");
            var top = TopFolder(name);
            await _engine.SyncNow();

            // After the stop, the 2-second pause lets it settle, and the file written afterwards
            // must still be missing from the server 5 seconds later.
            await _engine.Stop(StopSyncReason.UserStoppedSync);
            Thread.Sleep(2000);
            File.WriteAllText(Local(name, "late.txt"), "late");
            Thread.Sleep(5000);
            Assert.DoesNotContain("late.txt=late", ServerTree(top));

            // StartSync must pick up the change made while the engine was stopped.
            await _engine.StartSync();
            WaitFor(() => ServerTree(top).Contains("late.txt=late"));
        }

        [Fact]
        public async Task LostConnectionStopsTheEngineUntilSyncStartsAgain()
        {
            var name = "Offline" + Guid.NewGuid().ToString("N");
            var top = TopFolder(name);
            await _engine.SyncNow();

            // The facade loses the server when its probe can't reach it.
            var token = _server.AccessToken;
            // Port 1 on localhost cannot be reached, so the probe fails and the status becomes
            // EventAboutLanRemoved. The token is saved first and set again after the host is
            // restored.
            _configuration.Auth = "localhost:1";
            await _server.Ping();
            Assert.Equal(ConnectivityStatus.EventAboutLanRemoved, _server.ConnectionStatus);
            _configuration.Auth = StubServerFixture.Host;
            _server.AccessToken = token;
            await _server.Ping();
            File.Move(ScratchFile("offline"), Local(name, "late.txt"));
            Thread.Sleep(5000);
            // A successful ping alone does not restart the engine: the file moved in afterwards
            // stays local.
            Assert.DoesNotContain("late.txt=offline", ServerTree(top));

            await _engine.StartSync();
            WaitFor(() => ServerTree(top).Contains("late.txt=offline"));
            // After StartSync, new changes must flow as usual again.
            File.Move(ScratchFile("queued"), Local(name, "queued.txt"));
            WaitFor(() => ServerTree(top).Contains("queued.txt=queued"));
        }

        [Fact]
        public async Task SecondStartLeavesOneSyncLoop()
        {
            // Counts the poll lines the engine writes to the shared log file.
            int Polls() => File.ReadAllLines(_log).Count(l => l.Contains("Begin Single List Poll"));
            await _engine.StartSync();
            var polls = Polls();

            await _engine.Start();
            await _engine.Start();
            Thread.Sleep(3000);

            // Two more Start calls within 3 seconds may add at most one poll, which a second
            // running loop would exceed.
            Assert.InRange(Polls() - polls, 0, 1);
        }

        [Fact]
        public async Task ConflictIsResolvedByUploadOrByDownload()
        {
            var name = "Conflict" + Guid.NewGuid().ToString("N");
            var top = TopFolder(name);
            ServerFile(top, "up.txt", "server");
            ServerFile(top, "down.txt", "server");
            await _engine.SyncNow();
            var conflicts = new System.Collections.Concurrent.ConcurrentDictionary<string, ConflictQueueItem>();
            // Conflicts are keyed by file name so each one can be given its own resolution below.
            Action<ConflictQueueItem> onConflict = c => conflicts[Path.GetFileName(c.FullFilePath)] = c;
            _engine.Conflict += onConflict;

            Thread.Sleep(1100); // the server's times are in whole seconds
            ServerFile(top, "up.txt", "server edit");
            ServerFile(top, "down.txt", "server edit");
            File.WriteAllText(Local(name, "up.txt"), "local edit");
            File.WriteAllText(Local(name, "down.txt"), "local edit");
            await _engine.SyncNow();
            // The handler is removed so it does not keep receiving conflicts from later tests on
            // the shared engine.
            _engine.Conflict -= onConflict;
            conflicts["up.txt"].ConflictResolution = ConflictResolution.Upload;
            conflicts["down.txt"].ConflictResolution = ConflictResolution.Download;
            await _engine.ResolveConflict(conflicts["up.txt"], CancellationToken.None);
            await _engine.ResolveConflict(conflicts["down.txt"], CancellationToken.None);

            // Upload leaves the local edit on the server. Download keeps the server edit and
            // writes it to the local file.
            Assert.Equal(new[] { name, "down.txt=server edit", "up.txt=local edit" }, ServerTree(top));
            Assert.Equal("server edit", File.ReadAllText(Local(name, "down.txt")));
            Assert.Equal("local edit", File.ReadAllText(Local(name, "up.txt")));
        }

        [Fact]
        public async Task FilesTheRulesExcludeAreNotSent()
        {
            var name = "Rules" + Guid.NewGuid().ToString("N");
            var top = TopFolder(name);
            await _engine.SyncNow();

            foreach (var excluded in new[] { "~$draft.docx", "scratch.tmp", "desktop.ini", "link.lnk" })
                File.WriteAllText(Local(name, excluded), "x");
            File.Move(ScratchFile("kept"), Local(name, "kept.txt"));
            WaitFor(() => ServerTree(top).Contains("kept.txt=kept"));
            // After kept.txt arrives, a full sync gives the excluded files another chance to be
            // sent, so the exact tree check that follows also covers it.
            await _engine.SyncNow();

            Assert.Equal(new[] { name, "kept.txt=kept" }, ServerTree(top));
        }
    }
}
