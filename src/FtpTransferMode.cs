using System;
using System.Runtime.InteropServices;

namespace FtpComLib
{
    /// <summary>
    /// Transfer mode for COM exposure
    /// </summary>
    [Guid("A1000002-CAFE-CAFE-CAFE-CAFECAFECAFE")]
    [ComVisible(true)]
    public enum FtpTransferMode
    {
        /// <summary>
        /// Values are fixed numerically because COM clients pass the raw integers.
        /// </summary>
        Unknown = 0,
        Ascii = 1,
        Binary = 2
    }
}
