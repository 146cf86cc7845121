namespace Gallerel.EnterpriseApi.Models.Enums
{
    /// <summary>
    /// Antivirus state of a file; Scanning is the value between the none and final states.
    /// </summary>
    public enum AntivirusScanStatus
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
        /// The scanning
        /// </summary>
        Scanning = 2,

        /// <summary>
        /// The disallowed
        /// </summary>
        Disallowed = 3,

        Malicious = Disallowed
    }
}
