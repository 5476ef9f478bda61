/*
 * Starts the agent executable under mono in a fresh temporary home folder, and provides a hub
 * client that records the callbacks it receives. The fixture first deletes the redcargo key under
 * HKEY_CLASSES_ROOT, so each run begins without that protocol registration. Start polls
 * signalr/hubs until the agent answers or stops. The "agent" collection lets xUnit share one
 * fixture among the test classes in that collection and dispose of it after they all run.
 * Client.Next waits, under a lock on the received list, for callbacks that arrive on SignalR's own
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The agent started as the README starts it, with a home folder of its own.
    /// </summary>
    public sealed class AgentFixture : IDisposable
    {
        public const string Url = "http://localhost:9443/";
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        /// <summary>
        /// Assumes the test binaries sit four folders below the repository, beside a Debug net48
        /// build of src.
        /// </summary>
        public static readonly string AgentFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/bin/Debug/net48"));
        /// <summary>
        /// Each fixture gets its own folder; Dispose does not delete it.
        /// </summary>
        public readonly string Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "agent-" + Guid.NewGuid().ToString("N"))).FullName;
        private Process process;

        public AgentFixture()
        {
            using (var classesRoot = Registry.ClassesRoot)
            {
                if (classesRoot.OpenSubKey("redcargo") != null) classesRoot.DeleteSubKeyTree("redcargo");
            }
            Start();
        }

        public void Start()
        {
            // The executable path is quoted so that a folder name with spaces stays one argument
            // for mono.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AgentFolder, "ConnectivityAgent.exe") + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = Home,
                RedirectStandardError = true,
            };
            // HOME and TMPDIR both point at the fixture's folder, so whatever the agent writes
            // under its home or temp folder stays in this test's folder.
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables["TMPDIR"] = Home;
            // The stubs folder is searched first, so programs found there take the place of system
            // ones for the agent.
            start.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(AgentFolder, "libmodemshim.so");
            process = Process.Start(start);
            // 150 attempts with 200 ms sleeps give the agent about 30 seconds, plus the request
            // time, to start serving.
            for (var i = 0; i < 150; i++)
            {
                try
                {
                    using (var web = new WebClient()) web.DownloadString(Url + "signalr/hubs");
                    return;
                }
                catch (WebException)
                {
                    // If the process has already exited, its standard error goes into the
                    // exception, so a crash on startup is reported instead of a timeout.
                    if (process.HasExited) throw new InvalidOperationException("the agent stopped: " + process.StandardError.ReadToEnd());
                    Thread.Sleep(200);
                }
            }
            throw new TimeoutException("the agent does not answer");
        }

        public int ProcessId { get { return process.Id; } }

        public void Stop()
        {
            // Start can be called again after Stop; it replaces the process, so ProcessId changes.
            process.Kill();
            process.WaitForExit();
        }

        public void Dispose()
        {
            Stop();
        }
    }

    [CollectionDefinition("agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture> { }

    /// <summary>
    /// A web client of the hub that records every callback it gets.
    /// </summary>
    public sealed class Client : IDisposable
    {
        /// <summary>
        /// These must match the names the agent calls on its clients, such as ClientManager's
        /// dataWrite and downloadComplete; a callback missing here is never recorded.
        /// </summary>
        private static readonly string[] Callbacks = { "connected", "requiredUpdate", "error", "dataRead", "dataWrite", "closeSocket",
            "downloadStarted", "downloadProgress", "downloadComplete", "dataDownload", "uploadStarted", "uploadProgress", "uploadComplete", "done" };
        public readonly HubConnection Connection;
        public readonly IHubProxy Hub;
        private readonly List<Tuple<string, JToken>> received = new List<Tuple<string, JToken>>();

        public Client(string requiredVersion = "0.0.1")
        {
            // The query string carries requiredVersion with every request of the connection.
            Connection = new HubConnection(AgentFixture.Url, "requiredVersion=" + requiredVersion);
            Hub = Connection.CreateHubProxy("ConnectivityHub");
            foreach (var callback in Callbacks)
            {
                // Handlers run on SignalR's threads; PulseAll wakes any Next call that is waiting
                // for a callback.
                Hub.On<JToken>(callback, data => { lock (received) { received.Add(Tuple.Create(callback, data)); Monitor.PulseAll(received); } });
            }
            // Blocks until the connection is up; a failure surfaces as an AggregateException.
            Connection.Start().Wait();
        }

        /// <summary>
        /// The first callback of that name not taken yet, waiting for it up to the timeout.
        /// </summary>
        public JToken Next(string callback, int milliseconds = 15000)
        {
            // The deadline is fixed once, so wakeups for other callbacks do not extend the wait.
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            lock (received)
            {
                while (true)
                {
                    // The list is in arrival order, so the oldest matching callback is taken, and
                    // it is removed so that no callback is returned twice.
                    var found = received.FirstOrDefault(r => r.Item1 == callback);
                    if (found != null)
                    {
                        received.Remove(found);
                        return found.Item2;
                    }
                    var left = until - DateTime.Now;
                    // Null means nothing of that name arrived before the deadline.
                    if (left <= TimeSpan.Zero) return null;
                    // Wait releases the lock while sleeping, so handlers can add callbacks.
                    Monitor.Wait(received, left);
                }
            }
        }

        public T Invoke<T>(string method, params object[] arguments)
        {
            // Result blocks, and any hub error comes wrapped in an AggregateException.
            return Hub.Invoke<T>(method, arguments).Result;
        }

        public void Invoke(string method, params object[] arguments)
        {
            Hub.Invoke(method, arguments).Wait();
        }

        public void Dispose()
        {
            Connection.Stop();
        }
    }
}
