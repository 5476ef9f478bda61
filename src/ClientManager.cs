/*
 * Keeps the connected web clients in a concurrent dictionary keyed by ClientId and routes protocol
 * replies to them. SendToClient finds the target from the reply's clientId. If that fails, it asks
 * InstrumentManager for the device with the reply's connectionId and uses the client recorded on
 * that device. It then calls the hub callback that matches the ClientMethod on that client's
 * connection. Both routes end in FindClient, so a client that has been removed cannot be reached
 * by either of them.
 */
using Agilent.RedCargo.Connectivity.Agent.Models;
using System.Collections.Concurrent;

namespace Agilent.RedCargo.Connectivity.Agent
{
    /// <summary>
    /// The connected web clients, and the way replies from the protocols reach them.
    /// </summary>
    class ClientManager
    {
        /// <summary>
        /// The single shared instance: the dictionary belongs to the instance, so callers see the
        /// same clients only through Instance.
        /// </summary>
        public static readonly ClientManager Instance = new ClientManager();
        private static readonly log4net.ILog log = LogHelper.Log<ClientManager>();
        private readonly ConcurrentDictionary<string, ClientInfo> clients = new ConcurrentDictionary<string, ClientInfo>();

        public void AddClient(ClientInfo client)
        {
            // Indexer assignment, so adding a ClientInfo whose ClientId is already present
            // replaces the earlier entry instead of throwing.
            clients[client.ClientId] = client;
        }

        public void RemoveClient(string clientId)
        {
            ClientInfo client;
            // Removing an id that is not present is a no-op, and the removed ClientInfo is
            // discarded.
            clients.TryRemove(clientId, out client);
        }

        public ClientInfo FindClient(string clientId)
        {
            ClientInfo client;
            // The null test comes first because ConcurrentDictionary throws on a null key; both a
            // null and an unknown id give null. SendToClient relies on this for a missing clientId
            // and for a device without a ClientInfo.
            return clientId != null && clients.TryGetValue(clientId, out client) ? client : null;
        }

        /// <summary>
        /// Sends to the client named by the reply's clientId, else to the client that owns the device
        /// with the reply's connectionId.
        /// </summary>
        public void SendToClient(string source, ResponseData data, ClientMethod clientMethod)
        {
            var client = FindClient(data.clientId);
            if (client == null)
            {
                var device = InstrumentManager.Instance.FindDevice(data.connectionId);
                // A device whose ClientInfo is null yields a null ClientId here, which FindClient
                // turns into null.
                client = device == null ? null : FindClient(device.ClientInfo?.ClientId);
            }
            if (client == null)
            {
                // Neither route found a client, so the reply is logged and dropped without an
                // exception.
                log.Error(string.Format("{0}: no client for {1} of connectionId {2}", source, clientMethod, data.connectionId));
                return;
            }

            // The proxy is dynamic, so each call below sends that method name to the browser as a
            // callback name. Some names differ from the enum: DataWritten sends dataWrite,
            // DownloadCompleted sends downloadComplete, and UploadCompleted sends uploadComplete.
            // Renaming them breaks the clients' handlers, such as the Callbacks list in the tests.
            var caller = client.Hub.Clients.Client(client.ClientId);
            switch (clientMethod)
            {
                case ClientMethod.CloseSocket: caller.closeSocket(data); break;
                case ClientMethod.DataRead: caller.dataRead(data); break;
                case ClientMethod.DataWritten: caller.dataWrite(data); break;
                case ClientMethod.DownloadStarted: caller.downloadStarted(data); break;
                case ClientMethod.DataDownload: caller.dataDownload(data); break;
                case ClientMethod.DownloadProgress: caller.downloadProgress(data); break;
                case ClientMethod.DownloadCompleted: caller.downloadComplete(data); break;
                case ClientMethod.UploadStarted: caller.uploadStarted(data); break;
                case ClientMethod.UploadProgress: caller.uploadProgress(data); break;
                case ClientMethod.UploadCompleted: caller.uploadComplete(data); break;
                case ClientMethod.Done: caller.done(data); break;
                case ClientMethod.Error: caller.error(data); break;
                // An enum value without a case here reaches no client and is only logged.
                default: log.Error(string.Format("{0}: {1} has no client method", source, clientMethod)); break;
            }
        }
    }
}
