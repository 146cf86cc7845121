/*
 * Token response fields, named the way the server sends them; every value, including expires_in,
 * is kept as a string.
 */
namespace Gallerel.Sync.Common
{
    public class GallerelToken
    {
        public string access_token;
        public string expires_in;
        public string scope;

        public string refresh_token;

        public string user_client_id;
        public string profile_rights;
        public string timezone;
        public string dst;
        public string error;
    }
}
