using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Gallerel.Utilities.PInvoke
{
    /// <summary>
    /// A Windows shortcut (.lnk) built through the shell's ShellLink COM object.
    /// </summary>
    public class ShellLink : IDisposable
    {
        /// <summary>
        /// Show commands handed to SetShowCmd.
        /// </summary>
        public enum LinkDisplayMode
        {
            edmNormal = 1,
            edmMaximized = 3,
            edmMinimized = 7
        }

        /// <summary>
        /// The COM object is created along with this instance. Each setter writes to it at once, so
        /// Save must come after the setters.
        /// </summary>
        private IShellLinkW _link = (IShellLinkW)new CShellLink();

        public string Target { set { _link.SetPath(value); } }

        public string WorkingDirectory { set { _link.SetWorkingDirectory(value); } }

        public string Description { set { _link.SetDescription(value); } }

        public string IconPath { set { _link.SetIconLocation(value, 0); } }

        public LinkDisplayMode DisplayMode { set { _link.SetShowCmd((int)value); } }

        /// <summary>
        /// true makes linkFile the object's current file.
        /// </summary>
        public void Save(string linkFile)
        {
            ((IPersistFile)_link).Save(linkFile, true);
        }

        /// <summary>
        /// Releases the COM object once; any setter or Save after this hits a null reference.
        /// </summary>
        public void Dispose()
        {
            if (_link != null)
            {
                Marshal.ReleaseComObject(_link);
                _link = null;
            }
        }

        /// <summary>
        /// The shell's ShellLink class; new creates it through COM.
        /// </summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class CShellLink
        {
        }

        /// <summary>
        /// COM calls go by vtable slot, so these methods must keep the native order, unused ones
        /// included.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, uint flags);
            void GetIDList(out IntPtr idList);
            void SetIDList(IntPtr idList);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int maxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int maxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short hotkey);
            void SetHotkey(short hotkey);
            void GetShowCmd(out int showCmd);
            void SetShowCmd(int showCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int maxIconPath, out int icon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, uint reserved);
            void Resolve(IntPtr hwnd, uint flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }
    }
}
