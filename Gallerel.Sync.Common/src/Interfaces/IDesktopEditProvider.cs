/*
 * A component that can be started, stopped or force-closed and is told when the connection appears
 * or drops. It raises events for errors, notifications and activity-log text, and uses
 * ClientHostRequested to ask its handler for a host string.
 */
namespace Gallerel.Sync.Common.Interfaces
{
    using System;

    public interface IDesktopEditProvider
    {
        event Action<string, string> CustomErrorOccurred;

        event Action<string> ErrorOccurred;

        event Action<string, Severity> NotificationRequested;

        event Action<string> ActivityLogRequested;

        event Func<string> ClientHostRequested;

        void Start();

        void Stop();

        void ForceClose();

        void HandleChangedConnection(bool isConnectionPresent);
    }
}
