/*
 * Version 1 creation settings for a virtual disk: a size limit, block and sector sizes, and parent
 * and source path pointers.
 */
using System;

namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    struct CREATE_VIRTUAL_DISK_PARAMETERS_Version1
    {
        public Guid UniqueId;
        public ulong MaximumSize;
        public uint BlockSizeInBytes;
        public uint SectorSizeInBytes;
        public IntPtr ParentPath;
        public IntPtr SourcePath;
    }
}
