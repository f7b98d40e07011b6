// Stand-in for the Dragon Smooth cloud, not a rebuild of it: an HttpListener on loopback that
// answers the monitor's heartbeat with the commands queued so far and accepts acknowledgements.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DragonSmoothMonitor
{
    public sealed class CloudStub
    {
        public sealed class Request { public string Path, Authorization; public Dictionary<string, object> Body; }

        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly List<object> _commands = new List<object>();
        private readonly List<Request> _requests = new List<Request>();
        public string Token;

        public CloudStub(int port, string token)
        {
            Token = token;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "CloudStub" }.Start();
        }
        public void Stop() { try { _listener.Close(); } catch { } }

        // Each queued command is handed out once, with the next accepted heartbeat.
        public void Queue(string commandJson) { lock (_commands) _commands.Add(_json.DeserializeObject(commandJson)); }
        public List<Request> Requests { get { lock (_requests) return new List<Request>(_requests); } }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch { return; }
                try { Handle(ctx); } catch { try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { } }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            string body;
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            var req = new Request { Path = ctx.Request.Url.AbsolutePath, Authorization = ctx.Request.Headers["Authorization"] ?? "", Body = _json.DeserializeObject(body) as Dictionary<string, object> };
            lock (_requests) _requests.Add(req);
            Console.WriteLine("cloud-stub " + req.Path + " " + req.Authorization + " " + body);
            int code = 404; object answer = new Dictionary<string, object> { { "error", "not found" } };
            if (req.Path == "/api/desktop/heartbeat")
            {
                if (req.Authorization != "Bearer " + Token) { code = 401; answer = new Dictionary<string, object> { { "error", "unauthorized" } }; }
                else lock (_commands) { code = 200; answer = new Dictionary<string, object> { { "commands", _commands.ToArray() } }; _commands.Clear(); }
            }
            else if (req.Path == "/api/desktop/command/ack") { code = 200; answer = new Dictionary<string, object> { { "ok", true } }; }
            var data = Encoding.UTF8.GetBytes(_json.Serialize(answer));
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        // CloudStub.exe PORT TOKEN [COMMAND_JSON ...]; runs until the process is ended.
        private static void Main(string[] args)
        {
            var stub = new CloudStub(int.Parse(args[0]), args[1]);
            for (int i = 2; i < args.Length; i++) stub.Queue(args[i]);
            stub.Start();
            Console.WriteLine("cloud-stub listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
