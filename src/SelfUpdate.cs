/*
 * Replaces the running launcher with a newer published build and restarts it, then removes the
 * leftover files on a later start. Check reads a version line from MetaUrl, downloads the exe from
 * LauncherUrl into a .new file and checks its size and MD5. It then renames the running exe to
 * .old and moves the new one into its place. CleanupOld later deletes those .old and .new files
 * once no process holds them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace CyveRen {
    // The launcher updates itself: the server publishes launcher_version.txt as 'version|MD5|size'
    // beside SolroTro.exe. If the version is newer and the MD5 differs, we download the new exe,
    // verify it, swap it in (a running exe can be renamed) and restart.
    static class SelfUpdate {
        // Remove .old/.new leftovers from a previous update.
        public static void CleanupOld() {
            string me = AppInfo.ExePath, dir = Path.GetDirectoryName(me), name = Path.GetFileName(me);
            // Makes up to 15 passes 300 ms apart, about 4.5 s in all, before leaving still-busy
            // files for a later start.
            for (int i = 0; i < 15; i++) {        // the old exe or an AV may still hold the file: retry
                bool busy = false;
                var old = new System.Collections.Generic.List<string>();
                // The pattern also matches tick-stamped names of the form name.<ticks>.old, which
                // are made when a plain .old file could not be deleted.
                try { old.AddRange(Directory.GetFiles(dir, name + "*.old")); if (File.Exists(me + ".new")) old.Add(me + ".new"); }
                catch { return; }
                foreach (string f in old) {
                    try { File.Delete(f); Log.W("self-update: removed " + Path.GetFileName(f)); }
                    catch { busy = true; }
                }
                if (!busy) return;
                System.Threading.Thread.Sleep(300);
            }
        }
        // -> 1 = a new version was installed and we just restarted (the caller must exit).
        //    0 = we are up to date. -1 = could not check/update (not fatal: we run this version).
        public static int Check(Config c, string myVersion, bool force, string restartArgs) {
            // The tick count makes each URL unique, so no cache can serve an old copy of the
            // version file.
            string url = c.MetaUrl + "launcher_version.txt?t=" + DateTime.UtcNow.Ticks;
            string txt, line;
            try {
                txt = Net.GetString(url, 10000);
                line = "";
                // Only the first non-blank line is used, and later lines are ignored.
                foreach (string raw in txt.Split('\n')) { if (raw.Trim().Length > 0) { line = raw.Trim(); break; } }
                string[] f = line.Split('|');
                if (f.Length < 2 || !Regex.IsMatch(f[1].Trim(), "^[0-9A-Fa-f]{32}$")) {
                    Log.W("self-update: bad launcher_version.txt: " + Err.Short(line, 80));
                    return -1;
                }
                string ver = f[0].Trim(), md5 = f[1].Trim().ToUpperInvariant();
                // Size stays -1 when the third field is absent, which skips the size check below.
                long size = -1; if (f.Length > 2) long.TryParse(f[2].Trim(), out size);
                Log.W("self-update: this " + myVersion + ", server " + ver);
                if (ver == myVersion && !force) return 0;
                // Never downgrade: only move FORWARD. -force bypasses this.
                System.Version sv, mv;
                // System.Version compares numerically, so server 1.1.10 beats 1.1.7 even though it
                // would not as a string. A version that does not parse counts as not newer.
                if (!force && (!System.Version.TryParse(ver, out sv) || !System.Version.TryParse(myVersion, out mv) || sv <= mv)) {
                    Log.W("self-update: server version is not newer - skipped"); return 0;
                }
                string me = AppInfo.ExePath;
                // A newer version number is still skipped when the running exe already has the
                // published digest.
                if (!force && Md5.File(me) == md5) return 0;
                string tmp = me + ".new";
                Exception last = null;
                // Makes three attempts with pauses of 1, 2 and 3 s after failures, and each
                // attempt overwrites the .new file.
                for (int i = 1; i <= 3; i++) {
                    try {
                        Net.DownloadFile(c.LauncherUrl + "SolroTro.exe", tmp, 30000);
                        long got = new FileInfo(tmp).Length;
                        if (size >= 0 && got != size) throw new IOException("size " + got + " != " + size);
                        string h = Md5.File(tmp);
                        if (h != md5) throw new IOException("md5 " + h + " != " + md5);
                        last = null; break;
                    }
                    catch (Exception e) { last = e; Thread.Sleep(1000 * i); }
                }
                if (last != null) {
                    Log.Error(c.GameDir, "self-update download failed: " + Err.Inner(last));
                    try { File.Delete(tmp); } catch { }
                    return -1;
                }
                string old = me + ".old";
                // When a stale .old file cannot be deleted, a tick-stamped name is used instead,
                // so the rename below cannot collide with it.
                if (File.Exists(old)) { try { File.Delete(old); } catch { old = me + "." + DateTime.Now.Ticks + ".old"; } }
                File.Move(me, old);                    // Windows allows rename of a running exe.
                try { File.Move(tmp, me); }
                catch (Exception e) {
                    // Puts the original exe back under its own name so the next start still finds
                    // a launcher.
                    try { File.Move(old, me); } catch { }
                    Log.Error(c.GameDir, "self-update: could not put the new exe in place: " + Err.Inner(e));
                    return -1;
                }
                Log.W("self-update: " + myVersion + " -> " + ver + ", restarting");
                // The new process starts while this one is still running, with restartArgs and the
                // exe's folder as its working directory.
                var psi = new ProcessStartInfo(me, restartArgs);
                psi.WorkingDirectory = Path.GetDirectoryName(me);
                psi.UseShellExecute = false;
                Process.Start(psi);
                return 1;
            }
            catch (Exception e) { Log.W("self-update: " + url + " : " + Err.Inner(e)); return -1; }
        }
    }
}
