/*
 * Runs the launcher's headless test modes, each picked by a command-line flag. Every mode writes
 * log lines ending in a RESULT line and returns 0 for pass and 1 for fail. Patch drives
 * Updater.Run, with ConsoleHost answering its prompts. NoRange builds a file list from a local
 * folder, serves it through NoRangeServer and then reuses Patch against the loopback address.
 * SelfUpd and AfterUpd form a pair: SelfUpd hands the new executable the flags that make it run
 * AfterUpd into the same log. Login tests argument quoting and registration checks locally before
 * calling the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace CyveRen
{
    internal static class SelfTest
    {
        // ---------- entry point ----------
        public static int Run(Args a)
        {
            // Without --log the log goes next to the executable. A relative --log path is resolved
            // against the current directory.
            string logPath = a.Get("--log") ?? Path.Combine(AppInfo.ExeDir, "selftest.log");
            Log.Open(Path.GetFullPath(logPath), a.Has("--append-log"));
            Log.W("SolroTro " + AppInfo.Version + " self-test: " + String.Join(" ", a.All) + "  (" + (Environment.Is64BitProcess ? "64" : "32") + "-bit, exe " + AppInfo.ExePath + ")");

            // The flags are tested in this order and the first match wins. A bare "--selftest
            // <folder>" runs the patch test only when none of the specific modes is present.
            if (a.Has("--selftest-login")) return Login(a);
            if (a.Has("--selftest-selfupdate")) return SelfUpd(a);
            if (a.Has("--selftest-afterupdate")) return AfterUpd(a);
            if (a.Has("--selftest-gamecheck")) return GameCheck(a.Get("--selftest-gamecheck"));
            if (a.Has("--selftest-runtimes")) return Rt(a);
            if (a.Has("--selftest-norange")) return NoRange(a);
            if (a.Get("--selftest") != null) return Patch(a, a.Get("--selftest"), null);
            Log.W("unknown self-test mode");
            return 1;
        }

        // ---------- patch / update ----------
        static int Patch(Args a, string folder, string urlOverride)
        {
            string dir = Path.GetFullPath(folder);
            // --patch-url takes precedence over the override that NoRange passes in, so giving
            // both sends the test to the --patch-url server.
            Config c = Config.Load(dir, a.Get("--patch-url") ?? urlOverride);
            // The worker count is clamped to 1..12: --parallel 20 gives 12 and --parallel 0 gives
            // 1.
            c.Parallel = Math.Max(1, Math.Min(12, a.GetInt("--parallel", c.Parallel)));
            ConsoleHost host = new ConsoleHost();
            // By default the host refuses to close a running game and accepts a fresh install. The
            // fresh-install answer is true only for "yes" in any case.
            host.CloseAnswer = (a.Get("--answer-close-game") ?? "no").ToLowerInvariant();
            host.FreshAnswer = (a.Get("--answer-fresh") ?? "yes").ToLowerInvariant() == "yes";
            host.MaxSeconds = a.GetInt("--max-seconds", 0);
            // The filter is matched case-insensitively against each relative path from files.txt,
            // so only matching files are checked or downloaded.
            Regex filter = a.Get("--filter") != null ? new Regex(a.Get("--filter"), RegexOptions.IgnoreCase) : null;
            Log.W("patch self-test: dir=" + dir + " url=" + c.PatchUrl + " parallel=" + c.Parallel + " filter=" + (filter != null ? filter.ToString() : "(all)") + " protected=" + Updater.IsProtectedFolder(dir));

            Stopwatch sw = Stopwatch.StartNew();
            UpdateResult res = Updater.Run(c, host, filter);
            double secs = sw.Elapsed.TotalSeconds;
            // The rate divides by at least 0.1 s, so a run that finishes at once does not divide
            // by zero.
            Log.W(string.Format("elapsed {0:N1} s, installed {1} files / {2} bytes ({3:N2} MB/s), close-game asks {4}, range fallbacks {5}",
                secs, res.Updated, res.Bytes, res.Bytes / Math.Max(0.1, secs) / 1048576.0, host.AskCount, res.FallbackCount));
            if (res.Ok)
            {
                // Even after a successful run, the sizes of all listed files are checked again,
                // and a missing or wrong-size file turns the exit code into 1.
                string stale = Updater.QuickCheck(res.Entries);
                Log.W("RESULT: OK files=" + res.Entries.Count + " updated=" + res.Updated + " gameVersion=" + res.GameVersion + " quickcheck=" + (stale != null ? stale : "ok"));
                return stale != null ? 1 : 0;
            }
            Log.W("RESULT: FAIL cat=" + res.Cat + " rel=" + res.Rel + " notWritable=" + res.NotWritable + " cancelled=" + res.Cancelled + " detail=" + res.Detail);
            Log.W("MESSAGE (shown to the player): " + res.Message.Replace("\n", " | "));
            return 1;
        }

        // ---------- login ----------
        static int Login(Args a)
        {
            Config c = Config.Load(AppInfo.ExeDir, a.Get("--patch-url"));
            bool ok = true;

            // 1. quoting test on the exact same string the launcher would use
            string cmd = Api.GameArgs("  user@example.com ", "ab\\c\\");
            // The email is trimmed and quoted. The password's trailing backslash is doubled so it
            // does not escape the closing quote: ab\c\ becomes "ab\c\\", while the inner backslash
            // stays single.
            bool quoteOk = cmd == "-WOUpdatedOk -ifzl " + AppInfo.GameLaunchId + " -login \"user@example.com\" -pwd \"ab\\c\\\\\"";
            Log.W("game args quoting: " + (quoteOk ? "PASS" : "FAIL") + "  " + cmd);
            ok &= quoteOk;

            // 2. register input validation (local, nothing is sent)
            bool vOk = Api.ValidateRegister("bad", "abcdef", "abcdef") == "อีเมลไม่ถูกต้อง"
                && Api.ValidateRegister("a@b.co", "abc de", "abc de") != null
                && Api.ValidateRegister("a@b.co", "abc\"def", "abc\"def") != null
                && Api.ValidateRegister("a@b.co", "abcdef", "abcdeg") == "รหัสผ่านสองช่องไม่ตรงกัน"
                && Api.ValidateRegister("a@b.co", "ab!#~\\9", "ab!#~\\9") == null;
            // Five local cases are checked: a malformed email gets the email message, a space or a
            // double quote in the password is refused, a mismatched confirmation gets its own
            // message, and symbols with a backslash are accepted.
            Log.W("register input validation: " + (vOk ? "PASS" : "FAIL"));
            ok &= vOk;

            // 3. register: an invalid email must be refused by the server (or rate-limited)
            string reg = Api.Register(c, "not-an-email", "abcdef1");
            // Either a refused email or a rate-limit answer counts as a pass, since both show the
            // endpoint rejected the request.
            bool regOk = reg == "ERR_EMAIL" || reg == "ERR_RATE";
            Log.W("register endpoint " + Api.RegisterUrl(c) + " with an invalid email -> " + reg + " -> '" + Api.RegisterMessage(reg, c.Host) + "': " + (regOk ? "PASS" : "FAIL"));
            ok &= regOk;

            // 4. login with a real account
            string email = a.Get("--email"), pwdFile = a.Get("--pwd-file");
            // The real-login part needs both flags; without them the whole test fails even when
            // the earlier steps passed.
            if (email == null || pwdFile == null) { Log.W("no --email/--pwd-file: login skipped -> FAIL"); return 1; }
            // The password comes from a file and is trimmed, so it never appears on the command
            // line.
            string pwd = File.ReadAllText(pwdFile).Trim();
            LoginResult r = Api.Login(c, Api.CleanEmail(email), Api.CleanPwd(pwd));
            string tag = r.Raw.Length >= 4 ? r.Raw.Substring(0, 4) : r.Raw;
            // A pass needs an answer starting "WO_0", a successful request and a positive
            // CustomerID.
            bool loginOk = r.Raw.StartsWith("WO_0") && r.Ok && r.CustomerID > 0;
            Log.W("login " + email + " via " + c.ApiBase + "api_Login.aspx -> answer starts '" + tag + "', CustomerID " + r.CustomerID + ", AccountStatus " + r.AccountStatus + (r.NetError ? ", network error " + r.Error : "") + ": " + (loginOk ? "PASS" : "FAIL"));
            ok &= loginOk;

            // Appending "x" gives a wrong password. It passes when the server answered but gave no
            // customer, that is Ok with CustomerID 0.
            LoginResult bad = Api.Login(c, Api.CleanEmail(email), Api.CleanPwd(pwd) + "x");
            bool badOk = bad.Ok && bad.CustomerID == 0;
            Log.W("login with a wrong password -> CustomerID " + bad.CustomerID + ": " + (badOk ? "PASS" : "FAIL"));
            ok &= badOk;

            // The password is masked in the logged command line.
            Log.W("game would start as: " + AppInfo.GameExe + " " + Api.GameArgs(email, "********"));
            Log.W("RESULT: " + (ok ? "OK" : "FAIL"));
            return ok ? 0 : 1;
        }

        // ---------- self update ----------
        static int SelfUpd(Args a)
        {
            Config c = Config.Load(AppInfo.ExeDir, null);
            string fake = a.Get("--fake-version") ?? AppInfo.Version;
            Log.W("self-update test: exe " + AppInfo.ExePath + " md5 " + Md5.File(AppInfo.ExePath) + ", pretending to be version " + fake + ", url " + c.LauncherUrl);
            // The last argument is the command line for the newly started executable, which makes
            // it run AfterUpd and append to this same log file.
            int r = SelfUpdate.Check(c, fake, a.Has("--force"), "--selftest-afterupdate --append-log --log " + Args.Quote(Log.FilePath ?? "selftest.log"));
            Log.W("RESULT: self-update returned " + r + (r == 1 ? " (new exe started)" : r == 0 ? " (up to date)" : " (failed)"));
            // The test passes when a new executable was started (1), or when the launcher is up to
            // date (0) without a faked version. Faking an old version and getting 0 means no
            // update happened, so it fails.
            return r == 1 || (r == 0 && fake == AppInfo.Version) ? 0 : 1;
        }

        static int AfterUpd(Args a)
        {
            SelfUpdate.CleanupOld();
            string old = AppInfo.ExePath;
            // After cleanup, any file named like the executable followed by something ending in
            // ".old" in its folder counts as a leftover and fails the test.
            bool oldLeft = Directory.GetFiles(Path.GetDirectoryName(old), Path.GetFileName(old) + "*.old").Length > 0;
            Log.W("after update: running " + AppInfo.ExePath + " version " + AppInfo.Version + " md5 " + Md5.File(old) + ", .old left: " + oldLeft);
            Log.W("RESULT: " + (oldLeft ? "FAIL" : "OK"));
            return oldLeft ? 1 : 0;
        }

        // ---------- game process detection ----------
        static int GameCheck(string dir)
        {
            // This mode only reports matching processes and always returns 0.
            List<Process> list = GameProc.FindInFolder(dir);
            foreach (Process p in list) Log.W("running from the folder: " + p.ProcessName + ".exe pid " + p.Id + " " + GameProc.ImagePath(p.Id));
            Log.W("RESULT: FOUND " + list.Count + (list.Count > 0 ? " (" + GameProc.Describe(list) + ")" : ""));
            return 0;
        }

        // ---------- runtimes ----------
        static int Rt(Args a)
        {
            foreach (RtItem it in Runtimes.Missing()) Log.W("missing runtime: " + it.Name + " (" + it.Url + ")");
            string sig = a.Get("--verify");
            // The signature check runs only when --verify names a file.
            if (sig != null) Log.W("Microsoft signature of " + sig + ": " + Authenticode.IsMicrosoftSigned(sig));
            Log.W("RESULT: OK");
            return 0;
        }

        // ---------- no-Range fallback test ----------
        // points the launcher at a local HTTP server that ignores Range headers
        // (always answers 200 with the whole file)
        static int NoRange(Args a)
        {
            string src = Path.GetFullPath(a.Get("--source"));
            Regex filter = a.Get("--filter") != null ? new Regex(a.Get("--filter"), RegexOptions.IgnoreCase) : null;
            // The first line uses the "version|" prefix that the updater reads as the game
            // version.
            StringBuilder txt = new StringBuilder("version|norange-test\r\n");
            int cnt = 0;
            foreach (string p in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                // Paths are made relative to the source folder with forward slashes, matching the
                // files.txt format.
                string rel = p.Substring(src.Length).TrimStart(Path.DirectorySeparatorChar).Replace('\\', '/');
                // Partial, segment, temp, text and log files are left out, so working files such
                // as patch_state.txt are not served as game files.
                if (rel.EndsWith(".part") || rel.EndsWith(".seg") || rel.EndsWith(".tmp") || rel.EndsWith(".txt") || rel.EndsWith(".log")) continue;
                if (filter != null && !filter.IsMatch(rel)) continue;
                // Each line is path|size|MD5, the three fields the updater parses.
                txt.Append(rel + "|" + new FileInfo(p).Length + "|" + Md5.File(p) + "\r\n");
                cnt++;
            }
            NoRangeServer srv = new NoRangeServer(src, Encoding.UTF8.GetBytes(txt.ToString()));
            srv.Start();
            Log.W("no-Range server on 127.0.0.1:" + srv.Port + " serving " + cnt + " files from " + src);
            // The patch test runs against the loopback server unless --patch-url overrides it; the
            // request counters are read after it finishes.
            int or = Patch(a, a.Get("--selftest-norange"), "http://127.0.0.1:" + srv.Port + "/");
            Log.W("server saw " + srv.Requests + " requests, " + srv.RangeRequests + " with a Range header (all answered 200 + the whole file)");
            return or;
        }
    }
}
