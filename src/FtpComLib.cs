using System;
using System.Runtime.InteropServices;

namespace FtpComLib
{
    // ─── Model classes ────────────────────────────────────────────────────────

    [ComVisible(true)]
    [Guid("C1000002-CAFE-CAFE-CAFE-CAFECAFECAFE")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("BrimetroFtp.FtpResult")]
    public sealed class FtpResult : IFtpResult
    {
        public bool   Success    { get; internal set; }
        public int    StatusCode { get; internal set; }
        public string Message    { get; internal set; } = "";

        /// <summary>
        /// Ok defaults to code 0 and Fail to code -1, so Fail("timeout") yields Success false,
        /// StatusCode -1, Message "timeout".
        /// </summary>
        internal static FtpResult Ok(string msg = "OK", int code = 0)
            => new FtpResult { Success = true,  StatusCode = code, Message = msg };
        internal static FtpResult Fail(string msg, int code = -1)
            => new FtpResult { Success = false, StatusCode = code, Message = msg };
    }

    [ComVisible(true)]
    [Guid("C1000001-CAFE-CAFE-CAFE-CAFECAFECAFE")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("BrimetroFtp.FtpFileInfo")]
    public sealed class FtpFileInfo : IFtpFileInfo
    {
        public string Name        { get; internal set; } = "";
        public double Size        { get; internal set; } = 0;
        public bool   IsDirectory { get; internal set; } = false;
        public string LastModified
        {
            // The MinValue check makes an unset date return "" instead of a formatted year-one
            // timestamp.
            get => LastModifiedInternal == DateTime.MinValue ? "" : LastModifiedInternal.ToString("yyyy-MM-dd HH:mm:ss");
        }

        internal DateTime LastModifiedInternal { get; set; } = DateTime.MinValue;
        public string Permissions { get; internal set; } = "";
        public string Owner       { get; internal set; } = "";
        public string Group       { get; internal set; } = "";
    }

    [ComVisible(true)]
    [Guid("C1000005-CAFE-CAFE-CAFE-CAFECAFECAFE")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("FtpComLib.FtpDirectoryEntry")]
    public sealed class FtpDirectoryEntry : IFtpDirectoryEntry
    {
        public string Name      { get; internal set; } = "";
        public double Size      { get; internal set; } = 0;
        public string AlterName { get; internal set; } = "";
        /// <summary>
        /// This is true if 'D' appears anywhere in Attributes, and the match is case-sensitive. For
        /// example, "RD" gives true, while "d" or an empty string gives false.
        /// </summary>
        public bool   IsDirectory => (Attributes.IndexOf('D') >= 0);
        public string CreateDate => FmtDate(_createDate);
        public string LastAccess => FmtDate(_lastAccess);
        public string LastWrite  => FmtDate(_lastWrite);
        public string Attributes { get; internal set; } = "";
        /// <summary>
        /// These stay unset at MinValue unless assembly code assigns them; FmtDate then turns them
        /// into "".
        /// </summary>
        internal DateTime _createDate = DateTime.MinValue;
        internal DateTime _lastAccess = DateTime.MinValue;
        internal DateTime _lastWrite  = DateTime.MinValue;
        private static string FmtDate(DateTime dt) =>
            dt == DateTime.MinValue ? "" : dt.ToString("yyyy-MM-dd HH:mm:ss");
    }
}
