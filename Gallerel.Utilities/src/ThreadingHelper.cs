using System.Threading;
using System.Windows.Threading;

namespace Gallerel.Utilities
{
    public static class ThreadingHelper
    {
        /// <summary>
        /// True off a dispatcher (UI) thread, where UI work has to be invoked on the dispatcher.
        /// </summary>
        public static bool IsOrderlyInvokeRequired()
        {
            return Dispatcher.FromThread(Thread.CurrentThread) == null;
        }
    }
}
