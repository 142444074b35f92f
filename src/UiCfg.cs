/*
 * Holds the launcher's display texts and links, starting from built-in defaults that Apply
 * overwrites from a remote text config. Apply reads key=value lines, splits values on '|', and
 * cleans text with Cut and PicKey. It accepts a URL only after HostOk checks it against one of two
 * host lists: OwnHosts for the site's own pages and the promo, and LinkHosts for social, news and
 * game links. A URL key whose value fails the check keeps its earlier value. News and tips are
 * collected separately and replace the defaults only when at least one valid entry was read.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace CyveRen
{
    /// <summary>remote config แบบ text บรรทัดละ `key=value` (ค่าย่อยคั่นด้วย |) ถ้าไม่มีค่าก็ใช้ค่าเริ่มต้น
    /// ลิงก์รับเฉพาะ https ที่ host ตรงกับรายการหรือเป็น subdomain ของ host ในรายการ</summary>
    class UiCfg
    {
        /// <summary>
        /// These defaults stay until Apply sees a valid value for the matching key; Web, Register
        /// and Forgot accept only OwnHosts addresses, and the social links accept LinkHosts
        /// addresses.
        /// </summary>
        public string Web = "https://www.game-site.example/";
        public string Fanpage = "https://www.facebook.com/examplepage";
        public string Group = "https://www.facebook.com/groups/examplegroup";
        public string Discord = "https://discord.gg/example";
        public string Register = "https://www.game-site.example/index.php?warz=register";
        public string Forgot = "https://www.game-site.example/index.php?warz=forgot";
        public string ServerTag = "ของแรร์";
        public string Tagline = "เกมเอาชีวิตรอดซอมบี้ออนไลน์  •  ล่าของแรร์  •  PVP";
        public string RegLine = "ยังไม่มีไอดี? สมัครฟรีระหว่างรอโหลดได้เลย";
        /// <summary>
        /// These stay empty until a promo line arrives; each promo line overwrites all three, and
        /// PromoUrl is emptied when it fails IsOwnUrl.
        /// </summary>
        public string PromoTitle = "", PromoSub = "", PromoUrl = "";
        public string Game2 = "LOWPLAYZ", Game3 = "ZGame in ROBLOX";
        public string Game2Url = "", Game3Url = "";
        public List<string[]> News = new List<string[]>();   // topic|detail|url
        public List<string[]> Tips = new List<string[]>();    // topic|detail|picture-key

        /// <summary>
        /// Fills News with three entries and Tips with the default set, each as three strings in
        /// the layout noted on the fields; Apply only ever replaces a whole list, never single
        /// entries.
        /// </summary>
        public UiCfg()
        {
            News.Add(new[] { "เปิดเซิร์ฟจริง 17 พ.ย. 2026", "แล้วเจอกันในเกม", "https://www.facebook.com/examplepage" });
            News.Add(new[] { "MegaBoss เกิดวันละ 8 รอบ", "ทุก 3 ชั่วโมง ที่ห้อง [MEGA] ตีพร้อมกันทั้งเซิร์ฟ", "" });
            News.Add(new[] { "ผูก LINE รับ 100 CP", "ยืนยันอีเมล รับพรีเมี่ยมเพิ่ม 30 วัน", "https://www.game-site.example/" });
            // คำใบ้ระหว่างโหลด แทนที่ได้ด้วย remote config (บรรทัด `tip=หัวข้อ|รายละเอียด|รูป`)
            // ถ้าไม่มีบรรทัด tip ที่ใช้ได้ จะใช้ค่าเริ่มต้นนี้
            Tips.Add(new[] { "กด E ค้างเพื่อเก็บของ", "เล็งไปที่ของบนพื้นแล้วกด E ค้างไว้  •  กด I เปิดกระเป๋าดูของในตัว", "pickup" });
            Tips.Add(new[] { "ของสำคัญ เก็บเข้าคลังก่อน", "ตายในห้องที่ของตก ของที่พกติดตัวจะหล่น ส่วนของในคลังปลอดภัยเสมอ", "storage" });
            Tips.Add(new[] { "เลือกห้องให้ถูก", "ฟาร์ม = หาของ (ต้องมีพรีเมี่ยม)  •  PVP = ตายแล้วของตก  •  NO DROP = ตายแล้วของไม่ตก  •  1V1 = ดวล", "rooms" });
            Tips.Add(new[] { "เงินในเกมมีหลายแบบ", "GD และ Cells หาได้จากการเล่น  •  GC ใช้ซื้อของในร้านและพรีเมี่ยม  •  Ticket ใช้เช่าตัวละครและดาว", "money" });
            Tips.Add(new[] { "คราฟของแรร์ที่ NPC", "คุยกับ NPC คราฟ เลือกสูตร เตรียมวัตถุดิบกับเงินให้ครบ  •  พลาดได้ แต่ยิ่งพลาดโอกาสยิ่งเพิ่มจนการันตี", "craft" });
            Tips.Add(new[] { "ตกปลาหาวัตถุดิบ", "ปลาและของทะเลใช้คราฟได้หลายสูตร เตรียมคันเบ็ดกับเหยื่อแล้วไปที่ริมน้ำ", "fishing" });
            Tips.Add(new[] { "เควสส่งของ ทำเงินไม่ต้องเติม", "รับเควสส่งของในห้องฟาร์ม  •  ออนไลน์สะสมยังได้รางวัลรายวันในเกมอีกด้วย", "quest" });
            Tips.Add(new[] { "ระบบยศ", "ยศมีหลายระดับ ยิ่งสูงยิ่งได้โบนัส เช่น รีเลือดไวและเก็บของไว", "rank" });
            Tips.Add(new[] { "ระบบ VIP", "VIP 1-10 ยิ่งสูงยิ่งลดดาเมจที่โดนและรีเลือดไวขึ้น  •  อัประดับด้วย VIP Card", "vip" });
            Tips.Add(new[] { "ตัวละครมีหลายระดับ", "ตัวฟรีได้ตอนสมัคร  •  ตัวเช่าใช้ Ticket เช่าเป็นรายวัน  •  ตัว 2000 / 5000 ค่าพลังเท่าตัวเช่า แต่ตัว 5000 มีสกิลใช้ยาอัตโนมัติ", "hero" });
            Tips.Add(new[] { "สัตว์เลี้ยง", "เก็บไข่จากรังในห้องฟาร์ม (มียามเฝ้า) แล้วนำไปฟัก  •  มี 4 ชนิด ให้บัพต่างกัน เลี้ยงด้วยอาหารให้เลเวลขึ้น", "pet" });
            Tips.Add(new[] { "เก็บรถเป็นกุญแจ", "ยืนข้างรถแล้วกด Y รถจะกลายเป็นกุญแจในกระเป๋า  •  จะใช้เมื่อไหร่ คลิกขวาที่กุญแจแล้วกดใช้", "car" });
            Tips.Add(new[] { "MegaBoss วันละ 8 รอบ", "เกิดทุก 3 ชั่วโมง (00:00, 03:00, 06:00 ...) ที่ห้อง [MEGA]  •  ช่วยกันตีรับกล่องสุ่มและ Ticket", "megaboss" });
            Tips.Add(new[] { "Battle Pass", "ซีซั่นละ 28 วัน 30 ขั้น  •  ทำภารกิจเก็บ XP รับของทุกขั้น มีทั้งสายฟรีและสายพาส", "battlepass" });
            Tips.Add(new[] { "บัญชีพรีเมี่ยม", "เข้าห้องฟาร์มได้  •  เก็บของไวขึ้น  •  ซื้อด้วย GC ได้ทั้งแบบ 7 วันและ 30 วัน", "premium" });
            Tips.Add(new[] { "ห้ามใช้โปรแกรมโกง", "ตรวจเจอโดนแบน  •  ติดปัญหาแจ้งแอดมินได้ที่แฟนเพจหรือดิสคอร์ด (ปุ่มด้านล่าง)", "help" });
        }

        /// <summary>
        /// A host here matches exactly or as a parent domain. Every OwnHosts entry is also in
        /// LinkHosts, so an own URL also passes IsLinkUrl.
        /// </summary>
        static readonly string[] OwnHosts = { "game-site.example", "game-site-th.example" };
        static readonly string[] LinkHosts = { "game-site.example", "game-site-th.example", "facebook.com", "fb.com", "discord.gg", "discord.com", "line.me", "youtube.com", "youtu.be", "tiktok.com" };

        /// <summary>
        /// Accepts only an absolute https URL of at most 300 characters, with no user info and the
        /// default port, whose host equals a listed host or ends with a dot followed by one. For
        /// example, cdn.discord.com passes, while xdiscord.com fails because it does not end with
        /// .discord.com.
        /// </summary>
        static bool HostOk(string u, string[] hosts)
        {
            if (string.IsNullOrEmpty(u) || u.Length > 300) return false;
            Uri x; if (!Uri.TryCreate(u, UriKind.Absolute, out x)) return false;
            if (x.Scheme != Uri.UriSchemeHttps || x.UserInfo.Length > 0 || !x.IsDefaultPort) return false;
            string h = x.Host.ToLowerInvariant();
            foreach (string o in hosts) if (h == o || h.EndsWith("." + o, StringComparison.Ordinal)) return true;
            return false;
        }
        public static bool IsOwnUrl(string u) { return HostOk(u, OwnHosts); }
        public static bool IsLinkUrl(string u) { return HostOk(u, LinkHosts); }

        static string Cut(string s, int n)   // ตัด control char และ BOM ออก แล้วจำกัดความยาว
        {
            if (s == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
                if (!(char.IsControl(c) || c == '\uFEFF')) sb.Append(c);
            s = sb.ToString().Trim();
            // Trimming happens after control characters are removed, so Cut(" a\tb ", 2) drops the
            // tab and gives "ab", and Cut("abcdef", 4) gives "abcd".
            return s.Length <= n ? s : s.Substring(0, n);
        }
        /// <summary>
        /// Returns the key lower-cased only if, after trimming, it is 1 to 20 ASCII letters or
        /// digits, and otherwise an empty string. For example, "PICKUP" gives "pickup" and
        /// "pick-up" gives "" because of the hyphen.
        /// </summary>
        static string PicKey(string s)
        {
            s = (s ?? "").Trim().ToLowerInvariant();
            if (s.Length == 0 || s.Length > 20) return "";
            foreach (char c in s) if ((c < 'a' || c > 'z') && (c < '0' || c > '9')) return "";
            return s;
        }

        public void Apply(string text)
        {
            // Null or empty text leaves every current value untouched.
            if (string.IsNullOrEmpty(text)) return;
            List<string[]> news = new List<string[]>(), tips = new List<string[]>();
            int n = 0;
            // Carriage returns are removed first, so CRLF and LF text split the same way.
            string[] lines = text.Replace("\r", "").Split('\n');
            foreach (string raw in lines)
            {
                // Only the first 200 lines are examined, blank and comment lines included. Blank
                // lines, lines over 600 characters and lines starting with # or ; are skipped.
                if (++n > 200) break;
                string ln = raw.Trim().TrimStart('\uFEFF');
                if (ln.Length == 0 || ln.Length > 600 || ln[0] == '#' || ln[0] == ';') continue;
                int i = ln.IndexOf('=');
                // A line with no '=', or starting with it, is ignored. The key is lower-cased, so
                // Tip= matches tip, and only the first '=' splits key from value, so a value may
                // contain '='.
                if (i <= 0) continue;
                string k = ln.Substring(0, i).Trim().ToLowerInvariant(), v = ln.Substring(i + 1).Trim();
                string[] p = v.Split('|');
                // a and b are the second and third '|' parts, empty when absent; the URL-only keys
                // test the whole value v rather than its parts.
                string a = p.Length > 1 ? p[1].Trim() : "", b = p.Length > 2 ? p[2].Trim() : "";
                // The first matching branch wins for each line, and a later line with the same
                // single-value key overwrites an earlier one. For example, tag= with nothing after
                // it is ignored, while tagline= with nothing clears Tagline.
                if (k == "web" && IsOwnUrl(v)) Web = v;
                else if (k == "register" && IsOwnUrl(v)) Register = v;
                else if (k == "forgot" && IsOwnUrl(v)) Forgot = v;
                else if (k == "fanpage" && IsLinkUrl(v)) Fanpage = v;
                else if (k == "group" && IsLinkUrl(v)) Group = v;
                else if (k == "discord" && IsLinkUrl(v)) Discord = v;
                else if (k == "tag" && v.Length > 0) ServerTag = Cut(v, 16);
                else if (k == "tagline") Tagline = Cut(v, 70);
                else if (k == "regline") RegLine = Cut(v, 60);
                else if (k == "promo") { PromoTitle = Cut(p[0], 34); PromoSub = Cut(a, 44); PromoUrl = IsOwnUrl(b) ? b : ""; }
                else if (k == "news" && Cut(p[0], 60).Length > 0 && news.Count < 5) news.Add(new[] { Cut(p[0], 60), Cut(a, 80), IsLinkUrl(b) ? b : "" });
                else if (k == "tip" && Cut(p[0], 40).Length > 0 && tips.Count < 20) tips.Add(new[] { Cut(p[0], 40), Cut(a, 170), PicKey(b) });
                else if (k == "game2" && Cut(p[0], 30).Length > 0) { Game2 = Cut(p[0], 30); Game2Url = IsLinkUrl(a) ? a : ""; }
                else if (k == "game3" && Cut(p[0], 30).Length > 0) { Game3 = Cut(p[0], 30); Game3Url = IsLinkUrl(a) ? a : ""; }
            }
            // A list replaces the defaults only when it is non-empty, so a config without a valid
            // news or tip line keeps the built-in entries.
            if (news.Count > 0) News = news;
            if (tips.Count > 0) Tips = tips;
        }
    }
}
