/*
 * Sends command strings to an instrument over one TcpClient and passes each reply to ClientManager
 * as DataRead ResponseData, split on carriage returns. When a reply contains the StartCondition of
 * a registered TCPInternal entry, a background task keeps sending that entry's command and reading
 * replies asynchronously until StopInternalProcess finds stop text. A compress-log-file command
 * skips the normal path and starts such a loop at once. stopExecuteNextRead is shared between
 * WriteStringData and those read callbacks. ConnectTCP must come first; Disconnect and a failed
 * ConnectTCP leave no client, so other members then need a new TCPSocket.
 */
using Agilent.RedCargo.Connectivity.Agent.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Agilent.RedCargo.Connectivity.Agent.Protocols
{
    internal class TCPSocket
    {
        /// <summary>
        /// All replies leave through this shared ClientManager instance, tagged with the sender
        /// name "TCPSocket".
        /// </summary>
        private ClientManager clientManager = ClientManager.Instance;
        private TcpClient _tcpClient;
        /// <summary>
        /// Checked against each reply chunk in list order; the first entry whose StartCondition
        /// appears wins.
        /// </summary>
        List<TCPInternal> tcpInternal = new List<TCPInternal>();
        List<string> internalMsg = new List<string>();
        /// <summary>
        /// Cleared before each loop starts and set by the read callback after every reply;
        /// InternalWrite skips its first read while it is true.
        /// </summary>
        bool stopExecuteNextRead;

        public TCPSocket()
        {
            _tcpClient = new TcpClient();

            // A reply containing "PASS|fw:FirmwareUpgrade" starts repeated "writeData" sends with
            // no pause, ending when an UpgradeStatus count reaches its total, on a Rebooting
            // status, or on any reply containing "FAIL".
            TCPInternal fwUpgradeInternalProcess = new TCPInternal()
            {
                ProcessName = "Firmware Upgrade Internal Process",
                StartCondition = "PASS|fw:FirmwareUpgrade",
                StopCondition = "PASS|fw|UpgradeStatus",
                AltStopCondition = "FAIL",
                ExecuteCommand = "writeData",
                IsRepeated = true,
                WaitTime = 0

            };

            tcpInternal.Add(fwUpgradeInternalProcess);

            // Polls the diagnostic status command, sleeping 2000 ms after each reply, until a
            // reply contains "IDLE" or "completed".
            TCPInternal fwDiagnosticInternalProcess = new TCPInternal()
            {
                ProcessName = "Diagnostic Internal Process",
                StartCondition = "diagnostic:status",
                StopCondition = "IDLE",
                AltStopCondition = "completed",
                ExecuteCommand = "\n:remote:app:diagnostic:status\r",
                IsRepeated = true,
                WaitTime = 2000

            };
            tcpInternal.Add(fwDiagnosticInternalProcess);
        }

        private static readonly log4net.ILog log = Models.LogHelper.Log<TCPSocket>();

        private void SendDataToClient(ResponseData data, ClientMethod clientMethod)
        {
            clientManager.SendToClient("TCPSocket", data, clientMethod);
        }

        #region [ Connectivity ]

        /// <summary>
        /// TcpClient.Connected reflects the socket state as of its last I/O operation, not a live
        /// check.
        /// </summary>
        public bool IsConnected
        {
            get
            { return _tcpClient.Connected; }
        }

        /// <summary>
        /// Timeouts of 10000 ms and buffers of 1024 bytes are set after connecting;
        /// ReceiveBufferSize also caps each Read chunk in WriteStringData. On any failure the
        /// client is dropped and the exception rethrown.
        /// </summary>
        public bool ConnectTCP(string ipAddress, int port)
        {
            try
            {
                _tcpClient.Connect(ipAddress, port);
                _tcpClient.ReceiveTimeout = 10000;
                _tcpClient.SendTimeout = 10000;
                _tcpClient.SendBufferSize = 1024;
                _tcpClient.ReceiveBufferSize = 1024;

                return _tcpClient.Connected;
            }
            catch (SocketException ex)
            {
                _tcpClient = null;
                throw ex;
            }
            catch (Exception ex)
            {
                _tcpClient = null;
                throw ex;
            }
        }

        public void Disconnect()
        {
            // Close disposes the socket too and leaves Client null.
            _tcpClient.Close();
            _tcpClient = null;
        }

        #endregion

        #region [ Write and Read Data ]

        /// <summary>
        /// Throws SocketException with NotConnected when the socket is not connected. Replies are
        /// forwarded through FormatMessage rather than returned.
        /// </summary>
        public void WriteStringData(string command, int socketId)
        {
            if (!_tcpClient.Connected)
            { throw new SocketException((int)SocketError.NotConnected); }

            var ns = _tcpClient.GetStream();

            string temp = command;
            if (!command.Contains(Convert.ToChar(@"\"))) { temp = Regex.Unescape(command); }

            var buffer = Encoding.ASCII.GetBytes(temp);

            // (char)013 is decimal 13 in C#, a carriage return, so this matches the compress
            // command followed by "\r". The loop sends its own ExecuteCommand, reads until a reply
            // contains the PASS text, and the method returns without the normal read.
            if (command.Contains(":remote:app:fw:compresslogfile" + Convert.ToString((char)013)))
            {
                TCPInternal tcpInternalProcess = new TCPInternal()
                {
                    ProcessName = "Lobster Internal compress file",
                    StartCondition = ":remote:app:fw:compresslogfile" + Convert.ToString((char)13),
                    StopCondition = "\nPASS|fw|compresslogfile" + Convert.ToString((char)013),
                    AltStopCondition = string.Empty,
                    ExecuteCommand = ":remote:app:fw:compresslogfile" + Convert.ToString((char)013),
                    IsRepeated = false,
                    WaitTime = 0

                };

                stopExecuteNextRead = false;
                InternalWrite(tcpInternalProcess.ExecuteCommand, socketId, tcpInternalProcess);
                return;
            }

            try
            {
                // When the stream says it cannot write but has bytes waiting, the command is not
                // sent; the waiting replies are read and forwarded instead.
                if (!ns.CanWrite && ns.DataAvailable)
                {
                    ResponseData rD = new ResponseData()
                    {
                        action = "write socket",
                        connectionId = socketId,
                        type = "socket"

                    };

                    int numberOfBytesRead = 0;
                    byte[] read = new byte[_tcpClient.ReceiveBufferSize];

                    do
                    {
                        // Read blocks for up to ReceiveTimeout (10000 ms) and returns at most 1024
                        // bytes, so a long reply arrives as several chunks and a message split
                        // across two chunks is forwarded in two pieces.
                        numberOfBytesRead = ns.Read(read, 0, _tcpClient.ReceiveBufferSize);
                        string receivedMessage = Encoding.ASCII.GetString(read, 0, numberOfBytesRead);
                        log.Info(LogHelper.ReceivedInstrumentMessage(socketId, command, receivedMessage));

                        TCPInternal internalProcess = tcpInternal.FirstOrDefault(t => receivedMessage.Contains(t.StartCondition));
                        if (internalProcess != null)
                        {
                            stopExecuteNextRead = false;
                            log.Info("InternalProcess: " + internalProcess?.ToString());
                            log.Info("Executing Internal process: " + internalProcess.ProcessName);
                            // The chunk that matched is checked first: if it already holds stop
                            // text, for example a diagnostic status reply that contains "IDLE", no
                            // command is sent and no loop starts.
                            Task.Run(() =>
                            {
                                if (!StopInternalProcess(receivedMessage, internalProcess.StopCondition, internalProcess.AltStopCondition))
                                {
                                    InternalWrite(internalProcess.ExecuteCommand, socketId, internalProcess);
                                }
                            });
                        }

                        // Empty pieces are dropped, so "\r\r" yields no pieces and nothing is
                        // forwarded.
                        string[] receivedMsgArray = receivedMessage.Split(new string[] { "\r" }, StringSplitOptions.RemoveEmptyEntries);
                        FormatMessage(receivedMsgArray, socketId, rD);

                        // Stops as soon as nothing is buffered, even if the instrument sends more
                        // later, or once a started loop reads the stream.
                        if (!ns.DataAvailable || internalProcess != null)
                        { break; }
                    } while (numberOfBytesRead > 0);
                }
                else
                {
                    // Normal path: write, then read at least once. The first Read blocks up to 10
                    // s even if the instrument has not replied yet.
                    ns.Write(buffer, 0, buffer.Length);

                    if (ns.CanRead)
                    {
                        ResponseData rD = new ResponseData()
                        {
                            action = "write socket",
                            connectionId = socketId,
                            type = "socket"

                        };

                        int numberOfBytesRead = 0;
                        byte[] read = new byte[_tcpClient.ReceiveBufferSize];

                        do
                        {
                            numberOfBytesRead = ns.Read(read, 0, _tcpClient.ReceiveBufferSize);
                            string receivedMessage = Encoding.ASCII.GetString(read, 0, numberOfBytesRead);
                            log.Info(LogHelper.ReceivedInstrumentMessage(socketId, command, receivedMessage));

                            TCPInternal internalProcess = tcpInternal.FirstOrDefault(t => receivedMessage.Contains(t.StartCondition));
                            if (internalProcess != null)
                            {
                                stopExecuteNextRead = false;
                                log.Info("TCP InternalProcess: " + internalProcess?.ToString());
                                log.Info("TCP Executing Internal process: " + internalProcess.ProcessName);
                                Task.Run(() =>
                                {
                                    if (!StopInternalProcess(receivedMessage, internalProcess.StopCondition, internalProcess.AltStopCondition))
                                    {
                                        InternalWrite(internalProcess.ExecuteCommand, socketId, internalProcess);
                                    }
                                });
                            }

                            string[] receivedMsgArray = receivedMessage.Split(new string[] { "\r" }, StringSplitOptions.RemoveEmptyEntries);
                            FormatMessage(receivedMsgArray, socketId, rD);
                            // A started loop reads the stream from here on.
                            if (internalProcess != null)
                            { break; }
                        } while (ns.DataAvailable && numberOfBytesRead > 0);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and passed on to the caller.
                log.Info("Exception: " + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// With several pieces, only those starting with "\n" are sent; a single piece is sent as
        /// it is; no pieces sends nothing. Example: "\nPASS\r\nIDLE\r" gives "\nPASS" and "\nIDLE",
        /// two sends, while "abc\r\nPASS\r" drops "abc". The one ResponseData object is reused,
        /// with its data overwritten before each send.
        /// </summary>
        private void FormatMessage(string[] message, int socketId, ResponseData responseMessage)
        {
            if (message.Length > 1)
            {
                foreach (string m in message)
                {
                    if (m.StartsWith("\n"))
                    {
                        responseMessage.data = m;
                        SendDataToClient(responseMessage, ClientMethod.DataRead);
                    }
                }
            }
            else if (message.Length == 1)
            {
                responseMessage.data = message[0];
                SendDataToClient(responseMessage, ClientMethod.DataRead);
            }
        }

        /// <summary>
        /// Writes the command and starts an asynchronous read chain over a single 1024-byte buffer.
        /// Each reply is forwarded, followed by a WaitTime sleep and a stop check. A repeated
        /// process sends its command again when nothing more is pending, which starts a new chain;
        /// otherwise, and for a process that does not repeat, the chain reads again until stop text
        /// arrives.
        /// </summary>
        private void InternalWrite(string command, int socketId, TCPInternal tcpInternal)
        {
            if (!_tcpClient.Connected)
            { throw new SocketException((int)SocketError.NotConnected); }

            var stream = _tcpClient.GetStream();

            string temp = command;
            if (!command.Contains(Convert.ToChar(@"\"))) { temp = Regex.Unescape(command); }

            var buffer1 = Encoding.ASCII.GetBytes(temp);

            stream.Write(buffer1, 0, buffer1.Length);

            if (stream.CanRead)
            {
                var buffer = new byte[1024];
                AsyncCallback callback = null;
                callback = ar =>
                {
                    try
                    {
                        // After Disconnect the stream is disposed and EndRead throws
                        // ObjectDisposedException, which ends the chain through the catch below.
                        int numberOfBytesRead = stream.EndRead(ar);
                        // If zero bytes were read (remote closed), this chain ends without issuing
                        // another read.
                        if (numberOfBytesRead == 0) return;
                        var response = Encoding.ASCII.GetString(buffer, 0, numberOfBytesRead);
                        log.Info(LogHelper.ReceivedInstrumentMessage(socketId, command, response));
                        ResponseData rD = new ResponseData()
                        {
                            action = "write socket",
                            connectionId = socketId,
                            type = "socket"

                        };
                        string[] receivedMsgArray = response.Split(new string[] { "\r" }, StringSplitOptions.RemoveEmptyEntries);
                        FormatMessage(receivedMsgArray, socketId, rD);

                        // Runs on the callback thread and paces the loop; the diagnostic process
                        // waits 2000 ms between status polls.
                        Thread.Sleep(tcpInternal.WaitTime);
                        stopExecuteNextRead = StopInternalProcess(response, tcpInternal.StopCondition, tcpInternal.AltStopCondition);
                        if (!stopExecuteNextRead)
                        {
                            if (tcpInternal.IsRepeated)
                            {
                                // Bytes still pending are read before the next send, so the
                                // replies to two commands do not overlap.
                                if (stream.CanWrite && !stream.DataAvailable)
                                {
                                    log.Info("TCPInternal - Executing next internal process");
                                    InternalWrite(tcpInternal.ExecuteCommand, socketId, tcpInternal);
                                }
                                else
                                {
                                    stream.BeginRead(buffer, 0, buffer.Length, callback, null);
                                }
                            }
                            else
                            {
                                stream.BeginRead(buffer, 0, buffer.Length, callback, null);
                            }
                        }
                        else
                        {
                            internalMsg.Clear();
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        internalMsg.Clear();
                    }
                };

                // Callers clear the flag before the first call; once a stop has been seen it stays
                // true until a new loop is started.
                if (!stopExecuteNextRead)
                {
                    log.Info(string.Format("ConnectionId: {0}, InternalProcess: Waiting response from instrument", socketId));
                    stream.BeginRead(buffer, 0, buffer.Length, callback, null);
                }
            }
        }

        /// <summary>
        /// Returns true when the loop should end: the input meets stopCondition, or else
        /// altStopCondition. Empty input with the condition being checked also empty returns true.
        /// </summary>
        private bool StopInternalProcess(string input, string stopCondition, string altStopCondition)
        {
            log.Info("StopInternalProcess - Input: " + input + " :: StopCondtion1:" + stopCondition + " :: StopCondition2: " + altStopCondition);

            if (stopCondition.Length == 0 && input.Length == 0)
            { return true; }

            if (stopCondition.Length > 0)
            {
                // Upgrade status replies are judged by their count, not by the plain Contains test
                // below.
                if (stopCondition.Equals("PASS|fw|UpgradeStatus"))
                {
                    if (input.StartsWith("\nPASS|fw|UpgradeStatus"))
                    {
                        // Example: "\nPASS|fw|UpgradeStatus:3of10\r" becomes "3of10", then "3:10",
                        // then ["3","10"]. These differ, so the loop goes on. "10of10" ends it, and
                        // so does a status without a count, such as "Rebooting".
                        string[] temp = input.Replace("\nPASS|fw|UpgradeStatus:", "").Replace(Convert.ToString((char)013), "").Replace("of", ":").Split(':');
                        if (temp.Length < 2 || temp[0].Equals(temp[1]))
                        { return true; }
                        else
                        { return false; }
                    }
                    // A Rebooting status not at the start of the input still ends the loop; other
                    // input falls through to Contains, so "PASS|fw|UpgradeStatus:3of10" without
                    // the leading "\n" also stops.
                    if (input.Contains("PASS|fw|UpgradeStatus:Rebooting"))
                    { return true; }
                }

                if (input.Contains(stopCondition))
                { return true; }
            }

            if (altStopCondition.Length == 0 && input.Length == 0)
            { return true; }

            if (altStopCondition.Length > 0)
            {
                if (input.Contains(altStopCondition))
                { return true; }
            }

            return false;
        }
        #endregion
    }
}
