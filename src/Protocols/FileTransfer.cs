/*
 * Runs one asynchronous WebClient transfer per instance. It downloads from FTP, HTTP or HTTPS, or
 * uploads to FTP, and reports each stage to the client through ClientManager.SendToClient under
 * the "FileTransfer" name. Download or Upload stores the FileTransferInfo, builds the WebClient
 * and chooses a path by URL scheme and Mode; each path subscribes its progress and completion
 * handlers before starting the async call. The progress handlers share hasSendStartMessage and
 * messageCounter to send one started message and then throttled progress messages. Each completion
 * handler sends the result or an error and then disposes the client.
 */
using Agilent.RedCargo.Connectivity.Agent.Models;
using System;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using log4net;

namespace Agilent.RedCargo.Connectivity.Agent.Protocols
{
    class FileTransfer : IDisposable
    {
        /// <summary>
        /// Full local path of a file download, set by DownloadFile before the transfer starts and
        /// read by client_DownloadFileCompleted to register the file with the device.
        /// </summary>
        private string savedFilePath = string.Empty;
        /// <summary>
        /// Number of progress events skipped between throttled progress messages; see
        /// IsAbleToSendMessage for the exact cycle.
        /// </summary>
        private int messageCounterThreshold = 100;
        private static readonly ILog log = LogHelper.Log<FileTransfer>();
        private static ClientManager clientManager = ClientManager.Instance;
        private static InstrumentManager instrumentManager = InstrumentManager.Instance;

        /// <summary>
        /// Created by Download or Upload and released by Dispose from each completion handler; null
        /// until one of those methods runs.
        /// </summary>
        private WebClient client;
        private FileTransferInfo fileTransferInfo;
        /// <summary>
        /// Counts progress events since the last throttled message; it starts at 0 and only
        /// IsAbleToSendMessage changes it.
        /// </summary>
        private int messageCounter;
        /// <summary>
        /// Set by the first progress event in either direction; until then the counter is untouched
        /// and no progress message is sent.
        /// </summary>
        private bool hasSendStartMessage ;

        /// <summary>
        /// FileTransferInfo.Mode as the hub sets it: 0 for text (a stored file), 1 for binary data.
        /// </summary>
        private static class TransferMode { public const int Text = 0, Binary = 1; }

        /// <summary>
        /// Writes each byte as its decimal value, joined by commas: {1, 255} gives "1,255", and an
        /// empty array gives an empty string.
        /// </summary>
        static string Bytes2String(byte[] bytes)
        {
            return string.Join(",", bytes.Select(b => b.ToString()));
        }

        /// <summary>
        /// Wraps the UTF-8 bytes of value in a new MemoryStream positioned at 0, with null treated
        /// as an empty string.
        /// </summary>
        private static MemoryStream GenerateStreamFromString(string value)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(value ?? ""));
        }

        /// <summary>
        /// Starting from 0, calls 1 to 100 each add one and return false. Call 101 finds the
        /// counter at 100, resets it to 0 and returns true, and the cycle repeats, so true comes
        /// once per 101 calls.
        /// </summary>
        private bool IsAbleToSendMessage()
        {
            if (this.messageCounter == messageCounterThreshold)
            {
                this.messageCounter = 0;

                return true;
            }
            else
            {
                this.messageCounter += 1;

                return false;
            }
        }

        /// <summary>
        /// Called by every completion handler; it relies on Download or Upload having assigned
        /// client first.
        /// </summary>
        public void Dispose()
        {
            this.client.Dispose();
        }

        /// <summary>
        /// Chooses credentials by URL scheme, then the download path by Mode: Text downloads a
        /// UTF-8 string, Binary with PassData downloads bytes, and anything else saves to a temp
        /// file. An unsupported scheme throws before any transfer starts, though the WebClient has
        /// already been created by then.
        /// </summary>
        public void Download(FileTransferInfo fileTransferInfo)
        {
            this.fileTransferInfo = fileTransferInfo;
            client = new WebClient();
            client.Headers.Add("user-agent", "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)");

            if (fileTransferInfo.Url.Scheme == Uri.UriSchemeFtp)
            {
                // FTP user name and password are read from the URL itself through FtpCredential.
                var ftpCredential = new FtpCredential(fileTransferInfo.Url);
                var credential = new NetworkCredential(ftpCredential.Username, ftpCredential.Password);
                client.Credentials = credential;
            }
            else if ((fileTransferInfo.Url.Scheme == Uri.UriSchemeHttp) || (fileTransferInfo.Url.Scheme == Uri.UriSchemeHttps))
            {
                // The validation callback is process-wide and accepts a certificate only when
                // there are no policy errors. Because it is added with += on every HTTP(S)
                // download, one more handler joins it each time.
                System.Net.ServicePointManager.ServerCertificateValidationCallback +=
                    (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                //adding access token for IDC server validation
                client.Headers.Add("Authentication-Token", "<authentication-token>");
            }
            else
            {
                throw new NotSupportedException("URI scheme not supported");
            }
            log.Info(string.Format("Starting to download file: {0} using mode {1}", fileTransferInfo.Url, fileTransferInfo.Mode));
            if (this.fileTransferInfo.Mode == TransferMode.Text)
            {
                this.DownloadUTF8String();
                return;
            }
            // Binary mode without PassData falls through to the file path below, as does any Mode
            // other than 0 or 1.
            if (this.fileTransferInfo.Mode == TransferMode.Binary && this.fileTransferInfo.PassData)
            {
                this.DownloadData();
                return;
            }
            {
                this.DownloadFile();
            }
        }

        private void DownloadFile()
        {
            client.DownloadProgressChanged += client_DownloadProgressChanged;
            client.DownloadFileCompleted += client_DownloadFileCompleted;
            var fileName = Models.Utility.GetFilename(fileTransferInfo.Url.ToString());
            var path = Path.Combine(Path.GetTempPath(), "Agilent", "RedCargoAgent", fileTransferInfo.ConnectionId.ToString());
            savedFilePath = Path.Combine(path, fileName);
            // CreateDirectory also creates any missing parent folders of the connection folder.
            if (!Directory.Exists(path))
            { 
                Directory.CreateDirectory(path);
            }
            client.DownloadFileAsync(fileTransferInfo.Url, savedFilePath);
        }

        /// <summary>
        /// Downloads the body into memory; client_DownloadDataCompleted sends it to the client as a
        /// comma-separated byte string.
        /// </summary>
        private void DownloadData()
        {
            client.DownloadProgressChanged += client_DownloadProgressChanged;
            client.DownloadDataCompleted += client_DownloadDataCompleted;
            client.DownloadDataAsync(fileTransferInfo.Url);
        }

        /// <summary>
        /// Sets UTF-8 as the client's string encoding before the string download starts.
        /// </summary>
        private void DownloadUTF8String()
        {
            client.Encoding = Encoding.UTF8;
            client.DownloadProgressChanged += client_DownloadProgressChanged;
            client.DownloadStringCompleted += client_DownloadStringCompleted;
            client.DownloadStringAsync(fileTransferInfo.Url);
        }

        /// <summary>
        /// On success the whole text is sent inline with addInfo "PassData|true", and the transfer
        /// is marked Completed. No other handler here sets TransferingStatus.
        /// </summary>
        private void client_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if ((e.Error == null) && !e.Cancelled)
            {
                var result = e.Result;
                ResponseData responseData = new ResponseData()
                {
                    action = "Download data",
                    connectionId = fileTransferInfo.ConnectionId,
                    addInfo = "PassData|true",
                    data = result
                };
                ClientManager.Instance.SendToClient("FileTransfer", responseData, ClientMethod.DataDownload);
                fileTransferInfo.TransferingStatus = TransferStatus.Completed;
            }
            // The else branch runs whenever there is no error, so a successful transfer also logs
            // "Download Cancelled: False"; every completion handler follows this pattern.
            if (e.Error != null)
            {
                log.Info("Download Error: ", e.Error);
                // The error payload is JSON holding transferId and the exception message under
                // "error".
                dynamic errorData = new ExpandoObject();
                errorData.transferId = fileTransferInfo.TransferId;
                errorData.error = e.Error.Message;
                var data = new ResponseData()
                {
                    action = "Download Error",
                    connectionId = fileTransferInfo.ConnectionId,
                    data = JsonConvert.SerializeObject(errorData)
                };
                clientManager.SendToClient("FileTransfer", data, ClientMethod.Error);
            }
            else
            {
                log.Info("Download Cancelled: " + e.Cancelled);
            }
           
            // Runs on success, error and cancellation alike, releasing the client once the
            // transfer has ended.
            this.Dispose();
        }

        private void client_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            if ((e.Error == null) && !e.Cancelled)
            {
                var result = e.Result;
                // Each byte becomes up to three digits plus a comma, so 1000 bytes of value 200
                // give a 3999-character payload.
                ResponseData responseData = new ResponseData()
                {
                    action = "Download data",
                    connectionId = fileTransferInfo.ConnectionId,
                    addInfo = "PassData|true",
                    data = Bytes2String(result)
                };
                ClientManager.Instance.SendToClient("FileTransfer", responseData, ClientMethod.DataDownload);
            }
            if (e.Error != null)
            {
                log.Info("Download Error: ", e.Error);
                dynamic errorData = new ExpandoObject();
                errorData.transferId = fileTransferInfo.TransferId;
                errorData.error = e.Error.Message;
                var data = new ResponseData()
                {
                    action = "Download Error",
                    connectionId = fileTransferInfo.ConnectionId,
                    data = JsonConvert.SerializeObject(errorData)
                };
                clientManager.SendToClient("FileTransfer", data, ClientMethod.Error);
            }
            else
            {
                log.Info("Download Cancelled: " + e.Cancelled);
            }
            Dispose();
        }

        /// <summary>
        /// Registers the saved file with the device found by ConnectionId under a fresh file id,
        /// then sends the client the transferId and fileId. A later Text-mode Upload finds the file
        /// again by that id.
        /// </summary>
        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if ((e.Error == null) && !e.Cancelled)
            {
                Device device = instrumentManager.FindDevice(fileTransferInfo.ConnectionId);

                // let's get the new fileId
                var fileId = InstrumentManager.GetFileId();
                var fileExisted = true;
                // Draws ids from InstrumentManager.GetFileId until one is not already used by this
                // device, so ids stay unique within the device's FileInfos.
                while (fileExisted)
                {
                    if (device.IsFileIdExist(fileId))
                    { fileId = InstrumentManager.GetFileId(); }
                    else
                    { fileExisted = false; }
                }

                var fileData = new FileData()
                             {
                                FilePath = savedFilePath,
                                FileName = Path.GetFileName(savedFilePath),
                                Id = fileId,
                                TransferId = fileTransferInfo.TransferId
                             };
                device.FileInfos.Add(fileData);

                // "PassData|false" marks that the data stays on disk and only the fileId is sent,
                // unlike the inline string and byte paths.
                ResponseData responseData = new ResponseData()
                {
                    action = "Download completed",
                    connectionId = fileTransferInfo.ConnectionId,
                    addInfo = "PassData|false"
                };
                dynamic completedData = new ExpandoObject();
                completedData.transferId = fileTransferInfo.TransferId;
                completedData.fileId = fileId;
                responseData.data = JsonConvert.SerializeObject(completedData);
                ClientManager.Instance.SendToClient("FileTransfer", responseData, ClientMethod.DownloadCompleted);
                log.Info(string.Format("Sending Download Completed to Client {0} - fileId {1}", fileTransferInfo.TransferId, fileId));
            }
            if (e.Error != null)
            {
                log.Info("Download Error: ", e.Error);
                dynamic errorData = new ExpandoObject();
                errorData.transferId = fileTransferInfo.TransferId;
                errorData.error = e.Error.Message;
                var data = new ResponseData()
                {
                    action = "Download Error",
                    connectionId = fileTransferInfo.ConnectionId,
                    data = JsonConvert.SerializeObject(errorData)
                };
                clientManager.SendToClient("FileTransfer", data, ClientMethod.Error);
            }
            else
            {
                log.Info("Download Cancelled: " + e.Cancelled);
            }
            this.Dispose();
        }

        /// <summary>
        /// The first event sends "Download started" with the total size, which WebClient reports as
        /// -1 when the length is unknown. Later events go through IsAbleToSendMessage, so the first
        /// progress message comes at event 102 and then one every 101 events.
        /// </summary>
        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            double bytesReceived = e.BytesReceived;
            double totalBytesToReceive = e.TotalBytesToReceive;

            if (!this.hasSendStartMessage)
            {
                dynamic startedInfo = new ExpandoObject();
                startedInfo.url = fileTransferInfo.Url;
                startedInfo.transferId = fileTransferInfo.TransferId;
                startedInfo.fileSize = totalBytesToReceive;

                var responseData1 = new ResponseData()
                {
                    action = "Download started",
                    connectionId = fileTransferInfo.ConnectionId,
                    data = JsonConvert.SerializeObject(startedInfo)
                };
                clientManager.SendToClient("FileTransfer", responseData1, ClientMethod.DownloadStarted);
                this.hasSendStartMessage = true;
            }
            else if(this.IsAbleToSendMessage())
            {
                dynamic progressInfo = new ExpandoObject();
                progressInfo.transferId = fileTransferInfo.TransferId;
                progressInfo.bytesDownloaded = bytesReceived;
                progressInfo.fileSize = totalBytesToReceive;
                var data = new ResponseData()
                {
                    action = "Download in progress",
                    connectionId = fileTransferInfo.ConnectionId,
                    data = JsonConvert.SerializeObject(progressInfo)
                };
                ClientManager.Instance.SendToClient("FileTransfer", data, ClientMethod.DownloadProgress);
            }
        }

        /// <summary>
        /// Only FTP is accepted. Mode Text uploads a file stored by an earlier file download; any
        /// other Mode uploads FileTransferInfo.Data.
        /// </summary>
        public void Upload(FileTransferInfo fileTransferInfo)
        {
            this.fileTransferInfo = fileTransferInfo;
            client = new WebClient();
            client.Headers.Add("user-agent", "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)");
            if (fileTransferInfo.Url.Scheme == Uri.UriSchemeFtp)
            {
                var ftpCredential = new FtpCredential(fileTransferInfo.Url);
                var credential = new NetworkCredential(ftpCredential.Username, ftpCredential.Password);
                client.Credentials = credential;

                if (fileTransferInfo.Mode == TransferMode.Text)
                {
                    this.UploadFile();
                }
                else
                {
                    this.UploadData();
                }
            }
            else
            {
                throw new NotSupportedException("Only ftp allowed for upload");
            }
        }

        /// <summary>
        /// Null Data is sent as an empty body; otherwise the string goes out as its UTF-8 bytes.
        /// </summary>
        private void UploadData()
        {
            client.UploadProgressChanged += client_UploadProgressChanged;
            client.UploadDataCompleted += client_UploadDataCompleted;
            client.UploadDataAsync(fileTransferInfo.Url, Encoding.UTF8.GetBytes(fileTransferInfo.Data ?? ""));
        }

        /// <summary>
        /// Looks up the file that client_DownloadFileCompleted registered, using FileId. If none
        /// matches, no upload starts, no completion handler runs and the client receives no
        /// message.
        /// </summary>
        private void UploadFile()
        {
            client.UploadProgressChanged += client_UploadProgressChanged;
            client.UploadFileCompleted += client_UploadFileCompleted;
            var device = instrumentManager.FindDevice(fileTransferInfo.ConnectionId);
            var fileData = device.FileInfos.FirstOrDefault(f => f.Id == fileTransferInfo.FileId);
            if (fileData != null)
            {
                var fileName = fileData.FilePath;
                client.UploadFileAsync(fileTransferInfo.Url, fileName);
            }
        }

        /// <summary>
        /// Shared by both upload completion handlers; the payload carries only the transferId.
        /// </summary>
        private void SendCompletedMessage()
        {
            dynamic progressInfo = new ExpandoObject();
            progressInfo.transferId = fileTransferInfo.TransferId;
            var responseData = new ResponseData()
            {
                action = "Upload completed",
                connectionId = fileTransferInfo.ConnectionId,
                data = JsonConvert.SerializeObject(progressInfo)
            };
            Thread.Sleep(5);
            clientManager.SendToClient("FileTransfer", responseData, ClientMethod.UploadCompleted);
            log.Info(string.Format("Sending Upload Completed to Client {0}", fileTransferInfo.TransferId));
        }

        /// <summary>
        /// Upload failures are reported with the same "Download Error" action and payload shape
        /// that downloads use.
        /// </summary>
        private void client_UploadFileCompleted(object sender, UploadFileCompletedEventArgs e)
        {
            if ((e.Error == null) && !e.Cancelled)
            {
                this.SendCompletedMessage();
                
            }
            if (e.Error != null)
            {
                log.Info("Download Error: ", e.Error);
                dynamic errorData = new ExpandoObject();
                errorData.transferId = fileTransferInfo.TransferId;
                errorData.error = e.Error.Message;
                var data = new ResponseData()
                {
                    action = "Download Error",
                    connectionId = fileTransferInfo.ConnectionId,
                    data = JsonConvert.SerializeObject(errorData)
                };
                clientManager.SendToClient("FileTransfer", data, ClientMethod.Error);
            }
            else
            {
                log.Info("Download Cancelled: " + e.Cancelled);
            }
            Dispose();
        }

        /// <summary>
        /// Handles UploadDataAsync completion the same way client_UploadFileCompleted handles a
        /// file upload, then disposes the client.
        /// </summary>
        private void client_UploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            if ((e.Error == null) && !e.Cancelled)
            {
                this.SendCompletedMessage();
            }
            if (e.Error != null)
            {
                log.Info("Download Error: ", e.Error);
                dynamic errorData = new ExpandoObject();
                errorData.transferId = fileTransferInfo.TransferId;
                errorData.error = e.Error.Message;
                var data = new ResponseData()
                {
                    action = "Download Error",
                    connectionId = fileTransferInfo.ConnectionId,
                    data = JsonConvert.SerializeObject(errorData)
                };
                clientManager.SendToClient("FileTransfer", data, ClientMethod.Error);
            }
            else
            {
                log.Info("Download Cancelled: " + e.Cancelled);
            }
            Dispose();
        }

        /// <summary>
        /// Mirrors client_DownloadProgressChanged using upload byte counts and the UploadStarted
        /// and UploadProgress methods. It shares the same start flag and counter.
        /// </summary>
        private void client_UploadProgressChanged(object sender, UploadProgressChangedEventArgs e)
        {
            double bytesSent = e.BytesSent;
            double totalBytesToSend = e.TotalBytesToSend;

            if (!this.hasSendStartMessage)
            {
                dynamic startedInfo = new ExpandoObject();
                startedInfo.url = fileTransferInfo.Url;
                startedInfo.transferId = fileTransferInfo.TransferId;
                startedInfo.fileSize = totalBytesToSend;

                var responseData1 = new ResponseData()
                {
                    action = "Upload started",
                    connectionId = fileTransferInfo.ConnectionId,
                    data = JsonConvert.SerializeObject(startedInfo)
                };
                clientManager.SendToClient("FileTransfer", responseData1, ClientMethod.UploadStarted);
                this.hasSendStartMessage = true;
            }
            else if(this.IsAbleToSendMessage())
            {
                dynamic progressInfo = new ExpandoObject();
                progressInfo.transferId = fileTransferInfo.TransferId;
                progressInfo.bytesUploaded = bytesSent;
                progressInfo.fileSize = totalBytesToSend;
                var data = new ResponseData()
                {
                    action = "Upload in progress",
                    connectionId = fileTransferInfo.ConnectionId,
                    data = JsonConvert.SerializeObject(progressInfo)
                };
                clientManager.SendToClient("FileTransfer", data, ClientMethod.UploadProgress);
            }
        }
    }
}
