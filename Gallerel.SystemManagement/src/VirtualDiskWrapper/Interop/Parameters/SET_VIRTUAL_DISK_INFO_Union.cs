/*
 * Overlays a string pointer and a GUID at offset zero, so a value holds one or the other, never
 * both.
 */
using System;
using System.Runtime.InteropServices;

namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    [StructLayout(LayoutKind.Explicit)]
    struct SET_VIRTUAL_DISK_INFO_Union
    {
        [FieldOffset(0)]
        public IntPtr ParentFilePath;
        [FieldOffset(0)]
        public Guid UniqueIdentifier;
    }
}
