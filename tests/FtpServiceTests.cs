/*
 * Drives FtpService through its public members against the shared FtpServers fixture, which xUnit
 * passes to the constructor. Each test makes its own server folder, connects through Connected or
 * Service, then checks the returned results (Success, StatusCode, Message) alongside the real
 * files under the server root and the client-side paths. Session state is checked through the
 * session log, events and properties such as LastStatusCode. The DOS listing test alone reaches
 * private static parsers by reflection. Sessions left open at the end of a test end when the
 * fixture stops the servers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using FtpComLib;
using Xunit;

namespace FtpComLib.Tests
{
    /// <summary>
    /// Drives FtpService as a COM host does, against stubs/ftpserver.py; one test a job of
    /// ../shared/JOBS.md, then the error paths those jobs rest on.
    /// </summary>
    public sealed class FtpServiceTests : IClassFixture<FtpServers>
    {
        private readonly FtpServers _ftp;

        public FtpServiceTests(FtpServers ftp) => _ftp = ftp;

        /// <summary>
        /// Sets the passive flag before Connect so the session uses it; the reply message is the
        /// assertion text, so a failed login shows the server's words.
        /// </summary>
        private FtpService Connected(string mode = "plain", bool passive = true)
        {
            var svc = _ftp.Service(mode);
            svc.GetConfig().UsePassiveMode = passive;
            var r = svc.Connect();
            Assert.True(r.Success, r.Message);
            return svc;
        }

        /// <summary>
        /// Accepts both item kinds the service returns, IFtpFileInfo from listings and
        /// IFtpDirectoryEntry from directory arrays; any other type throws InvalidCastException.
        /// Sorting makes comparisons independent of the server's order.
        /// </summary>
        private static string[] Names(object[] items) =>
            items.Select(i => i is IFtpFileInfo f ? f.Name : ((IFtpDirectoryEntry)i).Name).OrderBy(n => n).ToArray();

        // ── 1. configure ──────────────────────────────────────────────────────

        [Fact]
        public void Configure_ConnectReadsTheConfigObject_WithDefaultsThatTransfer()
        {
            var remote = _ftp.Folder("config", out var local);
            File.WriteAllText(Path.Combine(local, "f.txt"), "defaults");

            var svc = new FtpService();
            var cfg = svc.GetConfig();
            // GetConfig returns the same object on each call, so the settings written below are
            // the ones Connect reads.
            Assert.Same(cfg, svc.GetConfig());
            cfg.Host      = "127.0.0.1";
            cfg.Port      = _ftp.Port("plain");
            cfg.UserName  = FtpServers.User;
            cfg.Password  = FtpServers.Password;
            cfg.ProxyHost = "proxy.invalid";   // held only: Connect still goes straight to Host
            cfg.ProxyPort = 1;
            cfg.RetryCount = 3;

            // Only Host, Port and the login are set, so the transfer runs on the defaults.
            Assert.True(svc.Connect().Success);
            var target = _ftp.LocalFile();
            Assert.True(svc.DownloadFile(remote + "/f.txt", target).Success);
            Assert.Equal("defaults", File.ReadAllText(target));
            svc.Disconnect();
        }

        // ── 2. plain session ──────────────────────────────────────────────────

        [Fact]
        public void Session_LogsInPinsBinaryAndEntersStartupDirectory()
        {
            // The local path is discarded; only the server's path is needed.
            var remote = _ftp.Folder("startup", out _);
            var svc = _ftp.Service();
            svc.GetConfig().StartupDirectory = remote;

            var r = svc.Connect();
            Assert.True(r.Success, r.Message);
            // 230 is the login-accepted reply.
            Assert.Equal(230, r.StatusCode);
            Assert.True(svc.IsConnected);
            Assert.Equal(remote, svc.CurrentDirectory);
            // The log marks commands with ">> " and replies with "<< ".
            Assert.Contains(">> TYPE I", svc.GetSessionLog());

            svc.Disconnect();
            Assert.False(svc.IsConnected);
        }

        [Fact]
        public void Disconnect_RaisesOnDisconnectedOnce()
        {
            var svc   = Connected();
            var fired = 0;
            svc.OnDisconnected += () => fired++;

            svc.Disconnect();
            Assert.Equal(1, fired);
            Assert.False(svc.IsConnected);
            // A second Disconnect on a closed session raises no event.
            svc.Disconnect();
            Assert.Equal(1, fired);
        }

        [Fact]
        public void Connect_FailsOnWrongPasswordEmptyHostAndClosedPort()
        {
            var wrong = _ftp.Service();
            wrong.GetConfig().Password = "wrong";
            var r = wrong.Connect();
            Assert.False(r.Success);
            // 530 is the not-logged-in reply, and the failed login leaves the service
            // disconnected.
            Assert.Equal(530, r.StatusCode);
            Assert.False(wrong.IsConnected);

            var empty = _ftp.Service();
            empty.GetConfig().Host = "";
            // An empty host gives a failed result rather than an exception.
            Assert.False(empty.Connect().Success);

            var closed = _ftp.Service();
            // A port that FreePort has just released has no listener, so the connection is
            // refused.
            closed.GetConfig().Port = FtpServers.FreePort();
            var errors = new List<string>();
            var disconnects = 0;
            closed.OnError        += (op, code, msg) => errors.Add(op);
            closed.OnDisconnected += () => disconnects++;
            Assert.False(closed.Connect().Success);
            // OnError receives the operation name "Connect"; OnDisconnected does not fire because
            // no session was ever open.
            Assert.Equal(new[] { "Connect" }, errors);
            Assert.Equal(0, disconnects);
        }

        // ── 3, 4. explicit and implicit FTPS ──────────────────────────────────

        [Theory]
        [InlineData("explicit")]
        [InlineData("implicit")]
        public void Tls_ListsAndTransfersOverTls(string mode)
        {
            // The mode in the folder name keeps the two theory cases in separate folders.
            var remote = _ftp.Folder("tls-" + mode, out var local);
            var svc = Connected(mode);

            Assert.True(svc.UploadFile(_ftp.LocalFile("over tls"), remote + "/t.txt").Success);
            Assert.Equal("over tls", File.ReadAllText(Path.Combine(local, "t.txt")));
            Assert.Equal(new[] { "t.txt" }, Names(svc.ListDirectory(remote)));
            var target = _ftp.LocalFile();
            Assert.True(svc.DownloadFile(remote + "/t.txt", target).Success);
            Assert.Equal("over tls", File.ReadAllText(target));

            var log = svc.GetSessionLog();
            // Explicit mode upgrades the plain control connection with AUTH TLS, then PBSZ 0 and
            // PROT P for protected data; implicit mode starts in TLS, so no AUTH is sent.
            if (mode == "explicit")
                foreach (var cmd in new[] { ">> AUTH TLS", ">> PBSZ 0", ">> PROT P" })
                    Assert.Contains(cmd, log);
            else
                Assert.DoesNotContain("AUTH TLS", log);
        }

        [Fact]
        public void Tls_UntrustedCertificateFailsConnect()
        {
            var svc = _ftp.Service("implicit");
            // With trust-all off, the test expects the stub's certificate to be rejected and
            // Connect to fail.
            svc.GetConfig().TrustAllCertificates = false;
            Assert.False(svc.Connect().Success);
            Assert.False(svc.IsConnected);
        }

        // ── 5. directories ────────────────────────────────────────────────────

        [Fact]
        public void Directories_CreateChangeUpRemove_AndFailWithServerCode()
        {
            var remote = _ftp.Folder("dirs", out var local);
            var svc = Connected();

            var made = svc.CreateDirectory(remote + "/sub");
            Assert.True(made.Success);
            // CreateDirectory reports the created path in Message, and ChangeDirectory reports the
            // new current directory.
            Assert.Equal(remote + "/sub", made.Message);
            Assert.Equal(remote + "/sub", svc.ChangeDirectory(remote + "/sub").Message);
            Assert.Equal(remote + "/sub", svc.GetCurrentDirectory());
            Assert.True(svc.ChangeDirectoryUp().Success);
            Assert.Equal(remote, svc.CurrentDirectory);
            // A relative name, resolved against the current directory after CDUP.
            Assert.True(svc.RemoveDirectory("sub").Success);
            Assert.False(Directory.Exists(Path.Combine(local, "sub")));

            // Both calls run in order when the array is built, before the loop; 550 is the
            // server's reply for a missing directory.
            foreach (var failed in new[] { svc.ChangeDirectory("sub"), svc.RemoveDirectory("sub") })
            {
                Assert.False(failed.Success);
                Assert.Equal(550, failed.StatusCode);
            }
        }

        // ── 6. listing ────────────────────────────────────────────────────────

        [Theory]
        [InlineData("plain")]
        [InlineData("nomlsd")]
        public void Listing_GivesNamesSizesAndDirectoryFlags(string mode)
        {
            var remote = _ftp.Folder("list-" + mode, out var local);
            File.WriteAllText(Path.Combine(local, "a.txt"), "12345");
            Directory.CreateDirectory(Path.Combine(local, "sub"));
            var svc = Connected(mode);

            // The stub's nomlsd mode is the case where the last assertion expects the service to
            // list with LIST instead.
            var items = svc.ListDirectory(remote).Cast<IFtpFileInfo>().OrderBy(i => i.Name).ToArray();
            Assert.Equal(new[] { "a.txt", "sub" }, items.Select(i => i.Name));
            Assert.Equal(5, items[0].Size);
            Assert.False(items[0].IsDirectory);
            Assert.True(items[1].IsDirectory);
            // LastListCount keeps the count of the latest listing, two here.
            Assert.Equal(2, svc.LastListCount);

            svc.ChangeDirectory(remote);
            Assert.Equal(new[] { "a.txt", "sub" }, Names(svc.ListCurrentDirectory()));
            Assert.Equal(mode == "nomlsd", svc.GetSessionLog().Contains(">> LIST"));
        }

        [Fact]
        public void Listing_ParsesDosLines()
        {
            // The second line's name "a b.txt" contains a space, which checks that the whole
            // remainder after the size is kept as the name.
            const string raw = "12-13-26  09:22PM       <DIR>          sub\r\n"
                             + "12-13-26  09:23PM                 1234 a b.txt\r\n";
            var flags = BindingFlags.NonPublic | BindingFlags.Static;

            // GetMethod returns null if ParseList is renamed or becomes non-static, and the call
            // then throws NullReferenceException.
            var infos = ((List<object>)typeof(FtpService).GetMethod("ParseList", flags)
                .Invoke(null, new object[] { raw })).Cast<IFtpFileInfo>().ToArray();
            Assert.Equal(new[] { "sub", "a b.txt" }, infos.Select(i => i.Name));
            Assert.Equal(new[] { true, false }, infos.Select(i => i.IsDirectory));
            Assert.Equal(1234, infos[1].Size);

            var entries = ((List<FtpDirectoryEntry>)typeof(FtpService).GetMethod("ParseListToDirectoryEntry", flags)
                .Invoke(null, new object[] { raw })).ToArray();
            // Attributes read "D" for a directory and "A" for a file.
            Assert.Equal(new[] { "D", "A" }, entries.Select(e => e.Attributes));
            Assert.Equal(1234, entries[1].Size);
        }

        // ── 7. directory arrays ───────────────────────────────────────────────

        [Theory]
        [InlineData("plain")]
        [InlineData("nomlsd")]
        public void DirectoryArray_MasksNamesAndGivesEntries(string mode)
        {
            var remote = _ftp.Folder("array-" + mode, out var local);
            File.WriteAllText(Path.Combine(local, "a.txt"), "123");
            File.WriteAllText(Path.Combine(local, "b.log"), "4567");
            Directory.CreateDirectory(Path.Combine(local, "sub"));
            var svc = Connected(mode);

            // "?.TXT" matches a single-character name ending in .txt regardless of case: a.txt
            // qualifies, b.log and sub do not.
            Assert.Equal(new object[] { "a.txt" }, svc.GetDirectoryArray(remote, "?.TXT"));
            Assert.Equal(1, svc.LastDirectoryCount);
            // No match gives a one-element array holding "" rather than an empty array.
            Assert.Equal(new object[] { "" }, svc.GetDirectoryArray(remote, "*.none"));

            svc.ChangeDirectory(remote);
            var entries = svc.GetDirectoryArrayCurrent().Cast<IFtpDirectoryEntry>().OrderBy(e => e.Name).ToArray();
            Assert.Equal(new[] { "a.txt", "b.log", "sub" }, entries.Select(e => e.Name));
            // Sizes are doubles; after sorting by name the first two are a.txt (3) and b.log (4).
            Assert.Equal(new[] { 3.0, 4.0 }, entries.Take(2).Select(e => e.Size));
            Assert.Equal(new[] { false, false, true }, entries.Select(e => e.IsDirectory));
            Assert.Equal("D", entries[2].Attributes);
            Assert.Equal(3, svc.LastDirectoryCount);
        }

        // ── 8. download ───────────────────────────────────────────────────────

        [Fact]
        public void Download_BinaryResumeAscii_AndMissingRemoteFile()
        {
            var remote = _ftp.Folder("download", out var local);
            // The byte cast wraps i to i mod 256, so every byte value appears and any text
            // conversion would alter the data.
            var bytes  = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(local, "data.bin"), bytes);
            File.WriteAllText(Path.Combine(local, "text.txt"), "one\ntwo\n");
            var svc    = Connected();
            var target = _ftp.LocalFile();

            var r = svc.DownloadFile(remote + "/data.bin", target);
            Assert.True(r.Success, r.Message);
            // 226 is the closing transfer-complete reply.
            Assert.Equal(226, r.StatusCode);
            Assert.Equal(bytes, File.ReadAllBytes(target));

            // Cut the target to its first 1000 bytes; resuming at offset 1000 must append the
            // other 4000 and give the whole file back.
            File.WriteAllBytes(target, bytes.Take(1000).ToArray());
            Assert.True(svc.DownloadFileResume(remote + "/data.bin", target, 1000).Success);
            Assert.Equal(bytes, File.ReadAllBytes(target));

            Assert.True(svc.DownloadFileAscii(remote + "/text.txt", target).Success);
            // The ASCII download gives CRLF line ends where the server file has LF.
            Assert.Equal("one\r\ntwo\r\n", File.ReadAllText(target));

            var missing = svc.DownloadFile(remote + "/none.bin", target);
            Assert.False(missing.Success);
            Assert.Equal(550, missing.StatusCode);

            // A local file that can't be written fails alone: the next reply stays in step.
            Assert.False(svc.DownloadFile(remote + "/data.bin", Path.Combine(local, "no-folder", "x.bin")).Success);
            // GetFileSize still answers after the failed write; text.txt is 8 bytes ("one\n" plus
            // "two\n").
            Assert.Equal(new[] { 5000.0, 8.0 }, new[] { svc.GetFileSize(remote + "/data.bin"), svc.GetFileSize(remote + "/text.txt") });
        }

        // ── 9. upload ─────────────────────────────────────────────────────────

        [Fact]
        public void Upload_BinaryAppendAscii_AndMissingLocalFile()
        {
            var remote = _ftp.Folder("upload", out var local);
            var source = _ftp.LocalFile("line\r\n");
            var svc    = Connected();

            Assert.True(svc.UploadFile(source, remote + "/u.txt").Success);
            Assert.Equal("line\r\n", File.ReadAllText(Path.Combine(local, "u.txt")));
            Assert.True(svc.UploadFileAppend(source, remote + "/u.txt").Success);
            Assert.Equal("line\r\nline\r\n", File.ReadAllText(Path.Combine(local, "u.txt")));
            Assert.True(svc.UploadFileAscii(source, remote + "/a.txt").Success);
            // The ASCII upload stores CRLF as LF on the server.
            Assert.Equal("line\n", File.ReadAllText(Path.Combine(local, "a.txt")));

            // LocalFile with no content names a file that does not exist; the upload fails and no
            // remote file is created.
            Assert.False(svc.UploadFile(_ftp.LocalFile(), remote + "/m.txt").Success);
            Assert.False(File.Exists(Path.Combine(local, "m.txt")));

            // A local file that another program holds fails alone: the next reply stays in step.
            using (new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.False(svc.UploadFile(source, remote + "/h.txt").Success);
            // u.txt holds two 6-byte lines, 12 bytes; a.txt holds 5.
            Assert.Equal(new[] { 12.0, 5.0 }, new[] { svc.GetFileSize(remote + "/u.txt"), svc.GetFileSize(remote + "/a.txt") });
        }

        [Fact]
        public void AsciiTransfer_LeavesTheSessionOnBinaryForSize()
        {
            var remote = _ftp.Folder("ascii", out var local);
            var svc    = Connected();

            Assert.True(svc.UploadFileAscii(_ftp.LocalFile("one\r\ntwo\r\n"), remote + "/a.txt").Success);
            Assert.True(svc.FileExists(remote + "/a.txt"));
            // SIZE must match the bytes on disk, which the test takes to mean the session is back
            // in binary after the ASCII upload.
            Assert.Equal(new FileInfo(Path.Combine(local, "a.txt")).Length, svc.GetFileSize(remote + "/a.txt"));
        }

        // ── 10. remote files ──────────────────────────────────────────────────

        [Fact]
        public void RemoteFiles_SizeDateExistsRenameDelete_AndMissingFiles()
        {
            var remote = _ftp.Folder("files", out var local);
            // A fixed UTC time; GetFileDateTime answers in local time as "yyyy-MM-dd HH:mm:ss", so
            // the expectation converts it the same way.
            var when   = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            File.WriteAllText(Path.Combine(local, "f.txt"), "hello");
            File.SetLastWriteTimeUtc(Path.Combine(local, "f.txt"), when);
            var svc = Connected();

            Assert.True(svc.FileExists(remote + "/f.txt"));
            Assert.Equal(5, svc.GetFileSize(remote + "/f.txt"));
            Assert.Equal(when.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), svc.GetFileDateTime(remote + "/f.txt"));
            Assert.True(svc.RenameFile(remote + "/f.txt", remote + "/g.txt").Success);
            Assert.True(File.Exists(Path.Combine(local, "g.txt")));
            Assert.True(svc.DeleteFile(remote + "/g.txt").Success);
            Assert.False(File.Exists(Path.Combine(local, "g.txt")));

            Assert.False(svc.FileExists(remote + "/g.txt"));
            // Missing files give -1 and "" instead of exceptions.
            Assert.Equal(-1, svc.GetFileSize(remote + "/g.txt"));
            Assert.Equal("", svc.GetFileDateTime(remote + "/g.txt"));
            Assert.False(svc.RenameFile(remote + "/g.txt", remote + "/h.txt").Success);
            Assert.False(svc.DeleteFile(remote + "/g.txt").Success);
        }

        // ── 11. raw command ───────────────────────────────────────────────────

        [Fact]
        public void SendCommand_SucceedsForRepliesBelow400()
        {
            var svc  = Connected();
            var noop = svc.SendCommand("NOOP");
            Assert.True(noop.Success);
            Assert.Equal(200, noop.StatusCode);
            // Message holds the raw reply, code first.
            Assert.StartsWith("200 ", noop.Message);

            var bad = svc.SendCommand("XYZZY");
            Assert.False(bad.Success);
            // 500 is the unknown-command reply; codes of 400 and above count as failure.
            Assert.Equal(500, bad.StatusCode);
        }

        // ── 12. state and errors ──────────────────────────────────────────────

        [Fact]
        public void State_CallsBeforeConnectThrow_AndLastReplyIsKept()
        {
            var svc = _ftp.Service();
            // Before Connect these calls throw COMException, which a COM host receives as an
            // error.
            Assert.Throws<COMException>(() => svc.GetCurrentDirectory());
            Assert.Throws<COMException>(() => svc.ListCurrentDirectory());
            Assert.Throws<COMException>(() => svc.DownloadFile("/x", _ftp.LocalFile()));
            Assert.Throws<COMException>(() => svc.SendCommand("NOOP"));

            Assert.True(svc.Connect().Success);
            var r = svc.SendCommand("SIZE /no-such-file");
            // LastStatusCode and LastMessage keep the reply of the latest command after the call
            // returns.
            Assert.Equal(550, svc.LastStatusCode);
            Assert.Equal(r.Message, svc.LastMessage);
        }

        // ── 13. session log ───────────────────────────────────────────────────

        [Fact]
        public void SessionLog_MasksPasswordRaisesOnLog_AndStopsWhenDisabled()
        {
            var svc    = _ftp.Service();
            var events = new List<string>();
            // The handler adds the same ">> " or "<< " mark the log uses, so events and log can be
            // checked with the same strings.
            svc.OnLog += (msg, isCommand) => events.Add((isCommand ? ">> " : "<< ") + msg);
            Assert.True(svc.Connect().Success);

            var log = svc.GetSessionLog();
            Assert.Contains(">> USER " + FtpServers.User, log);
            Assert.Contains(">> PASS ****", log);
            Assert.Contains("<< 230", log);
            // Checks the log and every event text together for the password.
            Assert.DoesNotContain(FtpServers.Password, log + string.Join("\n", events));
            Assert.Contains(">> PASS ****", events);

            svc.ClearLog();
            Assert.Equal("", svc.GetSessionLog());
            // Once LogEnabled is false, NOOP adds nothing to the log and raises no OnLog event.
            svc.LogEnabled = false;
            var seen = events.Count;
            svc.SendCommand("NOOP");
            Assert.Equal("", svc.GetSessionLog());
            Assert.Equal(seen, events.Count);
        }

        // ── 14. progress ──────────────────────────────────────────────────────

        [Fact]
        public void Progress_CountsBytesAgainstTheFileSize()
        {
            var remote = _ftp.Folder("progress", out var local);
            // Seed 1 makes the content the same on each run; 100000 bytes is enough that the test
            // expects more than one progress event.
            var bytes  = new byte[100000];
            new Random(1).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(local, "p.bin"), bytes);
            var svc    = Connected();
            var seen   = new List<(string Name, double Done, double Total)>();
            svc.OnProgress += (name, done, total, percent) => seen.Add((name, done, total));

            Assert.True(svc.DownloadFile(remote + "/p.bin", _ftp.LocalFile()).Success);
            Assert.True(seen.Count > 1);
            // Each event carries the bare file name and the full size as its total.
            Assert.All(seen, p => Assert.Equal(("p.bin", (double)bytes.Length), (p.Name, p.Total)));
            // Sorting leaves the sequence unchanged only if the done counts never go down.
            Assert.Equal(seen.Select(p => p.Done).OrderBy(d => d), seen.Select(p => p.Done));
            Assert.Equal(bytes.Length, svc.ProgressBytesTransferred);
            Assert.Equal(bytes.Length, svc.ProgressTotalBytes);
            Assert.Equal(100, svc.ProgressPercent);
        }

        // ── 15. active mode ───────────────────────────────────────────────────

        [Fact]
        public void ActiveMode_ListsUploadsAndDownloadsOverPort()
        {
            var remote = _ftp.Folder("active", out var local);
            // Passive off makes the service use active mode.
            var svc    = Connected(passive: false);

            Assert.True(svc.UploadFile(_ftp.LocalFile("active bytes"), remote + "/a.txt").Success);
            Assert.Equal("active bytes", File.ReadAllText(Path.Combine(local, "a.txt")));
            Assert.Equal(new[] { "a.txt" }, Names(svc.ListDirectory(remote)));
            var target = _ftp.LocalFile();
            Assert.True(svc.DownloadFile(remote + "/a.txt", target).Success);
            Assert.Equal("active bytes", File.ReadAllText(target));
            // PORT carries the client's address and port as six comma-separated numbers, here
            // starting with loopback 127,0,0,1.
            Assert.Contains(">> PORT 127,0,0,1,", svc.GetSessionLog());
        }
    }
}
