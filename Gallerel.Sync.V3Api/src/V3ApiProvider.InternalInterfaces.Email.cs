/*
 * Sends an email message through an enterprise API client aimed at the configured auth host. Files
 * are attached first, and the send happens only if that step reports true. Progress and outcome
 * are reported through the class's onSendMail, onSendingEmail, onSentMail, onSendMailRejected and
 * onSendMailFailure callbacks rather than through a return value. Server error codes are mapped to
 * rejection or failure messages, and any exception is logged and turned into a failure callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Security;

using Gallerel.Sync.V3Api.Parameters.files;
using Gallerel.Sync.V3Api.Parameters.folders;
using Gallerel.Sync.V3Api.Results;
using Gallerel.Sync.V3Api.InternalInterfaces;
using acc_L10N = Gallerel.L10N.StringRepository.Resources;

using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;
using Gallerel.ServerAccessUtilities;
using Gallerel.EnterpriseApi;

using GallerelFile = Gallerel.Sync.V3Api.PayloadObjects.File;
using Gallerel.EnterpriseApi.Models;
using Gallerel.L10N.StringRepository.Resources.Common;
using Gallerel.L10N.StringRepository.Resources.ServerErrorsEAPI;

namespace Gallerel.Sync.V3Api
{
    public partial class V3ApiProvider : IGallerelAPIv2, IFolders, IFiles
    {
        public async Task sendMail(IMessage data, CancellationToken cancellationToken)
        {
            try
            {
                this.Logger.WriteLine(Severity.Info, "send file: " + data.Subject);
                this.onSendMail(string.Format(CommonResource.SendingEmail, data.Subject));

                // Only the scheme and host are set, so the string given to the client is the root
                // address of the auth host, with no path.
                UriBuilder builder = new UriBuilder(Uri.UriSchemeHttps, SyncConfig.Auth);

                var eApi = new EnterpriseApiProvider(builder.ToString(),  ApiHelper.Proxy, AccessToken, Logger);
                // If this returns false, nothing is sent and no success or failure callback is
                // raised; the method simply returns.
                var hasAttachement = await eApi.AttachFilesToMail(data, cancellationToken);
                if (hasAttachement)
                {
                    this.onSendingEmail();

                    Entity<Boolean> results = await eApi.SendMail(data, cancellationToken);
                    // Every level of the error chain is null-checked, and an empty error list
                    // counts as success.
                    if (results.Errors != null && results.Errors.Errors != null && results.Errors.Errors.Count > 0)
                    {
                        // Only the first error decides the outcome; any later errors are ignored.
                        Error error = results.Errors.Errors.First();
                        // Codes not listed here are reported through onSendMailFailure.
                        switch(error.Code)
                        {
                            case "ERR_USER_TYPE_NO_ACCESS":
                                // FailedIds are joined with ", ", so two ids a and b become "a, b"
                                // inside the BlacklistedMail text.
                                var badmails = string.Join(", ", error.FailedIds);
                                this.onSendMailRejected(string.Format(ServerErrorsEAPIResource.BlacklistedMail, badmails), false);
                                break;
                            case "ERR_PROFILE_SEND_FILE_EXTERNAL_DISABLED":
                                this.onSendMailRejected(ServerErrorsEAPIResource.ExternalMailDisabled, false);
                                break;
                            default:
                                this.onSendMailFailure(error.Code);
                                break;
                        }
                    }
                    else
                    {
                        // On success, onSentMail is raised first, then the status message.
                        this.onSentMail();
                        this.onSendMail(CommonResource.MessageSent);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception is caught, logged and reported as a failure string instead of
                // being rethrown, so the returned task still completes normally.
                this.Logger.LogException(ex, "Error occurred while trying to send:");
                this.onSendMailFailure(LoggingHelper.BuildExceptionString(ex));
            }
        }
    }
}
