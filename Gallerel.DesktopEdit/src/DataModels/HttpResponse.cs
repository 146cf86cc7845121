/*
 * Pairs a response body string with its numeric status code.
 */
namespace Gallerel.DesktopEdit.DataModels
{
    public class HttpResponse
    {
        public string Content { get; set; }
        public int StatusCode { get; set; }
    }
}
