/*
 * Writes timestamped lines to one log file and, optionally, to the console, with every write
 * serialized by a single lock. Open must be called first for file output. Error also appends to a
 * separate error trail.
 */
using System;
using System.IO;
using System.Text;

namespace CyveRen {
    static class Log {
        static readonly object sync = new object();
        static string file;
        public static bool ToConsole;
        public static string FilePath { get { return file; } }
        public static void Open(string path, bool append) {
            lock (sync) {
                file = path;
                // Any failure here clears the path, so later lines go only to the console. When
                // not appending, the file is truncated and starts with a UTF-8 byte order mark.
                try { Directory.CreateDirectory(Path.GetDirectoryName(path)); if (!append) File.WriteAllText(path, "", new UTF8Encoding(true)); } catch { file = null; }
            }
        }
        public static void W(string msg) {
            // The timestamp is taken before the lock, so lines from different threads can appear
            // slightly out of time order.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg;
            lock (sync) {
                if (file != null) { try { File.AppendAllText(file, line + "\r\n", Encoding.UTF8); } catch { } }
                if (ToConsole)   { try { Console.WriteLine(line); } catch { } }
            }
        }
        // Persistent error trail in the game folder, falling back to the temp folder
        // when the game folder cannot be written.
        public static void Error(string gameDir, string msg) {
            W("ERROR " + msg);
            string line = DateTime.Now.ToString("s") + " [launcher " + AppInfo.Version + "] " + msg + "\r\n";
            lock (sync) {
                try { File.AppendAllText(Path.Combine(gameDir, "launcher_error.txt"), line, Encoding.UTF8); }
                catch { try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "SolroTro_error.txt"), line, Encoding.UTF8); } catch { } }
            }
        }
    }
}
