/*
 * The server's antivirus or DLP scan result for an uploaded file.
 */
namespace Gallerel.DesktopEdit.DataModels
{
    public enum AvDlpStatus
    {
        None = 0,
        Allowed,
        Scanning,
        Disallowed
    }
}
