/*
 * Drives the launcher's forms directly, finding controls by type and text and clicking them with
 * PerformClick. Downloads and news arrive through the message loop, so Pump calls
 * Application.DoEvents until a condition holds. Dialog results are read from the form's public
 * fields after a click, and SettingsForm is checked through the file it saves.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZalmeLio.Stubs;

namespace ZalmeLio.Tests
{
    // The launcher window and its dialogs, shown under Xvfb and pumped on the test's own thread.
    public class WindowTests
    {
        /// <summary>
        /// Searches only the direct children of parent, not controls nested inside panels, and
        /// returns null when nothing matches.
        /// </summary>
        static T Find<T>(Control parent, Func<T, bool> which) where T : Control
        {
            return parent.Controls.OfType<T>().FirstOrDefault(which);
        }

        static void Pump(Func<bool> until)
        {
            // Up to 600 rounds of 50 ms, about 30 seconds; the Assert that follows checks once
            // more, so a timeout fails here rather than further down.
            for (int i = 0; i < 600 && !until(); i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.True(until());
        }

        static LauncherForm Launcher(Site site, string game, Settings st, params string[] more)
        {
            // Extra arguments come after --site and --dir, which lets a test add flags such as
            // --admin.
            LauncherForm f = new LauncherForm(Options.Parse(new[] { "--site", site.Url, "--dir", game }.Concat(more).ToArray()), st);
            f.Show();
            return f;
        }

        [Fact]
        public void LauncherShowsNewsAndPlays()
        {
            Site site = Stand.Site("1.0");
            string game = Stand.Dir();
            LauncherForm f = Launcher(site, game, Settings.Load(Path.Combine(game, "s.json")), "--admin");
            Button play = Find<Button>(f, b => b.Text == "PLAY");
            // Waits for two results together: an enabled PLAY button and the news text in a
            // RichTextBox.
            Pump(() => play.Enabled && Find<RichTextBox>(f, n => n.Text.Contains("Playtest 3 is live")) != null);
            Assert.NotNull(Find<Label>(f, l => l.Text == "Ready. Updated."));
            Assert.Equal("ZalmeLio Admin", f.Text);
            site.Stop();

            string played = Path.Combine(game, "played.txt");
            play.PerformClick();
            Pump(() => File.Exists(played));
            Assert.True(f.IsDisposed);
            // The game in the folder writes its arguments and working folder, showing that it was
            // started with "-- --admin" inside the game folder; by then the form has been
            // disposed.
            Assert.Equal("-- --admin\n" + game + "\n", File.ReadAllText(played));
        }

        [Fact]
        public void UpdatesOffShowsNewVersion()
        {
            Site site = Stand.Site("0.9");
            string game = Stand.Dir();
            Stand.Updater(site.Url, game).Run();
            // Raising the site's version after 0.9 was installed makes the site newer than the
            // local copy without changing any file.
            site.Version = "1.0";
            Settings st = Settings.Load(Path.Combine(game, "s.json"));
            st.AutoUpdate = false;
            // With AutoUpdate off, the form only announces 1.0 and leaves the installed 0.9 in
            // place, as the last assert shows.
            LauncherForm f = Launcher(site, game, st);
            Pump(() => Find<Label>(f, l => l.Text == "A new version is out (1.0). Press Update to get it.") != null);
            site.Stop();
            Assert.NotNull(Find<Button>(f, b => b.Text == "UPDATE" && b.Enabled));
            Assert.True(Find<Button>(f, b => b.Text == "Play this version").Visible);
            Assert.Equal("0.9", Stand.Updater(site.Url, game).LocalVersion());
            f.Close();
        }

        [Fact]
        public void InstallDialog()
        {
            string dir = Stand.Dir(), blocker = Path.Combine(dir, "a-file");
            File.WriteAllText(blocker, "");
            // The proposed folder lies under a plain file, which Settings.Problem rejects, so
            // INSTALL shows the message and Dir stays null.
            InstallForm f = new InstallForm(Path.Combine(blocker, "ZalmeLio"), null);
            f.Show();
            Find<Button>(f, b => b.Text == "INSTALL").PerformClick();
            Assert.NotNull(Find<Label>(f, l => l.Text == "Windows will not let the launcher write there. Pick another folder."));
            Assert.Null(f.Dir);

            // Putting a writable folder in the first TextBox found lets INSTALL close the dialog
            // with OK, with all three options on by default.
            Find<TextBox>(f, t => true).Text = Path.Combine(dir, "ZalmeLio");
            Find<Button>(f, b => b.Text == "INSTALL").PerformClick();
            Assert.Equal(DialogResult.OK, f.DialogResult);
            Assert.Equal(Path.Combine(dir, "ZalmeLio"), f.Dir);
            Assert.True(f.Auto && f.Desktop && f.StartMenu);
        }

        [Fact]
        public void SettingsDialogSavesAutoUpdate()
        {
            string dir = Stand.Dir(), file = Path.Combine(dir, "s.json");
            Settings st = Settings.Load(file);
            st.GameDir = dir;
            st.Save();
            // The parent LauncherForm is built with no arguments and never shown; DONE must write
            // the unchecked box to the file and report the change through AutoChanged.
            SettingsForm f = new SettingsForm(new LauncherForm(Options.Parse(new string[0]), st), st, dir);
            f.Show();
            Find<CheckBox>(f, c => c.Text == "Update automatically").Checked = false;
            Find<Button>(f, b => b.Text == "DONE").PerformClick();
            Assert.True(f.AutoChanged);
            Assert.False(Settings.Load(file).AutoUpdate);
        }
    }
}
