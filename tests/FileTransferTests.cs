using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Agilent.RedCargo.Connectivity.Agent.Models;
using Agilent.RedCargo.Connectivity.Agent.Protocols;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    [Collection("agent")]
    public class FileTransferTests
    {
        private const int Text = 0, Binary = 1;
        private readonly AgentFixture agent;

        public FileTransferTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        private static JObject Data(JToken response)
        {
            return JObject.Parse((string)response["data"]);
        }

        /// <summary>
        /// The next callback of that name for the transfer; text and data downloads report their start too.
        /// </summary>
        private static JObject Next(Client client, string callback, int transferId)
        {
            JObject data;
            while ((int)(data = Data(client.Next(callback)))["transferId"] != transferId) { }
            return data;
        }

        [Fact]
        public void DownloadDataGivesTextBytesOrAStoredFileAndReportsAMissingOne()
        {
            using (var web = new WebServer())
            using (var instrument = new Instrument())
            using (var client = new Client())
            {
                web.Files["method.txt"] = Encoding.UTF8.GetBytes("Método 1");
                web.Files["firmware.bin"] = new byte[] { 1, 2, 255 };
                web.Files["large.bin"] = Enumerable.Range(0, 16000000).Select(i => (byte)i).ToArray();
                var socket = TcpTests.Open(client, instrument);

                var transfer = JObject.Parse(client.Invoke<string>("DownloadData", socket, web.Url + "method.txt", false, Text, false));
                Assert.Equal("method.txt", (string)transfer["filename"]);
                Assert.Equal("Método 1", (string)client.Next("dataDownload")["data"]);

                client.Invoke<string>("DownloadData", socket, web.Url + "firmware.bin", true, Binary, false);
                Assert.Equal("1,2,255", (string)client.Next("dataDownload")["data"]);

                var transferId = (int)JObject.Parse(client.Invoke<string>("DownloadData", socket, web.Url + "large.bin?v=2", false, Binary, false))["transferId"];
                Assert.Equal(16000000, (int)Next(client, "downloadStarted", transferId)["fileSize"]);
                Assert.InRange((int)Next(client, "downloadProgress", transferId)["bytesDownloaded"], 1, 16000000);
                Next(client, "downloadComplete", transferId);
                var path = Path.Combine(agent.Home, "Agilent/RedCargoAgent", socket.ToString(), "large.bin");
                Assert.Equal(web.Files["large.bin"], File.ReadAllBytes(path));

                transferId = (int)JObject.Parse(client.Invoke<string>("DownloadData", socket, web.Url + "missing.txt", false, Text, false))["transferId"];
                var error = Data(client.Next("error"));
                Assert.Equal(transferId, (int)error["transferId"]);
                Assert.Contains("404", (string)error["error"]);

                client.Invoke("CloseSocket", socket);
                client.Next("closeSocket");
                Assert.False(File.Exists(path));

                Assert.Null(client.Invoke<string>("DownloadData", socket, web.Url + "method.txt", false, Text, false));
                Assert.Equal(socket, (int)client.Next("error")["connectionId"]);
            }
        }

        [Fact]
        public void QueuedTransfersWaitForStartTransferOfTheirMode()
        {
            using (var ftp = new FtpServer())
            using (var instrument = new Instrument())
            using (var client = new Client())
            {
                File.WriteAllText(Path.Combine(ftp.Folder, "result.txt"), "42");
                var socket = TcpTests.Open(client, instrument);
                client.Invoke<string>("DownloadData", socket, ftp.Url("result.txt"), false, Text, true);
                Assert.Null(client.Next("dataDownload", 1500));

                client.Invoke("StartTransfer", socket, "UPLOAD");
                Assert.Null(client.Next("dataDownload", 1500));
                client.Invoke("StartTransfer", socket, "DOWNLOAD");
                Assert.Equal("42", (string)client.Next("dataDownload")["data"]);

                client.Invoke("StartTransfer", 9999, "DOWNLOAD");
                Assert.Equal(9999, (int)client.Next("error")["connectionId"]);
            }
        }

        [Fact]
        public void UploadDataAndUploadFileIdPutTheDataAndTheStoredFileOnTheFtpServer()
        {
            using (var web = new WebServer())
            using (var ftp = new FtpServer())
            using (var instrument = new Instrument())
            using (var client = new Client())
            {
                var socket = TcpTests.Open(client, instrument);
                var upload = JObject.Parse(client.Invoke<string>("UploadData", socket, ftp.Url("settings.txt"), "gain=3"));
                Next(client, "uploadStarted", (int)upload["transactionId"]);
                Next(client, "uploadComplete", (int)upload["transactionId"]);
                Assert.Equal("gain=3", ftp.Read("settings.txt", "gain=3"));

                web.Files["log.txt"] = Encoding.UTF8.GetBytes("run 7 ok");
                client.Invoke<string>("DownloadData", socket, web.Url + "log.txt", false, Binary, false);
                var fileId = (int)Data(client.Next("downloadComplete"))["fileId"];
                upload = JObject.Parse(client.Invoke<string>("UploadFileId", socket, ftp.Url("copy.txt"), fileId, false));
                Next(client, "uploadComplete", (int)upload["transactionId"]);
                Assert.Equal("run 7 ok", ftp.Read("copy.txt", "run 7 ok"));

                upload = JObject.Parse(client.Invoke<string>("UploadFileId", socket, ftp.Url("none.txt"), 9999, false));
                Assert.Equal(-1, (int)upload["transactionId"]);
                Assert.Equal(string.Format("ConnectionId {0}: no file with fileId 9999", socket), (string)client.Next("error")["data"]);

                Assert.Null(client.Invoke<string>("UploadData", 9999, ftp.Url("settings.txt"), "gain=3"));
                Assert.Equal(9999, (int)client.Next("error")["connectionId"]);
                Assert.Null(client.Invoke<string>("UploadFileId", 9999, ftp.Url("copy.txt"), fileId, false));
                Assert.Equal(9999, (int)client.Next("error")["connectionId"]);
            }
        }

        [Fact]
        public void UploadInstrumentlogPostsTheStoredFileWithTheInstrumentsDetails()
        {
            using (var web = new WebServer())
            using (var instrument = new Instrument())
            using (var client = new Client())
            {
                var socket = TcpTests.Open(client, instrument);
                web.Files["instrument.log"] = Encoding.UTF8.GetBytes("temperature 21.5");
                client.Invoke<string>("DownloadData", socket, web.Url + "instrument.log", false, Binary, false);
                var fileId = (int)Data(client.Next("downloadComplete"))["fileId"];

                client.Invoke("UploadInstrumentlog", socket, fileId, web.Url + "api/logs", "SN123", "instrument.log", "127.0.0.1", instrument.Port.ToString(), "tcp");
                Assert.Equal("200", (string)client.Next("done")["data"]);
                var post = web.Posts.Single();
                Assert.Equal("SN123", post.Item1["serial_num"]);
                Assert.Equal(instrument.Port.ToString(), post.Item1["instrument_port"]);
                Assert.Contains("temperature 21.5", Encoding.UTF8.GetString(post.Item2));

                client.Invoke("UploadInstrumentlog", socket, 9999, web.Url + "api/logs", "SN123", "instrument.log", "127.0.0.1", "1", "tcp");
                Assert.Equal(string.Format("ConnectionId {0}: no file with fileId 9999", socket), (string)client.Next("error")["data"]);
            }
        }

        [Fact]
        public void TransfersTakeOnlyTheirSchemes()
        {
            var download = new FileTransferInfo { Url = new Uri("file:///tmp/a.txt") };
            Assert.Throws<NotSupportedException>(() => new FileTransfer().Download(download));
            var upload = new FileTransferInfo { Url = new Uri("http://127.0.0.1/a.txt") };
            Assert.Throws<NotSupportedException>(() => new FileTransfer().Upload(upload));
        }

        [Fact]
        public void ProgressGoesOutOnceEveryHundredAndOneEvents()
        {
            var transfer = new FileTransfer();
            var able = typeof(FileTransfer).GetMethod("IsAbleToSendMessage", BindingFlags.NonPublic | BindingFlags.Instance);
            var answers = Enumerable.Range(0, 202).Select(i => (bool)able.Invoke(transfer, null)).ToList();
            Assert.Equal(new[] { 100, 201 }, answers.Select((a, i) => a ? i : -1).Where(i => i >= 0));
        }

        [Fact]
        public void FtpCredentialAndFilenameComeFromTheUrl()
        {
            var credential = new FtpCredential(new Uri("ftp://lab:secret@host/a.txt"));
            Assert.Equal(new[] { "lab", "secret" }, new[] { credential.Username, credential.Password });
            credential = new FtpCredential(new Uri("ftp://bob@host/a.txt"));
            Assert.Equal(new[] { "", "" }, new[] { credential.Username, credential.Password });
            Assert.Equal("file.txt", Utility.GetFilename("http://host/a/b/file.txt?x=1"));
            Assert.Equal("file.txt", Utility.GetFilename("http://host/a/b/file.txt"));
        }
    }
}
