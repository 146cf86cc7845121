/*
 * Tests IServerFacade, built through TestComponents, against the shared StubServerFixture server.
 * The constructor sets user 1 and makes the test folder the sync folder. It then follows the
 * facade's login URL without redirects, takes the code from the Location header, exchanges it for
 * a token, marks the facade authorized and pings once, so every test starts signed in. Rest and
 * the stub's /stub endpoints read the server's side directly, so effects are checked apart from
 * the facade. Most file tests call GetTopFolders first, because it sets SyncDirId, which Upload
 * needs.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Gallerel.L10N.StringRepository.Resources.ServerErrorsV3;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Gallerel.Tests
{
    /// <summary>
    /// Shares the one stub server with the other classes in the collection, so uploads, mails and
    /// wipe orders from earlier tests remain on it.
    /// </summary>
    [Collection(StubServerCollection.Name)]
    public class ServerFacadeTests
    {
        readonly StubServerFixture _stub;
        readonly string _folder = TestComponents.NewFolder();
        readonly IConfiguration _configuration;
        readonly IServerFacade _server;

        /// <summary>The facade made as SyncIt's ComponentsFactory makes it, signed in through its own login URL.</summary>
        public ServerFacadeTests(StubServerFixture stub)
        {
            _stub = stub;
            _configuration = TestComponents.Configuration(_folder);
            _configuration.Auth = StubServerFixture.Host;
            // User "1" is the UserId that ProfileAndMailSettingsAreRead expects back from the
            // profile.
            _configuration.User = "1";
            // The sync folder is the test folder, where Upload writes each file before sending it.
            _configuration.SyncFolder = _folder;
            var logger = TestComponents.Logger(_configuration, _folder);
            var listCallsLogger = TestComponents.Create<IListCallsLogger>(_folder, _configuration.LogFileSise, _configuration.MaxLogDaysSaved);
            var foldersToSync = TestComponents.Create<IFoldersToSync>(_configuration, logger, null);
            _server = TestComponents.Create<IServerFacade>(logger, listCallsLogger, _configuration, new TestComponents.Brandable(), foldersToSync, null);

            var request = WebRequest.CreateHttp(_server.GetLoginUrl());
            // With redirects off, the response is the redirect itself, and its Location header
            // carries the code.
            request.AllowAutoRedirect = false;
            using (var response = request.GetResponse())
                _server.AccessToken = _server.GetToken(response.Headers["Location"].Split('=')[1]).access_token;
            // Only AccessToken was assigned above, so AuthState is set by hand. Ping is waited on
            // synchronously because a constructor cannot await.
            _server.AuthState = AuthorizationState.Authorized;
            _server.Ping().Wait();
        }

        string Rest(string path)
        {
            // Sends the facade's current token as a bearer token. On an error status it returns
            // the body of the WebException's response, so tests can look for error codes in it.
            using (var client = new WebClient())
            {
                client.Headers["Authorization"] = "Bearer " + _server.AccessToken;
                try { return client.DownloadString($"https://{StubServerFixture.Host}/rest/{path}"); }
                catch (WebException e) { return new StreamReader(e.Response.GetResponseStream()).ReadToEnd(); }
            }
        }

        async Task<RevInfo> Upload(string name, string text)
        {
            // The file must exist in the sync folder, because UploadFile is given both its local
            // path and its name. It goes up to SyncDirId.
            File.WriteAllText(Path.Combine(_folder, name), text);
            return (await _server.UploadFile(_server.SyncDirId, Path.Combine(_folder, name), name, CancellationToken.None)).State;
        }

        [Fact]
        public async Task TokenIsIssuedAndRevokeSignsOut()
        {
            Assert.True(_server.ConnectedToServerAndAuthorized);
            var states = new System.Collections.Generic.List<AuthorizationState>();
            // The handler is attached after sign-in, so it records only the state changes caused
            // by RevokeAsync.
            _server.AuthorizationState += states.Add;

            await _server.RevokeAsync();

            Assert.Contains("ERR_AUTH_UNAUTHORIZED", Rest("users/me"));
            // After revoke the old token is refused on users/me, and exactly one change, to
            // NotAuthorized, was raised.
            Assert.Equal(AuthorizationState.NotAuthorized, Assert.Single(states));
        }

        [Fact]
        public void ServerCertificateIsTrustedOnlyWithinItsDates()
        {
            var request = WebRequest.CreateHttp($"https://{StubServerFixture.Host}/healthz");
            // The response is disposed at once. The request only has to make ServicePoint hold the
            // server's certificate.
            using (request.GetResponse()) { }
            var certificate = new X509Certificate2(request.ServicePoint.Certificate);
            var chain = new X509Chain();
            chain.Build(certificate);
            Assert.True(Cryptography.VerifyCertificateChain(chain));

            // The same certificate, checked one day past NotAfter, must fail
            // VerifyCertificateChain, while the chain built at the current time passes.
            chain = new X509Chain { ChainPolicy = { VerificationTime = certificate.NotAfter.AddDays(1) } };
            chain.Build(certificate);
            Assert.False(Cryptography.VerifyCertificateChain(chain));
        }

        [Fact]
        public async Task ConnectFromTheRetryHandlerDoesNotPingWithoutEnd()
        {
            var retries = 0;
            // The handler calls Connect again without awaiting it. A count still at 1 after three
            // seconds shows that the nested Connect raised no further retry.
            _server.RetryingToConnect += attempt => { retries++; _server.Connect(); };

            await _server.Connect();
            Thread.Sleep(3000);

            Assert.Equal(1, retries);
        }

        [Fact]
        public async Task TopFoldersAreListed()
        {
            var top = await _server.GetTopFolders(false, CancellationToken.None);

            Assert.Equal("2", _server.SyncDirId);
            // The root "My Folder" has id "2", and listing the top folders also makes it the
            // SyncDirId.
            Assert.Contains(top.TopFolders, f => f.FolderId == "2" && f.FolderName == "My Folder" && f.IsRoot);
        }

        [Fact]
        public async Task DownloadedFileIsCheckedAgainstItsMd5()
        {
            await _server.GetTopFolders(false, CancellationToken.None);
            var uploaded = await Upload(Guid.NewGuid().ToString("N") + ".txt", "quarterly figures");
            var revInfo = await _server.GetFileInfo(_server.SyncDirId, uploaded.FileId);
            var target = Path.Combine(_folder, "download.tmp");

            var result = await _server.DownloadFile(revInfo, target, CancellationToken.None, null, true);
            // DownloadFile returns the written path and the MD5 of what it wrote, which must equal
            // the MD5 recorded at upload.
            Assert.Equal(("quarterly figures", uploaded.Md5Sum), (File.ReadAllText(result.FullPath), result.LocalMd5));

            // The expected MD5 is replaced with one that cannot match the content, and
            // DownloadFile then returns null instead of a result.
            revInfo.Md5Sum = Cryptography.GetMd5(new byte[1]);
            Assert.Null(await _server.DownloadFile(revInfo, target, CancellationToken.None, null, true));
        }

        [Fact]
        public async Task FileIsUploadedRenamedMovedAndDeleted()
        {
            await _server.GetTopFolders(false, CancellationToken.None);
            var uploaded = await Upload(Guid.NewGuid().ToString("N") + ".txt", "draft");
            var folder = await _server.UploadFolder(Guid.NewGuid().ToString("N"), "sub", false, _server.SyncDirId);
            // renamed.txt is written locally with the upload's content before the rename.
            File.WriteAllText(Path.Combine(_folder, "renamed.txt"), "draft");

            // RenameFile and RemoveFile return null when they succeed. RenameFolder and MoveFile
            // report success as true.
            Assert.Null(await _server.RenameFile(uploaded.FileId, "renamed.txt", CancellationToken.None));
            Assert.True(await _server.RenameFolder("renamed folder", folder.State.FolderId));
            // MoveFile takes numeric ids, so the string ids are parsed.
            Assert.True((await _server.MoveFile(int.Parse(uploaded.FileId), int.Parse(folder.State.FolderId))).Success);

            // The name and parent are read back through REST, not through the facade.
            var file = JObject.Parse(Rest("files/" + uploaded.FileId));
            Assert.Equal(("renamed.txt", folder.State.FolderId), ((string)file["name"], (string)file["parentId"]));
            Assert.Equal("renamed folder", (string)JObject.Parse(Rest("folders/" + folder.State.FolderId))["name"]);

            Assert.Null(await _server.RemoveFile(folder.State.FolderId, uploaded.FileId, "renamed.txt"));
            Assert.True((await _server.IsFileDeleted(uploaded.FileId)).State);
        }

        [Fact]
        public void ProfileAndMailSettingsAreRead()
        {
            // ProfileConfigPath points into the test folder. The last assert shows that one of
            // these reads writes the file there.
            _server.ProfileConfigPath = Path.Combine(_folder, "profile.json");

            Assert.Equal("1", _server.GetAccountProfile().UserId);
            var mail = _server.GetMailSettings();
            Assert.Equal(AttachmentRestriction.VerifyRecipient, mail.GetDefaultRestriction());
            Assert.True(mail.IsExpiryLinkEnabled);
            Assert.True(File.Exists(_server.ProfileConfigPath));
        }

        [Fact]
        public async Task MailIsSent()
        {
            var sent = false;
            // The event must have fired by the time SendFileAsync completes, since it is checked
            // right afterwards.
            _server.EmailFilesCompletedSuccessfully += () => sent = true;
            File.WriteAllText(Path.Combine(_folder, "a.txt"), "attached");
            var subject = Guid.NewGuid().ToString("N");

            await _server.SendFileAsync(new Message { To = "anna@example.com", Subject = subject, Attachments = new ObservableCollection<IAttachment> { new Attachment { FullPath = Path.Combine(_folder, "a.txt") } } });

            Assert.True(sent);
            // The mail is found by its unique subject, because other tests on the shared stub add
            // mails too.
            var received = JArray.Parse(_stub.Get("/stub/mails")).Single(m => (string)m["subject"] == subject);
            Assert.Equal("a.txt", (string)received["files"][0]["name"]);
        }

        [Fact]
        public void ClientVersionIsRead()
        {
            var version = _server.GetClientVersion("1.0");

            // For client version 1.0, ErrorCode 0 and no update available are expected.
            Assert.Equal(0, version.ErrorCode);
            Assert.False(version.IsUpdateAvailable);
        }

        [Fact]
        public void ServerErrorCodeBecomesItsMessageAndSignsOut()
        {
            string logged = null;
            var signedOut = false;
            _server.LogError += message => logged = message;
            _server.InvalidAccess += () => signedOut = true;
            // The token is replaced with one the server refuses. GetClientVersion then returns
            // null, LogError gets the ServerErrorsV3Resource._91 text, and InvalidAccess fires.
            _server.AccessToken = "revoked";

            Assert.Null(_server.GetClientVersion("1.0"));
            Assert.Equal(ServerErrorsV3Resource._91, logged);
            Assert.True(signedOut);
        }

        [Fact]
        public async Task WipeOrderedOnTheServerReachesTheClientUntilConfirmed()
        {
            string wipeToken = null;
            _server.WipeAction += token => wipeToken = token;
            await _server.GetTopFolders(false, CancellationToken.None);
            string order;
            using (var client = new WebClient())
                order = client.UploadString($"https://{StubServerFixture.Host}/stub/wipe", "");

            await _server.GetTopFolders(false, CancellationToken.None);
            // The next top-folder listing raises WipeAction with the ordered token.
            Assert.Equal(order, wipeToken);

            // Confirming a different token leaves the order pending, so the next listing raises it
            // again.
            _server.ConfirmWipe("another token");
            wipeToken = null;
            await _server.GetTopFolders(false, CancellationToken.None);
            Assert.Equal(order, wipeToken);

            // Confirming the ordered token ends it. No WipeAction follows, and the listing still
            // returns.
            _server.ConfirmWipe(order);
            wipeToken = null;
            var top = await _server.GetTopFolders(false, CancellationToken.None);
            Assert.Null(wipeToken);
            Assert.NotNull(top);
        }

        /// <summary>
        /// Same shape as the Message in EnterpriseApiTests: fixed Acl, no expiry, expiry links off.
        /// </summary>
        class Message : IMessage
        {
            public string To { get; set; }
            public string Subject { get; set; }
            public string Body { get; set; }
            public string Acl => "verify_recipient";
            public string Expire => null;
            public string[] FilesId { get; set; }
            public bool IsExpiryLinkEnabled => false;
            public ObservableCollection<IAttachment> Attachments { get; set; }
        }

        /// <summary>
        /// Name comes from FullPath, so only FullPath needs setting.
        /// </summary>
        class Attachment : IAttachment
        {
            public int FolderId { get; set; }
            public string FullPath { get; set; }
            public string Name => Path.GetFileName(FullPath);
            public int Progress { get; set; }
            public int MaxProgress { get; set; }
        }
    }
}
