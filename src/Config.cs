/*
 * Builds the launcher's settings from an optional launcher.ini and a patch URL passed in by the
 * caller, then derives every server URL from them. The launcher.ini in the game folder is read
 * first, and the one beside the launcher is read only when the first is missing. Load also sets
 * Net.TrustedHost, so it must run before any API request that relies on the certificate pin.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CyveRen {
    class Config {
        public string GameDir, PatchUrl, LauncherUrl, ApiBase, Host, IniPath;
        public int    Parallel = 6;
        public string ListUrl, MetaUrl;       // Where to fetch version/file-list.
        public static Config Load(string gameDir, string patchUrlOverride) {
            var c = new Config();
            c.GameDir = Path.GetFullPath(gameDir);
            // Keeps a drive root such as C:\ whole while trimming a trailing backslash from any
            // longer path.
            if (c.GameDir.Length > 3) c.GameDir = c.GameDir.TrimEnd('\\');
            var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ini in new[] { Path.Combine(c.GameDir, "launcher.ini"), Path.Combine(AppInfo.ExeDir, "launcher.ini") }) {
                if (!File.Exists(ini)) continue;
                c.IniPath = ini;
                try {
                    foreach (var raw in File.ReadAllLines(ini)) {
                        string ln = raw.Trim();
                        if (ln.Length == 0 || ln[0] == ';' || ln[0] == '#' || ln[0] == '[') continue;
                        int eq = ln.IndexOf('=');
                        // The first value for a key wins. Lines without '=', or with '=' in the
                        // first column, are ignored, and section headers are skipped, so all
                        // sections share one set of keys.
                        if (eq > 0 && !kv.ContainsKey(ln.Substring(0, eq).Trim()))
                            kv[ln.Substring(0, eq).Trim()] = ln.Substring(eq + 1).Trim();
                    }
                } catch { }
                // Only the first existing file is used, even when reading it threw.
                break;
            }
            string p = patchUrlOverride;
            // The caller's override comes first, then a non-empty patch_url, then the built-in
            // default.
            if (string.IsNullOrEmpty(p) && kv.ContainsKey("patch_url") && kv["patch_url"].Length > 0) p = kv["patch_url"];
            if (string.IsNullOrEmpty(p)) p = AppInfo.DefaultPatchUrl;
            c.PatchUrl = p.TrimEnd('/') + "/";
            // The value is clamped to 1..12, so 20 gives 12 and 0 gives 1; a value that is not a
            // number keeps the default of 6.
            if (kv.ContainsKey("parallel")) { int n; if (int.TryParse(kv["parallel"], out n)) c.Parallel = Math.Max(1, Math.Min(12, n)); }

            // Launcher and API URLs come from launcher.ini when set, otherwise they are derived
            // from the patch host.
            Uri pu = new Uri(c.PatchUrl);
            c.Host = pu.Host;
            c.LauncherUrl = kv.ContainsKey("launcher_url") && kv["launcher_url"].Length > 0
                ? kv["launcher_url"].TrimEnd('/') + "/"
                : new Uri(pu, "../launcher/").ToString();
            c.ApiBase = kv.ContainsKey("api_url") && kv["api_url"].Length > 0
                ? kv["api_url"].TrimEnd('/') + "/"
                : "https://" + c.Host + ":56021/fatz_api/";
            Net.TrustedHost = new Uri(c.ApiBase).Host;   // API cert pin applies to the API host only
            c.ListUrl = c.PatchUrl; c.MetaUrl = c.LauncherUrl;
            // On the default host the version and file lists are fetched through the HTTPS origin.
            if (c.Host == AppInfo.RealHost && !kv.ContainsKey("launcher_url")) {
                c.ListUrl = AppInfo.SecureOrigin + pu.AbsolutePath;
                c.MetaUrl = AppInfo.SecureOrigin + new Uri(c.LauncherUrl).AbsolutePath;
            }
            return c;
        }
    }
}
