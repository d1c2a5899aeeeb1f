/*
 * Implements an FTP client session for COM callers. Connect opens the control connection (plain,
 * implicit TLS or explicit AUTH TLS), logs in, sets binary type and records the working directory,
 * and every other server operation then requires that session. Each operation takes _lock and
 * talks to the server through Cmd and ReadResp, which write one command line and read a possibly
 * multi-line reply, keeping its code and text as the last status. Listings and transfers open a
 * second data connection per command, passive through PASV or active through PORT, and read the
 * final reply only after the data stream is closed. Listing text is parsed from MLSD facts,
 * falling back to DOS or Unix LIST lines, while progress, log lines, errors and disconnection are
 * reported through events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace FtpComLib
{
    // ── COM class ─────────────────────────────────────────────────────────────

    [ComVisible(true)]
    [Guid("C1000004-CAFE-CAFE-CAFE-CAFECAFECAFE")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("BrimetroFtp.FtpService")]
    [ComSourceInterfaces(typeof(IFtpServiceEvents))]
    public sealed class FtpService : IFtpService, IDisposable
    {
        // ── Events ────────────────────────────────────────────────────────────
        [ComVisible(false)] public delegate void ProgressDelegate(string tcFileName, double tnBytesTransferred, double tnTotalBytes, double tnPercent);
        /// <summary>
        /// tlIsCommand is true for a line sent by Cmd and false for a reply read by ReadResp; the
        /// message arrives trimmed and without the "&gt;&gt; " or "&lt;&lt; " prefix used in the
        /// session log.
        /// </summary>
        [ComVisible(false)] public delegate void LogDelegate(string tcMessage, bool tlIsCommand);
        [ComVisible(false)] public delegate void DisconnectedDelegate();
        /// <summary>
        /// Every FireError call in this class passes -1 as the status code, so handlers get the
        /// failure text only through tcMessage.
        /// </summary>
        [ComVisible(false)] public delegate void ErrorDelegate(string tcOperation, int tnStatusCode, string tcMessage);

        /// <summary>
        /// Raised once per buffer written in CopyWithProgress; the total is -1 and the percent -1
        /// when the remote size could not be read.
        /// </summary>
        public event ProgressDelegate   OnProgress;
        public event LogDelegate        OnLog;
        /// <summary>
        /// Raised only by CleanupConn(true), which only Disconnect calls, and only when a session
        /// was up; Connect failures and Dispose never raise it.
        /// </summary>
        public event DisconnectedDelegate OnDisconnected;
        public event ErrorDelegate      OnError;

        // ── Internal state ────────────────────────────────────────────────────
        private readonly object            _lock    = new object();
        /// <summary>
        /// The same instance is handed out by GetConfig, so settings changed through it are read by
        /// the next Connect and by each transfer.
        /// </summary>
        private readonly FtpConfiguration  _cfg     = new FtpConfiguration();

        /// <summary>
        /// Control connection: _control is either the socket stream of _client or an SslStream
        /// wrapped around it, and _reader and _writer must be rebuilt each time _control is
        /// replaced.
        /// </summary>
        private TcpClient _client;
        private Stream    _control;
        private StreamReader _reader;
        private StreamWriter _writer;
        /// <summary>
        /// Set true only as the last step of a successful Connect; CheckConn gates every server
        /// operation on it and CleanupConn clears it first.
        /// </summary>
        private bool      _connected;
        /// <summary>
        /// Used only in active mode: created by OpenDataConn and accepted from, then stopped, by
        /// GetDataStream.
        /// </summary>
        private TcpListener _dataListener;

        /// <summary>
        /// Cached from the server's PWD reply, refreshed after CWD, CDUP and GetCurrentDirectory;
        /// also the path for ListCurrentDirectory and the base for SIZE lookups.
        /// </summary>
        private string _currentDirectory   = "/";
        /// <summary>
        /// Overwritten by every ReadResp, so it always holds the most recent reply text, including
        /// multi-line replies joined by newlines.
        /// </summary>
        private string _lastMessage        = "";
        /// <summary>
        /// Set by InternalList, 0 when both MLSD and LIST fail.
        /// </summary>
        private int    _lastListCount;
        /// <summary>
        /// Set by InternalGetDirectoryArray after mask filtering, 0 when both MLSD and LIST fail.
        /// </summary>
        private int    _lastDirectoryCount;
        private int    _lastStatusCode;
        private double _progressBytes;
        /// <summary>
        /// -1 means the total is unknown; ProgressPercent then reports -1 instead of dividing.
        /// </summary>
        private double _progressTotal      = -1;

        /// <summary>
        /// Whole-session transcript, one line per command or reply, prefixed "&gt;&gt; " for sent
        /// lines and "&lt;&lt; " for received ones.
        /// </summary>
        private readonly StringBuilder _log     = new StringBuilder(4096);
        private bool                   _logEnabled = true;

        // ── Regex (compiled once) ─────────────────────────────────────────────
        private static readonly Regex _rxUnix = new Regex(
            @"^(?<perms>[dl\-][rwxst\-]{9})\s+\d+\s+(?<owner>\S+)\s+(?<group>\S+)\s+(?<size>\d+)\s+(?<month>\w+)\s+(?<day>\d+)\s+(?<yr>[\d:]+)\s+(?<name>.+)$",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches DOS/IIS style lines: a two-digit MM-DD-YY date, a 12-hour hh:mm time ending in
        /// AM or PM, then either &lt;DIR&gt; or a byte count, then the name.
        /// </summary>
        private static readonly Regex _rxDos = new Regex(
            @"^(?<date>\d{2}-\d{2}-\d{2}\s+\d{2}:\d{2}[AP]M)\s+(?<size><DIR>|\d+)\s+(?<name>.+)$",
            RegexOptions.Compiled);

        /// <summary>
        /// The empty first element makes Array.IndexOf return the month number 1 to 12 directly; an
        /// unknown month gives -1 and the callers' idx &gt; 0 check skips the date.
        /// </summary>
        private static readonly string[] _months = { "", "jan","feb","mar","apr","may","jun","jul","aug","sep","oct","nov","dec" };

        // ═════════════════════════════════════════════════════════════════════
        //  PUBLIC API
        // ═════════════════════════════════════════════════════════════════════

        // ── Config ────────────────────────────────────────────────────────────

        public IFtpConfiguration GetConfig() => _cfg;

        // ── Session ───────────────────────────────────────────────────────────

        public IFtpResult Connect()
        {
            // The whole connect sequence runs under the lock so no other call can send commands on
            // a half-built session.
            lock (_lock)
            {
                // A second Connect leaves the live session untouched and reports success with
                // status 0.
                if (_connected) return FtpResult.Ok("Already connected.", 0);

                try
                {
                    // These timeouts apply to every blocking send and receive on the control
                    // socket, including the ReadLine calls in ReadResp.
                    _client = new TcpClient
                    {
                        SendTimeout    = _cfg.SendTimeoutMs,
                        ReceiveTimeout = _cfg.ReadTimeoutMs,
                    };

                    // BeginConnect plus a wait on its handle bounds the connect attempt by
                    // ConnectTimeoutMs.
                    var ar = _client.BeginConnect(_cfg.Host, _cfg.Port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(_cfg.ConnectTimeoutMs))
                    {
                        // The finally block also runs CleanupConn because _connected is still
                        // false.
                        _client.Close();
                        return FtpResult.Fail("Connection timed out.", -1);
                    }
                    // EndConnect throws if the connection attempt failed; the catch below turns
                    // that into a failed result.
                    _client.EndConnect(ar);

                    // For implicit TLS the handshake happens before any FTP text, so the greeting
                    // below is already read over TLS.
                    _control = _client.GetStream();

                    // Implicit TLS: wrap immediately (port 990)
                    if (_cfg.EncryptionEnum == FtpEncryption.Implicit)
                        _control = NegotiateTls(_control);

                    // Reader and writer must exist before the first ReadResp; they are built over
                    // whichever stream is current.
                    SetupReaderWriter();

                    // Read server greeting
                    var greet = ReadResp();
                    // Anything other than 220 ends the attempt, and the finally block closes the
                    // connection since no session was established.
                    if (greet.Code != 220)
                        return FtpResult.Fail("Unexpected greeting: " + greet.Msg, greet.Code);

                    // Explicit TLS: AUTH TLS upgrade before USER
                    if (_cfg.EncryptionEnum == FtpEncryption.Explicit)
                    {
                        // AUTH TLS must be answered with 234 before the stream may be wrapped; any
                        // other code fails the connect.
                        var tlsResp = Cmd("AUTH TLS");
                        if (tlsResp.Code != 234)
                            return FtpResult.Fail("AUTH TLS rejected: " + tlsResp.Msg, tlsResp.Code);

                        // The TLS layer wraps the same control stream, and the reader and writer
                        // are rebuilt over it; without that, later commands would still go over
                        // the plain stream.
                        _control = NegotiateTls(_control);
                        SetupReaderWriter();

                        // PBSZ 0 and PROT P ask for a protected data channel; their replies are
                        // not checked, and GetDataStream wraps data connections in TLS whenever
                        // encryption is not None.
                        Cmd("PBSZ 0");
                        Cmd("PROT P");
                    }

                    // 331 means a password is required; 230 means the user is already logged in;
                    // any other USER reply fails the connect.
                    var userResp = Cmd("USER " + _cfg.UserName);
                    if (userResp.Code == 331)
                    {
                        var passResp = Cmd("PASS " + _cfg.Password);
                        if (passResp.Code != 230)
                            return FtpResult.Fail("Login failed: " + passResp.Msg, passResp.Code);
                    }
                    else if (userResp.Code != 230)
                        return FtpResult.Fail("USER command failed: " + userResp.Msg, userResp.Code);

                    // Always pin transfer type to binary — TYPE A would corrupt .exe/.bin/.zip
                    Cmd("TYPE I");

                    // The CWD reply is not checked; the PWD that follows records wherever the
                    // server actually ended up.
                    if (!string.IsNullOrEmpty(_cfg.StartupDirectory))
                        Cmd("CWD " + _cfg.StartupDirectory);

                    // ParsePwd takes the quoted path from the reply and falls back to "/" when
                    // there is none.
                    _currentDirectory = ParsePwd(Cmd("PWD").Msg);

                    // Set only after every step succeeded; any early return leaves it false so the
                    // finally block tears the connection down.
                    _connected = true;
                    return FtpResult.Ok("Connected to " + _cfg.Host + ":" + _cfg.Port, 230);
                }
                catch (Exception ex)
                {
                    // Releases whatever was opened so far, without raising OnDisconnected, before
                    // reporting the exception text with status -1.
                    CleanupConn(false);
                    FireError("Connect", -1, ex.Message);
                    return FtpResult.Fail(ex.Message, -1);
                }
                finally
                {
                    // A Connect that ends without a session closes the control connection.
                    if (!_connected) CleanupConn(false);
                }
            }
        }

        /// <summary>
        /// A QUIT failure is ignored; cleanup runs either way, and calling this without a session
        /// only resets the fields.
        /// </summary>
        public void Disconnect()
        {
            lock (_lock)
            {
                if (_connected)
                {
                    // Sent only while a session is up, since Cmd needs the writer that CleanupConn
                    // nulls.
                    try { Cmd("QUIT"); } catch { }
                }
                // Passing _connected raises OnDisconnected only when a real session is being
                // closed.
                CleanupConn(_connected);
            }
        }

        // ── Directory ─────────────────────────────────────────────────────────

        public IFtpResult ChangeDirectory(string path)
        {
            lock (_lock)
            {
                // CheckConn throws a COMException instead of returning a failed result when no
                // session is open.
                CheckConn();
                var r = Cmd("CWD " + path);
                // On 250 the path is re-read through PWD, so a relative CWD still leaves
                // _currentDirectory holding the absolute path the server reports.
                if (r.Code == 250)
                {
                    _currentDirectory = ParsePwd(Cmd("PWD").Msg);
                    return FtpResult.Ok(_currentDirectory, 250);
                }
                // The failure carries the server's reply text and code unchanged.
                return FtpResult.Fail(r.Msg, r.Code);
            }
        }

        public IFtpResult ChangeDirectoryUp()
        {
            lock (_lock)
            {
                CheckConn();
                var r = Cmd("CDUP");
                // CDUP success is accepted as either 200 or 250, and the returned code is
                // whichever the server sent.
                if (r.Code == 200 || r.Code == 250)
                {
                    _currentDirectory = ParsePwd(Cmd("PWD").Msg);
                    return FtpResult.Ok(_currentDirectory, r.Code);
                }
                return FtpResult.Fail(r.Msg, r.Code);
            }
        }

        public string GetCurrentDirectory()
        {
            lock (_lock)
            {
                CheckConn();
                // Always asks the server, unlike the CurrentDirectory property, which returns the
                // cached value.
                _currentDirectory = ParsePwd(Cmd("PWD").Msg);
                return _currentDirectory;
            }
        }

        public IFtpResult CreateDirectory(string path)
        {
            lock (_lock)
            {
                CheckConn();
                var r = Cmd("MKD " + path);
                // The 257 reply quotes the created path, for example 257 "/pub/new" created gives
                // "/pub/new"; a reply without quotes yields "/".
                return r.Code == 257
                    ? FtpResult.Ok(ParsePwd(r.Msg), 257)
                    : FtpResult.Fail(r.Msg, r.Code);
            }
        }

        public IFtpResult RemoveDirectory(string path)
        {
            lock (_lock)
            {
                CheckConn();
                var r = Cmd("RMD " + path);
                // Success reports the text "OK" with status 0 rather than the server's 250.
                return r.Code == 250
                    ? FtpResult.Ok("OK", 0)
                    : FtpResult.Fail(r.Msg, r.Code);
            }
        }

        public object[] ListDirectory(string path)
        {
            lock (_lock)
            {
                CheckConn();
                // Returns FtpFileInfo objects built by ParseMlsd or ParseList.
                return InternalList(path);
            }
        }

        public object[] ListCurrentDirectory()
        {
            lock (_lock)
            {
                CheckConn();
                return InternalList(_currentDirectory);
            }
        }

        public object[] GetDirectoryArray(string path, string mask)
        {
            lock (_lock)
            {
                CheckConn();
                // Entries are FtpDirectoryEntry objects, already filtered by mask and with sizes
                // filled in where SIZE could provide them.
                var entries = InternalGetDirectoryArray(path, mask);

                // Pad to at least 1 element so VFP ALEN >= 1
                if (entries.Length == 0)
                    return new object[] { "" };

                // Return names only so old VFP callers can still use it
                var names = new object[entries.Length];
                // Only the names are copied out, so sizes, dates and attributes are not returned
                // here.
                for (int i = 0; i < entries.Length; i++)
                    names[i] = ((FtpDirectoryEntry)entries[i]).Name;
                return names;
            }
        }

        /// <summary>
        /// Unlike GetDirectoryArray, returns the FtpDirectoryEntry objects themselves with no mask
        /// and no padding, so the array may be empty.
        /// </summary>
        public object[] GetDirectoryArrayCurrent()
        {
            lock (_lock)
            {
                CheckConn();
                return InternalGetDirectoryArray(_currentDirectory, "*.*");
            }
        }

        private object[] InternalGetDirectoryArray(string path, string mask)
        {
            // An empty, "*.*" or "*" mask means no filtering.
            bool useMask = !string.IsNullOrEmpty(mask) && mask != "*.*" && mask != "*";
            List<FtpDirectoryEntry> entries = null;

            try
            {
                // An empty path lists the server's current directory.
                var mlsdCommand = string.IsNullOrEmpty(path) ? "MLSD" : "MLSD " + path;
                // DataTransfer returns null when the server refuses the command, and any exception
                // is swallowed, so both cases fall through to LIST.
                var raw = DataTransfer(mlsdCommand);
                if (raw != null)
                    entries = ParseMlsdToDirectoryEntry(raw);
            }
            catch { }

            // Reached when MLSD was refused, threw, or produced no list.
            if (entries == null)
            {
                try
                {
                    var listCommand = string.IsNullOrEmpty(path) ? "LIST" : "LIST " + path;
                    // A refused LIST yields an empty result instead of an error.
                    entries = ParseListToDirectoryEntry(DataTransfer(listCommand) ?? "");
                }
                catch (Exception ex)
                {
                    // Only an exception during LIST reaches here; the count is reset so
                    // LastDirectoryCount does not show the previous listing.
                    FireError("GetDirectoryArray", -1, ex.Message);
                    _lastDirectoryCount = 0;
                    return new object[0];
                }
            }

            if (useMask)
            {
                // Turns a wildcard mask into an anchored regex: "*.txt" escapes to "\*\.txt" and
                // becomes "^.*\.txt$", and "?" becomes "."; matching ignores case.
                var pattern = "^" + Regex.Escape(mask).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                var rx = new Regex(pattern, RegexOptions.IgnoreCase);
                entries = entries.FindAll(e => rx.IsMatch(e.Name));
            }

            // Builds the prefix for SIZE lookups with exactly one trailing slash: "/data" and
            // "/data/" both give "/data/", and an empty path uses the current directory.
            var basePath = (string.IsNullOrEmpty(path) ? _currentDirectory : path).TrimEnd('/') + "/";
            foreach (var entry in entries)
            {
                // Files reporting 0 or no size cost one extra SIZE round trip each; the result is
                // kept only if it is positive.
                if (!entry.IsDirectory && entry.Size <= 0)
                {
                    var size = InternalGetFileSize(basePath + entry.Name);
                    if (size > 0)
                        entry.Size = size;
                }
            }

            // Counts entries after mask filtering.
            _lastDirectoryCount = entries.Count;
            return entries.ToArray();
        }

        private object[] InternalList(string path)
        {
            List<object> list = null;

            try
            {
                // Same MLSD-then-LIST fallback as InternalGetDirectoryArray, but with no mask and
                // no SIZE lookups.
                var raw = DataTransfer("MLSD " + path);
                if (raw != null)
                    list = ParseMlsd(raw);
            }
            catch { }

            if (list == null)
            {
                try
                {
                    // A refused LIST gives an empty list; only an exception is reported as an
                    // error.
                    list = ParseList(DataTransfer("LIST " + path) ?? "");
                }
                catch (Exception ex)
                {
                    FireError("ListDirectory", -1, ex.Message);
                    _lastListCount = 0;
                    return new object[0];
                }
            }

            // Records the number of parsed entries.
            _lastListCount = list.Count;
            return list.ToArray();
        }

        // ── File transfer ─────────────────────────────────────────────────────

        public IFtpResult DownloadFile(string remotePath, string localPath)
            => InternalDownload(remotePath, localPath, FtpTransferMode.Binary, 0);

        /// <summary>
        /// The offset is sent as REST and the local file is appended to instead of truncated.
        /// </summary>
        public IFtpResult DownloadFileResume(string remotePath, string localPath, double resumeOffset)
            => InternalDownload(remotePath, localPath, FtpTransferMode.Binary, resumeOffset);

        public IFtpResult DownloadFileAscii(string remotePath, string localPath)
            => InternalDownload(remotePath, localPath, FtpTransferMode.Ascii, 0);

        private IFtpResult InternalDownload(string remotePath, string localPath,
                                             FtpTransferMode mode, double resumeOffset)
        {
            lock (_lock)
            {
                CheckConn();
                // Becomes true once the server has accepted RETR, telling the catch block that a
                // final reply is still owed.
                var transferOpen = false;
                try
                {
                    // In ASCII mode the SIZE that follows may be refused, leaving the total at -1
                    // and the percent at -1.
                    SetType(mode);
                    // Returns -1 when the size is unknown; ResetProgress keeps that as the unknown
                    // marker.
                    var totalSize = InternalGetFileSize(remotePath);
                    ResetProgress(totalSize);

                    // The offset is truncated to a whole number of bytes, so 1024.9 sends REST
                    // 1024; the REST reply is not checked.
                    if (resumeOffset > 0)
                        Cmd("REST " + (long)resumeOffset);

                    // The data connection is prepared before RETR: passive mode connects now,
                    // active mode sends PORT and accepts only in GetDataStream.
                    using (var dataClient = OpenDataConn())
                    {
                        var transferResp = Cmd("RETR " + remotePath);
                        // Only the preliminary replies 125 and 150 mean data will flow; anything
                        // else is returned as the failure.
                        if (transferResp.Code != 125 && transferResp.Code != 150)
                            return FtpResult.Fail(transferResp.Msg, transferResp.Code);
                        transferOpen = true;

                        // Resuming appends to the existing local file; otherwise Create truncates
                        // or creates it.
                        var fileMode = resumeOffset > 0 ? FileMode.Append : FileMode.Create;
                        using (var dataStream = GetDataStream(dataClient))
                        using (var outStream  = new FileStream(localPath, fileMode, FileAccess.Write))
                            CopyWithProgress(dataStream, outStream, GetFileName(remotePath));
                    }

                    // Both data stream and data connection are closed by now, so the server's
                    // final transfer reply can be read.
                    transferOpen = false;
                    // 226 confirms the transfer completed; any other code is returned as a failure
                    // even though the local file was already written.
                    var completeResp = ReadResp();
                    return completeResp.Code == 226
                        ? FtpResult.Ok("Downloaded " + remotePath, 226)
                        : FtpResult.Fail(completeResp.Msg, completeResp.Code);
                }
                catch (Exception ex)
                {
                    // The server still ends the transfer with a reply: read it to stay in step.
                    if (transferOpen) try { ReadResp(); } catch { }
                    // Reported with status -1 and the exception message.
                    FireError("DownloadFile", -1, ex.Message);
                    return FtpResult.Fail(ex.Message, -1);
                }
                finally
                {
                    // Back to binary, as Connect left it: SIZE is refused in ASCII mode.
                    if (mode == FtpTransferMode.Ascii) SetType(FtpTransferMode.Binary);
                }
            }
        }

        public IFtpResult UploadFile(string localPath, string remotePath)
            => InternalUpload(localPath, remotePath, FtpTransferMode.Binary, false);

        public IFtpResult UploadFileAppend(string localPath, string remotePath)
            => InternalUpload(localPath, remotePath, FtpTransferMode.Binary, true);

        public IFtpResult UploadFileAscii(string localPath, string remotePath)
            => InternalUpload(localPath, remotePath, FtpTransferMode.Ascii, false);

        private IFtpResult InternalUpload(string localPath, string remotePath,
                                          FtpTransferMode mode, bool append)
        {
            // Checked before taking the lock, so a missing local file never touches the server.
            if (!File.Exists(localPath))
                return FtpResult.Fail("Local file not found: " + localPath, -1);

            lock (_lock)
            {
                CheckConn();
                var transferOpen = false;
                try
                {
                    // Type is set before the data connection is opened, for the same reason as in
                    // InternalDownload.
                    SetType(mode);

                    // The local length gives a known total, so upload progress always has a
                    // percent.
                    var totalSize = new FileInfo(localPath).Length;
                    ResetProgress(totalSize);

                    // Prepared before STOR or APPE for the same reason as in InternalDownload.
                    using (var dataClient = OpenDataConn())
                    {
                        // APPE adds to the end of an existing remote file, while STOR replaces it.
                        var uploadCommand = append ? "APPE " + remotePath : "STOR " + remotePath;
                        var transferResp = Cmd(uploadCommand);
                        // Only 125 and 150 mean the server is ready to receive data.
                        if (transferResp.Code != 125 && transferResp.Code != 150)
                            return FtpResult.Fail(transferResp.Msg, transferResp.Code);
                        // From here on the server owes a final reply even if the copy fails.
                        transferOpen = true;

                        // Disposing the data stream after the copy closes the data connection,
                        // which marks the end of the file for the server.
                        using (var dataStream = GetDataStream(dataClient))
                        using (var inStream   = new FileStream(localPath, FileMode.Open, FileAccess.Read))
                            CopyWithProgress(inStream, dataStream, GetFileName(localPath));
                    }

                    // Cleared before reading the final reply so the catch block does not read a
                    // second one.
                    transferOpen = false;
                    // The 226 expected here follows the server seeing the data connection close.
                    var completeResp = ReadResp();
                    return completeResp.Code == 226
                        ? FtpResult.Ok("Uploaded " + localPath, 226)
                        : FtpResult.Fail(completeResp.Msg, completeResp.Code);
                }
                catch (Exception ex)
                {
                    // The server still ends the transfer with a reply: read it to stay in step.
                    if (transferOpen) try { ReadResp(); } catch { }
                    // Reported with status -1 and the exception message.
                    FireError("UploadFile", -1, ex.Message);
                    return FtpResult.Fail(ex.Message, -1);
                }
                finally
                {
                    // Back to binary, as Connect left it: SIZE is refused in ASCII mode.
                    if (mode == FtpTransferMode.Ascii) SetType(FtpTransferMode.Binary);
                }
            }
        }

        public IFtpResult DeleteFile(string remotePath)
        {
            lock (_lock)
            {
                CheckConn();
                // Success reports "OK" with status 0, as RemoveDirectory does.
                var r = Cmd("DELE " + remotePath);
                return r.Code == 250
                    ? FtpResult.Ok("OK", 0)
                    : FtpResult.Fail(r.Msg, r.Code);
            }
        }

        public IFtpResult RenameFile(string oldPath, string newPath)
        {
            lock (_lock)
            {
                CheckConn();
                // Renaming is two commands: RNFR must answer 350 before RNTO is sent, otherwise
                // nothing is renamed.
                var rnfr = Cmd("RNFR " + oldPath);
                if (rnfr.Code != 350)
                    return FtpResult.Fail(rnfr.Msg, rnfr.Code);

                // RNTO must answer 250 for the rename to count as done.
                var rnto = Cmd("RNTO " + newPath);
                return rnto.Code == 250
                    ? FtpResult.Ok("OK", 0)
                    : FtpResult.Fail(rnto.Msg, rnto.Code);
            }
        }

        public double GetFileSize(string remotePath)
        {
            lock (_lock)
            {
                CheckConn();
                // Returns -1 when the server refuses SIZE or the reply has no number.
                return InternalGetFileSize(remotePath);
            }
        }

        public string GetFileDateTime(string remotePath)
        {
            lock (_lock)
            {
                CheckConn();
                // Any reply other than 213 yields an empty string instead of an error.
                var r = Cmd("MDTM " + remotePath);
                if (r.Code != 213) return "";

                // 213 YYYYMMDDHHMMSS[.xxx]
                var raw = r.Msg.Length >= 18 ? r.Msg.Substring(4).Trim() : "";
                // The reply text is kept only when it is at least 18 characters, four for "213 "
                // plus 14 timestamp digits, and the digits must still number at least 14 after
                // trimming.
                if (raw.Length < 14) return "";
                try
                {
                    int yr  = int.Parse(raw.Substring(0, 4));
                    int mo  = int.Parse(raw.Substring(4, 2));
                    int dy  = int.Parse(raw.Substring(6, 2));
                    int hh  = int.Parse(raw.Substring(8, 2));
                    int mm  = int.Parse(raw.Substring(10, 2));
                    int ss  = int.Parse(raw.Substring(12, 2));
                    // The fields are read as UTC and converted to local time before formatting as
                    // yyyy-MM-dd HH:mm:ss; any trailing fraction is ignored.
                    var dt  = new DateTime(yr, mo, dy, hh, mm, ss, DateTimeKind.Utc).ToLocalTime();
                    return dt.ToString("yyyy-MM-dd HH:mm:ss");
                }
                catch { return raw; }
            }
        }

        public bool FileExists(string remotePath)
        {
            lock (_lock)
            {
                CheckConn();
                // Existence is judged by a 213 SIZE reply, so any path the server will not report
                // a size for, including one refused in ASCII mode, reads as missing.
                return Cmd("SIZE " + remotePath).Code == 213;
            }
        }

        // ── Raw command ───────────────────────────────────────────────────────

        public IFtpResult SendCommand(string command)
        {
            lock (_lock)
            {
                CheckConn();
                // The text is sent exactly as given, with no prefix or validation, and one reply
                // is read.
                var r = Cmd(command);
                return new FtpResult
                {
                    Success    = r.Code >= 100 && r.Code < 400,
                    StatusCode = r.Code,
                    Message    = r.Msg,
                };
            }
        }

        // ── State ─────────────────────────────────────────────────────────────

        public bool   IsConnected        => _connected;
        /// <summary>
        /// Returns the cached path with no server round trip, unlike GetCurrentDirectory.
        /// </summary>
        public string CurrentDirectory   => _currentDirectory;
        public string LastMessage        => _lastMessage;
        /// <summary>
        /// 0 when the last reply had no three-digit code or the connection was closed.
        /// </summary>
        public int    LastStatusCode     => _lastStatusCode;
        public int    LastListCount      => _lastListCount;
        public int    LastDirectoryCount => _lastDirectoryCount;

        // ── Logging ───────────────────────────────────────────────────────────

        public bool LogEnabled
        {
            // When false, AppendLog skips both the session buffer and the OnLog event.
            get => _logEnabled;
            set => _logEnabled = value;
        }

        public string GetSessionLog()
        {
            // Locked on the buffer because AppendLog appends under the same lock.
            lock (_log)
                return _log.ToString();
        }

        public void ClearLog()
        {
            lock (_log)
                _log.Clear();
        }

        // ── Progress ──────────────────────────────────────────────────────────

        public double ProgressBytesTransferred => _progressBytes;
        public double ProgressTotalBytes       => _progressTotal;
        /// <summary>
        /// Rounded to two places: 512 bytes of 2048 gives 25; a total of 0 or less gives -1.
        /// </summary>
        public double ProgressPercent =>
            _progressTotal > 0 ? Math.Round(_progressBytes * 100.0 / _progressTotal, 2) : -1;

        // ── IDisposable ───────────────────────────────────────────────────────

        public void Dispose()
        {
            // Closes the connection without sending QUIT and without raising OnDisconnected.
            lock (_lock) { CleanupConn(false); }
        }

        // =====================================================================
        //  PRIVATE - Connection helpers
        // =====================================================================

        private void SetupReaderWriter()
        {
            // leaveOpen keeps the underlying stream alive when the reader and writer are replaced
            // after the TLS upgrade, so the control stream is not closed under them.
            _reader = new StreamReader(_control, Encoding.UTF8, false, 2048, leaveOpen: true);
            // UTF8Encoding(false) writes no byte order mark ahead of the first command; AutoFlush
            // sends each command at once, and lines end with CR LF.
            _writer = new StreamWriter(_control, new UTF8Encoding(false), 2048, leaveOpen: true)
            {
                NewLine   = "\r\n",
                AutoFlush = true,
            };
        }

        /// <summary>
        /// The configured host is the name the server certificate is checked against; no client
        /// certificates are offered, TLS 1.1 or 1.2 is negotiated, and revocation is checked unless
        /// TrustAllCertificates is set.
        /// </summary>
        private SslStream NegotiateTls(Stream inner)
        {
            var ssl = new SslStream(inner, false, ValidateCert);
            ssl.AuthenticateAsClient(
                _cfg.Host,
                null,
                SslProtocols.Tls11 | SslProtocols.Tls12,
                checkCertificateRevocation: !_cfg.TrustAllCertificates);
            return ssl;
        }

        /// <summary>
        /// With TrustAllCertificates set, every certificate is accepted; otherwise only one with no
        /// policy errors.
        /// </summary>
        private bool ValidateCert(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            if (_cfg.TrustAllCertificates) return true;
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Every command goes out as one line followed by reading exactly one reply, which keeps
        /// the reply stream in step with the commands.
        /// </summary>
        private Response Cmd(string command)
        {
            // A PASS command is logged as "PASS ****" so the password never enters the log or
            // OnLog.
            AppendLog(command.StartsWith("PASS ", StringComparison.OrdinalIgnoreCase) ? "PASS ****" : command, true);
            _writer.WriteLine(command);
            return ReadResp();
        }

        private Response ReadResp()
        {
            var sb   = new StringBuilder(256);
            // A null line means the server closed the connection; it is reported as code 0 and is
            // not recorded as the last message.
            var line = _reader.ReadLine();

            if (line == null) return new Response(0, "Connection closed");

            sb.AppendLine(line);
            int code = 0;
            // The code comes from the first three characters; a short or non-numeric line leaves
            // it 0.
            if (line.Length >= 3) int.TryParse(line.Substring(0, 3), out code);

            // Multi-line: "NNN-text" continues until "NNN " (same code + space)
            if (line.Length > 3 && line[3] == '-')
            {
                // A reply such as "211-Features" continues until a line starting with "211 "; if
                // the stream ends first the loop stops with the lines read so far.
                var endMarker = code + " ";
                do
                {
                    line = _reader.ReadLine();
                    if (line == null) break;
                    sb.AppendLine(line);
                }
                while (!line.StartsWith(endMarker, StringComparison.Ordinal));
            }

            // Lines are joined with newlines and the trailing one is trimmed.
            var msg = sb.ToString().TrimEnd();
            AppendLog(msg, false);

            // Every reply that was read updates the last message and status code.
            _lastMessage    = msg;
            _lastStatusCode = code;
            return new Response(code, msg);
        }

        // =====================================================================
        //  PRIVATE - Data connection (PASV / PORT)
        // =====================================================================

        private TcpClient OpenDataConn()
        {
            // Passive mode: the client connects out to the address the server names.
            if (_cfg.UsePassiveMode)
            {
                // Only 227 is accepted; anything else throws, and the transfer methods report the
                // exception.
                var pasvResp = Cmd("PASV");
                if (pasvResp.Code != 227)
                    throw new Exception("PASV failed: " + pasvResp.Msg);

                var dto = ParsePasv(pasvResp.Msg);

                // This data socket gets no send or receive timeouts.
                var dataClient = new TcpClient();
                dataClient.Connect(dto.Host, dto.Port);
                return dataClient;
            }
            else
            {
                // Any listener left from an earlier transfer is stopped before a new one is
                // created.
                _dataListener?.Stop();
                // Port 0 lets the system pick a free port, and a backlog of one is enough since
                // the server opens a single connection.
                var listener  = _dataListener = new TcpListener(IPAddress.Any, 0);
                listener.Start(1);
                var localPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                // The address of the local end of the control socket is what the server is told to
                // connect to; its dots become commas, so a.b.c.d becomes a,b,c,d.
                var localIp   = ((IPEndPoint)_client.Client.LocalEndPoint).Address.MapToIPv4().ToString().Replace('.', ',');

                // The port is split into high and low bytes: 50000 gives 195 and 80, since 195 *
                // 256 + 80 = 50000. The PORT reply is not checked.
                Cmd("PORT " + localIp + "," + (localPort / 256) + "," + (localPort % 256));

                // The server connects after the transfer command: GetDataStream accepts it then.
                return null;
            }
        }

        private Stream GetDataStream(TcpClient dataClient)
        {
            // A null client means active mode: the server connects only after the transfer command
            // was accepted, and AcceptTcpClient blocks until it does.
            if (dataClient == null)
            {
                dataClient = _dataListener.AcceptTcpClient();
                // The listener is stopped once its single connection is accepted.
                _dataListener.Stop();
            }

            // With no encryption the data stream is the raw socket stream.
            if (_cfg.EncryptionEnum == FtpEncryption.None)
                return dataClient.GetStream();

            // With either TLS mode the data connection gets its own TLS handshake against the
            // configured host, with revocation checking off.
            var ssl = new SslStream(dataClient.GetStream(), false, ValidateCert);
            ssl.AuthenticateAsClient(
                _cfg.Host,
                null,
                SslProtocols.Tls11 | SslProtocols.Tls12,
                checkCertificateRevocation: false);
            return ssl;
        }

        /// <summary>
        /// Returns null when the server refuses the command with anything other than 125 or 150,
        /// which callers treat as a cue to fall back.
        /// </summary>
        private string DataTransfer(string command)
        {
            using (var dataClient = OpenDataConn())
            {
                var transferResp = Cmd(command);
                if (transferResp.Code != 125 && transferResp.Code != 150)
                    return null;

                string result;
                // ReadToEnd returns when the server closes the data connection after sending the
                // listing.
                using (var ds = GetDataStream(dataClient))
                using (var sr = new StreamReader(ds, Encoding.UTF8))
                    result = sr.ReadToEnd();

                // The final reply must be read to keep replies in step with commands; its code is
                // not checked.
                ReadResp(); // drain 226
                return result;
            }
        }

        // =====================================================================
        //  PRIVATE - Progress
        // =====================================================================

        private void CopyWithProgress(Stream source, Stream dest, string name)
        {
            // Buffer size comes from configuration; the loop stops when Read returns 0 at end of
            // stream.
            var buf = new byte[_cfg.BufferSize];
            int n;
            while ((n = source.Read(buf, 0, buf.Length)) > 0)
            {
                dest.Write(buf, 0, n);
                // Accumulates from the zero set by ResetProgress, so the count covers only this
                // transfer.
                _progressBytes += n;
                OnProgress?.Invoke(name, _progressBytes, _progressTotal, ProgressPercent);
            }
        }

        private void ResetProgress(double total = -1)
        {
            // Called before each transfer so progress and percent start fresh.
            _progressBytes = 0;
            _progressTotal = total;
        }

        private double InternalGetFileSize(string path)
        {
            // "213 1024" yields 1024; any other code or an unparsable number yields -1.
            var r = Cmd("SIZE " + path);
            if (r.Code != 213) return -1;
            return double.TryParse(r.Msg.Length > 4 ? r.Msg.Substring(4).Trim() : "", out var sz)
                ? sz : -1;
        }

        private void SetType(FtpTransferMode mode)
        {
            // The reply is not checked, so a refused TYPE goes unnoticed.
            Cmd(mode == FtpTransferMode.Ascii ? "TYPE A" : "TYPE I");
        }

        private void CheckConn()
        {
            // Thrown as a COMException so COM callers see a script-style error instead of a failed
            // result object.
            if (!_connected)
                throw new COMException("Not connected. Call Connect() first.", unchecked((int)0x800A0005));
        }

        /// <summary>
        /// _connected is cleared first, and each disposal has its own try so one failure does not
        /// stop the rest; the fields are nulled so a later Connect starts from scratch.
        /// </summary>
        private void CleanupConn(bool fireEvent)
        {
            _connected = false;
            try { _writer?.Dispose(); } catch { }
            try { _reader?.Dispose(); } catch { }
            try { _control?.Dispose(); } catch { }
            try { _client?.Close();   } catch { }
            _writer  = null;
            _reader  = null;
            _control = null;
            _client  = null;
            // Only Disconnect asks for the event.
            if (fireEvent) OnDisconnected?.Invoke();
        }

        // ── Logging ───────────────────────────────────────────────────────────

        private void AppendLog(string msg, bool isCommand)
        {
            // Nothing is recorded or raised when logging is off.
            if (!_logEnabled) return;
            // Multi-line replies keep their inner newlines; only outer whitespace is trimmed.
            var line = (isCommand ? ">> " : "<< ") + msg.Trim();
            lock (_log) _log.AppendLine(line);
            // Raised outside the buffer lock, with the trimmed text and no direction prefix.
            OnLog?.Invoke(msg.Trim(), isCommand);
        }

        private void FireError(string op, int code, string msg) =>
            OnError?.Invoke(op, code, msg);

        // ── Utilities ─────────────────────────────────────────────────────────

        private static string GetFileName(string path)
        {
            // Both slash kinds are separators: "/in/a.txt" gives "a.txt", and "C:\tmp\b.bin" gives
            // "b.bin"; a path with neither is returned whole.
            int last = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
            return last < 0 ? path : path.Substring(last + 1);
        }

        private static string ParsePwd(string response)
        {
            // Takes the first quoted text, non-greedily: 257 "/pub" is current gives "/pub"; a
            // reply with no quoted text gives "/".
            var m = Regex.Match(response, @"""(.+?)""");
            return m.Success ? m.Groups[1].Value : "/";
        }

        private static ConnectionDto ParsePasv(string response)
        {
            // Expects six comma-separated numbers in parentheses; the first four form the address
            // and the port is p1 * 256 + p2, so 195,80 gives 50000.
            var m = Regex.Match(response, @"\((\d+),(\d+),(\d+),(\d+),(\d+),(\d+)\)");
            // A reply without that pattern throws, which ends the transfer attempt with an error.
            if (!m.Success) throw new Exception("Cannot parse PASV: " + response);
            string ip   = m.Groups[1].Value + "." + m.Groups[2].Value + "."
                        + m.Groups[3].Value + "." + m.Groups[4].Value;
            int    port = int.Parse(m.Groups[5].Value) * 256 + int.Parse(m.Groups[6].Value);
            return new ConnectionDto(ip, port);
        }

        // ── LIST / MLSD parsers ───────────────────────────────────────────────

        private static List<object> ParseMlsd(string raw)
        {
            // Each MLSD line is "facts space name", where facts are key=value pairs separated by
            // semicolons.
            var list = new List<object>();
            foreach (var line in raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first space splits facts from name, so names containing spaces stay
                // whole.
                int space = line.IndexOf(' ');
                if (space < 0) continue;
                var factsRaw = line.Substring(0, space);
                var name     = line.Substring(space + 1).Trim();
                // Entries named "." and ".." are skipped by name.
                if (name == "." || name == "..") continue;

                var info = new FtpFileInfo { Name = name };
                foreach (var fact in factsRaw.Split(';'))
                {
                    int eq = fact.IndexOf('=');
                    if (eq < 0) continue;
                    // Keys are lowercased so fact names match regardless of case.
                    var key = fact.Substring(0, eq).ToLowerInvariant().Trim();
                    var val = fact.Substring(eq + 1).Trim();
                    switch (key)
                    {
                        case "type":
                            // "cdir" and "pdir" also count as directories.
                            info.IsDirectory = val.Equals("dir", StringComparison.OrdinalIgnoreCase)
                                            || val.Equals("cdir", StringComparison.OrdinalIgnoreCase)
                                            || val.Equals("pdir", StringComparison.OrdinalIgnoreCase);
                            break;
                        case "size":
                            // An unparsable size leaves the default.
                            if (double.TryParse(val, out var sz)) info.Size = sz;
                            break;
                        case "modify":
                            // The modify fact is read as YYYYMMDDHHMMSS in UTC and converted to
                            // local time; shorter or invalid values leave the date unset.
                            if (val.Length >= 14)
                                try
                                {
                                    info.LastModifiedInternal = new DateTime(
                                        int.Parse(val.Substring(0,4)), int.Parse(val.Substring(4,2)), int.Parse(val.Substring(6,2)),
                                        int.Parse(val.Substring(8,2)), int.Parse(val.Substring(10,2)), int.Parse(val.Substring(12,2)),
                                        DateTimeKind.Utc).ToLocalTime();
                                }
                                catch { }
                            break;
                        // Unix facts are copied as raw text.
                        case "unix.mode":  info.Permissions = val; break;
                        case "unix.owner": info.Owner       = val; break;
                        case "unix.group": info.Group       = val; break;
                    }
                }
                list.Add(info);
            }
            return list;
        }

        private static List<object> ParseList(string raw)
        {
            var list = new List<object>();
            // Each line is tried as DOS format first, then as Unix; lines matching neither, such
            // as a "total" header, are dropped.
            foreach (var line in raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var dos = _rxDos.Match(line);
                if (dos.Success)
                {
                    bool isDir = dos.Groups["size"].Value == "<DIR>";
                    // The DOS date is parsed with the current culture; on failure dt stays at
                    // DateTime.MinValue.
                    DateTime.TryParse(dos.Groups["date"].Value, out var dt);
                    list.Add(new FtpFileInfo
                    {
                        Name             = dos.Groups["name"].Value.Trim(),
                        IsDirectory      = isDir,
                        Size             = isDir ? 0 : ParseDoubleOrZero(dos.Groups["size"].Value),
                        LastModifiedInternal = dt,
                    });
                    continue;
                }
                var unix = _rxUnix.Match(line);
                if (unix.Success)
                {
                    var entryName = unix.Groups["name"].Value.Trim();
                    // "." and ".." are skipped here; the DOS branch does not filter them.
                    if (entryName == "." || entryName == "..") continue;
                    var info = new FtpFileInfo
                    {
                        Name        = entryName,
                        IsDirectory = unix.Groups["perms"].Value[0] == 'd',
                        Size        = ParseDoubleOrZero(unix.Groups["size"].Value),
                        Permissions = unix.Groups["perms"].Value,
                        Owner       = unix.Groups["owner"].Value,
                        Group       = unix.Groups["group"].Value,
                    };
                    try
                    {
                        // The month abbreviation is lowercased to match _months; an unknown month
                        // leaves the date unset.
                        string mn  = unix.Groups["month"].Value.ToLower();
                        int    idx = Array.IndexOf(_months, mn);
                        if (idx > 0)
                        {
                            int day = int.Parse(unix.Groups["day"].Value);
                            var yr  = unix.Groups["yr"].Value;
                            // A time in place of the year means the current year at that time; a
                            // bare year means midnight on that day.
                            if (yr.Contains(":"))
                            {
                                var hm = yr.Split(':');
                                // The resulting DateTime has unspecified kind and is not
                                // converted.
                                info.LastModifiedInternal = new DateTime(DateTime.Now.Year, idx, day, int.Parse(hm[0]), int.Parse(hm[1]), 0);
                            }
                            else info.LastModifiedInternal = new DateTime(int.Parse(yr), idx, day, 0, 0, 0);
                        }
                    }
                    catch { }
                    // Added even when the date could not be parsed; any parsing exception only
                    // leaves the date unset.
                    list.Add(info);
                }
            }
            return list;
        }

        /// <summary>
        /// Used for sizes so an unparsable number becomes 0 instead of throwing.
        /// </summary>
        private static double ParseDoubleOrZero(string s) =>
            double.TryParse(s, out var v) ? v : 0;

        // ── GetDirectoryArray helpers ─────────────────────────────────────────

        /// <summary>
        /// Parses MLSD output into FtpDirectoryEntry objects.
        /// </summary>
        private static List<FtpDirectoryEntry> ParseMlsdToDirectoryEntry(string raw)
        {
            // Same line and fact splitting as ParseMlsd, but the result is an FtpDirectoryEntry
            // with letter attributes and both modify and create dates.
            var list = new List<FtpDirectoryEntry>();
            foreach (var line in raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int space = line.IndexOf(' ');
                if (space < 0) continue;

                var factsRaw = line.Substring(0, space);
                var name     = line.Substring(space + 1).Trim();
                if (name == "." || name == "..") continue;

                var entry = new FtpDirectoryEntry { Name = name };

                foreach (var fact in factsRaw.Split(';'))
                {
                    int eq = fact.IndexOf('=');
                    if (eq < 0) continue;

                    var key = fact.Substring(0, eq).ToLowerInvariant().Trim();
                    var val = fact.Substring(eq + 1).Trim();

                    switch (key)
                    {
                        case "type":
                            if (val.Equals("dir", StringComparison.OrdinalIgnoreCase) ||
                                val.Equals("cdir", StringComparison.OrdinalIgnoreCase) ||
                                val.Equals("pdir", StringComparison.OrdinalIgnoreCase))
                            {
                                // The check keeps "D" from being added twice if the type fact
                                // repeats.
                                if (entry.Attributes.IndexOf('D') < 0)
                                    entry.Attributes += "D";
                            }
                            break;
                        case "size":
                            // An unparsable size becomes 0, which makes InternalGetDirectoryArray
                            // retry it with SIZE.
                            entry.Size = ParseDoubleOrZero(val);
                            break;
                        case "modify":
                            // ParseMlsdDate returns DateTime.MinValue for short or invalid values.
                            entry._lastWrite = ParseMlsdDate(val);
                            break;
                        case "create":
                            entry._createDate = ParseMlsdDate(val);
                            break;
                    }
                }

                // Entries with no directory type get "N".
                if (string.IsNullOrEmpty(entry.Attributes))
                    entry.Attributes = "N";

                list.Add(entry);
            }
            return list;
        }

        /// <summary>
        /// Parses Unix LIST or DOS LIST output into FtpDirectoryEntry objects.
        /// Attributes are cracked from the permission string for Unix, or from the
        /// DIR marker for DOS.
        /// </summary>
        private static List<FtpDirectoryEntry> ParseListToDirectoryEntry(string raw)
        {
            // Same DOS-then-Unix order as ParseList; lines matching neither are dropped.
            var list = new List<FtpDirectoryEntry>();

            foreach (var line in raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                // ── DOS / IIS ────────────────────────────────────────────────
                var dos = _rxDos.Match(line);
                if (dos.Success)
                {
                    bool isDir = dos.Groups["size"].Value == "<DIR>";
                    DateTime.TryParse(dos.Groups["date"].Value, out var dt);
                    list.Add(new FtpDirectoryEntry
                    {
                        Name      = dos.Groups["name"].Value.Trim(),
                        Size      = isDir ? 0 : ParseDoubleOrZero(dos.Groups["size"].Value),
                        Attributes = isDir ? "D" : "A",
                        _lastWrite = dt,
                    });
                    continue;
                }

                // ── Unix / IIS Unix mode ──────────────────────────────────────
                var unix = _rxUnix.Match(line);
                if (unix.Success)
                {
                    var entryName = unix.Groups["name"].Value.Trim();
                    // "." and ".." are skipped for Unix lines only.
                    if (entryName == "." || entryName == "..") continue;

                    // The ten-character permission string decides the attribute letters through
                    // CrackUnixAttributes.
                    var perms = unix.Groups["perms"].Value;
                    var entry = new FtpDirectoryEntry
                    {
                        Name       = entryName,
                        AlterName  = "",
                        Size       = ParseDoubleOrZero(unix.Groups["size"].Value),
                        Attributes = CrackUnixAttributes(perms),
                    };

                    // Same month, day and time-or-year logic as ParseList; any parsing exception
                    // leaves _lastWrite unset.
                    try
                    {
                        string mn  = unix.Groups["month"].Value.ToLower();
                        int    idx = Array.IndexOf(_months, mn);
                        if (idx > 0)
                        {
                            int day = int.Parse(unix.Groups["day"].Value);
                            var yr  = unix.Groups["yr"].Value;
                            if (yr.Contains(":"))
                            {
                                var hm = yr.Split(':');
                                entry._lastWrite = new DateTime(DateTime.Now.Year, idx, day, int.Parse(hm[0]), int.Parse(hm[1]), 0);
                            }
                            else entry._lastWrite = new DateTime(int.Parse(yr), idx, day, 0, 0, 0);
                        }
                    }
                    catch { }

                    list.Add(entry);
                }
            }
            return list;
        }

        /// <summary>
        /// "drwxr-xr-x" gives "D", "-r--r--r--" gives "R" because the owner-write position is '-',
        /// "dr-x------" gives "DR", and "-rw-r--r--" gives "N".
        /// </summary>
        private static string CrackUnixAttributes(string perms)
        {
            if (string.IsNullOrEmpty(perms))
                return "N";

            var attr = new StringBuilder(4);

            // d = directory, l = symlink (treat as directory-like for navigation)
            char type = perms[0];
            // Symbolic links get "D" as well.
            if (type == 'd' || type == 'l')
                attr.Append('D');

            // Write permission: perms[2] covers owner write (standard rwx positions)
            if (perms.Length >= 3 && perms[2] == '-')
                attr.Append('R');

            // "N" stands in when no other letter applies, so the result is never empty.
            if (attr.Length == 0) attr.Append('N');
            return attr.ToString();
        }

        /// <summary>Converts a YYYYMMDDHHMMSS MLSD timestamp string to local DateTime.</summary>
        private static DateTime ParseMlsdDate(string val)
        {
            // Anything shorter than 14 characters, or with fields out of range, gives
            // DateTime.MinValue; characters past the fourteenth, such as fractional seconds, are
            // ignored.
            if (val.Length < 14) return DateTime.MinValue;
            try
            {
                var dt = new DateTime(
                    int.Parse(val.Substring(0, 4)), int.Parse(val.Substring(4, 2)), int.Parse(val.Substring(6, 2)),
                    int.Parse(val.Substring(8, 2)), int.Parse(val.Substring(10, 2)), int.Parse(val.Substring(12, 2)),
                    DateTimeKind.Utc);
                // The fields are read as UTC and returned in local time.
                return dt.ToLocalTime();
            }
            catch { return DateTime.MinValue; }
        }
    }
}
