/*
 * Gates service stops, exact-process terminations, deletions and owned-file removals behind
 * authorization objects tied to fresh service snapshots, and handles authenticated service
 * commands. The authorizer checks a classification, rereads an independent snapshot, compares
 * disposition and a record fingerprint, and issues an authorization stamped with its issuer token.
 * The executor later reads and classifies yet another snapshot, has the authorization demand
 * itself against it using the executor's demand token, and only then calls the mutation primitive.
 * ServiceCommandLine accepts only an absolute drive path followed by exactly " --service".
 * ServiceCommandHandler validates, authorizes, version-checks and admits a request, dispatches it
 * to a coordinator, merges worker diagnostics, and turns non-critical exceptions into failure
 * responses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.ServiceProcess;
using System.Threading;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Carries out a mutation only after re-reading the service and re-checking the caller's
    /// authorization against that new snapshot, so an authorization issued earlier cannot act on a
    /// service that has since changed. Each Execute method follows the same order: read, classify,
    /// demand, mutate.
    /// </summary>
    internal sealed class ServiceBootstrapAuthorizedMutationExecutor : IServiceBootstrapAuthorizedMutationExecutor
    {
        /// <summary>
        /// A private, process-wide object compared by reference; authorization types can call
        /// IsDemandToken to confirm that a DemandFresh call came from this executor, since no other
        /// code can obtain this instance.
        /// </summary>
        private static readonly object DemandToken = new object();
        private readonly ServiceClassifier classifier;
        private readonly IServiceBootstrapDiscoveryReader reader;
        private readonly VerifiedOwnedFilesAuthority filesAuthority;
        private readonly IServiceBootstrapMutationPrimitives primitives;

        internal ServiceBootstrapAuthorizedMutationExecutor(
            ServiceClassifier classifier,
            IServiceBootstrapDiscoveryReader reader,
            VerifiedOwnedFilesAuthority filesAuthority,
            IServiceBootstrapMutationPrimitives primitives)
        {
            // Every dependency is rejected when null here, so the Execute methods dereference them
            // without further checks.
            if (classifier == null)
            {
                throw new ArgumentNullException("classifier");
            }
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            if (filesAuthority == null)
            {
                throw new ArgumentNullException("filesAuthority");
            }
            if (primitives == null)
            {
                throw new ArgumentNullException("primitives");
            }
            this.classifier = classifier;
            this.reader = reader;
            this.filesAuthority = filesAuthority;
            this.primitives = primitives;
        }

        /// <summary>
        /// Reference comparison. It is true only for the exact static instance and false for null
        /// or for any other object, even one of the same type.
        /// </summary>
        internal static bool IsDemandToken(object candidate)
        {
            return DemandToken == candidate;
        }

        /// <summary>
        /// A null authorization raises SecurityException rather than ArgumentNullException, the
        /// same exception type as every other refusal on this path. The stop primitive runs only if
        /// reading, classifying and DemandFresh all return without throwing.
        /// </summary>
        public void ExecuteStop(ServiceStopAuthorization authorization)
        {
            if (authorization == null) { throw new SecurityException("A service stop authorization is required."); }
            ServiceDiscoveryRecord record = ReadFresh(authorization.ServiceName);
            ServiceClassification classification = classifier.Classify(record);
            // The record and classification passed here come from this call's read, not from the
            // snapshot the authorization was issued for, so any checks DemandFresh applies judge
            // the service as it is now.
            authorization.DemandFresh(DemandToken, classification, record);
            primitives.StopFresh(record);
        }

        /// <summary>
        /// Same read, classify and demand sequence as ExecuteStop, ending in termination of the
        /// exact process recorded in the fresh snapshot.
        /// </summary>
        public void ExecuteTerminateExactProcess(ExactProcessTerminationAuthorization authorization)
        {
            if (authorization == null) { throw new SecurityException("An exact-process authorization is required."); }
            ServiceDiscoveryRecord record = ReadFresh(authorization.ServiceName);
            ServiceClassification classification = classifier.Classify(record);
            authorization.DemandFresh(DemandToken, classification, record);
            primitives.TerminateExactProcessFresh(record);
        }

        /// <summary>
        /// Same sequence, ending in deletion of a verified legacy service described by the fresh
        /// record.
        /// </summary>
        public void ExecuteDeleteVerifiedLegacy(VerifiedLegacyDeletionAuthorization authorization)
        {
            if (authorization == null) { throw new SecurityException("A legacy deletion authorization is required."); }
            ServiceDiscoveryRecord record = ReadFresh(authorization.ServiceName);
            ServiceClassification classification = classifier.Classify(record);
            authorization.DemandFresh(DemandToken, classification, record);
            primitives.DeleteVerifiedLegacyFresh(record);
        }

        /// <summary>
        /// Same sequence for a verified service deletion authorization.
        /// </summary>
        public void ExecuteDeleteVerifiedService(VerifiedServiceDeletionAuthorization authorization)
        {
            if (authorization == null) { throw new SecurityException("A verified service deletion authorization is required."); }
            ServiceDiscoveryRecord record = ReadFresh(authorization.ServiceName);
            ServiceClassification classification = classifier.Classify(record);
            authorization.DemandFresh(DemandToken, classification, record);
            primitives.DeleteVerifiedServiceFresh(record);
        }

        /// <summary>
        /// Owned-file removal uses two demands in order. The capability is first checked against
        /// the freshly classified service, and only then exchanged for a proof. The primitive
        /// receives only that proof, not the service record.
        /// </summary>
        public void ExecuteRemoveOwnedFiles(VerifiedOwnedFilesCapability capability)
        {
            if (capability == null) { throw new SecurityException("A verified owned-files capability is required."); }
            ServiceDiscoveryRecord record = ReadFresh(capability.ServiceName);
            ServiceClassification classification = classifier.Classify(record);
            filesAuthority.DemandFreshService(capability, classification, record);
            VerifiedOwnedFilesProof proof = filesAuthority.DemandFresh(capability);
            primitives.RemoveOwnedFilesFresh(proof);
        }

        /// <summary>
        /// The name is resolved against the known-service list before the reader is called, so an
        /// unknown name throws without any read. A null snapshot from the reader also throws, which
        /// keeps every caller off a null record.
        /// </summary>
        private ServiceDiscoveryRecord ReadFresh(string serviceName)
        {
            KnownServiceIdentity identity = ResolveIdentity(serviceName);
            ServiceDiscoveryRecord record = reader.ReadKnownService(identity);
            if (record == null) { throw new SecurityException("A fresh service snapshot is required."); }
            return record;
        }

        /// <summary>
        /// Linear scan of the known services with an ordinal, case-insensitive comparison, so
        /// "usbguard" and "UsbGuard" resolve to the same identity. The first match is returned;
        /// with no match it throws SecurityException.
        /// </summary>
        private static KnownServiceIdentity ResolveIdentity(string serviceName)
        {
            foreach (KnownServiceIdentity identity in ProductIdentity.GetKnownServices())
            {
                if (string.Equals(identity.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase))
                {
                    return identity;
                }
            }
            throw new SecurityException("The service identity is not known.");
        }
    }

    /// <summary>
    /// Issues authorization objects. Each Authorize method demands an acceptable disposition on the
    /// caller's classification, rereads the service independently, reclassifies it, compares the
    /// two, and applies state rules such as running for termination or stopped for deletion before
    /// building the authorization.
    /// </summary>
    internal sealed class ServiceBootstrapMutationAuthorizer
    {
        private readonly ServiceClassifier classifier;
        private readonly IServiceBootstrapDiscoveryReader reader;
        /// <summary>
        /// When true, the NameConflict disposition is also accepted for stop, termination and
        /// deletion. When false, NameConflict is always refused.
        /// </summary>
        private readonly bool authoritativeTakeover;
        /// <summary>
        /// Passed to every authorization constructor. IsIssuerToken lets those types confirm by
        /// reference that they were built here.
        /// </summary>
        private static readonly object IssuerToken = new object();

        /// <summary>
        /// Defaults authoritativeTakeover to false, so this constructor never authorizes acting on
        /// a NameConflict service.
        /// </summary>
        internal ServiceBootstrapMutationAuthorizer(ServiceClassifier classifier, IServiceBootstrapDiscoveryReader reader)
            : this(classifier, reader, false)
        {
        }

        internal ServiceBootstrapMutationAuthorizer(ServiceClassifier classifier, IServiceBootstrapDiscoveryReader reader, bool authoritativeTakeover)
        {
            if (classifier == null)
            {
                throw new ArgumentNullException("classifier");
            }
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            this.classifier = classifier;
            this.reader = reader;
            this.authoritativeTakeover = authoritativeTakeover;
        }

        internal static bool IsIssuerToken(object candidate)
        {
            return IssuerToken == candidate;
        }

        /// <summary>
        /// The disposition is demanded on both the caller's classification and the fresh one, and
        /// they must be equal. The full fingerprint must also match, including state and process
        /// id. For example, PID 1234 at classification and 1240 now (a restart) is refused.
        /// </summary>
        internal ServiceStopAuthorization AuthorizeStop(ServiceClassification classification)
        {
            DemandStopDisposition(classification);
            KnownServiceIdentity identity = ResolveIdentity(classification.Record.ServiceName);
            // ReadFresh refuses a snapshot that is the same object as the original, so the
            // comparison below always sees two separate reads.
            ServiceDiscoveryRecord fresh = ReadFresh(identity, classification.Record);
            ServiceClassification freshClassification = classifier.Classify(fresh);
            DemandStopDisposition(freshClassification);
            if (freshClassification.Disposition != classification.Disposition ||
                !new ServiceRecordFingerprint(classification.Record).Matches(fresh))
            {
                throw new SecurityException("The service changed before stop authorization.");
            }
            // The authorization carries the fresh record, so later checks compare against this
            // read rather than the caller's original snapshot.
            return new ServiceStopAuthorization(IssuerToken, classification.AuthorizationId, fresh);
        }

        /// <summary>
        /// Legacy-only overload with a capability supplied by the caller. Instead of a fingerprint
        /// comparison, it relies on DemandExactCapability against the fresh record, after both the
        /// old and the fresh classification pass DemandVerifiedLegacy.
        /// </summary>
        internal ExactProcessTerminationAuthorization AuthorizeTerminateExactProcess(ServiceClassification classification, VerifiedLegacyServiceCapability capability)
        {
            DemandVerifiedLegacy(classification);
            KnownServiceIdentity identity = ResolveIdentity(classification.Record.ServiceName);
            ServiceDiscoveryRecord fresh = ReadFresh(identity, classification.Record);
            DemandVerifiedLegacy(classifier.Classify(fresh));
            classification.DemandExactCapability(capability, fresh);
            // A running process means a positive PID and any state other than Stopped. PID 0, a
            // negative PID, or a Stopped state all refuse termination.
            if (fresh.ProcessId <= 0 || fresh.State == ServiceDiscoveryState.Stopped)
            {
                throw new SecurityException("The verified legacy process is not running.");
            }
            return new ExactProcessTerminationAuthorization(IssuerToken, classification.AuthorizationId, ServiceDisposition.VerifiedLegacy, fresh);
        }

        /// <summary>
        /// General overload. It accepts CurrentNeedsUpdate, CurrentOrphaned and VerifiedLegacy,
        /// plus NameConflict under takeover. For legacy services it uses the classification's own
        /// removal capability instead of one from the caller.
        /// </summary>
        internal ExactProcessTerminationAuthorization AuthorizeTerminateExactProcess(ServiceClassification classification)
        {
            DemandTerminationDisposition(classification);
            KnownServiceIdentity identity = ResolveIdentity(classification.Record.ServiceName);
            ServiceDiscoveryRecord fresh = ReadFresh(identity, classification.Record);
            ServiceClassification freshClassification = classifier.Classify(fresh);
            // Disposition equality and the full fingerprint (state and PID included) are checked
            // before the fresh disposition is demanded, so a changed service is reported as
            // changed rather than as a disposition refusal.
            if (freshClassification.Disposition != classification.Disposition ||
                !new ServiceRecordFingerprint(classification.Record).Matches(fresh))
            {
                throw new SecurityException("The service changed before termination authorization.");
            }
            DemandTerminationDisposition(freshClassification);
            // Only VerifiedLegacy carries a capability, as DemandTerminationDisposition enforces,
            // so only that case checks it against the fresh record.
            if (classification.Disposition == ServiceDisposition.VerifiedLegacy)
            {
                classification.DemandExactCapability(classification.LegacyRemovalCapability, fresh);
            }
            if (fresh.ProcessId <= 0 || fresh.State == ServiceDiscoveryState.Stopped)
            {
                throw new SecurityException("The verified service process is not running.");
            }
            return new ExactProcessTerminationAuthorization(
                IssuerToken,
                classification.AuthorizationId,
                classification.Disposition,
                fresh);
        }

        /// <summary>
        /// Legacy deletion with a caller-supplied capability. It uses DemandStableCapability rather
        /// than the exact variant, which fits a record that has moved from running to stopped since
        /// classification.
        /// </summary>
        internal VerifiedLegacyDeletionAuthorization AuthorizeDeleteVerifiedLegacy(ServiceClassification classification, VerifiedLegacyServiceCapability capability)
        {
            DemandVerifiedLegacy(classification);
            KnownServiceIdentity identity = ResolveIdentity(classification.Record.ServiceName);
            ServiceDiscoveryRecord fresh = ReadFresh(identity, classification.Record);
            DemandVerifiedLegacy(classifier.Classify(fresh));
            classification.DemandStableCapability(capability, fresh);
            // Both conditions are required. A record showing Stopped but a nonzero PID, or PID 0
            // with a non-Stopped state, is refused.
            if (fresh.State != ServiceDiscoveryState.Stopped || fresh.ProcessId != 0)
            {
                throw new SecurityException("The verified legacy service must be stopped before deletion.");
            }
            return new VerifiedLegacyDeletionAuthorization(IssuerToken, classification.AuthorizationId, fresh);
        }

        /// <summary>
        /// Accepts the same dispositions as termination. It compares only stable identity, so state
        /// and PID may differ from the original classification. A service classified while running
        /// and stopped since then can still be authorized, provided the fresh read shows Stopped
        /// with PID 0.
        /// </summary>
        internal VerifiedServiceDeletionAuthorization AuthorizeDeleteVerifiedService(ServiceClassification classification)
        {
            DemandDeletionDisposition(classification);
            KnownServiceIdentity identity = ResolveIdentity(classification.Record.ServiceName);
            ServiceDiscoveryRecord fresh = ReadFresh(identity, classification.Record);
            ServiceClassification freshClassification = classifier.Classify(fresh);
            // MatchesStableIdentity still requires the same file version, path and binary
            // evidence, so a replaced executable refuses deletion.
            if (freshClassification.Disposition != classification.Disposition || !new ServiceRecordFingerprint(classification.Record).MatchesStableIdentity(fresh))
            {
                throw new SecurityException("The service changed before deletion authorization.");
            }
            DemandDeletionDisposition(freshClassification);
            if (classification.Disposition == ServiceDisposition.VerifiedLegacy)
            {
                classification.DemandStableCapability(classification.LegacyRemovalCapability, fresh);
            }
            if (fresh.State != ServiceDiscoveryState.Stopped || fresh.ProcessId != 0)
            {
                throw new SecurityException("The verified service must be stopped before deletion.");
            }
            return new VerifiedServiceDeletionAuthorization(
                IssuerToken,
                classification.AuthorizationId,
                classification.Disposition,
                fresh);
        }

        /// <summary>
        /// Rejecting a reference-equal record prevents a reader that returns a cached object from
        /// passing as a fresh read. A null record is also refused.
        /// </summary>
        private ServiceDiscoveryRecord ReadFresh(KnownServiceIdentity identity, ServiceDiscoveryRecord originalRecord)
        {
            ServiceDiscoveryRecord record = reader.ReadKnownService(identity);
            if (record == null || object.ReferenceEquals(originalRecord, record))
            {
                throw new SecurityException("An independent fresh service snapshot is required.");
            }
            return record;
        }

        private static KnownServiceIdentity ResolveIdentity(string serviceName)
        {
            foreach (KnownServiceIdentity identity in ProductIdentity.GetKnownServices())
            {
                if (string.Equals(identity.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase))
                {
                    return identity;
                }
            }
            throw new SecurityException("The service identity is not known.");
        }

        /// <summary>
        /// A null classification throws. Stop is allowed for the six current and legacy
        /// dispositions listed, and for NameConflict only when takeover is enabled. Any other
        /// disposition throws.
        /// </summary>
        private void DemandStopDisposition(ServiceClassification classification)
        {
            if (classification == null || (
                classification.Disposition != ServiceDisposition.HealthyCurrent &&
                classification.Disposition != ServiceDisposition.CurrentNeedsStart &&
                classification.Disposition != ServiceDisposition.CurrentPending &&
                classification.Disposition != ServiceDisposition.CurrentNeedsUpdate &&
                classification.Disposition != ServiceDisposition.CurrentOrphaned &&
                classification.Disposition != ServiceDisposition.VerifiedLegacy &&
                (!authoritativeTakeover || classification.Disposition != ServiceDisposition.NameConflict)))
            {
                throw new SecurityException("The service classification does not authorize a stop.");
            }
        }

        /// <summary>
        /// Requires the VerifiedLegacy disposition together with a non-null removal capability. A
        /// legacy classification without a capability is refused.
        /// </summary>
        private static void DemandVerifiedLegacy(ServiceClassification classification)
        {
            if (classification == null || classification.Disposition != ServiceDisposition.VerifiedLegacy || classification.LegacyRemovalCapability == null)
            {
                throw new SecurityException("A verified legacy service classification is required.");
            }
        }

        /// <summary>
        /// HealthyCurrent, CurrentNeedsStart and CurrentPending are absent, so those services can
        /// be stopped but never terminated or deleted by this authorizer.
        /// </summary>
        internal static bool IsTerminationDisposition(ServiceDisposition disposition)
        {
            return disposition == ServiceDisposition.CurrentNeedsUpdate ||
                disposition == ServiceDisposition.CurrentOrphaned ||
                disposition == ServiceDisposition.VerifiedLegacy;
        }

        /// <summary>
        /// The deletion set is the same as the termination set.
        /// </summary>
        internal static bool IsDeletionDisposition(ServiceDisposition disposition)
        {
            return IsTerminationDisposition(disposition);
        }

        /// <summary>
        /// Besides the disposition set, the capability must pair with the disposition:
        /// VerifiedLegacy must carry a removal capability, and every other disposition must carry
        /// none. For example, CurrentOrphaned with a capability attached throws. A classification
        /// with a null Record is refused.
        /// </summary>
        private void DemandTerminationDisposition(ServiceClassification classification)
        {
            if (classification == null || classification.Record == null ||
                (!IsTerminationDisposition(classification.Disposition) && (!authoritativeTakeover || classification.Disposition != ServiceDisposition.NameConflict)) ||
                ((classification.Disposition == ServiceDisposition.VerifiedLegacy && classification.LegacyRemovalCapability == null) ||
                 (classification.Disposition != ServiceDisposition.VerifiedLegacy && classification.LegacyRemovalCapability != null)))
            {
                throw new SecurityException("The service classification cannot authorize termination.");
            }
        }

        /// <summary>
        /// Checks the deletion set first, then reuses the termination demand, which adds the Record
        /// and capability-pairing checks. As a result, deletion is never looser than termination.
        /// </summary>
        private void DemandDeletionDisposition(ServiceClassification classification)
        {
            if (classification == null ||
                (!IsDeletionDisposition(classification.Disposition) && (!authoritativeTakeover || classification.Disposition != ServiceDisposition.NameConflict)))
            {
                throw new SecurityException("The service classification cannot authorize deletion.");
            }
            DemandTerminationDisposition(classification);
        }
    }

    /// <summary>
    /// Captures a record's fields at construction so that a later record can be compared against
    /// them at three levels: full match, stable identity, or registration only.
    /// </summary>
    internal sealed class ServiceRecordFingerprint
    {
        private readonly bool exists;
        private readonly string serviceName;
        private readonly string displayName;
        private readonly DiscoveredServiceType serviceType;
        private readonly ServiceStartMode startMode;
        private readonly string accountName;
        private readonly string rawCommandLine;
        private readonly string normalizedExecutablePath;
        private readonly string[] arguments;
        private readonly ServiceDiscoveryState state;
        private readonly int processId;
        private readonly string fileVersion;
        private readonly bool fileExists;
        private readonly ServicePathEvidence pathEvidence;
        private readonly ServiceBinaryEvidence binaryEvidence;

        /// <summary>
        /// Reads every field once from the given record. Later comparisons use these captured
        /// values even if the source record object changes afterwards.
        /// </summary>
        internal ServiceRecordFingerprint(ServiceDiscoveryRecord record)
        {
            if (record == null)
            {
                throw new ArgumentNullException("record");
            }
            exists = record.Exists;
            serviceName = record.ServiceName;
            displayName = record.DisplayName;
            serviceType = record.ServiceType;
            startMode = record.StartMode;
            accountName = record.AccountName;
            rawCommandLine = record.RawCommandLine;
            normalizedExecutablePath = record.NormalizedExecutablePath;
            arguments = record.Arguments;
            state = record.State;
            processId = record.ProcessId;
            fileVersion = record.FileVersion;
            fileExists = record.FileExists;
            pathEvidence = record.PathEvidence;
            binaryEvidence = record.BinaryEvidence;
        }

        /// <summary>
        /// Stable identity plus the same state and process id. Used where the service must not have
        /// started, stopped or restarted in between.
        /// </summary>
        internal bool Matches(ServiceDiscoveryRecord record)
        {
            return MatchesStableIdentity(record) && state == record.State && processId == record.ProcessId;
        }

        /// <summary>
        /// Returns false for a null record. Service name, account and executable path compare
        /// ordinal and case-insensitive. Display name, raw command line and file version compare
        /// ordinal and exact. Enums, the flags and the evidence values must be equal. State and PID
        /// are not compared.
        /// </summary>
        internal bool MatchesStableIdentity(ServiceDiscoveryRecord record)
        {
            if (record == null || exists != record.Exists ||
                !string.Equals(serviceName, record.ServiceName, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(displayName, record.DisplayName, StringComparison.Ordinal) ||
                serviceType != record.ServiceType || startMode != record.StartMode ||
                !string.Equals(accountName, record.AccountName, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(rawCommandLine, record.RawCommandLine, StringComparison.Ordinal) ||
                !string.Equals(normalizedExecutablePath, record.NormalizedExecutablePath, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(fileVersion, record.FileVersion, StringComparison.Ordinal) ||
                fileExists != record.FileExists || pathEvidence != record.PathEvidence ||
                binaryEvidence != record.BinaryEvidence)
            {
                return false;
            }
            // Arguments compare by length first, then element by element with ordinal comparison.
            // For example, ["--service"] against ["--service","-x"] fails on length alone.
            string[] values = record.Arguments;
            if (arguments.Length != values.Length)
            {
                return false;
            }
            for (int index = 0; index < arguments.Length; index++)
            {
                if (!string.Equals(arguments[index], values[index], StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        // Stable owner identity intentionally omits observed runtime facts:
        // service state, process id, file version and binary evidence.
        internal bool MatchesServiceRegistration(ServiceDiscoveryRecord record)
        {
            // Requires record.Exists to be true instead of comparing it with the captured flag.
            // FileExists and path evidence are not compared either, so only the registration
            // fields and the arguments decide the result.
            if (record == null || !record.Exists ||
                !string.Equals(serviceName, record.ServiceName, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(displayName, record.DisplayName, StringComparison.Ordinal) ||
                serviceType != record.ServiceType || startMode != record.StartMode ||
                !string.Equals(accountName, record.AccountName, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(rawCommandLine, record.RawCommandLine, StringComparison.Ordinal) ||
                !string.Equals(
                    normalizedExecutablePath,
                    record.NormalizedExecutablePath,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // The same ordinal, position-by-position argument comparison as MatchesStableIdentity.
            string[] values = record.Arguments;
            if (arguments.Length != values.Length)
            {
                return false;
            }
            for (int index = 0; index < arguments.Length; index++)
            {
                if (!string.Equals(arguments[index], values[index], StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Parses a service command line into an executable path and its arguments, accepting one exact
    /// shape only.
    /// </summary>
    internal static class ServiceCommandLine
    {
        /// <summary>
        /// Rejects null or empty input, any leading or trailing whitespace, and any '%', so no
        /// environment-variable form can pass. Example: "\"C:\\App\\g.exe\" --service" yields path
        /// C:\App\g.exe and the arguments ["--service"]. Both out values are null whenever it
        /// returns false.
        /// </summary>
        internal static bool TryParse(string rawCommandLine, out string normalizedExecutablePath, out string[] arguments)
        {
            normalizedExecutablePath = null;
            arguments = null;
            if (string.IsNullOrEmpty(rawCommandLine) ||
                !string.Equals(rawCommandLine, rawCommandLine.Trim(), StringComparison.Ordinal) ||
                rawCommandLine.IndexOf('%') >= 0)
            {
                return false;
            }
            string executableText;
            string suffix;
            if (rawCommandLine[0] == '"')
            {
                int closingQuote = rawCommandLine.IndexOf('"', 1);
                // closingQuote of -1 (no closing quote) or 1 (empty quotes) fails. A closing quote
                // as the last character fails too, since the required suffix would be missing.
                if (closingQuote <= 1 || closingQuote + 1 >= rawCommandLine.Length)
                {
                    return false;
                }
                executableText = rawCommandLine.Substring(1, closingQuote - 1);
                suffix = rawCommandLine.Substring(closingQuote + 1);
            }
            else
            {
                // Unquoted paths split at the first space. C:\Program Files\a.exe --service leaves
                // the suffix " Files\a.exe --service", which fails the exact-suffix check below,
                // so a path with spaces is accepted only in quoted form.
                int separator = rawCommandLine.IndexOf(' ');
                if (separator <= 0)
                {
                    return false;
                }
                executableText = rawCommandLine.Substring(0, separator);
                suffix = rawCommandLine.Substring(separator);
            }
            // The suffix must be exactly one space followed by --service. The path must contain no
            // quote, must pass absolute-path validation, and must already equal its normalized
            // form apart from letter case.
            if (!string.Equals(suffix, " --service", StringComparison.Ordinal) ||
                executableText.IndexOf('"') >= 0 ||
                !TryNormalizeAbsolutePath(executableText, out normalizedExecutablePath) ||
                !string.Equals(executableText, normalizedExecutablePath, StringComparison.OrdinalIgnoreCase))
            {
                normalizedExecutablePath = null;
                return false;
            }
            // A successful parse always yields this single-element array; no other arguments are
            // ever accepted.
            arguments = new string[] { "--service" };
            return true;
        }

        /// <summary>
        /// Accepts only drive-letter absolute paths of at least four characters, such as "C:\a". It
        /// rejects forward slashes, '%', quotes, any colon after the drive letter, and control or
        /// format characters. The search from index 2 skips the drive colon at index 1.
        /// </summary>
        internal static bool TryNormalizeAbsolutePath(string path, out string normalizedPath)
        {
            normalizedPath = null;
            if (string.IsNullOrEmpty(path) || path.Length < 4 ||
                !IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\' ||
                path.IndexOf('/') >= 0 || path.IndexOf('%') >= 0 || path.IndexOf('"') >= 0 || path.IndexOf(':', 2) >= 0 ||
                ServiceBootstrapText.HasUnsafeCharacters(path))
            {
                return false;
            }
            try
            {
                // Exceptions from GetFullPath for malformed or overlong paths are turned into a
                // false result instead of being thrown to the caller.
                normalizedPath = Path.GetFullPath(path);
            }
            catch (ArgumentException) { normalizedPath = null; return false; }
            catch (NotSupportedException) { normalizedPath = null; return false; }
            catch (PathTooLongException) { normalizedPath = null; return false; }
            catch (SecurityException) { normalizedPath = null; return false; }
            // The input must already be in full form. For example, "C:\x\.\y.exe" becomes
            // "C:\x\y.exe" and is refused, while "c:\X\y.exe" matching "C:\X\y.exe" passes because
            // the comparison ignores case.
            return string.Equals(path, normalizedPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only ASCII A–Z or a–z qualify as a drive letter, not other Unicode letters.
        /// </summary>
        private static bool IsAsciiLetter(char value)
        {
            return (value >= 'A' && value <= 'Z') || (value >= 'a' && value <= 'z');
        }
    }

    /// <summary>
    /// Shared text rules for service discovery values and paths.
    /// </summary>
    internal static class ServiceBootstrapText
    {
        /// <summary>
        /// Returns the value unchanged. It throws ArgumentException when the value is null, empty,
        /// whitespace-only, carries leading or trailing whitespace, or contains unsafe characters.
        /// </summary>
        internal static string Require(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value) ||
                !string.Equals(value, value.Trim(), StringComparison.Ordinal) ||
                HasUnsafeCharacters(value))
            {
                throw new ArgumentException("A valid service discovery value is required.", parameterName);
            }
            return value;
        }

        /// <summary>
        /// Null is treated as unsafe. The loop walks code points, rejecting unpaired surrogates and
        /// any Control, Format, LineSeparator or ParagraphSeparator character. For example, "a\tb"
        /// is rejected because a tab is Control, and U+200B is rejected as Format.
        /// </summary>
        internal static bool HasUnsafeCharacters(string value)
        {
            if (value == null)
            {
                return true;
            }
            for (int index = 0; index < value.Length; index++)
            {
                char first = value[index];
                UnicodeCategory category;
                if (char.IsHighSurrogate(first))
                {
                    if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1]))
                    {
                        return true;
                    }
                    // A valid pair is classified as one code point, and the index then skips the
                    // low surrogate so it is not seen on its own.
                    category = CharUnicodeInfo.GetUnicodeCategory(value, index);
                    index = index + 1;
                }
                else if (char.IsLowSurrogate(first))
                {
                    return true;
                }
                else
                {
                    category = CharUnicodeInfo.GetUnicodeCategory(value, index);
                }
                if (category == UnicodeCategory.Control ||
                    category == UnicodeCategory.Format ||
                    category == UnicodeCategory.LineSeparator ||
                    category == UnicodeCategory.ParagraphSeparator)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Runs one validated pipe request against the protection coordinators and always returns a
    /// response, except for critical exceptions.
    /// </summary>
    internal sealed class ServiceCommandHandler
    {
        private readonly IProtectionModeCoordinator coordinator;
        private readonly string productVersion;
        /// <summary>
        /// Optional. When it is present it admits commands through leases, and it is also probed by
        /// type for diagnostics, pause control and intent-reload control. When it is null, commands
        /// run without admission and the pause and reload commands fail.
        /// </summary>
        private readonly IServiceCommandAdmissionGate admissionGate;
        private readonly IDeviceApprovalCoordinator approvalCoordinator;

        /// <summary>
        /// The shorter constructors pass null for the admission gate and the approval coordinator.
        /// </summary>
        internal ServiceCommandHandler(IProtectionModeCoordinator coordinator, string productVersion)
            : this(coordinator, productVersion, null)
        {
        }

        internal ServiceCommandHandler(IProtectionModeCoordinator coordinator, string productVersion, IServiceCommandAdmissionGate admissionGate)
            : this(coordinator, productVersion, admissionGate, null)
        {
        }

        internal ServiceCommandHandler(IProtectionModeCoordinator coordinator, string productVersion, IServiceCommandAdmissionGate admissionGate, IDeviceApprovalCoordinator approvalCoordinator)
        {
            if (coordinator == null) { throw new ArgumentNullException("coordinator"); }
            // The product version must pass the validator's safe-text check with a limit of 128,
            // because it is later compared ordinally with each request's version.
            if (!ServiceCommandValidator.IsSafeText(productVersion, 128, false))
            {
                throw new ArgumentException("Product version is invalid.", "productVersion");
            }
            this.coordinator = coordinator;
            this.productVersion = productVersion;
            this.admissionGate = admissionGate;
            this.approvalCoordinator = approvalCoordinator;
        }

        /// <summary>
        /// Checks run in a fixed order: structural validation, then administrator authorization,
        /// then product version, then admission. The request ID is taken first so that even an
        /// invalid request gets a canonical ID or a new GUID in its failure response.
        /// </summary>
        internal ServiceCommandResponse Handle(ServiceCommandRequest request, bool authenticatedLocalAdministrator)
        {
            string requestId = SafeRequestId(request);
            // Validation comes before the administrator check, so a malformed request from any
            // client gets the protocol error rather than the authorization error.
            if (ServiceCommandValidator.GetError(request) != null)
            {
                return Failure(requestId, "USB-PROTOCOL-INVALID", "validate-request", "service-command", "The service request is invalid.", false);
            }
            if (!authenticatedLocalAdministrator)
            {
                return Failure(requestId, "USB-CLIENT-UNAUTHORIZED", "authorize-client", "named-pipe", "A local administrator is required.", false);
            }
            // Only Ping, GetStatus, PrepareUninstall and PrepareUpdate may run with a different
            // product version. Every other command must match exactly (ordinal).
            if (!string.Equals(request.ProductVersion, productVersion, StringComparison.Ordinal) &&
                !AllowsCrossProductVersion(request.Command))
            {
                return Failure(requestId, "USB-SERVICE-VERSION-MISMATCH", "validate-product-version", "service-version", "The service product version is incompatible.", false);
            }
            IServiceCommandExecutionLease lease = null;
            try
            {
                // Pause and intent-reload commands take no lease, so the gate's admission decision
                // never blocks them.
                if (admissionGate != null && !IsProtectionPauseCommand(request.Command) && !IsProtectionIntentReloadCommand(request.Command))
                {
                    lease = admissionGate.TryBeginCommand(request.Command);
                    // A null or non-admitted lease gives a failure marked recoverable, telling the
                    // client it can retry once the lifecycle operation ends.
                    if (lease == null || !lease.Admitted)
                    {
                        if (lease != null) { lease.Dispose(); }
                        return Failure(requestId, "USB-SERVICE-DRAINING", "admit-command", "service-worker", "The service is completing a lifecycle operation.", true);
                    }
                }
                DevicePolicyStatus status;
                // Stays None for every command except the two lifecycle preparations, which set it
                // through ExecuteLifecycle.
                ServiceLifecycleCommandOutcome lifecycleOutcome = ServiceLifecycleCommandOutcome.None;
                switch (request.Command)
                {
                    case ServiceCommandKind.Ping:
                    case ServiceCommandKind.GetStatus:
                        status = coordinator.Inspect();
                        break;
                    case ServiceCommandKind.SwitchMode:
                        status = coordinator.SwitchMode(request.TargetMode, request.ExpectedConfigurationVersion);
                        break;
                    case ServiceCommandKind.AddAllowedDevice:
                        status = coordinator.AddAllowedDevice(request.DeviceKey, request.ExpectedConfigurationVersion);
                        break;
                    case ServiceCommandKind.RemoveAllowedDevice:
                        status = coordinator.RemoveAllowedDevice(request.DeviceKey, request.ExpectedConfigurationVersion);
                        break;
                    case ServiceCommandKind.Recover:
                        status = coordinator.Recover(request.ExpectedConfigurationVersion);
                        break;
                    case ServiceCommandKind.PrepareUninstall:
                        status = ExecuteLifecycle(request, out lifecycleOutcome);
                        break;
                    case ServiceCommandKind.PrepareUpdate:
                        status = ExecuteLifecycle(request, out lifecycleOutcome);
                        break;
                    case ServiceCommandKind.BeginPause:
                        status = ExecuteProtectionPause(request, true);
                        break;
                    case ServiceCommandKind.EndPause:
                        status = ExecuteProtectionPause(request, false);
                        break;
                    case ServiceCommandKind.ReloadIntent:
                        status = ExecuteProtectionIntentReload();
                        break;
                    case ServiceCommandKind.CompleteDeviceApproval:
                        // Without an approval coordinator this throws, and the catch below turns
                        // it into a failure response.
                        if (approvalCoordinator == null) { throw new InvalidOperationException("Device approval is unavailable in this service instance."); }
                        status = approvalCoordinator.CompleteApproval(request.DeviceKey, request.ExpectedConfigurationVersion);
                        break;
                    default:
                        throw new InvalidOperationException("The validated command is unavailable.");
                }
                // Diagnostics are told about the raw status before worker errors are appended to
                // it.
                IServiceWorkerDiagnostics diagnostics = admissionGate as IServiceWorkerDiagnostics;
                if (diagnostics != null)
                {
                    diagnostics.CompleteSuccessfulCommand(request.Command, status);
                }
                // Lifecycle preparation results are returned without worker errors merged into
                // them.
                if (!IsLifecyclePreparation(request.Command))
                {
                    status = AppendWorkerDiagnostics(status);
                }
                ServiceCommandResponse response = new ServiceCommandResponse();
                response.ProtocolVersion = 1;
                response.RequestId = request.RequestId;
                response.Success = true;
                response.Status = ServiceWireSanitizer.CopyStatus(status);
                response.Error = null;
                // Complete is called only on the success path, after the response is built. An
                // exception skips Complete, while the finally block still disposes the lease.
                if (lease != null)
                {
                    lease.Complete(status, lifecycleOutcome);
                }
                return response;
            }
            catch (Exception exception)
            {
                // These exceptions are rethrown; every other exception becomes a failure response.
                if (IsCritical(exception))
                {
                    throw;
                }
                // Failures from the command itself are marked recoverable, unlike the validation,
                // authorization and version failures above.
                return FailureFromException(requestId, "USB-SERVICE-COMMAND", "execute-command", "service-command", "服务命令未完成；已保留当前只读状态。", exception);
            }
            finally
            {
                if (lease != null) { lease.Dispose(); }
            }
        }

        /// <summary>
        /// With no request available, the response gets a new correlation ID.
        /// </summary>
        internal static ServiceCommandResponse InvalidProtocolResponse()
        {
            return Failure(NewCorrelationId(), "USB-PROTOCOL-INVALID", "read-request", "named-pipe", "The service request is invalid.", false);
        }

        /// <summary>
        /// Re-checks the request ID so a response never echoes a non-canonical value. Status is
        /// always null on failure, and the same message fills both message fields.
        /// </summary>
        private static ServiceCommandResponse Failure(string requestId, string code, string step, string target, string message, bool recoverable)
        {
            return new ServiceCommandResponse
            {
                ProtocolVersion = 1,
                RequestId = ServiceCommandValidator.IsCanonicalRequestId(requestId) ? requestId : NewCorrelationId(),
                Success = false,
                Status = null,
                Error = ProtectionError.FromMessage(code, step, target, message, message, recoverable)
            };
        }

        /// <summary>
        /// A null request or a non-canonical ID is replaced with a new GUID in "D" format.
        /// </summary>
        private static string SafeRequestId(ServiceCommandRequest request)
        {
            if (request != null && ServiceCommandValidator.IsCanonicalRequestId(request.RequestId))
            {
                return request.RequestId;
            }
            return NewCorrelationId();
        }

        private static string NewCorrelationId()
        {
            return Guid.NewGuid().ToString("D");
        }

        /// <summary>
        /// The set of commands excused from the product-version check in Handle.
        /// </summary>
        private static bool AllowsCrossProductVersion(ServiceCommandKind command)
        {
            return command == ServiceCommandKind.Ping ||
                command == ServiceCommandKind.GetStatus ||
                command == ServiceCommandKind.PrepareUninstall ||
                command == ServiceCommandKind.PrepareUpdate;
        }

        /// <summary>
        /// The technical message is the exception's message only if it passes the safe-text check
        /// with a limit of 512. Otherwise it is the exception's type name, so unvetted text is
        /// never put on the wire. A null exception falls back to the given message.
        /// </summary>
        private static ServiceCommandResponse FailureFromException(string requestId, string code, string step, string target, string message, Exception exception)
        {
            return new ServiceCommandResponse
            {
                ProtocolVersion = 1,
                RequestId = ServiceCommandValidator.IsCanonicalRequestId(requestId) ? requestId : NewCorrelationId(),
                Success = false,
                Status = null,
                Error = ProtectionError.FromMessage(code, step, target, message, exception == null ? message : ServiceCommandValidator.IsSafeText(exception.Message, 512, true) ? exception.Message : exception.GetType().FullName, true)
            };
        }

        /// <summary>
        /// Builds a new status whose errors are the original list plus any distinct worker errors,
        /// up to 64 in total. For example, 63 existing errors and three new ones add only one.
        /// Original errors already at 64 or more are kept and nothing is added. All other fields
        /// are copied unchanged.
        /// </summary>
        private DevicePolicyStatus AppendWorkerDiagnostics(DevicePolicyStatus status)
        {
            IServiceWorkerDiagnostics diagnostics = admissionGate as IServiceWorkerDiagnostics;
            if (diagnostics == null || status == null)
            {
                return status;
            }
            List<ProtectionError> errors = new List<ProtectionError>(status.Errors);
            foreach (ProtectionError error in diagnostics.GetCurrentErrors())
            {
                if (error != null && errors.Count < 64 && !ContainsSameError(errors, error))
                {
                    errors.Add(error);
                }
            }
            return new DevicePolicyStatus(
                status.Mode,
                status.ConfigurationVersion,
                status.ServiceHealth,
                status.Devices,
                status.AllowedDevices,
                errors,
                status.RecoveryRequired,
                status.OfficialPolicyEvidence,
                status.CompatibilityPolicyEvidence);
        }

        /// <summary>
        /// Two errors count as the same when code, step, target, native-code presence and value,
        /// and technical message all match ordinally. The user-facing message is not compared.
        /// </summary>
        private static bool ContainsSameError(IList<ProtectionError> errors, ProtectionError candidate)
        {
            foreach (ProtectionError existing in errors)
            {
                if (string.Equals(existing.Code, candidate.Code, StringComparison.Ordinal) &&
                    string.Equals(existing.Step, candidate.Step, StringComparison.Ordinal) &&
                    string.Equals(existing.Target, candidate.Target, StringComparison.Ordinal) &&
                    existing.HasNativeCode == candidate.HasNativeCode &&
                    existing.NativeCode == candidate.NativeCode &&
                    string.Equals(existing.TechnicalMessage, candidate.TechnicalMessage, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsLifecyclePreparation(ServiceCommandKind command)
        {
            return command == ServiceCommandKind.PrepareUninstall || command == ServiceCommandKind.PrepareUpdate;
        }

        private static bool IsProtectionPauseCommand(ServiceCommandKind command)
        {
            return command == ServiceCommandKind.BeginPause || command == ServiceCommandKind.EndPause;
        }

        private static bool IsProtectionIntentReloadCommand(ServiceCommandKind command)
        {
            return command == ServiceCommandKind.ReloadIntent;
        }

        /// <summary>
        /// Requires the gate to implement reload control and to accept the reload. Either failure
        /// throws, so the client receives a failure response instead of a status.
        /// </summary>
        private DevicePolicyStatus ExecuteProtectionIntentReload()
        {
            IServiceProtectionIntentReloadControl reloadControl = admissionGate as IServiceProtectionIntentReloadControl;
            if (reloadControl == null) { throw new InvalidOperationException("Protection intent reload control is unavailable."); }
            if (!reloadControl.ReloadProtectionIntent()) { throw new InvalidOperationException("Protection intent reload was rejected."); }
            return coordinator.Inspect();
        }

        /// <summary>
        /// The request's DeviceKey is forwarded to begin or end the pause. A refusal throws; on
        /// acceptance the current status is returned through Inspect.
        /// </summary>
        private DevicePolicyStatus ExecuteProtectionPause(ServiceCommandRequest request, bool begin)
        {
            IServiceProtectionPauseControl pauseControl = admissionGate as IServiceProtectionPauseControl;
            if (pauseControl == null) { throw new InvalidOperationException("Protection pause control is unavailable."); }
            bool accepted = begin
                ? pauseControl.BeginProtectionPause(request.DeviceKey)
                : pauseControl.EndProtectionPause(request.DeviceKey);
            if (!accepted) { throw new InvalidOperationException("Protection pause control rejected the request."); }
            return coordinator.Inspect();
        }

        /// <summary>
        /// Prefers the lifecycle coordinator, whose result supplies both the status and the
        /// outcome, and a null result throws. Without that interface it falls back to the plain
        /// prepare methods.
        /// </summary>
        private DevicePolicyStatus ExecuteLifecycle(ServiceCommandRequest request, out ServiceLifecycleCommandOutcome outcome)
        {
            IServiceLifecycleCommandCoordinator lifecycleCoordinator = coordinator as IServiceLifecycleCommandCoordinator;
            if (lifecycleCoordinator != null)
            {
                ServiceLifecycleCommandResult lifecycleResult = lifecycleCoordinator.ExecuteLifecycleCommand(request.Command, request.ExpectedConfigurationVersion);
                if (lifecycleResult == null) { throw new InvalidOperationException("Lifecycle execution returned no result."); }
                outcome = lifecycleResult.Outcome;
                return lifecycleResult.Status;
            }
            // The fallback always reports CommittedOrPostJournalFailure, because the plain
            // coordinator methods return no outcome of their own.
            outcome = ServiceLifecycleCommandOutcome.CommittedOrPostJournalFailure;
            return request.Command == ServiceCommandKind.PrepareUninstall
                ? coordinator.PrepareUninstall(request.ExpectedConfigurationVersion)
                : coordinator.PrepareUpdate(request.ExpectedConfigurationVersion);
        }

        /// <summary>
        /// Out-of-memory, stack-overflow and thread-abort exceptions count as critical and are
        /// rethrown by Handle instead of being reported.
        /// </summary>
        private static bool IsCritical(Exception exception)
        {
            return exception is OutOfMemoryException || exception is StackOverflowException || exception is System.Threading.ThreadAbortException;
        }
    }
}
