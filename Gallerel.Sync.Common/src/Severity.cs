/*
 * Five logging levels as powers of two, from Critical (1) to Verbose (16), so a lower number means
 * a more severe entry. Every later name aliases one of the five.
 */
namespace Gallerel.Sync.Common
{
    /// <summary>
    /// Logging severity.
    /// </summary>
    public enum Severity
    {
        // ReSharper disable once InconsistentNaming
        Critical = 1,

        Error = 2,

        Warning = 4,

        Information = 8,

        Verbose = 16,

        // Other names the parts use for the same levels.
        CRITICAL = Critical,
        CRITIC = Critical,
        ERROR = Error,
        /// <summary>
        /// Exception, LowLevelError and ModerateError all equal Error (2), so once a value is
        /// stored they cannot be told apart.
        /// </summary>
        Exception = Error,
        LowLevelError = Error,
        ModerateError = Error,
        Warn = Warning,
        WARN = Warning,
        WARNING = Warning,
        MINOR = Warning,
        Info = Information,
        INFO = Information,
        Informational = Information,
        PartialInformation = Information,
        Need = Information,
        Event = Information,
        Debug = Verbose,
        DEBUG = Verbose,
        DebugAPI = Verbose,
        Trace = Verbose,
        TRACE = Verbose,
        L8 = Verbose,
        Low = Verbose,
        Heartbeat = Verbose,
        FunctionIO = Verbose,
        FOLDER_OPS = Verbose
    }
}
