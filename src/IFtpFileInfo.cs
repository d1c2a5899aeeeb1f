/*
 * Declares a read-only COM dual interface for one file-listing item. It exposes a name, a size,
 * last-modified text and a directory flag, plus permissions, owner and group given as strings.
 */
using System;
using System.Runtime.InteropServices;

namespace FtpComLib
{
    // =========================================================================
    // File Info Interface (used in list results)
    // =========================================================================

    [Guid("B1000001-CAFE-CAFE-CAFE-CAFECAFECAFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IFtpFileInfo
    {
        [DispId(1)] string Name { get; }
        /// <summary>
        /// Size is a double, so whole byte counts are exact only up to 2^53.
        /// </summary>
        [DispId(2)] double Size { get; }
        [DispId(3)] string LastModified { get; }
        [DispId(4)] bool IsDirectory { get; }
        [DispId(5)] string Permissions { get; }
        [DispId(6)] string Owner { get; }
        [DispId(7)] string Group { get; }
    }
}
