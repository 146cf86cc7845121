/*
 * Drives the desktop-edit provider end to end against the server run by StubServerFixture. The
 * static constructor puts the editor programs from the stubs folder first on PATH and creates the
 * Word, Excel and PowerPoint ProgID keys. Each test instance signs in, builds the provider on an
 * STA thread that runs a message loop, compiles a user32 library beside the assembly if none is
 * there, routes the provider's notifications and errors into one queue, and starts it. Tests send
 * HTTP requests to the provider's local listener and wait on that queue for texts built from
 * DesktopEditResource. Dispose stops the provider after each test.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Gallerel.EnterpriseApi;
using Gallerel.L10N.StringRepository.Resources.DesktopEdit;
using Gallerel.ServerAccessUtilities;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Gallerel.Tests
{
    /// <summary>
    /// Classes in this collection share one StubServerFixture, and xUnit does not run them in
    /// parallel with each other.
    /// </summary>
    [Collection(StubServerCollection.Name)]
    public class DesktopEditTests : IDisposable
    {
        readonly StubServerFixture _stub;
        readonly string _folder = TestComponents.NewFolder();
        readonly IServerFacade _server;
        readonly ILogger _logger;
        readonly IDesktopEditProvider _provider;
        /// <summary>
        /// Provider events add to this queue from other threads, and Expect blocks on it with a
        /// timeout.
        /// </summary>
        readonly BlockingCollection<string> _messages = new BlockingCollection<string>();

        /// <summary>
        /// The folder is resolved from this source file's compile-time path, taken two levels up,
        /// so the source tree must be present where the tests run.
        /// </summary>
        static readonly string Stubs = Path.Combine(SourceFolder(), "..", "..", "stubs");

        static DesktopEditTests()
        {
            // The editors this machine lacks: the stand-in first on PATH and the keys the code reads.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "DesktopEditors") + ":" + Environment.GetEnvironmentVariable("PATH"));
            foreach (var application in new[] { "Word", "Excel", "PowerPoint" })
                using (var key = Registry.ClassesRoot.CreateSubKey(application + ".Application"))
                    key.SetValue("", application + " stand-in");
        }

        public DesktopEditTests(StubServerFixture stub)
        {
            _stub = stub;
            var configuration = TestComponents.Configuration(_folder);
            configuration.Auth = StubServerFixture.Host;
            var logger = _logger = TestComponents.Logger(configuration, _folder);
            var brandable = new TestComponents.Brandable();
            // The list-calls logger writes into the test folder. The two nulls go where
            // SyncEngineTests passes the folders store and the file-info repository.
            _server = TestComponents.Create<IServerFacade>(logger, TestComponents.Create<IListCallsLogger>(_folder, 1000000L, 1),
                configuration, brandable, null, null);
            // The fixture's sign-in token makes the facade's calls authorized, and OpenBody reuses
            // it for the enterprise API.
            _server.AccessToken = stub.SignIn();

            // Made on a thread with a message loop, as on SyncIt's UI thread: the editor is started through its window.
            var made = new TaskCompletionSource<IDesktopEditProvider>();
            var ui = new Thread(() =>
            {
                // SetResult comes before Application.Run because Run does not return while the
                // loop is alive.
                made.SetResult(TestComponents.Create<IDesktopEditProvider>(_server, logger, brandable, configuration));
                Application.Run();
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Blocks the constructor until the UI thread has made the provider.
            _provider = made.Task.Result;
            // The user32 stand-in goes beside the assembly as loaded (the test run may load a shadow copy).
            var user32 = Path.Combine(Path.GetDirectoryName(_provider.GetType().Assembly.Location), "libuser32.so");
            if (!File.Exists(user32))
                Process.Start("gcc", $"-shared -fPIC -o \"{user32}\" \"{Path.Combine(Stubs, "user32", "user32.c")}\"").WaitForExit();
            // The provider asks for the client's host through this event, and the answer is the
            // fixture's host.
            _provider.ClientHostRequested += () => StubServerFixture.Host;
            // Notifications and errors go into the same queue, so Expect can wait for either kind.
            _provider.NotificationRequested += (message, severity) => _messages.Add(message);
            _provider.ErrorOccurred += _messages.Add;
            _provider.Start();
        }

        /// <summary>
        /// xUnit disposes each test instance, so the provider is stopped after every test. The next
        /// test's constructor then starts a new one.
        /// </summary>
        public void Dispose() => _provider.Stop();

        static string SourceFolder([CallerFilePath] string file = "") => Path.GetDirectoryName(file);

        /// <summary>
        /// Sends the request to the provider's listener on port 34567, writes a body only when one
        /// is given, and returns the reply with surrounding whitespace trimmed.
        /// </summary>
        static string Call(string method, string path, string body = null)
        {
            var request = WebRequest.CreateHttp("https://localhost:34567/" + path);
            request.Method = method;
            if (body != null)
                using (var writer = new StreamWriter(request.GetRequestStream()))
                    writer.Write(body);
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd().Trim();
        }

        string Expect(string message)
        {
            // Messages that do not start with the prefix are dropped. Each TryTake waits up to 30
            // seconds, so the whole wait can run longer while unrelated messages keep arriving.
            // The exception is thrown once 30 seconds pass with no message at all.
            while (_messages.TryTake(out var next, 30000))
                if (next.StartsWith(message))
                    return next;
            throw new TimeoutException(message);
        }

        string OpenBody(string name, string text)
        {
            var path = Path.Combine(_folder, name);
            File.WriteAllText(path, text);
            var api = new EnterpriseApiProvider($"https://{StubServerFixture.Host}/", null, _server.AccessToken, _logger);
            // The file is uploaded into the user's MydirId folder, and its server id is what the
            // body sends as fileId.
            var file = api.UploadFileToFolderAsync(path, api.GetCurrentUserAsync().Result.Data.MydirId, new Progress<int>()).Result.Data;
            // The web app hands over a token of its own session.
            var token = OAuthHelper.Token(_stub.TokenRequest(OAuthTokenRequestData.GrantTypes.authorization_code, _stub.AuthorizeCode()), out _);
            // The body carries the web session's refresh_token, not the facade's access token. For
            // example, "host=localhost&token=R&fileId=F".
            return $"host={StubServerFixture.Host}&token={token.refresh_token}&fileId={file.Id}";
        }

        [Fact]
        public void RequestsAnswerWithoutQueryAndKeepValuesAsSent()
        {
            Assert.Equal("{\"running\":true,\"version\":\"1\"}", Call("GET", "status"));
            // The fileId "AbC==" must come back as the reply's key with its '=' signs intact, with
            // no query string needed on status.
            Assert.Contains("\"AbC==\":{", Call("GET", $"progress?host={StubServerFixture.Host}&fileId=AbC=="));
        }

        [Fact]
        public void OpenedFileIsEditedAndSentBack()
        {
            var name = Guid.NewGuid().ToString("N") + ".txt";
            var body = OpenBody(name, "first version\n");
            // With a body like "host=localhost&token=R&fileId=F", splitting on '=' gives "host",
            // "localhost&token", "R&fileId" and "F", so index 3 is the id. This holds only while
            // the token and the id contain no '='.
            var id = body.Split('=')[3];

            Assert.Equal("{\"success\":true}", Call("POST", "open", body));

            // The downloaded copy is held open as the editor holds it on Windows (Linux has no locks between processes).
            var copy = Expect(DesktopEditResource.FileDownloaded.Split('\'')[0]).Split('\'')[1];
            using (new FileStream(copy, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                Expect(string.Format(DesktopEditResource.FileUpdated, name));
                // The server keeps the file under DataDir/files/<id>. The expected text is the
                // uploaded content followed by the line the editor program from the stubs folder
                // appends.
                Assert.Equal("first version\nEdited by the desktop editor stand-in.\n", File.ReadAllText(Path.Combine(_stub.DataDir, "files", id)));
                var progress = JObject.Parse(Call("GET", $"progress?host={StubServerFixture.Host}&fileId={id}"))[id];
                Assert.True((bool)progress["isEditing"]);
                Assert.NotEqual(JTokenType.Null, progress["lastModified"].Type);

                // While the copy is still held, a second open of the same body is refused with
                // success false and a FileAlreadyOpened notice.
                Assert.Equal("{\"success\":false}", Call("POST", "open", body));
                Expect(string.Format(DesktopEditResource.FileAlreadyOpened, name));
            }
        }

        [Fact]
        public void FileWithAnEqualsSignInItsNameIsDownloaded()
        {
            // The name reaches the provider only through the server's file record, and the
            // downloaded path must still end with it, '=' included.
            var name = "a=b" + Guid.NewGuid().ToString("N") + ".txt";

            Assert.Equal("{\"success\":true}", Call("POST", "open", OpenBody(name, "first version\n")));

            Assert.EndsWith(name, Expect(DesktopEditResource.FileDownloaded.Split('\'')[0]).Split('\'')[1]);
        }

        [Fact]
        public void FileOfAnotherTypeIsRefused()
        {
            var name = Guid.NewGuid().ToString("N") + ".png";

            // The reply is not checked. Only the notification below matters.
            Call("POST", "open", OpenBody(name, "not an office file"));

            // The resource gets the name directly followed by the MIME type in parentheses, with
            // no space between them.
            Expect(string.Format(DesktopEditResource.FileNotSupported, name + "(image/png)"));
        }
    }
}
