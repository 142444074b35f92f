/*
 * Wraps the raw command-line array with case-insensitive flag and value lookups, and quotes single
 * values for a new process command line.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CyveRen {
    class Args {
        readonly List<string> a;
        public Args(string[] args) { a = new List<string>(args); }
        public string[] All { get { return a.ToArray(); } }
        public bool Has(string k) { foreach (var x in a) if (string.Equals(x, k, StringComparison.OrdinalIgnoreCase)) return true; return false; }
        /// <summary>
        /// Stops one short of the end so a key must have a value after it; a key given last returns
        /// null, and the first occurrence wins.
        /// </summary>
        public string Get(string k) { for (int i = 0; i < a.Count - 1; i++) if (string.Equals(a[i], k, StringComparison.OrdinalIgnoreCase)) return a[i + 1]; return null; }
        public int GetInt(string k, int def) { int v; var s = Get(k); return (s != null && int.TryParse(s, out v)) ? v : def; }
        // CreateProcess re-reads the quoted command line and treats \" as an escaped
        // quote; a value ending in backslash would then swallow the closing quote.
        // Doubling the trailing backslashes makes the value round-trip through that parser exactly.
        public static string Quote(string s) {
            // Values with no space, tab or quote pass unchanged; an empty string fails the length
            // test and comes back as two quotes. Example: C:\My Dir\ becomes "C:\My Dir\\".
            if (s.Length > 0 && s.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return s;
            return "\"" + Regex.Replace(s.Replace("\"", "\\\""), @"(\\+)$", "$1$1") + "\"";
        }
    }
}
