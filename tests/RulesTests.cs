/*
 * Checks, without any network, how the command line becomes Options and how Settings reads, writes
 * and judges folders. A trailing slash is dropped from the site address, --check brings
 * NoSelfUpdate with it, and a folder placed under an existing file gets a message for the player.
 */
using System;
using System.IO;
using Xunit;

namespace ZalmeLio.Tests
{
    // The rules every job rests on: what the command line says and what the settings file keeps.
    public class RulesTests
    {
        [Fact]
        public void OptionsParse()
        {
            Options o = Options.Parse(new[] { "--site", "http://127.0.0.1:1/zalmelio/", "--check", "--dir", "d" });
            Assert.Equal("http://127.0.0.1:1/zalmelio", o.Site);
            Assert.True(o.Check);
            // Only --check was given, yet NoSelfUpdate comes back true, so the parse sets it from
            // --check.
            Assert.True(o.NoSelfUpdate);
            Assert.Equal("d", o.Dir);
        }

        [Fact]
        public void SettingsLoadAndSave()
        {
            string dir = Stand.Dir();
            string file = Path.Combine(dir, "launcher.json");
            Settings s = Settings.Load(file);
            Assert.False(s.Exists);
            s.GameDir = Path.Combine(dir, "game"); s.AutoUpdate = false; s.Save();
            Settings back = Settings.Load(file);
            Assert.True(back.Exists);
            Assert.Equal(s.GameDir, back.GameDir);
            Assert.False(back.AutoUpdate);

            // An empty game_dir counts as no saved settings, and with no auto-update entry in the
            // file AutoUpdate reads as true.
            File.WriteAllText(file, "{\"game_dir\":\"\"}");
            back = Settings.Load(file);
            Assert.False(back.Exists);
            Assert.True(back.AutoUpdate);
        }

        [Fact]
        public void SettingsFolders()
        {
            string dir = Stand.Dir();
            // A trailing '/' is ignored, and a path already ending in ZalmeLio gets no second
            // ZalmeLio.
            Assert.Equal(Path.Combine(dir, "ZalmeLio"), Settings.ZalmeLioIn(dir + "/"));
            Assert.Equal(Path.Combine(dir, "ZalmeLio"), Settings.ZalmeLioIn(Path.Combine(dir, "ZalmeLio")));
            Assert.Null(Settings.Problem(Path.Combine(dir, "game")));
            string file = Path.Combine(dir, "a-file");
            File.WriteAllText(file, "");
            Assert.Equal("Windows will not let the launcher write there. Pick another folder.", Settings.Problem(Path.Combine(file, "game")));
        }
    }
}
