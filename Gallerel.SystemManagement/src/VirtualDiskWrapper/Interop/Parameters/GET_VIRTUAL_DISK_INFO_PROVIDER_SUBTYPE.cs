namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    /// <summary>
    /// Typedef enumeration that indicates the format of the backing virtual hard disk, within the
    /// GET_VIRTUAL_DISK_INFO_PROVIDER_SPECIFIC_INFO structure.
    /// </summary>
    enum GET_VIRTUAL_DISK_INFO_PROVIDER_SUBTYPE
    {
        /// <summary>
        /// Numbering starts at 2, so Dynamically_expandable is 3 and Differencing is 4, and zero
        /// has no name.
        /// </summary>
        Fixed = 2,
        Dynamically_expandable,
        Differencing
    }
}
