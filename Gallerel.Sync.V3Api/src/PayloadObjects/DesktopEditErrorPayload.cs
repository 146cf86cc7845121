/*
 * Error payload holding only a message string.
 */
namespace Gallerel.Sync.V3Api.PayloadObjects
{
    public class DesktopEditErrorPayload
    {
        public string message { get; set; }
    }
}
