/*
 * Runs Updater.Run end to end against local patch sources and checks both the UpdateResult fields
 * and the files left on disk. A Stand fixture lays out patch files and a list, a Config points a
 * game folder at them, and most runs go through Run with a ConsoleHost. Watch replaces the host
 * when a test must prove a run did no work. Each test builds its own folders and server, so no
 * state is shared.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace CyveRen.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Passes null as the third argument, like every direct Updater.Run call in these tests.
        /// </summary>
        static UpdateResult Run(Config c) { return Updater.Run(c, new ConsoleHost(), null); }

        // Tells whether the update had anything to check or fetch.
        class Watch : IUpdateHost
        {
            public bool Worked;
            public void Status(string text, int kind) { }
            /// <summary>
            /// This is the only member that sets Worked, so Worked stays false when nothing is
            /// reported as checked or fetched.
            /// </summary>
            public void Progress(long done, long total, long session, int active, string checking) { Worked = true; }
            public bool AskCloseGame(string names) { return false; }
            /// <summary>
            /// Always allows the fresh install, so this prompt can never halt the run.
            /// </summary>
            public bool ConfirmFresh(string dir, long need, long free) { return true; }
            public bool Cancelled { get { return false; } }
        }

        [Fact]
        public void FreshFolderIsInstalledInRangedChunksAndTheNextRunTrustsPatchState()
        {
            using (var s = new Stand())
            {
                s.Put("patch/game/a.bin", Stand.Random(1000));
                s.Put("patch/game/data/big.pak", Stand.Random(17 << 20));   // two 16 MiB chunks
                s.List();
                Config c = s.Game();
                UpdateResult r = Run(c);
                Assert.True(r.Ok, r.Message);
                // Both a.bin and big.pak are new in the fresh folder.
                Assert.Equal(2, r.Updated);
                Assert.Equal(0, r.FallbackCount);   // every chunk was answered 206
                string big = Path.Combine(c.GameDir, "data", "big.pak");
                Assert.Equal(Md5.File(Path.Combine(s.Root, "patch", "game", "data", "big.pak")), Md5.File(big));
                // No .part or .part.seg leftover may remain once the file is complete.
                Assert.False(File.Exists(big + ".part") || File.Exists(big + ".part.seg"));

                // Files recorded in patch_state.txt are neither fetched nor hashed again.
                var watch = new Watch();
                r = Updater.Run(c, watch, null);
                Assert.True(r.Ok, r.Message);
                Assert.Equal(0, r.Updated);
                Assert.False(watch.Worked);
            }
        }

        [Fact]
        public void LeftoverPartResumesAsOneStreamFromAServerThatIgnoresRange()
        {
            string src = Stand.Temp(), game = Stand.Temp();
            // The payload is 3 MiB, and its first half, 1,572,864 bytes, is written as
            // world.pak.part to mimic an interrupted download.
            byte[] data = Stand.Random(3 << 20);
            File.WriteAllBytes(Path.Combine(src, "world.pak"), data);
            byte[] half = new byte[data.Length / 2];
            Array.Copy(data, half, half.Length);
            File.WriteAllBytes(Path.Combine(game, "world.pak.part"), half);
            // The list is inline text: a version line, then name|size|md5 lines.
            var srv = new NoRangeServer(src, Encoding.UTF8.GetBytes("version|x\nworld.pak|" + data.Length + "|" + Md5.File(Path.Combine(src, "world.pak")) + "\n"));
            srv.Start();
            UpdateResult r = Run(Config.Load(game, "http://127.0.0.1:" + srv.Port + "/"));
            Assert.True(r.Ok, r.Message);
            Assert.Equal(1, r.FallbackCount);
            // Range requests reached the server, yet one fallback was counted, and the file must
            // still match exactly.
            Assert.True(srv.RangeRequests > 0);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(game, "world.pak")));
        }

        [Fact]
        public void AFileWhoseMd5DiffersFromTheListFailsWithCategoryMd5()
        {
            using (var s = new Stand())
            {
                s.Put("patch/game/a.bin", Stand.Random(1000));
                // The size matches but the MD5 belongs to another string, so the hash check must
                // fail.
                s.Put("patch/game/files.txt", "version|1\na.bin|1000|" + Md5.Str("other") + "\n");
                Config c = s.Game();
                UpdateResult r = Run(c);
                Assert.False(r.Ok);
                Assert.Equal("MD5", r.Cat);
                Assert.Equal("a.bin", r.Rel);
                // A file that fails its check is not left under its final name.
                Assert.False(File.Exists(Path.Combine(c.GameDir, "a.bin")));
            }
        }

        [Fact]
        public void NoServerAndAnEmptyListFail()
        {
            // With no server on that port, fetching the list fails with category NET.
            UpdateResult r = Run(Stand.Game(Stand.FreePort()));
            Assert.False(r.Ok);
            Assert.Equal("NET", r.Cat);
            Assert.StartsWith("ติดต่อเซิร์ฟแพตช์ไม่ได้ (127.0.0.1)", r.Message);

            using (var s = new Stand())
            {
                // Neither the malformed line nor the ../ path yields an entry, so the list counts
                // as empty.
                s.Put("patch/game/files.txt", "version|1\nbad line\n../up.bin|1|" + Md5.Str("") + "\n");
                r = Run(s.Game());
                Assert.False(r.Ok);
                Assert.Equal("empty file list", r.Detail);
            }
        }
    }
}
