/*
 * Static events that the hosting program subscribes to are paired with internal methods that raise
 * them. Library code can therefore report errors, notifications and activity, ask for the client
 * host, and signal connection changes without referencing the host. Every event starts with an
 * empty handler, so raising it with no subscribers does nothing instead of throwing.
 */
using Gallerel.Sync.Common;
using System;

namespace Gallerel.DesktopEdit.Utilities
{
    /// <summary>
    ///     Performs the logic to bridge library method calls to the
    ///     main programs hosting them.
    /// </summary>
    public static class DesktopEditEventAggregator
    {
        public static event Action<string, string> CustomErrorOccurred = delegate { };
        public static event Action<string> ErrorOccurred = delegate { };

        public static event Action<string, Severity> NotificationRequested = delegate { };
        public static event Action<string> ActivityLogRequested = delegate { };

        /// <summary>
        /// A multicast Func returns its last handler's result. Once a subscriber is added, its
        /// value replaces this default empty string, and with several subscribers the most recently
        /// added one wins.
        /// </summary>
        public static event Func<string> ClientHostRequested = delegate { return string.Empty; };

        internal static event Action<bool> ConnectionChanged = delegate { };

        internal static void DisplayError(string message)
        {
            ErrorOccurred(message);
        }

        internal static void SendCustomError(string message, string errorCode)
        {
            CustomErrorOccurred(message, errorCode);
        }

        internal static void SendNotification(string message, Severity severity = Severity.Info)
        {
            NotificationRequested(message, severity);
        }

        internal static void LogActivity(string activity)
        {
            ActivityLogRequested(activity);
        }

        internal static string RequestClientHost()
        {
            return ClientHostRequested();
        }

        internal static void HandleChangedConnection(bool isConnectionPresent)
        {
            ConnectionChanged(isConnectionPresent);
        }
    }
}
