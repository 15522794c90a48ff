// Stand-in for the game's website, which these machines cannot reach. It publishes a folder of
// game files the way the launcher reads them: {site}/client/manifest.json (version, pushed, each
// file's name, with '/' below subfolders, its size, sha256 and parts of about 1 MiB, and optionally
// a launcher file), the parts themselves, and {site}/news.json from the news.json beside this
// program. Everything is computed from the files at each request.
//   ZalmeLioSite.exe PORT FOLDER [VERSION] [LAUNCHER]   serves http://127.0.0.1:PORT/zalmelio
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZalmeLio.Stubs
{
    public class Site
    {
        const int PartSize = 1024 * 1024;
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public string Folder, Version, Launcher;

        public Site(int port, string folder, string version, string launcher)
        {
            Url = "http://127.0.0.1:" + port + "/zalmelio";
            Folder = Path.GetFullPath(folder).TrimEnd('/', '\\'); Version = version; Launcher = launcher;
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Thread t = new Thread(delegate()
            {
                try { while (true) { HttpListenerContext c = listener.GetContext(); ThreadPool.QueueUserWorkItem(delegate { Serve(c); }); } }
                catch (Exception) { }   // the listener was stopped
            });
            t.IsBackground = true;
            t.Start();
        }

        public void Stop() { listener.Close(); }

        static void Main(string[] args)
        {
            Site s = new Site(int.Parse(args[0]), args[1],
                args.Length > 2 ? args[2] : "1.0", args.Length > 3 ? Path.GetFullPath(args[3]) : null);
            Console.WriteLine("Serving " + s.Url + " from " + s.Folder);
            Thread.Sleep(Timeout.Infinite);
        }

        void Serve(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath.Substring("/zalmelio".Length);
            int n;
            int.TryParse(c.Request.QueryString["n"], out n);
            try
            {
                if (path == "/client/manifest.json") Send(c, Encoding.UTF8.GetBytes(Manifest()));
                else if (path == "/news.json") Send(c, File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "news.json")));
                else if (path == "/client/part") Send(c, Part(Listed(c.Request.QueryString["file"]), n));
                else if (path == "/client/launcher" && Launcher != null) Send(c, Part(Launcher, n));
                else { c.Response.StatusCode = 404; c.Response.Close(); }
            }
            catch (Exception) { c.Response.StatusCode = 500; c.Response.Close(); }
        }

        static void Send(HttpListenerContext c, byte[] data)
        {
            c.Response.ContentLength64 = data.Length;
            c.Response.OutputStream.Write(data, 0, data.Length);
            c.Response.Close();
        }

        string Manifest()
        {
            Dictionary<string, object> m = new Dictionary<string, object>();
            m["version"] = Version;
            m["pushed"] = DateTime.Today.ToString("yyyy-MM-dd");
            List<object> files = new List<object>();
            foreach (string f in Directory.GetFiles(Folder, "*", SearchOption.AllDirectories))
            {
                string name = f.Substring(Folder.Length + 1).Replace('\\', '/');
                Dictionary<string, object> d = Entry(f, "client/part?file=" + Uri.EscapeDataString(name) + "&n=");
                d["name"] = name;
                d["size"] = new FileInfo(f).Length;
                files.Add(d);
            }
            m["files"] = files;
            if (Launcher != null) m["launcher"] = Entry(Launcher, "client/launcher?n=");
            return new JavaScriptSerializer().Serialize(m);
        }

        // A published file, by its name in the manifest; nothing outside the folder is served.
        string Listed(string name)
        {
            string f = Path.GetFullPath(Path.Combine(Folder, name));
            if (!f.StartsWith(Folder + Path.DirectorySeparatorChar)) throw new FileNotFoundException(name);
            return f;
        }

        // The sha256 of a file and the addresses of its parts.
        static Dictionary<string, object> Entry(string file, string address)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            using (SHA256 sha = SHA256.Create())
                d["sha256"] = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
            List<object> parts = new List<object>();
            long size = new FileInfo(file).Length;
            for (int i = 0; i == 0 || (long)i * PartSize < size; i++) parts.Add(address + i);
            d["parts"] = parts;
            return d;
        }

        static byte[] Part(string file, int n)
        {
            using (BinaryReader r = new BinaryReader(File.OpenRead(file)))
            {
                r.BaseStream.Seek((long)n * PartSize, SeekOrigin.Begin);
                return r.ReadBytes(PartSize);
            }
        }
    }
}
