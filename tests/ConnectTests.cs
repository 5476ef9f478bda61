using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    [Collection("agent")]
    public class ConnectTests
    {
        public ConnectTests(AgentFixture agent) { }

        [Fact]
        public void ConnectRegistersTheClientAndAsksForAnUpdateOnlyWhenTheAgentIsOlder()
        {
            string clientId;
            using (var older = new Client("9.9.9"))
            using (var newer = new Client("0.9.99"))
            {
                clientId = older.Connection.ConnectionId;
                Assert.Equal("100", (string)older.Next("requiredUpdate"));
                Assert.Null(newer.Next("requiredUpdate", 1000));
                Assert.Equal(9, older.Invoke<uint[]>("GetCanBaudRates").Length);
            }
            Thread.Sleep(1000);
            var log = File.ReadAllText(Path.Combine(AgentFixture.AgentFolder, "logs/agent.log"));
            Assert.Contains("Client connected: " + clientId, log);
            Assert.Contains("Client disconnected: " + clientId, log);
        }
    }
}
