/*
 * Tests EnterpriseApiProvider and OAuthHelper against the shared StubServerFixture server: the
 * OAuth code, refresh and revoke flow, folder and file life cycles, mail with attachments, and a
 * duplicate-name error. Each test instance gets its own folder, a logger that writes there, and an
 * https host built from StubServerFixture.Host. Api wraps these into a provider, signing in on the
 * stub for a token unless one is given. Results are read through each call's Data and Errors, and
 * checked again where the stub exposes its own record, in its data directory or at /stub/mails.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Gallerel.EnterpriseApi;
using Gallerel.ServerAccessUtilities;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Gallerel.Tests
{
    /// <summary>
    /// Every class in this collection uses the one StubServerFixture and none runs in parallel with
    /// another, so folders and mails made by one test stay on the server for the next.
    /// </summary>
    [Collection(StubServerCollection.Name)]
    public class EnterpriseApiTests
    {
        readonly StubServerFixture _stub;
        /// <summary>
        /// xUnit builds the class anew for each test, so every test gets a fresh folder for its
        /// configuration, log and NewFile output.
        /// </summary>
        readonly string _folder = TestComponents.NewFolder();
        readonly ILogger _logger;
        readonly string _host;

        public EnterpriseApiTests(StubServerFixture stub)
        {
            _stub = stub;
            var configuration = TestComponents.Configuration(_folder);
            // Auth takes the bare host. The scheme is added for the provider below, and the revoke
            // URL in the first test spells it out itself.
            configuration.Auth = StubServerFixture.Host;
            _logger = TestComponents.Logger(configuration, _folder);
            // The host as 008 builds it for EnterpriseApiProvider.
            _host = new UriBuilder(Uri.UriSchemeHttps, configuration.Auth).ToString();
        }

        /// <summary>
        /// With no token given, it calls _stub.SignIn() each time a provider is made. The second
        /// constructor argument is always null here.
        /// </summary>
        EnterpriseApiProvider Api(string token = null) => new EnterpriseApiProvider(_host, null, token ?? _stub.SignIn(), _logger);

        string NewFile(string name, string text)
        {
            // The file goes into this test's own folder, and an existing file of the same name is
            // overwritten.
            var path = Path.Combine(_folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void CodeIsExchangedForTokensThatRefreshAndAreRevoked()
        {
            // The authorization code flow: a code taken from the stub is exchanged at the token
            // endpoint, and error reports any failure.
            var token = OAuthHelper.Token(_stub.TokenRequest(OAuthTokenRequestData.GrantTypes.authorization_code, _stub.AuthorizeCode()), out var error);
            Assert.Equal("", error);
            // The refresh grant sends the refresh_token from the first exchange. A different
            // access_token shows that a new token was issued.
            var refreshed = OAuthHelper.Token(_stub.TokenRequest(OAuthTokenRequestData.GrantTypes.refresh_token, token.refresh_token), out error);
            Assert.NotEqual(token.access_token, refreshed.access_token);

            // Revokes the refreshed token at the account logout URL. After that, the provider gets
            // ERR_AUTH_UNAUTHORIZED back in Errors instead of an exception.
            OAuthHelper.Revoke(new OAuthRevokeRequestData { Url = $"https://{StubServerFixture.Host}/seos/v3/acfs/account/logout", AccessToken = refreshed.access_token });

            var user = Api(refreshed.access_token).GetCurrentUserAsync().Result;
            Assert.Equal("ERR_AUTH_UNAUTHORIZED", user.Errors.Errors[0].Code);
        }

        [Fact]
        public void UsedCodeIsRefusedWithTheServersDescription()
        {
            // The same code is exchanged twice. The first exchange uses it up, so the second
            // returns a null token, and error holds the server's description, which contains
            // "invalid".
            var code = _stub.AuthorizeCode();
            OAuthHelper.Token(_stub.TokenRequest(OAuthTokenRequestData.GrantTypes.authorization_code, code), out _);

            var token = OAuthHelper.Token(_stub.TokenRequest(OAuthTokenRequestData.GrantTypes.authorization_code, code), out var error);

            Assert.Null(token);
            Assert.Contains("invalid", error);
        }

        [Fact]
        public async Task FolderIsCreatedRenamedAndDeleted()
        {
            var api = Api();
            // A provider made later with another token leaves this one's requests as they were.
            Api("another token");
            var me = (await api.GetCurrentUserAsync()).Data;
            // The "N" format gives 32 hex digits with no hyphens, so the name stays unique on the
            // shared server.
            var name = "Reports " + Guid.NewGuid().ToString("N");

            // The folder is made under BasedirId with the flag set to true, and the server reports
            // it as syncable and updatable.
            var folder = (await api.AddFolderAsync(me.BasedirId, name, true)).Data;
            Assert.True(folder.IsSyncable && folder.RolePermissions.CanUpdate);
            Assert.Null((await api.RenameFolderAsync(folder.Id, name + " 2")).Errors);
            Assert.Equal(name + " 2", (await api.GetFolderAsync(folder.Id)).Data.Name);
            Assert.Null((await api.DeleteFolderAsync(folder.Id)).Errors);

            // Once deleted, reading the folder returns the ERR_ENTITY_DELETED_PERMANENTLY code in
            // Errors.
            Assert.Equal("ERR_ENTITY_DELETED_PERMANENTLY", (await api.GetFolderAsync(folder.Id)).Errors.Errors[0].Code);
        }

        [Fact]
        public async Task FileIsUploadedReadBackRenamedMovedAndDeleted()
        {
            var api = Api();
            var me = (await api.GetCurrentUserAsync()).Data;
            // Two folders under MydirId: the file is uploaded into the first and then moved into
            // the second.
            var first = (await api.AddFolderAsync(me.MydirId, Guid.NewGuid().ToString("N"), false)).Data;
            var second = (await api.AddFolderAsync(me.MydirId, Guid.NewGuid().ToString("N"), false)).Data;
            var path = NewFile("figures.txt", "quarterly figures");

            var uploaded = (await api.UploadFileToFolderAsync(path, first.Id, null)).Data;
            var read = (await api.GetFileAsync(uploaded.Id)).Data;
            // The Fingerprint returned by the server must equal Cryptography.GetMd5 of the local
            // file.
            Assert.Equal(Cryptography.GetMd5(path), read.Fingerprint);
            // The stub keeps uploaded bytes under DataDir/files, named by file id, so the stored
            // copy can be compared byte for byte.
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(_stub.DataDir, "files", uploaded.Id.ToString())));

            Assert.Null((await api.RenameFileAsync(uploaded.Id, "renamed.txt")).Errors);
            // Single fails the test unless the move returns exactly one file.
            var moved = (await api.MoveFilesToFolderAsync(second.Id, uploaded.Id)).Data.Files.Single();
            // A single tuple comparison checks both the name set by the earlier rename and the new
            // parent.
            Assert.Equal(("renamed.txt", second.Id), (moved.Name, moved.ParentId));
            Assert.Null((await api.DeleteFileAsync(uploaded.Id)).Errors);

            // After deletion, only the presence of Errors is checked, not a particular code.
            Assert.NotNull((await api.GetFileAsync(uploaded.Id)).Errors);
        }

        [Fact]
        public async Task MailIsSentWithTwoAttachments()
        {
            var api = Api();
            var mail = new Message
            {
                To = "anna@example.com; ben@example.com", Subject = "Figures", Body = "See the files.",
                Attachments = new ObservableCollection<IAttachment>
                    { new Attachment { FullPath = NewFile("a.txt", "first") }, new Attachment { FullPath = NewFile("b.txt", "second") } }
            };

            // The attachments are uploaded first, then the mail is sent. Both calls report
            // success.
            Assert.True(await api.AttachFilesToMail(mail, CancellationToken.None));
            Assert.True((await api.SendMail(mail, CancellationToken.None)).Data);

            // Last takes the newest mail the stub recorded, because earlier tests in the
            // collection may have sent mail too.
            var received = JArray.Parse(_stub.Get("/stub/mails")).Last;
            // The single To string, split on the semicolon, must arrive as two separate addresses
            // with the space removed.
            Assert.Equal(new[] { "anna@example.com", "ben@example.com" }, received["to"].ToObject<string[]>());
            // The names are sorted before comparing, so the order in which the attachments arrive
            // does not matter.
            Assert.Equal(new[] { "a.txt", "b.txt" }, received["files"].Select(f => (string)f["name"]).OrderBy(n => n));
        }

        [Fact]
        public async Task FolderNameAlreadyTakenIsReturnedAsServerError()
        {
            var api = Api();
            var me = (await api.GetCurrentUserAsync()).Data;
            var name = Guid.NewGuid().ToString("N");
            // The first add is not checked. It only makes sure the name is already taken in this
            // parent.
            await api.AddFolderAsync(me.MydirId, name, false);

            var again = await api.AddFolderAsync(me.MydirId, name, false);

            Assert.Null(again.Data);
            Assert.Equal("ERR_ENTITY_EXISTS", again.Errors.Errors[0].Code);
        }

        /// <summary>
        /// A minimal IMessage. Acl is fixed to verify_recipient, there is no expiry, and expiry
        /// links are off. The test never sets FilesId.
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
        /// Name comes from FullPath, so FullPath is the only member the tests set.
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
