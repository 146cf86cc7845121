using System;
using System.Runtime.InteropServices;

namespace Gallerel.Utilities.Network
{
    /// <summary>
    /// The proxy of this process's WinINet/URL Moniker connections (the embedded browser). A
    /// global setting applies to all of WinINet in the process, otherwise to the URL Moniker
    /// session only.
    /// </summary>
    public static class WinINet
    {
        /// <summary>
        /// These values are passed unchanged to WinINet and urlmon, so they must keep their native
        /// values.
        /// </summary>
        private const int INTERNET_OPTION_PROXY = 38;
        private const int INTERNET_OPEN_TYPE_PRECONFIG = 0;
        private const int INTERNET_OPEN_TYPE_DIRECT = 1;
        private const int INTERNET_OPEN_TYPE_PROXY = 3;

        /// <summary>
        /// Same layout as the native structure; it is copied into unmanaged memory before each
        /// call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct INTERNET_PROXY_INFO
        {
            public int dwAccessType;
            public IntPtr lpszProxy;
            public IntPtr lpszProxyBypass;
        }

        [DllImport("urlmon.dll", CharSet = CharSet.Ansi)]
        private static extern int UrlMkSetSessionOption(int option, IntPtr buffer, int length, int reserved);

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr handle, int option, IntPtr buffer, int length);

        /// <summary>
        /// True: connect directly; false: use the system (preconfigured) proxy.
        /// </summary>
        public static void SetConnectionNoProxy(bool noProxy)
        {
            // Changes only the URL Moniker session, never the global setting.
            SetProxy(false, noProxy ? INTERNET_OPEN_TYPE_DIRECT : INTERNET_OPEN_TYPE_PRECONFIG, null);
        }

        public static void SetConnectionProxy(bool global, string address)
        {
            SetProxy(global, INTERNET_OPEN_TYPE_PROXY, address);
        }

        public static void RestoreSystemProxy()
        {
            // Changes only the session, so a global proxy set by SetConnectionProxy(true, ...)
            // stays.
            SetProxy(false, INTERNET_OPEN_TYPE_PRECONFIG, null);
        }

        private static void SetProxy(bool global, int accessType, string address)
        {
            var info = new INTERNET_PROXY_INFO
            {
                dwAccessType = accessType,
                lpszProxy = address == null ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(address),
                lpszProxyBypass = Marshal.StringToHGlobalAnsi("local")
            };
            var size = Marshal.SizeOf(info);
            var buffer = Marshal.AllocCoTaskMem(size);
            try
            {
                // The buffer is newly allocated, so there is no old content to free.
                Marshal.StructureToPtr(info, buffer, false);
                if (global)
                {
                    InternetSetOption(IntPtr.Zero, INTERNET_OPTION_PROXY, buffer, size);
                }
                else
                {
                    UrlMkSetSessionOption(INTERNET_OPTION_PROXY, buffer, size, 0);
                }
            }
            finally
            {
                // The strings must live until the call returns, so they are freed only here.
                // FreeHGlobal does nothing for the zero pointer left when address is null.
                Marshal.FreeCoTaskMem(buffer);
                Marshal.FreeHGlobal(info.lpszProxy);
                Marshal.FreeHGlobal(info.lpszProxyBypass);
            }
        }
    }
}
