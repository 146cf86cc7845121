/*
 * Counts enqueue registrations and raises ItemsEnqueued with the running count, but only on a
 * thinning schedule. The count restarts when more than 30 seconds pass between registrations, or
 * when Reset is called directly.
 */
using System;

namespace Gallerel.Sync.Engine
{
    /// <summary>
    /// Notifies of the Queue operations.
    /// </summary>
    internal class ActionQueueNotifier
    {
        private uint _queueCount;
        private DateTime _lastRegisterTime;

        /// <summary>
        /// Register Event
        /// </summary>
        public event Action<uint> ItemsEnqueued;

        /// <summary>
        /// Trigger The Event
        /// </summary>
        public void RegisterEnqueue()
        {
            if (DateTime.Now.Subtract(_lastRegisterTime) >
                TimeSpan.FromSeconds(30))
            {
                Reset();
            }
            _lastRegisterTime = DateTime.Now;
            _queueCount++;

            if (_queueCount > 0)
            {
                // Notifies on counts 1 to 9, then on every tenth count below 100, then on every
                // hundredth: 1, 2, …, 9, 10, 20, …, 90, 100, 200 fire, while 11 or 150 do not.
                if ((_queueCount < 10) ||
                    (_queueCount >= 10 && _queueCount < 100 && _queueCount % 10 == 0) ||
                    (_queueCount % 100 == 0))
                {
                    Notify();
                }
            }
        }

        /// <summary>
        /// Reset the action queue counter.
        /// </summary>
        public void Reset()
        {
            _queueCount = 0;
        }

        void Notify()
        {
            if (ItemsEnqueued != null)
            {
                ItemsEnqueued(_queueCount);
            }
        }
    }
}
