/*
 * Brings a game folder in line with the server's files.txt. Run wraps RunInner and turns any
 * exception into a failed UpdateResult with a category and a message. RunInner checks that the
 * folder is writable, fetches the list with retries and drops malformed entries. It then skips
 * files that patch_state.txt records as already verified, checks disk space and hands the rest to
 * PatchEngine. The engine's per-file callback saves state as it goes, so an interrupted run
 * resumes, and a final size pass catches files that disappeared. patch_state.txt persists across
 * runs, and LastEntries keeps the latest parsed list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;

namespace CyveRen
{
    internal static class Updater
    {
        /// <summary>
        /// SaveState takes this lock, so state writes from any thread happen one at a time.
        /// </summary>
        static readonly object stateLock = new object();
        /// <summary>
        /// Set on every successful parse. Each entry holds the relative path, size text, upper-case
        /// MD5 and full local path.
        /// </summary>
        public static List<string[]> LastEntries;

        // ---------- folder checks ----------
        public static string ProbeWritable(string dir)
        {
            // Including the process id in the file name keeps two processes probing the same
            // folder apart. The method returns null when writable and the inner error message
            // otherwise.
            string f = Path.Combine(dir, ".selrozo_write_test_" + Process.GetCurrentProcess().Id + ".tmp");
            try { File.WriteAllText(f, "x"); File.Delete(f); return null; }
            catch (Exception e) { return Err.Inner(e); }
        }

        public static bool IsProtectedFolder(string dir)
        {
            // A trailing backslash is added on both sides so that C:\Program Files2 is not taken
            // as inside C:\Program Files.
            string full = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
            foreach (Environment.SpecialFolder sf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows })
            {
                string b = Environment.GetFolderPath(sf);
                if (b.Length > 0 && full.StartsWith(b.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static long FreeBytes(string dir)
        {
            // Returns -1 when the drive cannot be queried; callers treat a negative value as
            // unknown.
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace; } catch { return -1; }
        }

        public static string Size(long b)
        {
            // Sizes below 1 GiB show in MB with one decimal. For example, 1610612736 bytes shows
            // as 1.50 GB.
            return b < 1024L * 1024 * 1024 ? string.Format("{0:N1} MB", b / 1048576.0) : string.Format("{0:N2} GB", b / 1073741824.0);
        }

        // ---------- patch_state.txt ----------
        static Dictionary<string, string[]> LoadState(string file)
        {
            Dictionary<string, string[]> d = new Dictionary<string, string[]>();
            // Each line is path|size|write-ticks|MD5. Lines without exactly four fields are
            // skipped, a later line for the same path wins, and a read error leaves whatever was
            // loaded so far.
            try { if (File.Exists(file)) foreach (string line in File.ReadAllLines(file)) { string[] f = line.Split('|'); if (f.Length == 4) d[f[0]] = f; } }
            catch { }
            return d;
        }

        static void SaveState(string file, Dictionary<string, string[]> st)
        {
            lock (stateLock)
            {
                List<string> lines = new List<string>();
                foreach (string[] f in st.Values) lines.Add(string.Join("|", f));
                try
                {
                    // The state is written to a temp file first and then swapped in. If
                    // File.Replace fails, the temp file is copied over instead. Errors are only
                    // logged, so a failed state write never stops the update.
                    string tmp = file + ".tmp";
                    File.WriteAllLines(tmp, lines.ToArray());
                    if (File.Exists(file)) { try { File.Replace(tmp, file, null); } catch { File.Copy(tmp, file, true); File.Delete(tmp); } }
                    else File.Move(tmp, file);
                }
                catch (Exception e) { Log.W("save patch_state.txt: " + Err.Inner(e)); }
            }
        }

        // ---------- the update ----------
        public static UpdateResult Run(Config c, IUpdateHost host, Regex filter)
        {
            UpdateResult r = new UpdateResult();
            string gameDir = c.GameDir;
            // RunInner fills the same r, so counts such as Updated and Bytes set before an
            // exception survive into the failed result.
            try { return RunInner(c, host, filter, r); }
            catch (Exception e)
            {
                r.Ok = false; r.Cat = Err.Classify(e); r.Detail = e.ToString();
                r.Message = "อัปเดตไม่สำเร็จ: " + Err.Thai(r.Cat);
                Log.Error(gameDir, "update: " + e);
                return r;
            }
        }

        static UpdateResult RunInner(Config c, IUpdateHost host, Regex filter, UpdateResult r)
        {
            string gameDir = c.GameDir;
            Log.W("update: dir=" + gameDir + " patch_url=" + c.PatchUrl + " parallel=" + c.Parallel);

            // Errors creating the folder are ignored; ProbeWritable then reports the actual
            // problem.
            try { Directory.CreateDirectory(gameDir); } catch { }
            string w = ProbeWritable(gameDir);
            if (w != null)
            {
                r.NotWritable = true; r.Cat = "PERM"; r.Detail = w;
                r.Message = "โฟลเดอร์เกมเขียนไฟล์ไม่ได้:\n" + gameDir +
                    "\n\nให้ย้ายโฟลเดอร์เกมไปไว้ที่อื่น เช่น C:\\GALLETOR_Game หรือ D:\\GALLETOR_Game (ห้ามอยู่ใน Program Files) หรือเปิดตัวเข้าเกมแบบ Administrator";
                Log.Error(gameDir, "game folder not writable: " + gameDir + " : " + w);
                return r;
            }

            // the list (the current UTC ticks serve as a cache buster)
            host.Status("กำลังตรวจสอบไฟล์เกมกับเซิร์ฟ...", 0);
            string txt = null;
            string last = "";
            // The list is tried up to three times. Between tries the code waits about 2 s in 100
            // ms steps, polling Cancelled, and it does not wait after the third try.
            for (int attempt = 1; attempt <= 3 && txt == null; attempt++)
            {
                try { txt = Net.GetString(c.ListUrl + "files.txt?t=" + DateTime.UtcNow.Ticks, 30000); }
                catch (Exception e)
                {
                    last = Err.Inner(e);
                    host.Status("ต่อเซิร์ฟแพตช์ไม่ได้ ลองใหม่ " + attempt + "/3 ...", 2);
                    if (attempt < 3) for (int i = 0; i < 20 && !host.Cancelled; i++) Thread.Sleep(100);
                }
                // Cancellation is checked after every try, including a successful one, so a cancel
                // at this point still returns before parsing.
                if (host.Cancelled) { r.Cancelled = true; return r; }
            }
            if (txt == null)
            {
                r.Cat = "NET"; r.Detail = last;
                r.Message = "ติดต่อเซิร์ฟแพตช์ไม่ได้ (" + c.Host + "): " + Err.Short(last, 70);
                Log.Error(gameDir, "GET " + c.ListUrl + "files.txt : " + last);
                return r;
            }

            // parse
            List<string[]> entries = new List<string[]>();
            string self = AppInfo.ExePath;
            foreach (string line in txt.Split('\n'))
            {
                string L = line.TrimEnd('\r');
                // The version line is not a file entry; a later version line overwrites an earlier
                // one.
                if (L.StartsWith("version|")) { r.GameVersion = L.Substring(8).Trim(); continue; }
                string[] f = L.Split('|');
                if (f.Length != 3) continue;
                string rel = f[0];
                // Entries that are empty, contain "..", start with a slash or contain a colon are
                // dropped, so Path.Combine below only gets relative paths.
                if (rel.Length == 0 || rel.Contains("..") || rel.StartsWith("/") || rel.StartsWith("\\") || rel.Contains(":")) continue;
                long sz; if (!long.TryParse(f[1], out sz) || sz < 0) continue;
                // The MD5 must be exactly 32 hex digits. It is stored upper-cased so it matches
                // the value saved in patch_state.txt.
                if (!Regex.IsMatch(f[2], "^[0-9A-Fa-f]{32}$")) continue;
                if (filter != null && !filter.IsMatch(rel)) continue;
                string local = Path.Combine(gameDir, rel.Replace('/', '\\'));
                if (String.Equals(Path.GetFullPath(local), self, StringComparison.OrdinalIgnoreCase)) continue; // never the launcher itself
                entries.Add(new string[] { rel, f[1], f[2].ToUpperInvariant(), local });
            }
            // A filter that matches nothing also ends here and is reported as a network failure.
            if (entries.Count == 0)
            {
                r.Cat = "NET"; r.Detail = "empty file list";
                r.Message = "รายการไฟล์จากเซิร์ฟแพตช์ว่างเปล่า ลองใหม่ภายหลัง";
                Log.Error(gameDir, "files.txt from " + c.PatchUrl + " has no usable entries");
                return r;
            }
            r.Entries = entries;
            LastEntries = entries;

            // state: only files that still need to move go on the queue
            string stateFile = Path.Combine(gameDir, "patch_state.txt");
            Dictionary<string, string[]> state = LoadState(stateFile);
            List<PatchItem> todo = new List<PatchItem>();
            long bytesTodo = 0, need = 0;
            foreach (string[] f in entries)
            {
                long sz = long.Parse(f[1]);
                FileInfo fi = new FileInfo(f[3]);
                string[] st;
                // A file is skipped only when size, state size, last-write ticks and MD5 all match
                // the saved state. Touching the file changes its ticks and forces a new check.
                if (fi.Exists && fi.Length == sz && state.TryGetValue(f[0], out st) && st[1] == sz.ToString() && st[2] == fi.LastWriteTimeUtc.Ticks.ToString() && st[3] == f[2])
                    continue; // verified last time and untouched since
                PatchItem item = new PatchItem();
                item.Rel = f[0]; item.Local = f[3]; item.Size = sz; item.Md5 = f[2];
                // A file that exists at the right size only needs its MD5 checked and adds no disk
                // need. Otherwise the need is the size minus any existing .part: a 100 MB file
                // with a 40 MB .part needs 60 MB.
                item.Verify = fi.Exists && fi.Length == sz;
                todo.Add(item); bytesTodo += sz;
                if (!item.Verify)
                {
                    long have = 0;
                    try { FileInfo pt = new FileInfo(f[3] + ".part"); if (pt.Exists && pt.Length <= sz) have = pt.Length; } catch { }
                    need += sz - have;
                }
            }
            Log.W("files.txt version " + r.GameVersion + ": " + entries.Count + " files, " + todo.Count + " to check/download (" + bytesTodo + " bytes, " + need + " bytes of new disk space)");
            // With nothing queued, the state is still rewritten and the run succeeds without
            // contacting the file server again.
            if (todo.Count == 0) { SaveState(stateFile, state); r.Ok = true; return r; }

            // disk-space check (plus a confirmation on a fresh install)
            long freeB = FreeBytes(gameDir);
            bool fresh = !File.Exists(Path.Combine(gameDir, AppInfo.GameExe));
            // The confirmation is asked only when the game executable is missing and more than 50
            // MiB is needed; a refusal counts as cancelled.
            if (fresh && need > 50L * 1024 * 1024 && !host.ConfirmFresh(gameDir, need, freeB))
                { r.Cancelled = true; r.Message = "ยกเลิกการติดตั้งเกม"; return r; }
            // The check keeps 300 MiB of headroom: needing 1 GiB with 1.2 GiB free fails, because
            // 1324 MiB is more than about 1229 MiB. An unknown free size skips the check.
            if (freeB >= 0 && need + 300L * 1024 * 1024 > freeB)
            {
                r.Cat = "DISK"; r.Detail = "need " + need + " bytes, free " + freeB;
                r.Message = "พื้นที่ดิสก์ไม่พอ: ต้องใช้อีก " + Size(need) + " แต่ไดรฟ์ " + Path.GetPathRoot(gameDir) + " ว่าง " + Size(freeB) + "\nลบไฟล์ให้มีที่ว่าง หรือย้ายโฟลเดอร์เกมไปไดรฟ์อื่น";
                Log.Error(gameDir, "not enough disk space: " + r.Detail);
                return r;
            }

            host.Status("กำลังเตรียมโหลด " + todo.Count + " ไฟล์ ...", 0);
            PatchEngine eng = new PatchEngine();
            eng.BaseUrl = c.PatchUrl; eng.GameDir = gameDir; eng.Parallel = c.Parallel; eng.Host = host;
            // each finished file is saved in patch_state.txt right away, so
            // cancelling or restarting picks up again where it stopped
            eng.OnFile = delegate(PatchItem it)
            {
                // The length and write ticks are read from disk after the engine finishes, so they
                // match what the skip test compares on the next run. Only installed files add to
                // Updated and Bytes, so files that merely passed verification are not counted.
                FileInfo fi2 = new FileInfo(it.Local);
                state[it.Rel] = new string[] { it.Rel, fi2.Length.ToString(), fi2.LastWriteTimeUtc.Ticks.ToString(), it.Md5 };
                SaveState(stateFile, state);
                if (it.Installed) { r.Updated++; r.Bytes += it.Size; }
            };
            // Run returns false when any file failed; the state is saved again afterwards either
            // way.
            bool done = eng.Run(todo);
            r.FallbackCount = eng.FallbackCount;
            SaveState(stateFile, state);

            // A user cancel is reported before any failures.
            if (eng.UserCancelled) { r.Cancelled = true; r.Message = "หยุดอัปเดตแล้ว (เปิดใหม่เพื่อโหลดต่อ)"; return r; }
            if (!done)
            {
                foreach (PatchFailure fl in eng.Failures)
                    Log.Error(gameDir, "FAIL " + fl.Rel + " [" + fl.Cat + "] " + fl.Detail);
                // The first failure is shown, and the rest are only counted. With no recorded
                // failure the category falls back to "OTHER".
                PatchFailure f0 = eng.Failures.Count > 0 ? eng.Failures[0] : new PatchFailure();
                r.Cat = f0.Cat ?? "OTHER"; r.Rel = f0.Rel ?? ""; r.Detail = f0.Detail ?? "";
                r.Message = "โหลดไม่สำเร็จ: " + r.Rel + "\nสาเหตุ: " + Err.Thai(r.Cat) +
                    (eng.Failures.Count > 1 ? "\n(และอีก " + (eng.Failures.Count - 1) + " ไฟล์)" : "");
                return r;
            }
            if (r.Updated > 0)
                Thread.Sleep(1500); // let antivirus scanners release before the final size pass
            // Sizes of all entries are checked, not only the queued ones. A missing file is
            // removed from the state, so the next run queues it again.
            string stale = QuickCheck(entries);
            if (stale != null)
            {
                state.Remove(stale); SaveState(stateFile, state);
                r.Cat = "AV"; r.Rel = stale;
                r.Detail = stale + " missing or wrong size after the update";
                r.Message = "ไฟล์หายไปหลังอัปเดต: " + stale + "\nสาเหตุ: " + Err.Thai("AV");
                Log.Error(gameDir, r.Detail);
                return r;
            }
            r.Ok = true;
            Log.W("update OK: " + r.Updated + " files (" + r.Bytes + " bytes) installed");
            return r;
        }

        // size pass only - used after an install to spot a file the AV removed
        public static string QuickCheck(List<string[]> entries)
        {
            // Returns the first relative path whose file is missing or has the wrong size, or null
            // when all match. Only sizes are compared, never MD5.
            foreach (string[] f in entries)
            {
                FileInfo fi = new FileInfo(f[3]);
                if (!fi.Exists || fi.Length != long.Parse(f[1])) return f[0];
            }
            return null;
        }
    }
}
