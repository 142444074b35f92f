/*
 * Talks to the account API: it logs in, parses the login answer, looks up device bans, signs up
 * new accounts and turns the results into Thai messages. Every request goes through Net.PostForm
 * to a path under Config.ApiBase. Failures are caught and turned into a flag, an error text or the
 * word NET instead of an exception. GameArgs builds the game's command line from the same email
 * and password.
 */
using System;
using System.Text.RegularExpressions;

namespace CyveRen {
    class LoginResult {
        public bool NetError;                 // POST /api_Login.aspx failed (DNS / TCP / timeout / pin).
        public bool Ok;
        /// <summary>
        /// CustomerID stays -1 unless an answer parses.
        /// </summary>
        public int  SessionID, AccountStatus, CustomerID = -1;
        public int  MinutesLeft;              // 4th answer field: minutes left of a suspension.
        public bool IpLocked;                 // Optional 5th answer field: "1" = account locked to an IP.
        public string Raw = "", Error = "";
    }
    static class Api {
        /// <summary>
        /// Accepts a dotted domain that ends in a label of at least two letters; ValidateRegister
        /// also caps the whole address at 128 characters.
        /// </summary>
        static readonly Regex EmailRx = new Regex(@"^[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}$");
        /// <summary>
        /// The range starts just after the double quote, so '"' is excluded along with the space.
        /// </summary>
        static readonly Regex PwdRx = new Regex(@"^[!#-~]+$");   // ASCII printable, no whitespace

        /// <summary>
        /// The email is trimmed but the password is not; both lose every double quote so neither
        /// can close the quoted game argument early.
        /// </summary>
        public static string CleanEmail(string e) { return (e == null ? "" : e.Trim()).Replace("\"", ""); }
        public static string CleanPwd(string p)   { return (p == null ? "" : p).Replace("\"", ""); }

        static string DoubleTrailingBackslashes(string s) { return Regex.Replace(s, @"(\\+)$", "$1$1"); }

        // Values are always quoted; trailing backslashes are doubled so the closing quote survives.
        public static string GameArgs(string email, string pwd) {
            // Example: an email ending in one backslash is sent with two, so the game's parser
            // reads one literal backslash and then the closing quote.
            return "-WOUpdatedOk -ifzl " + AppInfo.GameLaunchId
                 + " -login \"" + DoubleTrailingBackslashes(CleanEmail(email))
                 + "\" -pwd \""  + DoubleTrailingBackslashes(CleanPwd(pwd)) + "\"";
        }

        // ================================================================
        // POST /api_Login.aspx, form username/password/computerid/Identifier; answers WO_0 <cid> <sid> <status> <minutes left> <ip lock>.
        // ================================================================
        public static LoginResult Login(Config c, string email, string pwd) {
            var r = new LoginResult();
            // The email and password are sent as typed, without the quote removal that GameArgs
            // applies.
            try {
                // computerid and Identifier are sent as 0.
                r.Raw = Net.PostForm(c.ApiBase + "api_Login.aspx",
                    new[] { "username", email, "password", pwd, "computerid", "0", "Identifier", "0" }, 30000);
            }
            catch (Exception ex) { r.NetError = true; r.Error = Err.Inner(ex); return r; }
            // Reached only when the POST succeeded; a network failure has already returned with
            // NetError set and the innermost message in Error.
            ParseLogin(r);
            return r;
        }
        public static LoginResult ParseLogin(LoginResult r) {
            // An answer that does not start with WO_0 fails, and only its first six characters go
            // into Error.
            if (r.Raw.StartsWith("WO_0")) {
                // "WO_0 <customer> <session> <status> <minutes left> ..."; an optional 5th field carries the IP-lock flag.
                var p = r.Raw.Substring(4).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                int cid, sid, st;
                // Example: "WO_0 12 34 1 0 1" gives customer 12, session 34, status 1, 0 minutes
                // left and IpLocked true.
                if (p.Length >= 3 && int.TryParse(p[0], out cid) && int.TryParse(p[1], out sid) && int.TryParse(p[2], out st)) {
                    r.Ok = true; r.CustomerID = cid; r.SessionID = sid; r.AccountStatus = st;
                    r.IpLocked = (p.Length >= 5 && p[4] == "1");
                    // An unparsable fourth field leaves MinutesLeft at 0, because TryParse writes
                    // 0 on failure.
                    if (p.Length >= 4) int.TryParse(p[3], out r.MinutesLeft);
                }
                else r.Error = "bad answer";
            }
            else r.Error = "answer starts with '" + Err.Short(r.Raw, 6) + "'";
            return r;
        }

        // The device's ban id from the server ("OK <id>"), or 0 when there is none or the lookup failed.
        public static int DeviceBanId(Config c, int cid, int sid) {
            try {
                string r = Net.PostForm(c.ApiBase + "php/api_SelrozoBanInfo.php",
                    new[] { "cust", cid.ToString(), "sid", sid.ToString() }, 8000);
                string t = (r ?? "").Trim();
                int id;
                // Example: "OK 42" gives 42, while "OK 0", a negative id or any other text gives
                // 0.
                if (t.StartsWith("OK ") && int.TryParse(t.Substring(3).Trim(), out id) && id > 0) return id;
            } catch (Exception ex) { Log.W("ban info: " + Err.Inner(ex)); }
            return 0;
        }
        public static string TempBanText(int minutesLeft) {
            string left = "";
            // Outside this range only the fixed sentence is shown. Example: 1500 minutes gives 1
            // day 1 hour, 90 gives 1 hour 30 minutes, and 45 gives 45 minutes.
            if (minutesLeft > 0 && minutesLeft < 576000) {
                int d = minutesLeft / 1440, h = (minutesLeft % 1440) / 60, m = minutesLeft % 60;
                left = d > 0 ? " อีก " + d + " วัน " + h + " ชม." : (h > 0 ? " อีก " + h + " ชม. " + m + " นาที" : " อีก " + Math.Max(1, m) + " นาที");
            }
            return "บัญชีนี้ถูกระงับชั่วคราว" + left + "  •  ถ้าคุณเป็นเจ้าของไอดี ติดต่อแอดมินทางเพจ";
        }
        public static string DeviceBanText(int banId) {
            return "เครื่องนี้ถูกระงับ เข้าเล่นไม่ได้ (รหัส #" + banId + ")  •  ติดต่อแอดมินทางเพจ พร้อมแจ้งรหัสนี้";
        }

        // ================================================================
        // ACCOUNT SIGN-UP: POST /php/api_SelrozoRegister.php with email/password; the answer is one status word.
        // ================================================================
        public static string RegisterUrl(Config c) { return c.ApiBase + "php/api_SelrozoRegister.php"; }
        public static string Register(Config c, string email, string pwd) {
            // Any exception is written to the error trail and reported as NET, which
            // RegisterMessage shows together with the host.
            try { return Net.PostForm(RegisterUrl(c), new[] { "email", email, "password", pwd }, 30000).Trim(); }
            catch (Exception ex) { Log.Error(c.GameDir, "POST " + RegisterUrl(c) + " : " + Err.Inner(ex)); return "NET"; }
        }
        public static string ValidateRegister(string email, string p1, string p2) {
            // Returns null when every check passes; otherwise it returns the message for the first
            // failed check, in the order email, password length and characters, then whether the
            // two passwords match.
            if (email.Length > 128 || !EmailRx.IsMatch(email))  return "อีเมลไม่ถูกต้อง";
            if (p1.Length < 6 || p1.Length > 64 || !PwdRx.IsMatch(p1)) return "รหัสผ่านต้อง 6-64 ตัว (อังกฤษ/ตัวเลข/สัญลักษณ์ ห้ามเว้นวรรค)";
            if (p1 != p2) return "รหัสผ่านสองช่องไม่ตรงกัน";
            return null;
        }
        // Maps the sign-up answer word to a message.
        public static string RegisterMessage(string code, string host) {
            switch (code) {
                case "OK":                return "สมัครสำเร็จ กด LOGIN ได้เลย";
                case "ERR_EXISTS":        return "อีเมลนี้มีบัญชีแล้ว";
                case "ERR_EMAIL":         return "อีเมลไม่ถูกต้อง";
                case "ERR_PASSWORD":      return "รหัสผ่านต้อง 6-64 ตัว (อังกฤษ/ตัวเลข/สัญลักษณ์ ห้ามเว้นวรรค)";
                case "ERR_RATE":          return "สมัครถี่เกินไป ลองใหม่ภายหลัง";
                case "NET":               return "ติดต่อเซิร์ฟไม่ได้ (" + host + ") ลองใหม่";
                // ERR_INTERNAL and any unknown word share the generic server message.
                case "ERR_INTERNAL":
                default:                  return "เซิร์ฟมีปัญหา ลองใหม่";
            }
        }
    }
}
