using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Tests
{
    /// <summary>
    /// A TCP instrument on this machine: every command, ended by CR, gets "\nPASS|...\r" replies the
    /// way TCPSocket expects them.
    /// </summary>
    public sealed class Instrument : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> Commands = new List<string>();
        public readonly SemaphoreSlim Closed = new SemaphoreSlim(0);
        private int upgradeStatus, diagnosticPolls, compressions;

        public Instrument()
        {
            listener.Start();
            Task.Run(() => { while (true) { var client = listener.AcceptTcpClient(); Task.Run(() => Serve(client)); } });
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        private void Serve(TcpClient client)
        {
            var stream = client.GetStream();
            var buffer = new byte[1024];
            var pending = "";
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                pending += Encoding.ASCII.GetString(buffer, 0, read);
                int end;
                // The firmware upgrade's "writeData" comes without a CR.
                while ((end = pending.StartsWith("writeData") ? 8 : pending.IndexOf('\r')) >= 0)
                {
                    var command = pending.Substring(0, end + 1).Trim('\n', '\r');
                    pending = pending.Substring(end + 1);
                    lock (Commands) Commands.Add(command);
                    if (command == "close")
                    {
                        client.Close();
                        return;
                    }
                    foreach (var reply in Replies(command))
                    {
                        var bytes = Encoding.ASCII.GetBytes(reply);
                        stream.Write(bytes, 0, bytes.Length);
                        Thread.Sleep(300);
                    }
                }
            }
            Closed.Release();
        }

        private IEnumerable<string> Replies(string command)
        {
            if (command == "writeData") yield return "\nPASS|fw|UpgradeStatus:" + (++upgradeStatus) + "of3\r";
            else if (command.Contains("FirmwareUpgrade")) yield return "\nPASS|fw:FirmwareUpgrade\r";
            else if (command.Contains("diagnostic:status")) yield return "\nPASS|diagnostic:status:" + (++diagnosticPolls < 3 ? "RUNNING" : "IDLE") + "\r";
            else if (command.Contains("compresslogfile") && ++compressions > 1)
            {
                // Progress longer than the agent's 1024-byte reads, in one write with the final reply.
                yield return "\nPASS|fw|compresslogfile:" + new string('.', 1100) + "\r\nPASS|fw|compresslogfile\r";
            }
            else if (command.Contains("compresslogfile"))
            {
                yield return "\nPASS|fw|compresslogfile:working\r";
                yield return "\nPASS|fw|compresslogfile\r";
            }
            else if (command == "lines") yield return "noise\r\nPASS|first\r\nPASS|second\r";
            else yield return "\nPASS|" + command + "\r";
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
