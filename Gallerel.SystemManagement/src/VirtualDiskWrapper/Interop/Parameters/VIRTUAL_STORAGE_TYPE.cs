/*
 * Pairs a storage device type with a vendor GUID to name the virtual disk format.
 */
using System;

namespace Gallerel.SystemManagement.VirtualDiskWrapper.Interop.Parameters
{
    struct VIRTUAL_STORAGE_TYPE
    {
        public STORAGE_TYPE_DEVICE DeviceId;
        public Guid VendorId;
    }
}
