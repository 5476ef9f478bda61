/*
 * Holds the open devices in a list guarded by a lock on the list itself, and hands out ids from
 * three static counters. The counters use Interlocked.Increment, so concurrent callers get
 * distinct values. Each counter starts at 0, so its first id is 1. The counters are independent,
 * so one number can serve as both a connectionId and a transferId. ClientManager.SendToClient
 * finds devices here by connectionId.
 */
using Agilent.RedCargo.Connectivity.Agent.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Agilent.RedCargo.Connectivity.Agent
{
    /// <summary>
    /// The open devices of every client, and the counters that number connections, transfers and
    /// downloaded files.
    /// </summary>
    class InstrumentManager
    {
        public static readonly InstrumentManager Instance = new InstrumentManager();
        /// <summary>
        /// Static, so the ids keep counting across every use of the class for the life of the
        /// process.
        /// </summary>
        private static int connectionIdCounter;
        private static int transferIdCounter;
        private static int fileIdCounter;
        private readonly List<Device> devices = new List<Device>();

        public static int GetConnectionId()
        {
            return Interlocked.Increment(ref connectionIdCounter);
        }

        public static int GetTransferId()
        {
            return Interlocked.Increment(ref transferIdCounter);
        }

        public static int GetFileId()
        {
            return Interlocked.Increment(ref fileIdCounter);
        }

        public Device FindDevice(int connectionId)
        {
            lock (devices)
            {
                // Returns the earliest added device with that connectionId, or null when none
                // matches.
                return devices.FirstOrDefault(d => d.connectionId == connectionId);
            }
        }

        public void AddDevice(Device device)
        {
            lock (devices)
            {
                devices.Add(device);
            }
        }

        public void RemoveDevice(Device device)
        {
            lock (devices)
            {
                // Removes the first entry equal to the device; a device that is not in the list is
                // ignored.
                devices.Remove(device);
            }
        }

        /// <summary>
        /// A copy of the devices the client opened; an empty clientId gives every device.
        /// </summary>
        public List<Device> GetAllDevices(string clientId)
        {
            lock (devices)
            {
                // ToList runs inside the lock, so the caller gets a snapshot that later adds and
                // removes do not change. With clientId "" every device is returned, including
                // those with a null ClientInfo.
                return devices.Where(d => clientId == "" || (d.ClientInfo != null && d.ClientInfo.ClientId == clientId)).ToList();
            }
        }
    }
}
