/*
 * Test fixture that xUnit builds once for the test class and disposes after it. Tests read a
 * mode's port with Port, get a configured but unconnected FtpService from Service, make an empty
 * server-side folder with Folder and get client-side paths from LocalFile. All four stub processes
 * serve the same Root, so a file written under Root is visible through every mode, and each test
 * keeps apart from the others by using its own folder name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FtpComLib;

namespace FtpComLib.Tests
{
    /// <summary>
    /// Starts stubs/ftpserver.py once per run in each of its four modes, on free loopback ports,
    /// all serving one temporary folder, and stops them at the end.
    /// </summary>
    public sealed class FtpServers : IDisposable
    {
        public const string User     = "tester";
        public const string Password = "secret";

        /// <summary>
        /// The GUID suffix gives each run its own folders under the temp path; Root is passed to
        /// every stub as the folder it serves.
        /// </summary>
        public string Root  { get; } = Path.Combine(Path.GetTempPath(), "ftpcomlib-" + Guid.NewGuid().ToString("N"));
        public string Local { get; } = Path.Combine(Path.GetTempPath(), "ftpcomlib-local-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Keyed by mode name; Port throws KeyNotFoundException for a mode that was not started.
        /// </summary>
        private readonly Dictionary<string, int> _ports   = new Dictionary<string, int>();
        private readonly List<Process>           _servers = new List<Process>();

        public FtpServers()
        {
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(Local);
            var stub = FindStub();
            foreach (var mode in new[] { "plain", "explicit", "implicit", "nomlsd" })
            {
                var port = FreePort();
                // Runs the stub with the interpreter at /usr/bin/python3, so that path must exist
                // on the test machine.
                var psi  = new ProcessStartInfo("/usr/bin/python3")
                {
                    UseShellExecute       = false,
                    RedirectStandardError = true,
                };
                // ArgumentList passes each value as its own argument, so a temp path with spaces
                // needs no quoting; the stub receives them in the order script, port, root, user,
                // password, mode.
                foreach (var arg in new[] { stub, port.ToString(), Root, User, Password, mode })
                    psi.ArgumentList.Add(arg);
                var server = Process.Start(psi);
                // Reads the redirected stderr asynchronously so the pipe is drained; no
                // ErrorDataReceived handler is attached, so the lines are dropped.
                server.BeginErrorReadLine();
                _servers.Add(server);
                _ports[mode] = port;
            }
            // Waiting only after all four are started lets them start up side by side.
            foreach (var port in _ports.Values)
                WaitForPort(port);
        }

        public int Port(string mode) => _ports[mode];

        /// <summary>A service configured for one server mode; Connect is left to the caller.</summary>
        public FtpService Service(string mode = "plain")
        {
            var svc = new FtpService();
            var cfg = svc.GetConfig();
            cfg.Host                 = "127.0.0.1";
            cfg.Port                 = Port(mode);
            cfg.UserName             = User;
            cfg.Password             = Password;
            // Maps explicit to 1 and implicit to 2; plain and nomlsd both get 0.
            cfg.Encryption           = mode == "explicit" ? 1 : mode == "implicit" ? 2 : 0;
            // Makes the client accept the stub's certificate in the TLS modes.
            cfg.TrustAllCertificates = true;
            return svc;
        }

        /// <summary>A folder of the server's root, made anew, with its path as the server sees it.</summary>
        public string Folder(string name, out string local)
        {
            // Deletes a folder left from an earlier use so each test starts empty; Folder("dirs")
            // gives local Root/dirs and returns "/dirs".
            local = Path.Combine(Root, name);
            if (Directory.Exists(local)) Directory.Delete(local, true);
            Directory.CreateDirectory(local);
            return "/" + name;
        }

        /// <summary>A new path on the client's side, written with the content when one is given.</summary>
        public string LocalFile(string content = null)
        {
            // With no content the path is returned but no file is created, which tests use as a
            // download target or as a missing upload source.
            var path = Path.Combine(Local, Guid.NewGuid().ToString("N"));
            if (content != null) File.WriteAllText(path, content);
            return path;
        }

        public void Dispose()
        {
            foreach (var server in _servers)
            {
                // Kill throws if the process has already exited; the error is swallowed so the
                // remaining servers are still stopped.
                try { server.Kill(); server.WaitForExit(5000); } catch { }
            }
            try { Directory.Delete(Root, true); Directory.Delete(Local, true); } catch { }
        }

        private static string FindStub()
        {
            // Walks up from the test output folder through every parent, so the stub is found
            // however deep the build output sits.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var stub = Path.Combine(dir.FullName, "stubs", "ftpserver.py");
                if (File.Exists(stub)) return stub;
            }
            throw new FileNotFoundException("stubs/ftpserver.py not found above " + AppContext.BaseDirectory);
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system pick a free loopback port; the listener is stopped
            // at once so the stub can bind the number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitForPort(int port)
        {
            // After 20 seconds the exception filter turns false, so the SocketException escapes
            // and the fixture fails to build.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (true)
            {
                try
                {
                    // A successful connect shows the server is listening; the probe is closed
                    // straight away.
                    using (var probe = new TcpClient()) probe.Connect(IPAddress.Loopback, port);
                    return;
                }
                catch (SocketException) when (DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
