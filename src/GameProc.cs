/*
 * Finds processes running from the game folder and shuts them down. It matches them by Win32 image
 * path rather than by process name, so only executables under that folder qualify. FindInFolder
 * returns live Process objects that the caller owns. Describe turns them into a name list for
 * messages, and CloseAll asks each one to close, waits, then kills whatever remains.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CyveRen {
    static class GameProc {
        // Limited query access is enough to read the image path.
        const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Returns null when the process cannot be opened, for example a protected or
        /// already-exited process, or when the query fails.
        /// </summary>
        public static string ImagePath(int pid) {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            try {
                var sb = new StringBuilder(1 << 10);
                // The buffer size goes in and the written length comes back, so the string is cut
                // to exactly the returned path.
                int n = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref n) ? sb.ToString(0, n) : null;
            }
            finally { CloseHandle(h); }
        }
        // Every process whose main image lives in the game folder, matched by path,
        // except this launcher itself.
        public static List<Process> FindInFolder(string dir) {
            // The trailing separator stops a sibling folder such as Game2 from matching a folder
            // named Game.
            string d = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string self = AppInfo.ExePath;
            int us = Process.GetCurrentProcess().Id;
            var list = new List<Process>();
            foreach (Process p in Process.GetProcesses()) {
                string img = null;
                // PIDs up to 4 are skipped without a query. The launcher is excluded here by PID
                // and again below by path.
                if (p.Id > 4 && p.Id != us) img = ImagePath(p.Id);
                if (img != null && img.StartsWith(d, StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(img, self, StringComparison.OrdinalIgnoreCase))
                    list.Add(p);
                else p.Dispose();
            }
            // Process objects that were not kept are disposed in the loop; the caller must dispose
            // the returned ones.
            return list;
        }
        public static string Describe(List<Process> ps) {
            var names = new List<string>();
            foreach (Process p in ps) {
                // ProcessName throws for a process that has already exited, so the PID is shown in
                // its place.
                string n; try { n = p.ProcessName + ".exe"; } catch { n = "pid " + p.Id; }
                if (!names.Contains(n)) names.Add(n);
            }
            return string.Join(", ", names.ToArray());
        }
        public static void CloseAll(List<Process> ps, int waitMs) {
            foreach (Process p in ps) { try { if (!p.HasExited) p.CloseMainWindow(); } catch { } }
            var sw = Stopwatch.StartNew();
            // Half of waitMs goes to polite waiting, polled every 100 ms. For example, waitMs 4000
            // waits up to 2 s before killing, and each kill then waits up to another 2 s.
            while (sw.ElapsedMilliseconds < waitMs / 2) {
                bool alive = false;
                foreach (Process p in ps) { try { if (!p.HasExited) alive = true; } catch { } }
                if (!alive) break;
                Thread.Sleep(100);
            }
            foreach (Process p in ps) {   // kill whatever did not close on request
                try { if (!p.HasExited) { Log.W("killing " + p.ProcessName + " pid " + p.Id); p.Kill(); p.WaitForExit(waitMs / 2); } }
                catch (Exception e) { Log.W("could not close pid " + p.Id + ": " + e.Message); }
            }
            Thread.Sleep(500);        // let the files be released
        }
    }
}
