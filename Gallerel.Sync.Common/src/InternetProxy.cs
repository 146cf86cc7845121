/*
 * Turns the user's proxy configuration into a proxy description for outgoing requests. The
 * constructor switches on the configured proxy type: None clears everything, Auto leaves address
 * and port empty, and Manual copies server and port and sets the HTTP scheme. For Auto and Manual,
 * the ProxyCheck flag decides whether the user name and the separately passed password are used.
 * Equals and GetHashCode compare two descriptions by address and credentials only.
 */
using Gallerel.Sync.Common.Interfaces;
using System;

namespace Gallerel.Sync.Common
{
    public class InternetProxy
    {
        public string Address { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool UseAuth { get; set; }
        public ProxyType Type { get; set; }
        public string Port { get; set; }
        public string ProtocolType { get; set; }

        /// <summary>
        /// The password always comes from proxyPassword, never from the configuration. A ProxyType
        /// value that matches no case leaves every property null or false, and ProtocolType stays
        /// null for None and Auto.
        /// </summary>
        public InternetProxy(IConfiguration configuration, string proxyPassword)
        {
            switch (configuration.ProxyType)
            {
                case ProxyType.None:
                    Type = ProxyType.None;
                    Address = string.Empty;
                    Password = string.Empty;
                    UserName = string.Empty;
                    Port = string.Empty;
                    UseAuth = false;
                    break;
                case ProxyType.Auto:
                    Type = ProxyType.Auto;
                    Address = string.Empty;
                    Port = string.Empty;

                    if (configuration.ProxyCheck)
                    {
                        UseAuth = true;
                        Password = proxyPassword;
                        UserName = configuration.ProxyUserName;
                    }
                    else
                    {
                        UseAuth = false;
                        Password = string.Empty;
                        UserName = string.Empty;
                    }
                    break;
                case ProxyType.Manual:
                    Type = ProxyType.Manual;
                    Address = configuration.ProxyServer;
                    Port = configuration.ProxyPort;
                    ProtocolType = Uri.UriSchemeHttp;

                    if (configuration.ProxyCheck)
                    {
                        UseAuth = true;
                        Password = proxyPassword;
                        UserName = configuration.ProxyUserName;
                    }
                    else
                    {
                        UseAuth = false;
                        Password = string.Empty;
                        UserName = string.Empty;
                    }

                    break;
            }
        }

        public override bool Equals(object obj)
        {
            var proxy = obj as InternetProxy;
            if (proxy != null)
            {
                var oProxy = proxy;
                // Type, Port, UseAuth and ProtocolType are ignored here. Address and user name
                // compare case-insensitively and the password exactly, so "Proxy.Local"/"Bob"
                // equals "proxy.local"/"bob" with the same password, even on a different port.
                return Address.Equals(oProxy.Address, StringComparison.OrdinalIgnoreCase) && UserName.Equals(oProxy.UserName, StringComparison.OrdinalIgnoreCase) && Password.Equals(oProxy.Password, StringComparison.Ordinal);
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Uses the same three fields and the same comparers as Equals, so equal proxies get
            // equal hashes.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Address) + StringComparer.OrdinalIgnoreCase.GetHashCode(UserName) + Password.GetHashCode();
        }
    }
}
