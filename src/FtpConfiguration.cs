/*
 * Holds the connection settings a COM host sets before calling Connect, as plain read-write
 * properties with usable defaults: port 21, passive mode on, a 15000 ms connect timeout, 30000 ms
 * read and send timeouts and an 8192 buffer size. Encryption is stored as an int for the host and
 * read back as FtpEncryption through EncryptionEnum.
 */
using System;
using System.Runtime.InteropServices;

namespace FtpComLib
{
    // ─── Configuration class ──────────────────────────────────────────────────

    [ComVisible(true)]
    [Guid("C1000003-CAFE-CAFE-CAFE-CAFECAFECAFE")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("FtpComLib.FtpConfiguration")]
    public sealed class FtpConfiguration : IFtpConfiguration
    {
        public string Host                 { get; set; } = "";
        public int    Port                 { get; set; } = 21;
        public string UserName             { get; set; } = "";
        public string Password             { get; set; } = "";
        /// <summary>
        /// An int so a COM host can set it with a plain number; EncryptionEnum casts it without a
        /// range check, so a value outside FtpEncryption passes through unchanged.
        /// </summary>
        public int    Encryption           { get; set; } = 0;
        public bool   TrustAllCertificates { get; set; } = false;
        public bool   UsePassiveMode       { get; set; } = true;
        public int    ConnectTimeoutMs     { get; set; } = 15000;
        public int    ReadTimeoutMs        { get; set; } = 30000;
        public int    SendTimeoutMs        { get; set; } = 30000;
        /// <summary>
        /// Held for the host only: the service does not retry or go through a proxy.
        /// </summary>
        public int    RetryCount           { get; set; } = 0;
        public int    RetryDelayMs         { get; set; } = 0;
        public int    BufferSize           { get; set; } = 8192;
        public string ProxyHost            { get; set; } = "";
        public int    ProxyPort            { get; set; } = 0;
        public string ProxyUser            { get; set; } = "";
        public string ProxyPassword        { get; set; } = "";
        public string StartupDirectory     { get; set; } = "";

        /// <summary>Encryption as the FtpEncryption enum, for the service's own use.</summary>
        [ComVisible(false)]
        public FtpEncryption EncryptionEnum => (FtpEncryption)Encryption;
    }
}
