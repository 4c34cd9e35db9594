using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Teltalor.Tests
{
    /// <summary>
    /// The drive server stand-in (stubs/DriveServer/bin/DriveServer.exe, built with
    /// `dotnet build stubs/DriveServer`) on a free loopback port, over a fresh temporary data
    /// folder holding one user. Dispose stops it (it stops when its stdin closes) and deletes
    /// the folder.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        public readonly string User;
        public readonly string Password;
        public readonly int Port;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "teltalor-drive-" + Guid.NewGuid().ToString("N"));
        /// <summary>The user's files on the drive.</summary>
        public readonly string UserDir;
        /// <summary>Served as /teltalor-app/&lt;name&gt; (version.json, installers).</summary>
        public readonly string UpdatesDir;
        private readonly Process _process;
        private readonly StringBuilder _errors = new StringBuilder();

        public string BaseUrl { get { return "http://127.0.0.1:" + Port; } }
        /// <summary>What settings.txt's server_url holds for this drive.</summary>
        public string ServerUrl { get { return BaseUrl + "/webdav"; } }

        /// <param name="onDemand">The switch file: "all", "none", logins joined by commas, or null for none published.</param>
        public TestServer(string onDemand = null, string user = "alice", string password = "secret")
        {
            string exe = FindExe();
            User = user;
            Password = password;
            string data = Path.Combine(Root, "data");
            UserDir = Path.Combine(data, user);
            UpdatesDir = Path.Combine(Root, "updates");
            Directory.CreateDirectory(UserDir);
            Directory.CreateDirectory(UpdatesDir);
            string users = Path.Combine(Root, "users.txt");
            // The users file holds a single "user:password" line, for example "alice:secret".
            File.WriteAllText(users, user + ":" + password + "\n");

            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string args = "--port " + Port + " --data \"" + data + "\" --users \"" + users + "\" --updates \"" + UpdatesDir + "\""
                + (onDemand != null ? " --on-demand \"" + onDemand + "\"" : "");
            bool mono = Type.GetType("Mono.Runtime") != null;
            ProcessStartInfo psi = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + args : args);
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            ManualResetEvent listening = new ManualResetEvent(false);
            _process = new Process { StartInfo = psi };
            _process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
            {
                if (e.Data != null && e.Data.Contains("listening on")) listening.Set();
            };
            _process.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
            {
                // The handlers run on other threads, so _errors is locked both here and where it
                // is read into the exception.
                if (e.Data != null) lock (_errors) _errors.AppendLine(e.Data);
            };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            DateTime until = DateTime.UtcNow.AddSeconds(30);
            while (!listening.WaitOne(100))
            {
                if (_process.HasExited || DateTime.UtcNow > until)
                {
                    Dispose();
                    lock (_errors) throw new InvalidOperationException("The drive server stand-in did not start: " + _errors);
                }
            }
        }

        /// <summary>Makes "Shared with me/&lt;drive&gt;/&lt;name&gt;" in the user's files, view-only
        /// when asked (the stand-in's mark), and gives its path.</summary>
        public string SharedFolder(string drive, string name, bool viewOnly)
        {
            string dir = Path.Combine(UserDir, "Shared with me", drive, name);
            Directory.CreateDirectory(dir);
            if (viewOnly) File.WriteAllText(Path.Combine(dir, ".teltalor-view-only"), "");
            return dir;
        }

        // The stand-in's build, looked for above the test assembly's folder.
        private static string FindExe()
        {
            // Both start folders are walked upward to the root, and the first DriveServer.exe
            // found wins.
            foreach (string start in new[] { Path.GetDirectoryName(typeof(TestServer).Assembly.Location), AppDomain.CurrentDomain.BaseDirectory })
            {
                for (DirectoryInfo dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string exe = Path.Combine(dir.FullName, "stubs", "DriveServer", "bin", "DriveServer.exe");
                    if (File.Exists(exe)) return exe;
                }
            }
            throw new FileNotFoundException("stubs/DriveServer/bin/DriveServer.exe is not built: run `dotnet build stubs/DriveServer`.");
        }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                {
                    _process.StandardInput.Close();
                    if (!_process.WaitForExit(10000)) _process.Kill();
                }
            }
            catch (Exception) { }
            // Errors are swallowed so Dispose can also run after a failed start or a process that
            // has already exited.
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }
    }
}
