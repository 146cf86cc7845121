namespace Gallerel.Sync.Common
{
    /// <summary>
    /// Connection states reported by the server layer; NotDefined is the default value 0.
    /// </summary>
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
        EventAboutLanAppeared = Connected,
        ConnectedNotSignedIn = Connected,
        // One value: the server answers.
        HasNetwork = ConnectedToServer,
        Online = ConnectedToServer,
        InternetWorking = ConnectedToServer,
        Ok = ConnectedToServer,
        Success = ConnectedToServer,
        GoodConnectionAndAccess = ConnectedToServer,
        EventAboutAuthenticationIssue = ProxyIsNotAuthenticated,
        ProxyAuthFailed = ProxyIsNotAuthenticated,
        PosibleProxyAuth = ProxyIsNotAuthenticated,
        ProxyServerNotAvailable
    }
}
