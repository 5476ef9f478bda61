/*
 * Describes one file transfer: its id, target URL, owning connection, related file id, optional
 * data, mode flags, and transfer mode and status.
 */
using System;

namespace Agilent.RedCargo.Connectivity.Agent.Models
{
    class FileTransferInfo
    {
        public int TransferId { get; set; }
        public Uri Url { get; set; }
        public int Mode { get; set; }
        public bool PassData { get; set; }
        public int ConnectionId { get; set; }
        public string Data { get; set; }
        public int FileId { get; set; }
        public TransferMode TransferingMode { get; set; }
        public TransferStatus TransferingStatus { get; set; }
    }
}
