// Stand-in for the dashboard API (the service that runs the game servers): answers
// GET http://127.0.0.1:8420/api/health with flat JSON built from the values it was started with,
// e.g. --status ok --version 2.4 --running 1 --total 3. Any other path answers 404.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace OverWarden.Stubs
{
    public sealed class HealthApi : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly byte[] _body;

        public HealthApi(params string[] args)
        {
            var fields = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string name = args[i].TrimStart('-');
                bool count = name == "running" || name == "total";
                fields.Add(string.Format(count ? "\"{0}\":{1}" : "\"{0}\":\"{1}\"", name, args[i + 1]));
            }
            _body = Encoding.UTF8.GetBytes("{" + string.Join(",", fields) + "}");
            _listener.Prefixes.Add("http://127.0.0.1:8420/");
            _listener.Start();
            _listener.BeginGetContext(Answer, null);
        }

        private void Answer(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = _listener.EndGetContext(ar);
                _listener.BeginGetContext(Answer, null);
            }
            catch (Exception) { return; } // listener closed
            bool health = ctx.Request.HttpMethod == "GET" && ctx.Request.Url.AbsolutePath == "/api/health";
            ctx.Response.StatusCode = health ? 200 : 404;
            ctx.Response.KeepAlive = false;
            ctx.Response.ContentType = "application/json";
            if (health) ctx.Response.OutputStream.Write(_body, 0, _body.Length);
            ctx.Response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private static void Main(string[] args)
        {
            using (var api = new HealthApi(args))
            {
                Console.WriteLine("http://127.0.0.1:8420/api/health -> " + Encoding.UTF8.GetString(api._body));
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
