namespace Gallerel.Sync.Common
{
    /// <summary>
    /// State of the signed-in user's data (IUsersSignIns.UserInfo).
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// True when the user's files are no longer being moved or synced.
        /// </summary>
        public bool IsSyncingEnded { get; set; }
    }
}
