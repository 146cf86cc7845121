namespace Gallerel.EnterpriseApi.Models.Enums
{
    /// <summary>
    /// Data-loss-prevention scan state; the values match AntivirusScanStatus.
    /// </summary>
    public enum DlpScanStatus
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
        Disallowed = 3
    }
}
