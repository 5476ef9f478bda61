/*
 * Records which client owns a resource, in a dictionary keyed by a (type, id) pair whose value is
 * the owning clientId. Every access takes a lock on that dictionary. KeyValuePair compares both of
 * its fields, so (CanUsb, 0) and (CanUsb, 1) are separate resources. Only CAN interfaces are added
 * here, and they are freed per client and type.
 */
using System.Collections.Generic;
using System.Linq;

namespace Agilent.RedCargo.Connectivity.Agent
{
    /// <summary>
    /// Which client holds which shared resource, such as a CAN interface.
    /// </summary>
    class ResourcesSupervisor
    {
        public static readonly ResourcesSupervisor Instance = new ResourcesSupervisor();
        private readonly Dictionary<KeyValuePair<ResourcesType, int>, string> owners = new Dictionary<KeyValuePair<ResourcesType, int>, string>();

        public bool IsResourceInUse(ResourcesType type, int id)
        {
            lock (owners)
            {
                return owners.ContainsKey(new KeyValuePair<ResourcesType, int>(type, id));
            }
        }

        public void AddCanResource(int canInterface, string clientId)
        {
            lock (owners)
            {
                // This does not check IsResourceInUse: a second client taking the same interface
                // overwrites the first client's ownership.
                owners[new KeyValuePair<ResourcesType, int>(ResourcesType.CanUsb, canInterface)] = clientId;
            }
        }

        /// <summary>
        /// Frees every resource of the type that the client holds.
        /// </summary>
        public void RemoveResource(ResourcesType type, string clientId)
        {
            lock (owners)
            {
                // The keys are copied with ToList before any removal, because changing a
                // Dictionary while it is enumerated throws. A client that holds nothing frees
                // nothing.
                foreach (var key in owners.Where(o => o.Key.Key == type && o.Value == clientId).Select(o => o.Key).ToList())
                {
                    owners.Remove(key);
                }
            }
        }
    }
}
