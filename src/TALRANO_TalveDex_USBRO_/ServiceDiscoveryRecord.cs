/*
 * Immutable evidence about discovered services, and the authorization types built on it.
 * ServiceDiscoveryRecord either validates every field of a present service or, through Missing,
 * represents an absent one. ServiceClassification can only be created with the classifier's issuer
 * token and receives a fresh Guid. It may mint a VerifiedLegacyServiceCapability bound to that
 * Guid and to a fingerprint of the record. Later demands require the very capability object that
 * was issued, and a fresh record that still matches either the full fingerprint or only its stable
 * identity. ProductServicePathProvider computes where a known service's executable is expected to
 * sit under Program Files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Serialization.Json;
using System.Security;
using System.ServiceProcess;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Arguments are copied in and cloned out, so neither the supplier nor a reader can change the
    /// stored array.
    /// </summary>
    public sealed class ServiceDiscoveryRecord
    {
        private readonly string[] arguments;

        /// <summary>
        /// Public construction never records a file hash; FileSha256 stays null.
        /// </summary>
        public ServiceDiscoveryRecord(
            string serviceName,
            string displayName,
            DiscoveredServiceType serviceType,
            ServiceStartMode startMode,
            string accountName,
            string rawCommandLine,
            string normalizedExecutablePath,
            IEnumerable<string> arguments,
            ServiceDiscoveryState state,
            int processId,
            string fileVersion,
            bool fileExists,
            ServicePathEvidence pathEvidence,
            ServiceBinaryEvidence binaryEvidence)
            : this(serviceName, displayName, serviceType, startMode, accountName, rawCommandLine, normalizedExecutablePath, arguments, state, processId, fileVersion, fileExists, pathEvidence, binaryEvidence, null)
        {
        }

        /// <summary>
        /// Required text goes through ServiceBootstrapText.Require. Enum inputs must be defined
        /// values, so a cast such as (ServiceStartMode)99 is rejected. Missing is refused because
        /// only the Missing factory builds absent records. A processId of 0 is accepted. A file
        /// version and hash are optional, but if given, the version must pass Require and the hash
        /// must be 64 lowercase hex characters.
        /// </summary>
        internal ServiceDiscoveryRecord(
            string serviceName,
            string displayName,
            DiscoveredServiceType serviceType,
            ServiceStartMode startMode,
            string accountName,
            string rawCommandLine,
            string normalizedExecutablePath,
            IEnumerable<string> arguments,
            ServiceDiscoveryState state,
            int processId,
            string fileVersion,
            bool fileExists,
            ServicePathEvidence pathEvidence,
            ServiceBinaryEvidence binaryEvidence,
            string fileSha256)
        {
            ServiceName = ServiceBootstrapText.Require(serviceName, "serviceName");
            DisplayName = ServiceBootstrapText.Require(displayName, "displayName");
            AccountName = ServiceBootstrapText.Require(accountName, "accountName");
            RawCommandLine = ServiceBootstrapText.Require(rawCommandLine, "rawCommandLine");
            NormalizedExecutablePath = ServiceBootstrapText.Require(normalizedExecutablePath, "normalizedExecutablePath");
            this.arguments = CopyArguments(arguments);

            if (!Enum.IsDefined(typeof(DiscoveredServiceType), serviceType)) {
                throw new ArgumentOutOfRangeException("serviceType", "The service type is not supported.");
            }

            if (!Enum.IsDefined(typeof(ServiceStartMode), startMode)) {
                throw new ArgumentOutOfRangeException("startMode", "The service start mode is not supported.");
            }

            if (!Enum.IsDefined(typeof(ServiceDiscoveryState), state) ||
                state == ServiceDiscoveryState.Missing) {
                throw new ArgumentOutOfRangeException("state", "A present service requires a supported state.");
            }

            if (processId < 0) {
                throw new ArgumentOutOfRangeException("processId", "The process identifier cannot be negative.");
            }

            if (!Enum.IsDefined(typeof(ServicePathEvidence), pathEvidence)) {
                throw new ArgumentOutOfRangeException("pathEvidence", "The service path evidence is not supported.");
            }

            if (!Enum.IsDefined(typeof(ServiceBinaryEvidence), binaryEvidence)) {
                throw new ArgumentOutOfRangeException("binaryEvidence", "The service binary evidence is not supported.");
            }

            if (fileVersion != null) {
                FileVersion = ServiceBootstrapText.Require(fileVersion, "fileVersion");
            }

            if (fileSha256 != null && !IsLowerSha256(fileSha256)) {
                throw new ArgumentException("A lowercase SHA-256 digest is required.", "fileSha256");
            }

            Exists = true;
            ServiceType = serviceType;
            StartMode = startMode;
            State = state;
            ProcessId = processId;
            FileExists = fileExists;
            PathEvidence = pathEvidence;
            BinaryEvidence = binaryEvidence;
            FileSha256 = fileSha256;
        }

        /// <summary>
        /// Absent-service form: every field gets a fixed placeholder value, and Exists false is
        /// what distinguishes it from a real record.
        /// </summary>
        private ServiceDiscoveryRecord(string serviceName)
        {
            Exists = false;
            ServiceName = ServiceBootstrapText.Require(serviceName, "serviceName");
            DisplayName = string.Empty;
            ServiceType = DiscoveredServiceType.Win32OwnProcess;
            StartMode = ServiceStartMode.Unknown;
            AccountName = string.Empty;
            RawCommandLine = string.Empty;
            NormalizedExecutablePath = string.Empty;
            arguments = NoArguments;
            State = ServiceDiscoveryState.Missing;
            ProcessId = 0;
            FileVersion = null;
            FileExists = false;
            PathEvidence = ServicePathEvidence.CanonicalMissing;
            BinaryEvidence = ServiceBinaryEvidence.Missing;
            FileSha256 = null;
        }

        public bool Exists { get; private set; }

        public string ServiceName { get; private set; }

        public string DisplayName { get; private set; }

        public DiscoveredServiceType ServiceType { get; private set; }

        public ServiceStartMode StartMode { get; private set; }

        public string AccountName { get; private set; }

        public string RawCommandLine { get; private set; }

        public string NormalizedExecutablePath { get; private set; }

        public string[] Arguments
        {
            // Each read returns a new copy, so callers mutating the result do not affect the
            // record.
            get { return (string[])arguments.Clone(); }
        }

        public ServiceDiscoveryState State { get; private set; }

        public int ProcessId { get; private set; }

        public string FileVersion { get; private set; }

        public bool FileExists { get; private set; }

        public ServicePathEvidence PathEvidence { get; private set; }

        public ServiceBinaryEvidence BinaryEvidence { get; private set; }

        public string FileSha256 { get; private set; }

        public static ServiceDiscoveryRecord Missing(string serviceName)
        {
            return new ServiceDiscoveryRecord(serviceName);
        }

        /// <summary>
        /// A null collection throws, and each element must pass Require. The resulting array is a
        /// snapshot taken at construction time.
        /// </summary>
        private static string[] CopyArguments(IEnumerable<string> values)
        {
            if (values == null) {
                throw new ArgumentException("A parsed argument collection is required.", "arguments");
            }

            List<string> copy = new List<string>();
            foreach (string value in values) {
                copy.Add(ServiceBootstrapText.Require(value, "arguments"));
            }

            return copy.ToArray();
        }

        /// <summary>
        /// Exactly 64 characters from 0-9 and a-f. A digest containing one uppercase 'F', or 63
        /// characters long, returns false.
        /// </summary>
        private static bool IsLowerSha256(string value)
        {
            if (value == null || value.Length != 64) {
                return false;
            }

            foreach (char character in value) {
                bool digit = character >= '0' && character <= '9';
                bool lowerHex = character >= 'a' && character <= 'f';
                if (!digit && !lowerHex) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Shared empty array used by Missing records; Arguments still hands out a clone of it.
        /// </summary>
        private static readonly string[] NoArguments = new string[0];
    }

    /// <summary>
    /// Can only be built with the classifier's issuer token, a non-empty id and a record, and it
    /// freezes a fingerprint of that record when issued. Scope is FullFilesCleanup only when the
    /// file exists and the binary evidence is VerifiedLegacy; otherwise it is
    /// ServiceRegistrationOnly.
    /// </summary>
    public sealed class VerifiedLegacyServiceCapability
    {
        private readonly Guid classificationId;
        private readonly ServiceRecordFingerprint fingerprint;

        internal VerifiedLegacyServiceCapability(
            object issuerToken,
            Guid classificationId,
            ServiceDiscoveryRecord record)
        {
            if (!ServiceClassifier.IsIssuerToken(issuerToken) ||
                classificationId == Guid.Empty ||
                record == null) {
                throw new SecurityException("A verified service classification is required.");
            }

            this.classificationId = classificationId;
            fingerprint = new ServiceRecordFingerprint(record);
            ServiceName = record.ServiceName;
            NormalizedImagePath = record.NormalizedExecutablePath;
            ProcessId = record.ProcessId;
            Scope = record.FileExists &&
                record.BinaryEvidence == ServiceBinaryEvidence.VerifiedLegacy
                    ? VerifiedLegacyCapabilityScope.FullFilesCleanup
                    : VerifiedLegacyCapabilityScope.ServiceRegistrationOnly;
        }

        public string ServiceName { get; private set; }

        public string NormalizedImagePath { get; private set; }

        public int ProcessId { get; private set; }

        public VerifiedLegacyCapabilityScope Scope { get; private set; }

        /// <summary>
        /// Throws unless the id is non-empty and equal to the issuing classification's id, and a
        /// re-read record matches the entire fingerprint.
        /// </summary>
        internal void DemandExactBinding(Guid expectedClassificationId, ServiceDiscoveryRecord freshRecord)
        {
            if (expectedClassificationId == Guid.Empty ||
                expectedClassificationId != classificationId ||
                freshRecord == null ||
                !fingerprint.Matches(freshRecord)) {
                throw new SecurityException("The verified legacy service capability is stale.");
            }
        }

        /// <summary>
        /// Same id checks as the exact demand, but the fresh record only has to match the
        /// stable-identity part of the fingerprint.
        /// </summary>
        internal void DemandStableBinding(Guid expectedClassificationId, ServiceDiscoveryRecord freshRecord)
        {
            if (expectedClassificationId == Guid.Empty ||
                expectedClassificationId != classificationId ||
                freshRecord == null ||
                !fingerprint.MatchesStableIdentity(freshRecord)) {
                throw new SecurityException("The verified legacy service identity changed.");
            }
        }
    }

    /// <summary>
    /// Each instance gets its own new Guid. A legacy capability is issued only when requested, and
    /// requesting one for any disposition other than VerifiedLegacy throws.
    /// </summary>
    public sealed class ServiceClassification
    {
        private readonly Guid classificationId;

        internal ServiceClassification(
            object issuerToken,
            ServiceDisposition disposition,
            ServiceDiscoveryRecord record,
            string chineseReason,
            string technicalReason,
            bool issueLegacyCapability)
        {
            if (!ServiceClassifier.IsIssuerToken(issuerToken)) {
                throw new SecurityException("Only the service classifier can issue a classification.");
            }

            if (record == null) {
                throw new ArgumentNullException("record");
            }

            Disposition = disposition;
            Record = record;
            ChineseReason = ServiceBootstrapText.Require(chineseReason, "chineseReason");
            TechnicalReason = ServiceBootstrapText.Require(technicalReason, "technicalReason");
            classificationId = Guid.NewGuid();

            if (issueLegacyCapability) {
                if (disposition != ServiceDisposition.VerifiedLegacy) {
                    throw new SecurityException("Only a verified legacy service can receive a capability.");
                }

                LegacyRemovalCapability = new VerifiedLegacyServiceCapability(
                    issuerToken,
                    classificationId,
                    record);
            }
        }

        public ServiceDisposition Disposition { get; private set; }

        public ServiceDiscoveryRecord Record { get; private set; }

        public string ChineseReason { get; private set; }

        public string TechnicalReason { get; private set; }

        public VerifiedLegacyServiceCapability LegacyRemovalCapability { get; private set; }

        internal Guid AuthorizationId
        {
            get { return classificationId; }
        }

        /// <summary>
        /// First requires the very capability object this classification issued, then its exact
        /// binding. A capability minted by another classification for the same record fails both
        /// the reference check and the Guid check.
        /// </summary>
        internal void DemandExactCapability(
            VerifiedLegacyServiceCapability capability,
            ServiceDiscoveryRecord freshRecord)
        {
            DemandBoundCapability(capability);
            capability.DemandExactBinding(classificationId, freshRecord);
        }

        internal void DemandStableCapability(
            VerifiedLegacyServiceCapability capability,
            ServiceDiscoveryRecord freshRecord)
        {
            DemandBoundCapability(capability);
            capability.DemandStableBinding(classificationId, freshRecord);
        }

        /// <summary>
        /// Requires a VerifiedLegacy disposition and reference equality with the stored capability;
        /// a null capability fails.
        /// </summary>
        private void DemandBoundCapability(VerifiedLegacyServiceCapability capability)
        {
            if (Disposition != ServiceDisposition.VerifiedLegacy ||
                capability == null ||
                !object.ReferenceEquals(LegacyRemovalCapability, capability)) {
                throw new SecurityException("The legacy service capability is not bound to this classification.");
            }
        }
    }

    /// <summary>
    /// The default constructor resolves the current Program Files folder; the other constructor
    /// takes any non-blank path.
    /// </summary>
    internal sealed class ProductServicePathProvider : IServiceKnownServicePathProvider
    {
        private readonly string programFilesPath;

        internal ProductServicePathProvider()
            : this(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles))
        {
        }

        internal ProductServicePathProvider(string programFilesPath)
        {
            this.programFilesPath = ServiceBootstrapText.Require(programFilesPath, "programFilesPath");
        }

        /// <summary>
        /// Builds Program Files, then the legacy or current product directory chosen by IsLegacy,
        /// then the identity's ExecutableName, using nested Path.Combine calls.
        /// </summary>
        public string GetExpectedExecutablePath(KnownServiceIdentity identity)
        {
            if (identity == null) {
                throw new ArgumentNullException("identity");
            }

            string productDirectory = identity.IsLegacy
                ? "UsbReadOnlyGuard"
                : "TALRANO_TalveDex_USBRO_";
            return Path.Combine(Path.Combine(programFilesPath, productDirectory), identity.ExecutableName);
        }
    }
}
