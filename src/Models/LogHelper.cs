/*
 * Hands out log4net loggers and builds the text of the agent's log lines. The assembly attribute
 * has log4net configure itself from XML configuration, which it reads when the first logger is
 * requested. Only PrepareDownloadFrom, PrepareUploadTo and SendingDataToClient pass their text
 * through Utility.FilterMessage. WriteSocket and ReceivedInstrumentMessage log commands and
 * instrument replies as they are.
 */
using System;

[assembly: log4net.Config.XmlConfigurator(Watch = true)]

namespace Agilent.RedCargo.Connectivity.Agent.Models
{
    /// <summary>
    /// The agent's loggers and the text of its log messages. Messages that carry a URL go through
    /// Utility.FilterMessage.
    /// </summary>
    static class LogHelper
    {
        public static log4net.ILog Log<T>()
        {
            // The logger is named after the type's full name, so levels can be set per class in
            // the log4net configuration.
            return log4net.LogManager.GetLogger(typeof(T));
        }

        public static string ClientConnected(string clientId)
        {
            return string.Format("Client connected: {0}", clientId);
        }

        public static string ClientDisconnected(string clientId)
        {
            return string.Format("Client disconnected: {0}", clientId);
        }

        public static string SuccessOpenSocket(string ip, int port)
        {
            return string.Format("Socket opened to {0}:{1}", ip, port);
        }

        public static string SuccessCloseSocket(int socketId)
        {
            return string.Format("Socket {0} closed", socketId);
        }

        /// <summary>
        /// Parity and stop bits arrive already as text, so they are printed as given.
        /// </summary>
        public static string SuccessOpenSerial(string portName, int baudRate, string parity, string stopBits)
        {
            return string.Format("Serial port {0} opened: baud rate {1}, parity {2}, stop bits {3}", portName, baudRate, parity, stopBits);
        }

        public static string SuccessOpenCan(string settings)
        {
            return string.Format("CAN opened: {0}", settings);
        }

        public static string SuccessConfigCan(int connectionId, string settings)
        {
            return string.Format("CAN {0} configured: {1}", connectionId, settings);
        }

        /// <summary>
        /// The method name comes first in the text. For example, (7, "Write") gives "Write:
        /// connectionId 7 not found".
        /// </summary>
        public static string ErrorConnectionIdNotFound(int connectionId, string method)
        {
            return string.Format("{0}: connectionId {1} not found", method, connectionId);
        }

        /// <summary>
        /// The socketId argument is printed under the label ConnectionId, and the whole line, URL
        /// included, is filtered.
        /// </summary>
        public static string PrepareDownloadFrom(int socketId, Uri url)
        {
            return Utility.FilterMessage(string.Format("ConnectionId: {0}, preparing download from {1}", socketId, url));
        }

        public static string PrepareUploadTo(int socketId, Uri url)
        {
            return Utility.FilterMessage(string.Format("ConnectionId: {0}, preparing upload to {1}", socketId, url));
        }

        public static string SendingDataToClient(int socketId, string clientId, string data, string method)
        {
            // The method is placed before the client id. For example, (3, "abc", "OK", "dataRead")
            // gives "ConnectionId: 3, dataRead sends to client abc: OK" before filtering.
            return Utility.FilterMessage(string.Format("ConnectionId: {0}, {1} sends to client {2}: {3}", socketId, method, clientId, data));
        }

        public static string WriteSocket(int socketId, string command)
        {
            return string.Format("ConnectionId: {0}, writing: {1}", socketId, command);
        }

        public static string ReceivedInstrumentMessage(int socketId, string command, string message)
        {
            return string.Format("ConnectionId: {0}, command: {1}, received: {2}", socketId, command, message);
        }
    }
}
