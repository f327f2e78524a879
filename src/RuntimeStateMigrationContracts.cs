/*
 * Defines the data shapes for moving runtime state from the legacy root to the current root. These
 * cover diagnostics and results for a migration's outcome, SHA-256 digests and manifest
 * identities, sealed proofs for root and staging directories, in-memory file snapshots, and
 * data-contract records for the migration manifest and the service stop transaction. Proof objects
 * store a seal object given at issue, and RequireSeal compares it by reference, so a proof passes
 * only for code that holds that same instance. Snapshots copy their bytes and compute length and
 * hash once, and manifest identities hash a text rendering of the root identities plus each file's
 * name, length and hash.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Holds the user-facing fields for one migration failure. Stage, target, detail and suggestion
    /// must be non-blank, while the native error text defaults to empty.
    /// </summary>
    internal sealed class RuntimeStateMigrationDiagnostic
    {
        /// <summary>
        /// Not readonly because AttachPersistenceFailure sets it after construction.
        /// </summary>
        private DiagnosticFailure persistenceFailure;
        private readonly DiagnosticFailure failure;
        internal RuntimeStateMigrationDiagnostic(
            string stage,
            string target,
            string detail,
            string nativeError,
            string suggestion)
        {
            Stage = Require(stage, "stage");
            Target = Require(target, "target");
            Detail = Require(detail, "detail");
            NativeError = nativeError ?? string.Empty;
            Suggestion = Require(suggestion, "suggestion");
        }
        /// <summary>
        /// Private, so it is reached only through FromException; it adds the structured failure and
        /// native code on top of the validated public fields.
        /// </summary>
        private RuntimeStateMigrationDiagnostic(
            string stage,
            string target,
            string detail,
            string nativeError,
            string suggestion,
            DiagnosticFailure failure,
            int? nativeErrorCode)
            : this(stage, target, detail, nativeError, suggestion)
        {
            this.failure = failure;
            NativeErrorCode = nativeErrorCode;
        }

        internal string Stage { get; private set; }
        internal string Target { get; private set; }
        internal string Detail { get; private set; }
        internal string NativeError { get; private set; }
        internal string Suggestion { get; private set; }
        internal DiagnosticFailure Failure { get { return failure; } }
        internal DiagnosticFailure PersistenceFailure { get { return persistenceFailure; } }
        internal int? NativeErrorCode { get; private set; }

        /// <summary>
        /// Builds a DiagnosticFailure with an error code from GetErrorCode and uses the sanitized
        /// exception chain as the native error text. It also records the NativeErrorCode of the
        /// first Win32Exception in the inner-exception chain, or null if there is none.
        /// </summary>
        internal static RuntimeStateMigrationDiagnostic FromException(
            string stage,
            string target,
            string detail,
            Exception exception,
            string suggestion)
        {
            var failure = DiagnosticFailure.FromException(
                GetErrorCode(exception), stage, target, exception, new DiagnosticAttempt[0]);
            Win32Exception native = FindWin32Exception(exception);
            return new RuntimeStateMigrationDiagnostic(
                stage,
                target,
                detail,
                DiagnosticReportSanitizer.Sanitize(failure.ExceptionChain),
                suggestion,
                failure,
                native == null ? default(int?) : native.NativeErrorCode);
        }

        /// <summary>
        /// Walks from the given exception inward, so the outermost ProtectionIntentStoreException
        /// supplies the code; without one, the generic migration code is used.
        /// </summary>
        private static string GetErrorCode(Exception exception)
        {
            for (Exception item = exception; item != null; item = item.InnerException)
            {
                var typed = item as ProtectionIntentStoreException;
                if (typed != null) { return typed.ErrorCode; }
            }
            return "USB-STATE-MIGRATION";
        }

        /// <summary>
        /// Records why persisting this diagnostic failed, using the fixed migration error code and
        /// the existing Target; a later call replaces an earlier one.
        /// </summary>
        internal void AttachPersistenceFailure(Exception exception)
        {
            persistenceFailure = DiagnosticFailure.FromException(
                "USB-STATE-MIGRATION", "保存诊断", Target, exception, new DiagnosticAttempt[0]);
        }

        private static Win32Exception FindWin32Exception(Exception exception)
        {
            for (Exception item = exception; item != null; item = item.InnerException)
            {
                var native = item as Win32Exception;
                if (native != null) { return native; }
            }
            return null;
        }

        /// <summary>
        /// Rejects null, empty and whitespace-only values and reports the caller's parameter name.
        /// </summary>
        private static string Require(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value))
            { throw new ArgumentException("A diagnostic value is required.", parameterName); }
            return value;
        }
    }

    /// <summary>
    /// Pairs a migration status with an optional diagnostic.
    /// </summary>
    internal sealed class RuntimeStateMigrationResult
    {
        internal RuntimeStateMigrationResult(
            RuntimeStateMigrationStatus status,
            RuntimeStateMigrationDiagnostic diagnostic)
        {
            Status = status;
            Diagnostic = diagnostic;
        }

        internal RuntimeStateMigrationStatus Status { get; private set; }
        internal RuntimeStateMigrationDiagnostic Diagnostic { get; private set; }
        /// <summary>
        /// True only for NotNeeded, Succeeded and SucceededWithLegacyPreserved. Any other status
        /// keeps callers such as RuntimeStateGuiBootstrapPolicy away from the current root.
        /// </summary>
        internal bool CanUseCurrentRoot
        {
            get
            {
                return Status == RuntimeStateMigrationStatus.NotNeeded ||
                    Status == RuntimeStateMigrationStatus.Succeeded ||
                    Status == RuntimeStateMigrationStatus.SucceededWithLegacyPreserved;
            }
        }
    }

    internal static class RuntimeStateDigest
    {
        /// <summary>
        /// Returns the SHA-256 as 64 lower-case hex characters, two per byte through the x2 format.
        /// An empty array still yields a full-length hash.
        /// </summary>
        internal static string Compute(byte[] document)
        {
            if (document == null) { throw new ArgumentNullException("document"); }
            byte[] hash;
            using (SHA256 sha = SHA256.Create()) { hash = sha.ComputeHash(document); }
            var result = new StringBuilder(hash.Length * 2);
            foreach (byte value in hash) { result.Append(value.ToString("x2")); }
            return result.ToString();
        }

        /// <summary>
        /// Renders the legacy and current identities separated by a newline. Each snapshot then
        /// adds a newline, its name, a NUL, its invariant-culture length, a NUL and its hash, and
        /// the UTF-8 bytes are hashed. For example, legacy L, current C and one file a.json of
        /// length 5 with hash h give L, newline, C, newline, a.json, NUL, 5, NUL, h. The sequence
        /// order changes the result.
        /// </summary>
        internal static string ComputeManifestIdentity(
            string legacyIdentity,
            string currentIdentity,
            IEnumerable<RuntimeStateFileSnapshot> snapshots)
        {
            var builder = new StringBuilder();
            builder.Append(legacyIdentity);
            builder.Append('\n');
            builder.Append(currentIdentity);
            foreach (var snapshot in snapshots)
            {
                builder.Append('\n');
                builder.Append(snapshot.FileName);
                builder.Append('\0');
                builder.Append(snapshot.Length.ToString(CultureInfo.InvariantCulture));
                builder.Append('\0');
                builder.Append(snapshot.Sha256);
            }
            return Compute(Encoding.UTF8.GetBytes(builder.ToString()));
        }

        /// <summary>
        /// Produces exactly the same text as the snapshot overload, so manifest entries and
        /// snapshots with equal names, lengths and hashes give equal identities. Changing one
        /// overload without the other breaks that equality.
        /// </summary>
        internal static string ComputeManifestIdentity(
            string legacyIdentity,
            string currentIdentity,
            IEnumerable<RuntimeStateMigrationManifestEntry> entries)
        {
            var builder = new StringBuilder();
            builder.Append(legacyIdentity);
            builder.Append('\n');
            builder.Append(currentIdentity);
            foreach (var entry in entries)
            {
                builder.Append('\n');
                builder.Append(entry.FileName);
                builder.Append('\0');
                builder.Append(entry.Length.ToString(CultureInfo.InvariantCulture));
                builder.Append('\0');
                builder.Append(entry.Sha256);
            }
            return Compute(Encoding.UTF8.GetBytes(builder.ToString()));
        }
    }

    /// <summary>
    /// Records an observed root directory: its requested and final paths, the identities of the
    /// directory and its parent, and its existence and reparse flags. The constructor is private,
    /// so instances come only from Issue.
    /// </summary>
    internal sealed class RuntimeStateRootProof
    {
        private readonly object seal;
        private RuntimeStateRootProof(
            object seal,
            string requestedPath,
            string finalPath,
            string directoryIdentity,
            string parentIdentity,
            string directoryObjectIdentity,
            string parentObjectIdentity,
            bool exists,
            bool isReparsePoint)
        {
            this.seal = seal;
            RequestedPath = requestedPath;
            FinalPath = finalPath;
            DirectoryIdentity = directoryIdentity;
            ParentIdentity = parentIdentity;
            DirectoryObjectIdentity = directoryObjectIdentity;
            ParentObjectIdentity = parentObjectIdentity;
            Exists = exists;
            IsReparsePoint = isReparsePoint;
        }

        internal string RequestedPath { get; private set; }
        internal string FinalPath { get; private set; }
        internal string DirectoryIdentity { get; private set; }
        internal string ParentIdentity { get; private set; }
        internal string DirectoryObjectIdentity { get; private set; }
        internal string ParentObjectIdentity { get; private set; }
        internal bool Exists { get; private set; }
        internal bool IsReparsePoint { get; private set; }

        /// <summary>
        /// Shorthand that reuses the directory and parent identities as the object identities.
        /// </summary>
        internal static RuntimeStateRootProof Issue(
            object seal,
            string requestedPath,
            string finalPath,
            string directoryIdentity,
            string parentIdentity,
            bool exists,
            bool isReparsePoint)
        {
            return Issue(
                seal,
                requestedPath,
                finalPath,
                directoryIdentity,
                parentIdentity,
                directoryIdentity,
                parentIdentity,
                exists,
                isReparsePoint);
        }

        internal static RuntimeStateRootProof Issue(
            object seal,
            string requestedPath,
            string finalPath,
            string directoryIdentity,
            string parentIdentity,
            string directoryObjectIdentity,
            string parentObjectIdentity,
            bool exists,
            bool isReparsePoint)
        {
            // Only the seal is checked; paths and identities are stored as given, including nulls.
            if (seal == null) { throw new ArgumentNullException("seal"); }
            return new RuntimeStateRootProof(
                seal,
                requestedPath,
                finalPath,
                directoryIdentity,
                parentIdentity,
                directoryObjectIdentity,
                parentObjectIdentity,
                exists,
                isReparsePoint);
        }

        /// <summary>
        /// Reference comparison: a proof issued with any other seal object is rejected.
        /// </summary>
        internal void RequireSeal(object expectedSeal)
        {
            if (seal != expectedSeal)
            { throw new SecurityException("状态根目录证明不是由当前迁移授权器签发。"); }
        }
    }

    internal sealed class RuntimeStateEntry
    {
        internal RuntimeStateEntry(string name, bool isDirectory, bool isReparsePoint)
        {
            Name = name;
            IsDirectory = isDirectory;
            IsReparsePoint = isReparsePoint;
        }
        internal string Name { get; private set; }
        internal bool IsDirectory { get; private set; }
        internal bool IsReparsePoint { get; private set; }
    }

    /// <summary>
    /// Ties a staging directory's path, final path and object identity to the current-root proof it
    /// was issued under. Unlike the root proof, Issue here also rejects a null root and blank path
    /// or identity strings.
    /// </summary>
    internal sealed class RuntimeStateStagingProof
    {
        private readonly object seal;
        private RuntimeStateStagingProof(
            object seal,
            RuntimeStateRootProof currentRoot,
            string stagingPath,
            string stagingFinalPath,
            string stagingObjectIdentity)
        {
            this.seal = seal;
            CurrentRoot = currentRoot;
            StagingPath = stagingPath;
            StagingFinalPath = stagingFinalPath;
            StagingObjectIdentity = stagingObjectIdentity;
        }
        internal RuntimeStateRootProof CurrentRoot { get; private set; }
        internal string StagingPath { get; private set; }
        internal string StagingFinalPath { get; private set; }
        internal string StagingObjectIdentity { get; private set; }
        internal static RuntimeStateStagingProof Issue(
            object seal,
            RuntimeStateRootProof currentRoot,
            string stagingPath,
            string stagingFinalPath,
            string stagingObjectIdentity)
        {
            if (seal == null || currentRoot == null || string.IsNullOrWhiteSpace(stagingPath) ||
                string.IsNullOrWhiteSpace(stagingFinalPath) || string.IsNullOrWhiteSpace(stagingObjectIdentity))
            { throw new SecurityException("暂存目录证明无法签发。"); }
            return new RuntimeStateStagingProof(
                seal, currentRoot, stagingPath, stagingFinalPath, stagingObjectIdentity);
        }
        internal void RequireSeal(object expectedSeal)
        {
            if (seal != expectedSeal)
            { throw new SecurityException("暂存目录证明不是由当前迁移授权器签发。"); }
        }
    }

    /// <summary>
    /// Captures one state file's bytes together with the identities of its root, its parent and the
    /// file itself.
    /// </summary>
    internal sealed class RuntimeStateFileSnapshot
    {
        private RuntimeStateFileSnapshot(
            string fileName,
            byte[] document,
            string rootIdentity,
            string parentIdentity,
            string fileIdentity)
        {
            FileName = fileName;
            Document = document;
            RootIdentity = rootIdentity;
            ParentIdentity = parentIdentity;
            FileIdentity = fileIdentity;
            // Length and hash are computed once here from the cloned bytes, so they keep
            // describing the snapshot even if the caller later changes its own array.
            Length = document.Length;
            Sha256 = RuntimeStateDigest.Compute(document);
        }
        internal string FileName { get; private set; }
        internal byte[] Document { get; private set; }
        internal long Length { get; private set; }
        internal string Sha256 { get; private set; }
        internal string RootIdentity { get; private set; }
        internal string ParentIdentity { get; private set; }
        internal string FileIdentity { get; private set; }

        internal static RuntimeStateFileSnapshot Create(
            string fileName,
            byte[] document,
            string rootIdentity,
            string parentIdentity,
            string fileIdentity)
        {
            // The name check runs first, so a bad name throws ArgumentException even when document
            // is also null.
            if (!SecureAtomicStateFile<object>.IsCanonicalWindowsLeafName(fileName))
            { throw new ArgumentException("State file name is invalid.", "fileName"); }
            if (document == null) { throw new ArgumentNullException("document"); }
            return new RuntimeStateFileSnapshot(
                fileName,
                (byte[])document.Clone(),
                rootIdentity,
                parentIdentity,
                fileIdentity);
        }
        /// <summary>
        /// Compares the name and the root and parent identities case-insensitively, and the hash
        /// and file identity ordinally, along with the length. Any difference, or a null other,
        /// gives false.
        /// </summary>
        internal bool HasSameIdentityAndContent(RuntimeStateFileSnapshot other)
        {
            return other != null && string.Equals(FileName, other.FileName, StringComparison.OrdinalIgnoreCase) &&
                Length == other.Length && string.Equals(Sha256, other.Sha256, StringComparison.Ordinal) &&
                string.Equals(RootIdentity, other.RootIdentity, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(ParentIdentity, other.ParentIdentity, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(FileIdentity, other.FileIdentity, StringComparison.Ordinal);
        }
        /// <summary>
        /// Compares content only by length and hash and ignores name and all identities; the same
        /// bytes copied under a new root still match.
        /// </summary>
        internal bool HasSameContent(RuntimeStateFileSnapshot other)
        {
            return other != null && Length == other.Length && string.Equals(Sha256, other.Sha256, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Serialized per-file manifest record; all three members must be present when it is
    /// deserialized.
    /// </summary>
    [DataContract]
    internal sealed class RuntimeStateMigrationManifestEntry
    {
        [DataMember(Order = 1, IsRequired = true)]
        public string FileName { get; set; }
        [DataMember(Order = 2, IsRequired = true)]
        public long Length { get; set; }
        [DataMember(Order = 3, IsRequired = true)]
        public string Sha256 { get; set; }
    }

    /// <summary>
    /// Serialized migration manifest that records both roots' identities, the phase and the
    /// expected files. GetMissingExpectedFile reads its Entries.
    /// </summary>
    [DataContract]
    internal sealed class RuntimeStateMigrationManifest
    {
        internal const int CurrentSchemaVersion = 1;

        [DataMember(Order = 1, IsRequired = true)]
        public int SchemaVersion { get; set; }
        [DataMember(Order = 2, IsRequired = true)]
        public string MigrationId { get; set; }
        [DataMember(Order = 3, IsRequired = true)]
        public string LegacyRootIdentity { get; set; }
        [DataMember(Order = 4, IsRequired = true)]
        public string LegacyParentIdentity { get; set; }
        [DataMember(Order = 5, IsRequired = true)]
        public string CurrentRootIdentity { get; set; }
        [DataMember(Order = 6, IsRequired = true)]
        public string CurrentParentIdentity { get; set; }
        [DataMember(Order = 7, IsRequired = true)]
        public RuntimeStateMigrationPhase Phase { get; set; }
        [DataMember(Order = 8, IsRequired = true)]
        public List<RuntimeStateMigrationManifestEntry> Entries { get; set; }
    }

    /// <summary>
    /// Serialized record of a service stop step. The two nullable booleans use the element names
    /// CurrentWasRunning and LegacyWasRunning, and because EmitDefaultValue is false they are left
    /// out of output while null.
    /// </summary>
    [DataContract]
    internal sealed class RuntimeStateServiceStopTransaction
    {
        internal const int CurrentSchemaVersion = 2;
        [DataMember(Order = 1, IsRequired = true)]
        public int SchemaVersion { get; set; }
        [DataMember(Order = 2, IsRequired = true)]
        public string TransactionId { get; set; }
        [DataMember(Order = 3, IsRequired = true)]
        public RuntimeStateServiceStopStage Stage { get; set; }
        [DataMember(Order = 4, IsRequired = false)]
        public string ExpectedMigrationId { get; set; }
        [DataMember(Order = 5, IsRequired = false)]
        public RuntimeStateServiceRestartIntent CurrentRestartIntent { get; set; }
        [DataMember(Order = 6, IsRequired = true)]
        public string CurrentStableFingerprint { get; set; }
        [DataMember(Order = 7, IsRequired = false)]
        public RuntimeStateServiceRestartIntent LegacyRestartIntent { get; set; }
        [DataMember(Order = 8, IsRequired = true)]
        public string LegacyStableFingerprint { get; set; }
        [DataMember(Name = "CurrentWasRunning", Order = 9, IsRequired = false, EmitDefaultValue = false)]
        public bool? VersionOneCurrentWasRunning { get; set; }
        [DataMember(Name = "LegacyWasRunning", Order = 10, IsRequired = false, EmitDefaultValue = false)]
        public bool? VersionOneLegacyWasRunning { get; set; }

        /// <summary>
        /// Before any members are read, both restart intents are set to -1, which the enum cast
        /// allows even if no member has that value. A document that omits an optional intent
        /// therefore keeps -1 rather than the enum's zero value, so a missing intent differs from a
        /// stored zero.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            CurrentRestartIntent = (RuntimeStateServiceRestartIntent)(-1);
            LegacyRestartIntent = (RuntimeStateServiceRestartIntent)(-1);
        }
    }
}
