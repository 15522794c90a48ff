/*
 * Holds the launcher's non-window logic and two small controls. Options reads the command line,
 * and Settings keeps the game folder and auto-update flag in a JSON file under local application
 * data. Updater fetches the site's manifest and may replace the running launcher first. It then
 * checks each listed file by size and recorded checksum, downloads stale ones in parts, verifies
 * their SHA-256 and moves them into place, and removes files the manifest no longer lists.
 * Progress is kept in installed.json inside the game folder, and Status and Progress callbacks
 * report to whoever drives Run; FlatButton and Bar draw with the Colors palette.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZalmeLio {

    // The palette the launcher window is drawn in.
    internal static class Colors {
        public static readonly Color Bg = ColorTranslator.FromHtml("#16171f");
        public static readonly Color Panel = ColorTranslator.FromHtml("#24252e");
        public static readonly Color Panel2 = ColorTranslator.FromHtml("#2a2b35");
        public static readonly Color Line = ColorTranslator.FromHtml("#3a3d4c");
        public static readonly Color Text = ColorTranslator.FromHtml("#e3e1d1");
        public static readonly Color Dim = ColorTranslator.FromHtml("#b9b9a8");
        public static readonly Color Mute = ColorTranslator.FromHtml("#828880");
        /// <summary>
        /// FlatButton compares its back color against Accent by value to choose a bold font and
        /// Accent2 border and hover color, so a button counts as primary only when built with
        /// exactly this color.
        /// </summary>
        public static readonly Color Accent = ColorTranslator.FromHtml("#d17c3d");
        public static readonly Color Accent2 = ColorTranslator.FromHtml("#e9a55e");
        public static readonly Color Danger = ColorTranslator.FromHtml("#b04731");
    }

    // What the command line asks of the launcher.
    internal class Options {
        /// <summary>
        /// Updater appends "/client/manifest.json" and part paths after a "/", which is why --site
        /// has trailing slashes trimmed.
        /// </summary>
        public string Site = "https://zalmelio-site.example/zalmelio";
        public string Discord = "https://discord.gg/INVITE_CODE";
        /// <summary>
        /// When non-empty, this overrides both the saved game folder and the default folder in the
        /// Updater constructor.
        /// </summary>
        public string Dir = "";
        public bool NoUpdate;
        public bool NoSelfUpdate;
        public bool Check;
        public bool Admin;
        public string Shot = "";
        public string Page = "";
        /// <summary>
        /// Empty means Settings.Load falls back to DefaultFile.
        /// </summary>
        public string SettingsFile = "";

        public static Options Parse(string[] args) {
            Options o = new Options();
            for (int i = 0; i < args.Length; i++) {
                string a = args[i];
                if (a == "--site" && i + 1 < args.Length) o.Site = args[++i].TrimEnd('/');
                else if (a == "--dir" && i + 1 < args.Length) o.Dir = args[++i];
                else if (a == "--no-update") o.NoUpdate = true;
                else if (a == "--no-self-update") o.NoSelfUpdate = true;
                else if (a == "--check") { o.Check = true; o.NoSelfUpdate = true; }
                else if (a == "--shot" && i + 1 < args.Length) o.Shot = args[++i];
                else if (a == "--page" && i + 1 < args.Length) o.Page = args[++i];
                else if (a == "--settings" && i + 1 < args.Length) o.SettingsFile = args[++i];
                else if (a == "--admin") o.Admin = true;
            }
            return o;
        }
    }

    // Remembered between runs: where the game lives, and whether to keep it up to date.
    internal class Settings {
        public string GameDir = "";
        public bool AutoUpdate = true;
        /// <summary>
        /// True only after a non-empty game_dir was read or after Save; a missing or unreadable
        /// file leaves it false with the defaults.
        /// </summary>
        public bool Exists;
        string file;

        public static string DefaultFile() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalmeLio", "launcher.json");
        }

        // Where ZalmeLio lives until told otherwise: off the desktop, in the usual place for an app.
        public static string DefaultGameDir() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "ZalmeLio");
        }

        /// <summary>
        /// Any failure to read or parse is swallowed, so the launcher starts with defaults. A
        /// missing auto_update key counts as true, and a missing or null game_dir becomes empty
        /// through Updater.Str.
        /// </summary>
        public static Settings Load(string path) {
            Settings s = new Settings();
            s.file = path.Length > 0 ? path : DefaultFile();
            try {
                if (File.Exists(s.file)) {
                    Dictionary<string, object> d = (Dictionary<string, object>)new JavaScriptSerializer()
                        .DeserializeObject(File.ReadAllText(s.file));
                    s.GameDir = Updater.Str(d, "game_dir");
                    s.AutoUpdate = !d.ContainsKey("auto_update") || Convert.ToBoolean(d["auto_update"]);
                    s.Exists = s.GameDir.Length > 0;
                }
            } catch { }
            return s;
        }

        /// <summary>
        /// Writes to the path Load resolved, so this needs a Settings that came from Load. The
        /// folder is created first because on a first run it may not exist yet.
        /// </summary>
        public void Save() {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["game_dir"] = GameDir;
            d["auto_update"] = AutoUpdate;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(d));
            Exists = true;
        }

        // If the user picked "...\Games", ZalmeLio goes in "...\Games\ZalmeLio" so it does not
        // share a folder with everything else there.
        public static string ZalmeLioIn(string picked) {
            // Example: " D:\Games " trims to D:\Games, whose last segment is Games, so the result
            // is D:\Games\ZalmeLio. "D:\Games\zalmelio\" is returned unchanged, because the name
            // test ignores case and trailing separators.
            string dir = Path.GetFullPath(picked.Trim());
            string name = Path.GetFileName(dir.TrimEnd('\\', '/'));
            return string.Equals(name, "ZalmeLio", StringComparison.OrdinalIgnoreCase)
                ? dir : Path.Combine(dir, "ZalmeLio");
        }

        // The chosen folder must be writable and have room for the game.
        public static string Problem(string dir) {
            // Returns null when the folder is usable, otherwise a message for the user. Creating
            // and deleting a probe file proves write access directly, and any exception there or
            // in the drive lookup becomes the permission message. The folder stays created even
            // when a check fails. 400L * 1024 * 1024 is 419,430,400 bytes.
            try {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".write_test");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir)));
                if (drive.AvailableFreeSpace < 400L * 1024 * 1024)
                    return "Not enough free space there (ZalmeLio needs about 400 MB).";
                return null;
            } catch {
                return "Windows will not let the launcher write there. Pick another folder.";
            }
        }
    }

    // Keeps the game and the launcher matching their website.
    internal class Updater {
        public const string GameExe = "ZalmeLio.exe";
        const string InstalledFile = "installed.json";
        readonly Options opt;

        /// <summary>
        /// No-op defaults let Run call these without null checks. Progress receives bytes done and
        /// total bytes; Run ends with Progress(1, 1) so a bar shows full.
        /// </summary>
        public Action<string> Status = delegate(string s) { };
        public Action<long, long> Progress = delegate(long a, long b) { };
        /// <summary>
        /// Fixed at construction: --dir wins, then the saved folder, then DefaultGameDir, and the
        /// result is made absolute.
        /// </summary>
        public readonly string GameDir;
        /// <summary>
        /// Filled from the manifest by RemoteVersion or Run; Pushed is also written into
        /// installed.json.
        /// </summary>
        public string Version = "";
        public string Pushed = "";
        public bool SelfUpdated;

        public Updater(Options o, string gameDir) {
            opt = o;
            GameDir = Path.GetFullPath(o.Dir.Length > 0 ? o.Dir
                : (gameDir.Length > 0 ? gameDir : Settings.DefaultGameDir()));
        }

        // The version on the website, so the window can show it without downloading first.
        public string RemoteVersion() {
            Dictionary<string, object> m = Manifest();
            Version = Str(m, "version");
            Pushed = Str(m, "pushed");
            return Version;
        }

        // Carries the game over when the user moves ZalmeLio somewhere else.
        public void MoveTo(string dir) {
            // Moves every file recorded in installed.json, plus installed.json itself, from
            // GameDir to dir, keeping subfolders; recorded files missing from disk are skipped and
            // existing destination files are replaced. A failure stops part-way, and files already
            // moved stay in the new folder. GameDir is readonly, so work in the new folder needs a
            // new Updater.
            Directory.CreateDirectory(dir);
            Dictionary<string, object> known = LoadInstalled();
            List<string> names = new List<string>();
            if (known.ContainsKey("files"))
                names.AddRange(((Dictionary<string, object>)known["files"]).Keys);
            names.Add(InstalledFile);
            foreach (string name in names) {
                string from = Inside(GameDir, name);
                string to = Inside(dir, name);
                if (File.Exists(from)) {
                    try {
                        if (File.Exists(to)) File.Delete(to);
                        Directory.CreateDirectory(Path.GetDirectoryName(to));
                        File.Move(from, to);
                    } catch {
                        throw new Exception("Could not move " + name + ". Close ZalmeLio, then try again.");
                    }
                }
            }
        }

        public bool Installed() {
            return File.Exists(Path.Combine(GameDir, GameExe));
        }

        // The full path of a listed file, which has to stay inside the given folder.
        static string Inside(string dir, string name) {
            // The trailing separator keeps a sibling such as "...\ZalmeLio2" from passing the
            // prefix test for "...\ZalmeLio".
            string root = Path.GetFullPath(dir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." and Combine lets a rooted name replace root, so
            // "a\..\..\x" or "C:\x" ends up outside root and is rejected. Names from the manifest
            // and from installed.json both pass through here.
            string full = Path.GetFullPath(Path.Combine(root, name));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new Exception("The update lists a file outside the game folder (" + name + ").");
            return full;
        }

        /// <summary>
        /// Empty when installed.json is missing or unreadable.
        /// </summary>
        public string LocalVersion() {
            Dictionary<string, object> d = LoadInstalled();
            return d.ContainsKey("version") ? Convert.ToString(d["version"]) : "";
        }

        // Every address gets a different number in it, so nothing between here and the website
        // can hand back a copy it has remembered.
        static string Fresh(string url) {
            // Example: ".../manifest.json" becomes ".../manifest.json?t=" followed by the current
            // UTC ticks, and an address that already has a query gets "&t=" instead.
            return url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Waits at most 15 seconds for a response and decodes the body as UTF-8; network and HTTP
        /// errors are thrown to the caller.
        /// </summary>
        public static string GetText(string url) {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Fresh(url));
            r.Timeout = 15000;
            r.UserAgent = "ZalmeLioLauncher/1.0";
            using (WebResponse resp = r.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Expects a JSON object at the top level. JavaScriptSerializer returns nested objects as
        /// Dictionary&lt;string, object&gt; and arrays as object[], which are the shapes Run's
        /// casts rely on.
        /// </summary>
        public Dictionary<string, object> Manifest() {
            return (Dictionary<string, object>)new JavaScriptSerializer()
                .DeserializeObject(GetText(opt.Site + "/client/manifest.json"));
        }

        // The whole job. Sets SelfUpdated when a new launcher was started and this one should close.
        public void Run() {
            // The order matters: the launcher is replaced before any game file is touched, so a
            // new launcher does the game update. All files are checked before any download, so the
            // total byte count is known for Progress. Files are pruned only after every download
            // succeeded.
            Status("Checking for updates...");
            Dictionary<string, object> m;
            try { m = Manifest(); }
            catch { throw new Exception("Could not reach the ZalmeLio website."); }

            Version = Str(m, "version");
            Pushed = Str(m, "pushed");

            if (!opt.NoSelfUpdate && m.ContainsKey("launcher")) {
                if (SelfUpdate((Dictionary<string, object>)m["launcher"])) { SelfUpdated = true; return; }
            }

            Directory.CreateDirectory(GameDir);
            Dictionary<string, object> installed = LoadInstalled();
            Dictionary<string, object> known = installed.ContainsKey("files")
                ? (Dictionary<string, object>)installed["files"] : new Dictionary<string, object>();
            List<Dictionary<string, object>> todo = new List<Dictionary<string, object>>();
            long total = 0;
            HashSet<string> wanted = new HashSet<string>();

            // Each manifest entry carries name, size, sha256 and parts. UpToDate may add records
            // to known for files that were already correct.
            foreach (object o in (object[])m["files"]) {
                Dictionary<string, object> f = (Dictionary<string, object>)o;
                string name = Str(f, "name");
                wanted.Add(name);
                Status("Checking " + name + "...");
                if (!UpToDate(f, known)) { todo.Add(f); total += Convert.ToInt64(f["size"]); }
            }

            long done = 0;
            foreach (Dictionary<string, object> f in todo) {
                string name = Str(f, "name");
                Status(string.Format("Downloading {0} ({1})...", name, Mb(Convert.ToInt64(f["size"]))));
                done = Fetch(f, done, total);
                known[name] = Record(f);
                SaveInstalled(Version, known);   // a dropped line resumes with whatever already came through
            }

            // Things the new version no longer carries should not linger in the folder.
            foreach (string old in new List<string>(known.Keys)) {
                // known.Keys is copied into a list above because removing entries while
                // enumerating the dictionary would throw. A failed delete is ignored, but the
                // entry is still dropped from the record.
                if (!wanted.Contains(old)) {
                    try { File.Delete(Inside(GameDir, old)); } catch { }
                    known.Remove(old);
                }
            }
            // Saved even when nothing was downloaded, so records added by UpToDate, pruned entries
            // and the new version all persist.
            SaveInstalled(Version, known);
            Progress(1, 1);
            Status(todo.Count == 0 ? "Up to date." : "Updated.");
        }

        // A file counts as present when its size matches what the manifest lists; the recorded
        // checksum is only redone when Windows changed the file since it was checked.
        bool UpToDate(Dictionary<string, object> file, Dictionary<string, object> known) {
            string name = Str(file, "name");
            string path = Inside(GameDir, name);
            if (!File.Exists(path)) return false;
            FileInfo fi = new FileInfo(path);
            if (fi.Length != Convert.ToInt64(file["size"])) return false;
            // Fast path: the recorded hash equals the manifest's and the file's last-write ticks
            // equal the recorded ones, so hashing is skipped. If the file was written since it was
            // recorded, the ticks differ and it is hashed again.
            if (known.ContainsKey(name)) {
                Dictionary<string, object> rec = (Dictionary<string, object>)known[name];
                if (Str(rec, "sha256") == Str(file, "sha256")
                    && Str(rec, "written") == fi.LastWriteTimeUtc.Ticks.ToString())
                    return true;
            }
            if (Sha256(path) != Str(file, "sha256")) return false;
            // The hash matched, so the record takes the file's current write time and the next run
            // can use the fast path.
            known[name] = Record(file);
            return true;
        }

        /// <summary>
        /// Reads the write time from the file on disk, so call it only once the file is in its
        /// final place.
        /// </summary>
        Dictionary<string, object> Record(Dictionary<string, object> file) {
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["sha256"] = Str(file, "sha256");
            r["written"] = new FileInfo(Inside(GameDir, Str(file, "name")))
                .LastWriteTimeUtc.Ticks.ToString();
            return r;
        }

        // Downloads a file ('.download' next to it), checks it, then puts it in place.
        long Fetch(Dictionary<string, object> file, long done, long total) {
            string name = Str(file, "name");
            string target = Inside(GameDir, name);
            string partial = target + ".download";
            Directory.CreateDirectory(Path.GetDirectoryName(partial));
            // FileMode.Create truncates a .download left over from an interrupted run. Parts are
            // appended in manifest order, and done keeps counting across files so Progress spans
            // the whole update.
            using (FileStream outp = new FileStream(partial, FileMode.Create, FileAccess.Write))
                foreach (object o in (object[])file["parts"])
                    done = DownloadTo(opt.Site + "/" + Convert.ToString(o), outp, done, total);
            // A failed check deletes the partial file, so Retry starts that file over.
            if (Sha256(partial) != Str(file, "sha256")) {
                File.Delete(partial);
                throw new Exception("A download came through damaged (" + name + "). Press Retry.");
            }
            try {
                // Both exception types are reported as the game still running, because a running
                // game holds its files open.
                if (File.Exists(target)) File.Delete(target);
                File.Move(partial, target);
            } catch (IOException) {
                throw new Exception("ZalmeLio is still running. Close the game, then press Retry.");
            } catch (UnauthorizedAccessException) {
                throw new Exception("ZalmeLio is still running. Close the game, then press Retry.");
            }
            return done;
        }

        long DownloadTo(string url, Stream outp, long done, long total) {
            // Returns the running byte total it was given plus what it read. Part addresses are
            // not passed through Fresh.
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Timeout = 30000;
            r.ReadWriteTimeout = 30000;
            r.UserAgent = "ZalmeLioLauncher/1.0";
            byte[] buf = new byte[81920];
            using (WebResponse resp = r.GetResponse())
            using (Stream s = resp.GetResponseStream()) {
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0) {
                    outp.Write(buf, 0, n); done += n; Progress(done, total);
                }
            }
            return done;
        }

        // Returns true when a new launcher was downloaded and started instead.
        bool SelfUpdate(Dictionary<string, object> info) {
            // Nothing happens when the running file's hash already matches the manifest's.
            string self = System.Reflection.Assembly.GetExecutingAssembly().Location;
            if (Sha256(self) == Str(info, "sha256")) return false;
            Status("Updating the launcher...");
            string newFile = self + ".new";
            using (FileStream outp = new FileStream(newFile, FileMode.Create, FileAccess.Write)) {
                foreach (object o in (object[])info["parts"])
                    DownloadTo(opt.Site + "/" + Convert.ToString(o), outp, 0, 1);
            }
            // A damaged download returns false, so Run carries on with the current launcher.
            if (Sha256(newFile) != Str(info, "sha256")) { File.Delete(newFile); return false; }
            // A downloaded program cannot replace the one that is running; swap the file names,
            // start the new one, and the old one hands over and closes.
            string old = self + ".old";
            if (File.Exists(old)) File.Delete(old);
            File.Move(self, old);
            File.Move(newFile, self);
            // The new launcher gets this run's arguments, so it repeats the same options.
            Process.Start(self, string.Join(" ", QuotedArgs()));
            return true;
        }

        static string[] QuotedArgs() {
            // Index 0 is the program path and is skipped. Example: D:\Games\ has one trailing
            // backslash and becomes "D:\Games\\", which Windows parses back to D:\Games\.
            string[] a = Environment.GetCommandLineArgs();
            List<string> r = new List<string>();
            // Backslashes before the closing quote are doubled, so "D:\Games\" does not escape it.
            for (int i = 1; i < a.Length; i++)
                r.Add("\"" + a[i] + new string('\\', a[i].Length - a[i].TrimEnd('\\').Length) + "\"");
            return r.ToArray();
        }

        /// <summary>
        /// Gives an empty dictionary when the file is missing or cannot be read or parsed.
        /// </summary>
        Dictionary<string, object> LoadInstalled() {
            string p = Path.Combine(GameDir, InstalledFile);
            try {
                if (File.Exists(p))
                    return (Dictionary<string, object>)new JavaScriptSerializer()
                        .DeserializeObject(File.ReadAllText(p));
            } catch { }
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Replaces the whole file, and GameDir must already exist, which Run ensures before any
        /// save.
        /// </summary>
        void SaveInstalled(string version, Dictionary<string, object> files) {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["version"] = version;
            d["pushed"] = Pushed;
            d["files"] = files;
            File.WriteAllText(Path.Combine(GameDir, InstalledFile), new JavaScriptSerializer().Serialize(d));
        }

        /// <summary>
        /// Returns 64 lowercase hex characters. Callers compare with == against the manifest, which
        /// is case-sensitive, so the manifest needs lowercase hashes.
        /// </summary>
        public static string Sha256(string path) {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path)) {
                byte[] h = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder();
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Missing keys and null values both come back as an empty string.
        /// </summary>
        public static string Str(Dictionary<string, object> d, string key) {
            object v;
            return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        /// <summary>
        /// Example: 52,428,800 bytes gives "50.0 MB", using the current culture's decimal mark.
        /// </summary>
        public static string Mb(long bytes) {
            return (bytes / 1048576.0).ToString("0.0") + " MB";
        }
    }

    internal class FlatButton : Button {
        /// <summary>
        /// size is the font size in points.
        /// </summary>
        public FlatButton(string text, Color back, Color fore, float size) {
            Text = text; FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 1;
            FlatAppearance.BorderColor = back == Colors.Accent ? Colors.Accent2 : Colors.Line;
            FlatAppearance.MouseOverBackColor = back == Colors.Accent ? Colors.Accent2 : Colors.Panel2;
            BackColor = back; ForeColor = fore;
            Font = new Font("Segoe UI", size, back == Colors.Accent ? FontStyle.Bold : FontStyle.Regular);
            Cursor = Cursors.Hand; UseVisualStyleBackColor = false;
        }
    }

    internal class Bar : Control {
        /// <summary>
        /// Setting Fill does not repaint; the caller must Invalidate. Values outside 0 to 1 are
        /// clamped when drawn.
        /// </summary>
        public double Fill;
        public Bar() { DoubleBuffered = true; }
        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(Colors.Panel2);
            // Example: a Width of 300 with Fill 0.25 fills 75 pixels from the left.
            int w = (int)(Width * Math.Max(0, Math.Min(1, Fill)));
            if (w > 0) using (SolidBrush b = new SolidBrush(Colors.Accent))
                e.Graphics.FillRectangle(b, 0, 0, w, Height);
        }
    }
}
