using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    [Collection("agent")]
    public class CanTests
    {
        /// <summary>
        /// Taking the fixture makes xUnit start the shared agent before the test.
        /// </summary>
        public CanTests(AgentFixture agent) { }

        private static object Settings(string readID, string writeID, string readIDE = "False")
        {
            // Every setting is sent as a string.
            return new { baud = "500", readID = readID, readIDE = readIDE, writeID = writeID, writeIDE = "False" };
        }

        private static int Open(Client client, object settings)
        {
            // "page-1" comes back as the instanceId of the connected callback.
            client.Invoke("OpenCan", settings, "page-1");
            var connected = client.Next("connected");
            Assert.Equal("can", (string)connected["type"]);
            return (int)connected["connectionId"];
        }

        [Fact]
        public void OpenCanTakesTheInterfaceUntilCloseCan()
        {
            using (var client = new Client())
            using (var other = new Client())
            {
                client.Invoke("OpenCan", Settings("497", "241"), "page-1");
                var connected = client.Next("connected");
                // The settings come back in the order baud, readID, readIDE, writeID, writeIDE.
                Assert.Equal("baud:500,readID:497,readIDE:False,writeID:241,writeIDE:False", (string)connected["data"]);
                Assert.Equal("page-1", (string)connected["instanceId"]);
                var can = (int)connected["connectionId"];

                other.Invoke("OpenCan", Settings("497", "241"), "page-2");
                // Refused while the first client holds the interface.
                Assert.Equal("CAN Interface already in use", (string)other.Next("error")["data"]);

                client.Invoke("CloseCan", can);
                Assert.Equal(can, (int)client.Next("closeSocket")["connectionId"]);
                var again = Open(other, Settings("497", "241"));
                Assert.False(other.Invoke<bool>("ReleaseCanResource", again, 0));
                Open(client, Settings("497", "241"));
            }
        }

        [Fact]
        public void ConfigCanChangesTheSettingsThatGetCanConfigReturns()
        {
            using (var client = new Client())
            {
                var can = Open(client, Settings("497", "241"));
                // Settings not named keep their values: writeID stays 241 and writeIDE False.
                Assert.True(client.Invoke<bool>("ConfigCan", can, new { baud = "250", readID = "497", readIDE = "True" }));
                var config = client.Invoke<JObject>("GetCanConfig", can);
                Assert.Equal(new[] { "250", "497", "True", "241", "False" }, new[] { "baud", "readID", "readIDE", "writeID", "writeIDE" }.Select(k => (string)config[k]));

                // An unknown connection id gives false, and GetCanConfig gives null.
                Assert.False(client.Invoke<bool>("ConfigCan", 9999, Settings("1", "1")));
                Assert.Null(client.Invoke<JObject>("GetCanConfig", 9999));
            }
        }

        [Fact]
        public void WriteCanSplitsIntoFramesThatReadCanReassembles()
        {
            using (var client = new Client())
            {
                var can = Open(client, Settings("497", "497"));
                // The first value equals the number of values after the two leading ones: 3, then
                // 7, 8, 9.
                client.Invoke("WriteCan", can, "3,0,7,8,9", 500);
                Assert.NotNull(client.Next("done"));
                client.Invoke("ReadCan", can, 5, 500);
                Assert.Equal("3,0,7,8,9", (string)client.Next("done")["data"]);

                var packet = "18,0," + string.Join(",", Enumerable.Range(1, 18));
                client.Invoke("WriteCan", can, packet, 500);
                client.Next("done");
                // 20 values are asked for: the 2 leading ones and the 18 data values.
                client.Invoke("ReadCan", can, 20, 500);
                Assert.Equal(packet, (string)client.Next("done")["data"]);

                client.Invoke("WriteCan", can, packet, 500);
                client.Next("done");
                // 20 values split into frames of at most 8: 8, 8, then 4.
                var frames = Enumerable.Range(0, 3).Select(i => { client.Invoke("ReadCanRaw", can, 8, 500); return (string)client.Next("done")["data"]; });
                Assert.Equal(new[] { "18,0,1,2,3,4,5,6", "7,8,9,10,11,12,13,14", "15,16,17,18" }, frames.ToList());

                // All three frames were read already, so this waits out its 300 ms.
                client.Invoke("ReadCan", can, 5, 300);
                Assert.Contains("No CAN message received", (string)client.Next("error")["data"]);

                // The adapter holds 1024 frames: the 1025th is refused until the write times out.
                Assert.True(client.Hub.Invoke("WriteCan", can, string.Join(",", Enumerable.Repeat("1", 8 * 1025)), 300).Wait(10000));
                Assert.Contains("System is busy", (string)client.Next("error")["data"]);
            }
        }

        [Fact]
        public void EveryFailedOpenRetriesTheConfiguration()
        {
            using (var client = new Client())
            {
                // Run twice to show that the second failed open also takes the full retry time.
                for (var i = 0; i < 2; i++)
                {
                    var started = DateTime.Now;
                    client.Invoke("OpenCan", new { baud = "123", readID = "497", writeID = "241" }, "page-1");
                    Assert.Contains("Improper calling parameter", (string)client.Next("closeSocket")["data"]);
                    // Each failed open takes between 4.5 and 15 seconds, so it is retried rather
                    // than refused at once.
                    Assert.InRange((DateTime.Now - started).TotalSeconds, 4.5, 15);
                }
            }
        }

        [Fact]
        public void ReadCanTakesOnlyFramesOfItsReadId()
        {
            using (var client = new Client())
            {
                // The write ID equals the read ID, so the agent's own frames are read back.
                var can = Open(client, Settings("497", "497", "True"));
                client.Invoke("WriteCan", can, "1,0,5", 500);
                client.Next("done");
                client.Invoke("ReadCanRaw", can, 8, 500);
                Assert.Equal("1,0,5", (string)client.Next("done")["data"]);

                // Only writeID changes; after it the frames no longer match readID 497.
                client.Invoke("ConfigCan", can, new { writeID = "498" });
                client.Invoke("WriteCan", can, "1,0,5", 500);
                client.Next("done");
                client.Invoke("ReadCan", can, 3, 500);
                Assert.Contains("No CAN message received", (string)client.Next("error")["data"]);
            }
        }

        [Fact]
        public void DisconnectClosesTheClientsCanAndFreesTheInterface()
        {
            using (var client = new Client())
            {
                // Leaving the using block disconnects the client; the second open succeeds only if
                // that disconnect freed the interface.
                Open(client, Settings("497", "241"));
            }
            using (var client = new Client())
            {
                Open(client, Settings("497", "241"));
            }
        }
    }
}
