using System.Threading;
using System.Threading.Tasks;
using Gallerel.Sync.Common;

namespace Gallerel.Sync.V3Api
{
    /// <summary>
    /// IServerFacade members SyncIt calls.
    /// </summary>
    public partial class V3ApiProvider
    {
        /// <summary>
        /// Pings, unless a ping is in progress: its health check raises RetryingToConnect, whose
        /// handler connects again, so pinging there would never end.
        /// </summary>
        public Task Connect() => PingLock.IsHeld ? Task.CompletedTask : Ping();

        public Profile Profile => _profileData == null ? null : _v3Adapter.ToProfile(_profileData);

        /// <summary>
        /// The server has no call that changes the profile, so nothing is sent.
        /// </summary>
        public Task UpdateProfile(Profile profile, CommandSource commandSource)
        {
            Logger.WriteLine(Severity.Info, $"Profile change from {commandSource} is not sent: the server has no call for it");
            return Task.CompletedTask;
        }

        public Task RevokeAsync() => Task.Run(() =>
        {
            Logout();
            AuthState = Common.AuthorizationState.NotAuthorized;
        });

        public Task HandleErrorCodes(string errorCode) => Task.Run(() => CheckAndHandleErrorInResponse(errorCode, false, true));

        public void CancelPendingRequests()
        {
            var pending = _cancellationTokenSource;
            _cancellationTokenSource = new CancellationTokenSource();
            pending?.Cancel();
        }

        public string IssuedRefreshToken { get; set; }
    }
}
