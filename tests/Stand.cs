using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ZalmeLio.Stubs;

namespace ZalmeLio.Tests
{
    // Fixtures: temp folders, the website stand-in serving the stand-in game, and the built launcher.
    static class Stand
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        public static string Dir()
        {
            string d = Path.Combine(Path.GetTempPath(), "velretix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // A site publishing the stand-in game, a data file of three parts and a map in a subfolder.
        public static Site Site(string version)
        {
            string folder = Dir();
            File.Copy(Path.Combine(Bin, "ZalmeLio.exe"), Path.Combine(folder, "ZalmeLio.exe"));
            byte[] data = new byte[2500000];
            new Random(7).NextBytes(data);
            File.WriteAllBytes(Path.Combine(folder, "data.pak"), data);
            Directory.CreateDirectory(Path.Combine(folder, "maps"));
            File.WriteAllText(Path.Combine(folder, "maps", "one.map"), "map");
            return new Site(FreePort(), folder, version, null);
        }

        public static string DeadSite()
        {
            return "http://127.0.0.1:" + FreePort() + "/zalmelio";
        }

        static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static Updater Updater(string site, string dir)
        {
            return new Updater(Options.Parse(new[] { "--site", site }), dir);
        }

        // Runs a launcher exe under mono and returns its exit code and output.
        public static int Launcher(string exe, string args, out string output)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
