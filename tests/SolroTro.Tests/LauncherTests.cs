/*
 * Tests the launcher apart from accounts: the self-update version and checksum guards, removal of
 * leftover exe copies, how Config reads launcher.ini and the default host, finding and closing a
 * game process by folder, the signature check on runtime installers, filtering of the remote UI
 * config, and the preview PNG. The process test copies /bin/sleep, so it needs a Unix-like system.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace CyveRen.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void SelfUpdateSkipsAVersionThatIsNotNewerAndRefusesABadListOrDownload()
        {
            using (var s = new Stand())
            {
                Config c = s.Game();
                // A list line is version, MD5 and size; the same or an older version than the
                // running one returns 0.
                s.Put("patch/launcher/launcher_version.txt", "1.1.7|" + Md5.Str("x") + "|100\n");
                Assert.Equal(0, SelfUpdate.Check(c, "1.1.7", false, ""));
                Assert.Equal(0, SelfUpdate.Check(c, "1.2.0", false, ""));
                s.Put("patch/launcher/launcher_version.txt", "1.1.8|not-an-md5|100\n");
                // A newer version with a malformed MD5 fails the check with -1.
                Assert.Equal(-1, SelfUpdate.Check(c, "1.1.7", false, ""));

                // A newer exe whose MD5 differs from the list is never swapped in.
                string before = Md5.File(AppInfo.ExePath);
                s.Put("patch/launcher/SolroTro.exe", Stand.Random(50));
                // The listed MD5 belongs to other text, so it can't match the 50 random bytes
                // served.
                s.Put("patch/launcher/launcher_version.txt", "9.0.0|" + Md5.Str("x") + "|50\n");
                Assert.Equal(-1, SelfUpdate.Check(c, "1.1.7", false, ""));
                // Neither the running exe nor a staged .new copy may be left changed.
                Assert.Equal(before, Md5.File(AppInfo.ExePath));
                Assert.False(File.Exists(AppInfo.ExePath + ".new"));
            }
        }

        [Fact]
        public void LeftoversOfAnUpdateAreRemovedAfterTheRestart()
        {
            // Creates the leftovers first, including one with a number before .old.
            foreach (string x in new[] { ".old", ".1234.old", ".new" }) File.WriteAllText(AppInfo.ExePath + x, "x");
            SelfUpdate.CleanupOld();
            foreach (string x in new[] { ".old", ".1234.old", ".new" }) Assert.False(File.Exists(AppInfo.ExePath + x));
            Assert.True(File.Exists(AppInfo.ExePath));
        }

        [Fact]
        public void ConfigComesFromLauncherIniOrTheDefaultHost()
        {
            string dir = Stand.Temp();
            // Comments and a section header are tolerated, keys may have spaces around =, and
            // parallel=40 comes back as 12.
            File.WriteAllText(Path.Combine(dir, "launcher.ini"), "; note\n[launcher]\npatch_url = http://127.0.0.1:9/patch/game\nparallel=40\napi_url=http://127.0.0.1:9/api\n");
            Config c = Config.Load(dir, null);
            // Missing trailing slashes are added, and the launcher URL sits beside the game patch
            // folder.
            Assert.Equal("http://127.0.0.1:9/patch/game/", c.PatchUrl);
            Assert.Equal("http://127.0.0.1:9/patch/launcher/", c.LauncherUrl);
            Assert.Equal("http://127.0.0.1:9/api/", c.ApiBase);
            Assert.Equal(12, c.Parallel);
            Assert.Equal(c.PatchUrl, c.ListUrl);
            // A patch URL passed in overrides the one in the ini.
            Assert.Equal("http://127.0.0.1:8/x/", Config.Load(dir, "http://127.0.0.1:8/x").PatchUrl);

            // On the default host the lists come through the HTTPS origin.
            Config d = Config.Load(Stand.Temp(), null);
            Assert.Equal(AppInfo.SecureOrigin + "/patch/game/", d.ListUrl);
            Assert.Equal(AppInfo.SecureOrigin + "/patch/launcher/", d.MetaUrl);
            Assert.Equal("https://" + AppInfo.RealHost + ":56021/fatz_api/", d.ApiBase);
        }

        [Fact]
        public void AGameRunningFromTheFolderIsFoundAndClosed()
        {
            string dir = Stand.Temp(), exe = Path.Combine(dir, "game_sleep");
            // Copied so the running process's image lies inside the temp folder.
            File.Copy("/bin/sleep", exe);
            using (Process p = Process.Start(exe, "30"))
            {
                // Gives the process time to start before the folder is scanned.
                Thread.Sleep(300);
                List<Process> found = GameProc.FindInFolder(dir);
                Assert.Single(found);
                Assert.Equal(p.Id, found[0].Id);
                Assert.Empty(GameProc.FindInFolder(dir.Substring(0, dir.Length - 1)));   // a sibling prefix is another folder
                GameProc.CloseAll(found, 4000);
                // After CloseAll, the process must have exited.
                Assert.True(p.HasExited);
            }
        }

        [Fact]
        public void ARuntimeWithoutAMicrosoftSignatureIsNotInstalled()
        {
            using (var s = new Stand())
            {
                s.Put("rt.exe", Stand.Random(100));
                // Random bytes carry no signature, so Install refuses with the code "signature".
                Assert.Equal("signature", Runtimes.Install(new RtItem { Name = "rt", Url = s.Url("rt.exe"), File = "solrotro_rt_test.exe", Args = "" }));
                string err = Runtimes.Install(new RtItem { Name = "rt", Url = s.Url("missing.exe"), File = "solrotro_rt_test.exe", Args = "" });
                // A missing file reports the HTTP 404 in its error text.
                Assert.Contains("404", err);
            }
        }

        [Fact]
        public void RemoteUiConfigKeepsOnlyValidLinksAndEntries()
        {
            var u = new UiCfg();
            // Defaults captured before Apply, to show that rejected links leave them unchanged.
            string web = u.Web, fanpage = u.Fanpage;
            // Starts with a byte-order mark; the lines hold links from hosts that must be refused,
            // allowed links, a news entry without a link and a tip whose picture key is invalid.
            u.Apply("\uFEFFweb=https://evil.example/\nfanpage=http://www.facebook.com/x\ndiscord=https://discord.gg/abc\nnews=|no topic\n"
                + "tip=T|D|Bad Key!\ntag=\npromo=P|S|https://www.game-site.example/p\ngame2=G|https://evil.example/\n");
            Assert.Equal(web, u.Web);
            Assert.Equal(fanpage, u.Fanpage);
            Assert.Equal("https://discord.gg/abc", u.Discord);
            Assert.Equal(3, u.News.Count);
            Assert.Single(u.Tips);
            // A bad picture key is blanked but the tip is kept.
            Assert.Equal(new[] { "T", "D", "" }, u.Tips[0]);
            // An empty tag keeps the default server tag.
            Assert.Equal("ของแรร์", u.ServerTag);
            Assert.Equal("https://www.game-site.example/p", u.PromoUrl);
            Assert.Equal("G", u.Game2);
            // game2 keeps its name while its refused link is blanked.
            Assert.Equal("", u.Game2Url);
        }

        [Fact]
        public void PreviewWritesAPngOfTheWindowsClientArea()
        {
            string png = Path.Combine(Stand.Temp(), "preview.png");
            MainForm.RenderPreview(png, 3);
            using (Image img = Image.FromFile(png))
            using (var f = new MainForm(null))
                Assert.Equal(f.ClientSize, img.Size);
        }
    }
}
