/*
 * Provides the HTTP helpers for API calls and downloads, all built on HttpWebRequest through
 * Create. Init sets connection settings for the whole process. Create applies timeouts, no proxy
 * and a certificate callback that falls back to a public-key pin only for TrustedHost, which
 * Config.Load sets. PostForm sends URL-encoded form pairs and unpacks a marked gzip reply, while
 * GetString and DownloadFile read plain responses.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;

namespace CyveRen {
    static class Net {
        // A certificate that fails the normal Windows checks is accepted only for the API host,
        // and only when the SHA-256 of its public key matches one of ApiPins.
        static bool PinOk(System.Security.Cryptography.X509Certificates.X509Certificate cert) {
            try {
                if (cert == null) return false;
                var sha = new System.Security.Cryptography.SHA256CryptoServiceProvider();
                string h;
                // Hashes the bytes that GetPublicKey returns and compares the hex string with each
                // pin, ignoring case; a mismatch is logged with the first 16 hex characters.
                try { h = BitConverter.ToString(sha.ComputeHash(cert.GetPublicKey())).Replace("-", ""); }
                finally { sha.Dispose(); }
                foreach (var pin in ApiPins) {
                    if (string.Equals(pin, h, StringComparison.OrdinalIgnoreCase)) return true;
                }
                Log.W("TLS: the API certificate is not the known one (public key " + h.Substring(0, 16) + "...) - connection refused");
            } catch (Exception ex) { Log.W("TLS pin check: " + ex.Message); }
            return false;
        }

        public static void Init() {
            // Adds TLS 1.2 to whatever protocols are already enabled instead of replacing them.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            // Raises the per-host connection cap so that parallel requests to one server are not
            // queued behind the default limit.
            ServicePointManager.DefaultConnectionLimit = 64;
            ServicePointManager.Expect100Continue = false;
        }

        // The API host name (the host part of ApiBase). The certificate pin below applies to THIS host only.
        public static string TrustedHost = "";
        // SPKI pins accepted for the API TLS certificate.
        static readonly string[] ApiPins = new[] { "946E979456F4F829E1CAAE5EFA66A0C210031F47E3F8ED0327E293FF32C5D44C" };

        public static HttpWebRequest Create(string url, int timeoutMs) {
            var r = (HttpWebRequest)WebRequest.Create(url);
            r.Proxy = null;                             // No proxy: connect directly.
            // Timeout covers the wait for the response, and ReadWriteTimeout covers each read or
            // write on the stream.
            r.Timeout = timeoutMs; r.ReadWriteTimeout = timeoutMs;
            r.KeepAlive = true; r.UserAgent = "SolroTro/" + AppInfo.Version;
            r.ServerCertificateValidationCallback = delegate(object s, System.Security.Cryptography.X509Certificates.X509Certificate cert,
                    System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors e) {
                // A certificate with no policy errors passes for any host; the pin is consulted
                // only as a fallback.
                if (e == SslPolicyErrors.None) return true;
                var req = s as HttpWebRequest;
                // The sender must be the request itself, and while TrustedHost is still empty, no
                // certificate with policy errors is accepted.
                return req != null && TrustedHost.Length > 0 && string.Equals(req.RequestUri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase) && PinOk(cert);
            };
            return r;
        }
        static byte[] ReadAll(Stream s) {
            using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
        }
        public static string GetString(string url, int timeoutMs) {
            var r = Create(url, timeoutMs);
            // GetResponse throws WebException for error status codes, so HTTP failures reach
            // callers as exceptions.
            using (var resp = (HttpWebResponse)r.GetResponse())
            using (var st = resp.GetResponseStream())
                return System.Text.Encoding.UTF8.GetString(ReadAll(st));
        }
        // Form POST; a reply starting with '$1' carries a gzip body after those two bytes.
        public static string PostForm(string url, string[] kv, int timeoutMs) {
            var sb = new System.Text.StringBuilder();
            // Walks the array as key/value pairs, drops an odd final key and sends a null value as
            // empty. Example: {"a b", "x&y"} encodes to a%20b=x%26y.
            for (int i = 0; i + 1 < kv.Length; i += 2) {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(kv[i])).Append('=').Append(Uri.EscapeDataString(kv[i + 1] ?? ""));
            }
            byte[] data = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
            var r = Create(url, timeoutMs);
            r.Method = "POST"; r.ContentType = "application/x-www-form-urlencoded"; r.ContentLength = data.Length;
            using (var st = r.GetRequestStream()) st.Write(data, 0, data.Length);
            byte[] raw;
            using (var resp = (HttpWebResponse)r.GetResponse())
            using (var st = resp.GetResponseStream()) raw = ReadAll(st);
            // The two bytes '$' and '1' mark a gzip body, so the stream is opened past them and
            // the decompressed bytes replace the raw reply.
            if (raw.Length >= 2 && raw[0] == '$' && raw[1] == '1') {
                using (var ms = new MemoryStream(raw, 2, raw.Length - 2))
                using (var gz = new GZipStream(ms, CompressionMode.Decompress)) raw = ReadAll(gz);
            }
            return System.Text.Encoding.UTF8.GetString(raw);
        }
        public static void DownloadFile(string url, string path, int timeoutMs) {
            var r = Create(url, timeoutMs);
            // FileMode.Create truncates any existing file, and FileShare.None keeps other
            // processes from opening it during the copy.
            using (var resp = (HttpWebResponse)r.GetResponse())
            using (var st = resp.GetResponseStream())
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                st.CopyTo(fs, 1 << 18);
        }
    }
}
