using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace App.Configuration
{
    /// <summary>
    /// Node.js 爬虫运行环境：runs each script site's script in `node`, on a free local port given to
    /// it in the PORT environment variable, and reports the address the site service talks to. One
    /// process per script; Dispose ends them all.
    /// </summary>
    public sealed class NodeHost : IDisposable
    {
        /// <summary>
        /// One client for script downloads; a download taking over 30 seconds throws, and
        /// StartAsync returns null.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Keyed by the script string case-insensitively, so "A.js" and "a.js" share one process;
        /// an entry whose process has exited is replaced by the next StartAsync.
        /// </summary>
        private readonly Dictionary<string, (Process Process, string BaseUrl)> _running = new Dictionary<string, (Process, string)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards only _running; starting, killing and polling happen outside the lock.
        /// </summary>
        private readonly object _gate = new object();

        /// <summary>How long a started script has to begin listening.</summary>
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Starts the script (a local path, or a URL that is downloaded first) unless it already runs,
        /// and returns its address ("http://127.0.0.1:port"), or null when it can't be started.
        /// </summary>
        public async Task<string> StartAsync(string script)
        {
            if (string.IsNullOrWhiteSpace(script)) return null;
            lock (_gate)
            {
                // A live process is reused; an exited one falls through and is overwritten further
                // down.
                if (_running.TryGetValue(script, out var running) && !running.Process.HasExited) return running.BaseUrl;
            }
            try
            {
                var path = script;
                // Only http and https scripts are downloaded; any other string is handed to node
                // as a path.
                if (Uri.TryCreate(script, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    // The name comes from the script's hash, so the same URL overwrites the same
                    // file; Math.Abs keeps the minus sign out of the name.
                    path = Path.Combine(Path.GetTempPath(), "node-site-" + Math.Abs(script.GetHashCode()) + ".js");
                    await File.WriteAllTextAsync(path, await Http.GetStringAsync(uri));
                }
                int port = FreePort();
                // The path is quoted so spaces survive; the working directory is the script's
                // folder, so its relative paths resolve there.
                var psi = new ProcessStartInfo("node", "\"" + Path.GetFullPath(path) + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty,
                };
                psi.Environment["PORT"] = port.ToString();
                var process = Process.Start(psi);
                // Process.Start can give null; nothing is recorded then.
                if (process == null) return null;
                var baseUrl = $"http://127.0.0.1:{port}";
                // Recorded before it is ready, so Stop below can find and kill it.
                lock (_gate) _running[script] = (process, baseUrl);

                // With StartTimeout at 15 s and a 100 ms pause, that is at most about 150 tries,
                // fewer if node exits early.
                var deadline = DateTime.UtcNow + StartTimeout;
                while (DateTime.UtcNow < deadline && !process.HasExited)
                {
                    if (await CanConnectAsync(port)) return baseUrl;
                    await Task.Delay(100);
                }
                Stop(script);
                return null;
            }
            catch
            {
                return null;
            }
        }

        private void Stop(string script)
        {
            (Process Process, string BaseUrl) running;
            lock (_gate)
            {
                // Removing under the lock means only one caller gets the entry and kills it; an
                // unknown script just returns.
                if (!_running.Remove(script, out running)) return;
            }
            try
            {
                if (!running.Process.HasExited)
                {
                    // Kill(true) ends node's child processes too; the wait is capped at 5 seconds.
                    running.Process.Kill(true);
                    running.Process.WaitForExit(5000);
                }
            }
            catch { }
            running.Process.Dispose();
        }

        private static async Task<bool> CanConnectAsync(int port)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped so node
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            List<string> scripts;
            // The keys are copied because Stop removes entries.
            lock (_gate) scripts = new List<string>(_running.Keys);
            foreach (var script in scripts) Stop(script);
        }
    }
}
