namespace Gallerel.Sync.Common
{
    /// <summary>
    /// Contains a set of related constants for acl.
    /// </summary>
    public static class Acl
    {
        /// <summary>
        /// ACL string values for shared links, one per access mode.
        /// </summary>
        public const string VerifyRecipient = "verify_recipient";

        public const string InternalAndRecipient = "internal_and_recipient";

        public const string Authorized = "auth";

        public const string NotAuthorized = "no_auth";
    }
}
