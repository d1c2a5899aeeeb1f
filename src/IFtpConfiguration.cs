using System;
using System.Runtime.InteropServices;

namespace FtpComLib
{
    // =========================================================================
    // Configuration Interface
    // Use from C#/VB6/VBA/FPW:
    //   var config = svc.GetConfig();
    //   config.Host = "ftp.example.com";
    //   config.Port = 21;
    //   config.UserName = "foxpro";
    //   config.Password = "secret";
    // =========================================================================

    [Guid("B1000003-CAFE-CAFE-CAFE-CAFECAFECAFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IFtpConfiguration
    {
        // ---- Connection ----
        [DispId(1)] string Host { get; set; }
        /// <summary>
        /// The DispId values form the COM dispatch contract; renumbering them breaks late-bound
        /// callers already compiled against these ids.
        /// </summary>
        [DispId(2)] int Port { get; set; }
        [DispId(3)] string UserName { get; set; }
        [DispId(4)] string Password { get; set; }

        // ---- Encryption (FtpEncryption enum) ----
        [DispId(5)] int Encryption { get; set; }      // 0=None, 1=Explicit, 2=Implicit

        // ---- SSL/TLS ----
        [DispId(6)] bool TrustAllCertificates { get; set; }

        // ---- Connection Behavior ----
        [DispId(7)] bool UsePassiveMode { get; set; }
        /// <summary>
        /// Timeouts are in milliseconds as plain ints, so any range check must happen where they
        /// are used.
        /// </summary>
        [DispId(8)] int ConnectTimeoutMs { get; set; }
        [DispId(9)] int ReadTimeoutMs { get; set; }
        [DispId(10)] int SendTimeoutMs { get; set; }

        // ---- Retry Policy ----
        [DispId(11)] int RetryCount { get; set; }
        /// <summary>
        /// Retry count and delay are kept as separate ints; this interface sets no limit on either.
        /// </summary>
        [DispId(12)] int RetryDelayMs { get; set; }

        // ---- Transfer ----
        [DispId(13)] int BufferSize { get; set; }

        // ---- Proxy ----
        [DispId(14)] string ProxyHost { get; set; }
        /// <summary>
        /// Proxy settings sit beside the direct host settings; the interface does not say which one
        /// wins.
        /// </summary>
        [DispId(15)] int ProxyPort { get; set; }
        [DispId(16)] string ProxyUser { get; set; }
        [DispId(17)] string ProxyPassword { get; set; }

        // ---- Startup ----
        /// <summary>Directory to CWD into immediately after login (e.g. "/data"). Empty = stay at FTP home.</summary>
        [DispId(18)] string StartupDirectory { get; set; }
    }
}
