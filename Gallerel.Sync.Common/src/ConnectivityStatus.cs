/*
 * Network and server reachability states with six base values, NotDefined (0) to
 * ProxyIsNotAuthenticated (5); most later names alias one of them.
 */
namespace Gallerel.Sync.Common
{
    public enum ConnectivityStatus
    {
        NotDefined,

        NotConnected,

        VpnRequired,

        Connected,

        ConnectedToServer,

        ProxyIsNotAuthenticated,

        NotChecked = NotDefined,
        Offline = NotConnected,
        Down = NotConnected,
        EventAboutLanRemoved = NotConnected,
        InternetNotWorking = VpnRequired,
        DownWithoutVpn = VpnRequired,
        /// <summary>
        /// This aliases ConnectedToServer (4), not Connected (3), so it never equals Online or Ok.
        /// </summary>
        ConnectedNotSignedIn = ConnectedToServer,
        // One value: the server answers.
        HasNetwork = Connected,
        Online = Connected,
        InternetWorking = Connected,
        Ok = Connected,
        Success = Connected,
        GoodConnectionAndAccess = Connected,
        EventAboutAuthenticationIssue = ProxyIsNotAuthenticated,
        ProxyAuthFailed = ProxyIsNotAuthenticated,
        PosibleProxyAuth = ProxyIsNotAuthenticated,
        /// <summary>
        /// Takes the number after PosibleProxyAuth (5), so it is 6, and EventAboutLanAppeared is 7.
        /// </summary>
        ProxyServerNotAvailable,
        EventAboutLanAppeared
    }
}
