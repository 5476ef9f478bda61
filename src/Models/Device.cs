/*
 * Holds the state kept for one device connection: its id, whichever transports are set (TCP
 * socket, serial port, CAN-USB), client info, the files known to it and the transfers waiting for
 * it. Pending transfers sit in a list used as a queue. AddTransferInfoToQueue appends to the end
 * and DequeueTransferInfo reads from the front. The two file lists are created lazily on first
 * access.
 */
using System.Collections.Generic;
using System.Linq;
using Agilent.RedCargo.Connectivity.Agent.Protocols;

namespace Agilent.RedCargo.Connectivity.Agent.Models
{
    class Device
    {
        List<FileTransferInfo> transferInfosQueue = new List<FileTransferInfo>();
        List<FileData> fileInfos;
        List<FileTransfer> fileTransferClient;

        public int connectionId { get; set; }
        public TCPSocket tcpClient { get; set; }
        public ISerialCom serialPort { get; set; }
        public CanUsb canUsb { get; set; }
        /// <summary>
        /// Created on first read, so callers never see null here and can add to the list directly.
        /// </summary>
        public List<FileData> FileInfos
        {
            get
            {
                if (fileInfos == null)
                {
                    fileInfos = new List<FileData>();
                }
                return fileInfos;
            }
        }
        public ClientInfo ClientInfo { get; set; }
        public List<FileTransfer> FileTransferClients
        {
            get
            {
                if (fileTransferClient == null)
                {
                    fileTransferClient = new List<FileTransfer>();
                }
                return fileTransferClient;
            }
        }
        public List<FileTransferInfo> TransferInfos
        {
            get
            {
                return transferInfosQueue;
            }
        }
        public bool IsTransferInfoInQueue
        {
            get
            {
                return transferInfosQueue.Any();
            }
        }
        public void AddTransferInfoToQueue(FileTransferInfo fileTransferInfo)
        {
            transferInfosQueue.Add(fileTransferInfo);
        }
        /// <summary>
        /// Returns the earliest added entry, or null when nothing has been queued.
        /// </summary>
        public FileTransferInfo DequeueTransferInfo()
        {
            if (IsTransferInfoInQueue)
            {
                return transferInfosQueue.First();
            }
            return null;
        }
        /// <summary>
        /// Matches by transfer id against a copy of the queue; an empty queue gives false.
        /// </summary>
        public bool IsTransferIdExist(int transferId)
        {
            return transferInfosQueue.ToList().Any(t => t.TransferId == transferId);
        }
        /// <summary>
        /// Goes through the FileInfos getter, so it may create the empty list; an empty list gives
        /// false.
        /// </summary>
        public bool IsFileIdExist(int fileId)
        {
            return FileInfos.ToList().Any(f => f.Id == fileId);
        }
    }

    public class FileData
    {
        public int Id { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public int TransferId { get; set; }
    }
}
