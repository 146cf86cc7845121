namespace Gallerel.Sync.Common.Interfaces
{
    using System.Collections.Generic;

    /// <summary>
    /// Stores past sign-ins per user and server, with the secure container and sync folder settings
    /// of each.
    /// </summary>
    public interface IUsersSignIns
    {
        /// <summary>
        /// Stands for a user who has not signed in.
        /// </summary>
        UserSignIn EmptyUserSignIn { get; set; }

        UserSignIn GetCurrentUserSignIn();

        void ClearObsoleteUserSignIns();

        List<UserSignIn> UsersSignInsList { get; set; }

        // User without sign in also uses a secure container
        bool IsCurrentLoginUsesSecureContainer();

        void UpdateLastSyncFolderInUserSignIn(bool isChangedForCurrentUser = false, bool isFirstRunAfterUpdate = false);

        /// <summary>
        /// Checks whether migration to the sync folder is skipped or not for the current login
        /// </summary>
        /// <returns> True if a migration to the sync folder is available, false - other way</returns>
        bool IsMigrationToSyncFolderNeeded();

        /// <summary>
        /// Checks whether migration to the sync folder is skipped or not for the current login
        /// </summary>
        /// <returns> True if a migration to the secure container folder is available, false - other way</returns>
        bool IsMigrationToSecureContainerNeeded(out string folderToMigrate);

        void AddAndSave(UserSignIn userSignIn);

        /// <summary>
        /// Removes the sign-in matching both the user and the server.
        /// </summary>
        void Delete(string user, string server);

        void Save();

        // Used by SyncIt.
        /// <summary>
        /// The sign-in the user chose last (the one of the configured user and server).
        /// </summary>
        UserSignIn GetChosenUserSignIn();

        LoginInfo LoginInfo { get; set; }

        /// <summary>
        /// Adds (SignIn) or removes (LogOut) the sign-in of LoginInfo; true when it changed.
        /// </summary>
        bool HandleSigning(SigningUi signingUi);

        bool IsMigrationComplete { get; set; }

        UserInfo UserInfo { get; }
    }
}
