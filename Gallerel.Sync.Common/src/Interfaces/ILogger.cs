/*
 * Severity-filtered log writer with exception logging and an ErrorOccurred event; Close ends it.
 * RevInfoHelper logs through WriteLine and LogException.
 */
namespace Gallerel.Sync.Common.Interfaces
{
    using System;

    public interface ILogger
    {
        event Action ErrorOccurred;

        Severity LoggingSeverity { get; set; }

        void LogException(Exception ex, string message = "");

        void Write(Severity severity, string message);

        void WriteLine(Severity severity, string message);

        void Append(Severity severity, string message);

        void Close();
    }
}
