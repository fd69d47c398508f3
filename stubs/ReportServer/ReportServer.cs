// Stand-in for the real report server, which cannot be had here. It serves the three calls the
// program makes (start, events, finish) and keeps each report as <code>.json in a folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ReportServer
{
    /// <summary>
    /// Runs an HTTP listener whose background thread hands each request to the thread pool, where
    /// Serve routes a POST to start, events or finish. Each report is kept as a JSON file named by
    /// a new six-character code. One lock covers every read-modify-write of these files, so
    /// concurrent event posts cannot lose each other's additions. Any other request gets 404.
    /// </summary>
    public static class Server
    {
        private static readonly object FilesLock = new object();

        // Usage: ReportServer.exe [prefix] [folder]
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://localhost:5080/";
            string folder = args.Length > 1 ? args[1] : "reports";
            Listen(prefix, folder);
            Console.WriteLine("listening on " + prefix + ", reports in " + Path.GetFullPath(folder));
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Listen(string prefix, string folder)
        {
            Directory.CreateDirectory(folder);
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); }
                    catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(c, folder));
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(HttpListenerContext c, string folder)
        {
            var json = new JavaScriptSerializer();
            string body;
            using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            // /api/doctor/start, /api/doctor/<code>/events or /api/doctor/<code>/finish
            string[] parts = c.Request.Url.AbsolutePath.Trim('/').Split('/');
            int status = 404;
            object answer = new Dictionary<string, object> { { "error", "not found" } };
            if (c.Request.HttpMethod == "POST" && parts.Length >= 3 && parts[0] == "api" && parts[1] == "doctor")
            {
                lock (FilesLock)
                {
                    if (parts.Length == 3 && parts[2] == "start")
                    {
                        string code;
                        do code = Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
                        while (File.Exists(Path.Combine(folder, code + ".json")));
                        var report = new Dictionary<string, object>();
                        report["info"] = json.DeserializeObject(body);
                        report["events"] = new ArrayList();
                        report["finished"] = false;
                        File.WriteAllText(Path.Combine(folder, code + ".json"), json.Serialize(report));
                        status = 200;
                        answer = new Dictionary<string, object> { { "id", code } };
                    }
                    else if (parts.Length == 4 && (parts[3] == "events" || parts[3] == "finish")
                             && File.Exists(Path.Combine(folder, parts[2] + ".json")))
                    {
                        string file = Path.Combine(folder, parts[2] + ".json");
                        var report = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
                        if (parts[3] == "events") ((ArrayList)report["events"]).AddRange((ICollection)json.DeserializeObject(body));
                        else report["finished"] = true;
                        File.WriteAllText(file, json.Serialize(report));
                        status = 200;
                        answer = new Dictionary<string, object> { { "ok", true } };
                    }
                }
            }
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + " " + status);
            byte[] data = Encoding.UTF8.GetBytes(json.Serialize(answer));
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.OutputStream.Write(data, 0, data.Length);
            c.Response.Close();
        }
    }
}
