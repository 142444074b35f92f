/*
 * Runs stubs/server.py with python3 on a free loopback port, serving a temporary ROOT folder, so
 * tests make real HTTP calls. Tests write files under ROOT with Put, build files.txt with List and
 * get a Config from Game, whose launcher.ini points at this port; Dispose kills the server and
 * deletes ROOT.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// Mono 6.8 has crashed while test classes loaded types in parallel: run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CyveRen.Tests
{
    // The stand-in server of stubs/ on a free loopback port, serving a fresh ROOT folder.
    sealed class Stand : IDisposable
    {
        /// <summary>
        /// Chosen per instance, so each test gets its own folder and port.
        /// </summary>
        public readonly string Root = Temp();
        public readonly int Port = FreePort();
        readonly Process server;

        public Stand()
        {
            string script = null;
            // Walks up from the test output folder until stubs/server.py exists.
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); script == null || !File.Exists(script); d = d.Parent)
                script = Path.Combine(d.FullName, "stubs", "server.py");
            server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" \"" + Root + "\" " + Port) { UseShellExecute = false, RedirectStandardError = true });
            // Reading stderr asynchronously keeps the server from blocking on a full pipe.
            server.BeginErrorReadLine();
            // Tries up to 100 connects 50 ms apart, about five seconds, before giving up.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { Thread.Sleep(50); }
            }
            throw new Exception("the stand-in server did not start");
        }

        public string Url(string rel) { return "http://127.0.0.1:" + Port + "/" + rel; }

        public Config Game() { return Game(Port, Path.Combine(Root, "game")); }

        public void Put(string rel, byte[] data)
        {
            string p = Path.Combine(Root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, data);
        }

        public void Put(string rel, string text) { Put(rel, Encoding.UTF8.GetBytes(text)); }

        // files.txt for what lies under ROOT/patch/game
        public void List()
        {
            string dir = Path.Combine(Root, "patch", "game");
            // files.txt starts with a version line, then one line per file: path relative to
            // patch/game, size and MD5.
            var sb = new StringBuilder("version|1.0\n");
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                sb.Append(f.Substring(dir.Length + 1) + "|" + new FileInfo(f).Length + "|" + Md5.File(f) + "\n");
            Put("patch/game/files.txt", sb.ToString());
        }

        public void Dispose()
        {
            // Each step may fail without stopping the other.
            try { server.Kill(); } catch { }
            try { Directory.Delete(Root, true); } catch { }
        }

        // A game folder whose launcher.ini points at the given port on this machine.
        public static Config Game(int port, string dir = null)
        {
            dir = dir ?? Temp();
            Directory.CreateDirectory(dir);
            // Both the patch and the API URLs use the given port, so a port with no listener makes
            // every call fail at the network level.
            File.WriteAllText(Path.Combine(dir, "launcher.ini"), "patch_url=http://127.0.0.1:" + port + "/patch/game/\napi_url=http://127.0.0.1:" + port + "/fatz_api/\n");
            return Config.Load(dir, null);
        }

        public static string Temp()
        {
            string d = Path.Combine(Path.GetTempPath(), "solrotro_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is released at once so a caller can
            // bind it or leave it unused.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static byte[] Random(int n)
        {
            var b = new byte[n];
            // Seeded by n, so the same length always gives the same bytes.
            new Random(n).NextBytes(b);
            return b;
        }
    }
}
