// Replacement for the release server and the backup service, which the project cannot reach.
// Usage: Server.exe PORT FOLDER. Listens on http://127.0.0.1:PORT/ only.
// GET serves files from FOLDER (manifests and release files). POST /register takes {"tokenHash": token}
// and appends the token to FOLDER/tokens.txt, where a personal token may also be added by hand.
// Any other POST is a backup: stored as FOLDER/backup-*.json with 201 when its bearer token is in
// tokens.txt, else refused with 401.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;

namespace Midnight.Stubs
{
    public static class Server
    {
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("Serving " + Path.GetFullPath(args[1]) + " at http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string folder)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() => { while (listener.IsListening) { try { Handle(listener.GetContext(), folder); } catch (HttpListenerException) { } catch (ObjectDisposedException) { } } }) { IsBackground = true }.Start();
            return listener;
        }

        static void Handle(HttpListenerContext c, string folder)
        {
            string body = new StreamReader(c.Request.InputStream).ReadToEnd(), tokens = Path.Combine(folder, "tokens.txt");
            string auth = c.Request.Headers["Authorization"] ?? "";
            if (c.Request.HttpMethod == "GET")
            {
                string file = Path.Combine(folder, Uri.UnescapeDataString(c.Request.Url.AbsolutePath.TrimStart('/')));
                if (File.Exists(file)) { byte[] b = File.ReadAllBytes(file); c.Response.ContentLength64 = b.Length; c.Response.OutputStream.Write(b, 0, b.Length); }
                else c.Response.StatusCode = 404;
            }
            else if (c.Request.Url.AbsolutePath == "/register")
            {
                File.AppendAllText(tokens, new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(body)["tokenHash"] + Environment.NewLine);
                c.Response.StatusCode = 201;
            }
            else if (auth.StartsWith("Bearer ") && File.Exists(tokens) && File.ReadAllLines(tokens).Contains(auth.Substring(7)))
            {
                File.WriteAllText(Path.Combine(folder, "backup-" + Guid.NewGuid().ToString("N") + ".json"), body);
                c.Response.StatusCode = 201;
            }
            else c.Response.StatusCode = 401;
            c.Response.Close();
        }
    }
}
