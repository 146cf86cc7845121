/*
 * User profile links and identifiers, plus whether a secure container is required.
 */
namespace Gallerel.Sync.Common
{
    public class Profile
    {
        public string GettingStartedLink;
        public string WinHelpLink;
        public string UserId;
        public string UserClientId;
        public bool SecureContainerRequired { get; set; }
    }
}
