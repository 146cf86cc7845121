namespace Syncit.MessagesQueuing
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Remembers when each message id was suppressed; an id can be shown again once its interval
    /// (by default the given number of hours) has passed.
    /// </summary>
    internal class MessageGatekeeper
    {
        private readonly TimeSpan _defaultInterval;
        private readonly Dictionary<string, DateTime> _suppressedAt = new Dictionary<string, DateTime>();

        public MessageGatekeeper(int hours)
        {
            _defaultInterval = TimeSpan.FromHours(hours);
        }

        public bool CanDisplay(string id)
        {
            return CanDisplay(id, _defaultInterval);
        }

        public bool CanDisplay(string id, TimeSpan timeIntervalToSuppress)
        {
            lock (_suppressedAt)
            {
                DateTime suppressedAt;
                return !_suppressedAt.TryGetValue(id, out suppressedAt) || DateTime.Now - suppressedAt >= timeIntervalToSuppress;
            }
        }

        public void SuppressItem(string id)
        {
            lock (_suppressedAt)
            {
                _suppressedAt[id] = DateTime.Now;
            }
        }

        public void Clear()
        {
            lock (_suppressedAt)
            {
                _suppressedAt.Clear();
            }
        }
    }
}
