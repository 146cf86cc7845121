/*
 * Maps the provider's internal notification names onto its events and send methods, each as a
 * one-line forward. The status, error and mail-rejection paths all end in DisplayMessage.
 */
using System;
using System.Threading.Tasks;
using Gallerel.Sync.Common.Interfaces;

namespace Gallerel.Sync.V3Api
{
    /// <summary>
    /// The raisers of the provider's events, and the server URL helper.
    /// </summary>
    public partial class V3ApiProvider
    {
        /// <summary>
        /// Builds an https URL on the SyncConfig.Auth host with the given path.
        /// </summary>
        private Uri Url(string path) => new UriBuilder(Uri.UriSchemeHttps, SyncConfig.Auth) { Path = path }.Uri;

        private void OnUpdateProgress(int percent) => UploadProgress(percent);

        private void ShowStatusMessageOnThread(string message, bool show) => DisplayMessage(message, show);

        private void _showErrorMessage(string message, bool show) => DisplayMessage(message, show);

        /// <summary>
        /// Despite its name, this raises UploadFail with the path and message.
        /// </summary>
        private void UpdateCustomIconOnThread(string path, string message) => UploadFail(path, message);

        private void DisplayApiError(string code, string message, bool addToActivityWindow) => QueueMessage(code, message, addToActivityWindow);

        private void onSendMail(string message) => EmailFilesMessage(message);

        private void onSendingEmail() => SendingMessageStarted();

        private void onSendMailRejected(string message, bool show) => DisplayMessage(message, show);

        private void onSentMail() => EmailFilesCompletedSuccessfully();

        private void onSendMailFailure(string message) => EmailFilesError(message);

        private Task ClearAccessToken()
        {
            // Clears synchronously and returns an already completed task, so awaiting callers
            // continue at once.
            AccessToken = string.Empty;
            return Task.CompletedTask;
        }

        private Task SendFile(IMessage data) => SendMailAsync(data);

        /// <summary>
        /// Reads _cancellationTokenSource at call time, so after CancelPendingRequests swaps the
        /// source, new sends get the fresh token.
        /// </summary>
        private Task SendMessageAsync(IMessage data) => sendMail(data, _cancellationTokenSource.Token);
    }
}
