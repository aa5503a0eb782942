/*
 * Declares callback signatures that carry upload byte counts, the current file name and size,
 * message text and speed, plus a completion callback that reports an UploadState with a message.
 */
namespace WpfFTP.Views
{
    internal delegate void Delegate_setBytesToUpload(long size);
    internal delegate void Delegate_setCurrentyUploadedBytes(long ulNow);
    internal delegate void Delegate_setCurrentyUploadedFileBytes(long size);
    internal delegate void Delegate_setFileName(string filename);
    internal delegate void Delegate_setFileSize(long size);
    internal delegate void Delegate_setMessages(string message);
    internal delegate void Delegate_setUploadSpeed(long speed);

    public delegate void UploadFinishedHandler(UploadState state, string message);

    public enum UploadState
    {
        Succeeded = 0,
        UserAborted = 1,
        Failed = 2,
    }
}
