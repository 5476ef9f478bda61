using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using Agilent.RedCargo.Connectivity.Agent.Protocols;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A serial line: a socat pty pair in the agent's folder, COM7 for the agent, INSTRUMENT for the test.
    /// </summary>
    public sealed class SerialLine : IDisposable
    {
        private readonly Process socat;
        private readonly string folder;
        private readonly FileStream reader, writer;

        public SerialLine(string folder)
        {
            this.folder = folder;
            foreach (var link in new[] { "COM7", "INSTRUMENT" }) File.Delete(Path.Combine(folder, link));
            socat = Process.Start(new ProcessStartInfo("socat", "pty,link=COM7,raw,echo=0 pty,link=INSTRUMENT,raw,echo=0") { WorkingDirectory = folder, UseShellExecute = false });
            var instrument = Path.Combine(folder, "INSTRUMENT");
            for (var i = 0; i < 50 && !(File.Exists(instrument) && File.Exists(Path.Combine(folder, "COM7"))); i++) Thread.Sleep(100);
            // Two streams: a FileStream that reads and then writes sends its read buffer back out.
            reader = new FileStream(instrument, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            writer = new FileStream(instrument, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
        }

        public byte[] Read(int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count; ) read += reader.Read(buffer, read, count - read);
            return buffer;
        }

        public void Write(params byte[] bytes)
        {
            writer.Write(bytes, 0, bytes.Length);
            writer.Flush();
        }

        /// <summary>
        /// Whether the agent holds the COM7 end open.
        /// </summary>
        public bool IsOpenIn(AgentFixture agent)
        {
            var check = Process.Start(new ProcessStartInfo("sh", string.Format("-c 'ls -l /proc/{0}/fd | grep -q \" $(readlink -f COM7)$\"'", agent.ProcessId)) { WorkingDirectory = folder, UseShellExecute = false });
            check.WaitForExit();
            return check.ExitCode == 0;
        }

        public void Dispose()
        {
            reader.Dispose();
            writer.Dispose();
            if (!socat.HasExited) socat.Kill();
            socat.WaitForExit();
        }
    }

    [Collection("agent")]
    public class SerialTests
    {
        private readonly AgentFixture agent;

        public SerialTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        private static int Open(Client client)
        {
            client.Invoke("OpenSerial", "com7,9600,no,one", "page-1");
            var connected = client.Next("connected");
            Assert.Equal("serial", (string)connected["type"]);
            return (int)connected["connectionId"];
        }

        [Fact]
        public void GetSerialPortsAndGetSerialConfigListThePorts()
        {
            using (var client = new Client())
            {
                Assert.Equal(string.Join(",", SerialPort.GetPortNames()), client.Invoke<string>("GetSerialPorts"));
                var config = JArray.Parse(client.Invoke<string>("GetSerialConfig")).Single();
                Assert.Equal("COM7", (string)config["port"]);
                Assert.Equal("Communications Port (COM7)", (string)config["friendlyName"]);
                Assert.Equal(@"ACPI\PNP0501\7", (string)config["hardwareId"]);
            }
        }

        [Fact]
        public void OpenSerialOpensThePortOrClosesWithTheError()
        {
            using (var line = new SerialLine(agent.Home))
            using (var client = new Client())
            {
                client.Invoke("OpenSerial", "COM7,19200,EVEN,TWO", "page-1");
                var connected = client.Next("connected");
                Assert.Equal("page-1", (string)connected["instanceId"]);
                Assert.Equal("Serial port COM7 opened: baud rate 19200, parity Even, stop bits Two", (string)connected["data"]);

                client.Invoke("OpenSerial", "COM7,9600", "page-2");
                Assert.Contains("Parameters must have 4 values", (string)client.Next("closeSocket")["data"]);
                client.Invoke("OpenSerial", "COM9,9600,no,one", "page-3");
                Assert.Contains("IOException", (string)client.Next("closeSocket")["data"]);
            }

            // After a failed open, the next open takes the port it is given now.
            var serial = new SerialCom { PortName = "COM9" };
            Assert.Contains("No such file", Assert.Throws<IOException>(() => serial.OpenSerial()).Message);
            serial.PortName = "/dev/null";
            Assert.Contains("Inappropriate ioctl", Assert.Throws<IOException>(() => serial.OpenSerial()).Message);
        }

        [Fact]
        public void WriteReadAndSendSerialCommandReachTheInstrument()
        {
            using (var line = new SerialLine(agent.Home))
            using (var client = new Client())
            {
                var port = Open(client);
                client.Invoke("WriteSerial", port, "1,2,3", 1000);
                Assert.NotNull(client.Next("done"));
                Assert.Equal(new byte[] { 1, 2, 3 }, line.Read(3));

                line.Write(4, 5, 6);
                Thread.Sleep(200);
                client.Invoke("ReadSerial", port, 3, 1000);
                Assert.Equal("4,5,6", (string)client.Next("done")["data"]);
                line.Write(7);
                client.Invoke("ReadSerial", port, 2, 500);
                Assert.Contains("Timeout", (string)client.Next("error")["data"]);

                Assert.True(client.Invoke<bool>("SendSerialCommand", port, "*IDN?\r"));
                Assert.Equal("*IDN?\r", Encoding.ASCII.GetString(line.Read(6)));
                Assert.False(client.Invoke<bool>("SendSerialCommand", 9999, "*IDN?\r"));
            }
        }

        [Fact]
        public void CloseSerialClosesThePortAndLaterCallsFindItClosed()
        {
            using (var line = new SerialLine(agent.Home))
            using (var instrument = new Instrument())
            using (var client = new Client())
            {
                var port = Open(client);
                Assert.True(line.IsOpenIn(agent));
                client.Invoke("CloseSerial", port);
                Assert.Equal(port, (int)client.Next("closeSocket")["connectionId"]);
                Assert.False(line.IsOpenIn(agent));
                client.Invoke("WriteSerial", port, "1", 100);
                Assert.Contains("Serial Port not open", (string)client.Next("error")["data"]);

                var socket = TcpTests.Open(client, instrument);
                client.Invoke("ReadSerial", socket, 1, 100);
                Assert.Contains("There no serialport for this device", (string)client.Next("error")["data"]);
            }
        }

        [Fact]
        public void DisconnectClosesTheClientsPorts()
        {
            using (var line = new SerialLine(agent.Home))
            {
                using (var client = new Client())
                {
                    Open(client);
                    Assert.True(line.IsOpenIn(agent));
                }
                Thread.Sleep(1000);
                Assert.False(line.IsOpenIn(agent));
            }
        }

        [Fact]
        public void SerialSettingsFallBackToTheirDefaults()
        {
            Assert.Equal(new[] { "COM1", "COM3" }, new[] { SerialComUtility.GetComPort(""), SerialComUtility.GetComPort("com3") });
            Assert.Equal(new[] { 9600, 9600, 19200 }, new[] { "", "fast", "19200" }.Select(SerialComUtility.GetBaudRate));
            Assert.Equal(new[] { "None", "None", "Even", "Mark", "Odd", "Space", "None" },
                new[] { "", "NO", "even", "MARK", "Odd", "space", "NONE" }.Select(p => SerialComUtility.GetParity(p).ToString()));
            Assert.Equal(new[] { "OnePointFive", "Two", "One", "One" },
                new[] { "onefive", "TWO", "ONE", "" }.Select(p => SerialComUtility.GetStopBit(p).ToString()));
        }
    }
}
