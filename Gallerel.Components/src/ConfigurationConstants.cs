/*
 * Holds constants shared across the components: registry key paths for sync points and their
 * policy counterparts, registry value names, a default app id, and numeric limits for scheduling,
 * log size, free disk space and double comparison.
 */
using System;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;
using Microsoft.Win32;

namespace Gallerel.Components
{
    internal static class ConfigurationConstants
    {
        /// <summary>
        /// Each key path ends with a backslash, so appending a sync point name directly yields a
        /// subkey path.
        /// </summary>
        internal const string SyncPointsKeyName = @"Software\Gallerel\bridafen\Syncpoints\";
        internal const string SyncPointsPoliciesKeyName = @"Software\Policies\Gallerel\bridafen\Syncpoints\";
        internal const string PoliciesKeyName = @"Software\Policies\Gallerel\";

        internal const string Hostname = "AuthServer";
        internal const string RegAppId = "AppId";
        internal const string Token = "Token";
        internal const string Guid = "GUID";
        internal const string DefualtAppId = "1000";
        internal const double SyncScheduleHourly = 1.0; //every hour = 1 hour
        /// <summary>
        /// 5 × 1024 = 5120 bytes.
        /// </summary>
        internal const long MinLogFileSise = 5L * 1024L;
        internal const double Tolerance = 0.000001d; // !! Double comparision tolerance; ex. (d1 >= d2) || !d1.TolerantEqual(d2) 
        /// <summary>
        /// 200 × 1024 × 1024 = 209,715,200 bytes.
        /// </summary>
        internal const ulong MinHddFreeSpace = 200L * 1024L * 1024L; //200 Mb
        internal const string DisableBridafenAutoUpdate = "DisableBridafenAutoUpdate";
        internal const string BridafenServer = "BridafenServer";
        internal const string DriveLetterToStartSearchWith = "DriveLetterToStartSearchWith";
    }
}
