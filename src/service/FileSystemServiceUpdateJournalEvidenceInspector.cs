/*
 * CaptureEphemeralJournalEvidence checks its arguments, observes the install directory, then
 * observes each distinct journal path once. A path that does not exist becomes an Exists=false
 * entry; every other open, read or resolve failure propagates as an exception and aborts the whole
 * capture. Each observation opens a handle, reads identity and final path, and closes the handle.
 * A file observation then opens its parent separately, using the parent of the resolved path.
 */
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
        /// <summary>
        /// FILE_SHARE_READ, WRITE and DELETE together, so the attribute-only handle neither blocks
        /// other handles nor is blocked by them.
        /// </summary>
        private const uint FileShareAll = 0x1 | 0x2 | 0x4;
        /// <summary>
        /// The GetDriveType result for a fixed drive.
        /// </summary>
        private const uint DriveFixed = 3;
        /// <summary>
        /// Buffer capacity in characters, large enough for an extended-length path.
        /// </summary>
        private const int MaximumPathLength = 32768;

        public ServiceUpdateJournalEvidenceObservation CaptureEphemeralJournalEvidence(
            string expectedDirectory,
            IList<string> paths)
        {
            if (string.IsNullOrWhiteSpace(expectedDirectory)) throw new ArgumentException("Install directory is required.", "expectedDirectory");
            if (paths == null) throw new ArgumentNullException("paths");
            ServiceUpdateJournalEvidenceObservation observation = new ServiceUpdateJournalEvidenceObservation();
            // The directory is observed first; if it throws, no file is observed.
            observation.Directory = ObserveDirectory(expectedDirectory);
            foreach (string path in paths)
            {
                // One blank entry anywhere in the list rejects the whole capture.
                if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Journal path is required.", "paths");
                // A path already in Files is not observed again, so for a duplicate only the first
                // observation is kept.
                if (!observation.Files.ContainsKey(path)) observation.Files.Add(path, ObserveFile(path));
            }
            return observation;
        }

        private static ServiceUpdateJournalEvidenceDirectoryObservation ObserveDirectory(string path)
        {
            using (SafeFileHandle handle = Open(path))
            {
                // A missing directory carries only Exists=false; attributes, identity and final
                // path keep their defaults.
                if (handle == null) return new ServiceUpdateJournalEvidenceDirectoryObservation { Exists = false };
                FileNativeMethods.ByHandleFileInformation information = Read(handle);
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

        /// <summary>
        /// The file handle is closed before the parent is opened. The parent comes from the file's
        /// resolved final path, so its identity is that of the directory that really holds the
        /// file.
        /// </summary>
        private static ServiceUpdateJournalEvidenceFileObservation ObserveFile(string path)
        {
            FileNativeMethods.ByHandleFileInformation information;
            string finalPath;
            using (SafeFileHandle handle = Open(path))
            {
                if (handle == null) return new ServiceUpdateJournalEvidenceFileObservation { Exists = false };
                information = Read(handle);
                finalPath = FinalPath(handle);
            }
            string parentPath = Path.GetDirectoryName(finalPath);
            // A final path that is a root, such as C:\, has no directory name and is rejected.
            if (string.IsNullOrEmpty(parentPath)) throw new IOException("The journal file has no parent directory.");
            using (SafeFileHandle parent = Open(parentPath))
            {
                // The file existed a moment ago, so a parent that cannot now be found is an error,
                // not a missing-file result.
                if (parent == null) throw new IOException("The journal file parent directory disappeared.");
                FileNativeMethods.ByHandleFileInformation parentInformation = Read(parent);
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
            // Opens with read-attributes access only. Backup semantics let directories be opened,
            // and open-reparse-point opens a link itself rather than its target.
            SafeFileHandle handle = FileNativeMethods.OpenHandle(path, FileNativeMethods.FileReadAttributes, FileShareAll,
                FileNativeMethods.OpenExisting, FileNativeMethods.FileFlagBackupSemantics | FileNativeMethods.FileFlagOpenReparsePoint);
            if (!handle.IsInvalid) return handle;
            int code = Marshal.GetLastWin32Error();
            handle.Dispose();
            // Only file-not-found and path-not-found count as missing; the invalid handle is
            // disposed before either outcome.
            if (code == FileNativeMethods.ErrorFileNotFound || code == FileNativeMethods.ErrorPathNotFound) return null;
            throw new Win32Exception(code, "The journal path could not be opened.");
        }

        private static FileNativeMethods.ByHandleFileInformation Read(SafeFileHandle handle)
        {
            FileNativeMethods.ByHandleFileInformation information;
            if (!FileNativeMethods.GetFileInformationByHandle(handle, out information))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "The journal path identity could not be read.");
            return information;
        }

        /// <summary>
        /// When the buffer is too small, the API reports the length it needs, so a result at or
        /// above capacity means the path did not fit. The prefix is then stripped:
        /// \\?\UNC\srv\share\f becomes \\srv\share\f, and \\?\C:\f becomes C:\f.
        /// </summary>
        private static string FinalPath(SafeFileHandle handle)
        {
            StringBuilder buffer = new StringBuilder(MaximumPathLength);
            uint length = NativeMethods.GetFinalPathNameByFileHandle(
                handle, buffer, (uint)buffer.Capacity, FileNativeMethods.FileNameNormalized);
            if (length == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "The journal path could not be resolved.");
            if (length >= buffer.Capacity) throw new PathTooLongException("The journal path is too long.");
            string path = buffer.ToString();
            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + path.Substring(8);
            if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path.Substring(4);
            return path;
        }

        private static ServiceUpdateJournalEvidenceFileIdentity Identity(FileNativeMethods.ByHandleFileInformation information)
        {
            return new ServiceUpdateJournalEvidenceFileIdentity(
                information.VolumeSerialNumber, information.FileIndexHigh, information.FileIndexLow);
        }

        // A journal lives on a local fixed volume that reports real file identities.
        private static bool IsPlausible(FileNativeMethods.ByHandleFileInformation information, string finalPath)
        {
            // A zero volume serial, or a file index that is all zeros or all ones, is not taken as
            // a real identity. The root of the resolved path must be a fixed drive, so a UNC path,
            // whose root reports as remote, fails.
            if (information.VolumeSerialNumber == 0
                || (information.FileIndexHigh == 0 && information.FileIndexLow == 0)
                || (information.FileIndexHigh == uint.MaxValue && information.FileIndexLow == uint.MaxValue)
                || string.IsNullOrEmpty(finalPath))
                return false;
            string root = Path.GetPathRoot(finalPath);
            return !string.IsNullOrEmpty(root) && SecureStatePathNative.GetDriveType(root) == DriveFixed;
        }
    }
}
