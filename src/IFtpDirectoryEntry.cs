/*
 * Declares a read-only COM dual interface for one directory-listing entry. It exposes a name, an
 * alternate name, a size, three timestamps given as strings, attribute text and a directory flag.
 */
using System;
using System.Runtime.InteropServices;

namespace FtpComLib
{
    // =========================================================================
    // Directory Entry Interface (for enhanced listing)
    // =========================================================================

    [Guid("B1000006-CAFE-CAFE-CAFE-CAFECAFECAFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IFtpDirectoryEntry
    {
        [DispId(1)] string Name { get; }
        [DispId(2)] string AlterName { get; }
        /// <summary>
        /// Size is a double, so whole byte counts are exact only up to 2^53.
        /// </summary>
        [DispId(3)] double Size { get; }
        [DispId(4)] string CreateDate { get; }
        [DispId(5)] string LastAccess { get; }
        [DispId(6)] string LastWrite { get; }
        [DispId(7)] string Attributes { get; }
        [DispId(8)] bool IsDirectory { get; }
    }
}
