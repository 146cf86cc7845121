/*
 * Lists the stages of an email window: input, attaching, sending.
 */
namespace Syncit.ViewModel
{
    public enum EmailWindowState
    {
        UserInput,
        AttachingFiles,
        Sending
    };
}
