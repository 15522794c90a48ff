/*
 * Holds the launcher's small dialogs: a shared base and the first-run install and settings
 * windows. SmallForm's helpers each create a control, style it and add it to Controls in one call.
 * Each dialog reports through public fields that the caller reads after ShowDialog: InstallForm
 * fills them only when Install passes validation, and SettingsForm sets NewDir when a picked
 * folder passes Settings.Problem. SettingsForm saves the auto-update choice itself when Done is
 * pressed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;

namespace ZalmeLio
{
    // The plain little windows: setup on first run, and the settings panel.
    class SmallForm : Form
    {
        /// <summary>
        /// May be null, in which case Heading uses a bold system font.
        /// </summary>
        protected readonly FontFamily Pixel;

        public SmallForm(string title, int w, int h, FontFamily pixel)
        {
            Pixel = pixel;
            Text = title;
            ClientSize = new Size(w, h);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Colors.Panel;
            ForeColor = Colors.Text;
            Font = new Font("Segoe UI", 10f);
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); }
            catch (Exception) { }
        }

        /// <summary>
        /// The pixel font is sized at 16 pixels and drawn with compatible (GDI+) rendering, as in
        /// the launcher's title.
        /// </summary>
        protected Label Heading(string text, int x, int y)
        {
            Label l = new Label();
            l.Text = text;
            l.AutoSize = true;
            l.Location = new Point(x, y);
            l.ForeColor = Colors.Accent2;
            l.UseCompatibleTextRendering = true;
            l.Font = Pixel != null
                ? new Font(Pixel, 16f, FontStyle.Regular, GraphicsUnit.Pixel)
                : new Font("Segoe UI", 10f, FontStyle.Bold);
            Controls.Add(l);
            return l;
        }

        protected Label Note(string text, int x, int y, int w, int h, Color c)
        {
            Label l = new Label();
            l.Text = text;
            l.SetBounds(x, y, w, h);
            l.ForeColor = c;
            Controls.Add(l);
            return l;
        }

        protected CheckBox Tick(string text, bool on, int x, int y)
        {
            CheckBox c = new CheckBox();
            c.Text = text;
            c.Checked = on;
            c.AutoSize = true;
            c.Location = new Point(x, y);
            c.ForeColor = Colors.Text;
            c.FlatStyle = FlatStyle.Flat;
            c.FlatAppearance.BorderColor = Colors.Accent;
            c.FlatAppearance.CheckedBackColor = Colors.Accent;
            Controls.Add(c);
            return c;
        }

        /// <summary>
        /// Main buttons use the accent colours and are 40 tall; the others are 32.
        /// </summary>
        protected FlatButton Btn(string text, int x, int y, int w, bool main)
        {
            FlatButton b = new FlatButton(text,
                main ? Colors.Accent : Colors.Panel2,
                main ? Colors.Bg : Colors.Text, main ? 11f : 10f);
            b.SetBounds(x, y, w, main ? 40 : 32);
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Starts at start if it exists, otherwise at its parent, and a bad path just leaves the
        /// default. Returns null when the dialog is cancelled.
        /// </summary>
        protected string Pick(string start)
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                d.Description = "Pick where ZalmeLio should go. A folder called ZalmeLio is made inside it.";
                d.ShowNewFolderButton = true;
                try { d.SelectedPath = Directory.Exists(start) ? start : Path.GetDirectoryName(start); }
                catch (Exception) { }
                // The folder picked is the parent. The returned path is the ZalmeLio folder that
                // Settings.ZalmeLioIn derives inside it.
                return d.ShowDialog(this) == DialogResult.OK ? Settings.ZalmeLioIn(d.SelectedPath) : null;
            }
        }

        /// <summary>
        /// Keeps the last max-3 characters after "...", so the result is exactly max long; a
        /// 60-character path with max 56 keeps its last 53.
        /// </summary>
        public static string Elide(string path, int max)
        {
            return path.Length <= max ? path : "..." + path.Substring(path.Length - max + 3);
        }
    }

    class InstallForm : SmallForm
    {
        /// <summary>
        /// Stays null unless Install succeeds; the three flags default to on and are overwritten
        /// only then.
        /// </summary>
        public string Dir;
        public bool Auto = true;
        public bool Desktop = true, StartMenu = true;
        private readonly TextBox path;
        private readonly Label error;

        public InstallForm(string start, FontFamily pixel) : base("Install ZalmeLio", 560, 400, pixel)
        {
            Heading("INSTALL ZALMELIO", 28, 24);
            Note("Where should ZalmeLio go? The game is about 115 MB and grows as it updates.",
                 28, 58, 500, 22, Colors.Dim);

            Heading("GAME FOLDER", 28, 96);
            path = new TextBox();
            path.SetBounds(28, 124, 380, 28);
            path.Text = start;
            path.BackColor = Colors.Bg;
            path.ForeColor = Colors.Text;
            path.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(path);

            FlatButton change = Btn("Change folder", 418, 122, 114, false);
            change.Click += delegate
            {
                // A cancelled pick leaves the typed path alone.
                string chosen = Pick(path.Text);
                if (chosen != null) path.Text = chosen;
            };

            Heading("UPDATES", 28, 172);
            CheckBox auto = Tick("Update automatically", true, 28, 198);
            Note("Off: the launcher tells you when a new version is out, and Play turns into Update.",
                 48, 222, 480, 40, Colors.Mute);

            Heading("SHORTCUTS", 28, 270);
            CheckBox desk = Tick("Desktop", true, 28, 296);
            CheckBox menu = Tick("Start menu", true, 140, 296);

            error = Note("", 28, 334, 300, 44, Colors.Accent2);

            FlatButton cancel = Btn("Cancel", 340, 338, 90, false);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            FlatButton go = Btn("INSTALL", 440, 334, 92, true);
            go.Click += delegate
            {
                string chosen;
                // GetFullPath turns a relative path into an absolute one and throws on text that
                // cannot be a path.
                try { chosen = Path.GetFullPath(path.Text.Trim()); }
                catch (Exception) { error.Text = "That is not a folder."; return; }
                // A non-null message from Settings.Problem is shown and keeps the dialog open.
                string problem = Settings.Problem(chosen);
                if (problem != null) { error.Text = problem; return; }

                Dir = chosen;
                Auto = auto.Checked;
                Desktop = desk.Checked;
                StartMenu = menu.Checked;
                DialogResult = DialogResult.OK;
                Close();
            };
            // Enter triggers Install.
            AcceptButton = go;
        }
    }

    class SettingsForm : SmallForm
    {
        public string NewDir; // set when the player picks a new folder
        public bool AutoChanged;

        /// <summary>
        /// The heading font comes from the launcher's loader, so this dialog shares its loaded
        /// pixel font.
        /// </summary>
        public SettingsForm(LauncherForm owner, Settings st, string gameDir)
            : base("ZalmeLio settings", 480, 310, LauncherForm.PixelFamily())
        {
            Heading("GAME FILES", 28, 24);
            Label where = Note(Elide(gameDir, 56), 28, 52, 430, 22, Colors.Text);
            FlatButton pick = Btn("Change folder", 28, 80, 130, false);
            pick.Click += delegate
            {
                string chosen = Pick(gameDir);
                // Cancelling, or picking the current folder (case ignored), leaves NewDir unset.
                if (chosen == null || string.Equals(chosen, gameDir, StringComparison.OrdinalIgnoreCase)) return;
                string problem = Settings.Problem(chosen);
                // An error replaces the path text in red, and the previous choice of NewDir is
                // kept.
                if (problem != null) { where.ForeColor = Colors.Accent2; where.Text = problem; return; }
                NewDir = chosen;
                where.ForeColor = Colors.Text;
                where.Text = Elide(chosen, 56) + "   (the game files move there)";
            };
            FlatButton open = Btn("Open folder", 168, 80, 120, false);
            open.Click += delegate
            {
                // The folder path is quoted so that spaces in it reach Explorer as a single
                // argument.
                try { Process.Start("explorer.exe", "\"" + gameDir + "\""); } catch (Exception) { }
            };

            Heading("UPDATES", 28, 136);
            CheckBox auto = Tick("Update automatically", st.AutoUpdate, 28, 162);
            Note("Off: the launcher tells you when a new version is out, and Play turns into Update.",
                 48, 186, 410, 44, Colors.Mute);

            FlatButton done = Btn("DONE", 360, 250, 92, true);
            done.Click += delegate
            {
                // The setting is saved only when Done is pressed and the box was toggled;
                // AutoChanged then tells OpenSettings to run a check.
                if (auto.Checked != st.AutoUpdate)
                {
                    st.AutoUpdate = auto.Checked;
                    st.Save();
                    AutoChanged = true;
                }
                Close();
            };
            AcceptButton = done;
        }
    }
}
