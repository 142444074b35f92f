/*
 * Computes MD5 digests as 32-character uppercase hex strings with no separators, for files and for
 * UTF-8 strings.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CyveRen {
    static class Md5 {
        // Opened with full sharing, so a file a running game still holds open can be hashed.
        public static string File(string path) {
            // Uppercase matters because SelfUpdate upper-cases the published digest and compares
            // the two with plain string equality.
            using (var md5 = MD5.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 20))
                return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "");
        }
        public static string Str(string s) {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "");
        }
    }
}
