/*
 * Callbacks for a connected client, one per event kind, most receiving a ResponseData.
 * requiredUpdate is the odd one out and takes only a version string. Each method name maps loosely
 * to a ClientMethod value.
 */
namespace Agilent.RedCargo.Connectivity.Agent.Models
{
    public interface IClient
    {
        void connected(ResponseData data);
        void requiredUpdate(string version);
        void error(ResponseData data);
        void dataRead(ResponseData data);
        void dataWrite(ResponseData data);
        void closeSocket(ResponseData data);
        void downloadStarted(ResponseData data);
        void downloadProgress(ResponseData data);
        void downloadComplete(ResponseData data);
        void dataDownload(ResponseData data);
        void uploadStarted(ResponseData data);
        void uploadProgress(ResponseData data);
        void uploadComplete(ResponseData data);
        void done(ResponseData data);
    }
}
