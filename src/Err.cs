/*
 * Sorts exceptions from network and file work into a small set of category codes and maps each
 * code to a Thai message for the user. Classify checks exception types first, then the Win32 error
 * held in the low word of the exception's HRESULT.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace CyveRen {
    static class Err {
        public const string NET = "NET", DISK = "DISK", PERM = "PERM", LOCK = "LOCK", GAME = "GAME";
        public const string AV = "AV", MD5 = "MD5", OTHER = "OTHER";
        /// <summary>
        /// Example: a sharing violation surfaces as HRESULT 0x80070020, and masking with 0xFFFF
        /// leaves 32.
        /// </summary>
        public static int Win32(Exception e) { return Marshal.GetHRForException(e) & 0xFFFF; }
        public static string Classify(Exception e) {
            // The type checks run before the code checks, so a network failure is never reported
            // as a disk, lock or permission problem.
            if (e is WebException || e is SocketException) return NET;
            if (e is IOException && e.InnerException is SocketException) return NET;
            int h = Win32(e);
            if (h == 112 || h == 39) return DISK;                          // ERROR_DISK_FULL / ERROR_HANDLE_DISK_FULL
            if (h == 225 || h == 226)return AV;                            // virus infected / virus deleted
            if (h == 32 || h == 33 || h == 1224) return LOCK;              // sharing violation / lock violation / user mapped file
            if (e is UnauthorizedAccessException || h == 5 || h == 19)   // access denied / write protected
                return PERM;
            // Anything unmatched falls through to this result; Classify never returns GAME or MD5.
            return OTHER;
        }
        public static string Thai(string cat) {
            switch (cat) {
                case NET:  return "เน็ตหลุดหรือต่อเซิร์ฟไม่ได้ (เช็กอินเทอร์เน็ตแล้วลองใหม่)";
                case DISK: return "พื้นที่ดิสก์เต็ม (ลบไฟล์ที่ไม่ใช้ให้มีที่ว่างก่อน)";
                case PERM: return "ไม่มีสิทธิ์เขียนไฟล์ (ไฟล์/โฟลเดอร์เป็นแบบอ่านอย่างเดียว หรืออยู่ใน Program Files) "
                               + "ให้ย้ายโฟลเดอร์เกม หรือเปิดตัวเข้าเกมแบบ Administrator";
                case LOCK: return "ไฟล์ถูกโปรแกรมอื่นเปิดค้างอยู่ (เกมยังเปิดอยู่ หรือแอนตี้ไวรัสกำลังสแกน) ปิดเกมแล้วลองใหม่";
                case GAME: return "เกมยังเปิดอยู่ ปิดเกมก่อนแล้วกดลองใหม่";
                case AV:   return "ไฟล์ถูกลบหรือถูกกักไว้ น่าจะเป็นแอนตี้ไวรัส (เช่น Windows Defender) "
                               + "ให้ตั้งโฟลเดอร์เกมเป็นข้อยกเว้น แล้วกดลองใหม่";
                case MD5:  return "ไฟล์ที่โหลดมาเสีย (MD5 ไม่ตรง) กดลองใหม่";
                default:   return "เกิดข้อผิดพลาดที่ไม่รู้จัก";
            }
        }
        /// <summary>
        /// Returns the innermost exception's message and drops the messages of the wrappers around
        /// it.
        /// </summary>
        public static string Inner(Exception e) { while (e.InnerException != null) e = e.InnerException; return e.Message; }
        /// <summary>
        /// Example: Short("abcdefgh", 6) gives "abcdef...", and a null string gives an empty
        /// result.
        /// </summary>
        public static string Short(string s, int n) { if (s == null) return ""; return s.Length <= n ? s : s.Substring(0, n) + "..."; }
    }
}
