/*
 * Ranks item severity: Error is zero, then Warning, then Message.
 */
using System.Windows.Threading;
using Syncit.Interfaces;
using Syncit.MVVMCore;

namespace Syncit.ViewModel
{
    public enum ItemSeverity
    {
        Error = 0,
        Warning,
        Message
    }
}
