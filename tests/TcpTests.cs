/*
 * Drives the agent's socket calls through a Client against a local Instrument listener and checks
 * the events sent back: connected, dataRead, error and closeSocket. Each test opens a connection
 * with OpenSocket, takes its connectionId from the connected event, then passes that id to
 * WriteStringData, CloseSocket or UploadFileId. Events are read in order with Next. The tests
 * cover failed and queued connects, forwarding of replies, the multi-reply processes some commands
 * start, closing, a lost link and disconnect. The last test calls the private StopInternalProcess
 * by reflection with sample replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Agilent.RedCargo.Connectivity.Agent.Protocols;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    [Collection("agent")]
    public class TcpTests
    {
        /// <summary>
        /// The fixture is taken only so the shared agent is running.
        /// </summary>
        public TcpTests(AgentFixture agent) { }

        /// <summary>
        /// Opens a socket for instance page-1 and returns the id from the next connected event.
        /// </summary>
        public static int Open(Client client, Instrument instrument)
        {
            client.Invoke("OpenSocket", "127.0.0.1", instrument.Port, "page-1");
            return (int)client.Next("connected")["connectionId"];
        }

        private static List<string> Read(Client client, int count)
        {
            // The null-conditional turns a missing event into a null entry, so a short read fails
            // the later comparison rather than throwing here.
            return Enumerable.Range(0, count).Select(i => (string)client.Next("dataRead")?["data"]).ToList();
        }

        [Fact]
        public void OpenSocketConnectsOrReportsThePortThatDoesNotListen()
        {
            using (var instrument = new Instrument())
            using (var client = new Client())
            {
                client.Invoke("OpenSocket", "127.0.0.1", instrument.Port, "page-1");
                var connected = client.Next("connected");
                Assert.True((int)connected["connectionId"] > 0);
                Assert.Equal("page-1", (string)connected["instanceId"]);
                Assert.Equal(instrument.Port, (int)connected["connectionInfo"]["port"]);
                Assert.Equal("127.0.0.1", (string)connected["connectionInfo"]["ip"]);

                client.Invoke("OpenSocket", "127.0.0.1", 1, "page-2");
                var error = client.Next("error");
                // A failed connect has no connection, so the error carries -1 as its id.
                Assert.Equal(-1, (int)error["connectionId"]);
                Assert.Equal("Could not open a socket to 127.0.0.1:1", (string)error["data"]);
            }

            // A busy instrument: its queue of connections not yet accepted is full, so each connect waits.
            var busy = new TcpListener(IPAddress.Loopback, 0);
            busy.Start(1);
            var port = ((IPEndPoint)busy.LocalEndpoint).Port;
            var queued = Enumerable.Range(0, 3).Select(i => new TcpClient()).ToList();
            queued.ForEach(q => q.ConnectAsync(IPAddress.Loopback, port));
            var clients = Enumerable.Range(0, 2).Select(i => new Client()).ToList();
            // Hub.Invoke returns a task, so both OpenSocket calls start at once and wait on the
            // full queue.
            var opens = clients.Select(c => c.Hub.Invoke("OpenSocket", "127.0.0.1", port, "page-1")).ToArray();
            // The pause lets both calls reach the busy listener before the loop starts accepting
            // and drains the queue.
            Thread.Sleep(500);
            Task.Run(() => { while (true) busy.AcceptTcpClient(); });
            Task.WaitAll(opens);
            // Two distinct ids show that concurrent opens to one port each get their own
            // connection.
            Assert.Equal(2, clients.Select(c => (int)c.Next("connected")["connectionId"]).Distinct().Count());
            clients.ForEach(c => c.Dispose());
            queued.ForEach(q => q.Close());
            busy.Stop();
        }

        [Fact]
        public void WriteStringDataSendsTheCommandAndForwardsTheRepliesLinesStartingWithNewline()
        {
            using (var instrument = new Instrument())
            using (var client = new Client())
            {
                var socket = Open(client, instrument);
                client.Invoke("WriteStringData", socket, "\n:remote:app:info\r");
                Assert.Equal("\nPASS|:remote:app:info", (string)client.Next("dataRead")["data"]);
                client.Invoke("WriteStringData", socket, "lines\r");
                Assert.Equal(new[] { "\nPASS|first", "\nPASS|second" }, Read(client, 2));
                // Next with a wait returns null when no dataRead arrives in time, so the two lines
                // were all that was forwarded.
                Assert.Null(client.Next("dataRead", 500));

                // 9999 names no open connection; the error echoes that id back.
                client.Invoke("WriteStringData", 9999, "x\r");
                Assert.Equal(9999, (int)client.Next("error")["connectionId"]);
            }
        }

        [Fact]
        public void InstrumentRepliesStartTheInternalProcesses()
        {
            using (var instrument = new Instrument())
            using (var client = new Client())
            {
                var socket = Open(client, instrument);
                client.Invoke("WriteStringData", socket, "\n:remote:app:fw:FirmwareUpgrade\r");
                // One command yields four dataRead events, the last at 3of3, after which nothing
                // more comes.
                Assert.Equal(new[] { "\nPASS|fw:FirmwareUpgrade", "\nPASS|fw|UpgradeStatus:1of3", "\nPASS|fw|UpgradeStatus:2of3", "\nPASS|fw|UpgradeStatus:3of3" }, Read(client, 4));
                Assert.Null(client.Next("dataRead", 1000));

                var started = DateTime.Now;
                client.Invoke("WriteStringData", socket, "\n:remote:app:diagnostic:status\r");
                // Only the last colon-separated field is compared; the 2 to 6 second window shows
                // the statuses arrive spaced out, and IDLE ends them.
                Assert.Equal(new[] { "RUNNING", "RUNNING", "IDLE" }, Read(client, 3).Select(d => d.Split(':').Last()));
                Assert.InRange((DateTime.Now - started).TotalSeconds, 2, 6);
                Assert.Null(client.Next("dataRead", 2500));

                // This command has no leading newline, yet each reply still starts with one.
                client.Invoke("WriteStringData", socket, ":remote:app:fw:compresslogfile\r");
                Assert.Equal(new[] { "\nPASS|fw|compresslogfile:working", "\nPASS|fw|compresslogfile" }, Read(client, 2));
                // Past the first recorded command, the instrument must have received three
                // writeData commands.
                Assert.Equal(new[] { "writeData", "writeData", "writeData" }, instrument.Commands.Skip(1).Take(3));

                // Repeating the command again ends with the completion line, so a finished process
                // can be started again.
                client.Invoke("WriteStringData", socket, ":remote:app:fw:compresslogfile\r");
                Assert.Equal("\nPASS|fw|compresslogfile", Read(client, 2).Last());
            }
        }

        [Fact]
        public void CloseSocketClosesTheConnectionAndTellsEveryClient()
        {
            using (var instrument = new Instrument())
            using (var client = new Client())
            using (var other = new Client())
            {
                var socket = Open(client, instrument);
                client.Invoke("CloseSocket", socket);
                // Closed must be signalled within 5 seconds, so the agent really closed the TCP
                // link.
                Assert.True(instrument.Closed.Wait(5000));
                Assert.Equal(socket, (int)client.Next("closeSocket")["connectionId"]);
                // The second client never opened this socket but is told of the close too.
                Assert.Equal(socket, (int)other.Next("closeSocket")["connectionId"]);
                // The id is gone after the first close, so closing it again gives an error for
                // that id.
                client.Invoke("CloseSocket", socket);
                Assert.Equal(socket, (int)client.Next("error")["connectionId"]);
            }
        }

        [Fact]
        public void ALostConnectionIsReportedToTheCaller()
        {
            using (var instrument = new Instrument())
            using (var client = new Client())
            {
                var socket = Open(client, instrument);
                client.Invoke("WriteStringData", socket, "close\r");
                // Two writes follow the close; the test expects the loss error after them, not on
                // a particular write.
                client.Invoke("WriteStringData", socket, "x\r");
                client.Invoke("WriteStringData", socket, "x\r");
                Assert.Equal("Connection to instrument lost. SocketId: " + socket, (string)client.Next("error")["data"]);

                // UploadFileId returns null here, and its error text carries no socket id, unlike
                // the write error above.
                Assert.Null(client.Invoke<string>("UploadFileId", socket, "ftp://127.0.0.1/a.txt", 1, false));
                Assert.Equal("Connection to instrument lost", (string)client.Next("error")["data"]);
            }
        }

        [Fact]
        public void DisconnectClosesTheClientsSockets()
        {
            using (var instrument = new Instrument())
            {
                using (var client = new Client())
                {
                    // No CloseSocket is called; ending the client alone must make the instrument
                    // see the close.
                    Open(client, instrument);
                }
                Assert.True(instrument.Closed.Wait(5000));
            }
        }

        [Fact]
        public void StopInternalProcessEndsOnTheStopOrTheAlternativeCondition()
        {
            // The method is private, so it is fetched by reflection and called on a fresh
            // TCPSocket with input, condition and alternative.
            var stop = typeof(TCPSocket).GetMethod("StopInternalProcess", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<string, string, string, bool> stops = (input, condition, alternative) => (bool)stop.Invoke(new TCPSocket(), new object[] { input, condition, alternative });
            // 3of10 keeps the process going; 10of10 and Rebooting end it, even with text before
            // the newline.
            Assert.False(stops("\nPASS|fw|UpgradeStatus:3of10\r", "PASS|fw|UpgradeStatus", "FAIL"));
            Assert.True(stops("\nPASS|fw|UpgradeStatus:10of10\r", "PASS|fw|UpgradeStatus", "FAIL"));
            Assert.True(stops("x\nPASS|fw|UpgradeStatus:Rebooting\r", "PASS|fw|UpgradeStatus", "FAIL"));
            Assert.True(stops("\nPASS|fw|UpgradeStatus:Rebooting\r", "PASS|fw|UpgradeStatus", "FAIL"));
            // A reply holding the alternative, FAIL here, also ends it.
            Assert.True(stops("\nFAIL|fw|UpgradeStatus\r", "PASS|fw|UpgradeStatus", "FAIL"));
            Assert.False(stops("\nPASS|diagnostic:status:RUNNING\r", "IDLE", "completed"));
            Assert.True(stops("\nPASS|diagnostic:status:IDLE\r", "IDLE", "completed"));
            // Empty input with empty conditions ends it, while other input with empty conditions
            // does not.
            Assert.True(stops("", "", ""));
            Assert.False(stops("x", "", ""));
        }
    }
}
