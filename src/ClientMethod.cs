/*
 * Names the kinds of event passed with a ResponseData to ClientManager.SendToClient; TCPSocket
 * sends only DataRead.
 */
namespace Agilent.RedCargo.Connectivity.Agent
{
    public enum ClientMethod
    {
        CloseSocket,
        DataRead,
        DataWritten,
        DownloadStarted,
        DataDownload,
        DownloadProgress,
        DownloadCompleted,
        UploadStarted,
        UploadDownload,
        UploadProgress,
        UploadCompleted,
        Done,
        Error,
        QueueTransfer
    }
}
