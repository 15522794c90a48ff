/*
 * Runs the Updater and the built launcher against a local Site whose files are changed during the
 * test, checking what a player would see. The Status callback receives each progress line, so a
 * test can record the lines or alter the site's files at a chosen moment. Each test starts its own
 * Site on a free port and stops it, and later calls that only read the game folder, such as
 * LocalVersion or MoveTo, run without a server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;
using ZalmeLio.Stubs;

namespace ZalmeLio.Tests
{
    // Keeping the game matching the website, moving it, the news, --check and the self-update.
    public class UpdateTests
    {
        [Fact]
        public void RunInstallsThenSkipsThenPrunes()
        {
            Site site = Stand.Site("1.0");
            string game = Stand.Dir();
            List<string> said = new List<string>();
            Updater u = Stand.Updater(site.Url, game);
            u.Status = said.Add;
            u.Run();
            Assert.True(u.Installed());
            Assert.Equal(File.ReadAllBytes(Path.Combine(site.Folder, "data.pak")), File.ReadAllBytes(Path.Combine(game, "data.pak")));
            Assert.Equal("map", File.ReadAllText(Path.Combine(game, "maps", "one.map")));
            Assert.Equal("1.0", u.LocalVersion());
            Assert.Equal("Updated.", said[said.Count - 1]);

            said.Clear();
            // With data.pak gone from the site, the second run removes it locally without
            // downloading anything else, and the run still ends with "Up to date.".
            File.Delete(Path.Combine(site.Folder, "data.pak"));
            u.Run();
            Assert.DoesNotContain(said, s => s.StartsWith("Downloading"));
            Assert.Equal("Up to date.", said[said.Count - 1]);
            Assert.False(File.Exists(Path.Combine(game, "data.pak")));
            site.Stop();
        }

        [Fact]
        public void RunFailures()
        {
            Site site = Stand.Site("1.0");
            string game = Stand.Dir();
            Updater u = Stand.Updater(site.Url, game);
            // The file changes on the website between the manifest and its parts.
            u.Status = delegate(string s)
            {
                // data.pak is 2,500,000 bytes, so Entry lists three parts starting at offsets 0,
                // 1048576 and 2097152. Rewriting it as zeros of the same size after the manifest
                // hashed it makes the downloaded bytes miss that sha256.
                if (s.StartsWith("Downloading data.pak")) File.WriteAllBytes(Path.Combine(site.Folder, "data.pak"), new byte[2500000]);
            };
            Exception e = Assert.Throws<Exception>(() => u.Run());
            Assert.Equal("A download came through damaged (data.pak). Press Retry.", e.Message);
            // Neither data.pak nor any partial data.pak file is left in the game folder after the
            // failure.
            Assert.Empty(Directory.GetFiles(game, "data.pak*"));
            site.Stop();

            // DeadSite takes a port that FreePort has just released and starts no listener on it,
            // so nothing answers there.
            e = Assert.Throws<Exception>(() => Stand.Updater(Stand.DeadSite(), game).Run());
            Assert.Equal("Could not reach the ZalmeLio website.", e.Message);
        }

        [Fact]
        public void MoveTo()
        {
            Site site = Stand.Site("1.0");
            string game = Stand.Dir(), moved = Path.Combine(Stand.Dir(), "ZalmeLio");
            Updater u = Stand.Updater(site.Url, game);
            u.Run();
            // The site is stopped first, so the move relies only on what is already in the game
            // folder.
            site.Stop();
            u.MoveTo(moved);
            Assert.False(File.Exists(Path.Combine(game, "data.pak")));
            Assert.True(File.Exists(Path.Combine(moved, "data.pak")));
            Assert.True(File.Exists(Path.Combine(moved, "maps", "one.map")));
            // LocalVersion still reads 1.0 in the new folder, so the installed record moved with
            // the files.
            Assert.Equal("1.0", Stand.Updater(site.Url, moved).LocalVersion());

            // A hand-written installed.json naming "../evil" must make MoveTo throw, with that
            // path quoted in the message.
            File.WriteAllText(Path.Combine(moved, "installed.json"), "{\"files\":{\"../evil\":{}}}");
            Exception e = Assert.Throws<Exception>(() => Stand.Updater(site.Url, moved).MoveTo(game));
            Assert.Equal("The update lists a file outside the game folder (../evil).", e.Message);
        }

        [Fact]
        public void ReadNews()
        {
            Site site = Stand.Site("1.0");
            string problem;
            List<string[]> items = LauncherForm.ReadNews(site.Url, out problem);
            site.Stop();
            Assert.Null(problem);
            // The news comes from the news.json beside the test binaries, which Site sends
            // unchanged; blank lines between paragraphs are kept.
            Assert.Equal(new[] { "Playtest 3 is live", "2026-12-01", "The new map is in.\n\nZombies now follow sound." }, items[0]);
            Assert.Equal("A short break on Sunday.", items[1][2]);

            LauncherForm.ReadNews(Stand.DeadSite(), out problem);
            Assert.Equal("Could not load the news. Check your internet connection.", problem);
        }

        [Fact]
        public void CheckCommand()
        {
            Site site = Stand.Site("2.1");
            string game = Stand.Dir(), output;
            // Pointing --settings at the temp folder keeps this run's settings in a file of its
            // own.
            string args = " --dir \"" + game + "\" --settings \"" + Path.Combine(game, "s.json") + "\" --check";
            string exe = Path.Combine(Stand.Bin, "VelreTix.exe");
            // Exit code 0 with a RESULT line means success; an unreachable site gives 1 and a
            // FAILED line with the message the Updater throws.
            Assert.Equal(0, Stand.Launcher(exe, "--site " + site.Url + args, out output));
            site.Stop();
            Assert.Contains("News: 2 items, first: Playtest 3 is live", output);
            Assert.Contains("RESULT: version 2.1 in " + game, output);

            Assert.Equal(1, Stand.Launcher(exe, "--site " + Stand.DeadSite() + args, out output));
            Assert.Contains("FAILED: Could not reach the ZalmeLio website.", output);
        }

        [Fact]
        public void SelfUpdate()
        {
            string dir = Stand.Dir(), output;
            string exe = Path.Combine(dir, "VelreTix.exe"), newer = Path.Combine(dir, "newer.exe"), shot = Path.Combine(dir, "shot.png");
            File.Copy(Path.Combine(Stand.Bin, "VelreTix.exe"), exe);
            File.Copy(exe, newer);
            // The appended text gives newer.exe different bytes, and so a different sha256, from
            // the exe that is started.
            File.AppendAllText(newer, "another build");
            Site site = Stand.Site("1.0");
            site.Launcher = newer;
            // --shot makes each launcher window close by itself; only the new launcher lives 4 s to write it.
            Stand.Launcher(exe, "--site " + site.Url + " --dir \"" + Path.Combine(dir, "game") + "\" --settings \"" + Path.Combine(dir, "s.json") + "\" --shot \"" + shot + "\"", out output);
            // Stand.Launcher returns when the first process exits, so the shot is awaited for up
            // to 120 rounds of 500 ms, one minute.
            for (int i = 0; i < 120 && !File.Exists(shot); i++) Thread.Sleep(500);
            site.Stop();
            Assert.True(File.Exists(shot));
            // exe now holds newer's bytes and no .old copy remains beside it.
            Assert.Equal(File.ReadAllBytes(newer), File.ReadAllBytes(exe));
            Assert.False(File.Exists(exe + ".old"));
        }
    }
}
