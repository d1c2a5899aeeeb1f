/*
 * Declares the read-only COM dual interface for an operation outcome. It carries a success flag,
 * an integer status code and a message string.
 */
using System;
using System.Runtime.InteropServices;

namespace FtpComLib
{
    // =========================================================================
    // Result Interface
    // =========================================================================

    [Guid("B1000002-CAFE-CAFE-CAFE-CAFECAFECAFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IFtpResult
    {
        [DispId(1)] bool Success { get; }
        /// <summary>
        /// The interface itself does not tie StatusCode to Success.
        /// </summary>
        [DispId(2)] int StatusCode { get; }
        [DispId(3)] string Message { get; }
    }
}
