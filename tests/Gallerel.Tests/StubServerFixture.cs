using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Gallerel.ServerAccessUtilities;
using Gallerel.Sync.Common;
using Xunit;

namespace Gallerel.Tests
{
    /// <summary>
    /// Runs the stub server (stubs/GallerelServer/bin, built beforehand with Gallerel.sln or `dotnet build stubs/GallerelServer`) on
    /// https://localhost:443 for the tests of a collection, trusts its certificate for Mono, and stops it at the end.
    /// Use: [Collection(StubServerCollection.Name)] on the class and a StubServerFixture constructor argument;
    /// the client's host (Configuration.Auth) is Host; SignIn() gives an access token; DataDir holds the stored files.
    /// </summary>
    public sealed class StubServerFixture : IDisposable
    {
        public const string Host = "localhost";
        public string DataDir { get; }
        readonly string _folder = TestComponents.NewFolder();
        readonly Process _server;

        public StubServerFixture()
        {
            DataDir = Path.Combine(_folder, "data");
            var server = Path.Combine(SourceFolder(), "..", "..", "stubs", "GallerelServer", "bin", "GallerelServer.dll");
            var deadline = DateTime.UtcNow.AddMinutes(10);
            // Port 443 may be held by another run's stub: start again until this one gets it.
            while (true)
            {
                _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" --data \"{DataDir}\" --certs \"{_folder}\"")
                    { UseShellExecute = false, RedirectStandardOutput = true });
                string line;
                while ((line = _server.StandardOutput.ReadLine()) != null && !line.Contains("ready")) { }
                if (line != null) break;
                if (DateTime.UtcNow > deadline) throw new InvalidOperationException("The stub server did not start.");
                Thread.Sleep(2000);
            }
            Task.Run(() => _server.StandardOutput.ReadToEnd());
            try
            {
                // cert-sync twice: its first run may remove the new certificate together with an older one of the same name.
                Run("cert-sync", $"--quiet --user \"{Path.Combine(_folder, "localhost.pem")}\"");
                Run("cert-sync", $"--quiet --user \"{Path.Combine(_folder, "localhost.pem")}\"");
                Run("certmgr", $"-add -c Trust \"{Path.Combine(_folder, "localhost.cer")}\"");
                if (Get("/healthz") != "OK\n") throw new InvalidOperationException("The stub server is not healthy.");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public string Get(string path)
        {
            using (var client = new WebClient())
                return client.DownloadString($"https://{Host}{path}");
        }

        /// <summary>The code the sign-in window gets from the server's authorize page.</summary>
        public string AuthorizeCode()
        {
            var request = WebRequest.CreateHttp($"https://{Host}/oauth/authorize?client_id=test&redirect_uri=https%3A%2F%2F{Host}%2Foauth_callback.php");
            request.AllowAutoRedirect = false;
            using (var response = request.GetResponse())
                return response.Headers["Location"].Split('=')[1];
        }

        public OAuthTokenRequestData TokenRequest(OAuthTokenRequestData.GrantTypes grantType, string grantValue)
        {
            return new OAuthTokenRequestData
            {
                ClientId = "test", ClientSecret = "test", GrantType = grantType, GrantValue = grantValue,
                Host = Host, RedirectUri = $"https://{Host}/oauth_callback.php"
            };
        }

        public string SignIn()
        {
            var request = TokenRequest(OAuthTokenRequestData.GrantTypes.authorization_code, AuthorizeCode());
            return OAuthHelper.Token(request, out _).access_token;
        }

        static string SourceFolder([CallerFilePath] string file = "") => Path.GetDirectoryName(file);

        static void Run(string program, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }

        public void Dispose()
        {
            if (!_server.HasExited) _server.Kill();
            _server.WaitForExit();
            Directory.Delete(_folder, true);
        }
    }

    [CollectionDefinition(Name)]
    public class StubServerCollection : ICollectionFixture<StubServerFixture>
    {
        public const string Name = "stub server";
    }
}
