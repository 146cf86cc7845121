using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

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
    }
}
