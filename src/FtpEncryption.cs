using System;
using System.Runtime.InteropServices;

namespace FtpComLib
{
    /// <summary>
    /// FTP encryption mode for COM exposure
    /// </summary>
    [Guid("A1000001-CAFE-CAFE-CAFE-CAFECAFECAFE")]
    [ComVisible(true)]
    public enum FtpEncryption
    {
        /// <summary>No encryption (plain FTP)</summary>
        None = 0,

        /// <summary>Explicit SSL/TLS (STARTTLS on port 21)</summary>
        Explicit = 1,

        /// <summary>Implicit SSL/TLS (port 990)</summary>
        Implicit = 2
    }
}
