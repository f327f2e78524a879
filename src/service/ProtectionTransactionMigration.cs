/*
 * The migration first requires schema version 1 and no structural error from the validator. It
 * then copies the legacy scalar fields and deep-clones each snapshot object, so the copy shares no
 * mutable object with the input. The disks are walked in their original order, and each may add
 * one owned-device entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;

namespace UsbReadOnlyGuard
{
    // Turns a schema-one journal (global AllReadOnly only, no versioned members) into an equivalent
    // schema-two copy: the same stage, policy snapshots and disk evidence, and an owned-device record for
    // every disk whose read-only change the legacy journal recorded. The legacy journal is left untouched.
    internal static class ProtectionTransactionMigration
    {
        internal static ProtectionTransaction CreateSchemaTwoCopy(ProtectionTransaction legacy)
        {
            if (legacy == null) throw new ArgumentNullException("legacy");
            if (legacy.SchemaVersion != 1)
                throw new ArgumentException("Only a schema-one protection transaction can be migrated.", "legacy");
            // A legacy journal that fails structural validation is rejected with the validator's
            // message.
            string legacyError = ProtectionTransactionValidator.GetStructuralError(legacy);
            if (legacyError != null) throw new ArgumentException(legacyError, "legacy");

            // The schema-two fields have fixed values: AllReadOnly for both mode and target, no
            // operation, configuration versions 0, no service update or install operation, and no
            // uninstall stage.
            ProtectionTransaction copy = new ProtectionTransaction
            {
                Id = legacy.Id,
                CreatedUtc = legacy.CreatedUtc,
                Stage = legacy.Stage,
                OfficialOriginal = Clone(legacy.OfficialOriginal),
                CompatibilityOriginal = Clone(legacy.CompatibilityOriginal),
                OfficialChangeAttempted = legacy.OfficialChangeAttempted,
                CompatibilityChangeAttempted = legacy.CompatibilityChangeAttempted,
                OfficialChangeVerified = legacy.OfficialChangeVerified,
                CompatibilityChangeVerified = legacy.CompatibilityChangeVerified,
                OfficialRestoreAttempted = legacy.OfficialRestoreAttempted,
                CompatibilityRestoreAttempted = legacy.CompatibilityRestoreAttempted,
                Disks = new List<DiskSnapshot>(),
                SchemaVersion = 2,
                Mode = ProtectionMode.AllReadOnly,
                Operation = ProtectionTransitionOperation.None,
                TargetMode = ProtectionMode.AllReadOnly,
                SourceConfigurationVersion = 0,
                TargetConfigurationVersion = 0,
                OwnedDevices = new List<OwnedDeviceState>(),
                ServiceUpdate = null,
                InstallOperation = null,
                UninstallStage = ServiceUninstallStage.None
            };
            // Device keys compare ordinally; only the first disk with a given key gets an owned
            // record, while later duplicates stay in Disks without one.
            HashSet<string> ownedKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (DiskSnapshot legacyDisk in legacy.Disks)
            {
                DiskSnapshot disk = new DiskSnapshot
                {
                    Disk = Clone(legacyDisk.Disk),
                    WasReadOnly = legacyDisk.WasReadOnly,
                    ChangeAttempted = legacyDisk.ChangeAttempted,
                    ChangeVerified = legacyDisk.ChangeVerified,
                    RestoreAttempted = legacyDisk.RestoreAttempted
                };
                copy.Disks.Add(disk);
                OwnedDeviceState owned;
                // The validator decides from each copied disk's recorded flags whether it counts
                // as owned.
                if (ProtectionTransactionValidator.TryCreateOwnedDeviceState(disk, out owned)
                    && ownedKeys.Add(owned.DeviceKey))
                {
                    // The owned record gets its own clone of the disk, separate from the instance
                    // held in Disks.
                    owned.Disk = Clone(disk.Disk);
                    copy.OwnedDevices.Add(owned);
                }
            }
            return copy;
        }

        /// <summary>
        /// Deep-copies through a DataContractJsonSerializer round trip; null passes through, and a
        /// type the serializer cannot handle throws.
        /// </summary>
        private static T Clone<T>(T value) where T : class
        {
            if (value == null) return null;
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }
    }
}
