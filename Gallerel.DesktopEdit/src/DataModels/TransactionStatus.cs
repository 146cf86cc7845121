/*
 * Stages of a server transaction; Unknown is the zero default.
 */
namespace Gallerel.DesktopEdit.DataModels
{
    public enum TransactionStatus
    {
        Unknown = 0,
        MovedToEc,
        Completed,
        Failed
    }
}
