/*
 * Entry point of a game launcher that parses the command line and saved settings, then picks one
 * mode. It can run a console self-test that runs the updater and reads news, render the install or
 * settings page to an image file without showing it, or show a first-run install dialog. That
 * dialog copies the executable into the chosen folder and relaunches the copy. Otherwise it opens
 * the main launcher window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZalmeLio
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Forces TLS 1.2 for later web requests made through ServicePointManager in this
            // process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Removes a leftover ".old" file beside the running executable; any failure is ignored
            // so startup always continues.
            try { File.Delete(Assembly.GetExecutingAssembly().Location + ".old"); } catch (Exception) { }
            Options opt = Options.Parse(args);
            Settings st = Settings.Load(opt.SettingsFile);

            if (opt.Check)                       // headless self-test from CLI
            {
                Updater u = new Updater(opt, st.GameDir);
                u.Status = delegate(string s) { Console.WriteLine(s); };
                // Only an updater exception gives exit code 1; a news problem is printed but still
                // ends with exit code 0.
                try { u.Run(); } catch (Exception ex) { Console.WriteLine("FAILED: " + ex.Message); return 1; }
                string problem;
                List<string[]> items = LauncherForm.ReadNews(opt.Site, out problem);
                Console.WriteLine(problem != null ? ("News: " + problem)
                    : ("News: " + items.Count + " items, first: " + (items.Count > 0 ? items[0][0] : "")));
                Console.WriteLine("RESULT: version " + u.Version + " in " + u.GameDir);
                return 0;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Needs both a Page and a Shot path; it is checked before the first-run test, so no
            // install dialog appears during a capture.
            if (opt.Shot.Length > 0 && opt.Page.Length > 0)     // headless page render
                return ShotPage(opt, st);

            // Counts as a first run only when no directory option was given, no settings exist yet
            // and no screenshot was asked for.
            if ((opt.Dir.Length == 0) && !st.Exists && opt.Shot.Length == 0) // first run: install dialog
            {
                InstallForm ins = new InstallForm(Settings.DefaultGameDir(), LauncherForm.PixelFamily());
                // Cancelling exits without saving, so the dialog appears again on the next start.
                if (ins.ShowDialog() != DialogResult.OK) return 0;
                st.GameDir = ins.Dir; st.AutoUpdate = ins.Auto; st.Save();
                string self = Assembly.GetExecutingAssembly().Location;
                string target = Path.Combine(ins.Dir, "VelreTix.exe");
                // Skips the copy when already running from the target path, compared
                // case-insensitively as Windows paths are.
                if (!String.Equals(Path.GetFullPath(self), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Overwrites any existing copy, then starts the copy and exits. Shortcuts
                        // are made only after the copy succeeds. If any step throws, execution
                        // falls through to the launcher from the current location.
                        File.Copy(self, target, true);
                        if (ins.Desktop) Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ZalmeLio.lnk"), target);
                        if (ins.StartMenu) Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ZalmeLio.lnk"), target);
                        Process.Start(target); return 0;
                    }
                    catch (Exception) { }
                }
            }
            Application.Run(new LauncherForm(opt, st));
            return 0;
        }

        /// <summary>
        /// Builds a .lnk through late-bound WScript.Shell COM calls, using icon index 0 of the
        /// target; errors are swallowed so a failed shortcut never stops the install.
        /// </summary>
        private static void Shortcut(string lnk, string target)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type st = sc.GetType();
                st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
                st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(target) });
                st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
                st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "ZalmeLio" });
                st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            }
            catch (Exception) { }
        }

        private static int ShotPage(Options opt, Settings st)
        {
            // The host form is passed to SettingsForm, which takes it as its first argument.
            LauncherForm host = new LauncherForm(opt, st);
            Form f = opt.Page == "install" ? (Form)new InstallForm(Settings.DefaultGameDir(), LauncherForm.PixelFamily())
                                           : new SettingsForm(host, st, st.GameDir.Length > 0 ? st.GameDir : Settings.DefaultGameDir());
            // Placed far off-screen and kept out of the taskbar so the capture runs without
            // visibly showing a window.
            f.StartPosition = FormStartPosition.Manual; f.Location = new Point(-20000, -20000); f.ShowInTaskbar = false;
            f.Shown += delegate
            {
                // The 800 ms delay gives the form time to paint before it is drawn into the
                // bitmap.
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer(); t.Interval = 800;
                t.Tick += delegate
                {
                    // Stopped first so the capture runs once; closing the form then ends
                    // Application.Run.
                    t.Stop();
                    using (Bitmap bmp = new Bitmap(f.Width, f.Height))
                    { f.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height)); bmp.Save(opt.Shot); }
                    f.Close();
                };
                t.Start();
            };
            Application.Run(f);
            return 0;
        }
    }
}
