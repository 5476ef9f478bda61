/*
 * Direction of a transfer, with values 0 and 1 fixed.
 */
namespace Agilent.RedCargo.Connectivity.Agent.Models
{
    internal enum TransferMode
    {
        UPLOAD = 0,
        DOWNLOAD = 1
    }
}
