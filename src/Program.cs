/*
 * Starts the launcher in one of three ways. A "--preview" first argument renders a preview and
 * exits. Any argument beginning with --selftest runs a headless self-test and returns its exit
 * code. Otherwise only one window may run per executable folder, and a named mutex enforces this
 * before the log is opened and MainForm runs. ConsoleHost answers the updater's prompts during
 * self-tests from preset fields and writes its status and progress to the log instead of a window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace CyveRen
{
    internal static class Program
    {
        /// <summary>
        /// Passing -1 attaches to the console of the parent process, so self-test log lines from
        /// this windowed executable can reach the terminal that started it.
        /// </summary>
        [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);

        [STAThread]
        static int Main(string[] argv)
        {
            Net.Init();
            MainForm.DpiAware();
            Args a = new Args(argv);

            // Preview mode returns before the single-instance mutex is taken, so it can run next
            // to a normal instance. The optional third argument defaults to 0.
            if (argv.Length >= 2 && argv[0] == "--preview") { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); MainForm.RenderPreview(argv[1], argv.Length >= 3 ? int.Parse(argv[2]) : 0); return 0; }

            // Every argument is scanned, not only the first, and the prefix match ignores case, so
            // any self-test flag lands here and SelfTest.Run picks the mode.
            foreach (string x in argv)
                if (x.StartsWith("--selftest", StringComparison.OrdinalIgnoreCase))
                {
                    // Console logging is turned on only when attaching succeeds; any exception
                    // from the call is ignored.
                    try { Log.ToConsole = AttachConsole(-1); } catch { }
                    int code;
                    // A crash inside a self-test is logged and turned into exit code 1, so the
                    // caller always gets a code.
                    try { code = SelfTest.Run(a); }
                    catch (Exception e) { Log.W("SELFTEST CRASH " + e); code = 1; }
                    Log.W("EXIT " + code);
                    return code;
                }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string home = AppInfo.ExeDir;
            bool created;
            // The name hashes the lower-cased executable folder, so copies in different folders
            // run side by side while paths differing only in case share one mutex. The "Local\"
            // prefix scopes it to the current session, and created is true only when this call
            // gained ownership.
            Mutex mtx = new Mutex(true, "Local\\SolroTro_" + Md5.Str(home.ToLowerInvariant()), out created);
            try
            {
                // When the wait ends in AbandonedMutexException, the previous owner exited without
                // releasing, but this thread still gets ownership, so that counts as created.
                if (!created && (a.Has("--after-update") || a.Has("--from-admin")))
                {
                    // after an update the old instance is still exiting - wait for it
                    try { created = mtx.WaitOne(15000); } catch (AbandonedMutexException) { created = true; }
                }
                if (!created)
                {
                    MessageBox.Show("ตัวเข้าเกม GALLETOR เปิดอยู่แล้ว", "GALLETOR", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
                }

                string logPath = Path.Combine(home, "launcher_log.txt");
                // ProbeWritable returns null when a test file can be written; any error sends the
                // log to the temp folder instead.
                if (Updater.ProbeWritable(home) != null)
                    logPath = Path.Combine(Path.GetTempPath(), "SolroTro_log.txt");
                Log.Open(logPath, false);
                Log.W("SolroTro " + AppInfo.Version + " in " + home + " (" + Environment.OSVersion + ", " + (Environment.Is64BitProcess ? "64" : "32") + "-bit)");

                // Application.Run blocks until the main form closes. An escaping exception is
                // logged and shown, and the process still exits 0.
                try { Application.Run(new MainForm(a)); }
                catch (Exception e)
                {
                    Log.Error(home, "crash: " + e);
                    MessageBox.Show("ตัวเข้าเกมมีปัญหา: " + e.Message, "GALLETOR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // Releasing throws when this thread does not own the mutex, so the error is
                // swallowed; the finally block disposes the mutex even after the early return.
                try { mtx.ReleaseMutex(); } catch { }
            }
            finally { if (mtx != null) mtx.Dispose(); }
            return 0;
        }
    }

    // updater host for self-test runs (no window)
    internal class ConsoleHost : IUpdateHost
    {
        readonly Stopwatch sw = Stopwatch.StartNew();
        /// <summary>
        /// Starting at -10000 makes the first Progress call always log, since 0 - (-10000) is at
        /// least 3000.
        /// </summary>
        long lastLog = -10000;
        /// <summary>
        /// The answer is compared with "yes" exactly; Patch lower-cases it first.
        /// </summary>
        public string CloseAnswer = "no";
        public bool FreshAnswer = true;
        /// <summary>
        /// 0 turns the time limit off.
        /// </summary>
        public int MaxSeconds = 0;
        public int AskCount = 0;

        public void Status(string text, int kind) { Log.W("STATUS[" + kind + "] " + text); }

        public void Progress(long done, long total, long sess, int active, string checking)
        {
            // Progress is logged at most once every 3 seconds. The rate divides by at least 0.5 s,
            // and the percentage reads 100 when total is 0. For example, a session of 52428800
            // bytes after 10 s logs 5.00 MB/s.
            if (sw.ElapsedMilliseconds - lastLog < 3000) return;
            lastLog = sw.ElapsedMilliseconds;
            double secs = Math.Max(0.5, sw.Elapsed.TotalSeconds);
            Log.W(string.Format("PROGRESS {0:N1}%  {1}/{2} bytes  session {3}  avg {4:N2} MB/s  active {5}{6}",
                total > 0 ? 100.0 * done / total : 100, done, total, sess, sess / secs / 1048576.0, active,
                checking.Length > 0 ? "  checking " + checking : ""));
        }

        public bool AskCloseGame(string names)
        {
            AskCount++;
            Log.W("ASK: เกมเปิดอยู่ ปิดเกมเพื่ออัปเดต? (" + names + ") -> answer " + CloseAnswer);
            return CloseAnswer == "yes";
        }

        public bool ConfirmFresh(string dir, long need, long free)
        {
            Log.W("CONFIRM fresh install into " + dir + ": need " + Updater.Size(need) + ", free " + (free >= 0 ? Updater.Size(free) : "?") + " -> " + (FreshAnswer ? "yes" : "no"));
            return FreshAnswer;
        }

        /// <summary>
        /// Becomes true once MaxSeconds have passed since this host was created, which lets a
        /// self-test stop a long update.
        /// </summary>
        public bool Cancelled { get { return MaxSeconds > 0 && sw.Elapsed.TotalSeconds > MaxSeconds; } }
    }
}
