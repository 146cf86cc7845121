using System;

namespace Gallerel.Utilities.Network
{
    /// <summary>
    /// Thrown when the server is reached through a proxy that wants credentials and none are set.
    /// </summary>
    public class ProxyAuthException : Exception
    {
    }
}
