/*
 * Names the resource kinds: CanUsb, SerialCom and TcpIp.
 */
namespace Agilent.RedCargo.Connectivity.Agent
{
    public enum ResourcesType
    {
        CanUsb,
        SerialCom,
        TcpIp,
    }
}
