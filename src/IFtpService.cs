/*
 * Declares the COM contract of the FTP client and its event sink. A client first fetches the
 * configuration sub-object with GetConfig and sets its properties. It then calls Connect, works
 * through the directory, transfer, remote-file and raw-command members, and ends the session with
 * Disconnect. Most operations return an IFtpResult. The service also exposes LastMessage and
 * LastStatusCode, progress counters and a session log. IFtpServiceEvents is a dispatch-only source
 * interface for progress, log, disconnect and error notifications.
 */
using System;
using System.Runtime.InteropServices;

namespace FtpComLib
{
    // =========================================================================
    // IFtpService — Primary Dual Interface (Includes Configuration)
    //
    // USAGE from C# (Dual Mode Client):
    //   var cfg = svc.GetConfig();
    //   cfg.Port = 21;
    //
    // USAGE from VB6:
    //   Dim cfg As Object
    //   Set cfg = svc.GetConfig()
    //   cfg.Port = 21
    //
    // USAGE from FoxPro:
    //   LOCAL loConfig
    //   loConfig = loFtp.GetConfig()
    //   loConfig.Port = 21
    //
    //   ? loFtp.Connect()
    //   lcDir = loFtp.GetCurrentDirectory()
    //   ? lcDir
    // =========================================================================

    [Guid("B1000004-CAFE-CAFE-CAFE-CAFECAFECAFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IFtpService
    {
        // =====================================================================
        // PROPERTIES
        // =====================================================================
        [DispId(1)] bool IsConnected { get; }
        /// <summary>
        /// Late-bound clients such as VB6 and FoxPro bind members by DispId, so these numbers form
        /// part of the contract. Renumbering or reusing one breaks existing callers. The
        /// CurrentDirectory property sits beside a separate GetCurrentDirectory method, DispId 22.
        /// </summary>
        [DispId(2)] string CurrentDirectory { get; }
        [DispId(3)] string LastMessage { get; }
        [DispId(4)] int LastStatusCode { get; }
        /// <summary>
        /// LastListCount and LastDirectoryCount, DispId 34, are declared as two separate read-only
        /// integers.
        /// </summary>
        [DispId(5)] int LastListCount { get; }
        [DispId(6)] bool LogEnabled { get; set; }

        // ---- Progress (read during/after transfer) ----
        [DispId(7)] double ProgressBytesTransferred { get; }
        /// <summary>
        /// Progress values are doubles, matching the sizes elsewhere in this interface.
        /// ProgressPercent is its own member, not derived here from the other two.
        /// </summary>
        [DispId(8)] double ProgressTotalBytes { get; }
        [DispId(9)] double ProgressPercent { get; }

        // =====================================================================
        // CONFIGURATION — Returns the configuration sub-object
        // =====================================================================
        /// <summary>
        /// Get the configuration object. Set properties before calling Connect().
        /// </summary>
        [DispId(10)] IFtpConfiguration GetConfig();

        // =====================================================================
        // CONNECTION
        // =====================================================================
        /// <summary>Connect using current Configuration settings.</summary>
        [DispId(11)] IFtpResult Connect();

        /// <summary>Disconnect from FTP server.</summary>
        [DispId(12)] void Disconnect();

        // =====================================================================
        // DIRECTORY OPERATIONS
        // =====================================================================
        [DispId(20)] IFtpResult ChangeDirectory(string path);
        [DispId(21)] IFtpResult ChangeDirectoryUp();
        [DispId(22)] string GetCurrentDirectory();
        [DispId(23)] IFtpResult CreateDirectory(string path);
        [DispId(24)] IFtpResult RemoveDirectory(string path);

        // ---- List Methods ----
        [DispId(30)] object[] ListDirectory(string path);
        /// <summary>
        /// List methods return object[], which COM marshals as a SAFEARRAY of VARIANTs. The
        /// signature does not fix the element type, so callers must inspect each element.
        /// </summary>
        [DispId(31)] object[] ListCurrentDirectory();
        /// <summary>
        /// GetDirectoryArray takes both a path and a mask, while GetDirectoryArrayCurrent takes
        /// neither.
        /// </summary>
        [DispId(32)] object[] GetDirectoryArray(string path, string mask);
        [DispId(33)] object[] GetDirectoryArrayCurrent();
        /// <summary>Number of entries in last directory listing.</summary>
        [DispId(34)] int LastDirectoryCount { get; }

        // =====================================================================
        // FILE TRANSFER (Binary)
        // =====================================================================
        [DispId(40)] IFtpResult DownloadFile(string remotePath, string localPath);
        /// <summary>
        /// The resume offset is a double like the other sizes here, so whole offsets are exact only
        /// up to 2^53.
        /// </summary>
        [DispId(41)] IFtpResult DownloadFileResume(string remotePath, string localPath, double resumeOffset);
        /// <summary>
        /// ASCII transfer is a separate method rather than a mode argument. The same pattern
        /// repeats for upload.
        /// </summary>
        [DispId(42)] IFtpResult DownloadFileAscii(string remotePath, string localPath);

        // =====================================================================
        // FILE TRANSFER (Upload)
        // =====================================================================
        [DispId(50)] IFtpResult UploadFile(string localPath, string remotePath);
        /// <summary>
        /// Append upload is its own method, separate from UploadFile, with the same argument order:
        /// local path first, then remote path.
        /// </summary>
        [DispId(51)] IFtpResult UploadFileAppend(string localPath, string remotePath);
        [DispId(52)] IFtpResult UploadFileAscii(string localPath, string remotePath);

        // =====================================================================
        // REMOTE FILE OPERATIONS
        // =====================================================================
        [DispId(60)] IFtpResult DeleteFile(string remotePath);
        [DispId(61)] IFtpResult RenameFile(string oldPath, string newPath);
        /// <summary>
        /// Unlike most operations here, GetFileSize, GetFileDateTime and FileExists return a raw
        /// value instead of an IFtpResult.
        /// </summary>
        [DispId(62)] double GetFileSize(string remotePath);
        [DispId(63)] string GetFileDateTime(string remotePath);
        [DispId(64)] bool FileExists(string remotePath);

        // =====================================================================
        // ADVANCED / RAW COMMANDS
        // =====================================================================
        [DispId(70)] IFtpResult SendCommand(string command);

        // =====================================================================
        // LOGGING
        // =====================================================================
        [DispId(80)] string GetSessionLog();
        /// <summary>
        /// GetSessionLog returns the log as one string, and ClearLog returns nothing.
        /// </summary>
        [DispId(81)] void ClearLog();
    }

    // =========================================================================
    // EVENT INTERFACE (Sink)
    // =========================================================================

    [Guid("B1000005-CAFE-CAFE-CAFE-CAFECAFECAFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface IFtpServiceEvents
    {
        /// <summary>
        /// The sink is IDispatch-only, so handlers are reached by DispId. These four methods must
        /// keep their numbers and parameter order. OnProgress passes the file name plus bytes
        /// transferred, total bytes and percent as doubles, the same three values the Progress
        /// properties expose.
        /// </summary>
        [DispId(1)] void OnProgress(string tcFileName, double tnBytesTransferred, double tnTotalBytes, double tnPercent);
        [DispId(2)] void OnLog(string tcMessage, bool tlIsCommand);
        [DispId(3)] void OnDisconnected();
        /// <summary>
        /// OnError passes the operation name, then the status code, then the message.
        /// </summary>
        [DispId(4)] void OnError(string tcOperation, int tnStatusCode, string tcMessage);
    }
}
