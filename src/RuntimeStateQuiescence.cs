/*
 * Checks and compares a stored record of a two-service stop transaction that exists in schema
 * versions 1 and 2, and issues proof objects that bind to a private seal object. Each authority
 * class owns one seal instance and passes it into the proofs it issues. Its Verify method later
 * accepts a proof only if the proof holds that same object reference. A legacy-state proof is
 * issued only from a committed migration manifest whose root identities match the verified roots
 * and whose migration id equals a freshly computed digest. That proof can then be consumed exactly
 * once.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Linq;
using System.Reflection;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Management;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Permissions;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Security;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Runtime.ConstrainedExecution;
using System.Xml.Serialization;

namespace UsbReadOnlyGuard {
    /// <summary>
    /// Validation, comparison and copying rules for the stop-transaction record. Each reader first
    /// calls DemandValid, so schema-specific fields can be used without further null checks.
    /// </summary>
    internal static class RuntimeStateServiceStopTransactionSemantics {
        /// <summary>
        /// Throws SecurityException for a null record, a missing id, an id not in "D" form
        /// (8-4-4-4-12 hex digits with hyphens), the all-zero GUID, an undefined stage value, or a
        /// record that breaks its schema's rules.
        /// </summary>
        internal static void DemandValid(RuntimeStateServiceStopTransaction transaction) {
            Guid transactionId;
            if (transaction == null ||
                String.IsNullOrEmpty(transaction.TransactionId) ||
                !Guid.TryParseExact(transaction.TransactionId, "D", out transactionId) ||
                transactionId == Guid.Empty ||
                !Enum.IsDefined(typeof(RuntimeStateServiceStopStage), transaction.Stage) ||
                !IsValidSchema(transaction)) {
                throw new SecurityException("The durable service-stop transaction is invalid.");
            }
        }

        internal static RuntimeStateServiceRestartIntent GetCurrentRestartIntent(
            RuntimeStateServiceStopTransaction transaction) {
            DemandValid(transaction);
            // After validation the only versions left are 1 and 2, so this returns the stored
            // intent for version 2. For version 1, .Value cannot throw because IsValidSchema
            // required HasValue.
            if (transaction.SchemaVersion != 1) return transaction.CurrentRestartIntent;
            return transaction.VersionOneCurrentWasRunning.Value ?
                RuntimeStateServiceRestartIntent.Start :
                RuntimeStateServiceRestartIntent.None;
        }

        internal static RuntimeStateServiceRestartIntent GetLegacyRestartIntent(
            RuntimeStateServiceStopTransaction transaction) {
            DemandValid(transaction);
            // Same derivation as the current service: a version 1 record maps its was-running flag
            // to Start or None.
            if (transaction.SchemaVersion != 1) return transaction.LegacyRestartIntent;
            return transaction.VersionOneLegacyWasRunning.Value ?
                RuntimeStateServiceRestartIntent.Start :
                RuntimeStateServiceRestartIntent.None;
        }

        /// <summary>
        /// Returns false when either argument is null, including when both are null. It does not
        /// validate. It compares only the fields that belong to the shared schema version, so
        /// version 1 records ignore the intent and migration-id fields.
        /// </summary>
        internal static bool Same(
            RuntimeStateServiceStopTransaction first,
            RuntimeStateServiceStopTransaction second) {
            if (first == null || second == null ||
                first.SchemaVersion != second.SchemaVersion ||
                !FixedEquals(first.TransactionId, second.TransactionId) ||
                first.Stage != second.Stage ||
                !FixedEquals(
                    first.CurrentStableFingerprint,
                    second.CurrentStableFingerprint) ||
                !FixedEquals(
                    first.LegacyStableFingerprint,
                    second.LegacyStableFingerprint)) {
                return false;
            }
            if (first.SchemaVersion == 1) {
                return first.VersionOneCurrentWasRunning == second.VersionOneCurrentWasRunning &&
                    first.VersionOneLegacyWasRunning == second.VersionOneLegacyWasRunning;
            }
            return FixedEquals(first.ExpectedMigrationId, second.ExpectedMigrationId) &&
                first.CurrentRestartIntent == second.CurrentRestartIntent &&
                first.LegacyRestartIntent == second.LegacyRestartIntent;
        }

        internal static RuntimeStateServiceStopTransaction Copy(
            RuntimeStateServiceStopTransaction source) {
            // Validates before copying. The copy takes the fields of both schemas, so it passes or
            // fails DemandValid exactly as the source does.
            DemandValid(source);
            return new RuntimeStateServiceStopTransaction {
                SchemaVersion = source.SchemaVersion,
                TransactionId = source.TransactionId,
                Stage = source.Stage,
                ExpectedMigrationId = source.ExpectedMigrationId,
                CurrentRestartIntent = source.CurrentRestartIntent,
                CurrentStableFingerprint = source.CurrentStableFingerprint,
                LegacyRestartIntent = source.LegacyRestartIntent,
                LegacyStableFingerprint = source.LegacyStableFingerprint,
                VersionOneCurrentWasRunning = source.VersionOneCurrentWasRunning,
                VersionOneLegacyWasRunning = source.VersionOneLegacyWasRunning
            };
        }

        /// <summary>
        /// Returns a changed copy and leaves the source untouched.
        /// </summary>
        internal static RuntimeStateServiceStopTransaction WithStage(
            RuntimeStateServiceStopTransaction source,
            RuntimeStateServiceStopStage stage) {
            RuntimeStateServiceStopTransaction copy = Copy(source);
            copy.Stage = stage;
            // Re-validation is needed because the new stage can break schema rules. For example, a
            // version 1 record moved to DoNotRestore throws here.
            DemandValid(copy);
            return copy;
        }

        /// <summary>
        /// Version 1 needs both was-running flags, no migration id, and a stage other than
        /// DoNotRestore. Each flag must be true exactly when the matching fingerprint is valid: a
        /// running service with an invalid fingerprint fails.
        /// </summary>
        private static bool IsValidSchema(RuntimeStateServiceStopTransaction transaction) {
            if (transaction.SchemaVersion == 1) {
                return transaction.Stage != RuntimeStateServiceStopStage.DoNotRestore &&
                    transaction.VersionOneCurrentWasRunning.HasValue &&
                    transaction.VersionOneLegacyWasRunning.HasValue &&
                    transaction.VersionOneCurrentWasRunning.Value ==
                        RuntimeStateServiceStableFingerprint.IsValid(
                            transaction.CurrentStableFingerprint) &&
                    transaction.VersionOneLegacyWasRunning.Value ==
                        RuntimeStateServiceStableFingerprint.IsValid(
                            transaction.LegacyStableFingerprint) &&
                    String.IsNullOrEmpty(transaction.ExpectedMigrationId);
            }
            // Any version other than 1 or 2 is rejected.
            if (transaction.SchemaVersion != 2) return false;
            // Version 2 needs a migration id that passes the fingerprint format check, no version
            // 1 flags, and defined intents. The == and != operators here share precedence and
            // associate left to right, so this reads (intent == Start) != fingerprintValid. As a
            // result, Current intent None with a valid fingerprint is rejected.
            if (!RuntimeStateServiceStableFingerprint.IsValid(
                    transaction.ExpectedMigrationId) ||
                transaction.VersionOneCurrentWasRunning.HasValue ||
                transaction.VersionOneLegacyWasRunning.HasValue ||
                !Enum.IsDefined(
                    typeof(RuntimeStateServiceRestartIntent),
                    transaction.CurrentRestartIntent) ||
                transaction.CurrentRestartIntent ==
                    RuntimeStateServiceRestartIntent.Start !=
                RuntimeStateServiceStableFingerprint.IsValid(
                    transaction.CurrentStableFingerprint) ||
                !Enum.IsDefined(
                    typeof(RuntimeStateServiceRestartIntent),
                    transaction.LegacyRestartIntent)) {
                return false;
            }
            // Parsed as (LegacyRestartIntent == Start) == fingerprintValid. A legacy fingerprint
            // is therefore present exactly when a restart is intended.
            return transaction.LegacyRestartIntent ==
                RuntimeStateServiceRestartIntent.Start ==
                    RuntimeStateServiceStableFingerprint.IsValid(
                        transaction.LegacyStableFingerprint);
        }

        /// <summary>
        /// Two nulls compare equal, and one null compares unequal. The loop visits every index up
        /// to the longer length without exiting early, so its run time does not depend on where the
        /// first difference is.
        /// </summary>
        private static bool FixedEquals(string first, string second) {
            if (first == null || second == null) return first == second;
            // Seeding with the length XOR makes strings of different lengths fail even when the
            // shorter one is padded with '\0'. For example, "ab" against "ab\0" gives 2 ^ 3 = 1,
            // so the result is not equal.
            int difference = first.Length ^ second.Length;
            int max = Math.Max(first.Length, second.Length);
            for (int i = 0; i < max; i++) {
                char a = i < first.Length ? first[i] : '\0';
                char b = i < second.Length ? second[i] : '\0';
                difference |= a ^ b;
            }
            return difference == 0;
        }
    }

    /// <summary>
    /// Holds the seal it was built with and the two service names. It can be created only through
    /// the static Issue method.
    /// </summary>
    internal sealed class RuntimeStateQuiescenceProof {
        private readonly object seal;

        private RuntimeStateQuiescenceProof(
            object seal,
            string currentService,
            string legacyService) {
            this.seal = seal;
            CurrentService = currentService;
            LegacyService = legacyService;
        }

        internal string CurrentService {
            get;
            private set;
        }

        internal string LegacyService {
            get;
            private set;
        }

        /// <summary>
        /// Compares by object reference, not value, so a proof passes only against the exact object
        /// instance it was issued with.
        /// </summary>
        internal void RequireSeal(object expected) {
            if (!Object.ReferenceEquals(seal, expected)) {
                throw new SecurityException(
                    "服务静止证明不是由当前授权器签发。");
            }
        }

        /// <summary>
        /// Service names are matched case-insensitively against the current ProductIdentity names.
        /// A proof built with other names fails here even if its seal is correct.
        /// </summary>
        internal void RequireKnownServices() {
            if (!String.Equals(
                    CurrentService,
                    ProductIdentity.CurrentService.ServiceName,
                    StringComparison.OrdinalIgnoreCase) ||
                !String.Equals(
                    LegacyService,
                    ProductIdentity.LegacyService.ServiceName,
                    StringComparison.OrdinalIgnoreCase)) {
                throw new SecurityException("服务静止证明与已知服务身份不一致。");
            }
        }

        internal static RuntimeStateQuiescenceProof Issue(
            object seal,
            string currentService,
            string legacyService) {
            return new RuntimeStateQuiescenceProof(seal, currentService, legacyService);
        }
    }

    /// <summary>
    /// Each instance creates its own seal, so a proof from one instance fails Verify on any other
    /// instance.
    /// </summary>
    internal sealed class RuntimeStateQuiescenceAuthority {
        private readonly object seal = new object();

        internal RuntimeStateQuiescenceProof Issue() {
            return RuntimeStateQuiescenceProof.Issue(
                seal,
                ProductIdentity.CurrentService.ServiceName,
                ProductIdentity.LegacyService.ServiceName);
        }

        /// <summary>
        /// Checks run in order: null first, then the seal, then the service names. Each failure
        /// throws SecurityException.
        /// </summary>
        internal void Verify(RuntimeStateQuiescenceProof proof) {
            if (proof == null) {
                throw new SecurityException("服务静止证明缺失。");
            }
            proof.RequireSeal(seal);
            proof.RequireKnownServices();
        }
    }

    /// <summary>
    /// Issues legacy-state proofs only after tying a committed manifest to the two verified root
    /// proofs. Verify accepts only proofs carrying this instance's seal.
    /// </summary>
    internal sealed class LegacyStateProofAuthority {
        private readonly object seal = new object();

        internal VerifiedLegacyStateProof Issue(
            RuntimeStateRootProof legacy,
            RuntimeStateRootProof current,
            RuntimeStateMigrationManifest manifest) {
            // A null legacy root throws ArgumentNullException before the manifest is checked. A
            // null current root is checked only after the manifest phase.
            if (legacy == null) {
                throw new ArgumentNullException("legacy");
            }
            if (manifest == null ||
                manifest.Phase != RuntimeStateMigrationPhase.Committed) {
                throw new SecurityException(
                    "只有完整提交的迁移清单可以签发旧状态证明。");
            }
            if (current == null) {
                throw new ArgumentNullException("current");
            }
            // The expected id is recomputed from both root directory identities and the manifest
            // entries. A manifest whose entries changed after its id was recorded therefore fails
            // the comparison below.
            string expectedMigrationId = RuntimeStateDigest.ComputeManifestIdentity(
                legacy.DirectoryIdentity,
                current.DirectoryIdentity,
                manifest.Entries);
            // Root and parent identities are compared case-insensitively, but the migration id
            // must match exactly with ordinal comparison.
            if (!String.Equals(
                    manifest.LegacyRootIdentity,
                    legacy.DirectoryIdentity,
                    StringComparison.OrdinalIgnoreCase) ||
                !String.Equals(
                    manifest.LegacyParentIdentity,
                    legacy.ParentIdentity,
                    StringComparison.OrdinalIgnoreCase) ||
                !String.Equals(
                    manifest.CurrentRootIdentity,
                    current.DirectoryIdentity,
                    StringComparison.OrdinalIgnoreCase) ||
                !String.Equals(
                    manifest.CurrentParentIdentity,
                    current.ParentIdentity,
                    StringComparison.OrdinalIgnoreCase) ||
                !String.Equals(
                    manifest.MigrationId,
                    expectedMigrationId,
                    StringComparison.Ordinal)) {
                throw new SecurityException(
                    "迁移清单身份或内容摘要与已验证根目录不一致。");
            }
            // The proof carries only the legacy root's paths and identities plus the manifest id.
            // The current root's details are not kept.
            return new VerifiedLegacyStateProof(
                seal,
                legacy.RequestedPath,
                legacy.FinalPath,
                legacy.DirectoryIdentity,
                legacy.ParentIdentity,
                legacy.DirectoryObjectIdentity,
                legacy.ParentObjectIdentity,
                manifest.MigrationId);
        }

        /// <summary>
        /// Checks only the seal. It does not check whether the proof has already been consumed.
        /// </summary>
        internal void Verify(VerifiedLegacyStateProof proof) {
            if (proof == null) {
                throw new ArgumentNullException("proof");
            }
            proof.RequireSeal(seal);
        }
    }

    /// <summary>
    /// Sealed proof that describes a verified legacy root and the manifest that covers it. It is
    /// meant to be spent once through Consume.
    /// </summary>
    internal sealed class VerifiedLegacyStateProof {
        private readonly object seal;
        /// <summary>
        /// 0 until the first successful Consume, then 1 permanently, since nothing resets it.
        /// </summary>
        private int consumed;

        internal VerifiedLegacyStateProof(
            object seal,
            string requestedPath,
            string finalPath,
            string rootIdentity,
            string parentIdentity,
            string rootObjectIdentity,
            string parentObjectIdentity,
            string manifestIdentity) {
            this.seal = seal;
            RequestedPath = requestedPath;
            FinalPath = finalPath;
            RootIdentity = rootIdentity;
            ParentIdentity = parentIdentity;
            RootObjectIdentity = rootObjectIdentity;
            ParentObjectIdentity = parentObjectIdentity;
            ManifestIdentity = manifestIdentity;
        }

        internal string RequestedPath { get; private set; }

        internal string FinalPath { get; private set; }

        internal string RootIdentity { get; private set; }

        internal string ParentIdentity { get; private set; }

        internal string RootObjectIdentity { get; private set; }

        internal string ParentObjectIdentity { get; private set; }

        internal string ManifestIdentity { get; private set; }

        internal void RequireSeal(object expected) {
            if (!Object.ReferenceEquals(seal, expected)) {
                throw new SecurityException(
                    "旧状态处置证明不是由迁移授权器签发。");
            }
        }

        /// <summary>
        /// CompareExchange swaps 0 to 1 atomically, so of any number of calls, including concurrent
        /// ones, exactly one succeeds and every other call throws.
        /// </summary>
        internal void Consume() {
            if (Interlocked.CompareExchange(ref consumed, 1, 0) != 0) {
                throw new InvalidOperationException(
                    "旧状态处置证明已经使用，不能再次使用。");
            }
        }
    }
}
