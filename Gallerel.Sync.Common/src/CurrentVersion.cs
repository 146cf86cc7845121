/*
 * A plain field bag for an update check: error code and text, availability, location and the
 * auto-update flag.
 */
using Gallerel.Sync.Common.Utilities;

namespace Gallerel.Sync.Common
{
    public class CurrentVersion
    {
        public int ErrorCode;
        public string Location;
        public bool IsUpdateAvailable;
        public string Error;
        public bool AutoUpdateEnabled;
    };
}
