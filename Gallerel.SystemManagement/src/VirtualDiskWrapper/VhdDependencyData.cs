/*
 * Plain data holder grouping a full path, volume id and drive letter.
 */
namespace Gallerel.SystemManagement.VirtualDiskWrapper
{
    public class VhdDependencyData
    {
        public string FullPath;
        public string VolumeId;
        public string DriveLetter;
    }
}
