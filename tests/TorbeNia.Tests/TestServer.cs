using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TorbeNia.Tests
{
    /// <summary>
    /// A small HTTP server on 127.0.0.1 that serves Files by path. A missing path gets a 404 with a
    /// page, as a web server sends it.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public TestServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            _ = Task.Run(Serve);
        }

        public string Url { get; }

        public ConcurrentDictionary<string, byte[]> Files { get; } = new();

        /// <summary>
        /// The path and query of each GET request, in the order they arrived.
        /// </summary>
        public ConcurrentQueue<string> Requests { get; } = new();

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                var found = Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body);
                if (context.Request.HttpMethod == "GET")
                    Requests.Enqueue(context.Request.Url.PathAndQuery);
                body ??= Encoding.UTF8.GetBytes("<html><body>404 Not Found</body></html>");
                context.Response.StatusCode = found ? 200 : 404;
                context.Response.ContentLength64 = body.Length;
                if (context.Request.HttpMethod != "HEAD")
                    context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}

namespace TorbeNia.Tests
{
    /// <summary>
    /// A test in a fresh temporary folder with its own HTTP server.
    /// </summary>
    public abstract class ServerTest : TempFolderTest
    {
        internal TestServer Server { get; } = new TestServer();

        public override void Dispose()
        {
            Server.Dispose();
            base.Dispose();
        }
    }
}
