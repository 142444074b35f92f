/*
 * Finds which Visual C++ x86 runtimes the game needs are absent and installs them. Missing returns
 * one RtItem for each absent runtime, judged by a registry value for 2015-2022 and a WinSxS folder
 * for the 2008 CRT. Install downloads an item into the temp folder and runs it elevated only if
 * Authenticode.IsMicrosoftSigned accepts the file. IsMicrosoftSigned calls WinVerifyTrust through
 * P/Invoke, then checks the signer's certificate subject.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace CyveRen
{
    /// <summary>
    /// ติดตั้ง VC++ Runtime ที่เกมต้องการ เฉพาะตัวที่ยังไม่มี และโหลดจาก URL ของ Microsoft ตรงๆ
    /// ก่อนรันต้อง verify ลายเซ็น Microsoft ก่อน (กัน hosts/DNS ถูกแก้แล้วได้ exe ปลอม):
    ///   vc_redist 2015-2022 x86: https://aka.ms/vs/17/release/vc_redist.x86.exe
    ///   vc_redist 2008 x86 (msvcr90): https://download.microsoft.com/download/5/D/8/5D8C65CB-C849-4025-8E95-C3966CAFD8AE/vcredist_x86.exe
    /// </summary>
    static class Runtimes
    {
        /// <summary>รายการ runtime ที่เครื่องนี้ยังไม่มี: VC++ 2015-2022 x86 และ VC++ 2008 x86</summary>
        public static List<RtItem> Missing()
        {
            var list = new List<RtItem>();
            bool vc2022 = false;
            try
            {
                // The 32-bit registry view finds the x86 key under this path on both 32- and
                // 64-bit Windows. Only an Installed value of 1 counts, and any error leaves the
                // runtime listed as missing.
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86"))
                {
                    if (k != null)
                    {
                        object inst = k.GetValue("Installed");
                        vc2022 = inst != null && Convert.ToInt32(inst) == 1;
                    }
                }
            }
            catch { }
            if (!vc2022)
                list.Add(new RtItem { Name = "Visual C++ 2015-2022 x86", Url = "https://aka.ms/vs/17/release/vc_redist.x86.exe",
                    File = "vc_redist.x86.exe", Args = "/install /quiet /norestart" });

            // CRT x86 2008 (msvcr90) ใน WinSxS
            bool crt2008 = false;
            try
            {
                string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // Any folder matching the 9.0.30729 version pattern counts as present; if WinSxS
                // cannot be read, the runtime is treated as missing.
                crt2008 = Directory.GetDirectories(Path.Combine(win, "WinSxS"), "x86_microsoft.vc90.crt_1fc8b3b9a1e18e3b_9.0.30729.*").Length > 0;
            }
            catch { }
            if (!crt2008)
                list.Add(new RtItem { Name = "Visual C++ 2008 x86", Url = "https://download.microsoft.com/download/5/D/8/5D8C65CB-C849-4025-8E95-C3966CAFD8AE/vcredist_x86.exe",
                    File = "vcredist2008_x86.exe", Args = "/q" });
            return list;
        }

        /// <summary>
        /// Returns null on success, "signature" when the download fails the signature check, or the
        /// text Err.Inner gives for any exception, so callers tell the outcomes apart by the
        /// string.
        /// </summary>
        public static string Install(RtItem it)
        {
            try
            {
                string p = Path.Combine(Path.GetTempPath(), it.File);
                Net.DownloadFile(it.Url, p, 60000);
                // The file is started only after this check passes; a file that fails is left in
                // the temp folder and never run.
                if (!Authenticode.IsMicrosoftSigned(p))
                    return "signature";
                // The runas verb asks for elevation and needs UseShellExecute; the call blocks
                // until the installer exits.
                var psi = new ProcessStartInfo(p, it.Args) { UseShellExecute = true, Verb = "runas" };
                using (var pr = Process.Start(psi)) pr.WaitForExit();
                return null;
            }
            catch (Exception e) { return Err.Inner(e); }
        }
    }

    /// <summary>verify ลายเซ็น Authenticode ผ่าน WinVerifyTrust (ไม่เช็ค revocation = ใช้ออฟไลน์ได้)</summary>
    static class Authenticode
    {
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

        /// <summary>
        /// Returns true only when WinVerifyTrust reports success and the signing certificate's
        /// subject contains the Microsoft organization name; every failure is logged and gives
        /// false.
        /// </summary>
        public static bool IsMicrosoftSigned(string path)
        {
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            var fi = new WINTRUST_FILE_INFO();
            fi.cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            fi.pcwszFilePath = path;
            // WINTRUST_DATA holds only a pointer to the file info, so that struct is copied into
            // unmanaged memory allocated here.
            IntPtr pFi = Marshal.AllocHGlobal(fi.cbStruct);
            try
            {
                Marshal.StructureToPtr(fi, pFi, false);
                var wd = new WINTRUST_DATA();
                wd.cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA));
                wd.dwUIChoice = 2;            // WTD_UI_NONE
                wd.dwUnionChoice = 1;         // WTD_CHOICE_FILE
                wd.pFile = pFi;
                int rc = WinVerifyTrust(new IntPtr(-1), ref action, ref wd);
                if (rc != 0)
                { Log.W("signature check " + Path.GetFileName(path) + ": 0x" + rc.ToString("X8")); return false; }
                string subj = X509Certificate.CreateFromSignedFile(path).Subject;
                return subj.Contains("O=Microsoft Corporation");
            }
            catch (Exception e) { Log.W("signature check " + Path.GetFileName(path) + ": " + e.Message); return false; }
            finally
            {
                // DestroyStructure must run before FreeHGlobal, because it frees the path string
                // that StructureToPtr allocated outside this block.
                Marshal.DestroyStructure(pFi, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFi);
            }
        }

        /// <summary>
        /// Field order and types mirror the native structures, and cbStruct tells WinVerifyTrust
        /// their size, so fields must not be reordered or removed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public int cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
        }
    }
}
