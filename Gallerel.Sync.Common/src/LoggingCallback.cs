/*
 * Callback that receives a severity and an untyped data object to log.
 */
namespace Gallerel.Sync.Common
{
    public delegate void LoggingCallback(Severity severity, object data);
}
