// Stand-in for the OWIN HttpListener host and its CORS middleware (Microsoft.Owin.Hosting,
// Microsoft.Owin.Host.HttpListener, Microsoft.Owin.Cors), which NuGet does not serve here: serves
// SignalR's hubs under /signalr over System.Net.HttpListener, to pages of any origin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Agilent.RedCargo.Connectivity.Agent
{
    sealed class HubHost : IDisposable
    {
        private const string PathBase = "/signalr";
        private static readonly log4net.ILog log = Models.LogHelper.Log<HubHost>();
        private readonly HttpListener listener = new HttpListener();
        private readonly HubConfiguration configuration;

        private HubHost(string url, HubConfiguration configuration)
        {
            this.configuration = configuration;
            GlobalHost.DependencyResolver.Register(typeof(IProtectedData), () => new DefaultProtectedData());
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(Listen);
        }

        public static HubHost Start(string url, HubConfiguration configuration)
        {
            return new HubHost(url, configuration);
        }

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var _ = Task.Run(() => Serve(context));
            }
        }

        private async Task Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var origin = request.Headers["Origin"];
                if (origin != null)
                {
                    response.AddHeader("Access-Control-Allow-Origin", origin);
                    response.AddHeader("Access-Control-Allow-Credentials", "true");
                }
                var path = request.Url.AbsolutePath;
                if (request.HttpMethod == "OPTIONS")
                {
                    response.AddHeader("Access-Control-Allow-Methods", "GET, POST");
                    response.AddHeader("Access-Control-Allow-Headers", request.Headers["Access-Control-Request-Headers"] ?? "");
                }
                else if (path.StartsWith(PathBase, StringComparison.OrdinalIgnoreCase))
                {
                    var environment = Environment(context, path.Substring(PathBase.Length));
                    // One dispatcher a request: a shared one mixes up the connections' message cursors.
                    var dispatcher = new HubDispatcher(configuration);
                    dispatcher.Initialize(GlobalHost.DependencyResolver);
                    await dispatcher.ProcessRequest(environment);
                    ((ResponseStream)environment["owin.ResponseBody"]).Flush();
                }
                else
                {
                    response.StatusCode = 404;
                }
            }
            catch (Exception ex)
            {
                log.Error("Request failed: " + request.Url, ex);
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        private static IDictionary<string, object> Environment(HttpListenerContext context, string path)
        {
            var request = context.Request;
            var requestHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in request.Headers)
            {
                requestHeaders[name] = request.Headers.GetValues(name);
            }
            // owin.CallCancelled is CancellationToken.None, so SignalR is never told that a client
            // has gone away. The OWIN HttpListener host instead gives a token that fires when the
            // connection drops.
            var environment = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "owin.Version", "1.0" },
                { "owin.CallCancelled", CancellationToken.None },
                { "owin.RequestMethod", request.HttpMethod },
                { "owin.RequestScheme", request.Url.Scheme },
                { "owin.RequestPathBase", PathBase },
                { "owin.RequestPath", path },
                { "owin.RequestQueryString", request.Url.Query.TrimStart('?') },
                { "owin.RequestProtocol", "HTTP/" + request.ProtocolVersion },
                { "owin.RequestHeaders", requestHeaders },
                { "owin.RequestBody", request.InputStream },
                { "owin.ResponseHeaders", new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) },
                { "server.RemoteIpAddress", request.RemoteEndPoint.Address.ToString() },
                { "server.RemotePort", request.RemoteEndPoint.Port.ToString() },
                { "server.LocalIpAddress", request.LocalEndPoint.Address.ToString() },
                { "server.LocalPort", request.LocalEndPoint.Port.ToString() },
                { "server.IsLocal", request.IsLocal },
                { "server.Capabilities", new Dictionary<string, object>() },
            };
            environment["owin.ResponseBody"] = new ResponseStream(context.Response, environment);
            return environment;
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// The OWIN response body: the status and headers SignalR left in the environment go to the
        /// HttpListenerResponse before its first byte, and every flush reaches the client.
        /// </summary>
        private sealed class ResponseStream : Stream
        {
            private readonly HttpListenerResponse response;
            private readonly IDictionary<string, object> environment;
            private bool started;

            public ResponseStream(HttpListenerResponse response, IDictionary<string, object> environment)
            {
                this.response = response;
                this.environment = environment;
            }

            private void Start()
            {
                if (started) return;
                started = true;
                object status;
                if (environment.TryGetValue("owin.ResponseStatusCode", out status))
                {
                    response.StatusCode = (int)status;
                }
                foreach (var header in (IDictionary<string, string[]>)environment["owin.ResponseHeaders"])
                {
                    if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        response.ContentLength64 = long.Parse(header.Value[0]);
                    else if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        response.ContentType = header.Value[0];
                    else
                        response.AddHeader(header.Key, string.Join(",", header.Value));
                }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                Start();
                response.OutputStream.Write(buffer, offset, count);
            }

            public override void Flush()
            {
                Start();
                response.OutputStream.Flush();
            }

            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }
    }
}
