/*
 * Constants, native struct layouts and kernel32/advapi32 imports for handle-based file work.
 * OpenHandle is the single entry point that turns SecureStatePathNative.CreateFile into an owning
 * SafeFileHandle. The structs mirror native layouts closely enough to pass by reference or receive
 * through out parameters. Two overloads each of GetFileInformationByHandleEx and
 * SetFileInformationByHandle separate fixed-size typed records from variable-length raw buffers.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace UsbReadOnlyGuard
{
    // kernel32/advapi32 file calls: handle-bound service file operations, restore deletion, state and journal identities,
    // physical disk handles and MoveFileExW renames.
    internal static class FileNativeMethods
    {
        /// <summary>
        /// Access-mask bits for the desiredAccess argument of CreateFile. GenericRead shares its
        /// value with FileFlagWriteThrough, but the two go in different parameters.
        /// </summary>
        internal const uint GenericRead = 0x80000000;
        internal const uint Delete = 0x00010000;
        internal const uint ReadControl = 0x00020000;
        internal const uint Synchronize = 0x00100000;
        internal const uint FileReadAttributes = 0x0080;
        internal const uint FileListDirectory = 0x0001;
        /// <summary>
        /// Share-mode bits; passing 0 instead gives the opener exclusive use for as long as the
        /// handle stays open.
        /// </summary>
        internal const uint FileShareRead = 0x00000001;
        internal const uint FileShareWrite = 0x00000002;
        internal const uint FileShareDelete = 0x00000004;
        /// <summary>
        /// Creation dispositions: CreateNew fails if the path exists, and OpenExisting fails if it
        /// does not.
        /// </summary>
        internal const uint CreateNew = 1;
        internal const uint OpenExisting = 3;
        internal const uint GenericWrite = 0x40000000;
        internal const uint FileAttributeNormal = 0x00000080;
        internal const uint FileAttributeDirectory = 0x00000010;
        internal const uint FileAttributeReparsePoint = 0x00000400;
        internal const uint FileFlagBackupSemantics = 0x02000000;
        internal const uint FileFlagOpenReparsePoint = 0x00200000;
        internal const uint FileFlagWriteThrough = 0x80000000;
        /// <summary>
        /// Both are 0, so combining them asks GetFinalPathNameByHandleW for its default normalized
        /// path with a drive-letter volume name.
        /// </summary>
        internal const uint FileNameNormalized = 0x0;
        internal const uint VolumeNameDos = 0x0;
        /// <summary>
        /// Information class numbers used with the By-Handle-Ex calls.
        /// </summary>
        internal const int FileRenameInfoClass = 3;
        internal const int FileDispositionInfoClass = 4;
        internal const int FileIdInfoClass = 18;
        internal const int OwnerSecurityInformation = 0x00000001;
        internal const int DaclSecurityInformation = 0x00000004;
        /// <summary>
        /// Win32 error codes compared against Marshal.GetLastWin32Error.
        /// </summary>
        internal const int ErrorFileNotFound = 2;
        internal const int ErrorPathNotFound = 3;
        internal const int ErrorInsufficientBuffer = 122;
        internal const uint MoveFileReplaceExisting = 0x1;
        internal const uint MoveFileDelayUntilReboot = 0x4;
        internal const uint MoveFileWriteThrough = 0x8;

        [StructLayout(LayoutKind.Sequential)]
        internal struct ByHandleFileInformation
        {
            internal uint FileAttributes;
            internal System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
            internal System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            internal System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
            internal uint VolumeSerialNumber;
            internal uint FileSizeHigh;
            internal uint FileSizeLow;
            internal uint NumberOfLinks;
            internal uint FileIndexHigh;
            internal uint FileIndexLow;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FileIdInfo
        {
            internal ulong VolumeSerialNumber;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            internal byte[] FileId;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FileDispositionInfo
        {
            /// <summary>
            /// U1 makes the field a one-byte native BOOLEAN instead of the default four-byte BOOL,
            /// so the struct size passed with it is one byte.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            internal bool DeleteFile;
        }

        // CreateFileW (declared once, in SecureStatePathNative) without security attributes or template, as an owned handle.
        internal static SafeFileHandle OpenHandle(string fileName, uint access, uint share, uint disposition, uint flags)
        {
            return new SafeFileHandle(
                SecureStatePathNative.CreateFile(fileName, access, share, IntPtr.Zero, disposition, flags, IntPtr.Zero),
                true);
        }

        [DllImport("kernel32.dll", EntryPoint = "CreateDirectoryW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool CreateDirectory(string pathName, ref NativeMethods.SecurityAttributes securityAttributes);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int informationClass, out FileIdInfo information, int bufferSize);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int informationClass, IntPtr information, int bufferSize);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetFileInformationByHandle(SafeFileHandle file, int informationClass, ref FileDispositionInfo information, int bufferSize);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetFileInformationByHandle(SafeFileHandle file, int informationClass, byte[] information, int bufferSize);

        [DllImport("kernel32.dll", EntryPoint = "MoveFileExW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool MoveFileEx(string existingFileName, string newFileName, uint flags);

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetKernelObjectSecurity(SafeFileHandle handle, int requestedInformation, [Out] byte[] securityDescriptor, uint length, out uint lengthNeeded);
    }
}
