/*
 * Runs the launcher window: it paints cover art with a drawn wordmark, shows news fetched in the
 * background, and drives install, update and launch through an Updater. OnShown starts the news
 * load, a five-minute recheck timer and Start, which either runs the updater on a worker thread or
 * only compares the remote and local versions. Worker threads never touch controls directly; they
 * post their results back through Ui. The shared flags busy, ready and updateWaiting decide
 * whether Play launches, updates or retries. Changing the game folder replaces the Updater, and
 * pending checks compare against it to drop results that are out of date.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections;

namespace ZalmeLio
{
    class LauncherForm : Form
    {
        private readonly Options opt;
        private readonly Settings settings;
        /// <summary>
        /// Not readonly because MoveGame swaps in a new instance; background callbacks compare
        /// their captured copy against this field to tell whether a newer Updater has taken over.
        /// </summary>
        private Updater updater;

        private Image hero;
        /// <summary>
        /// Static, so the font is loaded once per process and also reaches the settings dialog
        /// through PixelFamily.
        /// </summary>
        private static PrivateFontCollection pixelFonts;
        /// <summary>
        /// Unmanaged copy of the font bytes that the collection reads from; it stays referenced
        /// here for as long as pixelFonts uses it.
        /// </summary>
        private static IntPtr pixelData = IntPtr.Zero;

        private RichTextBox news;
        private Label status;
        private Label version;
        private Bar bar;
        private FlatButton play;
        private FlatButton skip;
        /// <summary>
        /// True only after Finish enabled play; while false, the Play button runs BeginUpdate
        /// instead of launching.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Set while BeginUpdate's worker runs; it blocks version checks, a second update and
        /// folder moves until the worker reports back.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set when a newer remote version is known but not fetched, so Play shows UPDATE even
        /// though the installed game could run.
        /// </summary>
        private bool updateWaiting;
        private System.Windows.Forms.Timer recheck;

        public LauncherForm(Options o, Settings st)
        {
            opt = o;
            settings = st;
            updater = new Updater(o, st.GameDir);

            Text = o.Admin ? "ZalmeLio Admin" : "ZalmeLio";
            ClientSize = new Size(980, 600);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Shot holds a file path; when it is non-empty the window renders normally but is
            // captured to that file and closed by OnShown.
            if (o.Shot.Length > 0)
            {
                // Screenshot mode: render off screen and save the look.
                StartPosition = FormStartPosition.Manual;
                // A far off-screen position keeps the window out of sight while it is still laid
                // out and painted for DrawToBitmap.
                Location = new Point(-20000, -20000);
                ShowInTaskbar = false;
            }
            BackColor = Colors.Bg;
            ForeColor = Colors.Text;
            DoubleBuffered = true;
            Font = new Font("Segoe UI", 10f);

            // If icon extraction throws, the form keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); }
            catch (Exception) { }

            // Hero art: the embedded image stretches across the whole window,
            // with a dark scrim toward the bottom where the controls sit.
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("hero.png");
            // When the resource is missing, hero stays null and OnPaint draws only the scrim over
            // the plain background colour.
            if (s != null) hero = Image.FromStream(s);
            LoadPixelFont();

            Build();
        }

        // The pixel font is read out of this very exe, no downloads anywhere.
        private static void LoadPixelFont()
        {
            // Returns early once loaded; after a failed load the field is null again, so the next
            // call tries once more.
            if (pixelFonts != null) return;
            // Any failure leaves pixelFonts null, and every reader then falls back to a system
            // font.
            try
            {
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("silkscreen.ttf");
                if (s == null) return;
                // The buffer is sized from the stream length, and a single Read fills it.
                byte[] bytes = new byte[s.Length];
                s.Read(bytes, 0, bytes.Length);
                // AddMemoryFont takes a pointer to unmanaged memory, so the bytes are copied into
                // a CoTaskMem block first.
                pixelData = Marshal.AllocCoTaskMem(bytes.Length);
                Marshal.Copy(bytes, 0, pixelData, bytes.Length);
                pixelFonts = new PrivateFontCollection();
                pixelFonts.AddMemoryFont(pixelData, bytes.Length);
            }
            catch (Exception) { pixelFonts = null; }
        }

        // ----------------------------- layout ------------------------------

        private void Build()
        {
            // News panel (right)
            Label ntitle = MakeLabel("NEWS AND PATCH NOTES", 600, 28, 350, 22, 9f,
                                     FontStyle.Bold, Colors.Accent2);
            Controls.Add(ntitle);

            // The news box is read-only text that FillNews rewrites with per-run fonts and colours
            // once the download thread reports back.
            news = new RichTextBox();
            news.SetBounds(600, 54, 352, 380);
            news.ReadOnly = true;
            news.BorderStyle = BorderStyle.None;
            news.BackColor = Colors.Panel;
            news.ForeColor = Colors.Text;
            news.ScrollBars = RichTextBoxScrollBars.Vertical;
            news.Font = new Font("Segoe UI", 10f);
            news.DetectUrls = false;
            news.TabStop = false;
            news.Text = "Loading the news...";
            Controls.Add(news);

            // Quick links under the title art
            int x = 36;
            // Each pair is a caption and a target; "discord" and "settings" are markers, and any
            // other target is appended to opt.Site, so "/" opens the site root.
            string[][] links = new string[][] {
                new string[] { "Website",  "/" },
                new string[] { "Discord",  "discord" },
                new string[] { "Settings", "settings" }
            };
            foreach (string[] l in links)
            {
                // target is declared inside the loop, so each click delegate captures its own
                // value rather than the last one.
                string target = l[1] == "discord" ? opt.Discord : (opt.Site + l[1]);
                bool gear = l[1] == "settings";
                FlatButton b = new FlatButton(l[0], Colors.Panel, Colors.Text, 10f);
                b.SetBounds(x, 150, 120, 36);
                if (gear) b.Click += delegate { OpenSettings(); };
                else b.Click += delegate { Open(target); };
                Controls.Add(b);
                // Buttons are 120 wide with a 10 pixel gap, giving x positions 36, 166 and 296.
                x += 130;
            }

            // Status and progress, under the fold
            status = MakeLabel("", 36, 470, 520, 24, 10f, FontStyle.Regular, Colors.Dim);
            Controls.Add(status);

            bar = new Bar();
            bar.SetBounds(36, 500, 700, 10);
            Controls.Add(bar);

            version = MakeLabel("", 36, 520, 520, 20, 9f, FontStyle.Regular, Colors.Mute);
            Controls.Add(version);

            // Shown while an update is pending, running on an existing install, or has failed; it
            // starts the installed version without updating.
            skip = new FlatButton("Play this version", Colors.Panel, Colors.Dim, 9f);
            skip.SetBounds(560, 530, 176, 30);
            skip.Visible = false;
            skip.Click += delegate { StartGame(); };
            Controls.Add(skip);

            // Disabled until Finish, ShowUpdateWaiting or Problem decides what pressing it should
            // do.
            play = new FlatButton("PLAY", Colors.Accent, Colors.Bg, 20f);
            play.SetBounds(752, 470, 200, 90);
            play.Enabled = false;
            play.Click += delegate { OnPlay(); };
            Controls.Add(play);
        }

        /// <summary>
        /// The transparent background lets the painted art and scrim show behind the label text.
        /// </summary>
        private static Label MakeLabel(string text, int x, int y, int w, int h,
                                       float size, FontStyle style, Color color)
        {
            Label l = new Label();
            l.Text = text;
            l.SetBounds(x, y, w, h);
            l.Font = new Font("Segoe UI", size, style);
            l.ForeColor = color;
            l.BackColor = Color.Transparent;
            return l;
        }

        /// <summary>
        /// Painting order matters, since each layer covers the one before: cover image, vertical
        /// gradient, the near-opaque band from y 452 down, its edge line, the news panel behind the
        /// news box, then the wordmark and tagline.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            // Full-bleed cover image, keeping its aspect ratio, pixels crisp.
            if (hero != null)
            {
                // Taking the larger ratio makes the image cover the window and crop rather than
                // letterbox; a 490x400 image in 980x600 gives ratios 2 and 1.5, so it is drawn
                // 980x800 at y -100.
                float sc = Math.Max((float)ClientSize.Width / hero.Width,
                                    (float)ClientSize.Height / hero.Height);
                float w = hero.Width * sc, h = hero.Height * sc;
                // Nearest-neighbour scaling keeps the pixel art blocky instead of blurring it.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.DrawImage(hero, (ClientSize.Width - w) / 2f, (ClientSize.Height - h) / 2f, w, h);
            }

            // Scrim so the controls stay readable over the busy background.
            using (System.Drawing.Drawing2D.LinearGradientBrush vg =
                   new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle,
                       Color.FromArgb(120, Colors.Bg), Color.FromArgb(235, Colors.Bg),
                       System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                g.FillRectangle(vg, ClientRectangle);
            // Alpha 240 makes the bottom strip almost solid behind the status, progress bar and
            // Play button.
            using (SolidBrush band = new SolidBrush(Color.FromArgb(240, Colors.Bg)))
                g.FillRectangle(band, 0, 452, ClientSize.Width, ClientSize.Height - 452);
            using (Pen line = new Pen(Colors.Line)) g.DrawLine(line, 0, 452, ClientSize.Width, 452);
            // This rectangle sits 12 pixels outside the news box on each side, framing it.
            using (SolidBrush panel = new SolidBrush(Colors.Panel))
                g.FillRectangle(panel, 588, 18, 376, 424);

            // The wordmark, in the game's pixel font
            DrawTitle(g, 36, 48);

            using (Font f = new Font("Segoe UI", 11f))
            using (SolidBrush b = new SolidBrush(Colors.Dim))
                g.DrawString("Top-down zombie survival. Early playtest.", f, b, 38, 112);
        }

        private void DrawTitle(Graphics g, int x, int y)
        {
            // With no loaded pixel family, the title is drawn in a bold system font at a similar
            // size.
            FontFamily ff = pixelFonts != null && pixelFonts.Families.Length > 0
                ? pixelFonts.Families[0] : null;
            using (Font f = ff != null
                ? new Font(ff, 48f, FontStyle.Regular, GraphicsUnit.Pixel)
                : new Font("Segoe UI", 44f, FontStyle.Bold))
            using (SolidBrush cream = new SolidBrush(Colors.Text))
            using (SolidBrush red = new SolidBrush(Colors.Accent))
            using (SolidBrush shade = new SolidBrush(Color.FromArgb(230, 0, 0, 0)))
            {
                // Single-bit rendering gives the pixel font hard edges; the previous hint is
                // restored so the tagline still draws with ClearType.
                TextRenderingHint old = g.TextRenderingHint;
                g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
                StringFormat sf = StringFormat.GenericTypographic;
                // The first word's width places the second word directly after it;
                // GenericTypographic drops the padding that would otherwise open a gap.
                float part1 = g.MeasureString("GRID", f, PointF.Empty, sf).Width;
                // Both words are drawn first in translucent black, 4 pixels lower, then in colour
                // on top as a drop shadow.
                g.DrawString("GRID", f, shade, x, y + 4, sf);
                g.DrawString("ZED", f, shade, x + part1, y + 4, sf);
                g.DrawString("GRID", f, cream, x, y, sf);
                g.DrawString("ZED", f, red, x + part1, y, sf);
                g.TextRenderingHint = old;
            }
        }

        // --------------------------- behaviour ----------------------------

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // In screenshot mode a single 4000 ms tick, stopped at once so it fires only once,
            // saves the client area to opt.Shot and closes the launcher.
            if (opt.Shot.Length > 0)
            {
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
                t.Interval = 4000;
                t.Tick += delegate
                {
                    t.Stop();
                    using (Bitmap bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
                    {
                        DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                        bmp.Save(opt.Shot);
                    }
                    Close();
                };
                t.Start();
            }

            // ReadNews does network I/O, so it runs off the UI thread; IsBackground lets the
            // process exit without waiting for it.
            Thread th = new Thread(LoadNews);
            th.IsBackground = true;
            th.Start();

            // Quietly look for a new version while people play, so the update
            // notice shows up without someone having to reopen the launcher.
            recheck = new System.Windows.Forms.Timer();
            // 5 * 60 * 1000 = 300000 ms, a check every five minutes for as long as the window is
            // open.
            recheck.Interval = 5 * 60 * 1000;
            recheck.Tick += delegate { CheckForNewVersion(); };
            recheck.Start();

            Start();
        }

        /// <summary>
        /// NoUpdate also goes to BeginUpdate, which then finishes at once without downloading; a
        /// missing install or auto-update on starts a download, and otherwise only a version check
        /// runs.
        /// </summary>
        private void Start()
        {
            // Updates on: the launcher keeps the game current without asking.
            // Updates off: only a first-time install brings the game down by
            // itself. After that Play just launches, and a newer version shows
            // up as an Update button to press.
            if (opt.NoUpdate || !updater.Installed() || settings.AutoUpdate)
                BeginUpdate();
            else
                CheckForNewVersion();
        }

        // Compares with the website and flags any difference.
        private void CheckForNewVersion()
        {
            // Nothing is checked during a download, when updates are off, or when nothing is
            // installed to compare against.
            if (busy || opt.NoUpdate) return;
            if (!updater.Installed()) return;
            // The captured instance lets the callback detect that MoveGame replaced the Updater
            // while the request was in flight.
            Updater u = updater;
            Thread th = new Thread(delegate()
            {
                string remote = null;
                // Any failure leaves remote null, which the callback reports as the website being
                // unreachable.
                try { remote = u.RemoteVersion(); }
                catch (Exception) { }
                Ui(new MethodInvoker(delegate()
                {
                    if (busy || u != updater) return;        // a download has started
                    if (remote == null)
                    {
                        // Only reported when Play is still disabled, so a failed periodic recheck
                        // does not overwrite a ready state.
                        if (!play.Enabled) Finish("Could not reach the ZalmeLio website. You can still play.", true);
                        return;
                    }
                    // The versions are compared as plain strings; any difference, not only a newer
                    // number, counts as an update.
                    if (remote == updater.LocalVersion())
                    {
                        // A notice already on screen is kept rather than replaced by "Up to date".
                        if (!updateWaiting) Finish("Ready. Up to date.", true);
                    }
                    else if (settings.AutoUpdate) BeginUpdate();    // safety net
                    else ShowUpdateWaiting(remote);
                }));
            });
            th.IsBackground = true;
            th.Start();
        }

        // A newer version exists, but we only get it when asked.
        private void ShowUpdateWaiting(string remote)
        {
            // ready goes false so that OnPlay sends the next press to BeginUpdate.
            updateWaiting = true;
            ready = false;
            status.ForeColor = Colors.Accent2;
            status.Text = "A new version is out (" + remote + "). Press Update to get it.";
            play.Text = "UPDATE";
            play.Enabled = true;
            skip.Visible = true;            // but let them play what they have
            ShowVersion();
        }

        private void BeginUpdate()
        {
            // Re-entry guard: the timer, Settings and the Play button can all reach this while a
            // download is running.
            if (busy) return;

            busy = true;
            ready = false;
            updateWaiting = false;
            status.ForeColor = Colors.Dim;
            play.Enabled = false;
            play.Text = "PLAY";
            // Skip is only offered when there is an installed game to fall back on.
            skip.Visible = updater.Installed();
            ShowVersion();

            // With updates disabled, no download happens: an existing install is ready, and
            // otherwise Play stays disabled with the folder named.
            if (opt.NoUpdate)
            {
                busy = false;
                Finish(updater.Installed() ? "Ready." : "The game is not installed in " + updater.GameDir + ".",
                       updater.Installed());
                return;
            }

            // Both callbacks are raised on the worker thread, so they reach the controls only
            // through Ui.
            updater.Status = delegate(string s)
            {
                Ui(new MethodInvoker(delegate { status.Text = s; }));
            };
            updater.Progress = delegate(long d, long t)
            {
                Ui(new MethodInvoker(delegate
                {
                    // Fill is a 0-to-1 fraction, and a total of zero gives 0 instead of dividing
                    // by zero; 50 of 200 downloaded gives 0.25.
                    bar.Fill = t > 0 ? (double)d / t : 0;
                    bar.Invalidate();
                    // The status text is only replaced when the total exceeds 1, so messages from
                    // Status stay visible otherwise.
                    if (t > 1) status.Text = "Downloading... " + Updater.Mb(d) + " of " + Updater.Mb(t);
                }));
            };

            Thread th = new Thread(delegate()
            {
                string problem = null;
                // Any exception from Run becomes the message shown by Problem.
                try { updater.Run(); }
                catch (Exception ex) { problem = ex.Message; }

                Ui(new MethodInvoker(delegate
                {
                    busy = false;
                    // When the updater reports SelfUpdated, the launcher closes instead of
                    // enabling Play.
                    if (updater.SelfUpdated)
                    {
                        Close();
                        return;
                    }
                    if (problem != null)
                    {
                        Problem(problem);
                        return;
                    }
                    // The last status message from the updater is kept, with "Ready." placed
                    // before it.
                    Finish("Ready. " + status.Text, true);
                }));
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// A playable result fills the bar and an unplayable one empties it; in both cases the skip
        /// button is hidden.
        /// </summary>
        private void Finish(string text, bool canPlay)
        {
            status.Text = text;
            ready = canPlay;
            play.Enabled = canPlay;
            skip.Visible = false;
            bar.Fill = canPlay ? 1 : 0;
            bar.Invalidate();
            ShowVersion();
        }

        /// <summary>
        /// Play becomes RETRY with ready false, so pressing it runs BeginUpdate again.
        /// </summary>
        private void Problem(string text)
        {
            status.Text = text;
            status.ForeColor = Colors.Accent2;
            ready = false;
            play.Text = "RETRY";
            play.Enabled = true;
            skip.Visible = updater.Installed();
        }

        /// <summary>
        /// An empty local version clears the label; the release note is added only when Pushed is
        /// non-empty.
        /// </summary>
        private void ShowVersion()
        {
            string v = updater.LocalVersion();
            version.Text = v.Length > 0
                ? "Version " + v + (updater.Pushed.Length > 0 ? "   (released " + updater.Pushed + ")" : "")
                : "";
        }

        /// <summary>
        /// ready with nothing waiting launches the game; a waiting update, a failure (RETRY) or a
        /// not-ready state all start an update.
        /// </summary>
        private void OnPlay()
        {
            // With updates off, this button is what brings a new version down.
            if (ready && !updateWaiting) StartGame();
            else { status.ForeColor = Colors.Dim; BeginUpdate(); }
        }

        private void StartGame()
        {
            // If the executable is missing, the press does nothing and the launcher stays open.
            string exe = Path.Combine(updater.GameDir, Updater.GameExe);
            if (!File.Exists(exe)) return;
            ProcessStartInfo psi = new ProcessStartInfo(exe);
            psi.WorkingDirectory = updater.GameDir;
            psi.UseShellExecute = false;
            // The arguments passed are "-- --admin" exactly.
            if (opt.Admin) psi.Arguments = "-- --admin";
            // On failure the error is shown and the launcher stays open; on success it closes.
            try { Process.Start(psi); }
            catch (Exception ex) { status.Text = "Could not start the game: " + ex.Message; return; }
            Close();
        }

        private void LoadNews()
        {
            string problem;
            // Runs on its own thread; the parsed result is handed to the UI thread through Ui.
            List<string[]> items = ReadNews(opt.Site, out problem);
            Ui(new MethodInvoker(delegate { FillNews(items, problem); }));
        }

        /// <summary>
        /// Expects a JSON array of objects with title, date and body; each becomes a title, date
        /// and text triple. Any error, whether network, parse or cast, sets problem and returns the
        /// items parsed before it.
        /// </summary>
        public static List<string[]> ReadNews(string site, out string problem)
        {
            List<string[]> items = new List<string[]>();
            problem = null;
            try
            {
                object parsed = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .DeserializeObject(Updater.GetText(site + "/news.json"));
                foreach (object o in (IEnumerable)parsed)
                {
                    Dictionary<string, object> d = (Dictionary<string, object>)o;
                    List<string> paras = new List<string>();
                    object body = d.ContainsKey("body") ? d["body"] : null;
                    // A string is itself IEnumerable, so it is excluded; only an array body is
                    // treated as a list of paragraphs, which are joined with blank lines.
                    if (body is IEnumerable && !(body is string))
                        foreach (object p in (IEnumerable)body) paras.Add(Convert.ToString(p));
                    else
                        paras.Add(Updater.Str(d, "body"));
                    items.Add(new string[] { Updater.Str(d, "title"), Updater.Str(d, "date"), string.Join("\n\n", paras.ToArray()) });
                }
            }
            catch (Exception) { problem = "Could not load the news. Check your internet connection."; }
            return items;
        }

        private void FillNews(List<string[]> items, string problem)
        {
            news.Clear();
            // On failure only the message is shown, in the muted colour.
            if (problem != null)
            {
                news.SelectionColor = Colors.Mute;
                news.AppendText(problem);
                return;
            }
            // The fonts stay alive: the RichTextBox keeps them for its later paints.
            Font head = new Font("Segoe UI", 12f, FontStyle.Bold);
            Font date = new Font("Segoe UI", 8.5f);
            Font body = new Font("Segoe UI", 10f);
            foreach (string[] it in items)
            {
                // Setting the selection font and colour before each AppendText gives that
                // formatting to the appended text.
                news.SelectionFont = head;
                news.SelectionColor = Colors.Accent2;
                news.AppendText(it[0] + "\n");
                news.SelectionFont = date;
                news.SelectionColor = Colors.Mute;
                news.AppendText(it[1] + "\n");
                news.SelectionFont = body;
                news.SelectionColor = Colors.Text;
                news.AppendText(it[2] + "\n\n");
            }
            // Moving the caret to 0 scrolls the box back to the first item after all the
            // appending.
            news.SelectionStart = 0;
            news.ScrollToCaret();
        }

        // The gear. Settings lets you change the game folder; an installed
        // game is moved there rather than downloaded again.
        private void OpenSettings()
        {
            using (SettingsForm f = new SettingsForm(this, settings, updater.GameDir))
            {
                f.ShowDialog(this);
                if (f.NewDir != null) MoveGame(f.NewDir);
                else if (f.AutoChanged && settings.AutoUpdate) CheckForNewVersion();
            }
        }

        private void MoveGame(string dir)
        {
            // A move is refused while the updater is writing to the current folder.
            if (busy) { status.Text = "Wait for the download to finish, then change the folder."; return; }

            string problem = null;
            // With nothing installed no files move; only the configured folder changes.
            try { if (updater.Installed()) updater.MoveTo(dir); }
            catch (Exception e) { problem = e.Message; }
            if (problem != null)
            {
                status.ForeColor = Colors.Accent2;
                status.Text = problem;
                return;
            }

            // Settings are saved only after a successful move, then a fresh Updater for the new
            // folder goes through Start again.
            settings.GameDir = dir;
            settings.Save();
            updater = new Updater(opt, dir);
            status.ForeColor = Colors.Dim;
            status.Text = "The game now lives in " + dir + ".";
            Start();
        }

        /// <summary>
        /// Loads the font on demand so the settings dialog can use it; returns null when it is
        /// unavailable.
        /// </summary>
        public static FontFamily PixelFamily()
        {
            LoadPixelFont();
            return pixelFonts != null && pixelFonts.Families.Length > 0 ? pixelFonts.Families[0] : null;
        }

        private static void Open(string url)
        {
            // Any failure to open the link is ignored.
            try { Process.Start(url); } catch (Exception) { }
        }

        /// <summary>
        /// Posts work to the UI thread with BeginInvoke, or runs it directly when already there;
        /// calls after disposal are dropped and BeginInvoke errors are ignored.
        /// </summary>
        private void Ui(MethodInvoker m)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(m); } catch (Exception) { }
            }
            else m();
        }
    }
}
