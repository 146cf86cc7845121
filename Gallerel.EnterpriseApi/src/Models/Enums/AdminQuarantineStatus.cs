namespace Gallerel.EnterpriseApi.Models.Enums
{
    /// <summary>
    /// Quarantine state set by an administrator; None = 0 is the default value.
    /// </summary>
    public enum AdminQuarantineStatus
    {
        /// <summary>
        /// The none
        /// </summary>
        None = 0,

        /// <summary>
        /// The allowed
        /// </summary>
        Allowed = 1,

        /// <summary>
        /// The disallowed
        /// </summary>
        Disallowed = 2
    }
}
