using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Gallerel.Sync.Common;

namespace Gallerel.Utilities.Network
{
    public static class Helper
    {
        /// <summary>
        /// A stable id of this computer: the MD5 of its name and the address of its first
        /// network adapter, as 32 hex digits.
        /// </summary>
        public static string GetComputerUniqueId()
        {
            var adapter = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .OrderBy(a => a, StringComparer.Ordinal)
                .FirstOrDefault(a => a.Length > 0);
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + adapter));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Sends the request through the proxy the settings name: none, the system's (Auto) or
        /// the given address, with the credentials when it asks for them.
        /// </summary>
        public static void SetProxy(HttpWebRequest request, InternetProxy proxy)
        {
            if (proxy == null)
            {
                return;
            }

            switch (proxy.Type)
            {
                case ProxyType.None:
                    request.Proxy = null;
                    break;
                case ProxyType.Manual:
                    request.Proxy = new WebProxy(proxy.Address + (string.IsNullOrEmpty(proxy.Port) ? "" : ":" + proxy.Port), true);
                    break;
            }

            if (proxy.UseAuth && request.Proxy != null)
            {
                request.Proxy.Credentials = new NetworkCredential(proxy.UserName, proxy.Password);
            }
        }
    }
}
