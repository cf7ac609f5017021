using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

using Microsoft.Win32.SafeHandles;

using SyveBex.UsbDuplicator.ImageWriter;
using SyveBex.UsbDuplicator.Native;

namespace SyveBex.UsbDuplicator.Utilities
{
    /// <summary>
    /// Volume and drive control through DeviceIoControl. A failed call throws IOException with
    /// the Win32 error as its inner exception.
    /// </summary>
    internal static class DriveHelper
    {
        private const uint FsctlLockVolume = 0x90018;
        private const uint FsctlUnlockVolume = 0x9001C;
        private const uint FsctlDismountVolume = 0x90020;
        private const uint FsctlIsVolumeMounted = 0x90028;
        private const uint IoctlDiskGetLengthInfo = 0x7405C;
        private const uint IoctlStorageGetDeviceNumber = 0x2D1080;
        private const uint DriveRemovable = 2;

        internal static void LockVolume(SafeFileHandle volumeHandle)
        {
            Control(volumeHandle, FsctlLockVolume, null);
        }

        internal static void UnlockVolume(SafeFileHandle volumeHandle)
        {
            Control(volumeHandle, FsctlUnlockVolume, null);
        }

        internal static void DismountVolume(SafeFileHandle volumeHandle)
        {
            Control(volumeHandle, FsctlDismountVolume, null);
        }

        /// <summary>
        /// The call fails for a volume that is not mounted, so this throws nothing.
        /// </summary>
        internal static bool IsVolumeMounted(SafeFileHandle volumeHandle)
        {
            return TryControl(volumeHandle, FsctlIsVolumeMounted, null);
        }

        internal static long GetDriveSize(SafeFileHandle driveHandle)
        {
            // GET_LENGTH_INFORMATION is a single 8-byte length.
            byte[] lengthInfo = new byte[8];
            Control(driveHandle, IoctlDiskGetLengthInfo, lengthInfo);
            return BitConverter.ToInt64(lengthInfo, 0);
        }

        /// <summary>
        /// One device for each removable volume whose drive can be asked; a card reader with no
        /// card is left out.
        /// </summary>
        internal static List<RemovableMediaDevice> GetRemovableMediaDevices()
        {
            List<RemovableMediaDevice> result = new List<RemovableMediaDevice>();
            uint logicalDrives = NativeMethods.GetLogicalDrives();

            for (int i = 0; i < 26; i++)
            {
                string volumeLetter = (char)('A' + i) + ":";
                if ((logicalDrives & (1u << i)) == 0 || NativeMethods.GetDriveType(volumeLetter + "\\") != DriveRemovable)
                    continue;

                using (SafeFileHandle volumeHandle = NativeMethods.CreateFile("\\\\.\\" + volumeLetter, 0, FileShare.ReadWrite, IntPtr.Zero,
                    FileMode.Open, EFileAttributes.Normal, IntPtr.Zero))
                {
                    // STORAGE_DEVICE_NUMBER is DeviceType, DeviceNumber and PartitionNumber, three uints.
                    byte[] deviceNumber = new byte[12];
                    if (!volumeHandle.IsInvalid && TryControl(volumeHandle, IoctlStorageGetDeviceNumber, deviceNumber))
                        result.Add(new RemovableMediaDevice { DriveIndex = BitConverter.ToInt32(deviceNumber, 4), VolumeLetter = volumeLetter });
                }
            }

            return result;
        }

        private static void Control(SafeFileHandle handle, uint ioControlCode, byte[] outBuffer)
        {
            if (!TryControl(handle, ioControlCode, outBuffer))
                throw new IOException("DeviceIoControl failed.", new Win32Exception());
        }

        private static bool TryControl(SafeFileHandle handle, uint ioControlCode, byte[] outBuffer)
        {
            uint bytesReturned;
            return NativeMethods.DeviceIoControl(handle, ioControlCode, IntPtr.Zero, 0, outBuffer,
                outBuffer == null ? 0 : (uint)outBuffer.Length, out bytesReturned, IntPtr.Zero);
        }
    }
}
