using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Program.Tests
{
    /// <summary>
    /// The game's backend for the platform tests: an HTTP listener on 127.0.0.1 at a free port,
    /// which records each request and answers it with what the test set for its path (200 "{}"
    /// unless set).
    /// </summary>
    public sealed class BackendListener : IDisposable
    {
        public sealed class Request
        {
            public string Method;
            public string Path;
            public Dictionary<string, string> Headers;
            public string Body;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentQueue<Request> requests = new ConcurrentQueue<Request>();
        private readonly ConcurrentDictionary<string, ConcurrentQueue<(int status, string body)>> replies = new ConcurrentDictionary<string, ConcurrentQueue<(int, string)>>();

        public BackendListener()
        {
            Url = FreeUrl();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; }

        /// <summary>An address on this machine at a port that nothing listens at.</summary>
        public static string FreeUrl()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return $"http://127.0.0.1:{port}";
        }

        /// <summary>
        /// The game's server as its stand-in (stubs/Backend) runs it, at the address (a free port
        /// unless given) with its folder (a new one unless given).
        /// </summary>
        public static Backend.BackendServer StandIn(string url = null, string folder = null) =>
            new Backend.BackendServer(url ?? FreeUrl(), folder ?? Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid().ToString("N")));

        public Request[] Requests => requests.ToArray();

        public IEnumerable<Request> To(string path) => Requests.Where(r => r.Path == path);

        /// <summary>The next requests to this path get these answers, in turn; after them, 200 "{}".</summary>
        public void Reply(string path, int status, string body)
        {
            replies.GetOrAdd(path, _ => new ConcurrentQueue<(int, string)>()).Enqueue((status, body));
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var request = new Request
                {
                    Method = context.Request.HttpMethod,
                    Path = context.Request.Url.AbsolutePath,
                    Headers = context.Request.Headers.AllKeys.ToDictionary(k => k, k => context.Request.Headers[k]),
                    Body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd(),
                };
                (int status, string body) reply = (200, "{}");
                if (replies.TryGetValue(request.Path, out var queue) && queue.TryDequeue(out var set))
                    reply = set;
                requests.Enqueue(request);
                byte[] bytes = Encoding.UTF8.GetBytes(reply.body);
                context.Response.StatusCode = reply.status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}

namespace Program.Tests
{
    public static class BackendSession
    {
        const System.Reflection.BindingFlags Statics = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;

        /// <summary>
        /// The game's session with its backend as a fresh process has it: no token, none being
        /// fetched, online, no player messages. (A test that ends with a request on the way leaves
        /// the fetch marked as running, since the world it would finish in is gone.)
        /// </summary>
        public static void Reset()
        {
            typeof(TitanAuthorization).GetField("cachedAuthorizationToken", Statics).SetValue(null, null);
            typeof(TitanAuthorization).GetField("isRequestInFlight", Statics).SetValue(null, false);
            typeof(TitanAuthorization).GetField("previousApiAuthData", Statics).SetValue(null, null);
            ((System.Collections.IList)typeof(TitanAuthorization).GetField("queuedRequests", Statics).GetValue(null)).Clear();
            typeof(LansaLix.Networking.NetworkCaller).GetProperty("NetworkOffline", Statics).SetValue(null, false);
            typeof(LansaLix.Networking.NetworkCaller).GetProperty("PlayerMessages", Statics).SetValue(null, new Assets.Scripts.Networking.PlayerMessage[0]);
        }
    }
}
