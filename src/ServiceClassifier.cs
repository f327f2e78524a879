/*
 * Classifies a discovered Windows service record against the product's known service identities
 * and issues one-shot authorization objects that later mutation steps must re-check against a
 * freshly read record. ServiceClassifier.Classify looks up the identity by name, runs
 * GetFingerprintError to compare every registration detail, then chooses a disposition from legacy
 * status, file presence, file version and run state. The authorization classes and
 * VerifiedOwnedFilesCapability each capture a record, or an owned-files proof, and a fingerprint
 * when created. Their DemandFresh methods throw SecurityException unless the caller passes a newly
 * read, different object that still matches that fingerprint. VerifiedOwnedFilesAuthority reads
 * and validates owned-files proofs and issues the file-cleanup capability.
 */
using System;
using System.Security;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Holds no state beyond the path provider, so one instance can classify many records. Every
    /// result carries IssuerToken, and every rejection becomes a NameConflict disposition with a
    /// technical reason code.
    /// </summary>
    internal sealed class ServiceClassifier
    {
        /// <summary>
        /// A private object whose identity alone marks a ServiceClassification as built by this
        /// class. Holders can only test it through IsIssuerToken, by reference, never by value.
        /// </summary>
        private static readonly object IssuerToken = new object();
        private readonly IServiceKnownServicePathProvider paths;

        internal static Boolean IsIssuerToken(Object candidate)
        {
            return Object.ReferenceEquals(IssuerToken, candidate);
        }

        /// <summary>
        /// Uses ProductServicePathProvider for expected executable paths; the other constructor
        /// lets a different provider be injected.
        /// </summary>
        internal ServiceClassifier()
            : this(new ProductServicePathProvider()) { }

        internal ServiceClassifier(IServiceKnownServicePathProvider paths)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            this.paths = paths;
        }

        /// <summary>
        /// Returns one ServiceClassification and throws only on a null record. The order matters:
        /// an unknown name is a conflict whether or not the service exists, and a known name must
        /// pass every fingerprint check before legacy status, file presence or version decide the
        /// disposition.
        /// </summary>
        internal ServiceClassification Classify(ServiceDiscoveryRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            // Looked up before the Exists check so that a missing service is reported as Missing
            // only when its name belongs to a known identity.
            KnownServiceIdentity knownIdentity = FindIdentity(record.ServiceName);
            if (!record.Exists)
            {
                if (knownIdentity == null)
                    return Conflict(record, "服务名称不属于本产品。", "SERVICE-NAME-UNKNOWN");
                return Result(ServiceDisposition.Missing, record, "未检测到后台服务。",
                    "SERVICE-MISSING", false);
            }
            if (knownIdentity == null)
                return Conflict(record, "服务名称不属于本产品。", "SERVICE-NAME-UNKNOWN");
            // A null reason means every identity check passed; any non-null code becomes the
            // technical reason of a NameConflict.
            String conflictReason = GetFingerprintError(record, knownIdentity);
            if (conflictReason != null)
                return Conflict(record, "服务身份信息不一致，已停止自动处理。", conflictReason);
            // Legacy services never reach the version comparison below. Both legacy outcomes pass
            // true for the legacy capability flag.
            if (knownIdentity.IsLegacy)
            {
                // GetFingerprintError lets a legacy record with an existing file through only if
                // its binary evidence is VerifiedLegacy or Untrusted. This is true exactly in the
                // Untrusted case, which yields the registration-only code and a message saying the
                // unverified file is kept.
                Boolean declaredOnly = record.FileExists
                    && record.BinaryEvidence != ServiceBinaryEvidence.VerifiedLegacy;
                return Result(ServiceDisposition.VerifiedLegacy, record,
                    declaredOnly ? "已确认旧版服务注册项，未验证文件将被保留。" : "已确认属于本产品的旧版服务。",
                    declaredOnly
                        ? "SERVICE-LEGACY-REGISTRATION-VERIFIED"
                        : "SERVICE-LEGACY-VERIFIED",
                    true);
            }
            // Reached only by non-legacy identities. A registration whose file is gone is reported
            // as orphaned before any version parsing.
            if (!record.FileExists)
                return Result(ServiceDisposition.CurrentOrphaned, record, "当前服务文件缺失，需要修复。",
                    "SERVICE-CURRENT-ORPHANED", false);
            // The single file version treated as current. Anything newer is a conflict, anything
            // older needs an update.
            Version expected = new Version("0.9.29.0");
            // Cannot throw here: FileExists is true, and GetFingerprintError already rejected a
            // null or unparsable FileVersion in that case.
            Version actual = new Version(record.FileVersion);
            Int32 comparison = actual.CompareTo(expected);
            if (comparison > 0)
                return Conflict(record, "检测到比当前程序更新的服务文件，已保留外部设置。",
                    "SERVICE-CURRENT-FUTURE-VERSION");
            // At the current version, run state alone decides. Running is healthy, Stopped or
            // Paused needs a start or continue, and every other state, the pending ones, is
            // reported as a state change in progress.
            if (comparison == 0)
            {
                if (record.State == ServiceDiscoveryState.Running)
                    return Result(ServiceDisposition.HealthyCurrent, record,
                        "当前后台服务身份、版本和运行状态正确。", "SERVICE-CURRENT-HEALTHY", false);
                if (record.State == ServiceDiscoveryState.Stopped
                    || record.State == ServiceDiscoveryState.Paused)
                    return Result(ServiceDisposition.CurrentNeedsStart, record,
                        "当前后台服务需要启动或继续运行。", "SERVICE-CURRENT-NEEDS-START", false);
                return Result(ServiceDisposition.CurrentPending, record,
                    "当前后台服务正在变更运行状态。", "SERVICE-CURRENT-PENDING", false);
            }
            return Result(ServiceDisposition.CurrentNeedsUpdate, record, "当前后台服务需要更新。",
                "SERVICE-CURRENT-UPDATE", false);
        }

        /// <summary>
        /// Returns the first failing check's code, or null when the record matches. Checks run from
        /// cheap registration fields, to path evidence, to resolving and normalizing the expected
        /// path, to command line and arguments, and end with file version evidence.
        /// </summary>
        private String GetFingerprintError(ServiceDiscoveryRecord record,
            KnownServiceIdentity identity)
        {
            KnownServiceIdentity effectiveIdentity = identity;
            // A non-legacy record that matches the previous current service is compared against
            // that identity's display name, expected path and executable name. Binary evidence and
            // legacy version checks below still use the identity found by name.
            if (!identity.IsLegacy
                && ProductIdentity.IsPreviousCurrentServiceRecord(record))
                effectiveIdentity = ProductIdentity.PreviousCurrentService;
            if (!String.Equals(record.DisplayName, effectiveIdentity.DisplayName,
                StringComparison.Ordinal))
                return "SERVICE-DISPLAY-NAME-MISMATCH";
            // Registration details must be exactly an own-process service, automatic start,
            // running as LocalSystem (account compared case-insensitively).
            if (record.ServiceType != DiscoveredServiceType.Win32OwnProcess)
                return "SERVICE-TYPE-MISMATCH";
            if (record.StartMode != ServiceStartMode.Automatic)
                return "SERVICE-START-MODE-MISMATCH";
            if (!String.Equals(record.AccountName, "LocalSystem", StringComparison.OrdinalIgnoreCase))
                return "SERVICE-ACCOUNT-MISMATCH";
            if (!HasConsistentProcessState(record))
                return "SERVICE-PROCESS-STATE-MISMATCH";
            // Path evidence must agree with file presence: Canonical when the file exists,
            // CanonicalMissing when it doesn't. Any other pairing is treated as uncertain.
            if ((record.FileExists && record.PathEvidence != ServicePathEvidence.Canonical)
                || (!record.FileExists && record.PathEvidence != ServicePathEvidence.CanonicalMissing))
                return "SERVICE-PATH-EVIDENCE-UNCERTAIN";
            // The expected binary evidence is NotChecked without a file, VerifiedLegacy for a
            // legacy identity with a file, and VerifiedCurrent otherwise.
            ServiceBinaryEvidence expectedEvidence = !record.FileExists
                ? ServiceBinaryEvidence.NotChecked
                : (identity.IsLegacy
                    ? ServiceBinaryEvidence.VerifiedLegacy
                    : ServiceBinaryEvidence.VerifiedCurrent);
            if (record.BinaryEvidence != expectedEvidence)
            {
                // A single tolerated mismatch: a legacy identity whose existing file has Untrusted
                // evidence. Classify later reports this as a registration-only legacy service.
                Boolean declaredOnlyLegacy = identity.IsLegacy
                    && record.FileExists
                    && record.BinaryEvidence == ServiceBinaryEvidence.Untrusted;
                if (!declaredOnlyLegacy)
                    return "SERVICE-BINARY-EVIDENCE-MISMATCH";
            }
            String expectedPath;
            // Each listed exception from resolving the expected path becomes one reason code
            // instead of escaping Classify. Any other exception type still propagates.
            try
            {
                expectedPath = paths.GetExpectedExecutablePath(effectiveIdentity);
            }
            catch (ArgumentException)
            {
                return "SERVICE-PATH-EVIDENCE-UNAVAILABLE";
            }
            catch (NotSupportedException)
            {
                return "SERVICE-PATH-EVIDENCE-UNAVAILABLE";
            }
            catch (System.IO.PathTooLongException)
            {
                return "SERVICE-PATH-EVIDENCE-UNAVAILABLE";
            }
            catch (SecurityException)
            {
                return "SERVICE-PATH-EVIDENCE-UNAVAILABLE";
            }
            String expectedNormalized;
            // An expected path that can't be normalized as absolute is reported separately from a
            // mismatch, since the record itself isn't at fault.
            if (!ServiceCommandLine.TryNormalizeAbsolutePath(expectedPath, out expectedNormalized))
                return "SERVICE-PATH-EVIDENCE-INVALID";
            String normalizedPath;
            // The record's path must already be in normalized form: normalizing it again must give
            // the same text. It must also equal the normalized expected path, and its file name
            // must equal the identity's executable name, all compared case-insensitively.
            if (!ServiceCommandLine.TryNormalizeAbsolutePath(record.NormalizedExecutablePath,
                out normalizedPath)
                || !String.Equals(normalizedPath, record.NormalizedExecutablePath,
                StringComparison.OrdinalIgnoreCase)
                || !String.Equals(normalizedPath, expectedNormalized,
                StringComparison.OrdinalIgnoreCase)
                || !String.Equals(System.IO.Path.GetFileName(normalizedPath),
                effectiveIdentity.ExecutableName, StringComparison.OrdinalIgnoreCase))
                return "SERVICE-PATH-MISMATCH";
            String commandLinePath;
            String[] commandLineArguments;
            // The raw command line must parse to the same executable path and carry exactly one
            // argument, "--service", compared case-sensitively.
            if (!ServiceCommandLine.TryParse(record.RawCommandLine, out commandLinePath,
                out commandLineArguments)
                || !String.Equals(commandLinePath, normalizedPath,
                StringComparison.OrdinalIgnoreCase)
                || commandLineArguments.Length != 1
                || !String.Equals(commandLineArguments[0], "--service", StringComparison.Ordinal))
                return "SERVICE-COMMAND-LINE-MISMATCH";
            // The separately recorded argument list must also be exactly "--service" and equal
            // element by element to the parsed command-line arguments, so the two sources can't
            // disagree.
            String[] arguments = record.Arguments;
            if (arguments.Length != 1 || !String.Equals(arguments[0], "--service",
                StringComparison.Ordinal)
                || !SameArguments(arguments, commandLineArguments))
                return "SERVICE-ARGUMENT-MISMATCH";
            // Without a file there is nothing to version, so a recorded FileVersion in that case
            // is contradictory evidence.
            if (!record.FileExists)
            {
                if (record.FileVersion != null)
                    return "SERVICE-FILE-EVIDENCE-MISMATCH";
                return null;
            }
            Version fileVersion;
            // Classify's Version constructor depends on this check having passed whenever the file
            // exists.
            if (record.FileVersion == null
                || !Version.TryParse(record.FileVersion, out fileVersion))
                return "SERVICE-FILE-VERSION-INVALID";
            // A legacy file must carry one of the known legacy versions. The lookup uses the raw
            // string, not the parsed value.
            if (identity.IsLegacy
                && !ProductIdentity.IsKnownLegacyServiceFileVersion(record.FileVersion))
                return "SERVICE-LEGACY-VERSION-UNKNOWN";
            return null;
        }

        /// <summary>
        /// Checks that the process id fits the run state. Stopped requires id 0. Start and stop
        /// pending accept any id. Running, ContinuePending, PausePending and Paused need an id
        /// above 0. Any other state fails, e.g. Running with id 0 or Stopped with id 4.
        /// </summary>
        private static Boolean HasConsistentProcessState(ServiceDiscoveryRecord record)
        {
            if (record.State == ServiceDiscoveryState.Stopped) return record.ProcessId == 0;
            if (record.State == ServiceDiscoveryState.StartPending
                || record.State == ServiceDiscoveryState.StopPending) return true;
            return (record.State == ServiceDiscoveryState.Running
                || record.State == ServiceDiscoveryState.ContinuePending
                || record.State == ServiceDiscoveryState.PausePending
                || record.State == ServiceDiscoveryState.Paused)
                && record.ProcessId > 0;
        }

        /// <summary>
        /// Ordinal, order-sensitive comparison; arrays of different length never match.
        /// </summary>
        private static Boolean SameArguments(String[] first, String[] second)
        {
            if (first.Length != second.Length) return false;
            for (Int32 index = 0; index < first.Length; index += 1)
            {
                if (!String.Equals(first[index], second[index], StringComparison.Ordinal))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the first known identity whose service name matches case-insensitively, or null
        /// when none does.
        /// </summary>
        private static KnownServiceIdentity FindIdentity(String serviceName)
        {
            foreach (KnownServiceIdentity identity in ProductIdentity.GetKnownServices())
            {
                if (String.Equals(identity.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase))
                    return identity;
            }
            return null;
        }

        /// <summary>
        /// Every conflict carries the NameConflict disposition and never requests a legacy
        /// capability.
        /// </summary>
        private static ServiceClassification Conflict(ServiceDiscoveryRecord record,
            String chineseReason, String technicalReason)
        {
            return Result(ServiceDisposition.NameConflict, record, chineseReason, technicalReason, false);
        }

        /// <summary>
        /// Attaches IssuerToken so the classification can be recognized as produced by this class.
        /// </summary>
        private static ServiceClassification Result(ServiceDisposition disposition,
            ServiceDiscoveryRecord record, String chineseReason, String technicalReason,
            Boolean issueLegacyCapability)
        {
            return new ServiceClassification(IssuerToken, disposition, record, chineseReason,
                technicalReason, issueLegacyCapability);
        }
    }

    /// <summary>
    /// Binds a stop permission to the record seen at issue time. Execution must then show that a
    /// newer read of the same service still fingerprints the same.
    /// </summary>
    internal sealed class ServiceStopAuthorization
    {
        private readonly ServiceDiscoveryRecord signedRecord;
        private readonly ServiceRecordFingerprint fingerprint;

        internal ServiceStopAuthorization(Object issuerToken, Guid classificationId,
            ServiceDiscoveryRecord record)
        {
            // Issuance requires the token recognized by ServiceBootstrapMutationAuthorizer, a
            // non-empty classification id and a record; otherwise it throws instead of returning a
            // partial object.
            if (!ServiceBootstrapMutationAuthorizer.IsIssuerToken(issuerToken)
                || classificationId == Guid.Empty || record == null)
                throw new SecurityException("A fresh service stop authorization is required.");
            signedRecord = record;
            fingerprint = new ServiceRecordFingerprint(record);
            ClassificationId = classificationId;
            ServiceName = record.ServiceName;
        }

        internal Guid ClassificationId { get; private set; }
        internal String ServiceName { get; private set; }

        /// <summary>
        /// Throws unless called with the executor's demand token and a new classification whose
        /// record is the fresh record. That record must be a different object from the signed one,
        /// so a cached read can't be replayed, and must still match the fingerprint. The
        /// disposition must be one of the seven listed; Missing is not among them.
        /// </summary>
        internal void DemandFresh(Object demandToken, ServiceClassification classification,
            ServiceDiscoveryRecord freshRecord)
        {
            if (!ServiceBootstrapAuthorizedMutationExecutor.IsDemandToken(demandToken)
                || classification == null || freshRecord == null
                || !Object.ReferenceEquals(classification.Record, freshRecord)
                || Object.ReferenceEquals(signedRecord, freshRecord)
                || !fingerprint.Matches(freshRecord)
                || (classification.Disposition != ServiceDisposition.HealthyCurrent
                    && classification.Disposition != ServiceDisposition.CurrentNeedsStart
                    && classification.Disposition != ServiceDisposition.CurrentPending
                    && classification.Disposition != ServiceDisposition.CurrentNeedsUpdate
                    && classification.Disposition != ServiceDisposition.CurrentOrphaned
                    && classification.Disposition != ServiceDisposition.VerifiedLegacy
                    && classification.Disposition != ServiceDisposition.NameConflict))
                throw new SecurityException("The service changed before the stop action.");
        }
    }

    /// <summary>
    /// Binds permission to terminate one process id of one service. Both issuance and re-check
    /// require a live process id and a disposition that ServiceBootstrapMutationAuthorizer treats
    /// as terminable, or NameConflict.
    /// </summary>
    internal sealed class ExactProcessTerminationAuthorization
    {
        private readonly ServiceDiscoveryRecord signedRecord;
        private readonly ServiceRecordFingerprint fingerprint;
        private readonly ServiceDisposition signedDisposition;

        /// <summary>
        /// The three-argument form signs the VerifiedLegacy disposition.
        /// </summary>
        internal ExactProcessTerminationAuthorization(Object issuerToken, Guid classificationId,
            ServiceDiscoveryRecord record)
            : this(issuerToken, classificationId, ServiceDisposition.VerifiedLegacy, record) { }

        internal ExactProcessTerminationAuthorization(Object issuerToken, Guid classificationId,
            ServiceDisposition disposition, ServiceDiscoveryRecord record)
        {
            if (!ServiceBootstrapMutationAuthorizer.IsIssuerToken(issuerToken)
                || classificationId == Guid.Empty || record == null || record.ProcessId <= 0
                || (!ServiceBootstrapMutationAuthorizer.IsTerminationDisposition(disposition)
                    && disposition != ServiceDisposition.NameConflict))
                throw new SecurityException("A fresh exact-process authorization is required.");
            signedRecord = record;
            fingerprint = new ServiceRecordFingerprint(record);
            signedDisposition = disposition;
            ClassificationId = classificationId;
            ServiceName = record.ServiceName;
            NormalizedImagePath = record.NormalizedExecutablePath;
            ProcessId = record.ProcessId;
        }

        internal String ServiceName { get; private set; }
        internal Guid ClassificationId { get; private set; }
        internal String NormalizedImagePath { get; private set; }
        internal Int32 ProcessId { get; private set; }

        internal void DemandFresh(Object demandToken, ServiceClassification classification,
            ServiceDiscoveryRecord freshRecord)
        {
            // Beyond the freshness checks shared with the other authorizations, the fresh
            // classification must keep the signed disposition. A VerifiedLegacy one must still
            // carry its removal capability. The fresh record must show a process id above 0 and
            // must not be Stopped.
            if (!ServiceBootstrapAuthorizedMutationExecutor.IsDemandToken(demandToken)
                || classification == null || classification.Disposition != signedDisposition
                || (!ServiceBootstrapMutationAuthorizer.IsTerminationDisposition(classification.Disposition)
                    && classification.Disposition != ServiceDisposition.NameConflict)
                || (classification.Disposition == ServiceDisposition.VerifiedLegacy
                    && classification.LegacyRemovalCapability == null)
                || freshRecord == null
                || !Object.ReferenceEquals(classification.Record, freshRecord)
                || Object.ReferenceEquals(signedRecord, freshRecord)
                || freshRecord.ProcessId <= 0 || freshRecord.State == ServiceDiscoveryState.Stopped
                || !fingerprint.Matches(freshRecord))
                throw new SecurityException("The exact process changed before termination.");
        }
    }

    /// <summary>
    /// Deletion permission for a legacy service. The service must be Stopped with process id 0 both
    /// when issued and when re-checked.
    /// </summary>
    internal sealed class VerifiedLegacyDeletionAuthorization
    {
        private readonly ServiceDiscoveryRecord signedRecord;
        private readonly ServiceRecordFingerprint fingerprint;

        internal VerifiedLegacyDeletionAuthorization(Object issuerToken, Guid classificationId,
            ServiceDiscoveryRecord record)
        {
            if (!ServiceBootstrapMutationAuthorizer.IsIssuerToken(issuerToken)
                || classificationId == Guid.Empty || record == null
                || record.State != ServiceDiscoveryState.Stopped || record.ProcessId != 0)
                throw new SecurityException("A stopped verified legacy service authorization is required.");
            signedRecord = record;
            fingerprint = new ServiceRecordFingerprint(record);
            ClassificationId = classificationId;
            ServiceName = record.ServiceName;
        }

        internal Guid ClassificationId { get; private set; }
        internal String ServiceName { get; private set; }

        internal void DemandFresh(Object demandToken, ServiceClassification classification,
            ServiceDiscoveryRecord freshRecord)
        {
            // The disposition is checked only here: the fresh classification must be
            // VerifiedLegacy and hold a legacy removal capability, besides the usual fresh-record
            // identity and fingerprint checks.
            if (!ServiceBootstrapAuthorizedMutationExecutor.IsDemandToken(demandToken)
                || classification == null
                || classification.Disposition != ServiceDisposition.VerifiedLegacy
                || classification.LegacyRemovalCapability == null || freshRecord == null
                || !Object.ReferenceEquals(classification.Record, freshRecord)
                || Object.ReferenceEquals(signedRecord, freshRecord)
                || freshRecord.State != ServiceDiscoveryState.Stopped || freshRecord.ProcessId != 0
                || !fingerprint.Matches(freshRecord))
                throw new SecurityException("The legacy service changed before deletion.");
        }
    }

    /// <summary>
    /// Deletion permission for a service whose disposition ServiceBootstrapMutationAuthorizer
    /// accepts for deletion, or NameConflict. The service must be Stopped with process id 0 at
    /// issue time.
    /// </summary>
    internal sealed class VerifiedServiceDeletionAuthorization
    {
        private readonly ServiceDiscoveryRecord signedRecord;
        private readonly ServiceRecordFingerprint fingerprint;
        private readonly ServiceDisposition signedDisposition;

        internal VerifiedServiceDeletionAuthorization(Object issuerToken, Guid classificationId,
            ServiceDisposition disposition, ServiceDiscoveryRecord record)
        {
            if (!ServiceBootstrapMutationAuthorizer.IsIssuerToken(issuerToken)
                || classificationId == Guid.Empty
                || (!ServiceBootstrapMutationAuthorizer.IsDeletionDisposition(disposition)
                    && disposition != ServiceDisposition.NameConflict)
                || record == null || record.State != ServiceDiscoveryState.Stopped
                || record.ProcessId != 0)
                throw new SecurityException("A stopped verified service authorization is required.");
            signedRecord = record;
            fingerprint = new ServiceRecordFingerprint(record);
            signedDisposition = disposition;
            ClassificationId = classificationId;
            ServiceName = record.ServiceName;
        }

        internal Guid ClassificationId { get; private set; }
        internal String ServiceName { get; private set; }

        internal void DemandFresh(Object demandToken, ServiceClassification classification,
            ServiceDiscoveryRecord freshRecord)
        {
            // Requires the same disposition as when signed. A VerifiedLegacy one must still have
            // its removal capability, and the fresh record must still be stopped, process-free, a
            // new object and fingerprint-equal.
            if (!ServiceBootstrapAuthorizedMutationExecutor.IsDemandToken(demandToken)
                || classification == null || classification.Disposition != signedDisposition
                || (!ServiceBootstrapMutationAuthorizer.IsDeletionDisposition(classification.Disposition)
                    && classification.Disposition != ServiceDisposition.NameConflict)
                || (classification.Disposition == ServiceDisposition.VerifiedLegacy
                    && classification.LegacyRemovalCapability == null) || freshRecord == null
                || !Object.ReferenceEquals(classification.Record, freshRecord)
                || Object.ReferenceEquals(signedRecord, freshRecord)
                || freshRecord.State != ServiceDiscoveryState.Stopped || freshRecord.ProcessId != 0
                || !fingerprint.Matches(freshRecord))
                throw new SecurityException("The service changed before deletion.");
        }
    }

    /// <summary>
    /// Stores every value unchecked. VerifiedOwnedFilesAuthority.DemandTrustedProof decides whether
    /// a proof is acceptable, and VerifiedOwnedFilesProofFingerprint snapshots all sixteen values.
    /// </summary>
    internal sealed class VerifiedOwnedFilesProof
    {
        internal VerifiedOwnedFilesProof(String ownershipId, Int64 ownershipVersion,
            String directoryPath, String executablePath, String directoryVolumeIdentity,
            String directoryIdentity, String fileVolumeIdentity, String fileIdentity,
            String sha256, String productVersion, Boolean directoryAclVerified,
            Boolean fileAclVerified, Boolean directoryReparseFree, Boolean fileReparseFree,
            UInt32 fileLinkCount, ServiceOwnedFilesProofTrust trust)
        {
            OwnershipId = ownershipId;
            OwnershipVersion = ownershipVersion;
            DirectoryPath = directoryPath;
            ExecutablePath = executablePath;
            DirectoryVolumeIdentity = directoryVolumeIdentity;
            DirectoryIdentity = directoryIdentity;
            FileVolumeIdentity = fileVolumeIdentity;
            FileIdentity = fileIdentity;
            Sha256 = sha256;
            ProductVersion = productVersion;
            DirectoryAclVerified = directoryAclVerified;
            FileAclVerified = fileAclVerified;
            DirectoryReparseFree = directoryReparseFree;
            FileReparseFree = fileReparseFree;
            FileLinkCount = fileLinkCount;
            Trust = trust;
        }

        internal String OwnershipId { get; private set; }
        internal Int64 OwnershipVersion { get; private set; }
        internal String DirectoryPath { get; private set; }
        internal String ExecutablePath { get; private set; }
        internal String DirectoryVolumeIdentity { get; private set; }
        internal String DirectoryIdentity { get; private set; }
        internal String FileVolumeIdentity { get; private set; }
        internal String FileIdentity { get; private set; }
        internal String Sha256 { get; private set; }
        internal String ProductVersion { get; private set; }
        internal Boolean DirectoryAclVerified { get; private set; }
        internal Boolean FileAclVerified { get; private set; }
        internal Boolean DirectoryReparseFree { get; private set; }
        internal Boolean FileReparseFree { get; private set; }
        internal UInt32 FileLinkCount { get; private set; }
        internal ServiceOwnedFilesProofTrust Trust { get; private set; }
    }

    /// <summary>
    /// Permission to clean up owned files, tied both to a service classification and to an
    /// owned-files proof. Later calls must show that both the service record and the proof, each
    /// re-read, are unchanged.
    /// </summary>
    internal sealed class VerifiedOwnedFilesCapability
    {
        private readonly Guid classificationId;
        private readonly ServiceDisposition serviceDisposition;
        private readonly ServiceDiscoveryRecord signedServiceRecord;
        private readonly ServiceRecordFingerprint serviceFingerprint;
        private readonly VerifiedOwnedFilesProof signedProof;
        private readonly VerifiedOwnedFilesProofFingerprint proofFingerprint;

        internal VerifiedOwnedFilesCapability(Object issuerToken, ServiceClassification classification,
            VerifiedOwnedFilesProof proof)
        {
            // Only VerifiedOwnedFilesAuthority holds the accepted token, so only VerifyOwnedFiles
            // creates capabilities, after it has validated classification and proof.
            if (!VerifiedOwnedFilesAuthority.IsIssuerToken(issuerToken) || classification == null
                || classification.AuthorizationId == Guid.Empty
                || classification.Record == null || proof == null)
                throw new SecurityException("A verified owned-files authorization is required.");
            classificationId = classification.AuthorizationId;
            serviceDisposition = classification.Disposition;
            signedServiceRecord = classification.Record;
            serviceFingerprint = new ServiceRecordFingerprint(signedServiceRecord);
            signedProof = proof;
            proofFingerprint = new VerifiedOwnedFilesProofFingerprint(proof);
            ClassificationId = classificationId;
            ServiceName = signedServiceRecord.ServiceName;
            OwnershipId = proof.OwnershipId;
            DirectoryPath = proof.DirectoryPath;
            ExecutablePath = proof.ExecutablePath;
        }

        internal Guid ClassificationId { get; private set; }
        internal String ServiceName { get; private set; }
        internal String OwnershipId { get; private set; }
        internal String DirectoryPath { get; private set; }
        internal String ExecutablePath { get; private set; }

        /// <summary>
        /// Re-checks the service side before cleanup: same disposition, a fresh record object that
        /// is the classification's record, still stopped with process id 0, cleanup-grade binary
        /// evidence and an unchanged fingerprint.
        /// </summary>
        internal void DemandFreshService(Object issuerToken, ServiceClassification classification,
            ServiceDiscoveryRecord freshRecord)
        {
            if (!VerifiedOwnedFilesAuthority.IsIssuerToken(issuerToken)
                || classificationId == Guid.Empty || ClassificationId != classificationId
                || classification == null || classification.Disposition != serviceDisposition
                || freshRecord == null
                || !Object.ReferenceEquals(classification.Record, freshRecord)
                || Object.ReferenceEquals(signedServiceRecord, freshRecord)
                || freshRecord.State != ServiceDiscoveryState.Stopped || freshRecord.ProcessId != 0
                || !VerifiedOwnedFilesAuthority.HasCleanupBinaryEvidence(classification)
                || !serviceFingerprint.Matches(freshRecord))
                throw new SecurityException("The service changed before file cleanup.");
        }

        /// <summary>
        /// The proof must be a newly read object equal in every field to the one signed; the signed
        /// instance itself is rejected.
        /// </summary>
        internal void DemandFresh(Object issuerToken, VerifiedOwnedFilesProof proof)
        {
            if (!VerifiedOwnedFilesAuthority.IsIssuerToken(issuerToken) || proof == null
                || Object.ReferenceEquals(signedProof, proof) || !proofFingerprint.Matches(proof))
                throw new SecurityException("The owned-files proof is stale or changed.");
        }
    }

    /// <summary>
    /// Issues file-cleanup capabilities. It validates the classification, reads the proof by
    /// service name through the injected reader, and checks that proof both for internal
    /// consistency and against the classification's record.
    /// </summary>
    internal sealed class VerifiedOwnedFilesAuthority
    {
        private static readonly object IssuerToken = new object();
        private readonly IServiceOwnedFilesProofReader reader;

        internal VerifiedOwnedFilesAuthority(IServiceOwnedFilesProofReader reader)
        {
            if (reader == null) throw new ArgumentNullException("reader");
            this.reader = reader;
        }

        internal static Boolean IsIssuerToken(Object candidate)
        {
            return Object.ReferenceEquals(IssuerToken, candidate);
        }

        /// <summary>
        /// Order matters: the classification is vetted before the reader is called, and the proof
        /// is validated before a capability exists.
        /// </summary>
        internal VerifiedOwnedFilesCapability VerifyOwnedFiles(ServiceClassification classification)
        {
            DemandAllowedClassification(classification);
            VerifiedOwnedFilesProof proof = reader.ReadOwnedFilesProof(classification.Record.ServiceName);
            DemandTrustedProof(proof, classification.Record);
            return new VerifiedOwnedFilesCapability(IssuerToken, classification, proof);
        }

        internal void DemandFreshService(VerifiedOwnedFilesCapability capability,
            ServiceClassification classification, ServiceDiscoveryRecord freshRecord)
        {
            if (capability == null)
                throw new SecurityException("A verified owned-files capability is required.");
            capability.DemandFreshService(IssuerToken, classification, freshRecord);
        }

        /// <summary>
        /// Re-reads the proof by the capability's service name and validates it alone, since no
        /// record is passed. The capability then checks that it equals the signed proof. The
        /// validated fresh proof is returned to the caller.
        /// </summary>
        internal VerifiedOwnedFilesProof DemandFresh(VerifiedOwnedFilesCapability capability)
        {
            if (capability == null)
                throw new SecurityException("A verified owned-files capability is required.");
            VerifiedOwnedFilesProof proof = reader.ReadOwnedFilesProof(capability.ServiceName);
            DemandTrustedProof(proof, null);
            capability.DemandFresh(IssuerToken, proof);
            return proof;
        }

        /// <summary>
        /// Cleanup is allowed only for an existing service whose file exists, with cleanup-grade
        /// binary evidence, stopped with process id 0, and a disposition of CurrentNeedsStart,
        /// CurrentNeedsUpdate or VerifiedLegacy.
        /// </summary>
        private static void DemandAllowedClassification(ServiceClassification classification)
        {
            if (classification == null || classification.Record == null
                || !classification.Record.Exists || !classification.Record.FileExists
                || !HasCleanupBinaryEvidence(classification)
                || classification.Record.State != ServiceDiscoveryState.Stopped
                || classification.Record.ProcessId != 0 || !IsCleanupDisposition(classification))
                throw new SecurityException("The service classification cannot authorize file cleanup.");
        }

        /// <summary>
        /// A VerifiedLegacy classification qualifies only with a FullFilesCleanup-scope capability
        /// and VerifiedLegacy evidence, so a registration-only legacy record with Untrusted
        /// evidence fails. Every other disposition must have no legacy capability and
        /// VerifiedCurrent evidence.
        /// </summary>
        internal static Boolean HasCleanupBinaryEvidence(ServiceClassification classification)
        {
            if (classification == null || classification.Record == null) return false;
            if (classification.Disposition == ServiceDisposition.VerifiedLegacy)
            {
                return classification.LegacyRemovalCapability != null
                    && classification.LegacyRemovalCapability.Scope
                        == VerifiedLegacyCapabilityScope.FullFilesCleanup
                    && classification.Record.BinaryEvidence == ServiceBinaryEvidence.VerifiedLegacy;
            }
            return classification.LegacyRemovalCapability == null
                && classification.Record.BinaryEvidence == ServiceBinaryEvidence.VerifiedCurrent;
        }

        private static Boolean IsCleanupDisposition(ServiceClassification classification)
        {
            return classification.Disposition == ServiceDisposition.CurrentNeedsStart
                || classification.Disposition == ServiceDisposition.CurrentNeedsUpdate
                || classification.Disposition == ServiceDisposition.VerifiedLegacy;
        }

        private static void DemandTrustedProof(VerifiedOwnedFilesProof proof,
            ServiceDiscoveryRecord classificationRecord)
        {
            // Every condition must hold: handle-bound trust, positive ownership version, canonical
            // ownership id, clean identity strings, and directory and file on the same volume but
            // with different identities. It also needs a lowercase hash, a canonical version,
            // verified ACLs, no reparse points on either, exactly one link to the file, a
            // consistent path pair, and agreement with the record.
            if (proof == null || proof.Trust != ServiceOwnedFilesProofTrust.VerifiedHandleBound
                || proof.OwnershipVersion <= 0 || !IsCanonicalOwnershipId(proof.OwnershipId)
                || !IsSafeIdentity(proof.DirectoryVolumeIdentity)
                || !IsSafeIdentity(proof.DirectoryIdentity)
                || !IsSafeIdentity(proof.FileVolumeIdentity) || !IsSafeIdentity(proof.FileIdentity)
                || !String.Equals(proof.DirectoryVolumeIdentity, proof.FileVolumeIdentity,
                    StringComparison.Ordinal)
                || String.Equals(proof.DirectoryIdentity, proof.FileIdentity,
                    StringComparison.Ordinal)
                || !IsLowerSha256(proof.Sha256) || !IsCanonicalVersion(proof.ProductVersion)
                || !proof.DirectoryAclVerified || !proof.FileAclVerified
                || !proof.DirectoryReparseFree || !proof.FileReparseFree
                || proof.FileLinkCount != 1
                || !HasCanonicalPathPair(proof.DirectoryPath, proof.ExecutablePath)
                || !MatchesClassification(proof, classificationRecord))
                throw new SecurityException("The owned-files proof is not trusted.");
        }

        private static Boolean MatchesClassification(VerifiedOwnedFilesProof proof,
            ServiceDiscoveryRecord classificationRecord)
        {
            if (classificationRecord == null) return true;
            return String.Equals(proof.ExecutablePath, classificationRecord.NormalizedExecutablePath,
                    StringComparison.OrdinalIgnoreCase)
                && String.Equals(proof.ProductVersion, classificationRecord.FileVersion,
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Accepts only a non-empty GUID in hyphenated "D" form that equals its own lowercase "D"
        /// rendering. Braced, unhyphenated or uppercase text fails the round-trip.
        /// </summary>
        private static Boolean IsCanonicalOwnershipId(String value)
        {
            Guid parsed;
            return value != null && Guid.TryParseExact(value, "D", out parsed)
                && parsed != Guid.Empty && String.Equals(value, parsed.ToString("D"),
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Rejects null, blank or whitespace-padded values, and values that ServiceBootstrapText
        /// flags as containing unsafe characters.
        /// </summary>
        private static Boolean IsSafeIdentity(String value)
        {
            return !String.IsNullOrWhiteSpace(value)
                && String.Equals(value, value.Trim(), StringComparison.Ordinal)
                && !ServiceBootstrapText.HasUnsafeCharacters(value);
        }

        /// <summary>
        /// Exactly 64 characters of 0-9 and a-f; any uppercase hex letter fails.
        /// </summary>
        private static Boolean IsLowerSha256(String value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (Char character in value)
            {
                if ((character < '0' || character > '9') && (character < 'a' || character > 'f'))
                    return false;
            }
            return true;
        }

        private static Boolean IsCanonicalVersion(String value)
        {
            Version parsed;
            return !String.IsNullOrEmpty(value) && Version.TryParse(value, out parsed)
                && String.Equals(value, parsed.ToString(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Both paths must normalize as absolute paths, and the normalized directory must be the
        /// executable's immediate parent. For example, C:\App with C:\App\svc.exe passes, but with
        /// C:\App\bin\svc.exe it fails.
        /// </summary>
        private static Boolean HasCanonicalPathPair(String directoryPath, String executablePath)
        {
            String directory;
            String executable;
            if (!ServiceCommandLine.TryNormalizeAbsolutePath(directoryPath, out directory)
                || !ServiceCommandLine.TryNormalizeAbsolutePath(executablePath, out executable))
                return false;
            String executableParent;
            try
            {
                executableParent = System.IO.Path.GetDirectoryName(executable);
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (System.IO.PathTooLongException)
            {
                return false;
            }
            return String.Equals(directory, executableParent, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A copy of every proof value taken at capability creation, so later re-reads can be compared
    /// even if the signed proof object is never consulted again.
    /// </summary>
    internal sealed class VerifiedOwnedFilesProofFingerprint
    {
        private readonly String ownershipId;
        private readonly Int64 ownershipVersion;
        private readonly String directoryPath;
        private readonly String executablePath;
        private readonly String directoryVolumeIdentity;
        private readonly String directoryIdentity;
        private readonly String fileVolumeIdentity;
        private readonly String fileIdentity;
        private readonly String sha256;
        private readonly String productVersion;
        private readonly Boolean directoryAclVerified;
        private readonly Boolean fileAclVerified;
        private readonly Boolean directoryReparseFree;
        private readonly Boolean fileReparseFree;
        private readonly UInt32 fileLinkCount;
        private readonly ServiceOwnedFilesProofTrust trust;

        internal VerifiedOwnedFilesProofFingerprint(VerifiedOwnedFilesProof proof)
        {
            if (proof == null) throw new ArgumentNullException("proof");
            ownershipId = proof.OwnershipId;
            ownershipVersion = proof.OwnershipVersion;
            directoryPath = proof.DirectoryPath;
            executablePath = proof.ExecutablePath;
            directoryVolumeIdentity = proof.DirectoryVolumeIdentity;
            directoryIdentity = proof.DirectoryIdentity;
            fileVolumeIdentity = proof.FileVolumeIdentity;
            fileIdentity = proof.FileIdentity;
            sha256 = proof.Sha256;
            productVersion = proof.ProductVersion;
            directoryAclVerified = proof.DirectoryAclVerified;
            fileAclVerified = proof.FileAclVerified;
            directoryReparseFree = proof.DirectoryReparseFree;
            fileReparseFree = proof.FileReparseFree;
            fileLinkCount = proof.FileLinkCount;
            trust = proof.Trust;
        }

        /// <summary>
        /// Paths compare case-insensitively and every other string compares ordinally. Flags,
        /// count, version and trust must be equal, and a null proof never matches.
        /// </summary>
        internal Boolean Matches(VerifiedOwnedFilesProof proof)
        {
            return proof != null
                && String.Equals(ownershipId, proof.OwnershipId, StringComparison.Ordinal)
                && ownershipVersion == proof.OwnershipVersion
                && String.Equals(directoryPath, proof.DirectoryPath,
                    StringComparison.OrdinalIgnoreCase)
                && String.Equals(executablePath, proof.ExecutablePath,
                    StringComparison.OrdinalIgnoreCase)
                && String.Equals(directoryVolumeIdentity, proof.DirectoryVolumeIdentity,
                    StringComparison.Ordinal)
                && String.Equals(directoryIdentity, proof.DirectoryIdentity,
                    StringComparison.Ordinal)
                && String.Equals(fileVolumeIdentity, proof.FileVolumeIdentity,
                    StringComparison.Ordinal)
                && String.Equals(fileIdentity, proof.FileIdentity, StringComparison.Ordinal)
                && String.Equals(sha256, proof.Sha256, StringComparison.Ordinal)
                && String.Equals(productVersion, proof.ProductVersion, StringComparison.Ordinal)
                && directoryAclVerified == proof.DirectoryAclVerified
                && fileAclVerified == proof.FileAclVerified
                && directoryReparseFree == proof.DirectoryReparseFree
                && fileReparseFree == proof.FileReparseFree
                && fileLinkCount == proof.FileLinkCount && trust == proof.Trust;
        }
    }
}
