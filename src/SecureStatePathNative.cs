/*
 * Kernel32 imports for drive type, volume names, volume mount paths, file creation and long path
 * names. Two forwarders reach the single GetFinalPathNameByHandleW and CloseHandle declarations in
 * NativeMethods. CreateFile returns a raw IntPtr that nothing owns; FileNativeMethods.OpenHandle
 * wraps it in an owning SafeFileHandle. GetFinalPathNameByHandle borrows a raw handle only for the
 * length of the call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace UsbReadOnlyGuard
{
    internal static class SecureStatePathNative
    {
        /// <summary>
        /// GetDriveTypeW is imported without SetLastError, so Marshal.GetLastWin32Error says
        /// nothing about this call; the result is a plain drive type code.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetDriveTypeW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern uint GetDriveType(string rootPathName);

        [DllImport("kernel32.dll", EntryPoint = "GetVolumeNameForVolumeMountPointW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetVolumeNameForVolumeMountPoint(
            string volumeMountPoint,
            StringBuilder volumeName,
            uint bufferLength);

        /// <summary>
        /// The char array receives zero-terminated paths followed by one extra zero. On success
        /// returnLength reports the characters used; when the buffer is too short it reports the
        /// size needed.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetVolumePathNamesForVolumeNameW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetVolumePathNamesForVolumeName(
            string volumeName,
            [Out] char[] volumePathNames,
            uint bufferLength,
            out uint returnLength);

        /// <summary>
        /// On failure CreateFileW returns the invalid handle value (-1), not zero, so callers test
        /// SafeFileHandle.IsInvalid and read the last error right away.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        internal static extern IntPtr CreateFile(
            string fileName,
            uint desiredAccess,
            uint shareMode,
            IntPtr securityAttributes,
            uint creationDisposition,
            uint flagsAndAttributes,
            IntPtr templateFile);

        // GetFinalPathNameByHandleW is declared once, in NativeMethods; the raw handle stays owned by the caller.
        internal static uint GetFinalPathNameByHandle(
            IntPtr file,
            StringBuilder filePath,
            uint filePathLength,
            uint flags)
        {
            // The wrapper is needed only because NativeMethods takes a SafeFileHandle; passing
            // false means disposing it at the end of the using does not close the native handle.
            using (SafeFileHandle handle = new SafeFileHandle(file, false))
            {
                return NativeMethods.GetFinalPathNameByFileHandle(handle, filePath, filePathLength, flags);
            }
        }

        // CloseHandle is declared once, in NativeMethods.
        internal static bool CloseHandle(IntPtr handle)
        {
            return NativeMethods.CloseHandle(handle);
        }

        /// <summary>
        /// As with the other sizing calls, zero means failure, and a result larger than
        /// bufferLength is the size that is needed.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetLongPathNameW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        internal static extern uint GetLongPathName(
            string shortPath,
            StringBuilder longPath,
            uint bufferLength);
    }
}
