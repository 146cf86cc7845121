/*
 * Error code and description returned when a token request fails.
 */
namespace Gallerel.Sync.Common
{
    public class GallerelTokenError
    {
        public string error { get; set; }
        public string error_description { get; set; }
    }
}
