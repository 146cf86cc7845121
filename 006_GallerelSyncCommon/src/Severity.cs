namespace Gallerel.Sync.Common
{
    /// <summary>
    /// Logging severity.
    /// </summary>
    public enum Severity
    {
        // ReSharper disable once InconsistentNaming
        Critical = 1,

        /// <summary>
        /// Values are powers of two, so levels can be combined as bits; a lower value means more
        /// severe.
        /// </summary>
        Error = 2,

        Warning = 4,

        Information = 8,

        Verbose = 16
    }
}
