using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace UsbReadOnlyGuard
{
    // Observes the install directory and each journal path through kernel32 handles opened without following
    // reparse points: attributes, volume serial + file index identity, link count, the parent directory's
    // identity and the final (resolved) paths. The observation is evidence at load time only.
    internal sealed class FileSystemServiceUpdateJournalEvidenceInspector : IServiceUpdateJournalEvidenceInspector
    {
        private const uint FileReadAttributes = 0x80;
        private const uint FileShareAll = 0x1 | 0x2 | 0x4;
        private const uint OpenExisting = 3;
        private const uint FileFlagBackupSemantics = 0x02000000;
        private const uint FileFlagOpenReparsePoint = 0x00200000;
        private const uint FileNameNormalized = 0x0;
        private const uint DriveFixed = 3;
        private const int ErrorFileNotFound = 2;
        private const int ErrorPathNotFound = 3;
        private const int MaximumPathLength = 32768;

        [StructLayout(LayoutKind.Sequential)]
        private struct ByHandleFileInformation
        {
            public uint FileAttributes;
            public long CreationTime;
            public long LastAccessTime;
            public long LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode,
            IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);

        [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, uint pathLength, uint flags);

        [DllImport("kernel32.dll", EntryPoint = "GetDriveTypeW", CharSet = CharSet.Unicode)]
        private static extern uint GetDriveType(string rootPathName);

        public ServiceUpdateJournalEvidenceObservation CaptureEphemeralJournalEvidence(
            string expectedDirectory,
            IList<string> paths)
        {
            if (string.IsNullOrWhiteSpace(expectedDirectory)) throw new ArgumentException("Install directory is required.", "expectedDirectory");
            if (paths == null) throw new ArgumentNullException("paths");
            ServiceUpdateJournalEvidenceObservation observation = new ServiceUpdateJournalEvidenceObservation();
            observation.Directory = ObserveDirectory(expectedDirectory);
            foreach (string path in paths)
            {
                if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Journal path is required.", "paths");
                if (!observation.Files.ContainsKey(path)) observation.Files.Add(path, ObserveFile(path));
            }
            return observation;
        }

        private static ServiceUpdateJournalEvidenceDirectoryObservation ObserveDirectory(string path)
        {
            using (SafeFileHandle handle = Open(path))
            {
                if (handle == null) return new ServiceUpdateJournalEvidenceDirectoryObservation { Exists = false };
                ByHandleFileInformation information = Read(handle);
                string finalPath = FinalPath(handle);
                return new ServiceUpdateJournalEvidenceDirectoryObservation
                {
                    Exists = true,
                    Attributes = (FileAttributes)information.FileAttributes,
                    Identity = Identity(information),
                    FinalPath = finalPath,
                    IsPlausibleForJournal = IsPlausible(information, finalPath)
                        && (information.FileAttributes & (uint)FileAttributes.Directory) != 0
                };
            }
        }

        private static ServiceUpdateJournalEvidenceFileObservation ObserveFile(string path)
        {
            ByHandleFileInformation information;
            string finalPath;
            using (SafeFileHandle handle = Open(path))
            {
                if (handle == null) return new ServiceUpdateJournalEvidenceFileObservation { Exists = false };
                information = Read(handle);
                finalPath = FinalPath(handle);
            }
            string parentPath = Path.GetDirectoryName(finalPath);
            if (string.IsNullOrEmpty(parentPath)) throw new IOException("The journal file has no parent directory.");
            using (SafeFileHandle parent = Open(parentPath))
            {
                if (parent == null) throw new IOException("The journal file parent directory disappeared.");
                ByHandleFileInformation parentInformation = Read(parent);
                return new ServiceUpdateJournalEvidenceFileObservation
                {
                    Exists = true,
                    Attributes = (FileAttributes)information.FileAttributes,
                    Identity = Identity(information),
                    ParentIdentity = Identity(parentInformation),
                    NumberOfLinks = information.NumberOfLinks,
                    FinalParentPath = FinalPath(parent),
                    IsPlausibleForJournal = IsPlausible(information, finalPath)
                        && IsPlausible(parentInformation, parentPath)
                        && (information.FileAttributes & (uint)FileAttributes.Directory) == 0
                };
            }
        }

        // Null when the path does not exist; any other failure is a Win32Exception with the native code.
        private static SafeFileHandle Open(string path)
        {
            SafeFileHandle handle = CreateFile(path, FileReadAttributes, FileShareAll, IntPtr.Zero, OpenExisting,
                FileFlagBackupSemantics | FileFlagOpenReparsePoint, IntPtr.Zero);
            if (!handle.IsInvalid) return handle;
            int code = Marshal.GetLastWin32Error();
            handle.Dispose();
            if (code == ErrorFileNotFound || code == ErrorPathNotFound) return null;
            throw new Win32Exception(code, "The journal path could not be opened.");
        }

        private static ByHandleFileInformation Read(SafeFileHandle handle)
        {
            ByHandleFileInformation information;
            if (!GetFileInformationByHandle(handle, out information))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "The journal path identity could not be read.");
            return information;
        }

        private static string FinalPath(SafeFileHandle handle)
        {
            StringBuilder buffer = new StringBuilder(MaximumPathLength);
            uint length = GetFinalPathNameByHandle(handle, buffer, (uint)buffer.Capacity, FileNameNormalized);
            if (length == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "The journal path could not be resolved.");
            if (length >= buffer.Capacity) throw new PathTooLongException("The journal path is too long.");
            string path = buffer.ToString();
            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + path.Substring(8);
            if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path.Substring(4);
            return path;
        }

        private static ServiceUpdateJournalEvidenceFileIdentity Identity(ByHandleFileInformation information)
        {
            return new ServiceUpdateJournalEvidenceFileIdentity(
                information.VolumeSerialNumber, information.FileIndexHigh, information.FileIndexLow);
        }

        // A journal lives on a local fixed volume that reports real file identities.
        private static bool IsPlausible(ByHandleFileInformation information, string finalPath)
        {
            if (information.VolumeSerialNumber == 0
                || (information.FileIndexHigh == 0 && information.FileIndexLow == 0)
                || (information.FileIndexHigh == uint.MaxValue && information.FileIndexLow == uint.MaxValue)
                || string.IsNullOrEmpty(finalPath))
                return false;
            string root = Path.GetPathRoot(finalPath);
            return !string.IsNullOrEmpty(root) && GetDriveType(root) == DriveFixed;
        }
    }
}
