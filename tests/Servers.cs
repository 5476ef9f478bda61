using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Tests
{
    /// <summary>
    /// An HTTP server on this machine: GET answers the files put in Files, POST is kept in Posts.
    /// </summary>
    public sealed class WebServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<Tuple<NameValueCollection, byte[]>> Posts = new List<Tuple<NameValueCollection, byte[]>>();
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";

        public WebServer()
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    var body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    byte[] file;
                    if (context.Request.HttpMethod == "POST")
                    {
                        lock (Posts) Posts.Add(Tuple.Create(context.Request.Headers, body.ToArray()));
                    }
                    else if (Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out file))
                    {
                        context.Response.ContentLength64 = file.Length;
                        for (var offset = 0; offset < file.Length; offset += 4096)
                        {
                            context.Response.OutputStream.Write(file, offset, Math.Min(4096, file.Length - offset));
                        }
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            });
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>
    /// Debian's pyftpdlib serving a folder of its own to the user "lab" with password "secret".
    /// </summary>
    public sealed class FtpServer : IDisposable
    {
        public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid().ToString("N"))).FullName;
        public readonly int Port = WebServer.FreePort();
        private readonly Process process;

        public FtpServer()
        {
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3", string.Format("-m pyftpdlib -i 127.0.0.1 -p {0} -w -d {1} -u lab -P secret", Port, Folder))
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            });
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginErrorReadLine();
            for (var i = 0; i < 50; i++)
            {
                try { new TcpClient("127.0.0.1", Port).Close(); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public string Url(string name)
        {
            return string.Format("ftp://lab:secret@127.0.0.1:{0}/{1}", Port, name);
        }

        /// <summary>
        /// The file's text once the server holds it whole, or null after the timeout.
        /// </summary>
        public string Read(string name, string expected)
        {
            var path = Path.Combine(Folder, name);
            for (var i = 0; i < 100; i++)
            {
                if (File.Exists(path) && File.ReadAllText(path) == expected) return expected;
                Thread.Sleep(100);
            }
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public void Dispose()
        {
            process.Kill();
        }
    }
}
