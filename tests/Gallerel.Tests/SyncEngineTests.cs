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
        static ISyncEngine _engine;
        static IFoldersToSync _folders;
        static IServerFacade _server;
        static EnterpriseApiProvider _api;
        static string _syncFolder, _scratch;
        static int _baseDir;

        public SyncEngineTests(StubServerFixture stub)
        {
            if (_engine != null) return;
            var folder = TestComponents.NewFolder();
            _scratch = Directory.CreateDirectory(Path.Combine(folder, "scratch")).FullName;
            _syncFolder = Directory.CreateDirectory(Path.Combine(folder, "bridafen")).FullName;
            var configuration = TestComponents.Configuration(folder);
            configuration.Auth = StubServerFixture.Host;
            configuration.User = "1";
            configuration.SyncFolder = _syncFolder;
            var logger = TestComponents.Logger(configuration, folder);
            var brandable = new TestComponents.Brandable();
            var signIns = TestComponents.Create<IUsersSignIns>(configuration, logger, Path.Combine(folder, "bridafen.User'sSignIns.rec"));
            signIns.AddAndSave(new UserSignIn("1", StubServerFixture.Host, true));
            var containers = TestComponents.Create<ISecureContainersManager>(logger, configuration, signIns, brandable);
            var repository = TestComponents.Create<IFileInfoRepository>(configuration, logger, signIns, containers);
            _folders = TestComponents.Create<IFoldersToSync>(configuration, logger, repository);
            _server = TestComponents.Create<IServerFacade>(logger, TestComponents.Create<IListCallsLogger>(folder, 1000000L, 1),
                configuration, brandable, _folders, repository);
            _engine = TestComponents.Create<ISyncEngine>(logger, repository, configuration, _folders, _server, signIns, containers);
            repository.Load(Path.Combine(folder, "bridafen.cache"));
            _folders.Load(Path.Combine(folder, "bridafen.folders.config"));
            _server.AccessToken = stub.SignIn();
            _server.AuthState = AuthorizationState.Authorized;
            _server.Ping().Wait();
            _api = new EnterpriseApiProvider($"https://{StubServerFixture.Host}/", null, _server.AccessToken, logger);
            _baseDir = _api.GetCurrentUserAsync().Result.Data.BasedirId;
            _engine.Start().Wait();
        }

        static string Local(params string[] names) => Path.Combine(new[] { _syncFolder }.Concat(names).ToArray());

        /// <summary>A new top folder on the server, chosen (or not) in the folders-to-sync store as the Sync tab does.</summary>
        static int TopFolder(string name, bool chosen = true)
        {
            var id = _api.AddFolderAsync(_baseDir, name, true).Result.Data.Id;
            _folders.FoldersToSync.Add(new FolderToSync(id.ToString(), name, chosen));
            _folders.Save();
            return id;
        }

        static int ServerFile(int folderId, string name, string text)
        {
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(_scratch, Guid.NewGuid().ToString("N"))).FullName, name);
            File.WriteAllText(path, text);
            return _api.UploadFileToFolderAsync(path, folderId, new Progress<int>()).Result.Data.Id;
        }

        /// <summary>What the server holds below the top folder: "path" (folders) or "path=text" (files).</summary>
        static string[] ServerTree(int topFolder)
        {
            using (var client = new WebClient())
            {
                var reply = JObject.Parse(Encoding.UTF8.GetString(client.UploadValues($"https://{StubServerFixture.Host}/seos/v3/acfs/folders/list",
                    new NameValueCollection { ["access_token"] = _server.AccessToken, ["full_depth"] = "1", ["sids[0]"] = topFolder.ToString() })));
                var folders = reply["payload"]["folders"].Select(f => (string)f["path"]);
                client.Headers["Authorization"] = "Bearer " + _server.AccessToken;
                var files = reply["payload"]["files"].Select(f => (string)f["name"] + "=" + Encoding.UTF8.GetString(
                    client.DownloadData($"https://{StubServerFixture.Host}/rest/files/{f["fileId"]}/content")));
                return folders.Concat(files).OrderBy(x => x).ToArray();
            }
        }

        static void WaitFor(Func<bool> done, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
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

            File.WriteAllText(Local(name, "new.txt"), "made here");
            Directory.CreateDirectory(Local(name, "made"));
            WaitFor(() => ServerTree(top).SequenceEqual(new[] { name, name + "/made", "new.txt=made here" }));
            File.WriteAllText(Local(name, "made", "inner.txt"), "inner");
            WaitFor(() => ServerTree(top).Contains("inner.txt=inner"));

            File.WriteAllText(Local(name, "new.txt"), "changed here");
            WaitFor(() => ServerTree(top).Contains("new.txt=changed here"));

            File.Move(Local(name, "new.txt"), Local(name, "renamed.txt"));
            Directory.Move(Local(name, "made"), Local(name, "made.2"));
            WaitFor(() => ServerTree(top).SequenceEqual(new[] { name, name + "/made.2", "inner.txt=inner", "renamed.txt=changed here" }));

            File.Move(Local(name, "renamed.txt"), Local(name, "made.2", "renamed.txt"));
            File.Delete(Local(name, "made.2", "inner.txt"));
            WaitFor(() => ServerTree(top).SequenceEqual(new[] { name, name + "/made.2", "renamed.txt=changed here" }));
        }
    }
}
