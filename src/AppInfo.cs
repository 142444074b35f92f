/*
 * Holds the launcher's fixed constants and finds where the running launcher executable lives;
 * ExeDir is also the second place Config looks for launcher.ini.
 */
using System.IO;
using System.Reflection;

namespace CyveRen {
    static class AppInfo {
        public const string Version = "1.1.7";
        public const int GameLaunchId = 101;
        public const string GameExe = "ExEWarZ_test.exe";
        public const string DefaultPatchUrl = "http://203.0.113.10:56020/patch/game/";
        public const string RealHost = "203.0.113.10";
        public const string SecureOrigin = "https://patch.gamehost.example";
        /// <summary>
        /// Computed again on each access from the executing assembly, never cached.
        /// </summary>
        public static string ExePath { get { return Path.GetFullPath(Assembly.GetExecutingAssembly().Location); } }
        public static string ExeDir { get { return Path.GetDirectoryName(ExePath); } }
    }
}
