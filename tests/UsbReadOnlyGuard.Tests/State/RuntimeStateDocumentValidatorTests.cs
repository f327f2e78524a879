/*
 * Checks that the runtime-state document validator recognises each known state file by its name
 * and applies that file's own rules. A theory serialises one minimal valid instance per file name
 * with the strict JSON writer. It requires that the bytes validate and get the Migrate
 * disposition, while a copy short by two bytes or an empty object is refused. A second test shows
 * that a service install state naming some other service, and an unknown file name, are both
 * refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class RuntimeStateDocumentValidatorTests
    {
        /// <summary>
        /// One fixed UTC instant is used for every timestamp, so documents vary only in their
        /// generated GUIDs.
        /// </summary>
        private static readonly DateTime Utc = new DateTime(2026, 6, 1, 8, 0, 0, DateTimeKind.Utc);

        // Stands in for DPAPI: the licence ciphertext is the plaintext reversed.
        private sealed class ReversingProtector : ILicenseDataProtector
        {
            /// <summary>
            /// Reversal is its own inverse, so Unprotect just calls Protect, and Clone leaves the
            /// caller's array unchanged.
            /// </summary>
            public byte[] Protect(byte[] plaintext) { byte[] copy = (byte[])plaintext.Clone(); Array.Reverse(copy); return copy; }
            public byte[] Unprotect(byte[] ciphertext) { return Protect(ciphertext); }
        }

        /// <summary>
        /// Writes the value with StrictDataContractJson into a memory buffer and returns its bytes.
        /// </summary>
        private static byte[] Json<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                StrictDataContractJson.Write(stream, value);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Builds the licence file in two layers. The state is serialised, passed through the
        /// reversing protector and Base64-encoded into an envelope, and then the envelope itself is
        /// serialised. The validator must undo this with the same protector.
        /// </summary>
        private static byte[] Licence()
        {
            byte[] state = Json(new LicenseState { SchemaVersion = 1, Grant = LicenseGrant.Base, LastTrustedUtc = Utc });
            return Json(new LicenseEnvelope
            {
                SchemaVersion = LicenseEnvelope.CurrentSchemaVersion,
                Ciphertext = Convert.ToBase64String(new ReversingProtector().Protect(state))
            });
        }

        public static IEnumerable<object[]> ValidDocuments()
        {
            // Each row pairs a known file name with the smallest valid document for it; the file
            // name decides which rules apply.
            yield return new object[] { "device-approval.json", Json(DeviceApprovalStateStore.CreateNormal()) };
            yield return new object[] { "device-policy.json", Json(new DevicePolicyConfiguration
            {
                SchemaVersion = 1, Version = 0L, Mode = ProtectionMode.Off, AllowedDevices = new List<AllowedDeviceRecord>()
            }) };
            yield return new object[] { "defender-device-control-ownership.json", Json(new DefenderDeviceControlOwnership
            {
                SchemaVersion = 1, Active = false, GroupsPath = string.Empty, RulesPath = string.Empty
            }) };
            yield return new object[] { "protection-intent.json", Json(new ProtectionIntentState
            {
                SchemaVersion = 1, Intent = ProtectionIntent.Protect, UpdatedUtc = Utc
            }) };
            yield return new object[] { "license-state.json", Licence() };
            yield return new object[] { "audit-shutdown-receipt.json", Json(new AuditLifecycleStopReceipt
            {
                SchemaVersion = 1, CompletedUtc = Utc, NewCollectionStopped = true, QueueDrained = true,
                FinalSegmentClosed = true, BookmarkSaved = true, SubscriptionStopped = true,
                LogDirectory = Path.GetFullPath("audit")
            }) };
            yield return new object[] { "audit-policy-ownership.json", Json(new AuditPolicyOwnershipSnapshot
            {
                SchemaVersion = 1, OriginalValue = AuditPolicyValue.Disabled, ProductValue = AuditPolicyValue.SuccessAndFailure,
                SetUtc = Utc, ProductVersion = "0.9.29.0", OwnershipToken = Guid.NewGuid().ToString("N"),
                Status = AuditPolicyOwnershipStatus.Active, AcquisitionCompleted = true
            }) };
            yield return new object[] { "security-event-bookmark.json", Json(SecurityEventBookmarkState.EmptyBaseline()) };
            // One transaction journal is served under both protection-state.json and
            // service-install-journal.json, so both names accept the same document type.
            ProtectionTransaction journal = new ProtectionTransaction
            {
                Id = Guid.NewGuid().ToString("D"), CreatedUtc = Utc, Stage = TransactionStage.Active,
                OfficialOriginal = new RegistryDwordSnapshot(), CompatibilityOriginal = new RegistryDwordSnapshot()
            };
            yield return new object[] { "protection-state.json", Json(journal) };
            yield return new object[] { "service-install-journal.json", Json(journal) };
        }

        [Theory]
        [MemberData(nameof(ValidDocuments))]
        public void EachKnownDocumentIsCheckedByItsOwnStore(string fileName, byte[] valid)
        {
            // The validator is given the reversing protector so it can decrypt the licence row.
            RuntimeStateDocumentValidator validator = new RuntimeStateDocumentValidator(new ReversingProtector());

            validator.Validate(fileName, valid);
            Assert.Equal(RuntimeStateDocumentDisposition.Migrate, validator.GetDisposition(fileName, valid));

            // Dropping the last two bytes cuts off at least the closing brace, so every row's
            // document becomes malformed JSON.
            byte[] truncated = new byte[valid.Length - 2];
            Array.Copy(valid, truncated, truncated.Length);
            Assert.ThrowsAny<Exception>(() => validator.Validate(fileName, truncated));
            // An empty object must also fail, so missing required members are refused rather than
            // filled with defaults.
            Assert.ThrowsAny<Exception>(() => validator.Validate(fileName, Encoding.UTF8.GetBytes("{}")));
        }

        [Fact]
        public void ServiceInstallStateAndUnknownFilesAreRefused()
        {
            RuntimeStateDocumentValidator validator = new RuntimeStateDocumentValidator(new ReversingProtector());
            // A well-formed, current-schema install state that names another service and
            // executable.
            byte[] foreign = Json(new ServiceInstallState
            {
                SchemaVersion = ServiceInstallState.CurrentSchemaVersion, InstallationId = Guid.NewGuid().ToString("D"),
                ServiceName = "SomeoneElsesService", InstalledExecutablePath = @"C:\Tools\other.exe",
                InstalledSha256 = new string('a', 64), ProductVersion = "1.0.0.0", InstalledUtc = Utc
            });

            // Validation refuses this document under its own file name.
            Assert.ThrowsAny<Exception>(() => validator.Validate("service-install-state.json", foreign));
            // The static IsCurrentServiceInstallState also answers false for it.
            Assert.False(RuntimeStateDocumentValidator.IsCurrentServiceInstallState("service-install-state.json", foreign));
            // An unknown file name is refused with InvalidDataException even for trivial content.
            Assert.Throws<InvalidDataException>(() => validator.Validate("notes.json", Encoding.UTF8.GetBytes("{}")));
        }
    }
}
