/*
 * Moves a pending service-install transaction from the protection state store into the
 * installation journal store, then removes it from the protection store. Migrate does nothing
 * unless the protection store holds an install transaction. If an installation journal already
 * exists, it must describe the same install; otherwise the legacy transaction is copied across.
 * Both stores are then read back and compared with the original before the delete. Any
 * disagreement raises SecurityException and leaves the legacy entry undeleted.
 */
using System;
using System.Security;

namespace UsbReadOnlyGuard;

internal sealed class LegacyServiceInstallJournalMigrator
{
    private readonly IProtectionStateStore protection;

    private readonly IProtectionStateStore installation;

    internal LegacyServiceInstallJournalMigrator(
        IProtectionStateStore protection,
        IProtectionStateStore installation)
    {
        if (protection == null)
        {
            throw new ArgumentNullException("protection");
        }
        if (installation == null)
        {
            throw new ArgumentNullException("installation");
        }
        this.protection = protection;
        this.installation = installation;
    }

    internal void Migrate()
    {
        // Returns early and leaves the protection store untouched when the store is empty or holds
        // a transaction other than an install.
        if (!protection.Exists)
        {
            return;
        }
        ProtectionTransaction legacy = protection.Load();
        if (!IsInstall(legacy))
        {
            return;
        }
        if (installation.Exists)
        {
            if (!SameInstall(legacy, installation.Load()))
            {
                throw new SecurityException(
                    "Service installation recovery evidence conflicts.");
            }
        }
        else
        {
            // Write the canonical L1 journal first. Deleting the legacy L0
            // journal only after both nominal paths are proven identical makes
            // an interruption too late for uninstall to miss this recovery.
            installation.Save(legacy);
        }
        // Both records are read back from storage rather than trusted from memory. A writer that
        // replaced either one between the save and this point is detected before the legacy record
        // is removed.
        ProtectionTransaction canonical = installation.Load();
        ProtectionTransaction stillLegacy = protection.Load();
        if (!SameInstall(legacy, canonical) || !SameInstall(legacy, stillLegacy))
        {
            throw new SecurityException("Service installation recovery evidence changed.");
        }
        protection.Delete();
    }

    /// <summary>
    /// A transaction counts as an install only if it carries InstallOperation details; a null
    /// transaction, or one without those details, does not.
    /// </summary>
    private static bool IsInstall(ProtectionTransaction transaction)
    {
        return transaction != null
            && transaction.Operation == ProtectionTransitionOperation.InstallService
            && transaction.InstallOperation != null;
    }

    /// <summary>
    /// Compares the transaction header and the install details field by field, with ordinal string
    /// comparison; false if either side is not an install. DateTime equality compares ticks only,
    /// so CreatedUtc and PlannedInstalledUtc match even when their Kind differs.
    /// </summary>
    private static bool SameInstall(ProtectionTransaction left, ProtectionTransaction right)
    {
        if (!IsInstall(left) || !IsInstall(right))
        {
            return false;
        }
        InstallOperationState a = left.InstallOperation;
        InstallOperationState b = right.InstallOperation;
        return left.SchemaVersion == right.SchemaVersion
            && left.Stage == right.Stage
            && left.Mode == right.Mode
            && left.TargetMode == right.TargetMode
            && left.SourceConfigurationVersion == right.SourceConfigurationVersion
            && left.TargetConfigurationVersion == right.TargetConfigurationVersion
            && string.Equals(left.Id, right.Id, StringComparison.Ordinal)
            && left.CreatedUtc == right.CreatedUtc
            && a.Stage == b.Stage
            && a.DirectoryCreatedByOperation == b.DirectoryCreatedByOperation
            && a.PlannedInstalledUtc == b.PlannedInstalledUtc
            && string.Equals(a.SourcePath, b.SourcePath, StringComparison.Ordinal)
            && string.Equals(a.InstallDirectoryPath, b.InstallDirectoryPath, StringComparison.Ordinal)
            && string.Equals(a.InstalledPath, b.InstalledPath, StringComparison.Ordinal)
            && string.Equals(a.StagedPath, b.StagedPath, StringComparison.Ordinal)
            && string.Equals(a.PlannedSha256, b.PlannedSha256, StringComparison.Ordinal)
            && string.Equals(a.PlannedVersion, b.PlannedVersion, StringComparison.Ordinal)
            && string.Equals(
                a.PlannedInstallationId,
                b.PlannedInstallationId,
                StringComparison.Ordinal);
    }
}
