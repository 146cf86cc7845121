namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    /// <summary>
    /// GET_VIRTUAL_DISK_INFO with its Size member (Version GET_VIRTUAL_DISK_INFO_SIZE, 32 bytes,
    /// the size of the native union's largest member).
    /// </summary>
    public struct GET_VIRTUAL_DISK_INFO
    {
        public uint Version;
        public ulong VirtualSize;
        public ulong PhysicalSize;
        public uint BlockSize;
        public uint SectorSize;
    }
}
