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

        ProxyIsNotAuthenticated
    }
}
