/*
 * Loads embedded resources and builds the fonts the UI draws with. Res reads manifest resources as
 * bitmaps, raw bytes or the app icon, and turns any failure into null. Every public member of
 * Fonts calls Init first, which runs once. Init picks the first installed system face from a short
 * list, records whether the icon font exists, and loads three embedded TrueType files into one
 * private collection, sorting the families into sticker, body and bold. Make then builds a Font
 * from one of those families, or from the system face when the family is missing.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace CyveRen
{
    static class Res
    {
        /// <summary>
        /// Resource names are looked up with a fixed "SELROZO." prefix. Returns null when no such
        /// resource exists.
        /// </summary>
        public static Stream Open(string name)
        {
            return System.Reflection.Assembly.GetExecutingAssembly()
                   .GetManifestResourceStream("SELROZO." + name);
        }
        /// <summary>โหลดรูปจาก resource แล้ววาดใหม่ลง bitmap 32bpp PARGB ที่ 96 DPI</summary>
        public static Bitmap Img(string name)
        {
            // A missing resource and a decoding error both give null. The image is redrawn into a
            // new bitmap, so the result no longer depends on the stream that is disposed on
            // return; an Image from Image.FromStream needs its stream to stay open.
            try { using (Stream s = Open(name)) { if (s == null) return null;
                using (Image src = Image.FromStream(s))
                {
                    Bitmap bmp = new Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                    bmp.SetResolution(96f, 96f);
                    using (Graphics g = Graphics.FromImage(bmp))
                        g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height));
                    return bmp;
                }
            } } catch { return null; }
        }
        public static byte[] Bytes(string name)
        {
            try { using (Stream s = Open(name)) { if (s == null) return null;
                // Read may return fewer bytes than asked, so the loop keeps reading until the
                // buffer is full; if the stream ends early, the partial buffer is discarded and
                // null is returned.
                byte[] b = new byte[s.Length]; int o = 0;
                while (o < b.Length) { int n = s.Read(b, o, b.Length - o); if (n <= 0) break; o += n; }
                return o == b.Length ? b : null;
            } } catch { return null; }
        }
        public static Icon AppIcon()
        {
            // Any exception while opening the resource or building the icon gives null.
            try { using (Stream s = Open("galletor_ico.ico")) return new Icon(s); }
            catch { return null; }
        }
    }

    /// <summary>ฟอนต์ของ UI: ฟอนต์ที่ฝังใน resource, ฟอนต์ระบบสำรอง และไอคอนจาก Segoe MDL2 Assets (ถ้ามี)</summary>
    static class Fonts
    {
        static readonly PrivateFontCollection pfc = new PrivateFontCollection();
        static FontFamily sticker, body, bold;
        static bool inited;
        static string sys;   // ระบบ UI: มีไทย+อังกฤษ
        static string icon;

        /// <summary>
        /// GDI+ substitutes another family for a name that is not installed instead of throwing, so
        /// the check compares the resulting Name with the requested one.
        /// </summary>
        static bool Installed(string n)
        {
            try { using (Font f = new Font(n, 10f)) return string.Equals(f.Name, n, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        static void Init()
        {
            // The flag is set before any work, so Init runs at most once; a step that fails below
            // is never retried.
            if (inited) return; inited = true;
            sys = "Tahoma";
            foreach (string n in new string[] { "Leelawadee UI", "Leelawadee", "Tahoma" })
                if (Installed(n)) { sys = n; break; }
            icon = Installed("Segoe MDL2 Assets") ? "Segoe MDL2 Assets" : null;
            // ฝัง Kanit (ตัวอักษรไทย) เข้า private font collection (ไม่ต้องลงเครื่อง ไม่ต้องสิทธิ์ admin)
            foreach (string fn in new string[] { "SELROZOSticker-Regular.ttf", "Kanit-Medium.ttf", "Kanit-Bold.ttf" })
            {
                try
                {
                    byte[] fb = Res.Bytes(fn);
                    if (fb == null) continue;
                    IntPtr mp = Marshal.AllocCoTaskMem(fb.Length);
                    Marshal.Copy(fb, 0, mp, fb.Length);
                    pfc.AddMemoryFont(mp, fb.Length);
                    // ไม่ free: GDI+ ใช้ pointer นี้ตลอดอายุโปรแกรม
                }
                catch { }
            }
            try
            {
                foreach (FontFamily f in pfc.Families)
                {
                    string nm = f.Name;
                    // Order matters: a Kanit family whose name contains Medium is taken as body
                    // before the Kanit test can claim it as bold. A family that matches none of
                    // the tests is ignored.
                    if (nm.StartsWith("SELROZO", StringComparison.OrdinalIgnoreCase)) sticker = f;
                    else if (nm.IndexOf("Medium", StringComparison.OrdinalIgnoreCase) >= 0) body = f;
                    else if (nm.StartsWith("Kanit", StringComparison.OrdinalIgnoreCase)) bold = f;
                }
                // Body and bold each fall back to the other, so one loaded Kanit file serves both;
                // if neither loaded, both stay null and Make uses the system face.
                if (body == null) body = bold;
                if (bold == null) bold = body;
            }
            catch { }
        }

        /// <summary>สร้างฟอนต์จาก family ที่ฝังไว้ โดยใช้ style ที่ family นั้นมีจริง
        /// ถ้าไม่มี family หรือสร้างไม่สำเร็จ ใช้ฟอนต์ระบบแทน</summary>
        static Font Make(FontFamily f, float pt, FontStyle want, FontStyle sysStyle)
        {
            if (f != null)
            {
                try
                {
                    // Takes the first style the family supports: the wanted one, then Regular,
                    // then Bold, and finally Italic. For example, asking for Bold from a family
                    // that has only Regular gives a Regular font.
                    FontStyle st = f.IsStyleAvailable(want) ? want
                        : f.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular
                        : f.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Italic;
                    return new Font(f, pt, st, GraphicsUnit.Point);
                }
                catch { }
            }
            // Reached when the family is null or building from it threw; sysStyle lets a caller
            // ask the system face for another style, as Sticker does with Bold.
            return new Font(sys, pt, sysStyle, GraphicsUnit.Point);
        }
        public static string SysName { get { Init(); return sys; } }
        public static Font Sticker(float pt) { Init(); return Make(sticker, pt, FontStyle.Regular, FontStyle.Bold); }
        public static Font Body(float pt) { Init(); return Make(body, pt, FontStyle.Regular, FontStyle.Regular); }
        public static Font Bold(float pt) { Init(); return Make(bold, pt, FontStyle.Bold, FontStyle.Bold); }
        /// <summary>Segoe MDL2 Assets — ถ้าไม่มี คืน null ให้ผู้เรียกใช้ตัวอักษรแทน</summary>
        public static Font Icon(float pt)
        {
            Init();
            try { return icon != null ? new Font(icon, pt) : null; } catch { return null; }
        }
    }
}
