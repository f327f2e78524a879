/*
 * Checks that the stored device policy, the protection journal, the policy state and the read-only
 * attribute of each USB disk all agree on a safe protection state. Any mismatch raises one generic
 * SecurityException. Verify first checks a prepared status snapshot, then requires the stored
 * configuration's version and mode to match it. VerifyCurrentSafeMode skips the snapshot. Both
 * then run VerifyConfiguration.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace UsbReadOnlyGuard
{
    internal sealed class LocalUpdateSafetyVerifier : ILocalUpdateSafetyVerifier
    {
        private readonly IDevicePolicyStore configurations;
        private readonly IProtectionStateStore journal;
        private readonly IPolicyGateway policies;
        private readonly IUsbDiskInventory inventory;
        private readonly IDiskAttributeGateway attributes;

        internal LocalUpdateSafetyVerifier(
            IDevicePolicyStore configurations,
            IProtectionStateStore journal,
            IPolicyGateway policies,
            IUsbDiskInventory inventory,
            IDiskAttributeGateway attributes)
        {
            if (configurations == null) throw new ArgumentNullException("configurations");
            if (journal == null) throw new ArgumentNullException("journal");
            if (policies == null) throw new ArgumentNullException("policies");
            if (inventory == null) throw new ArgumentNullException("inventory");
            if (attributes == null) throw new ArgumentNullException("attributes");
            this.configurations = configurations;
            this.journal = journal;
            this.policies = policies;
            this.inventory = inventory;
            this.attributes = attributes;
        }

        /// <summary>
        /// The snapshot is checked before the store is loaded. The loaded configuration must be
        /// free of validation errors and must match the snapshot's version and mode.
        /// </summary>
        public void Verify(long expectedConfigurationVersion, DevicePolicyStatus preparedStatus)
        {
            try
            {
                RequirePreparedSnapshot(expectedConfigurationVersion, preparedStatus);
                DevicePolicyConfiguration configuration;
                if (!configurations.TryLoad(out configuration) ||
                    DevicePolicyConfigurationValidator.GetError(configuration) != null ||
                    configuration.Version != expectedConfigurationVersion ||
                    configuration.Mode != preparedStatus.Mode)
                    throw Unsafe();
                VerifyConfiguration(configuration);
            }
            catch (Exception exception)
            {
                // A SecurityException passes through unchanged. Any other non-critical exception,
                // including failures inside the stores, becomes the same generic failure, so
                // callers see a single exception type.
                if (IsCritical(exception) || exception is System.Security.SecurityException) throw;
                throw Unsafe();
            }
        }

        public void VerifyCurrentSafeMode()
        {
            try
            {
                DevicePolicyConfiguration configuration;
                if (!configurations.TryLoad(out configuration) ||
                    DevicePolicyConfigurationValidator.GetError(configuration) != null)
                    throw Unsafe();
                VerifyConfiguration(configuration);
            }
            catch (Exception exception)
            {
                if (IsCritical(exception) || exception is System.Security.SecurityException) throw;
                throw Unsafe();
            }
        }

        /// <summary>
        /// Off is accepted only when no journal exists. AllReadOnly needs an Active journal with no
        /// pending operation, mode and target mode AllReadOnly, and source and target versions
        /// equal to the configuration's. Both policy kinds must be protected, and every listed USB
        /// disk must be changeable and read-only. Every other mode fails.
        /// </summary>
        private void VerifyConfiguration(DevicePolicyConfiguration configuration)
        {
            if (configuration.Mode == ProtectionMode.Off)
            {
                if (journal.Exists) throw Unsafe();
                return;
            }
            if (configuration.Mode != ProtectionMode.AllReadOnly || !journal.Exists) throw Unsafe();
            ProtectionTransaction transaction = journal.Load();
            if (transaction == null ||
                transaction.Stage != TransactionStage.Active ||
                transaction.Operation != ProtectionTransitionOperation.None ||
                transaction.Mode != ProtectionMode.AllReadOnly ||
                transaction.TargetMode != ProtectionMode.AllReadOnly ||
                transaction.SourceConfigurationVersion != configuration.Version ||
                transaction.TargetConfigurationVersion != configuration.Version ||
                !policies.IsProtected(PolicyKind.OfficialRemovableDisk) ||
                !policies.IsProtected(PolicyKind.CompatibilityStorageDevice))
                throw Unsafe();
            // An empty disk list passes, while a null list, a null disk, or a disk whose
            // attributes cannot be changed fails.
            System.Collections.Generic.IList<UsbDisk> disks = inventory.GetUsbDisks();
            if (disks == null) throw Unsafe();
            foreach (UsbDisk disk in disks)
                if (disk == null || !disk.CanChangeAttributes || !attributes.IsReadOnly(disk))
                    throw Unsafe();
        }

        /// <summary>
        /// The version must be non-negative and match, recovery must not be required, and the error
        /// list must exist and be empty. Off needs nothing further; AllReadOnly also needs both
        /// policy evidences Verified.
        /// </summary>
        private static void RequirePreparedSnapshot(long expectedConfigurationVersion, DevicePolicyStatus status)
        {
            if (expectedConfigurationVersion < 0 || status == null ||
                status.ConfigurationVersion != expectedConfigurationVersion ||
                status.RecoveryRequired ||
                status.Errors == null || status.Errors.Count != 0 ||
                (status.Mode != ProtectionMode.Off &&
                 (status.Mode != ProtectionMode.AllReadOnly ||
                  status.OfficialPolicyEvidence != VerificationEvidence.Verified ||
                  status.CompatibilityPolicyEvidence != VerificationEvidence.Verified)))
                throw Unsafe();
        }

        private static System.Security.SecurityException Unsafe()
        {
            return new System.Security.SecurityException("The local update safety proof failed.");
        }

        /// <summary>
        /// Only these two exception types escape the catch blocks unwrapped.
        /// </summary>
        private static bool IsCritical(Exception exception)
        {
            return exception is OutOfMemoryException || exception is StackOverflowException;
        }
    }
}
