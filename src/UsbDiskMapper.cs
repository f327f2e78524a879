/*
 * Turns raw disk inventory records into UsbDisk descriptions that say whether each disk is
 * confirmed USB, whether it may hold Windows system storage, and why it may not be safe to act on.
 * Map handles one record with caller-supplied drive letters. MapSnapshotWithEvidence validates a
 * whole snapshot and builds an AssociationContext from partitions, access paths and the system,
 * page file and crash dump paths resolved to volumes, then classifies each disk against it. Any
 * gap or inconsistency in that data clears the context's Known flag, which marks every disk in the
 * snapshot as possibly system-related. Results come back sorted, with an ordinally sorted evidence
 * string of length-prefixed fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace UsbReadOnlyGuard
{
    internal static class UsbDiskMapper
    {
        /// <summary>
        /// Compared with DiskRecord.BusType, and only when BusTypeKnown is set, to count a disk as
        /// USB by bus type.
        /// </summary>
        private const uint BusTypeUsb = 7;
        /// <summary>
        /// A drive letter string made of exactly this one NUL character counts as having no letter,
        /// just like null or whitespace.
        /// </summary>
        private const char VolumeNoDriveLetterCharacter = '\0';

        /// <summary>
        /// Classifies a single record without ancestry or volume resolution. Associations count as
        /// known only when the record's boot/system flags are known and a sensitive-letter list was
        /// passed, even an empty one; otherwise the disk is system-related. Example: drives {"e:\"}
        /// and sensitive {"E"} both normalise to "E:", so they intersect and the disk is marked
        /// system-related. USB is confirmed by the USB bus code with a known bus type, or by an
        /// interface type of "USB" in any case after trimming.
        /// </summary>
        internal static UsbDisk Map(DiskRecord record, IList<string> driveLetters, IList<string> sensitiveDriveLetters)
        {
            // Throws before any work for a null record or an unknown or negative disk number.
            ValidateRecord(record);
            var normalizedDrives = NormalizeDrives(driveLetters);
            bool associationKnown = record.BootSystemFlagsKnown && sensitiveDriveLetters != null;
            var systemRelated = !associationKnown
                || record.IsBoot
                || record.IsSystem
                || Intersects(normalizedDrives, NormalizeDrives(sensitiveDriveLetters));
            var confirmedUsb = (record.BusTypeKnown && record.BusType == BusTypeUsb)
                || string.Equals(NormalizeText(record.InterfaceType), "USB", StringComparison.OrdinalIgnoreCase);
            // Passes no initial reason, so here an unconfirmed USB disk gets no USB reason text;
            // CreateDisk adds only the identity, system and media reasons.
            return CreateDisk(record, normalizedDrives, confirmedUsb, associationKnown, systemRelated, null);
        }

        internal static IList<UsbDisk> MapSnapshot(
            DiskInventorySnapshot snapshot,
            IUsbDeviceAncestry ancestry,
            IVolumeIdentityResolver resolver)
        {
            // Drops the evidence string but keeps the same validation and exceptions.
            return MapSnapshotWithEvidence(snapshot, ancestry, resolver).Disks;
        }

        internal static UsbDiskMappingResult MapSnapshotWithEvidence(
            DiskInventorySnapshot snapshot,
            IUsbDeviceAncestry ancestry,
            IVolumeIdentityResolver resolver)
        {
            // All arguments and every record are checked before mapping starts, so one bad record
            // throws and no partial result comes back.
            if (snapshot == null)
            {
                throw new ArgumentNullException("snapshot");
            }
            if (snapshot.Disks == null)
            {
                throw new InvalidOperationException("Disk inventory did not return a disk collection.");
            }
            if (ancestry == null)
            {
                throw new ArgumentNullException("ancestry");
            }
            if (resolver == null)
            {
                throw new ArgumentNullException("resolver");
            }
            foreach (var disk in snapshot.Disks)
            {
                ValidateRecord(disk);
            }

            // Built before the loop because its Known flag, drive letters, complete disk numbers
            // and sensitive disk numbers feed each disk's classification.
            var association = BuildAssociationContext(snapshot, resolver);
            var mappings = new List<DiskMapping>();
            // Disk numbers that appear on more than one record. Such disks would share the same
            // \\.\PhysicalDriveN device path.
            var duplicateNumbers = new HashSet<int>(snapshot.Disks
                .GroupBy(record => record.Number)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key));
            // Identity hashes from the raw records. Two records with equal PnP id, unique id,
            // format, serial and size collide even when their numbers differ.
            var duplicateIdentities = new HashSet<string>(snapshot.Disks
                .GroupBy(record => BuildIdentity(record), StringComparer.Ordinal)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key), StringComparer.Ordinal);
            foreach (var record in snapshot.Disks)
            {
                // Ancestry can add USB evidence on its own, or contradict evidence from the bus
                // type or interface.
                var connection = ancestry.Classify(record.PnpInstanceId);
                // Treat ancestry as USB evidence; a confirmed non-USB ancestry
                // without a USB bus is still excluded.
                var confirmedUsb = (record.BusTypeKnown && record.BusType == BusTypeUsb)
                    || string.Equals(NormalizeText(record.InterfaceType), "USB", StringComparison.OrdinalIgnoreCase)
                    || connection == UsbConnectionState.ConfirmedUsb;
                // Bus type or interface says USB while the ancestry says non-USB. Such a disk is
                // kept, but it is not reported as USB.
                var contradictory = confirmedUsb && connection == UsbConnectionState.ConfirmedNonUsb;
                // A disk with no USB evidence at all and a confirmed non-USB ancestry is dropped.
                // It gets no result entry and no DISK evidence line.
                if (!confirmedUsb && connection == UsbConnectionState.ConfirmedNonUsb)
                {
                    continue;
                }

                IList<string> rawDrives;
                // If the context returned early as unknown, the dictionary is empty, so driveKnown
                // is false and drives becomes an empty list.
                var driveKnown = association.DriveLetters.TryGetValue(record.Number, out rawDrives);
                var drives = NormalizeDrives(rawDrives);
                // All four conditions must hold. Example: a disk whose partition count did not
                // match is missing from CompleteDiskNumbers, so associationKnown is false and the
                // disk falls through to system-related below.
                var associationKnown = association.Known && driveKnown
                    && association.CompleteDiskNumbers.Contains(record.Number)
                    && record.BootSystemFlagsKnown;
                // Fails closed: unknown associations count as system-related, just like boot,
                // system or sensitive disks.
                var systemRelated = !associationKnown
                    || record.IsBoot
                    || record.IsSystem
                    || association.SensitiveDiskNumbers.Contains(record.Number);
                var usbConfirmed = confirmedUsb && !contradictory;
                // Reasons build up in a fixed order: first USB, then association, then
                // CreateDisk's identity, system and media reasons, then the duplicate markers.
                string reason = null;
                if (contradictory)
                {
                    reason = AddReason(reason, "USB connection evidence is contradictory.");
                }
                else if (!usbConfirmed)
                {
                    reason = AddReason(reason, "USB connection could not be confirmed.");
                }
                if (!associationKnown)
                {
                    reason = AddReason(reason, "System storage associations are incomplete.");
                }
                var disk = CreateDisk(
                    record,
                    drives,
                    usbConfirmed,
                    associationKnown,
                    systemRelated,
                    reason);
                // Uses counts over all records, dropped ones included. MarkDuplicateNumbers and
                // MarkDuplicateIdentities later repeat the check over kept mappings only, and
                // AddReason skips text already present, so no sentence is repeated.
                if (duplicateNumbers.Contains(record.Number))
                {
                    disk.IdentityReliable = false;
                    disk.SafetyReason = AddReason(disk.SafetyReason, "Physical disk number is ambiguous.");
                }
                if (duplicateIdentities.Contains(disk.Identity))
                {
                    disk.IdentityReliable = false;
                    disk.SafetyReason = AddReason(disk.SafetyReason, "Disk identity is duplicated.");
                }

                mappings.Add(new DiskMapping(record.Number, disk));
            }
            // Kept mappings are grouped again here, so any disk that shares a number or identity
            // with another kept disk is flagged even if the earlier pass missed it.
            MarkDuplicateNumbers(mappings);
            MarkDuplicateIdentities(mappings);
            // Sorts by disk number, then by identity with an ordinal comparison, so the output
            // order does not depend on inventory order.
            var disks = mappings.OrderBy(mapping => mapping.Number)
                .ThenBy(mapping => mapping.Disk.Identity, StringComparer.Ordinal)
                .Select(mapping => mapping.Disk)
                .ToList();
            // The evidence combines one line per resulting disk with the association lines
            // captured while building the context.
            return new UsbDiskMappingResult(disks, BuildStabilityEvidence(disks, association.Evidence));
        }

        /// <summary>
        /// Builds the UsbDisk and appends reasons for an unreliable identity, a system association
        /// and absent media. IsMediaPresent is stored as media present and size greater than zero,
        /// not as the raw flag. Example: media present but size 0 gives IsMediaPresent false and
        /// "No writable media is present."
        /// </summary>
        private static UsbDisk CreateDisk(
            DiskRecord record,
            List<string> driveLetters,
            bool confirmedUsb,
            bool systemAssociationKnown,
            bool systemRelated,
            string initialReason)
        {
            var identityReliable = HasReliableIdentity(record);
            var writableMedia = record.IsMediaPresent && record.Size > 0;
            var reason = initialReason;
            if (!identityReliable)
            {
                reason = AddReason(reason, "Stable PnP and storage identity is incomplete.");
            }
            if (systemRelated)
            {
                // The wording is definite only when associations are known. Otherwise the text
                // says the disk may be associated.
                reason = AddReason(reason, systemAssociationKnown
                    ? "The disk is associated with Windows system storage."
                    : "The disk may be associated with Windows system storage.");
            }
            if (!writableMedia)
            {
                reason = AddReason(reason, "No writable media is present.");
            }

            // DevicePath comes from the disk number: 3 gives \\.\PhysicalDrive3. Model falls back
            // to a fixed placeholder name when blank. Serial, PnP id and storage id are trimmed,
            // with null turned into an empty string.
            return new UsbDisk
            {
                DevicePath = "\\\\.\\PhysicalDrive" + record.Number.ToString(CultureInfo.InvariantCulture),
                Identity = BuildIdentity(record),
                Model = string.IsNullOrWhiteSpace(record.Model) ? "未知 USB 存储设备" : record.Model.Trim(),
                SerialNumber = NormalizeText(record.SerialNumber),
                Size = record.Size,
                DriveLetters = driveLetters,
                IsUsb = confirmedUsb,
                IsSystemRelated = systemRelated,
                PnpInstanceId = NormalizeText(record.PnpInstanceId),
                IsMediaPresent = writableMedia,
                IdentityReliable = identityReliable,
                SystemAssociationKnown = systemAssociationKnown,
                StorageId = NormalizeText(record.UniqueId),
                SafetyReason = reason,
                BusType = record.BusType,
                BusTypeKnown = record.BusTypeKnown,
                StorageIdFormat = record.UniqueIdFormat,
                StorageIdFormatKnown = record.UniqueIdFormatKnown
            };
        }

        /// <summary>
        /// Every member of a group of two or more kept mappings sharing a disk number loses
        /// identity reliability and gets the ambiguity reason.
        /// </summary>
        private static void MarkDuplicateNumbers(IList<DiskMapping> mappings)
        {
            foreach (var group in mappings.GroupBy(mapping => mapping.Number))
            {
                if (group.Count() < 2)
                {
                    continue;
                }
                foreach (var mapping in group)
                {
                    mapping.Disk.IdentityReliable = false;
                    mapping.Disk.SafetyReason = AddReason(
                        mapping.Disk.SafetyReason,
                        "Physical disk number is ambiguous.");
                }
            }
        }

        /// <summary>
        /// Same as MarkDuplicateNumbers, but groups by the identity hash using an ordinal
        /// comparison.
        /// </summary>
        private static void MarkDuplicateIdentities(IList<DiskMapping> mappings)
        {
            foreach (var group in mappings.GroupBy(mapping => mapping.Disk.Identity, StringComparer.Ordinal))
            {
                if (group.Count() < 2)
                {
                    continue;
                }
                foreach (var mapping in group)
                {
                    mapping.Disk.IdentityReliable = false;
                    mapping.Disk.SafetyReason = AddReason(
                        mapping.Disk.SafetyReason,
                        "Disk identity is duplicated.");
                }
            }
        }

        /// <summary>
        /// Plain ordinal substring test, so a reason found inside a longer reason already counts as
        /// present.
        /// </summary>
        private static bool ContainsReason(string reasons, string value)
        {
            return reasons != null && reasons.IndexOf(value, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// True only for a string of length 1 holding NUL. An empty string or two NULs give false.
        /// </summary>
        internal static bool IsNoDriveLetter(string value)
        {
            return value != null && value.Length == 1 && value[0] == VolumeNoDriveLetterCharacter;
        }

        /// <summary>
        /// Raw evidence is captured first, so the inputs are recorded even when the context later
        /// turns out to be unknown. Known starts true only if the snapshot says associations are
        /// known and the partition, page file and crash dump lists are all non-null.
        /// </summary>
        private static AssociationContext BuildAssociationContext(
            DiskInventorySnapshot snapshot,
            IVolumeIdentityResolver resolver)
        {
            var context = new AssociationContext();
            CaptureRawAssociationEvidence(snapshot, context.Evidence);
            context.Known = snapshot.AssociationsKnown
                && snapshot.Partitions != null
                && snapshot.PageFilePaths != null
                && snapshot.CrashDumpPaths != null;
            if (!context.Known)
            {
                return context;
            }

            // Seeds an empty letter list for each inventory disk, so a disk with no partitions
            // still has known drive letters.
            foreach (var disk in snapshot.Disks)
            {
                if (!context.DriveLetters.ContainsKey(disk.Number))
                {
                    context.DriveLetters.Add(disk.Number, new List<string>());
                }
            }

            // Counting pass. A null partition, a negative disk number or partition number 0 clears
            // Known and is not counted. A partition on a disk missing from the inventory, or a
            // repeated disk|partition pair, clears Known but is still counted.
            var countedPartitions = new Dictionary<int, IList<PartitionRecord>>();
            var seenPartitions = new HashSet<string>(StringComparer.Ordinal);
            var knownDisks = new HashSet<int>(snapshot.Disks.Select(disk => disk.Number));
            foreach (var partition in snapshot.Partitions)
            {
                if (partition == null || partition.DiskNumber < 0 || partition.PartitionNumber == 0)
                {
                    context.Known = false;
                    continue;
                }
                if (!knownDisks.Contains(partition.DiskNumber))
                {
                    context.Known = false;
                }
                // Key such as "2|1" for disk 2, partition 1.
                var handle = partition.DiskNumber.ToString(CultureInfo.InvariantCulture)
                    + "|" + partition.PartitionNumber.ToString(CultureInfo.InvariantCulture);
                if (!seenPartitions.Add(handle))
                {
                    context.Known = false;
                }
                IList<PartitionRecord> counted;
                if (!countedPartitions.TryGetValue(partition.DiskNumber, out counted))
                {
                    counted = new List<PartitionRecord>();
                    countedPartitions.Add(partition.DiskNumber, counted);
                }
                counted.Add(partition);
            }
            foreach (var disk in snapshot.Disks)
            {
                IList<PartitionRecord> partitions;
                if (!countedPartitions.TryGetValue(disk.Number, out partitions))
                {
                    partitions = new List<PartitionRecord>();
                }
                // Example: a disk declaring 3 partitions with only 2 records clears Known and
                // stays out of CompleteDiskNumbers, as does a disk whose count is not known.
                if (!disk.NumberOfPartitionsKnown || partitions.Count != (long)disk.NumberOfPartitions)
                {
                    context.Known = false;
                    continue;
                }
                context.CompleteDiskNumbers.Add(disk.Number);
            }

            // Runs even when Known is already false. It fills the drive letters and the
            // volume-to-disk map that the sensitive path lookups depend on.
            foreach (var partition in snapshot.Partitions)
            {
                AddPartitionEvidence(partition, resolver, context);
            }

            string systemRoot;
            // Without a usable system drive, no sensitive path is resolved and the whole context
            // stays unknown.
            if (!TryPrepareSystemRoot(snapshot.SystemDrive, out systemRoot))
            {
                context.Known = false;
                return context;
            }
            // The system root is resolved like any other sensitive path, so the disk that owns its
            // volume becomes sensitive. Rooted page file and crash paths are then joined to this
            // root.
            ResolveSensitivePath("SYSTEM", systemRoot, systemRoot, resolver, context);
            AddSensitivePaths("PAGEFILE", snapshot.PageFilePaths, systemRoot, resolver, context);
            AddSensitivePaths("CRASH", snapshot.CrashDumpPaths, systemRoot, resolver, context);
            return context;
        }

        /// <summary>
        /// Records the inputs verbatim: the association flag and system drive, each disk's declared
        /// partition count, each partition with its access paths, and the page file and crash dump
        /// lists. Missing pieces appear as "&lt;null&gt;". Booleans are written by ToString.
        /// </summary>
        private static void CaptureRawAssociationEvidence(
            DiskInventorySnapshot snapshot,
            ICollection<string> evidence)
        {
            AppendEvidence(evidence, "ASSOCIATION-STATE", snapshot.AssociationsKnown.ToString(), snapshot.SystemDrive);
            foreach (var disk in snapshot.Disks)
            {
                AppendEvidence(evidence, "PARTITION-DECLARATION",
                    disk.Number.ToString(CultureInfo.InvariantCulture),
                    disk.NumberOfPartitionsKnown.ToString(), disk.NumberOfPartitions.ToString(CultureInfo.InvariantCulture));
            }
            if (snapshot.Partitions == null)
            {
                AppendEvidence(evidence, "PARTITIONS", "<null>");
            }
            else
            {
                foreach (var partition in snapshot.Partitions)
                {
                    if (partition == null)
                    {
                        AppendEvidence(evidence, "RAW-PARTITION", "<null>");
                        continue;
                    }
                    AppendEvidence(evidence, "RAW-PARTITION",
                        partition.DiskNumber.ToString(CultureInfo.InvariantCulture),
                        partition.PartitionNumber.ToString(CultureInfo.InvariantCulture),
                        partition.DriveLetter,
                        partition.AccessPaths == null ? "<null>" : "<present>");
                    if (partition.AccessPaths != null)
                    {
                        foreach (var path in partition.AccessPaths)
                        {
                            AppendEvidence(evidence, "RAW-ACCESS",
                                partition.DiskNumber.ToString(CultureInfo.InvariantCulture),
                                partition.PartitionNumber.ToString(CultureInfo.InvariantCulture), path);
                        }
                    }
                }
            }
            CaptureRawPaths("RAW-PAGEFILE", snapshot.PageFilePaths, evidence);
            CaptureRawPaths("RAW-CRASH", snapshot.CrashDumpPaths, evidence);
        }

        /// <summary>
        /// A null list leaves a single "&lt;null&gt;" entry so it can be told apart from an empty
        /// list, which adds nothing.
        /// </summary>
        private static void CaptureRawPaths(string kind, IEnumerable<string> paths, ICollection<string> evidence)
        {
            if (paths == null)
            {
                AppendEvidence(evidence, kind, "<null>");
                return;
            }
            foreach (var path in paths)
            {
                AppendEvidence(evidence, kind, path);
            }
        }

        /// <summary>
        /// Adds a partition's drive letter to its disk, checks that the letter agrees with the
        /// access paths, and binds the partition's single volume to its disk. Invalid partitions
        /// return silently because the counting pass already cleared Known for them. A disk number
        /// missing from the inventory still gets a letter entry.
        /// </summary>
        private static void AddPartitionEvidence(
            PartitionRecord partition,
            IVolumeIdentityResolver resolver,
            AssociationContext context)
        {
            if (partition == null || partition.DiskNumber < 0 || partition.PartitionNumber == 0)
            {
                return;
            }
            IList<string> drives;
            if (!context.DriveLetters.TryGetValue(partition.DiskNumber, out drives))
            {
                drives = new List<string>();
                context.DriveLetters.Add(partition.DiskNumber, drives);
            }
            string declaredDrive = null;
            // Null, whitespace or the NUL marker means no declared letter. A value that is not a
            // letter form clears Known and is not recorded. Example: " e:\ " becomes "E:".
            if (!IsMissingDriveLetter(partition.DriveLetter))
            {
                if (!TryNormalizeDrive(partition.DriveLetter, out declaredDrive))
                {
                    context.Known = false;
                }
                else
                {
                    drives.Add(declaredDrive);
                }
            }
            AppendEvidence(context.Evidence, "PARTITION", partition.DiskNumber.ToString(CultureInfo.InvariantCulture),
                partition.PartitionNumber.ToString(CultureInfo.InvariantCulture), partition.DriveLetter);

            // Null access paths are treated as empty but noted in the evidence.
            var paths = partition.AccessPaths ?? new List<string>();
            if (partition.AccessPaths == null)
            {
                AppendEvidence(context.Evidence, "ACCESS-PATHS-NULL",
                    partition.DiskNumber.ToString(CultureInfo.InvariantCulture),
                    partition.PartitionNumber.ToString(CultureInfo.InvariantCulture));
            }
            var canonicalPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var accessDrives = new List<string>();
            foreach (var path in paths)
            {
                string prepared;
                // No system root is passed, so a rooted path such as "\mnt" fails and clears
                // Known.
                if (!TryPrepareStoragePath(path, null, out prepared))
                {
                    context.Known = false;
                    AppendEvidence(context.Evidence, "ACCESS-FAIL",
                        partition.DiskNumber.ToString(CultureInfo.InvariantCulture),
                        partition.PartitionNumber.ToString(CultureInfo.InvariantCulture), path, prepared);
                    continue;
                }
                string accessDrive;
                // Only drive-root access paths yield a letter: "d:\" or "\\?\D:\" gives "D:".
                // Mount folders and volume GUID paths do not.
                if (TryGetDriveRoot(prepared, out accessDrive))
                {
                    accessDrives.Add(accessDrive);
                }
                string volume;
                // Resolution and canonicalisation must both succeed; the canonical name replaces
                // the resolver's output before comparison.
                if (!resolver.TryResolve(prepared, out volume) || !VolumeIdentity.TryCanonicalize(volume, out volume))
                {
                    context.Known = false;
                    AppendEvidence(context.Evidence, "ACCESS-FAIL",
                        partition.DiskNumber.ToString(CultureInfo.InvariantCulture),
                        partition.PartitionNumber.ToString(CultureInfo.InvariantCulture), path, prepared);
                    continue;
                }
                canonicalPaths.Add(volume);
                AppendEvidence(context.Evidence, "ACCESS",
                    partition.DiskNumber.ToString(CultureInfo.InvariantCulture),
                    partition.PartitionNumber.ToString(CultureInfo.InvariantCulture), path, prepared, volume);
            }
            // Without a declared letter, no drive-root access path may exist. With one, there must
            // be exactly one drive root and it must match. Example: declared "E:" with "E:\" plus
            // a volume GUID path passes; declared "E:" with "F:\" clears Known.
            if (declaredDrive == null)
            {
                if (accessDrives.Count != 0)
                {
                    context.Known = false;
                }
            }
            else if (accessDrives.Count != 1
                || !string.Equals(accessDrives[0], declaredDrive, StringComparison.OrdinalIgnoreCase))
            {
                context.Known = false;
            }

            // All access paths of one partition must land on one volume. With none, the partition
            // binds nothing.
            if (canonicalPaths.Count > 1)
            {
                context.Known = false;
                return;
            }
            if (canonicalPaths.Count == 0)
            {
                return;
            }
            var volumeIdentity = canonicalPaths.First();
            var declaredPartition = partition.DiskNumber.ToString(CultureInfo.InvariantCulture)
                + "|" + partition.PartitionNumber.ToString(CultureInfo.InvariantCulture);
            string ownerPartition;
            // A volume already claimed by a different disk|partition clears Known, and the first
            // owner stays bound.
            if (context.VolumePartitionOwners.TryGetValue(volumeIdentity, out ownerPartition)
                && !string.Equals(ownerPartition, declaredPartition, StringComparison.Ordinal))
            {
                context.Known = false;
                return;
            }
            context.VolumePartitionOwners[volumeIdentity] = declaredPartition;
            // ResolveSensitivePath uses this map to turn a sensitive path's volume into a disk
            // number.
            context.VolumeDiskNumbers[volumeIdentity] = partition.DiskNumber;
        }

        /// <summary>
        /// Accepts only a bare root "X:\" (3 chars) or "\\?\X:\" (7 chars) and returns the
        /// upper-case "X:". Deeper paths return false.
        /// </summary>
        private static bool TryGetDriveRoot(string preparedPath, out string drive)
        {
            drive = null;
            if (preparedPath == null)
            {
                return false;
            }
            if (preparedPath.Length == 3
                && IsAsciiLetter(preparedPath[0])
                && preparedPath[1] == ':'
                && preparedPath[2] == '\\')
            {
                drive = char.ToUpperInvariant(preparedPath[0]) + ":";
                return true;
            }
            if (preparedPath.Length == 7
                && preparedPath.StartsWith("\\\\?\\", StringComparison.Ordinal)
                && IsAsciiLetter(preparedPath[4])
                && preparedPath[5] == ':'
                && preparedPath[6] == '\\')
            {
                drive = char.ToUpperInvariant(preparedPath[4]) + ":";
                return true;
            }
            return false;
        }

        private static bool IsMissingDriveLetter(string value)
        {
            return string.IsNullOrWhiteSpace(value) || IsNoDriveLetter(value);
        }

        /// <summary>
        /// Strips a "\??\" or "\\?\" prefix, then needs a bare letter with an optional colon and
        /// trailing slashes. Example: "\\?\c:\" becomes "c:\", then "C:", then "C:\"; "C:\Windows"
        /// is rejected.
        /// </summary>
        private static bool TryPrepareSystemRoot(string value, out string systemRoot)
        {
            systemRoot = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            var text = value.Trim().Replace('/', '\\');
            if (text.StartsWith("\\??\\", StringComparison.Ordinal))
            {
                text = text.Substring(4);
            }
            else if (text.StartsWith("\\\\?\\", StringComparison.Ordinal))
            {
                text = text.Substring(4);
            }
            string drive;
            if (!TryNormalizeDrive(text, out drive))
            {
                return false;
            }
            systemRoot = drive + "\\";
            return true;
        }

        private static void AddSensitivePaths(string kind, IEnumerable<string> paths, string systemRoot,
            IVolumeIdentityResolver resolver, AssociationContext context)
        {
            // A null list clears Known, while an empty list is accepted.
            if (paths == null)
            {
                context.Known = false;
                return;
            }
            foreach (var path in paths)
            {
                ResolveSensitivePath(kind, path, systemRoot, resolver, context);
            }
        }

        /// <summary>
        /// A failure to prepare, resolve or canonicalise logs kind-FAIL. A volume that no partition
        /// owns logs kind-UNBOUND. Both clear Known. Otherwise the owning disk number becomes
        /// sensitive. A failed prepare leaves prepared null, which is logged as "&lt;null&gt;".
        /// </summary>
        private static void ResolveSensitivePath(string kind, string path, string systemRoot,
            IVolumeIdentityResolver resolver, AssociationContext context)
        {
            string prepared;
            string volume;
            if (!TryPrepareStoragePath(path, systemRoot, out prepared)
                || !resolver.TryResolve(prepared, out volume)
                || !VolumeIdentity.TryCanonicalize(volume, out volume))
            {
                context.Known = false;
                AppendEvidence(context.Evidence, kind + "-FAIL", path, prepared);
                return;
            }
            int number;
            if (!context.VolumeDiskNumbers.TryGetValue(volume, out number))
            {
                context.Known = false;
                AppendEvidence(context.Evidence, kind + "-UNBOUND", path, prepared, volume);
                return;
            }
            AppendEvidence(context.Evidence, kind, path, prepared, volume, number.ToString(CultureInfo.InvariantCulture));
            context.SensitiveDiskNumbers.Add(number);
        }

        /// <summary>
        /// Normalises a storage path to a drive, long-drive or volume GUID form, or rejects it.
        /// Environment variables are expanded first; any leftover %NAME% pattern or control
        /// character rejects the path. Example: "\pagefile.sys" with system root "C:\" becomes
        /// "C:\pagefile.sys", and "c:/dump" becomes "C:\dump".
        /// </summary>
        internal static bool TryPrepareStoragePath(string value, string systemRoot, out string prepared)
        {
            prepared = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            var text = Environment.ExpandEnvironmentVariables(value).Replace('/', '\\');
            if (Regex.IsMatch(text, "%[^%]+%", RegexOptions.CultureInvariant))
            {
                return false;
            }
            foreach (var character in text)
            {
                if (char.IsControl(character))
                {
                    return false;
                }
            }
            // Turns an NT "\??\" prefix into the Win32 "\\?\" form so the checks below treat both
            // alike.
            if (text.StartsWith("\\??\\", StringComparison.Ordinal))
            {
                text = "\\\\?\\" + text.Substring(4);
            }
            // Rejects UNC forms and any other double-backslash path that is not "\\?\", such as
            // "\\.\" device paths.
            if (text.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase)
                || (text.StartsWith("\\\\", StringComparison.Ordinal)
                    && !text.StartsWith("\\\\?\\", StringComparison.Ordinal)))
            {
                return false;
            }
            // A single leading backslash means rooted on the current drive, so it needs a system
            // root to resolve against.
            if (text.StartsWith("\\", StringComparison.Ordinal) && !text.StartsWith("\\\\", StringComparison.Ordinal))
            {
                if (string.IsNullOrEmpty(systemRoot))
                {
                    return false;
                }
                text = systemRoot.TrimEnd('\\') + text;
            }

            var hasDrive = text.Length >= 3
                && IsAsciiLetter(text[0])
                && text[1] == ':'
                && text[2] == '\\';
            var hasLongDrive = text.Length >= 7
                && text.StartsWith("\\\\?\\", StringComparison.Ordinal)
                && IsAsciiLetter(text[4])
                && text[5] == ':'
                && text[6] == '\\';
            // Volume GUID path such as \\?\Volume{...}\, which requires the backslash after the
            // closing brace. Relative paths match none of the three forms and are rejected.
            var hasVolume = Regex.IsMatch(text, "^\\\\\\\\\\?\\\\Volume\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}\\\\",
                RegexOptions.CultureInvariant);
            if (!hasDrive && !hasLongDrive && !hasVolume)
            {
                return false;
            }
            // Only the drive letter is upper-cased; the rest of the path keeps its case.
            if (hasDrive)
            {
                text = char.ToUpperInvariant(text[0]) + text.Substring(1);
            }
            else if (hasLongDrive)
            {
                text = text.Substring(0, 4) + char.ToUpperInvariant(text[4]) + text.Substring(5);
            }
            prepared = text;
            return true;
        }

        /// <summary>
        /// One DISK line per disk, ordered by DevicePath, plus the association lines. The whole set
        /// is then sorted ordinally and joined with "\n", so the final line order is not the
        /// capture order.
        /// </summary>
        private static string BuildStabilityEvidence(IEnumerable<UsbDisk> disks,
            IEnumerable<string> associationEvidence)
        {
            var entries = new List<string>();
            foreach (var disk in disks.OrderBy(value => value.DevicePath, StringComparer.Ordinal))
            {
                AppendEvidence(entries, "DISK", disk.DevicePath, disk.Identity,
                    disk.IsUsb.ToString(), disk.CanChangeAttributes.ToString(), disk.SystemAssociationKnown.ToString(),
                    disk.IsSystemRelated.ToString(), disk.IsMediaPresent.ToString(),
                    disk.IdentityReliable.ToString(), disk.BusTypeKnown.ToString(),
                    disk.BusType.ToString(CultureInfo.InvariantCulture),
                    disk.StorageIdFormatKnown.ToString(),
                    disk.StorageIdFormat.ToString(CultureInfo.InvariantCulture),
                    disk.DriveLetterText, disk.SafetyReason);
            }
            entries.AddRange(associationEvidence);
            return string.Join("\n", entries.OrderBy(value => value, StringComparer.Ordinal));
        }

        /// <summary>
        /// Writes each field as length:value, so "ab","c" gives "2:ab1:c", which differs from
        /// "a","bc" giving "1:a2:bc". Null fields become "&lt;null&gt;".
        /// </summary>
        private static void AppendEvidence(ICollection<string> destination, params string[] fields)
        {
            var builder = new StringBuilder();
            foreach (var field in fields)
            {
                var value = field ?? "<null>";
                builder.Append(value.Length.ToString(CultureInfo.InvariantCulture))
                    .Append(':')
                    .Append(value);
            }
            destination.Add(builder.ToString());
        }

        /// <summary>
        /// Needs a PnP instance id, plus either a serial number or a unique id whose format is
        /// known, non-zero and supported by StorageIdentityCanonicalizer.
        /// </summary>
        private static bool HasReliableIdentity(DiskRecord record)
        {
            var hasInstance = !string.IsNullOrWhiteSpace(record.PnpInstanceId);
            var hasSerial = !string.IsNullOrWhiteSpace(record.SerialNumber);
            var supportedNativeId = !string.IsNullOrWhiteSpace(record.UniqueId)
                && record.UniqueIdFormatKnown
                && record.UniqueIdFormat != 0
                && StorageIdentityCanonicalizer.IsSupportedFormat(record.UniqueIdFormat);
            return hasInstance && (hasSerial || supportedNativeId);
        }

        /// <summary>
        /// Hashes the trimmed, upper-cased PnP id, unique id and serial, the format if known, and
        /// the size. Fields are length-prefixed, so an unknown format contributes "0:". Case and
        /// surrounding spaces do not change the identity.
        /// </summary>
        internal static string BuildIdentity(DiskRecord record)
        {
            var fields = new StringBuilder();
            AppendIdentityField(fields, NormalizeText(record.PnpInstanceId).ToUpperInvariant());
            AppendIdentityField(fields, NormalizeText(record.UniqueId).ToUpperInvariant());
            AppendIdentityField(
                fields,
                record.UniqueIdFormatKnown ? record.UniqueIdFormat.ToString(CultureInfo.InvariantCulture) : string.Empty);
            AppendIdentityField(fields, NormalizeText(record.SerialNumber).ToUpperInvariant());
            AppendIdentityField(fields, record.Size.ToString(CultureInfo.InvariantCulture));
            return Sha256(fields.ToString());
        }

        private static void AppendIdentityField(StringBuilder destination, string value)
        {
            destination.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value);
        }

        /// <summary>
        /// Returns the UTF-8 SHA-256 as 64 lower-case hex characters with no dashes.
        /// </summary>
        private static string Sha256(string value)
        {
            using (var hash = SHA256.Create())
            {
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(value)))
                    .Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// A null side counts as empty. Matching ignores case.
        /// </summary>
        private static bool Intersects(IEnumerable<string> first, IEnumerable<string> second)
        {
            var values = new HashSet<string>(second ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            return (first ?? Enumerable.Empty<string>()).Any(values.Contains);
        }

        /// <summary>
        /// Drops values that do not parse, dedupes ignoring case and sorts ordinally. Example:
        /// ["e:\", "E", "x1"] gives ["E:"]. Null input gives an empty list.
        /// </summary>
        private static List<string> NormalizeDrives(IEnumerable<string> values)
        {
            if (values == null)
            {
                return new List<string>();
            }
            var normalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in values)
            {
                string drive;
                if (TryNormalizeDrive(value, out drive))
                {
                    normalized.Add(drive);
                }
            }
            return normalized.OrderBy(value => value, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Accepts "e" or "e:" with surrounding whitespace and trailing slashes or backslashes, and
        /// returns the upper-case "E:". Anything longer, such as "e:\foo", is rejected.
        /// </summary>
        private static bool TryNormalizeDrive(string value, out string normalized)
        {
            normalized = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            var trimmed = value.Trim().TrimEnd('\\', '/');
            if (trimmed.Length == 1 && IsAsciiLetter(trimmed[0]))
            {
                normalized = char.ToUpperInvariant(trimmed[0]) + ":";
                return true;
            }
            if (trimmed.Length == 2 && IsAsciiLetter(trimmed[0]) && trimmed[1] == ':')
            {
                normalized = char.ToUpperInvariant(trimmed[0]) + ":";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares the invariant upper-case form against the range A to Z.
        /// </summary>
        private static bool IsAsciiLetter(char value)
        {
            var upper = char.ToUpperInvariant(value);
            return upper >= 'A' && upper <= 'Z';
        }

        private static string NormalizeText(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Joins reasons with a single space and skips text already contained, so repeated calls
        /// with the same sentence add it once.
        /// </summary>
        private static string AddReason(string reasons, string value)
        {
            if (string.IsNullOrEmpty(reasons))
            {
                return value;
            }
            return ContainsReason(reasons, value) ? reasons : reasons + " " + value;
        }

        /// <summary>
        /// Shared precondition for Map and MapSnapshotWithEvidence. Number must be known and
        /// non-negative because it forms the device path and keys every lookup.
        /// </summary>
        private static void ValidateRecord(DiskRecord record)
        {
            if (record == null)
            {
                throw new ArgumentNullException("record");
            }
            if (!record.NumberKnown)
            {
                throw new InvalidOperationException("Physical disk number is missing.");
            }
            if (record.Number < 0)
            {
                throw new ArgumentOutOfRangeException("record", "Physical disk number cannot be negative.");
            }
        }

        /// <summary>
        /// Mutable state filled by BuildAssociationContext and AddPartitionEvidence and then read
        /// by MapSnapshotWithEvidence. Volume keys compare ignoring case.
        /// </summary>
        private sealed class AssociationContext
        {
            internal AssociationContext()
            {
                CompleteDiskNumbers = new HashSet<int>();
                SensitiveDiskNumbers = new HashSet<int>();
                DriveLetters = new Dictionary<int, IList<string>>();
                VolumeDiskNumbers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                VolumePartitionOwners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Evidence = new List<string>();
            }

            /// <summary>
            /// Defaults to false. After the initial assignment it is only ever set to false.
            /// </summary>
            internal bool Known { get; set; }
            internal HashSet<int> CompleteDiskNumbers { get; private set; }
            internal HashSet<int> SensitiveDiskNumbers { get; private set; }
            internal IDictionary<int, IList<string>> DriveLetters { get; private set; }
            internal IDictionary<string, int> VolumeDiskNumbers { get; private set; }
            internal IDictionary<string, string> VolumePartitionOwners { get; private set; }
            internal IList<string> Evidence { get; private set; }
        }

        /// <summary>
        /// Pairs a disk number with its UsbDisk so kept disks can be grouped for duplicates and
        /// sorted.
        /// </summary>
        private sealed class DiskMapping
        {
            internal DiskMapping(int number, UsbDisk disk)
            {
                Number = number;
                Disk = disk;
            }

            internal int Number { get; private set; }
            internal UsbDisk Disk { get; private set; }
        }
    }
}
