/*
 * Stand-in for the maker's web services: one HTTP server on this machine (address and data folder
 * from ServiceEndpoint). Each service adds its routes in its own file of this partial class.
 * Purchases are unpaid by default: nothing owned, no receipts; only tests may add them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public partial class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Action<HttpListenerContext>> _routes =
            new Dictionary<string, Action<HttpListenerContext>>(StringComparer.OrdinalIgnoreCase);
        private Thread _thread;

        public string DataFolder { get; }

        /// <summary>Every request seen, as "METHOD /path", for whoever wants to look.</summary>
        public List<string> Requests { get; } = new List<string>();

        public Server(string dataFolder = null)
        {
            DataFolder = dataFolder ?? ServiceEndpoint.DataFolder;
            Directory.CreateDirectory(DataFolder);
            AddRoutes();
        }

        /// <summary>Each service's file adds its routes here through a partial method.</summary>
        private void AddRoutes()
        {
            foreach (var method in GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
                if (method.Name.StartsWith("Add") && method.Name.EndsWith("Routes") && method.Name != nameof(AddRoutes))
                    method.Invoke(this, null);
        }

        protected void Route(string method, string path, Action<HttpListenerContext> handler)
        {
            _routes[method + " /" + path.Trim('/')] = handler;
        }

        public Server Start()
        {
            _listener.Prefixes.Add(ServiceEndpoint.BaseUrl);
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "StandInServer" };
            _thread.Start();
            return this;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var key = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath.TrimEnd('/');
            lock (Requests)
                Requests.Add(key);
            try
            {
                if (_routes.TryGetValue(key, out var handler) || TryPrefixRoute(key, out handler))
                    handler(context);
                else
                    Reply(context, 404, new JObject { ["message"] = "no such service: " + key });
            }
            catch (Exception ex)
            {
                try { Reply(context, 500, new JObject { ["message"] = ex.Message }); } catch (Exception) { }
            }
            finally
            {
                try { context.Response.Close(); } catch (Exception) { }
            }
        }

        /// <summary>A route whose path ends in "/*" serves everything under it.</summary>
        private bool TryPrefixRoute(string key, out Action<HttpListenerContext> handler)
        {
            foreach (var route in _routes)
            {
                if (route.Key.EndsWith("/*") && key.StartsWith(route.Key.Substring(0, route.Key.Length - 1), StringComparison.OrdinalIgnoreCase))
                {
                    handler = route.Value;
                    return true;
                }
            }
            handler = null;
            return false;
        }

        protected static string Body(HttpListenerContext context)
        {
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        protected static JObject JsonBody(HttpListenerContext context)
        {
            var body = Body(context);
            return string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
        }

        protected static void Reply(HttpListenerContext context, int status, JToken json)
        {
            Reply(context, status, Encoding.UTF8.GetBytes(json.ToString(Formatting.None)), "application/json");
        }

        protected static void Reply(HttpListenerContext context, int status, byte[] body, string contentType)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        public static void Main(string[] args)
        {
            using (new Server().Start())
            {
                Console.WriteLine($"Stand-in server on {ServiceEndpoint.BaseUrl}, data in {ServiceEndpoint.DataFolder}. Ctrl+C ends it.");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
