/*
 * Each method other than ProgramFilesPath first requires a canonical absolute path, then reads and
 * checks through handles from TryOpen, which do not follow a final reparse point. Observe opens a
 * permissive probe and describes directories and reparse points straight from it. For a regular
 * file it takes a second handle that shares only reading, confirms that handle still names the
 * probe's file, and then reads the machine type, SHA-256 and version data. The mutating methods
 * open with narrow sharing, recheck the caller's expected identity on that handle, and only then
 * copy, rename or mark for deletion. Failures surface as Win32Exception, IOException,
 * FileNotFoundException or SecurityException.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace UsbReadOnlyGuard
{
    // Handle-bound observation and exact mutation of the installed service files: identities come from the open
    // handle (volume serial + 128-bit file id), the final path from GetFinalPathNameByHandleW, digests, PE machine and
    // ACLs from the same handle, and copy / move / delete act only on the handle whose identity was checked.
    internal sealed class WindowsInstalledServiceFileBackend : IInstalledServiceFileBackend
    {
        /// <summary>
        /// Compared with the 16-bit machine field that IsAmd64Image reads right after the PE
        /// signature.
        /// </summary>
        private const ushort ImageFileMachineAmd64 = 0x8664;
        /// <summary>
        /// Any allow ACE carrying one of these bits for an untrusted SID makes HasRequiredSecurity
        /// fail. The two literal bits are tested in the same way as the named rights.
        /// </summary>
        private const int WriteRights =
            (int)(FileSystemRights.WriteData | FileSystemRights.AppendData |
                FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles |
                FileSystemRights.WriteAttributes | FileSystemRights.Delete |
                FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership) |
            0x40000000 | 0x10000000;
        /// <summary>
        /// Matched by exact SID equality in IsTrustedPrincipal, alongside the well-known SYSTEM and
        /// Administrators checks.
        /// </summary>
        private static readonly SecurityIdentifier TrustedInstaller = new SecurityIdentifier(
            "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");

        public string ProgramFilesPath
        {
            get
            {
                // An empty or whitespace result throws rather than yielding a relative path; any
                // other value is normalized with GetFullPath.
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                if (string.IsNullOrWhiteSpace(programFiles))
                {
                    throw new InvalidOperationException("The Program Files directory is unavailable.");
                }
                return Path.GetFullPath(programFiles);
            }
        }

        public ServiceFileObservation Observe(string path)
        {
            // Relative or non-canonical paths are rejected before any handle is opened.
            string checkedPath = RequireAbsolute(path);
            // The probe asks only for attributes and read-control, with all share modes, so it
            // opens even while others hold the file. A missing file or missing parent folder makes
            // TryOpen return null.
            using (SafeFileHandle probe = TryOpen(
                checkedPath,
                FileNativeMethods.FileReadAttributes | FileNativeMethods.ReadControl |
                FileNativeMethods.Synchronize,
                FileNativeMethods.FileShareRead | FileNativeMethods.FileShareWrite |
                FileNativeMethods.FileShareDelete))
            {
                if (probe == null)
                {
                    // A missing path gives Exists = false with every other field left at its
                    // default.
                    return new ServiceFileObservation { Exists = false };
                }

                FileNativeMethods.ByHandleFileInformation information = ReadInformation(probe);
                bool directory = (information.FileAttributes & FileNativeMethods.FileAttributeDirectory) != 0;
                bool reparse = (information.FileAttributes & FileNativeMethods.FileAttributeReparsePoint) != 0;
                // Because TryOpen opens the link itself, a reparse point is described as the link
                // and never as its target, and no content is read.
                if (directory || reparse)
                {
                    return Describe(probe, information, directory, reparse);
                }

                // Regular file: hold a read handle that denies writers and deleters while it is hashed and parsed.
                using (SafeFileHandle content = Open(
                    checkedPath,
                    FileNativeMethods.GenericRead | FileNativeMethods.ReadControl,
                    FileNativeMethods.FileShareRead))
                {
                    // Open throws FileNotFoundException if the file vanished after the probe.
                    // Sharing only reading means this open fails while any other handle holds
                    // write or delete access.
                    FileNativeMethods.ByHandleFileInformation contentInformation = ReadInformation(content);
                    ServiceFileObservation observation = Describe(content, contentInformation, false, false);
                    // If the path was swapped to another file between the two opens, the
                    // identities differ and nothing is hashed.
                    if (!observation.Identity.Equals(ReadIdentity(probe)))
                    {
                        throw new IOException("The service file changed while it was observed.");
                    }
                    // Fills IsX64, Sha256 and the version fields of the same observation object in
                    // place.
                    ReadContent(content, observation);
                    return observation;
                }
            }
        }

        public void CreateSecureDirectory(string path)
        {
            string checkedPath = RequireAbsolute(path);
            // The descriptor is pinned so that the address stored in SecurityAttributes stays
            // valid during CreateDirectory; finally frees the pin even when creation throws.
            byte[] descriptor = SecureStateDirectory.CreateRequiredSecurity().GetSecurityDescriptorBinaryForm();
            GCHandle pinned = GCHandle.Alloc(descriptor, GCHandleType.Pinned);
            try
            {
                NativeMethods.SecurityAttributes attributes = new NativeMethods.SecurityAttributes
                {
                    Length = Marshal.SizeOf(typeof(NativeMethods.SecurityAttributes)),
                    SecurityDescriptor = pinned.AddrOfPinnedObject(),
                    InheritHandle = 0
                };
                // CreateDirectoryW fails if the path already exists, so an existing directory is
                // never adopted here.
                if (!FileNativeMethods.CreateDirectory(checkedPath, ref attributes))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                pinned.Free();
            }

            // Re-observing verifies what was actually created: a plain directory, not a reparse
            // point, that carries the required security.
            ServiceFileObservation created = Observe(checkedPath);
            if (!created.Exists || !created.IsDirectory || created.IsReparsePoint || !created.HasRequiredSecurity)
            {
                throw new SecurityException("The secure service directory could not be verified.");
            }
        }

        public void CopySourceToNew(string sourcePath, ServiceFileIdentity expectedSource, string destinationPath)
        {
            string source = RequireAbsolute(sourcePath);
            string destination = RequireAbsolute(destinationPath);
            // Reading with read-only sharing blocks writers for the whole copy.
            using (SafeFileHandle sourceHandle = Open(
                source,
                FileNativeMethods.GenericRead,
                FileNativeMethods.FileShareRead))
            {
                // The identity check runs before the destination exists, so a mismatch creates
                // nothing.
                RequireRegularIdentity(sourceHandle, expectedSource);
                // CreateNew fails if anything already exists at the destination. Share 0 keeps
                // other openers out while it is written, and write-through sends the writes
                // straight to disk.
                SafeFileHandle destinationHandle = FileNativeMethods.OpenHandle(
                    destination,
                    FileNativeMethods.GenericWrite | FileNativeMethods.GenericRead,
                    0,
                    FileNativeMethods.CreateNew,
                    FileNativeMethods.FileAttributeNormal | FileNativeMethods.FileFlagWriteThrough);
                if (destinationHandle.IsInvalid)
                {
                    // The error is read before Dispose so the closing call cannot overwrite it.
                    int error = Marshal.GetLastWin32Error();
                    destinationHandle.Dispose();
                    throw new Win32Exception(error);
                }

                // The FileStreams take over both handles, so disposing them closes the destination
                // handle, which has no using of its own.
                using (FileStream input = new FileStream(sourceHandle, FileAccess.Read))
                using (FileStream output = new FileStream(destinationHandle, FileAccess.ReadWrite))
                {
                    input.Position = 0;
                    // Copies from offset 0 in 81920-byte chunks; Flush(true) then flushes the OS
                    // buffers before the lengths are compared.
                    input.CopyTo(output, 81920);
                    output.Flush(true);
                    if (output.Length != input.Length)
                    {
                        throw new IOException("The staged service binary copy is incomplete.");
                    }
                }
            }
        }

        public void MoveExact(string sourcePath, ServiceFileIdentity expectedSource, string destinationPath)
        {
            string source = RequireAbsolute(sourcePath);
            string destination = RequireAbsolute(destinationPath);
            // Delete access is what a rename through the handle requires. Read-only sharing blocks
            // other writers and deleters until the rename is done.
            using (SafeFileHandle handle = Open(
                source,
                FileNativeMethods.Delete | FileNativeMethods.FileReadAttributes |
                FileNativeMethods.Synchronize,
                FileNativeMethods.FileShareRead))
            {
                RequireRegularIdentity(handle, expectedSource);
                // ReplaceIfExists is left false, so the rename fails if the destination already
                // exists.
                byte[] rename = BuildRenameInformation(destination);
                // Renaming through the handle moves the verified file even if the source path is
                // re-pointed after the check.
                if (!FileNativeMethods.SetFileInformationByHandle(
                    handle,
                    FileNativeMethods.FileRenameInfoClass,
                    rename,
                    rename.Length))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
        }

        public void DeleteExact(string path, ServiceFileIdentity expectedIdentity)
        {
            string checkedPath = RequireAbsolute(path);
            // Share 0 makes this open fail while any other handle is open on the file.
            using (SafeFileHandle handle = Open(
                checkedPath,
                FileNativeMethods.Delete | FileNativeMethods.FileReadAttributes |
                FileNativeMethods.Synchronize,
                0))
            {
                RequireRegularIdentity(handle, expectedIdentity);
                // The file is removed when this last handle closes at the end of the using, not at
                // the moment the disposition is set.
                MarkForDeletion(handle);
            }
        }

        public void DeleteEmptyDirectory(string path, ServiceFileIdentity expectedIdentity)
        {
            string checkedPath = RequireAbsolute(path);
            // List-directory access is added for the directory handle. The checks are done inline
            // because RequireRegularIdentity rejects directories; unlike that method, this does
            // not check the link count or a default expected identity.
            using (SafeFileHandle handle = Open(
                checkedPath,
                FileNativeMethods.Delete | FileNativeMethods.FileReadAttributes |
                FileNativeMethods.FileListDirectory | FileNativeMethods.Synchronize,
                0))
            {
                FileNativeMethods.ByHandleFileInformation information = ReadInformation(handle);
                if ((information.FileAttributes & FileNativeMethods.FileAttributeDirectory) == 0 ||
                    (information.FileAttributes & FileNativeMethods.FileAttributeReparsePoint) != 0 ||
                    !ReadIdentity(handle).Equals(expectedIdentity))
                {
                    throw new SecurityException("The service directory identity changed before deletion.");
                }
                // Windows refuses the disposition with ERROR_DIR_NOT_EMPTY when anything is left inside.
                MarkForDeletion(handle);
            }
        }

        private static ServiceFileObservation Describe(
            SafeFileHandle handle,
            FileNativeMethods.ByHandleFileInformation information,
            bool directory,
            bool reparse)
        {
            // Identity, final path and attributes all come from the same handle, so they describe
            // one object.
            ServiceFileIdentity identity = ReadIdentity(handle);
            string finalPath = ReadFinalPath(handle);
            // GetDirectoryName returns null for a volume root such as C:\, and then ParentIdentity
            // stays default.
            string parentPath = Path.GetDirectoryName(finalPath);
            ServiceFileIdentity parentIdentity = default(ServiceFileIdentity);
            if (parentPath != null)
            {
                // The parent is opened by path with all share modes; Open throws
                // FileNotFoundException if the parent is gone.
                using (SafeFileHandle parent = Open(
                    parentPath,
                    FileNativeMethods.FileReadAttributes | FileNativeMethods.Synchronize,
                    FileNativeMethods.FileShareRead | FileNativeMethods.FileShareWrite |
                    FileNativeMethods.FileShareDelete))
                {
                    parentIdentity = ReadIdentity(parent);
                }
            }

            return new ServiceFileObservation
            {
                Exists = true,
                IsDirectory = directory,
                IsReparsePoint = reparse,
                NumberOfLinks = information.NumberOfLinks,
                Length = directory ? 0L : ((long)information.FileSizeHigh << 32) | information.FileSizeLow,
                FinalPath = finalPath,
                ParentFinalPath = parentPath,
                Identity = identity,
                ParentIdentity = parentIdentity,
                VolumeIdentity = identity.Volume,
                HasRequiredSecurity = HasRequiredSecurity(handle, directory)
            };
        }

        private static void ReadContent(SafeFileHandle handle, ServiceFileObservation observation)
        {
            using (FileStream stream = new FileStream(handle, FileAccess.Read))
            {
                // The machine check runs first, and the position is reset because IsAmd64Image
                // leaves the stream mid-file.
                observation.IsX64 = IsAmd64Image(stream);
                stream.Position = 0;
                using (SHA256 sha = SHA256.Create())
                {
                    // 32 digest bytes become 64 lowercase hex characters.
                    observation.Sha256 = ToLowerHex(sha.ComputeHash(stream));
                }

                // The version resource is read while the deny-write handle is still open.
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(observation.FinalPath);
                observation.ProductName = version.ProductName;
                observation.CompanyName = version.CompanyName;
                observation.OriginalFilename = version.OriginalFilename;
                observation.FileDescription = version.FileDescription;
                observation.InternalName = version.InternalName;
                observation.ProductVersion = version.FileMajorPart == 0 && version.FileMinorPart == 0 &&
                    version.FileBuildPart == 0 && version.FilePrivatePart == 0 && version.FileVersion == null
                    ? null
                    : string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}.{1}.{2}.{3}",
                        version.FileMajorPart,
                        version.FileMinorPart,
                        version.FileBuildPart,
                        version.FilePrivatePart);
            }
        }

        private static bool IsAmd64Image(FileStream stream)
        {
            // The first 64 bytes must be readable and start with "MZ".
            byte[] dos = new byte[64];
            stream.Position = 0;
            if (ReadFully(stream, dos) != dos.Length || dos[0] != (byte)'M' || dos[1] != (byte)'Z')
            {
                return false;
            }
            // The PE header offset is a 32-bit value at 0x3C, read with BitConverter.
            int peOffset = BitConverter.ToInt32(dos, 0x3C);
            // Six bytes must fit after the offset: the "PE\0\0" signature and a 2-byte machine.
            // With a length of 1000, offset 994 passes and 995 is rejected.
            if (peOffset <= 0 || peOffset > stream.Length - 6)
            {
                return false;
            }
            byte[] header = new byte[6];
            stream.Position = peOffset;
            return ReadFully(stream, header) == header.Length &&
                header[0] == (byte)'P' && header[1] == (byte)'E' && header[2] == 0 && header[3] == 0 &&
                BitConverter.ToUInt16(header, 4) == ImageFileMachineAmd64;
        }

        private static int ReadFully(Stream stream, byte[] buffer)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                // Read may return fewer bytes than asked for, so the loop continues until the
                // buffer is full or Read returns nothing. A short count signals end of file.
                int read = stream.Read(buffer, total, buffer.Length - total);
                if (read <= 0)
                {
                    break;
                }
                total += read;
            }
            return total;
        }

        // Owner must be SYSTEM, Administrators or TrustedInstaller, and no other principal may hold an
        // effective allow ACE with a write, delete or re-permission right.
        private static bool HasRequiredSecurity(SafeFileHandle handle, bool directory)
        {
            byte[] descriptor = ReadSecurityDescriptor(handle);
            // The descriptor is parsed into the security type that matches the object, so
            // directory-only flags are interpreted correctly.
            FileSystemSecurity security = directory
                ? (FileSystemSecurity)new DirectorySecurity()
                : new FileSecurity();
            security.SetSecurityDescriptorBinaryForm(descriptor);
            SecurityIdentifier owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            // A missing owner, or one that is not a SecurityIdentifier, counts as untrusted.
            if (!IsTrustedPrincipal(owner))
            {
                return false;
            }
            // Both explicit and inherited rules are checked.
            AuthorizationRuleCollection rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));
            foreach (FileSystemAccessRule rule in rules)
            {
                // Deny ACEs are skipped, and so are inherit-only ACEs, which apply only to
                // children and not to this object.
                if (rule.AccessControlType != AccessControlType.Allow ||
                    (rule.PropagationFlags & PropagationFlags.InheritOnly) != 0)
                {
                    continue;
                }
                // For example, Users allowed ReadAndExecute carries no write bits and passes,
                // while Users allowed Modify includes WriteData and fails.
                if (((int)rule.FileSystemRights & WriteRights) != 0 &&
                    !IsTrustedPrincipal(rule.IdentityReference as SecurityIdentifier))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsTrustedPrincipal(SecurityIdentifier sid)
        {
            return sid != null &&
                (sid.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
                 sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) ||
                 sid.Equals(TrustedInstaller));
        }

        private static byte[] ReadSecurityDescriptor(SafeFileHandle handle)
        {
            // Only owner and DACL are requested, which is all HasRequiredSecurity reads.
            int requested = FileNativeMethods.OwnerSecurityInformation |
                FileNativeMethods.DaclSecurityInformation;
            uint needed;
            // The sizing call is expected to fail with insufficient buffer and report the needed
            // length. Any other error, or a needed length of zero, throws.
            FileNativeMethods.GetKernelObjectSecurity(handle, requested, null, 0, out needed);
            int error = Marshal.GetLastWin32Error();
            if (error != FileNativeMethods.ErrorInsufficientBuffer || needed == 0)
            {
                throw new Win32Exception(error);
            }
            byte[] descriptor = new byte[needed];
            // Throws if the second call still fails, for example when the descriptor grew between
            // the two calls.
            if (!FileNativeMethods.GetKernelObjectSecurity(handle, requested, descriptor, needed, out needed))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return descriptor;
        }

        private static void RequireRegularIdentity(SafeFileHandle handle, ServiceFileIdentity expected)
        {
            FileNativeMethods.ByHandleFileInformation information = ReadInformation(handle);
            // A directory, a reparse point, more than one hard link, a default expected identity
            // or a different identity all throw. A default expected identity is rejected so that
            // an unset value can never match.
            if ((information.FileAttributes & FileNativeMethods.FileAttributeDirectory) != 0 ||
                (information.FileAttributes & FileNativeMethods.FileAttributeReparsePoint) != 0 ||
                information.NumberOfLinks != 1 ||
                expected.Equals(default(ServiceFileIdentity)) ||
                !ReadIdentity(handle).Equals(expected))
            {
                throw new SecurityException("The service file identity changed before the operation.");
            }
        }

        private static void MarkForDeletion(SafeFileHandle handle)
        {
            FileNativeMethods.FileDispositionInfo disposition =
                new FileNativeMethods.FileDispositionInfo { DeleteFile = true };
            if (!FileNativeMethods.SetFileInformationByHandle(
                handle,
                FileNativeMethods.FileDispositionInfoClass,
                ref disposition,
                Marshal.SizeOf(typeof(FileNativeMethods.FileDispositionInfo))))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        // FILE_RENAME_INFO { BOOLEAN ReplaceIfExists; HANDLE RootDirectory; DWORD FileNameLength; WCHAR FileName[]; }
        // with an NT path, ReplaceIfExists = FALSE.
        private static byte[] BuildRenameInformation(string destination)
        {
            // The "\??\" prefix turns the drive path into an NT path, for example C:\a becomes
            // \??\C:\a.
            byte[] name = Encoding.Unicode.GetBytes(@"\??\" + destination);
            // The buffer is zeroed, so ReplaceIfExists at offset 0 is FALSE and RootDirectory at
            // IntPtr.Size is null. FileNameLength follows the root, and the name follows the
            // length. On 64-bit the name begins at offset 20, and C:\a (16 name bytes) needs 20 +
            // 16 + 2 = 38 bytes, the last two being a zero terminator.
            int rootOffset = IntPtr.Size;
            int lengthOffset = rootOffset + IntPtr.Size;
            int nameOffset = lengthOffset + sizeof(int);
            byte[] buffer = new byte[nameOffset + name.Length + sizeof(char)];
            // FileNameLength is in bytes and excludes the terminator.
            Buffer.BlockCopy(BitConverter.GetBytes(name.Length), 0, buffer, lengthOffset, sizeof(int));
            Buffer.BlockCopy(name, 0, buffer, nameOffset, name.Length);
            return buffer;
        }

        private static FileNativeMethods.ByHandleFileInformation ReadInformation(SafeFileHandle handle)
        {
            FileNativeMethods.ByHandleFileInformation information;
            if (!FileNativeMethods.GetFileInformationByHandle(handle, out information))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return information;
        }

        private static ServiceFileIdentity ReadIdentity(SafeFileHandle handle)
        {
            FileNativeMethods.FileIdInfo information;
            if (!FileNativeMethods.GetFileInformationByHandleEx(
                handle,
                FileNativeMethods.FileIdInfoClass,
                out information,
                Marshal.SizeOf(typeof(FileNativeMethods.FileIdInfo))))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            // The volume serial becomes 16 lowercase hex digits and the 16-byte id becomes 32, and
            // equality compares these strings.
            return new ServiceFileIdentity(
                information.VolumeSerialNumber.ToString("x16", CultureInfo.InvariantCulture),
                ToLowerHex(information.FileId));
        }

        private static string ReadFinalPath(SafeFileHandle handle)
        {
            // A result at or above the capacity is the size needed including the terminator, so
            // the buffer is regrown to length + 1 and the call retried.
            StringBuilder buffer = new StringBuilder(512);
            while (true)
            {
                uint length = NativeMethods.GetFinalPathNameByFileHandle(
                    handle,
                    buffer,
                    (uint)buffer.Capacity,
                    FileNativeMethods.FileNameNormalized | FileNativeMethods.VolumeNameDos);
                if (length == 0)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                if (length < buffer.Capacity)
                {
                    string value = buffer.ToString(0, (int)length);
                    const string LocalPrefix = @"\\?\";
                    // Only local "\\?\" paths are accepted; "\\?\UNC\" network paths and any other
                    // form throw.
                    if (!value.StartsWith(LocalPrefix, StringComparison.Ordinal) ||
                        value.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new SecurityException("The service file is not on a local volume.");
                    }
                    // Strips the prefix, for example \\?\C:\Program Files\x.exe becomes C:\Program
                    // Files\x.exe.
                    return Path.GetFullPath(value.Substring(LocalPrefix.Length));
                }
                buffer = new StringBuilder((int)length + 1);
            }
        }

        private static SafeFileHandle Open(string path, uint access, uint share)
        {
            SafeFileHandle handle = TryOpen(path, access, share);
            if (handle == null)
            {
                throw new FileNotFoundException("The service file does not exist.", path);
            }
            return handle;
        }

        // Returns null when the path does not exist; never follows a final reparse point.
        private static SafeFileHandle TryOpen(string path, uint access, uint share)
        {
            // BackupSemantics is needed to open directories, and OpenReparsePoint opens a link
            // itself instead of its target.
            SafeFileHandle handle = FileNativeMethods.OpenHandle(
                path,
                access,
                share,
                FileNativeMethods.OpenExisting,
                FileNativeMethods.FileFlagBackupSemantics | FileNativeMethods.FileFlagOpenReparsePoint);
            if (!handle.IsInvalid)
            {
                return handle;
            }
            int error = Marshal.GetLastWin32Error();
            handle.Dispose();
            // A missing file or missing parent gives null; any other error, such as access denied
            // or a sharing violation, throws.
            if (error == FileNativeMethods.ErrorFileNotFound ||
                error == FileNativeMethods.ErrorPathNotFound)
            {
                return null;
            }
            throw new Win32Exception(error);
        }

        private static string RequireAbsolute(string path)
        {
            // The path must equal its own GetFullPath result ordinally, so C:\a\..\b, C:/a and
            // relative paths are all rejected.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) ||
                !string.Equals(path, Path.GetFullPath(path), StringComparison.Ordinal))
            {
                throw new ArgumentException("A canonical absolute path is required.", "path");
            }
            return path;
        }

        private static string ToLowerHex(byte[] value)
        {
            StringBuilder text = new StringBuilder(value.Length * 2);
            foreach (byte item in value)
            {
                text.Append(item.ToString("x2", CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }
    }
}
