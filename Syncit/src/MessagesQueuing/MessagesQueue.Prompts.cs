/*
 * Extends MessagesQueue with a handler that logs a Desktop Edit error with its code and queues the
 * message. It also adds an awaitable Yes/No prompt.
 */
using System.Threading.Tasks;
using System.Windows;
using Gallerel.Sync.Common;

namespace Syncit.MessagesQueuing
{
    internal partial class MessagesQueue
    {
        private void OnDesktopEditCustomErrorOccured(string message, string errorCode)
        {
            _logger.WriteLine(Severity.Error, string.Format("Desktop Edit error {0}: {1}", errorCode, message));
            ShowAlways(message);
        }

        /// <summary>
        /// Queues a Yes/No message and completes with the answer once the user has closed it.
        /// </summary>
        public async Task<MessageBoxResult> ShowAlwaysAndWaitForResult(string message)
        {
            // Starts as No, so No is also the answer when neither button action runs.
            var result = MessageBoxResult.No;
            var action = new MessageBoxAction
            {
                Buttons = MessageBoxButton.YesNo,
                YesAction = () => result = MessageBoxResult.Yes,
                NoAction = () => result = MessageBoxResult.No,
                ActionCompletionSource = new TaskCompletionSource<bool>()
            };
            ShowAlways(message, action);
            // Finishes only once the queue completes ActionCompletionSource. The result then holds
            // whatever the button actions stored.
            await action.ActionCompletionSource.Task;
            return result;
        }
    }
}
