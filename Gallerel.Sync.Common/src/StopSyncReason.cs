/*
 * Reasons given when sync stops: regular, lost connection and shutdown, plus cases for the user,
 * errors, disk space, logout, folder change, sleep and upgrade. None, NoNetwork and
 * InternetConnectivityError alias the first two.
 */
namespace Gallerel.Sync.Common
{
    public enum StopSyncReason
    {
        Regular,

        Disconnect,

        /// <summary>
        ///  It is used in OnClosing handler to stop synchronization.
        /// </summary>
        ApplicationShutdown,

        None = Regular,
        NoNetwork = Disconnect,
        InternetConnectivityError = Disconnect,
        Done,
        UserStoppedSync,
        UserStopped = UserStoppedSync,
        UserRequested = UserStoppedSync,
        ChangeOfFolder,
        Internal,
        ErrorWithWatcherOn,
        Error,
        InsufficientDiskSpace,
        LoggedOut,
        LogoutPressed,
        RootFolderInvalid,
        SystemGoesToSleep,
        Upgrade
    }
}
