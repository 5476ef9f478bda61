/*
 * States a transfer can be in, numbered 0 to 3.
 */
namespace Agilent.RedCargo.Connectivity.Agent.Models
{
    internal enum TransferStatus
    {
        Initial = 0,
        InProgress = 1,
        Completed = 2,
        Error = 3
    }
}
