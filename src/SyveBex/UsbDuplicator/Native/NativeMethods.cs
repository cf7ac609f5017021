/*
 * Declares the kernel32 imports and the flag enums passed to CreateFile. DriveHelper opens volumes
 * with CreateFile and queries them with DeviceIoControl. SetLastError keeps each failure's error
 * code, so a Win32Exception built right after the call reports it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

namespace SyveBex.UsbDuplicator.Native
{
    /// <summary>
    /// The kernel32 functions that the writer and DriveHelper call. "kernel32" rather than
    /// "kernel32.dll", so that Mono loads libkernel32.so instead of mapping the name to its own
    /// internals.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// A failure comes back as an invalid SafeFileHandle, not an exception, so callers test
        /// IsInvalid. FileShare and FileMode pass through as the Win32 share mode and creation
        /// disposition.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern SafeFileHandle CreateFile(string fileName, EFileAccess desiredAccess, FileShare shareMode,
            IntPtr securityAttributes, FileMode creationDisposition, EFileAttributes flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool WriteFile(SafeFileHandle handle, byte[] buffer, int numberOfBytesToWrite,
            out int numberOfBytesWritten, IntPtr overlapped);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DeviceIoControl(SafeFileHandle handle, uint ioControlCode, IntPtr inBuffer, uint inBufferSize,
            [Out] byte[] outBuffer, uint outBufferSize, out uint bytesReturned, IntPtr overlapped);

        /// <summary>
        /// Bit 0 of the result stands for A:, bit 1 for B:, and so on.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern uint GetLogicalDrives();

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern uint GetDriveType(string rootPathName);
    }

    /// <summary>
    /// Marked as flags, so access rights can be combined with |.
    /// </summary>
    [Flags]
    internal enum EFileAccess : uint
    {
        GenericRead = 0x80000000,
        GenericWrite = 0x40000000
    }

    [Flags]
    internal enum EFileAttributes : uint
    {
        Normal = 0x00000080,
        SequentialScan = 0x08000000
    }
}
