// Base of the stand-in servers: a small HTTP server on 127.0.0.1 that hands each request to the
// stand-in's Handle method and writes back what it returns.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace CatPawPlayer.Stubs
{
    public abstract class StubServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public int Port { get; }
        public string BaseUrl => $"http://127.0.0.1:{Port}";

        /// <summary>Port 0 picks a free port.</summary>
        protected StubServer(int port = 0)
        {
            Port = port > 0 ? port : FreePort();
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public StubServer Start()
        {
            _listener.Start();
            _ = Task.Run(LoopAsync);
            return this;
        }

        /// <summary>Returns status, content type and body for one request.</summary>
        protected abstract (int status, string contentType, string body) Handle(HttpListenerRequest request, string requestBody);

        private async Task LoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Serve(ctx));
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            try
            {
                string requestBody;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    requestBody = reader.ReadToEnd();
                var (status, contentType, body) = Handle(ctx.Request, requestBody);
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = contentType;
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                try { ctx.Response.StatusCode = 500; Console.Error.WriteLine(ex); } catch { }
            }
            finally
            {
                try { ctx.Response.Close(); } catch { }
            }
        }

        protected static (int, string, string) Json(string body, int status = 200) => (status, "application/json; charset=utf-8", body);
        protected static (int, string, string) NotFound() => (404, "text/plain", "not found");

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}
