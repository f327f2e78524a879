using System;
using System.IO;
using System.Runtime.Serialization;

namespace UsbReadOnlyGuard
{
    // Validates every known runtime-state document with the serializer and
    // validator of the store that owns it, before the document is migrated.
    internal sealed class RuntimeStateDocumentValidator : IRuntimeStateDocumentValidator
    {
        private const string ServiceInstallStateFileName = "service-install-state.json";
        private readonly ILicenseDataProtector licenseProtector;

        internal RuntimeStateDocumentValidator()
            : this(new DpapiLicenseDataProtector())
        {
        }

        internal RuntimeStateDocumentValidator(ILicenseDataProtector licenseProtector)
        {
            if (licenseProtector == null)
            {
                throw new ArgumentNullException("licenseProtector");
            }
            this.licenseProtector = licenseProtector;
        }

        public void Validate(string fileName, byte[] document)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            // File names match case-insensitively. An unrecognized name throws instead of passing
            // through unvalidated.
            switch (fileName.ToLowerInvariant())
            {
                case "protection-state.json":
                // The journal is read and checked with the protection-transaction serializer and
                // validator.
                case "service-install-journal.json":
                    Require(ProtectionTransactionValidator.GetStructuralError(
                        Read(new JsonProtectionTransactionSerializer(), document)));
                    return;
                case "device-policy.json":
                    Require(DevicePolicyConfigurationValidator.GetError(
                        Read(new JsonDevicePolicyConfigurationSerializer(), document)));
                    return;
                case "device-approval.json":
                    Require(DeviceApprovalStateValidator.GetError(
                        Read(new JsonDeviceApprovalStateSerializer(), document)));
                    return;
                case "defender-device-control-ownership.json":
                    Require(DefenderDeviceControlOwnershipValidator.GetError(
                        Read(new JsonDefenderDeviceControlOwnershipSerializer(), document)));
                    return;
                case ServiceInstallStateFileName:
                    // Install state is accepted if it has the current structure or the retired
                    // legacy structure. It throws only when both checks fail.
                    ServiceInstallState state = Read(new JsonServiceInstallStateSerializer(), document);
                    if (ServiceInstallStateValidator.GetStructuralError(state) != null)
                    {
                        Require(ServiceInstallStateValidator.GetRetiredLegacyStructuralError(state));
                    }
                    return;
                case "protection-intent.json":
                    ProtectionIntentStore.ValidateDocument(document);
                    return;
                case "license-state.json":
                    LicenseStateStore.ValidateDocument(document, licenseProtector);
                    return;
                case "audit-shutdown-receipt.json":
                    SecureAuditLifecycleReceiptStore.ValidateDocument(document);
                    return;
                case "audit-policy-ownership.json":
                    AuditPolicyStateStore.ValidateDocument(document);
                    return;
                case "security-event-bookmark.json":
                    SecurityEventSubscription.ValidateBookmarkDocument(document);
                    return;
                default:
                    throw new InvalidDataException("未识别的运行状态文件：" + fileName);
            }
        }

        /// <summary>
        /// Validation runs first, so an invalid document throws instead of receiving a disposition.
        /// </summary>
        public RuntimeStateDocumentDisposition GetDisposition(string fileName, byte[] document)
        {
            Validate(fileName, document);
            if (string.Equals(fileName, ServiceInstallStateFileName, StringComparison.OrdinalIgnoreCase)
                && !IsCurrentServiceInstallState(fileName, document))
            {
                // The retired legacy service's install contract belongs to the old
                // root and stays there; only the current service's state moves.
                return RuntimeStateDocumentDisposition.PreserveInLegacy;
            }
            return RuntimeStateDocumentDisposition.Migrate;
        }

        /// <summary>
        /// Returns false for any other file name or a null document. A document that cannot be read
        /// throws from Read instead of returning false.
        /// </summary>
        internal static bool IsCurrentServiceInstallState(string fileName, byte[] document)
        {
            if (!string.Equals(fileName, ServiceInstallStateFileName, StringComparison.OrdinalIgnoreCase)
                || document == null)
            {
                return false;
            }
            return ServiceInstallStateValidator.GetStructuralError(
                Read(new JsonServiceInstallStateSerializer(), document)) == null;
        }

        /// <summary>
        /// The stream is opened read-only over the caller's bytes. A null result is an error, so a
        /// null document never reaches a validator.
        /// </summary>
        private static T Read<T>(IStateDocumentSerializer<T> serializer, byte[] document)
        {
            using (MemoryStream stream = new MemoryStream(document, false))
            {
                T value = serializer.Read(stream);
                if (value == null)
                {
                    throw new SerializationException("运行状态文档为空。");
                }
                return value;
            }
        }

        /// <summary>
        /// A null error string means the document is valid.
        /// </summary>
        private static void Require(string error)
        {
            if (error != null)
            {
                throw new SerializationException(error);
            }
        }
    }
}
