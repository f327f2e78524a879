/*
 * Supplies the native steps that a handle-bound deletion walk is built from. The root is opened by
 * its exact path. Each further object is opened by a single leaf name against a parent handle that
 * is already open, so the whole chain of objects stays open while it is inspected, listed and
 * marked. Every handle given out is the private DeletionHandle wrapper, and every method except
 * OpenRoot passes its handle through Require, so only live handles from this kernel are accepted.
 * Without share-delete, other opens for delete or rename fail until the wrapper is disposed. An
 * object marked for deletion disappears when its handles close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Native kernel of the handle-bound restore deletion: the root is opened by
    /// CreateFileW with backup semantics and FILE_FLAG_OPEN_REPARSE_POINT, children
    /// relative to their pinned parent handle (NtCreateFile with RootDirectory),
    /// identities come from GetFileInformationByHandle, GetFinalPathNameByHandleW
    /// and GetSecurityInfo, entries from GetFileInformationByHandleEx, and deletion
    /// is SetFileInformationByHandle(FileDispositionInfo) on the verified handle.
    /// </summary>
    internal sealed class WindowsRestoreHandleBoundDeletionKernel : IRestoreHandleBoundDeletionKernel
    {
        /// <summary>
        /// Each right serves one method. Delete is for SetDeleteDisposition, ReadControl for
        /// GetSecurityInfo, FileListDirectory for EnumerateDirectory, FileReadAttributes for the
        /// information queries, and Synchronize for the synchronous I/O the handle needs.
        /// </summary>
        private const uint OpenAccess = FileNativeMethods.Delete | FileNativeMethods.ReadControl |
            FileNativeMethods.Synchronize | FileNativeMethods.FileListDirectory | FileNativeMethods.FileReadAttributes;
        // No FILE_SHARE_DELETE: nobody else may rename or delete a pinned object.
        private const uint ShareReadWrite = 0x00000001 | 0x00000002;
        /// <summary>
        /// FILE_OPEN disposition: opens an existing object only and fails if it is absent, never
        /// creating one.
        /// </summary>
        private const uint NtFileOpen = 1;
        /// <summary>
        /// Opens a reparse point itself rather than its target, the counterpart of
        /// FileFlagOpenReparsePoint in OpenRoot.
        /// </summary>
        private const uint NtFileOpenReparsePoint = 0x00200000;
        private const uint NtFileOpenForBackupIntent = 0x00004000;
        /// <summary>
        /// Makes the child handle synchronous like a CreateFileW handle, which the later Win32
        /// queries on it expect; this needs Synchronize in OpenAccess.
        /// </summary>
        private const uint NtFileSynchronousIoNonAlert = 0x00000020;
        /// <summary>
        /// Leaf names match case-insensitively, as Win32 paths do.
        /// </summary>
        private const uint ObjCaseInsensitive = 0x00000040;
        /// <summary>
        /// The continuing and restarting forms of the same directory listing; EnumerateDirectory
        /// uses the restart form for its first batch only.
        /// </summary>
        private const int FileIdBothDirectoryInfoClass = 10;
        private const int FileIdBothDirectoryRestartInfoClass = 11;
        /// <summary>
        /// Signals the end of the listing and is treated as such, not as an error.
        /// </summary>
        private const int ErrorNoMoreFiles = 18;
        private const int SeFileObject = 1;
        /// <summary>
        /// Owner, group and DACL without the SACL, so reading the descriptor needs no extra
        /// privilege.
        /// </summary>
        private const uint OwnerGroupDaclSecurityInformation = 0x00000001 | 0x00000002 | 0x00000004;
        /// <summary>
        /// IsTrusted counts an allow ACE whose mask shares any one of these bits as granting write
        /// or delete.
        /// </summary>
        private const int WriteRights = 0x00000002 | 0x00000004 | 0x00000010 | 0x00000040 | 0x00000100 |
            0x00010000 | 0x00040000 | 0x00080000 | 0x10000000 | 0x40000000;
        /// <summary>
        /// Owners and writers that IsTrusted accepts: LocalSystem, built-in Administrators and one
        /// fixed service SID. Matching is by exact SID, so other SIDs that belong to these groups
        /// do not count.
        /// </summary>
        private static readonly SecurityIdentifier[] TrustedWriters = new SecurityIdentifier[]
        {
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464")
        };

        public IRestoreDeletionHandle OpenRoot(string exactPath)
        {
            if (string.IsNullOrWhiteSpace(exactPath)) throw new ArgumentException("An exact root path is required.", "exactPath");
            // CreateFileW needs backup semantics to open a directory at all, and
            // FileFlagOpenReparsePoint keeps a link at the root from being followed, so the handle
            // names the object itself.
            SafeFileHandle handle = FileNativeMethods.OpenHandle(exactPath, OpenAccess, ShareReadWrite, FileNativeMethods.OpenExisting,
                FileNativeMethods.FileFlagBackupSemantics | FileNativeMethods.FileFlagOpenReparsePoint);
            if (handle.IsInvalid)
            {
                int error = Marshal.GetLastWin32Error();
                handle.Dispose();
                // A missing file or parent path returns null, so a caller can treat an absent root
                // as nothing to delete; any other error, such as access denied or a sharing
                // conflict, throws.
                if (error == FileNativeMethods.ErrorFileNotFound || error == FileNativeMethods.ErrorPathNotFound) return null;
                throw new Win32Exception(error);
            }
            return new DeletionHandle(handle);
        }

        public IRestoreDeletionHandle OpenChild(IRestoreDeletionHandle parentDirectory, string exactLeafName)
        {
            // The parent is validated before any unmanaged memory is allocated, so a bad parent
            // throws with nothing to free.
            SafeFileHandle parent = Require(parentDirectory);
            // The leaf may hold no path separator, so it names one component relative to the
            // parent handle. The cap of short.MaxValue / 2 = 16383 characters keeps the byte
            // length, at most 32766, within the ushort fields of UnicodeString.
            if (string.IsNullOrEmpty(exactLeafName) || exactLeafName.IndexOf('\\') >= 0 || exactLeafName.IndexOf('/') >= 0 ||
                exactLeafName.Length > short.MaxValue / 2)
            { throw new SecurityException("A child leaf name is required."); }
            // Both unmanaged blocks are freed in finally, whether the open succeeds or throws.
            IntPtr name = Marshal.StringToHGlobalUni(exactLeafName);
            IntPtr unicode = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeString)));
            bool added = false;
            try
            {
                // AddRef stops the parent from being closed, and its handle value from being
                // reused, while the raw value sits in ObjectAttributes; the release in finally
                // runs only if AddRef succeeded.
                parent.DangerousAddRef(ref added);
                // UNICODE_STRING lengths are in bytes and exclude a terminator: a 5-character leaf
                // gives Length = 10.
                Marshal.StructureToPtr(new UnicodeString
                {
                    Length = (ushort)(exactLeafName.Length * 2),
                    MaximumLength = (ushort)(exactLeafName.Length * 2),
                    Buffer = name
                }, unicode, false);
                // RootDirectory makes NtCreateFile resolve the leaf against the open parent object
                // instead of walking a full path again.
                ObjectAttributes attributes = new ObjectAttributes
                {
                    Length = Marshal.SizeOf(typeof(ObjectAttributes)),
                    RootDirectory = parent.DangerousGetHandle(),
                    ObjectName = unicode,
                    Attributes = ObjCaseInsensitive
                };
                IoStatusBlock status;
                SafeFileHandle child;
                // Uses the same access and sharing as OpenRoot, so a child is held exactly like
                // the root.
                int ntStatus = NtCreateFile(out child, OpenAccess, ref attributes, out status, IntPtr.Zero, 0, ShareReadWrite,
                    NtFileOpen, NtFileOpenReparsePoint | NtFileOpenForBackupIntent | NtFileSynchronousIoNonAlert, IntPtr.Zero, 0);
                // NTSTATUS warnings and errors have the top bit set, so they are negative as int,
                // and both count as failure here.
                if (ntStatus < 0)
                {
                    if (child != null) child.Dispose();
                    // The NTSTATUS is mapped to a Win32 error so callers get the same
                    // Win32Exception type as from OpenRoot.
                    throw new Win32Exception(RtlNtStatusToDosError(ntStatus));
                }
                return new DeletionHandle(child);
            }
            finally
            {
                if (added) parent.DangerousRelease();
                Marshal.FreeHGlobal(unicode);
                Marshal.FreeHGlobal(name);
            }
        }

        public RestoreDeletionIdentity Inspect(IRestoreDeletionHandle handle)
        {
            SafeFileHandle file = Require(handle);
            FileNativeMethods.ByHandleFileInformation information;
            // Attributes, volume serial, file index and link count all come from this single query
            // on the open handle, so they describe the same object as the descriptor and final
            // path read next.
            if (!FileNativeMethods.GetFileInformationByHandle(file, out information))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            bool isDirectory = (information.FileAttributes & FileNativeMethods.FileAttributeDirectory) != 0;
            bool isReparsePoint = (information.FileAttributes & FileNativeMethods.FileAttributeReparsePoint) != 0;
            // The two halves form one 64-bit id: FileIndexHigh 0x1 and FileIndexLow 0x2 give
            // 0x100000002.
            ulong fileId = ((ulong)information.FileIndexHigh << 32) | information.FileIndexLow;
            // The raw descriptor feeds both the trust check and the hash, so both judge the same
            // bytes.
            byte[] descriptor = ReadSecurityDescriptor(file);
            // Because of the short-circuit &&, the NTFS query runs only for directories; files
            // always report false there.
            return new RestoreDeletionIdentity(
                FinalPath(file),
                information.VolumeSerialNumber,
                fileId,
                isDirectory,
                isReparsePoint,
                IsTrusted(new RawSecurityDescriptor(descriptor, 0)),
                Sha256Hex(descriptor),
                isDirectory && IsNtfs(file),
                information.NumberOfLinks);
        }

        public IList<RestoreDeletionEntry> EnumerateDirectory(IRestoreDeletionHandle directory)
        {
            SafeFileHandle file = Require(directory);
            List<RestoreDeletionEntry> entries = new List<RestoreDeletionEntry>();
            // A single 64 KB buffer is reused for every batch and freed in finally, even when a
            // call throws.
            IntPtr buffer = Marshal.AllocHGlobal(64 * 1024);
            try
            {
                // The restart class makes the first batch begin at the first entry, even on a
                // handle listed before; later batches continue where the previous one ended.
                int informationClass = FileIdBothDirectoryRestartInfoClass;
                while (true)
                {
                    if (!FileNativeMethods.GetFileInformationByHandleEx(file, informationClass, buffer, 64 * 1024))
                    {
                        int error = Marshal.GetLastWin32Error();
                        // An empty directory still yields its dot entries first, so it ends here
                        // with an empty list.
                        if (error == ErrorNoMoreFiles) break;
                        throw new Win32Exception(error);
                    }
                    informationClass = FileIdBothDirectoryInfoClass;
                    int offset = 0;
                    while (true)
                    {
                        IntPtr entry = IntPtr.Add(buffer, offset);
                        // Fields are read at fixed offsets of each FILE_ID_BOTH_DIR_INFO record
                        // instead of through a marshalled struct.
                        int next = Marshal.ReadInt32(entry, 0);
                        uint attributes = (uint)Marshal.ReadInt32(entry, 56);
                        int nameLength = Marshal.ReadInt32(entry, 60);
                        ulong fileId = (ulong)Marshal.ReadInt64(entry, 96);
                        // The name length is in bytes, hence the halving: a length of 16 gives an
                        // 8-character name.
                        string name = Marshal.PtrToStringUni(IntPtr.Add(entry, 104), nameLength / 2);
                        // Self and parent entries are dropped, so callers never treat the
                        // directory or its parent as a child.
                        if (!string.Equals(name, ".", StringComparison.Ordinal) && !string.Equals(name, "..", StringComparison.Ordinal))
                        {
                            entries.Add(new RestoreDeletionEntry(name, fileId,
                                (attributes & FileNativeMethods.FileAttributeDirectory) != 0,
                                (attributes & FileNativeMethods.FileAttributeReparsePoint) != 0));
                        }
                        // A zero next-entry offset marks the last record in this batch, and
                        // another batch is then requested.
                        if (next == 0) break;
                        offset += next;
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return entries;
        }

        public void SetDeleteDisposition(IRestoreDeletionHandle handle)
        {
            SafeFileHandle file = Require(handle);
            // A single byte of 1 sets DeleteFile in FILE_DISPOSITION_INFO. The object is removed
            // only when all its handles close, and a non-empty directory makes the call fail.
            if (!FileNativeMethods.SetFileInformationByHandle(
                file, FileNativeMethods.FileDispositionInfoClass, new byte[] { 1 }, 1))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        private static string FinalPath(SafeFileHandle file)
        {
            StringBuilder path = new StringBuilder(1024);
            while (true)
            {
                // Flags 0 ask for the normalized name with a drive-letter volume name. A return at
                // or above the capacity is the required size including the terminator.
                uint length = NativeMethods.GetFinalPathNameByFileHandle(file, path, (uint)path.Capacity, 0);
                if (length == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
                if (length < path.Capacity) break;
                // A required size of 1500 gives a 1501-character buffer, and the loop asks again.
                path = new StringBuilder(checked((int)length + 1));
            }
            string value = path.ToString();
            // The extended-length prefix is removed: \\?\C:\dir becomes C:\dir, and
            // \\?\UNC\server\share becomes \\server\share.
            if (value.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)) return @"\\" + value.Substring(8);
            if (value.StartsWith(@"\\?\", StringComparison.Ordinal)) return value.Substring(4);
            return value;
        }

        private static byte[] ReadSecurityDescriptor(SafeFileHandle file)
        {
            IntPtr owner, group, dacl, sacl, descriptor;
            // GetSecurityInfo returns its error code directly instead of through the last error,
            // so the return value is checked.
            int error = GetSecurityInfo(file, SeFileObject, OwnerGroupDaclSecurityInformation,
                out owner, out group, out dacl, out sacl, out descriptor);
            if (error != 0) throw new Win32Exception(error);
            try
            {
                // The owner, group and DACL pointers lie inside this one self-relative block, so
                // copying its full length captures all three, and only the block itself is freed.
                byte[] bytes = new byte[GetSecurityDescriptorLength(descriptor)];
                Marshal.Copy(descriptor, bytes, 0, bytes.Length);
                return bytes;
            }
            finally
            {
                NativeMethods.LocalFree(descriptor);
            }
        }

        // Trusted when a trusted principal owns the object and only trusted
        // principals hold an effective allow ACE with a write or delete right.
        private static bool IsTrusted(RawSecurityDescriptor descriptor)
        {
            // A null DACL grants everyone full access and is never trusted; an untrusted owner
            // also fails, since an owner can rewrite the DACL.
            if (!IsTrustedWriter(descriptor.Owner) || descriptor.DiscretionaryAcl == null) return false;
            foreach (GenericAce ace in descriptor.DiscretionaryAcl)
            {
                // Inherit-only ACEs apply only to children, not to this object, so they are
                // skipped.
                if ((ace.AceFlags & AceFlags.InheritOnly) != 0) continue;
                QualifiedAce qualified = ace as QualifiedAce;
                // An ACE that is not a QualifiedAce cannot be checked, so it makes the object
                // untrusted.
                if (qualified == null) return false;
                // Deny ACEs, and allow ACEs without write bits, are ignored. An allow ACE for
                // Users with read bits only passes; one that includes Delete fails.
                if (qualified.AceQualifier == AceQualifier.AccessAllowed &&
                    (qualified.AccessMask & WriteRights) != 0 &&
                    !IsTrustedWriter(qualified.SecurityIdentifier)) return false;
            }
            return true;
        }

        private static bool IsTrustedWriter(SecurityIdentifier sid)
        {
            // A missing owner or SID counts as untrusted.
            if (sid == null) return false;
            foreach (SecurityIdentifier trusted in TrustedWriters) if (trusted.Equals(sid)) return true;
            return false;
        }

        private static bool IsNtfs(SafeFileHandle file)
        {
            StringBuilder fileSystem = new StringBuilder(64);
            uint serial, maximumComponentLength, flags;
            if (!GetVolumeInformationByHandleW(file, null, 0, out serial, out maximumComponentLength, out flags, fileSystem, (uint)fileSystem.Capacity))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // Enumeration and handle inspection report the same 64-bit file id only on NTFS.
            return string.Equals(fileSystem.ToString(), "NTFS", StringComparison.OrdinalIgnoreCase);
        }

        private static string Sha256Hex(byte[] value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(value);
                StringBuilder text = new StringBuilder(hash.Length * 2);
                // Each byte becomes two lower-case hex digits in invariant culture, so the 32-byte
                // hash gives 64 characters; byte 0x0A becomes 0a.
                foreach (byte item in hash) text.Append(item.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                return text.ToString();
            }
        }

        private static SafeFileHandle Require(IRestoreDeletionHandle handle)
        {
            DeletionHandle native = handle as DeletionHandle;
            // Rejects handles from any other implementation, and wrappers whose handle failed to
            // open or was already disposed, before any native call uses them.
            if (native == null || native.Handle.IsInvalid || native.Handle.IsClosed) throw new SecurityException("A live deletion handle of this kernel is required.");
            return native.Handle;
        }

        /// <summary>
        /// Owns one SafeFileHandle; disposing it closes the handle and ends its hold on the object.
        /// </summary>
        private sealed class DeletionHandle : IRestoreDeletionHandle
        {
            internal DeletionHandle(SafeFileHandle handle) { Handle = handle; }
            internal SafeFileHandle Handle { get; private set; }
            public void Dispose() { Handle.Dispose(); }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct UnicodeString
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// Mirrors OBJECT_ATTRIBUTES: Length must equal the struct size, and the security fields
        /// stay zero, which an open-only request does not use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ObjectAttributes
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// Receives the I/O status of NtCreateFile; OpenChild relies only on the returned NTSTATUS.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct IoStatusBlock
        {
            public IntPtr Status;
            public IntPtr Information;
        }

        /// <summary>
        /// Called only for the file system name; the volume name buffer is null with size 0.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetVolumeInformationByHandleW(SafeFileHandle file, StringBuilder volumeName, uint volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemName, uint fileSystemNameSize);

        /// <summary>
        /// There is no SetLastError, because errors come back as the return value.
        /// </summary>
        [DllImport("advapi32.dll", ExactSpelling = true)]
        private static extern int GetSecurityInfo(SafeFileHandle handle, int objectType, uint securityInformation, out IntPtr owner,
            out IntPtr group, out IntPtr dacl, out IntPtr sacl, out IntPtr securityDescriptor);

        [DllImport("advapi32.dll", ExactSpelling = true)]
        private static extern uint GetSecurityDescriptorLength(IntPtr securityDescriptor);

        /// <summary>
        /// Returns an NTSTATUS rather than setting the Win32 last error, hence the separate
        /// conversion through RtlNtStatusToDosError.
        /// </summary>
        [DllImport("ntdll.dll", ExactSpelling = true)]
        private static extern int NtCreateFile(out SafeFileHandle fileHandle, uint desiredAccess, ref ObjectAttributes objectAttributes,
            out IoStatusBlock ioStatusBlock, IntPtr allocationSize, uint fileAttributes, uint shareAccess, uint createDisposition,
            uint createOptions, IntPtr eaBuffer, uint eaLength);

        [DllImport("ntdll.dll", ExactSpelling = true)]
        private static extern int RtlNtStatusToDosError(int status);
    }
}
