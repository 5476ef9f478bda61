/*
 * Exposes a SignalR hub through which connected browser clients open, use and close CAN-USB,
 * serial-port and TCP instrument connections on the local machine, and move files to and from
 * TCP-connected instruments. Each open action wraps its channel in a Device, gives it a fresh
 * integer id from InstrumentManager, and registers it with the shared device manager; every later
 * read, write, close or transfer call passes that id back in. Results reach the browser in one of
 * three ways: as method return values, as Done, Error or CloseSocket messages sent through the
 * client manager, or as direct callbacks such as connected and error. File transfers are either
 * queued on the device until StartTransfer runs them, or started at once on a background task.
 * When a client disconnects, the CAN, TCP and serial devices tied to its connection id are closed
 * and removed.
 */
using Agilent.RedCargo.Connectivity.Agent.Models;
using Agilent.RedCargo.Connectivity.Agent.Protocols;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO.Ports;
using Microsoft.AspNet.SignalR;
using System.Dynamic;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Management;

namespace Agilent.RedCargo.Connectivity.Agent.Hubs
{
    public class ConnectivityHub : Hub<Models.IClient>
    {
        /// <summary>
        /// Positions of the four comma-separated values in the OpenSerial parameter string, e.g.
        /// "COM1,9600,no,one" gives port "COM1", baud "9600", parity "no" and stop bits "one".
        /// </summary>
        private const int COMPORT_PARAM_IX = 0;
        private const int BAUDRATE_PARAM_IX = 1;
        private const int PARITY_PARAM_IX = 2;
        private const int STOPBIT_PARAM_IX = 3;

        /// <summary>
        /// SignalR builds a new hub object for each call, so devices, clients and CAN resource
        /// claims must live in these process-wide singletons rather than in hub fields.
        /// </summary>
        private InstrumentManager deviceManager = InstrumentManager.Instance;
        private ClientManager clientManager = ClientManager.Instance;
        private ResourcesSupervisor resourceSupervisor = ResourcesSupervisor.Instance;

        private static readonly log4net.ILog log = LogHelper.Log<ConnectivityHub>();

        /// <summary>
        /// Registers the caller as a client. It first asks the browser to update when the agent is
        /// older than the version the page requires.
        /// </summary>
        public override Task OnConnected()
        {
            string clientId = Context.ConnectionId;
            // The page passes its minimum agent version in the query string; it is parsed with
            // System.Version a few lines below.
            var requiredVersion = Context.QueryString["requiredVersion"];
            if (Context.Headers["User-Agent"].Contains("Firefox") && Utility.IsFirefoxInstalled() && !Utility.IsFirefoxActivated())
            {
                Utility.ActivateFireFox();
            }
            
            var VersionInfo = Application.ProductVersion;
            VersionInfo = VersionInfo.Replace(".", "");
            var agentVersion = new Version(Application.ProductVersion);
            var webVersion = new Version(requiredVersion);
            if (agentVersion < webVersion)
            {
                Clients.Client(clientId).requiredUpdate(VersionInfo);
            }
            // The client record keeps a reference to this hub instance alongside the connection id
            // that later lookups use.
            ClientInfo client = new ClientInfo() { ClientId = clientId, Hub = this };
            clientManager.AddClient(client);
            log.Info(LogHelper.ClientConnected(clientId));  
            return base.OnConnected();
        }

        /// <summary>
        /// On reconnect the helpers get their empty-string default rather than this connection's
        /// id, unlike OnDisconnected, so the device manager decides which devices that selects.
        /// </summary>
        public override Task OnReconnected()
        {
            string clientId = Context.ConnectionId;
            DisconnectAllCanUsb();
            DisconnectAllTCP();
            DisconnectAllSerialPorts();
            return base.OnReconnected();
        }

        /// <summary>
        /// Removes the client record first, then closes and unregisters every CAN, TCP and serial
        /// device that the device manager returns for this connection id.
        /// </summary>
        public override Task OnDisconnected(bool stopCalled)
        {
            string clientId = Context.ConnectionId;
            log.Info(LogHelper.ClientDisconnected(clientId));
            clientManager.RemoveClient(clientId);

            DisconnectAllCanUsb(clientId);

            DisconnectAllTCP(clientId);

            DisconnectAllSerialPorts(clientId);
            return base.OnDisconnected(stopCalled);
        }

        /// <summary>
        /// Replaces the settings of an already-open CAN device and reapplies them. It returns
        /// false, and only logs, when the id lookup, the CAN object or the reconfiguration fails.
        /// </summary>
        public bool ConfigCan(int connectionId, CANSettings config)
        {
            try
            {

                var device = deviceManager.FindDevice(connectionId);
                device.canUsb.CANSettings = config;
                device.canUsb.ConfigCan();
                log.Info(LogHelper.SuccessConfigCan(connectionId, device.canUsb.CANSettings.ToString()));
                return true;
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Opens the single CAN-USB interface for the calling client. The outcome is reported as a
        /// connected callback carrying the new device id, or as an Error or CloseSocket message on
        /// the "can" channel.
        /// </summary>
        public void OpenCan(CANSettings config, string instanceId)
        {
            string connectionId = Context.ConnectionId;
            var client = clientManager.FindClient(connectionId);

            // An unknown caller gets no reply at all.
            if (client == null) return;
            
            //can interface is always 0 (can usb 1)
            var canInterface = 0;
            var response = new ResponseData() { action = "open can", clientId = client.ClientId, instanceId = instanceId };            
            
            log.Info("Resource In Use: " + resourceSupervisor.IsResourceInUse(ResourcesType.CanUsb, canInterface));


            // The supervisor allows one owner per CAN interface; a second open is refused with an
            // Error and nothing is created.
            if (resourceSupervisor.IsResourceInUse(ResourcesType.CanUsb, canInterface))
            {
                response.data = "CAN Interface already in use";
                clientManager.SendToClient("can", response, ClientMethod.Error);
                return;
            }
            
            CanUsb canUsb = null;
            
            try
            {
                canUsb = new CanUsb();
                canUsb.CANSettings = config;
                canUsb.OpenCan();
                // An OpenCan call that returns without throwing but leaves the port closed is
                // turned into an exception, so it takes the same CloseSocket path as any other
                // open failure.
                if (!canUsb.IsOpen)
                {
                    throw new InvalidOperationException("CanUsb is created but not open");
                }
            } catch (Exception e)
            {
                log.Info(string.Format("OpenCan {0}", e.ToString()));
                response.data = e.Message;
                clientManager.SendToClient("can", response, ClientMethod.CloseSocket);
                return;
            }

            log.Info(LogHelper.SuccessOpenCan(canUsb.CANSettings.ToString()));
            // The device is registered before its canUsb is attached. Both statements act on the
            // same object, so the registered entry does end up holding the CAN handle.
            Device device = new Device();
            device.connectionId = InstrumentManager.GetConnectionId();
            device.ClientInfo = client;
            deviceManager.AddDevice(device);
            device.canUsb = canUsb;
            // The resource claim is keyed by the client's id, which is what CloseCan and
            // ReleaseCanResource later use to release it.
            resourceSupervisor.AddCanResource(canInterface, client.ClientId);
            response.connectionId = device.connectionId;
            response.data = device.canUsb.CANSettings.ToString();
            response.type = "can";
            Clients.Caller.connected(response);
        }

        /// <summary>
        /// Sends one CAN write. The payload arrives as comma-separated decimal bytes: "1,2,255"
        /// becomes {1,2,255}, while "256" or "a" fails Byte.Parse and yields an Error reply.
        /// </summary>
        public void WriteCan(int connectionId, string message, int timeout)
        {
            ResponseData response = new ResponseData() { action = "write can", connectionId = connectionId };
            try
            {
                Device device = deviceManager.FindDevice(connectionId);
                response.clientId = device.ClientInfo.ClientId;
                byte[] data;
                // An empty string would split into a single empty token that Byte.Parse rejects,
                // so it is mapped to a zero-length payload instead.
                if (message.Length == 0)
                {
                    data = new byte[0];
                }
                else
                {
                    data = message.Split(',').Select(s => { return Byte.Parse(s); }).ToArray();
                }

                // The timeout is set on the CAN object before each write, so every call carries
                // its own value rather than inheriting the previous one.
                device.canUsb.WriteTimeout = timeout;
                device.canUsb.Write(data);
                log.Info("WriteCan Ok");
                clientManager.SendToClient("can", response, ClientMethod.Done);
            }
            catch (Exception e)
            {
                log.Info(string.Format("WriteCan {0}", e.ToString()));
                response.data = e.Message;
                clientManager.SendToClient("can", response, ClientMethod.Error);
            }

        }

        /// <summary>
        /// Reads up to size bytes and returns them as a comma-joined decimal string, e.g. {10,20}
        /// becomes "10,20". A missing device or a timeout ends up as an Error reply.
        /// </summary>
        public void ReadCan(int connectionId, int size, int timeout)
        {
            ResponseData response = new ResponseData() { action = "read can", connectionId = connectionId };
            try
            {
                Device device = deviceManager.FindDevice(connectionId);
                response.clientId = device.ClientInfo.ClientId;
                device.canUsb.ReadTimeout = timeout;
                var res = device.canUsb.Read(size);
                response.data = string.Join(",", res.Select(b => b.ToString()));
                log.Info("ReadCan Ok");
                clientManager.SendToClient("can", response, ClientMethod.Done);
            }
            catch (Exception e)
            {
                log.Info(string.Format("ReadCan {0}", e.ToString()));
                response.data = e.Message;
                clientManager.SendToClient("can", response, ClientMethod.Error);
            }
        }

        /// <summary>
        /// Same reply format as ReadCan, but size is not passed on; the amount of data comes from
        /// ReadRaw.
        /// </summary>
        public void ReadCanRaw(int connectionId, int size, int timeout)
        {
            ResponseData response = new ResponseData() { action = "read can raw", connectionId = connectionId };
            try
            {
                Device device = deviceManager.FindDevice(connectionId);
                response.clientId = device.ClientInfo.ClientId;
                device.canUsb.ReadTimeout = timeout;
                var res = device.canUsb.ReadRaw();
                response.data = string.Join(",", res.Select(b => b.ToString()));
                log.Info("ReadCanRaw Ok");
                clientManager.SendToClient("can", response, ClientMethod.Done);
            }
            catch (Exception e)
            {
                log.Info(string.Format("ReadCanRaw {0}", e.ToString()));
                response.data = e.Message;
                clientManager.SendToClient("can", response, ClientMethod.Error);
            }
        }

        /// <summary>
        /// Closes the CAN handle, detaches it from the device and drops the client's CAN resource
        /// claim. The device entry itself stays registered, and DisconnectAllCanUsb removes it
        /// after calling this.
        /// </summary>
        public void CloseCan(int connectionId)
        {          
            ResponseData response = new ResponseData() { action = "close can", connectionId = connectionId };
            try
            {
                Device device = deviceManager.FindDevice(connectionId);
                device.canUsb.CloseCan();
                device.canUsb = null;
                response.clientId = device.ClientInfo.ClientId;
                resourceSupervisor.RemoveResource(ResourcesType.CanUsb, response.clientId);
                log.Info("CloseCan Ok");
                device = null;
                // A successful close is reported as CloseSocket, and a failure as Error.
                clientManager.SendToClient("can", response, ClientMethod.CloseSocket);
            }
            catch (Exception e)
            {
                log.Info(string.Format("CloseCan {0}", e.ToString()));
                response.data = e.Message;
                clientManager.SendToClient("can", response, ClientMethod.Error);
            }
        }

        /// <summary>
        /// Releases the CAN claim held by the device's client and returns whether the interface is
        /// still marked in use afterwards. There is no try block here, so a failed lookup
        /// propagates to the hub caller.
        /// </summary>
        public bool ReleaseCanResource(int connectionId, int canInterface)
        {
            var device = deviceManager.FindDevice(connectionId);
            resourceSupervisor.RemoveResource(ResourcesType.CanUsb, device.ClientInfo.ClientId);
            var isInUse = resourceSupervisor.IsResourceInUse(ResourcesType.CanUsb, canInterface);
            log.Info(string.Format("CanResource removed for {0}, CanInterface: {1} - {2}", 
                connectionId, canInterface, isInUse));
            return isInUse;
        }


        public uint[] GetCanBaudRates()
        {
            return CanUsb.GetCanBaudRates();
        }

        /// <summary>
        /// Returns the current CAN settings, or null when the device or its CAN object cannot be
        /// resolved.
        /// </summary>
        public CANSettings GetCanConfig(int connectionId)
        {
            try
            {
                var device = deviceManager.FindDevice(connectionId);
                return device.canUsb.CANSettings;
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
                return null;
            }
        }

        /* Helper Func */
        private void DisconnectAllCanUsb(string clientId = "")
        {
            // All is used only to visit every CAN device; the lambda always returns true, so it
            // never stops early. Each visit also sends the close reply produced by CloseCan.
            deviceManager.GetAllDevices(clientId).Where(device => device.canUsb != null).All(
                device =>
                {
                    CloseCan(device.connectionId);
                    deviceManager.RemoveDevice(device);
                    return true;
                });
        }

        /* Communication with Serial */
        public string GetSerialConfig()
        {
            ManagementObjectCollection results; 
            using (var searcher = new ManagementObjectSearcher("Select * From Win32_SerialPort"))
            {
                results = searcher.Get();         
            }

            var sb = new StringBuilder("[");
            if (results.Count > 0)
            {                
                // The JSON is assembled by hand. Backslashes in the PnP id are doubled so that an
                // id like USB\VID_1 appears as USB\\VID_1 inside the string literal.
                foreach (var result in results)
                {
                    sb.Append('{');                    
                    var config = string.Format("\"port\":\"{0}\",\"friendlyName\":\"{1}\",\"hardwareId\":\"{2}\"",
                    result.GetPropertyValue("DeviceID"), result.GetPropertyValue("Name"), result.GetPropertyValue("PNPDeviceID").ToString().Replace(@"\", @"\\"));
                    sb.Append(config);
                    sb.Append("},");
                }
                // Each object ends with "},", so the final comma is replaced by the closing
                // bracket: two ports give "[{...},{...}]".
                sb.Replace(',', ']', sb.Length-1, 1);
            }
            else
            {
                // With no ports the result is "[]".
                sb.Append(']');
            }
            results.Dispose();
            return sb.ToString();            
        }

        public string GetSerialPorts()
        {
            // Returns the names the OS reports, comma-joined, e.g. "COM1,COM3", or an empty string
            // when there are none.
            return String.Join(",",SerialPort.GetPortNames());
        }

        /// <summary>
        /// Opens a serial port from a four-part "port,baud,parity,stopbits" string and registers it
        /// as a new device. Unlike OpenCan, no resource claim is made.
        /// </summary>
        public void OpenSerial(string parameters, string instanceId)
        {
            var clientId = Context.ConnectionId;

            var client = clientManager.FindClient(Context.ConnectionId);
            ISerialCom serialCom = null;
            var response = new ResponseData() { action = "open serial", clientId = client.ClientId , instanceId = instanceId };
            try
            {         
                var p = parameters.Split(',');
                // Any count other than four is rejected before a port object is created.
                if (p.Length != 4)
                {
                    throw new ArgumentOutOfRangeException("Parameters must have 4 values \"COM1,9600,no,one\"");
                }
                serialCom = new SerialCom();
                // Each part is converted by SerialComUtility; whatever it throws on a bad value
                // falls into the catch below.
                serialCom.PortName = SerialComUtility.GetComPort(p[COMPORT_PARAM_IX]);
                serialCom.BaudRate = SerialComUtility.GetBaudRate(p[BAUDRATE_PARAM_IX]);                                        
                serialCom.Parity = SerialComUtility.GetParity(p[PARITY_PARAM_IX]);
                serialCom.StopBits = SerialComUtility.GetStopBit(p[STOPBIT_PARAM_IX]);                
                serialCom.OpenSerial();
                if (!serialCom.IsOpen)
                {
                    throw new InvalidOperationException("Serial port is created but not open");
                }
            }
            catch(Exception ex)
            {
                // Serial failures send the full exception text, whereas the CAN methods send only
                // the message.
                response.data = ex.ToString();
                clientManager.SendToClient("serial", response, ClientMethod.CloseSocket);
                return;
            }
            string successMessage = LogHelper.SuccessOpenSerial(serialCom.PortName, serialCom.BaudRate, serialCom.Parity.ToString(), serialCom.StopBits.ToString());
            log.Info(successMessage);
            Device device = new Device();
            device.connectionId = InstrumentManager.GetConnectionId();
            device.ClientInfo = client; 
            deviceManager.AddDevice(device);
            device.serialPort = serialCom;
            response.connectionId = device.connectionId;
            response.data = successMessage;
            response.type = "serial";
            // The connected callback carries the new device id; the caller must use it for every
            // later WriteSerial, ReadSerial or CloseSerial.
            Clients.Caller.connected(response);
        }

        /// <summary>
        /// Writes comma-separated decimal bytes to an open serial port. There is no empty-string
        /// case here as there is in WriteCan, so "" fails Byte.Parse and yields an Error reply.
        /// </summary>
        public void WriteSerial(int connectionId, string message, int timeout)
        {            
            ResponseData response = new ResponseData() { action = "write serial", connectionId = connectionId };
            try
            {
                Device device = deviceManager.FindDevice(connectionId);
                response.clientId = device.ClientInfo.ClientId;
                // Checked before the timeout or payload is touched, so a missing or closed port is
                // reported as an Error without anything being written.
                ValidatePort(device);
                device.serialPort.WriteTimeout = timeout;
                byte[] data = message.Split(',').Select(s => { return Byte.Parse(s); }).ToArray();                
                device.serialPort.WriteSerialData(data);
                clientManager.SendToClient("serial", response, ClientMethod.Done);
            }
            catch (Exception e)
            {
                response.data = e.ToString();
                clientManager.SendToClient("serial", response, ClientMethod.Error);
            }
        }
        
        /// <summary>
        /// Reads up to size bytes from an open serial port and replies with them comma-joined, e.g.
        /// "65,66".
        /// </summary>
        public void ReadSerial(int connectionId, int size, int timeout)
        {            
            ResponseData response = new ResponseData() { action = "read serial", connectionId = connectionId };
            try
            {
                Device device = deviceManager.FindDevice(connectionId);
                response.clientId = device.ClientInfo.ClientId;
                ValidatePort(device);
                device.serialPort.ReadTimeout = timeout;
                var res = device.serialPort.ReadSerialBytes(size);
                response.data = string.Join(",", res.Select(b => b.ToString()));
                clientManager.SendToClient("serial", response, ClientMethod.Done);
            }
            catch (Exception e)
            {
                response.data = e.ToString();
                clientManager.SendToClient("serial", response, ClientMethod.Error);
            }
        }

        /// <summary>
        /// Closes the serial port and replies with CloseSocket after a 100 ms pause. The device
        /// keeps its serialPort reference, and DisconnectAllSerialPorts is what removes the device.
        /// </summary>
        public void CloseSerial(int connectionId)
        {
            ResponseData response = new ResponseData() { action = "close serial", connectionId = connectionId };
            try
            {
                Device device = deviceManager.FindDevice(connectionId);    
                response.clientId = device.ClientInfo.ClientId;
                device.serialPort.CloseSerial();
                System.Threading.Thread.Sleep(100);
                clientManager.SendToClient("serial", response, ClientMethod.CloseSocket);
            }
            catch(Exception ex)
            {
                response.data = ex.ToString();
                log.Error("Exception", ex);
                clientManager.SendToClient("serial", response, ClientMethod.Error);
            } 
        }

        /// <summary>
        /// Writes a text command instead of a byte list. The result comes back only as the return
        /// value; no message is sent through the client manager.
        /// </summary>
        public bool SendSerialCommand(int connectionId, string command)
        {
            try
            {
                Device device = deviceManager.FindDevice(connectionId);
                ValidatePort(device);
                device.serialPort.WriteSerial(command);
                return true;
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Throws for a missing or closed port so that callers reach their catch blocks and report
        /// Error.
        /// </summary>
        private void ValidatePort(Device device)
        {
            if (device.serialPort == null)
            {
                throw new NullReferenceException("There no serialport for this device");
            }
            if (!device.serialPort.IsOpen)
            {
                throw new InvalidOperationException("Serial Port not open");
            }
        }

        private void DisconnectAllSerialPorts(string clientId = "")
        {
            // Same visit-all pattern as DisconnectAllCanUsb; each CloseSerial call also sends its
            // reply to the client.
            deviceManager.GetAllDevices(clientId).Where(device => device.serialPort != null).All(
                device =>
                {
                    CloseSerial(device.connectionId);
                    deviceManager.RemoveDevice(device);
                    device = null;
                    return true;
                });
        }


        /*Communication with agent using TCP*/
        public void OpenSocket(string ip, int port, string callerId)
        {
            OpenDeviceSocket(ip, port, callerId);
        }

        /// <summary>
        /// Sends a text command over the device's TCP connection. Nothing is returned; failures
        /// arrive at the caller as error callbacks.
        /// </summary>
        public void WriteStringData(int socketId, string command)
        {
            var device = deviceManager.FindDevice(socketId);
            if (device == null)
            {
                var response = new ResponseData() { action = "error", connectionId = socketId, type = "socket", data = LogHelper.ErrorConnectionIdNotFound(socketId, "WriteStringData") };
                log.Error(LogHelper.ErrorConnectionIdNotFound(socketId, "WriteStringData"));
                Clients.Caller.error(response);
                return;
            }
            try
            {
                // A device without a TCP client, such as a CAN or serial one, is silently skipped.
                if (device.tcpClient != null)
                {
                    log.Info(LogHelper.WriteSocket(socketId, command));
                    device.tcpClient.WriteStringData(command, device.connectionId);
                }
            }
            catch (Exception exp)
            {
                log.Fatal("Fatal error", exp);
                var response = new ResponseData() { action = "error", connectionId = socketId, type = "socket", data = "Exception happen in WriteStringData" };
                // An IOException is reported as a lost connection; every other exception gets the
                // generic text.
                if (exp is IOException)
                    response.data = "Connection to instrument lost. SocketId: " + socketId;
                Clients.Caller.error(response);
            }
            
        }

        /// <summary>
        /// Prepares a download from targetUrl and returns JSON naming the transfer, which the
        /// browser uses to match later transfer events. Returns null when the id is unknown.
        /// </summary>
        public string DownloadData(int socketId, string targetUrl, bool passData, int mode, bool isQueue = true)
        {
            var device = deviceManager.FindDevice(socketId);
            if (device == null)
            {
                var response = new ResponseData() { action = "error", connectionId = socketId, type = "socket", data = LogHelper.ErrorConnectionIdNotFound(socketId,"DownloadData") };
                log.Error(LogHelper.ErrorConnectionIdNotFound(socketId, "DownloadData"));
                Clients.Caller.error(response);
                return null;
            }
            
            // A malformed or relative URL makes the Uri constructor throw here, before an id is
            // drawn or anything is queued.
            var uriDownload = new Uri(targetUrl);

            //create a new transferId
            int transferId = InstrumentManager.GetTransferId();
            bool needNewIdTransfer = true;

            // Draws ids until one is not already present on this device; this relies on
            // GetTransferId eventually producing an id that is not in use.
            while (needNewIdTransfer)
            {
                if (!device.IsTransferIdExist(transferId))
                {
                    needNewIdTransfer = false;
                }
                else
                {
                    transferId = InstrumentManager.GetTransferId();
                }
            }
            log.Info(LogHelper.PrepareDownloadFrom(socketId, uriDownload));
            FileTransferInfo transferInfo = new FileTransferInfo
            {
                ConnectionId = device.connectionId,
                Mode = mode,
                Url = uriDownload,
                TransferId = transferId,
                PassData = passData,
                TransferingMode = TransferMode.DOWNLOAD
            };


            dynamic result = new ExpandoObject();
            result.transferId = transferId;
            result.filename = Path.GetFileName(targetUrl.ToString());
            result.sourceUrl = targetUrl;

            var output = JsonConvert.SerializeObject(result);

            log.Info(LogHelper.SendingDataToClient(socketId, device.ClientInfo.ClientId, output, "DownloadData"));
            // Queued transfers wait with status Initial until StartTransfer is called with
            // "DOWNLOAD". Otherwise the download starts on a background task.
            if (isQueue)
            {
                device.AddTransferInfoToQueue(transferInfo);
            }
            else
            {                
                Task.Run(async () =>
                {
                    //need time to send data to web client
                   await Task.Delay(500);
                    // SignalR sends the return value only after this method returns, so the
                    // delayed task lets the browser receive the transfer id before download events
                    // start arriving.
                    using (FileTransfer fileTransfer = new FileTransfer())
                    {
                        fileTransfer.Download(transferInfo);
                    }
                });
            }
            return output;
        }

        /// <summary>
        /// Uploads inline data to the instrument immediately (there is no queue option) and returns
        /// JSON with the new id as transactionId.
        /// </summary>
        public string UploadData(int socketId, string ftpUrl, string data)
        {

            var device = deviceManager.FindDevice(socketId);
            if (device == null)
            {
                var response = new ResponseData() { action = "error", connectionId = socketId, type = "socket", data = LogHelper.ErrorConnectionIdNotFound(socketId, "UploadData") };
                log.Error(LogHelper.ErrorConnectionIdNotFound(socketId, "UploadData"));
                Clients.Caller.error(response);
                return null;
            }

            var uploadPath = new Uri(ftpUrl).GetLeftPart(UriPartial.Path);
            if (uploadPath.Contains('%') && !uploadPath.Contains("Hard%"))
            {
                uploadPath = uploadPath.Split('%')[0];
            }
            var uriUpload = new Uri(uploadPath);
            log.Info(LogHelper.PrepareUploadTo(socketId, uriUpload));

            //create a new transferId
            int transferId = InstrumentManager.GetTransferId();
            bool needNewIdTransfer = true;

            while (needNewIdTransfer)
            {
                if (!device.IsTransferIdExist(transferId))
                {
                    needNewIdTransfer = false;
                }
                else
                {
                    transferId = InstrumentManager.GetTransferId();
                }
            }

            // Inline uploads use Mode 1 and carry the data itself; UploadFileId uses Mode 0 with a
            // FileId instead.
            FileTransferInfo transferInfo = new FileTransferInfo
            {
                ConnectionId = socketId,
                Mode = 1,
                Data = data,
                Url = uriUpload,
                TransferId = transferId,
                TransferingMode = TransferMode.UPLOAD
            };

            Task.Run(async () =>
            {
                //need time to send data to web client
                await Task.Delay(500);
                using (FileTransfer fileTransfer = new FileTransfer())
                {
                    fileTransfer.Upload(transferInfo);
                }
            });


            dynamic result = new ExpandoObject();
            // transactionId holds the real id, while transferId is fixed at 0 and uploadUrl echoes
            // the untrimmed ftpUrl.
            result.transactionId = transferId;
            result.uploadUrl = ftpUrl;
            result.transferId = 0;
            var output = JsonConvert.SerializeObject(result);
            log.Info(LogHelper.SendingDataToClient(socketId, device.ClientInfo.ClientId, output, "UploadData"));
            return output;
        }

        /// <summary>
        /// Uploads a file the device already holds, selected by fileId, either queued or right
        /// away, and returns JSON with transactionId.
        /// </summary>
        public string UploadFileId(int socketId, string ftpUrl, int fileId, bool isQueue = true)
        {
            

            var device = deviceManager.FindDevice(socketId);
            if (device == null)
            {
                var response = new ResponseData() { action = "error", connectionId = socketId, type = "socket", data = LogHelper.ErrorConnectionIdNotFound(socketId, "UploadFileId") };
                log.Error(LogHelper.ErrorConnectionIdNotFound(socketId, "UploadFileId"));
                Clients.Caller.error(response);
                return null;
            }

            //when the connection is lost but the socket is not closed, this will be handled
            if (!device.tcpClient.IsConnected)
            {
                var response = new ResponseData() { action = "error", connectionId = socketId, type = "socket", data = "Connection to instrument lost" };
                log.Error(response.data);
                Clients.Caller.error(response);
                return null;
            }

            var uploadPath = new Uri(ftpUrl).GetLeftPart(UriPartial.Path);
            if (uploadPath.Contains('%') && !uploadPath.Contains("Hard%"))
            {
                uploadPath = uploadPath.Split('%')[0];
            }
            var uriUpload = new Uri(uploadPath);
            log.Info(LogHelper.PrepareUploadTo(socketId, uriUpload));

            //create a new transferId
            int transferId = InstrumentManager.GetTransferId();
            bool needNewIdTransfer = true;

            while (needNewIdTransfer)
            {
                if (!device.IsTransferIdExist(transferId))
                {
                    needNewIdTransfer = false;
                }
                else
                {
                    transferId = InstrumentManager.GetTransferId();
                }
            }

            FileData file = device.FileInfos.Where(fileData => fileData.Id == fileId).FirstOrDefault();

            // An unknown fileId sends an error callback and still returns JSON, with transactionId
            // -1 rather than null.
            if (file == null)
            {
                var response = new ResponseData() { action = "error", connectionId = socketId, type = "Uknown fileId", data = string.Format(Resources.ErrorFileWithFileIdNotFound, socketId,fileId) };
                log.Error(string.Format(Resources.ErrorFileWithFileIdNotFound, socketId, fileId));
                Clients.Caller.error(response);

                dynamic errorUpload = new ExpandoObject();
                errorUpload.transactionId = -1;
                errorUpload.uploadUrl = ftpUrl;
                var error = JsonConvert.SerializeObject(errorUpload);
                return error;
            }

            FileTransferInfo transferInfo = new FileTransferInfo
            {
                ConnectionId = socketId,
                Mode = 0,
                Url = uriUpload,
                FileId = fileId,
                TransferId = transferId,
                TransferingMode = TransferMode.UPLOAD
            };

            dynamic result = new ExpandoObject();
            result.transactionId = transferInfo.TransferId;
            result.uploadUrl = ftpUrl;
            var output = JsonConvert.SerializeObject(result);

            log.Info(LogHelper.SendingDataToClient(socketId, device.ClientInfo.ClientId, output, "UploadFileId"));

            // A queued upload waits for StartTransfer with "UPLOAD"; otherwise it starts after a
            // 100 ms delay, shorter than the 500 ms used by the other paths.
            if (isQueue)
            {
                device.AddTransferInfoToQueue(transferInfo);
            }
            else
            {
                Task.Run(async () =>
                {
                    //need time to send data to web client
                    await Task.Delay(100);
                    using (FileTransfer fileTransfer = new FileTransfer())
                    {
                        log.Info(string.Format("ConnectionId: {0}, Start to upload to instrument - transferId:{1}, FileId:{2}", socketId, transferInfo.TransferId, transferInfo.FileId));
                        fileTransfer.Upload(transferInfo);
                    }
                });
            }


            
            return output;
        }

        /// <summary>
        /// Starts every transfer on the device whose mode name equals transfermode exactly
        /// ("DOWNLOAD" or "UPLOAD") and whose status is still Initial.
        /// </summary>
        public void StartTransfer(int connectionId, string transfermode)
        {
            var device = deviceManager.FindDevice(connectionId);
            if (device == null)
            {
                var response = new ResponseData() { action = "error", connectionId = connectionId, type = "socket", data = LogHelper.ErrorConnectionIdNotFound(connectionId, "ProcessTransferQueue") };
                log.Error(LogHelper.ErrorConnectionIdNotFound(connectionId, "PorcessTransferQueue"));
                Clients.Caller.error(response);
                return;
            }
            var transfers = device.TransferInfos.Where(t => t.TransferingMode.ToString().Equals(transfermode) && t.TransferingStatus == TransferStatus.Initial).ToList();

            log.Info(string.Format("Received Start Transfer command. Starting to process total transfer file {0}, mode {1}", transfers.Count(), transfermode));

            // Each item gets its own task, so transfers run concurrently in no set order. Each is
            // marked InProgress only once its own task begins.
            transfers.ForEach(transferInfo =>
                {
                    if (transferInfo != null)
                    {
                        var task = new Task(() =>
                        {
                            FileTransfer fileTransfer = new FileTransfer();
                            log.Info(string.Format("Process Queue Item: {0} - {1} ", transferInfo.TransferId, transferInfo.TransferingMode.ToString()));
                            transferInfo.TransferingStatus = TransferStatus.InProgress;
                            if (transferInfo.TransferingMode == TransferMode.DOWNLOAD)
                            {
                                fileTransfer.Download(transferInfo);
                            }
                            else
                            {
                                fileTransfer.Upload(transferInfo);
                            }
                        });
                        task.Start();
                    }
                });
        }

        /// <summary>
        /// Posts a stored instrument log file to a web API. The method returns at once; the outcome
        /// is sent later as Done or Error on its own channel.
        /// </summary>
        public void UploadInstrumentlog(int socketId, int fileId, string apiUrl, string serialNumber, string filename, string instrumentIp, string instrumentPort, string instrumentConnection= "tcp")
        {
            var device = deviceManager.FindDevice(socketId);
            if (device == null)
            {
                var response = new ResponseData() { action = "error", connectionId = socketId, type = "socket", data = LogHelper.ErrorConnectionIdNotFound(socketId, "UploadInstrumentLog") };
                log.Error(LogHelper.ErrorConnectionIdNotFound(socketId, "UploadInstrumentLog"));
                Clients.Caller.error(response);
                return;
            }

            // The file is looked up now, but a missing file only raises an error inside the task,
            // so it is reported the same way as an upload failure.
            var file = device.FileInfos.FirstOrDefault(fileData => fileData.Id == fileId);
            var result = new ResponseData() { action = "upload instrument log", connectionId = socketId, type = "socket" };
            Task.Run(async () =>
            {
                try
                {
                    if (file == null)
                    {
                        throw new FileNotFoundException(string.Format(Resources.ErrorFileWithFileIdNotFound, socketId, fileId));
                    }
                    var reply = await RedCargoAPI.UploadInstrumentLog(apiUrl, File.ReadAllBytes(file.FilePath), filename, serialNumber, instrumentIp, instrumentPort, instrumentConnection);
                    // The status code is recorded before EnsureSuccessStatusCode, so a success
                    // reply carries e.g. "200"; on failure the catch replaces it with the
                    // exception message.
                    result.data = ((int)reply.StatusCode).ToString();
                    reply.EnsureSuccessStatusCode();
                    clientManager.SendToClient("RedCargoAPI", result, ClientMethod.Done);
                }
                catch (Exception e)
                {
                    log.Error("UploadInstrumentLog", e);
                    result.data = e.Message;
                    clientManager.SendToClient("RedCargoAPI", result, ClientMethod.Error);
                }
            });
        }
        
        /// <summary>
        /// Disconnects the instrument socket, deletes the temp folder of the device's downloaded
        /// files, and always unregisters the device.
        /// </summary>
        public void CloseSocket(int socketId)
        {
            var device = deviceManager.FindDevice(socketId);
            if (device == null)
            {
                var response = new ResponseData() { action = "error", connectionId = socketId, type = "socket", data = LogHelper.ErrorConnectionIdNotFound(socketId, "CloseSocket") };
                log.Error(LogHelper.ErrorConnectionIdNotFound(socketId, "CloseSocket"));
                Clients.Caller.error(response);
                return;
            }
            try
            {
                device.tcpClient.Disconnect();
                var files = device.FileInfos.ToList();
                //need to delete one but it will be fail when the user is less that one folder.
                //so check first
                if (files.Count() > 0)
                {
                    // Only the folder of the first file is removed, on the basis that all of the
                    // device's files share that folder.
                    Utility.RemoveTempFolder(Path.GetDirectoryName(files.First().FilePath));
                }

            }
            catch (Exception exp)
            {
                log.Error("Exception", exp);
            }
            finally
            {
                var response = new ResponseData() { action = "close socket", connectionId = device.connectionId, type = "socket", data = "PASS" };
                deviceManager.RemoveDevice(device);
                log.Info(LogHelper.SuccessCloseSocket(socketId));
                Clients.All.closeSocket(response);
            }
        }

        /* Helper Func */
        private void OpenDeviceSocket(string ip, int port, string callerId)
        {
            Device device = new Device();
            // The id is drawn before the connection attempt, so a failed attempt uses up an id;
            // failure replies carry -1 instead.
            device.connectionId = InstrumentManager.GetConnectionId();
            device.tcpClient = new TCPSocket();
            string clientId = Context.ConnectionId;
            ClientInfo client = clientManager.FindClient(clientId);
            device.ClientInfo = client;
            try
            {

                if (device.tcpClient.ConnectTCP(ip, port))
                {
                    deviceManager.AddDevice(device);
                    log.Info(LogHelper.SuccessOpenSocket(ip, port));
                    Clients.Caller.connected(new ResponseData { action = "open socket", connectionId = device.connectionId,
                        instanceId = callerId, type = "socket", connectionInfo = new { ip = ip, port = port},
                        data = LogHelper.SuccessOpenSocket(ip, port), clientId = client.ClientId
                    });
                }
                else
                {
                    // A refused connection sends the error text wrapped as JSON, e.g.
                    // {"error":"..."}, while a thrown exception below sends it as plain text with
                    // the exception message in addInfo.
                    dynamic error = new ExpandoObject();
                    error.error = string.Format(Resources.ErrorOpenSocket, ip, port);
                    var output = JsonConvert.SerializeObject(error);
                    var response = new ResponseData()
                    {
                        action = "error",
                        connectionId = -1,
                        instanceId = callerId,
                        type = "socket",
                        data = output
                    };
                    log.Error(string.Format(Resources.ErrorOpenSocket, ip, port));
                    Clients.Client(clientId).error(response);
                    device.tcpClient = null;
                }
            }
            catch (Exception ex)
            {
                var response = new ResponseData() { action = "error", connectionId = -1, instanceId = callerId, type = "socket", data = string.Format(Resources.ErrorOpenSocket,ip, port), addInfo = ex.Message };
                log.Error(string.Format(Resources.ErrorOpenSocket, ip, port));
                Clients.Client(clientId).error(response);
            }
        }

        /// <summary>
        /// CloseSocket already unregisters the device and broadcasts to all clients; RemoveDevice
        /// is then called again for the same device.
        /// </summary>
        private void DisconnectAllTCP(string clientId = "")
        {
            deviceManager.GetAllDevices(clientId).Where(device => device.tcpClient != null).All(
                device =>
                {
                    CloseSocket(device.connectionId);
                    deviceManager.RemoveDevice(device);
                    return true;
                });
        }
    }
}
