/*
 * Holds one message box request: which buttons it shows, an optional callback for each button,
 * custom Yes and No captions, and a TaskCompletionSource<bool> for signalling completion.
 */
namespace Syncit.MessagesQueuing
{
    #region References

    using System;
    using System.Threading.Tasks;
    using System.Windows;

    #endregion

    internal class MessageBoxAction
    {
        public MessageBoxButton Buttons { get; set; }

        public Action OkAction { get; set; }

        public Action YesAction { get; set; }

        public Action NoAction { get; set; }

        public Action CancelAction { get; set; }

        public TaskCompletionSource<bool> ActionCompletionSource { get; set; }

        public string YesButtonCaption { get; set; }

        public string NoButtonCaption { get; set; }
    }
}
