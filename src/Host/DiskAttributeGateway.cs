/*
 * Writes sanitized diagnostic reports to disk and confirms that an opened physical disk handle
 * matches an expected inventory disk before reading or changing its read-only attribute.
 * DiagnosticReportStore builds a unique name and asks its storage to prepare the directory. It
 * then writes a temporary file and commits it by moving it to the final name in the same
 * directory, deleting the temporary if the commit fails. DiskAttributeGateway checks the inventory
 * record and opens a session on the disk path. On that same handle it compares disk number, size,
 * bus type, PnP instance, serial and storage identifier, and only then acts. The parsers check
 * Windows buffer sizes and versions before reading fields, and StorageIdentityCanonicalizer turns
 * storage identifiers into strings that can be compared exactly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Paths are canonicalized first. The directories and files that writing and committing depend
    /// on are then checked to be a real directory or file, not a reparse point. When
    /// secureDirectory is true, secure settings are also applied and validated through the
    /// operations object.
    /// </summary>
    internal sealed class FileSystemDiagnosticReportStorage : IDiagnosticReportStorage
    {
        /// <summary>
        /// When true, EnsureDirectory secures both the target and its parent, and WriteTemporary
        /// and Commit add secure validation of the directory and the files.
        /// </summary>
        private readonly bool secureDirectory;
        private readonly IDiagnosticReportFileOperations operations;

        /// <summary>
        /// Uses the Windows file operations; the second constructor accepts any operations
        /// implementation and rejects null.
        /// </summary>
        internal FileSystemDiagnosticReportStorage(bool secureDirectory) : this(secureDirectory, new WindowsDiagnosticReportFileOperations())
        {
        }

        internal FileSystemDiagnosticReportStorage(bool secureDirectory, IDiagnosticReportFileOperations operations)
        {
            if (operations == null)
                throw new ArgumentNullException("operations");
            this.secureDirectory = secureDirectory;
            this.operations = operations;
        }

        /// <summary>
        /// In secure mode the parent is secured before the child, so the child is created inside a
        /// parent that has already been validated. A drive root cannot be used: C:\ is trimmed to
        /// C:, whose parent is null, so it throws.
        /// </summary>
        public void EnsureDirectory(string directory)
        {
            string canonical = CanonicalizeDirectory(directory);
            if (secureDirectory)
            {
                string parent = Path.GetDirectoryName(canonical);
                if (string.IsNullOrWhiteSpace(parent))
                    throw new SecurityException("Diagnostic report directory is invalid.");
                EnsureSecureRegularDirectory(parent);
                EnsureSecureRegularDirectory(canonical);
                return;
            }
            // The non-secure path creates the directory, then still rejects a result that is a
            // file or a reparse point.
            operations.CreateDirectory(canonical);
            EnsureRegularDirectory(canonical);
        }

        /// <summary>
        /// The directory is checked before the file is created. The data is flushed while the
        /// stream is still open, and secure settings are applied only after the stream is closed.
        /// </summary>
        public void WriteTemporary(string temporaryPath, byte[] bytes)
        {
            if (bytes == null)
                throw new ArgumentNullException("bytes");
            string path = CanonicalizeFile(temporaryPath);
            EnsureRegularDirectory(Path.GetDirectoryName(path));
            if (secureDirectory)
                operations.ValidateSecureDirectory(Path.GetDirectoryName(path));
            // Records whether this call created the file, so the catch deletes only a file made
            // here; if CreateNewFile itself throws, nothing is deleted.
            bool created = false;
            try
            {
                using (Stream stream = operations.CreateNewFile(path))
                {
                    created = true;
                    stream.Write(bytes, 0, bytes.Length);
                    operations.FlushToDisk(stream);
                }
                // A failure while applying or validating secure settings reaches the catch, which
                // deletes the new file before rethrowing.
                if (secureDirectory)
                {
                    operations.SetSecureFile(path);
                    operations.ValidateSecureFile(path);
                }
            }
            catch
            {
                if (created)
                {
                    // Delete errors are swallowed so that the exception rethrown is the original
                    // one.
                    try { operations.DeleteFile(path); } catch { }
                }
                throw;
            }
        }

        /// <summary>
        /// Both paths must resolve to the same directory, compared case-insensitively, so the move
        /// is a rename inside one checked directory. The directory and the temporary file are
        /// checked before the move, and the destination after it.
        /// </summary>
        public void Commit(string temporaryPath, string destinationPath)
        {
            string temporary = CanonicalizeFile(temporaryPath);
            string destination = CanonicalizeFile(destinationPath);
            if (!string.Equals(Path.GetDirectoryName(temporary), Path.GetDirectoryName(destination), StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("Diagnostic report commit must remain in one directory.");
            string directory = Path.GetDirectoryName(temporary);
            EnsureRegularDirectory(directory);
            if (secureDirectory)
                operations.ValidateSecureDirectory(directory);
            EnsureRegularFile(temporary);
            if (secureDirectory)
                operations.ValidateSecureFile(temporary);
            // An existing destination stops the commit rather than being overwritten; the
            // temporary file is left for the caller to delete.
            if (operations.FileExists(destination))
                throw new IOException("Diagnostic report name already exists.");
            operations.MoveFile(temporary, destination);
            // The entry at the destination is checked again after the move because that path is
            // what DiagnosticReportStore returns.
            EnsureRegularFile(destination);
            if (secureDirectory)
                operations.ValidateSecureFile(destination);
        }

        /// <summary>
        /// A missing file or directory counts as already deleted; any other delete error propagates
        /// to the caller.
        /// </summary>
        public void DeleteOwnedTemporary(string temporaryPath)
        {
            string path = CanonicalizeFile(temporaryPath);
            try { operations.DeleteFile(path); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }

        /// <summary>
        /// Order matters: create, confirm it is a real directory and not a reparse point, then
        /// apply secure settings and validate them.
        /// </summary>
        private void EnsureSecureRegularDirectory(string directory)
        {
            operations.CreateSecureDirectory(directory);
            EnsureRegularDirectory(directory);
            operations.SetSecureDirectory(directory);
            operations.ValidateSecureDirectory(directory);
        }

        /// <summary>
        /// Rejects anything without the Directory attribute and anything marked as a reparse point,
        /// such as a junction or symbolic link.
        /// </summary>
        private void EnsureRegularDirectory(string directory)
        {
            FileAttributes attributes = operations.GetAttributes(directory);
            if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0)
                throw new SecurityException("Diagnostic report directory is unsafe.");
        }

        private void EnsureRegularFile(string path)
        {
            FileAttributes attributes = operations.GetAttributes(path);
            if ((attributes & FileAttributes.Directory) != 0 || (attributes & FileAttributes.ReparsePoint) != 0)
                throw new SecurityException("Diagnostic report file is unsafe.");
        }

        /// <summary>
        /// GetFullPath resolves relative paths against the current directory. Trailing separators
        /// are trimmed so that C:\Reports\ and C:\Reports give the same string and GetDirectoryName
        /// returns the real parent.
        /// </summary>
        private static string CanonicalizeDirectory(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
                throw new ArgumentException("Diagnostic report directory is required.", "directory");
            string canonical = Path.GetFullPath(directory);
            if (!Path.IsPathRooted(canonical))
                throw new SecurityException("Diagnostic report directory must be rooted.");
            return canonical.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Rejects a path with an empty file name (for example C:\Reports\), a file name containing
        /// a colon, and any path where directory plus name do not recombine to the same full path.
        /// </summary>
        private static string CanonicalizeFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Diagnostic report path is required.", "path");
            string canonical = Path.GetFullPath(path);
            string name = Path.GetFileName(canonical);
            if (string.IsNullOrWhiteSpace(name) || name.IndexOf(':') >= 0 ||
                !string.Equals(canonical, Path.Combine(Path.GetDirectoryName(canonical), name), StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("Diagnostic report path is invalid.");
            return canonical;
        }
    }

    /// <summary>
    /// Turns a DiagnosticFailure into a uniquely named UTF-8 text file in one directory and returns
    /// that file's full path.
    /// </summary>
    internal sealed class DiagnosticReportStore : IDiagnosticReportWriter
    {
        /// <summary>
        /// Counter shared by the whole process for every instance that uses the default sequence;
        /// Interlocked.Increment gives concurrent callers distinct values, starting at 1.
        /// </summary>
        private static long nextSequence;
        private readonly string directory;
        private readonly Func<DateTime> utcNow;
        private readonly Func<long> sequence;
        private readonly IDiagnosticReportStorage storage;
        private readonly Func<Guid> uniqueId;

        /// <summary>
        /// The default instance passes true, so the storage runs in secure mode.
        /// </summary>
        internal DiagnosticReportStore() : this(DefaultDirectory, delegate { return DateTime.UtcNow; }, NextSequence, new FileSystemDiagnosticReportStorage(true), delegate { return Guid.NewGuid(); })
        {
        }

        internal DiagnosticReportStore(string directory, Func<DateTime> utcNow, Func<long> sequence, IDiagnosticReportStorage storage) : this(directory, utcNow, sequence, storage, delegate { return Guid.NewGuid(); })
        {
        }

        internal DiagnosticReportStore(string directory, Func<DateTime> utcNow, Func<long> sequence, IDiagnosticReportStorage storage, Func<Guid> uniqueId)
        {
            if (string.IsNullOrWhiteSpace(directory))
                throw new ArgumentException("Diagnostic report directory is required.", "directory");
            if (utcNow == null)
                throw new ArgumentNullException("utcNow");
            if (sequence == null)
                throw new ArgumentNullException("sequence");
            if (storage == null)
                throw new ArgumentNullException("storage");
            if (uniqueId == null)
                throw new ArgumentNullException("uniqueId");
            // Made absolute once here, so a relative directory is resolved against the current
            // directory at construction, not at write time.
            this.directory = Path.GetFullPath(directory);
            this.utcNow = utcNow;
            this.sequence = sequence;
            this.storage = storage;
            this.uniqueId = uniqueId;
        }

        internal static string DefaultDirectory
        {
            // A two-level folder under the machine-wide common application data folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TALRANO_TalveDex_USBRO_", "Diagnostics"); }
        }

        /// <summary>
        /// The clock, sequence and directory are all checked before any report bytes are written,
        /// so a bad clock or sequence leaves no file behind.
        /// </summary>
        internal string Write(DiagnosticFailure failure)
        {
            if (failure == null)
                throw new ArgumentNullException("failure");
            // A non-UTC time would make the Z suffix in the file name false, so it is rejected.
            DateTime observedAt = utcNow();
            if (observedAt.Kind != DateTimeKind.Utc)
                throw new InvalidOperationException("Diagnostic report clock must return UTC.");
            // Values of zero or below are rejected; the default counter starts at 1, so it always
            // passes this check.
            long value = sequence();
            if (value <= 0)
                throw new InvalidOperationException("Diagnostic report sequence must be positive.");
            storage.EnsureDirectory(directory);
            // Two separate identifiers: id becomes part of the final name, and temporaryId is
            // added only to the temporary name.
            Guid id = NextUniqueId();
            Guid temporaryId = NextUniqueId();
            // The name holds the UTC time to milliseconds, the sequence padded to 16 digits (7
            // becomes 0000000000000007) and the identifier as 32 hex digits without dashes. The
            // temporary name adds a second identifier and ends in .tmp.
            string baseName = "diagnostic-" + observedAt.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture) +
                "-" + value.ToString("D16", CultureInfo.InvariantCulture) + "-" + id.ToString("N");
            string destination = Path.Combine(directory, baseName + ".txt");
            string temporary = Path.Combine(directory, baseName + "-" + temporaryId.ToString("N") + ".tmp");
            // The failure text is sanitized before encoding. The encoder writes no byte-order mark
            // and throws on invalid text instead of replacing it.
            byte[] bytes = new UTF8Encoding(false, true).GetBytes(DiagnosticReportSanitizer.Sanitize(failure.ToTechnicalText()));
            // Together these flags limit cleanup to a temporary file this call wrote but did not
            // commit.
            bool committed = false;
            bool ownsTemporary = false;
            try
            {
                // If WriteTemporary throws, ownsTemporary stays false, because WriteTemporary
                // already deletes a file it created before rethrowing.
                storage.WriteTemporary(temporary, bytes);
                ownsTemporary = true;
                storage.Commit(temporary, destination);
                committed = true;
                return destination;
            }
            finally
            {
                // Runs on success and failure alike, so the encoded report bytes are zeroed in
                // every case.
                Array.Clear(bytes, 0, bytes.Length);
                if (ownsTemporary && !committed)
                {
                    // Cleanup errors are swallowed so that a commit exception is the one that
                    // propagates.
                    try { storage.DeleteOwnedTemporary(temporary); } catch { }
                }
            }
        }

        string IDiagnosticReportWriter.Write(DiagnosticFailure failure)
        {
            return Write(failure);
        }

        /// <summary>
        /// Every identifier used in a name goes through this check, so an empty GUID stops the
        /// write before any file is created.
        /// </summary>
        private Guid NextUniqueId()
        {
            Guid id = uniqueId();
            if (id == Guid.Empty)
                throw new InvalidOperationException("Diagnostic report identifier must not be empty.");
            return id;
        }

        private static long NextSequence()
        {
            return Interlocked.Increment(ref nextSequence);
        }
    }
}
namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Holds one identifier reported by an opened disk. Type is compared with the expected format,
    /// CodeSet chooses how the expected value is canonicalized, and CanonicalValue must equal that
    /// canonical form exactly.
    /// </summary>
    internal sealed class PhysicalDiskStorageIdentifier
    {
        internal PhysicalDiskStorageIdentifier(int type, int codeSet, string value, string canonicalValue)
        {
            Type = type;
            CodeSet = codeSet;
            Value = value;
            CanonicalValue = canonicalValue;
        }

        public int Type { get; private set; }
        public int CodeSet { get; private set; }
        public string Value { get; private set; }
        public string CanonicalValue { get; private set; }
    }

    /// <summary>
    /// Each Known flag says whether the paired value was obtained from the disk.
    /// ValidateSameHandleIdentity treats an unknown number, size or bus type as a mismatch.
    /// StorageIdentifiers starts as an empty list, and a null list is read as empty.
    /// </summary>
    internal sealed class PhysicalDiskHandleIdentity
    {
        internal PhysicalDiskHandleIdentity()
        {
            StorageIdentifiers = new List<PhysicalDiskStorageIdentifier>();
        }

        public int DiskNumber { get; set; }
        public bool DiskNumberKnown { get; set; }
        public long Size { get; set; }
        public bool SizeKnown { get; set; }
        public uint BusType { get; set; }
        public bool BusTypeKnown { get; set; }
        public string SerialNumber { get; set; }
        public IList<PhysicalDiskStorageIdentifier> StorageIdentifiers { get; set; }
    }

    /// <summary>
    /// Holds the bus type and serial read by StorageDeviceDescriptorParser; the serial is null when
    /// the descriptor has none or it is blank.
    /// </summary>
    internal sealed class StorageDeviceIdentityDescriptor
    {
        internal StorageDeviceIdentityDescriptor(uint busType, string serialNumber)
        {
            BusType = busType;
            SerialNumber = serialNumber;
        }

        public uint BusType { get; private set; }
        public string SerialNumber { get; private set; }
    }

    /// <summary>
    /// Derives from InvalidOperationException, so handlers for that type also catch it; Field names
    /// the check that failed and must not be blank.
    /// </summary>
    internal sealed class DiskIdentityMismatchException : InvalidOperationException
    {
        internal DiskIdentityMismatchException(string field, string detail) : base("Physical disk identity verification failed at " + field + ". " + detail)
        {
            if (string.IsNullOrWhiteSpace(field))
                throw new ArgumentException("Identity field is required.", "field");
            Field = field;
        }

        internal string Field { get; private set; }
    }

    /// <summary>
    /// Each public method runs the same sequence: check the inventory record, open a session on
    /// DevicePath, verify identity on that same handle, and only then read or write. The session is
    /// disposed by using in every case. The second Open argument is false only for the read.
    /// </summary>
    internal sealed class DiskAttributeGateway : IDiskAttributeGateway, IConditionalDiskAttributeGateway
    {
        private const string PhysicalDrivePrefix = @"\\.\PhysicalDrive";
        private readonly IPhysicalDiskSessionFactory sessionFactory;
        private readonly IPhysicalDiskPnpResolver pnpResolver;

        internal DiskAttributeGateway(IPhysicalDiskSessionFactory sessionFactory, IPhysicalDiskPnpResolver pnpResolver)
        {
            if (sessionFactory == null)
                throw new ArgumentNullException("sessionFactory");
            if (pnpResolver == null)
                throw new ArgumentNullException("pnpResolver");
            this.sessionFactory = sessionFactory;
            this.pnpResolver = pnpResolver;
        }

        /// <summary>
        /// Even a read requires the full identity check, so a handle that now points at a different
        /// disk throws instead of returning its state.
        /// </summary>
        public bool IsReadOnly(UsbDisk expectedDisk)
        {
            ValidateBeforeOpen(expectedDisk);
            using (IPhysicalDiskSession session = sessionFactory.Open(expectedDisk.DevicePath, false))
            {
                ValidateSameHandleIdentity(expectedDisk, session);
                return session.GetReadOnly();
            }
        }

        /// <summary>
        /// Writes unconditionally once identity is confirmed; use TrySetReadOnly to make the write
        /// depend on the current state.
        /// </summary>
        public void SetReadOnly(UsbDisk expectedDisk, bool readOnly)
        {
            ValidateBeforeOpen(expectedDisk);
            using (IPhysicalDiskSession session = sessionFactory.Open(expectedDisk.DevicePath, true))
            {
                ValidateSameHandleIdentity(expectedDisk, session);
                session.SetReadOnly(readOnly, false);
            }
        }

        /// <summary>
        /// Compare-and-set. If the disk already shows the target value, the result is
        /// NoChangeNotOwned. If it differs from expectedCurrentReadOnly, the result is
        /// ExternalConflict. Otherwise the value is written and read back. Example: expected false,
        /// target true, observed false means write; observed true means no change.
        /// </summary>
        public ProtectionMutationResult TrySetReadOnly(UsbDisk expectedDisk, bool expectedCurrentReadOnly, bool readOnly)
        {
            ValidateBeforeOpen(expectedDisk);
            using (IPhysicalDiskSession session = sessionFactory.Open(expectedDisk.DevicePath, true))
            {
                ValidateSameHandleIdentity(expectedDisk, session);
                ProtectionMutationResult classification = ClassifyBeforeWrite(
                    session.GetReadOnly(),
                    expectedCurrentReadOnly,
                    readOnly);
                if (classification != null)
                    return classification;

                // Reads the state again just before the write, so a change seen on this second
                // read is reported instead of being written over.
                classification = ClassifyBeforeWrite(
                    session.GetReadOnly(),
                    expectedCurrentReadOnly,
                    readOnly);
                if (classification != null)
                    return classification;

                // A write that throws, or a read-back that differs from the target, is reported as
                // AttemptedUnconfirmed because the disk state is then uncertain; only
                // out-of-memory and stack-overflow exceptions propagate.
                try
                {
                    session.SetReadOnly(readOnly, false);
                    if (session.GetReadOnly() != readOnly)
                        return ProtectionMutationResult.AttemptedUnconfirmed(
                            new InvalidOperationException("Disk mutation verification failed."));
                    return ProtectionMutationResult.ConfirmedOwned();
                }
                catch (Exception exception)
                {
                    if (exception is OutOfMemoryException || exception is StackOverflowException)
                        throw;
                    return ProtectionMutationResult.AttemptedUnconfirmed(exception);
                }
            }
        }

        /// <summary>
        /// Null means the write may proceed. The target check comes first, so a disk already at the
        /// target counts as no change even when it also differs from the expected value.
        /// </summary>
        private static ProtectionMutationResult ClassifyBeforeWrite(bool observed, bool expected, bool target)
        {
            if (observed == target)
                return ProtectionMutationResult.NoChangeNotOwned();
            if (observed != expected)
                return ProtectionMutationResult.ExternalConflict();
            return null;
        }

        /// <summary>
        /// Compares the identity read from the opened handle field by field and throws at the first
        /// mismatch. The number parsed from the path must equal the handle's number, so
        /// \\.\PhysicalDrive3 requires DiskNumber 3. The size must be positive and equal, and the
        /// bus type must be known on both sides and equal.
        /// </summary>
        private void ValidateSameHandleIdentity(UsbDisk expectedDisk, IPhysicalDiskSession session)
        {
            PhysicalDiskHandleIdentity identity = session.ReadIdentity();
            int expectedNumber;
            if (!TryGetDiskNumber(expectedDisk.DevicePath, out expectedNumber) ||
                identity == null ||
                !identity.DiskNumberKnown ||
                identity.DiskNumber != expectedNumber)
                throw IdentityMismatch("DiskNumber", "The opened physical disk number did not match.");
            if (expectedDisk.Size <= 0 || !identity.SizeKnown || identity.Size != expectedDisk.Size)
                throw IdentityMismatch("Size", "The opened physical disk size did not match.");
            if (!expectedDisk.BusTypeKnown || !identity.BusTypeKnown || identity.BusType != expectedDisk.BusType)
                throw IdentityMismatch("BusType", "The opened physical disk bus type did not match.");

            // The PnP instance is looked up by the number the handle reported, which has just been
            // proven equal to the path's number. Both values are trimmed and compared
            // case-insensitively, with null treated as empty.
            string pnpInstanceId = pnpResolver.ResolvePnpInstanceId(identity.DiskNumber);
            if (!string.Equals(Normalize(expectedDisk.PnpInstanceId), Normalize(pnpInstanceId), StringComparison.OrdinalIgnoreCase))
                throw IdentityMismatch("PnpInstanceId", "The current PnP instance did not match.");

            ValidateComparableIdentifiers(expectedDisk, identity);
        }

        /// <summary>
        /// The serial is compared when the inventory has one, and at least one of serial or storage
        /// identifier must exist. A vendor-specific storage identifier is accepted only alongside a
        /// serial and is not compared itself. Any other format must be the disk's strongest format
        /// and must match every reported identifier of that format.
        /// </summary>
        private static void ValidateComparableIdentifiers(UsbDisk expected, PhysicalDiskHandleIdentity actual)
        {
            string expectedSerial;
            if (!TryNormalizeSerial(expected.SerialNumber, out expectedSerial))
                throw IdentityMismatch("SerialNumber", "The inventory serial number contained invalid control characters.");
            string expectedStorageId = Normalize(expected.StorageId);
            if (expectedSerial.Length == 0 && expectedStorageId.Length == 0)
                throw IdentityMismatch("SerialNumber", "Neither a serial number nor a storage identifier was available.");
            if (expectedSerial.Length != 0 && !SameSerial(expectedSerial, actual.SerialNumber))
                throw IdentityMismatch("SerialNumber", "The physical disk serial number did not match.");
            if (expectedStorageId.Length == 0)
                return;

            if (!expected.StorageIdFormatKnown || !StorageIdentityCanonicalizer.IsSupportedFormat(expected.StorageIdFormat))
                throw IdentityMismatch("StorageIdentifier", "The storage identifier format was not supported.");
            if (expected.StorageIdFormat == (int)StorageIdentifierType.VendorSpecific)
            {
                if (expectedSerial.Length == 0)
                    throw IdentityMismatch("SerialNumber", "Vendor Specific storage identifiers require a verified serial number.");
                return;
            }

            // Picks the highest-precedence supported type the disk reports. Example: a disk
            // reporting Eui64 (3) and Naa (4) yields Naa, so an expected Eui64 fails even though
            // an Eui64 is present. If nothing supported is reported, strongestType stays -1.
            int strongestType = -1;
            int strongestPrecedence = -1;
            foreach (PhysicalDiskStorageIdentifier identifier in actual.StorageIdentifiers ?? new PhysicalDiskStorageIdentifier[0])
            {
                if (identifier == null || !StorageIdentityCanonicalizer.IsSupportedFormat(identifier.Type))
                    continue;
                int precedence = StorageIdentityCanonicalizer.GetFormatPrecedence(identifier.Type);
                if (precedence > strongestPrecedence)
                {
                    strongestPrecedence = precedence;
                    strongestType = identifier.Type;
                }
            }
            if (strongestType != expected.StorageIdFormat)
                throw IdentityMismatch("StorageIdentifier", "The strongest storage identifier format did not match.");

            // Unsupported here means no code set has been seen yet. The first identifier of the
            // expected type fixes the kind, and a later one of the other kind, for example binary
            // after text, throws as ambiguous.
            bool sawExpectedFormat = false;
            int expectedCodeSetKind = (int)IdentifierCodeSetKind.Unsupported;
            foreach (PhysicalDiskStorageIdentifier identifier in actual.StorageIdentifiers ?? new PhysicalDiskStorageIdentifier[0])
            {
                if (identifier == null || identifier.Type != expected.StorageIdFormat)
                    continue;
                sawExpectedFormat = true;
                int codeSetKind = StorageIdentityCanonicalizer.GetCodeSetKind(identifier.CodeSet);
                if (codeSetKind == (int)IdentifierCodeSetKind.Unsupported ||
                    (expectedCodeSetKind != (int)IdentifierCodeSetKind.Unsupported && expectedCodeSetKind != codeSetKind))
                    throw IdentityMismatch("StorageIdentifier", "The storage identifier code sets were ambiguous.");
                expectedCodeSetKind = codeSetKind;

                string candidate;
                // The expected value is canonicalized with each identifier's own code set, so both
                // sides use one representation before the ordinal comparison.
                if (!StorageIdentityCanonicalizer.TryCanonicalize(expectedStorageId, expected.StorageIdFormat, identifier.CodeSet, out candidate) ||
                    !string.Equals(candidate, identifier.CanonicalValue, StringComparison.Ordinal))
                    throw IdentityMismatch("StorageIdentifier", "The storage identifier did not match.");
            }
            if (!sawExpectedFormat)
                throw IdentityMismatch("StorageIdentifier", "No comparable storage identifier was available.");
        }

        /// <summary>
        /// Runs before any handle is opened. It requires CanChangeAttributes even for the read-only
        /// query, and non-blank Identity and PnpInstanceId.
        /// </summary>
        private static void ValidateBeforeOpen(UsbDisk expectedDisk)
        {
            if (expectedDisk == null)
                throw new ArgumentNullException("expectedDisk");
            if (!PhysicalDiskPathValidator.IsValid(expectedDisk.DevicePath))
                throw new ArgumentException("Only exact physical disk paths are allowed.", "expectedDisk");
            if (!expectedDisk.CanChangeAttributes)
                throw new InvalidOperationException("The current disk is not safe for attribute changes.");
            if (string.IsNullOrWhiteSpace(expectedDisk.Identity) || string.IsNullOrWhiteSpace(expectedDisk.PnpInstanceId))
                throw new InvalidOperationException("The current inventory identity is incomplete.");
        }

        private static DiskIdentityMismatchException IdentityMismatch(string field, string detail)
        {
            return new DiskIdentityMismatchException(field, detail);
        }

        /// <summary>
        /// Parses whatever follows the first prefix-length characters. NumberStyles.None allows
        /// digits only, so \\.\PhysicalDrive12 gives 12, while a sign, a space or nothing after the
        /// prefix returns false.
        /// </summary>
        private static bool TryGetDiskNumber(string devicePath, out int number)
        {
            number = -1;
            return devicePath != null && devicePath.Length > PhysicalDrivePrefix.Length &&
                int.TryParse(devicePath.Substring(PhysicalDrivePrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out number) && number >= 0;
        }

        private static string Normalize(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        private static bool SameSerial(string expected, string actualValue)
        {
            string actual;
            return TryNormalizeSerial(actualValue, out actual) && string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trailing control characters and DEL are stripped as padding, a control character before
        /// that point fails, and the rest is trimmed. Example: AB12 followed by two NULs becomes
        /// AB12, while AB, newline, 12 fails; null becomes empty and succeeds.
        /// </summary>
        private static bool TryNormalizeSerial(string value, out string normalized)
        {
            normalized = value ?? string.Empty;
            int end = normalized.Length;
            while (end > 0 && IsDriverSerialPadding(normalized[end - 1]))
                end--;
            for (int i = 0; i < end; i++)
            {
                if (char.IsControl(normalized[i]))
                {
                    normalized = string.Empty;
                    return false;
                }
            }
            normalized = normalized.Substring(0, end).Trim();
            return true;
        }

        private static bool IsDriverSerialPadding(char value)
        {
            return value < ' ' || value == (char)0x7F;
        }
    }

    /// <summary>
    /// Reads the whole disk inventory on every call and requires exactly one record with a known
    /// number equal to diskNumber. No match, more than one match, or a blank PnP id throws; the
    /// result is trimmed.
    /// </summary>
    internal sealed class WindowsPhysicalDiskPnpResolver : IPhysicalDiskPnpResolver
    {
        private readonly IPhysicalDiskPnpSource source;

        internal WindowsPhysicalDiskPnpResolver() : this(new WindowsPhysicalDiskPnpSource())
        {
        }

        internal WindowsPhysicalDiskPnpResolver(IPhysicalDiskPnpSource source)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            this.source = source;
        }

        public string ResolvePnpInstanceId(int diskNumber)
        {
            DiskRecord match = null;
            IList<DiskRecord> records = source.ReadDiskRecords();
            if (records == null)
                throw new InvalidOperationException("The current disk inventory is unavailable.");
            foreach (DiskRecord record in records)
            {
                if (record != null && record.NumberKnown && record.Number == diskNumber)
                {
                    if (match != null)
                        throw new InvalidOperationException("The physical disk number is ambiguous.");
                    match = record;
                }
            }
            if (match == null || string.IsNullOrWhiteSpace(match.PnpInstanceId))
                throw new InvalidOperationException("The current PnP identity is unavailable.");
            return match.PnpInstanceId.Trim();
        }
    }

    internal sealed class WindowsPhysicalDiskPnpSource : IPhysicalDiskPnpSource
    {
        public IList<DiskRecord> ReadDiskRecords()
        {
            return WindowsUsbDiskSnapshotSource.ReadDiskRecordsCore();
        }
    }

    /// <summary>
    /// Builds canonical strings of the form TYPE-format:BINARY or TEXT:value, so identifiers that
    /// differ only in letter case, separators or a 0x prefix compare equal, while a different
    /// format or representation never does.
    /// </summary>
    internal static class StorageIdentityCanonicalizer
    {
        private const int CodeSetBinary = 1;
        private const int CodeSetAscii = 2;
        private const int CodeSetUtf8 = 3;

        internal static bool IsSupportedFormat(int format)
        {
            return format == (int)StorageIdentifierType.VendorSpecific ||
                format == (int)StorageIdentifierType.VendorId ||
                format == (int)StorageIdentifierType.Eui64 ||
                format == (int)StorageIdentifierType.Naa ||
                format == (int)StorageIdentifierType.ScsiNameString;
        }

        internal static int GetCodeSetKind(int codeSet)
        {
            if (codeSet == CodeSetBinary)
                return (int)IdentifierCodeSetKind.Binary;
            if (codeSet == CodeSetAscii || codeSet == CodeSetUtf8)
                return (int)IdentifierCodeSetKind.Text;
            return (int)IdentifierCodeSetKind.Unsupported;
        }

        /// <summary>
        /// Higher numbers win when ValidateComparableIdentifiers picks the disk's strongest
        /// identifier; unsupported formats get 0.
        /// </summary>
        internal static int GetFormatPrecedence(int format)
        {
            if (format == (int)StorageIdentifierType.ScsiNameString)
                return 5;
            if (format == (int)StorageIdentifierType.Naa)
                return 4;
            if (format == (int)StorageIdentifierType.Eui64)
                return 3;
            if (format == (int)StorageIdentifierType.VendorId)
                return 2;
            if (format == (int)StorageIdentifierType.VendorSpecific)
                return 1;
            return 0;
        }

        /// <summary>
        /// Eui64 and Naa must use the binary code set with exactly 16 hex digits. VendorId and
        /// ScsiNameString must use text. VendorSpecific accepts binary of any even length or text.
        /// Example: 0x0011-2233-4455-6677 as binary Naa normalizes to 0011223344556677 with the
        /// BINARY tag.
        /// </summary>
        internal static bool TryCanonicalize(string value, int format, int codeSet, out string canonical)
        {
            canonical = null;
            if (!IsSupportedFormat(format) || string.IsNullOrWhiteSpace(value))
                return false;
            string representation;
            string normalized;
            if (format == (int)StorageIdentifierType.Eui64 || format == (int)StorageIdentifierType.Naa)
            {
                if (codeSet != CodeSetBinary || !TryNormalizeHex(value, 16, out normalized))
                    return false;
                representation = "BINARY";
            }
            else if (format == (int)StorageIdentifierType.VendorId || format == (int)StorageIdentifierType.ScsiNameString)
            {
                if ((codeSet != CodeSetAscii && codeSet != CodeSetUtf8) || !TryNormalizeText(value, out normalized))
                    return false;
                representation = "TEXT";
            }
            else
            {
                if (codeSet == CodeSetBinary)
                {
                    if (!TryNormalizeHex(value, null, out normalized))
                        return false;
                    representation = "BINARY";
                }
                else if (codeSet == CodeSetAscii || codeSet == CodeSetUtf8)
                {
                    if (!TryNormalizeText(value, out normalized))
                        return false;
                    representation = "TEXT";
                }
                else
                {
                    return false;
                }
            }
            canonical = "TYPE-" + format.ToString(CultureInfo.InvariantCulture) + ":" + representation + ":" + normalized;
            return true;
        }

        /// <summary>
        /// Trims and upper-cases with the invariant culture; a blank result or any control
        /// character fails.
        /// </summary>
        private static bool TryNormalizeText(string value, out string normalized)
        {
            normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
            if (normalized.Length == 0)
                return false;
            foreach (char item in normalized)
            {
                if (item == (char)0 || char.IsControl(item))
                {
                    normalized = null;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A 0x prefix is skipped only at the start, and hyphens, colons and whitespace are ignored
        /// anywhere. The digit count must be non-zero, even, and equal to requiredDigits when
        /// given. Example: ab:cd gives ABCD, while abc fails for an odd count.
        /// </summary>
        private static bool TryNormalizeHex(string value, int? requiredDigits, out string normalized)
        {
            StringBuilder builder = new StringBuilder();
            string source = (value ?? string.Empty).Trim();
            for (int i = source.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? 2 : 0; i < source.Length; i++)
            {
                char item = source[i];
                if (item == '-' || item == ':')
                    continue;
                if (char.IsWhiteSpace(item))
                    continue;
                if (!IsHex(item))
                {
                    normalized = null;
                    return false;
                }
                builder.Append(char.ToUpperInvariant(item));
            }
            if (builder.Length == 0 || builder.Length % 2 != 0 || (requiredDigits.HasValue && builder.Length != requiredDigits.Value))
            {
                normalized = null;
                return false;
            }
            normalized = builder.ToString();
            return true;
        }

        private static bool IsHex(char value)
        {
            char upper = char.ToUpperInvariant(value);
            return upper >= '0' && upper <= '9' || upper >= 'A' && upper <= 'F';
        }
    }


    /// <summary>
    /// Needs at least 16 bytes, and the first 32-bit value must equal the size constant the session
    /// uses for the request. Returns whether the bit with value 2 is set in the 64-bit field at
    /// offset 8. BitConverter reads in machine byte order.
    /// </summary>
    internal static class DiskAttributeBufferParser
    {
        internal static bool ReadOnly(byte[] buffer)
        {
            if (buffer == null || buffer.Length < 16)
                throw new InvalidOperationException("Windows returned incomplete disk attributes.");
            if (BitConverter.ToUInt32(buffer, 0) != Win32PhysicalDiskSession.GetDiskAttributesSize)
                throw new InvalidOperationException("Windows returned an unexpected disk attribute version.");
            return (BitConverter.ToUInt64(buffer, 8) & 2UL) != 0;
        }
    }

    /// <summary>
    /// Reads a 32-bit version and a 32-bit size from the first 8 bytes. The version must be at
    /// least 8 and the size within the given range; minimumSize of at least 8 keeps both header
    /// fields inside the range.
    /// </summary>
    internal static class StorageDescriptorHeaderParser
    {
        internal static int ReadSize(byte[] header, int minimumSize, int maximumSize)
        {
            if (minimumSize < 8 || maximumSize < minimumSize)
                throw new ArgumentOutOfRangeException("minimumSize");
            if (header == null || header.Length < 8)
                throw new InvalidOperationException("Windows returned an incomplete storage descriptor header.");
            uint version = BitConverter.ToUInt32(header, 0);
            uint size = BitConverter.ToUInt32(header, 4);
            if (version < 8u || size < (uint)minimumSize || size > (uint)maximumSize)
                throw new InvalidOperationException("Windows returned an invalid storage descriptor size.");
            return (int)size;
        }
    }

    internal static class StorageDeviceDescriptorParser
    {
        private const int FixedSize = 36;

        /// <summary>
        /// The header size is capped at the buffer length, so later reads stay inside both the
        /// reported size and the array. The 32-bit value at offset 28 is taken as the bus type, and
        /// the one at offset 24 as the serial offset, where 0 means no serial.
        /// </summary>
        internal static StorageDeviceIdentityDescriptor Parse(byte[] descriptor)
        {
            int actualSize = ValidateDescriptor(descriptor, FixedSize);
            if (BitConverter.ToUInt32(descriptor, 0) < 36u)
                throw new InvalidOperationException("Windows returned an old storage device descriptor.");
            uint busType = BitConverter.ToUInt32(descriptor, 28);
            uint serialOffset = BitConverter.ToUInt32(descriptor, 24);
            if (serialOffset == 0)
                return new StorageDeviceIdentityDescriptor(busType, null);
            // The serial must start after the fixed part and before the reported end, and is read
            // as ASCII up to a NUL. Example: size 48, offset 40, bytes AB12 then 0 give AB12; no
            // NUL before byte 48 throws.
            if (serialOffset < FixedSize || serialOffset >= (uint)actualSize)
                throw new InvalidOperationException("Windows returned an invalid storage serial offset.");
            int start = (int)serialOffset;
            int end = start;
            for (; end < actualSize && descriptor[end] != 0; end++)
            {
                if (descriptor[end] > 0x7F)
                    throw new InvalidOperationException("Windows returned a non-ASCII storage serial.");
            }
            if (end >= actualSize)
                throw new InvalidOperationException("Windows returned an unterminated storage serial.");
            string serial = Encoding.ASCII.GetString(descriptor, start, end - start).Trim();
            return new StorageDeviceIdentityDescriptor(busType, serial.Length == 0 ? null : serial);
        }

        /// <summary>
        /// Passes the array length as the maximum, so a header claiming more bytes than were
        /// returned throws.
        /// </summary>
        private static int ValidateDescriptor(byte[] descriptor, int minimumSize)
        {
            if (descriptor == null)
                throw new InvalidOperationException("Windows returned no storage descriptor.");
            return StorageDescriptorHeaderParser.ReadSize(descriptor, minimumSize, descriptor.Length);
        }
    }
}
