/*
 * Produces the list of USB-attached disks from Windows storage data and refuses any result whose
 * evidence changes while it is being read. GetUsbDisks takes two snapshots from a snapshot source
 * and maps each with a device-ancestry classifier and a volume resolver. It returns the second
 * mapping only when both carry the same stability evidence. Each snapshot merges MSFT_Disk and
 * Win32_DiskDrive rows by disk number, then reads partitions, page files, crash dump paths and the
 * system drive. It rereads the disks afterwards and throws if the physical set moved. The file
 * also holds a cfgmgr32 parent-chain walk that decides whether a device sits under a USB node, a
 * result type and starter for background service threads, and creation and verified opening of a
 * per-token named mutex.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Holds three collaborators fixed at construction. The parameterless constructor wires the
    /// Windows implementations; the other accepts any implementations of the same interfaces.
    /// </summary>
    internal sealed class UsbDiskInventory : IUsbDiskInventory
    {
        private readonly IUsbDiskSnapshotSource source;
        private readonly IUsbDeviceAncestry ancestry;
        private readonly IVolumeIdentityResolver resolver;

        internal UsbDiskInventory()
            : this(new WindowsUsbDiskSnapshotSource(), new CfgMgrUsbDeviceAncestry(), new Win32VolumeIdentityResolver())
        {
        }

        internal UsbDiskInventory(
            IUsbDiskSnapshotSource source,
            IUsbDeviceAncestry ancestry,
            IVolumeIdentityResolver resolver)
        {
            // Null dependencies are rejected here, so GetUsbDisks never needs to check them.
            if (source == null) throw new ArgumentNullException("source");
            if (ancestry == null) throw new ArgumentNullException("ancestry");
            if (resolver == null) throw new ArgumentNullException("resolver");
            this.source = source;
            this.ancestry = ancestry;
            this.resolver = resolver;
        }

        /// <summary>
        /// Two independent captures are each mapped. The disks of the second are returned only if
        /// both mappings produced the same StabilityEvidence. A disk inserted, removed or
        /// repartitioned between the captures makes this throw, rather than hand back a list that
        /// may already be out of date.
        /// </summary>
        public IList<UsbDisk> GetUsbDisks()
        {
            UsbDiskMappingResult initial =
                UsbDiskMapper.MapSnapshotWithEvidence(source.Capture(), ancestry, resolver);
            UsbDiskMappingResult final =
                UsbDiskMapper.MapSnapshotWithEvidence(source.Capture(), ancestry, resolver);
            VerifyStableSnapshot(initial, final);
            return final.Disks;
        }

        private static void VerifyStableSnapshot(
            UsbDiskMappingResult initial,
            UsbDiskMappingResult final)
        {
            // Ordinal comparison, so any character difference counts as a change, including case.
            // Two null evidence strings compare equal.
            if (!string.Equals(
                initial.StabilityEvidence,
                final.StabilityEvidence,
                StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Disk safety evidence changed during enumeration.");
            }
        }
    }

    /// <summary>
    /// Turns raw crash-control registry values into expanded paths, in the fixed order DumpFile,
    /// DedicatedDumpFile, MinidumpDir. DumpFile and MinidumpDir must be present. DedicatedDumpFile
    /// appears only when it is set and not blank, so the result has two or three entries.
    /// </summary>
    internal static class CrashDumpPathMapper
    {
        internal static IList<string> Extract(IDictionary<string, object> values)
        {
            // A null dictionary is treated the same as a missing registry key.
            if (values == null) throw new InvalidOperationException("Windows crash dump configuration is unavailable.");
            List<string> result = new List<string>();
            AddRequired(values, "DumpFile", result);
            AddOptional(values, "DedicatedDumpFile", result);
            AddRequired(values, "MinidumpDir", result);
            return result;
        }

        /// <summary>
        /// Throws when the value is absent, is not a string, or is blank. Otherwise the value is
        /// trimmed and then its environment variables are expanded. For example, "
        /// %SystemRoot%\MEMORY.DMP " becomes C:\Windows\MEMORY.DMP when SystemRoot is C:\Windows.
        /// </summary>
        private static void AddRequired(
            IDictionary<string, object> values,
            string name,
            ICollection<string> result)
        {
            object raw;
            if (!values.TryGetValue(name, out raw)) throw new InvalidOperationException("Windows crash dump configuration is incomplete.");
            string path = raw as string;
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Windows crash dump path is missing or has an unsupported type.");
            // Expansion happens here because the registry reader asks for the unexpanded text.
            result.Add(Environment.ExpandEnvironmentVariables(path.Trim()));
        }

        /// <summary>
        /// Differs from AddRequired: an absent value or a blank string is silently skipped.
        /// </summary>
        private static void AddOptional(
            IDictionary<string, object> values,
            string name,
            ICollection<string> result)
        {
            object raw;
            if (!values.TryGetValue(name, out raw)) return;
            string path = raw as string;
            // A value that is present but not a string still throws. A null raw value also lands
            // here, because the as-cast yields null.
            if (path == null) throw new InvalidOperationException("Windows crash dump path has an unsupported type.");
            if (!string.IsNullOrWhiteSpace(path)) result.Add(Environment.ExpandEnvironmentVariables(path.Trim()));
        }
    }

    /// <summary>
    /// Null means the partition reported no access paths and gives an empty list. Anything other
    /// than a string array throws. Each element is kept untrimmed, and a blank element throws
    /// rather than being dropped, so the result never holds an empty entry.
    /// </summary>
    internal static class PartitionAccessPathMapper
    {
        internal static IList<string> ConvertAccessPaths(object value)
        {
            if (value == null) return new List<string>();
            string[] raw = value as string[];
            if (raw == null) throw new InvalidOperationException("MSFT_Partition AccessPaths must be a string array.");
            List<string> result = new List<string>();
            foreach (string item in raw)
            {
                if (string.IsNullOrWhiteSpace(item)) throw new InvalidOperationException("MSFT_Partition AccessPaths contains an empty path.");
                result.Add(item);
            }
            return result;
        }
    }

    internal static class PartitionCountMapper
    {
        /// <summary>
        /// Returns 0 with known false for a null value, so callers must read known to tell "not
        /// reported" from "zero partitions". Only a boxed uint is accepted; an int or ulong throws
        /// instead of being converted.
        /// </summary>
        internal static uint Convert(object value, out bool known)
        {
            if (value == null) { known = false; return 0; }
            if (!(value is uint)) throw new InvalidOperationException("MSFT_Disk NumberOfPartitions must be an unsigned 32-bit integer.");
            known = true;
            return (uint)value;
        }
    }

    /// <summary>
    /// Builds a DiskInventorySnapshot from an IWindowsDiskDataReader. The WMI namespaces and the
    /// registry path here are used by the static Core readers that WindowsDiskDataReader forwards
    /// to.
    /// </summary>
    internal sealed class WindowsUsbDiskSnapshotSource : IUsbDiskSnapshotSource
    {
        private const string StorageNamespace = @"\\.\ROOT\Microsoft\Windows\Storage";
        private const string CimNamespace = @"\\.\ROOT\CIMV2";
        private const string CrashControlPath = @"SYSTEM\CurrentControlSet\Control\CrashControl";
        private readonly IWindowsDiskDataReader reader;

        internal WindowsUsbDiskSnapshotSource()
            : this(new WindowsDiskDataReader())
        {
        }

        internal WindowsUsbDiskSnapshotSource(IWindowsDiskDataReader reader)
        {
            if (reader == null) throw new ArgumentNullException("reader");
            this.reader = reader;
        }

        /// <summary>
        /// Disk records are read before and after the association reads. The partitions, page files
        /// and dump paths are accepted only if the physical disk set did not change in between. The
        /// second read is the one stored. AssociationsKnown is always set true by this source.
        /// </summary>
        public DiskInventorySnapshot Capture()
        {
            IList<DiskRecord> initial = reader.ReadDiskRecords();
            DiskInventorySnapshot snapshot = new DiskInventorySnapshot();
            snapshot.AssociationsKnown = true;
            snapshot.Partitions = reader.ReadPartitions();
            snapshot.PageFilePaths = reader.ReadPageFilePaths();
            snapshot.CrashDumpPaths = reader.ReadCrashDumpPaths();
            snapshot.SystemDrive = reader.ReadSystemDrive();
            IList<DiskRecord> final = reader.ReadDiskRecords();
            VerifyPhysicalSnapshot(initial, final);
            snapshot.Disks = final;
            return snapshot;
        }

        private static void VerifyPhysicalSnapshot(
            IList<DiskRecord> initial,
            IList<DiskRecord> final)
        {
            // Keys are sorted before comparison, so a different WMI enumeration order alone does
            // not count as a change.
            string[] initialKeys = BuildPhysicalSnapshotKeys(initial);
            string[] finalKeys = BuildPhysicalSnapshotKeys(final);
            if (!initialKeys.SequenceEqual(finalKeys, StringComparer.Ordinal))
            {
                throw new InvalidOperationException("Physical disk inventory changed while reading associations.");
            }
        }

        /// <summary>
        /// Builds one pipe-joined key per disk from its number, identity, partition count, bus
        /// type, boot/system flags and media presence, each value together with its known flag
        /// where it has one. Booleans print as True/False. For example, disk 3 with two known
        /// partitions starts "3|", then its identity, then "|True|2|". A null record, an unknown
        /// number or a negative number throws.
        /// </summary>
        private static string[] BuildPhysicalSnapshotKeys(IList<DiskRecord> records)
        {
            if (records == null) throw new InvalidOperationException("Physical disk inventory is unavailable.");
            List<string> keys = new List<string>();
            foreach (DiskRecord record in records)
            {
                if (record == null || !record.NumberKnown || record.Number < 0)
                {
                    throw new InvalidOperationException("Physical disk inventory contains an invalid disk number.");
                }

                keys.Add(
                    record.Number.ToString(CultureInfo.InvariantCulture)
                    + "|"
                    + UsbDiskMapper.BuildIdentity(record)
                    + "|"
                    + record.NumberOfPartitionsKnown.ToString()
                    + "|"
                    + record.NumberOfPartitions.ToString(CultureInfo.InvariantCulture)
                    + "|"
                    + record.BusTypeKnown.ToString()
                    + "|"
                    + record.BusType.ToString(CultureInfo.InvariantCulture)
                    + "|"
                    + record.BootSystemFlagsKnown.ToString()
                    + "|"
                    + record.IsBoot.ToString()
                    + "|"
                    + record.IsSystem.ToString()
                    + "|"
                    + record.IsMediaPresent.ToString());
            }

            // Ordinal sort keeps duplicates, so a disk listed twice is compared as two separate
            // entries.
            return keys.OrderBy(key => key, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Reads Win32_DiskDrive first and indexes it by disk number, then enumerates MSFT_Disk.
        /// Each MSFT_Disk row is enriched with the matching legacy row's interface type and PnP id,
        /// and with its model, serial and size as fallbacks. Legacy rows whose number never
        /// appeared in MSFT_Disk are appended afterwards, with every storage-only field marked
        /// unknown. Duplicate MSFT_Disk numbers are not rejected, because seen is only a set.
        /// </summary>
        internal static IList<DiskRecord> ReadDiskRecordsCore()
        {
            IList<LegacyDiskRecord> legacyDisks = ReadLegacyDisks();
            Dictionary<int, LegacyDiskRecord> legacyIndex = IndexLegacyDisks(legacyDisks);
            List<DiskRecord> records = new List<DiskRecord>();
            HashSet<int> seen = new HashSet<int>();

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                CreateScope(StorageNamespace),
                new ObjectQuery("SELECT Number, BusType, FriendlyName, SerialNumber, UniqueId, UniqueIdFormat, Size, NumberOfPartitions, IsBoot, IsSystem FROM MSFT_Disk")))
            using (ManagementObjectCollection objects = searcher.Get())
            {
                foreach (ManagementObject disk in objects)
                {
                    // Each WMI object is disposed as soon as its properties have been copied.
                    using (disk)
                    {
                        int number = ReadRequiredDiskNumber(disk, "Number", "MSFT_Disk");
                        LegacyDiskRecord legacy;
                        // Leaves legacy null when Win32_DiskDrive had no row with this number.
                        // Every later use of legacy guards on that.
                        legacyIndex.TryGetValue(number, out legacy);
                        seen.Add(number);
                        object busTypeValue = disk["BusType"];
                        object uniqueIdFormatValue = disk["UniqueIdFormat"];
                        object sizeValue = disk["Size"];
                        bool numberOfPartitionsKnown;
                        // Throws for a non-null count that is not a uint, aborting the whole read.
                        uint numberOfPartitions = PartitionCountMapper.Convert(
                            disk["NumberOfPartitions"],
                            out numberOfPartitionsKnown);
                        object bootValue = disk["IsBoot"];
                        object systemValue = disk["IsSystem"];
                        // Prefers the MSFT_Disk size, then the legacy size, then 0. For example, a
                        // null MSFT_Disk Size with a legacy Size of 16000000000 yields
                        // 16000000000.
                        long reportedSize = sizeValue == null
                            ? (legacy == null ? 0L : legacy.Size)
                            : Convert.ToInt64(sizeValue, CultureInfo.InvariantCulture);
                        // A missing BusType or UniqueIdFormat becomes 0, with its Known flag
                        // false. IsMediaPresent needs a positive size and a legacy MediaLoaded
                        // that is not false; a missing legacy row or a null MediaLoaded does not
                        // block it. BootSystemFlagsKnown is true only when both IsBoot and
                        // IsSystem were reported.
                        records.Add(new DiskRecord
                        {
                            Number = number,
                            NumberKnown = true,
                            BusType = busTypeValue == null ? 0 : Convert.ToUInt32(busTypeValue, CultureInfo.InvariantCulture),
                            BusTypeKnown = busTypeValue != null,
                            InterfaceType = legacy == null ? null : legacy.InterfaceType,
                            PnpInstanceId = legacy == null ? null : legacy.PnpInstanceId,
                            Model = FirstNonBlank(Convert.ToString(disk["FriendlyName"], CultureInfo.InvariantCulture), legacy == null ? null : legacy.Model),
                            SerialNumber = FirstNonBlank(Convert.ToString(disk["SerialNumber"], CultureInfo.InvariantCulture), legacy == null ? null : legacy.SerialNumber),
                            UniqueId = Convert.ToString(disk["UniqueId"], CultureInfo.InvariantCulture),
                            UniqueIdFormat = uniqueIdFormatValue == null ? 0 : Convert.ToInt32(uniqueIdFormatValue, CultureInfo.InvariantCulture),
                            UniqueIdFormatKnown = uniqueIdFormatValue != null,
                            Size = reportedSize,
                            NumberOfPartitions = numberOfPartitions,
                            NumberOfPartitionsKnown = numberOfPartitionsKnown,
                            IsMediaPresent = reportedSize > 0
                                && (legacy == null || !legacy.MediaLoaded.HasValue || legacy.MediaLoaded.Value),
                            IsBoot = bootValue != null && Convert.ToBoolean(bootValue, CultureInfo.InvariantCulture),
                            IsSystem = systemValue != null && Convert.ToBoolean(systemValue, CultureInfo.InvariantCulture),
                            BootSystemFlagsKnown = bootValue != null && systemValue != null
                        });
                    }
                }
            }

            // These disks exist only in Win32_DiskDrive. Boot and system are reported as false but
            // flagged unknown, so callers relying on the flags can tell.
            foreach (LegacyDiskRecord legacy in legacyDisks)
            {
                if (seen.Contains(legacy.Number)) continue;
                records.Add(new DiskRecord
                {
                    Number = legacy.Number,
                    NumberKnown = true,
                    BusType = 0,
                    BusTypeKnown = false,
                    InterfaceType = legacy.InterfaceType,
                    PnpInstanceId = legacy.PnpInstanceId,
                    Model = legacy.Model,
                    SerialNumber = legacy.SerialNumber,
                    UniqueId = null,
                    UniqueIdFormat = 0,
                    UniqueIdFormatKnown = false,
                    Size = legacy.Size,
                    NumberOfPartitions = 0,
                    NumberOfPartitionsKnown = false,
                    IsMediaPresent = legacy.Size > 0
                            && (!legacy.MediaLoaded.HasValue || legacy.MediaLoaded.Value),
                    IsBoot = false,
                    IsSystem = false,
                    BootSystemFlagsKnown = false
                });
            }

            return records;
        }

        /// <summary>
        /// Uses Win32_DiskDrive Index as the disk number. String properties go through
        /// Convert.ToString, so a missing one becomes an empty string. MediaLoaded stays null when
        /// it is not reported, rather than defaulting to false.
        /// </summary>
        private static IList<LegacyDiskRecord> ReadLegacyDisks()
        {
            List<LegacyDiskRecord> records = new List<LegacyDiskRecord>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                CreateScope(CimNamespace),
                new ObjectQuery("SELECT Index, PNPDeviceID, InterfaceType, Model, SerialNumber, Size, MediaLoaded FROM Win32_DiskDrive")))
            using (ManagementObjectCollection objects = searcher.Get())
            {
                foreach (ManagementObject disk in objects)
                {
                    using (disk)
                    {
                        int number = ReadRequiredDiskNumber(disk, "Index", "Win32_DiskDrive");
                        object sizeValue = disk["Size"];
                        object mediaLoadedValue = disk["MediaLoaded"];
                        records.Add(new LegacyDiskRecord
                        {
                            Number = number,
                            PnpInstanceId = Convert.ToString(disk["PNPDeviceID"], CultureInfo.InvariantCulture),
                            InterfaceType = Convert.ToString(disk["InterfaceType"], CultureInfo.InvariantCulture),
                            Model = Convert.ToString(disk["Model"], CultureInfo.InvariantCulture),
                            SerialNumber = Convert.ToString(disk["SerialNumber"], CultureInfo.InvariantCulture),
                            Size = sizeValue == null ? 0L : Convert.ToInt64(sizeValue, CultureInfo.InvariantCulture),
                            MediaLoaded = mediaLoadedValue == null
                                ? (bool?)null
                                : Convert.ToBoolean(mediaLoadedValue, CultureInfo.InvariantCulture)
                        });
                    }
                }
            }
            return records;
        }

        /// <summary>
        /// Duplicate numbers throw, because merging by number would otherwise be ambiguous.
        /// </summary>
        private static Dictionary<int, LegacyDiskRecord> IndexLegacyDisks(IEnumerable<LegacyDiskRecord> records)
        {
            Dictionary<int, LegacyDiskRecord> index = new Dictionary<int, LegacyDiskRecord>();
            foreach (LegacyDiskRecord record in records)
            {
                if (index.ContainsKey(record.Number)) throw new InvalidOperationException("Win32_DiskDrive returned duplicate disk numbers.");
                index.Add(record.Number, record);
            }
            return index;
        }

        /// <summary>
        /// Each partition must carry a non-negative DiskNumber and a non-zero uint PartitionNumber,
        /// or the whole read throws. A null DriveLetter stays null. Access paths are validated by
        /// PartitionAccessPathMapper.
        /// </summary>
        internal static IList<PartitionRecord> ReadPartitionsCore()
        {
            List<PartitionRecord> partitions = new List<PartitionRecord>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                CreateScope(StorageNamespace),
                new ObjectQuery("SELECT DiskNumber, PartitionNumber, DriveLetter, AccessPaths FROM MSFT_Partition")))
            using (ManagementObjectCollection objects = searcher.Get())
            {
                foreach (ManagementObject partition in objects)
                {
                    using (partition)
                    {
                        partitions.Add(new PartitionRecord
                        {
                            DiskNumber = ReadRequiredDiskNumber(partition, "DiskNumber", "MSFT_Partition"),
                            PartitionNumber = ReadRequiredPartitionNumber(partition),
                            DriveLetter = partition["DriveLetter"] == null ? null : Convert.ToString(partition["DriveLetter"], CultureInfo.InvariantCulture),
                            AccessPaths = PartitionAccessPathMapper.ConvertAccessPaths(partition["AccessPaths"])
                        });
                    }
                }
            }
            return partitions;
        }

        /// <summary>
        /// Returns an empty list when there are no page files. A blank Name throws instead of being
        /// skipped, so a partial list is never returned.
        /// </summary>
        internal static IList<string> ReadPageFilePathsCore()
        {
            List<string> paths = new List<string>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                CreateScope(CimNamespace),
                new ObjectQuery("SELECT Name FROM Win32_PageFileUsage")))
            using (ManagementObjectCollection objects = searcher.Get())
            {
                foreach (ManagementObject item in objects)
                {
                    using (item)
                    {
                        string path = Convert.ToString(item["Name"], CultureInfo.InvariantCulture);
                        if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Win32_PageFileUsage returned an empty path.");
                        paths.Add(path);
                    }
                }
            }
            return paths;
        }

        /// <summary>
        /// Opens the 64-bit registry view, so a 32-bit process reads the same key. Only names
        /// actually present are copied, matched case-insensitively, so an absent required name
        /// surfaces as an error in CrashDumpPathMapper. DoNotExpandEnvironmentNames keeps the raw
        /// text, and the mapper expands it exactly once.
        /// </summary>
        internal static IList<string> ReadCrashDumpPathsCore()
        {
            string[] names = new[] { "DumpFile", "DedicatedDumpFile", "MinidumpDir" };
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = root.OpenSubKey(CrashControlPath, false))
            {
                if (key == null) throw new InvalidOperationException("Windows crash dump configuration is unavailable.");
                HashSet<string> present = new HashSet<string>(key.GetValueNames(), StringComparer.OrdinalIgnoreCase);
                foreach (string name in names)
                {
                    if (present.Contains(name)) values.Add(name, key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                }
            }
            return CrashDumpPathMapper.Extract(values);
        }

        /// <summary>
        /// Null throws with the class and property named in the message. Convert.ToInt32 accepts
        /// any convertible numeric value and throws OverflowException above int.MaxValue; negative
        /// values are rejected explicitly.
        /// </summary>
        private static int ReadRequiredDiskNumber(
            ManagementObject item,
            string propertyName,
            string sourceName)
        {
            object value = item[propertyName];
            if (value == null) throw new InvalidOperationException(sourceName + " did not return " + propertyName + ".");
            int number = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            if (number < 0) throw new InvalidOperationException(sourceName + " returned a negative disk number.");
            return number;
        }

        /// <summary>
        /// Stricter than disk numbers: the value must be a boxed uint, and zero is rejected.
        /// </summary>
        private static uint ReadRequiredPartitionNumber(ManagementObject item)
        {
            object value = item["PartitionNumber"];
            if (value == null) throw new InvalidOperationException("MSFT_Partition did not return PartitionNumber.");
            if (!(value is uint)) throw new InvalidOperationException("MSFT_Partition PartitionNumber must be an unsigned 32-bit integer.");
            uint number = (uint)value;
            if (number == 0) throw new InvalidOperationException("MSFT_Partition returned partition number zero.");
            return number;
        }

        /// <summary>
        /// A whitespace-only preferred value falls back, even when the fallback is itself null or
        /// blank.
        /// </summary>
        private static string FirstNonBlank(string preferred, string fallback)
        {
            return string.IsNullOrWhiteSpace(preferred) ? fallback : preferred;
        }

        /// <summary>
        /// Connects eagerly, so a namespace failure throws here before the query runs. Each query
        /// gets its own new scope.
        /// </summary>
        private static ManagementScope CreateScope(string path)
        {
            ManagementScope scope = new ManagementScope(path);
            scope.Connect();
            return scope;
        }

        /// <summary>
        /// One Win32_DiskDrive row. A null MediaLoaded means the property was not reported.
        /// </summary>
        private sealed class LegacyDiskRecord
        {
            internal int Number { get; set; }
            internal string PnpInstanceId { get; set; }
            internal string InterfaceType { get; set; }
            internal string Model { get; set; }
            internal string SerialNumber { get; set; }
            internal long Size { get; set; }
            internal bool? MediaLoaded { get; set; }
        }
    }

    /// <summary>
    /// Forwards to the static Core readers. ReadSystemDrive returns whatever the SystemDrive
    /// environment variable holds, null when unset.
    /// </summary>
    internal sealed class WindowsDiskDataReader : IWindowsDiskDataReader
    {
        public IList<DiskRecord> ReadDiskRecords()
        {
            return WindowsUsbDiskSnapshotSource.ReadDiskRecordsCore();
        }

        public IList<PartitionRecord> ReadPartitions()
        {
            return WindowsUsbDiskSnapshotSource.ReadPartitionsCore();
        }

        public IList<string> ReadPageFilePaths()
        {
            return WindowsUsbDiskSnapshotSource.ReadPageFilePathsCore();
        }

        public IList<string> ReadCrashDumpPaths()
        {
            return WindowsUsbDiskSnapshotSource.ReadCrashDumpPathsCore();
        }

        public string ReadSystemDrive()
        {
            return Environment.GetEnvironmentVariable("SystemDrive");
        }
    }

    /// <summary>
    /// Classifies a PnP instance id as USB, non-USB or unknown by walking its device-node parents
    /// through cfgmgr32.
    /// </summary>
    internal sealed class CfgMgrUsbDeviceAncestry : IUsbDeviceAncestry
    {
        private const int CrSuccess = 0;
        private const int CrNoSuchDevNode = 13;
        private const int MaximumDepth = 64;

        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", CharSet = CharSet.Unicode)]
        private static extern int CM_Locate_DevNode(out uint device, string deviceId, uint flags);

        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Parent")]
        private static extern int CM_Get_Parent(out uint parent, uint device, uint flags);

        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_ID_Size")]
        private static extern int CM_Get_Device_ID_Size(out uint length, uint device, uint flags);

        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_IDW", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_Device_ID(uint device, StringBuilder buffer, int bufferLength, uint flags);

        /// <summary>
        /// A blank id is Unknown. An id that itself starts with USB\ or USBSTOR\ is ConfirmedUsb
        /// without any native call. Otherwise the node is located and the walk climbs at most
        /// MaximumDepth levels, checking each node's id. A USB id anywhere gives ConfirmedUsb.
        /// Reaching a node with no parent gives ConfirmedNonUsb. A revisited node, an unreadable
        /// id, any other error or running out of depth gives Unknown.
        /// </summary>
        public UsbConnectionState Classify(string pnpInstanceId)
        {
            string current = NormalizeDeviceId(pnpInstanceId);
            if (current == null) return UsbConnectionState.Unknown;
            if (IsUsbDeviceId(current)) return UsbConnectionState.ConfirmedUsb;

            uint device;
            if (CM_Locate_DevNode(out device, current, 0) != CrSuccess)
            {
                return UsbConnectionState.Unknown;
            }

            HashSet<uint> visited = new HashSet<uint>();
            for (int depth = 0; depth < MaximumDepth; depth++)
            {
                // The visited set stops a cyclic parent chain from looping until the depth limit.
                if (!visited.Add(device)) return UsbConnectionState.Unknown;
                string deviceId = ReadDeviceId(device);
                if (deviceId == null) return UsbConnectionState.Unknown;
                if (IsUsbDeviceId(deviceId)) return UsbConnectionState.ConfirmedUsb;

                uint parent;
                int parentResult = CM_Get_Parent(out parent, device, 0);
                // Only this result counts as reaching the top of the tree. Every other non-success
                // code stays Unknown.
                if (parentResult == CrNoSuchDevNode) return UsbConnectionState.ConfirmedNonUsb;
                if (parentResult != CrSuccess) return UsbConnectionState.Unknown;
                device = parent;
            }
            return UsbConnectionState.Unknown;
        }

        /// <summary>
        /// The size call gives the id length, and the extra character leaves room for the
        /// terminating null. The checked cast throws OverflowException rather than wrapping. A null
        /// return on any failure makes Classify report Unknown.
        /// </summary>
        private static string ReadDeviceId(uint device)
        {
            uint length;
            if (CM_Get_Device_ID_Size(out length, device, 0) != CrSuccess) return null;
            StringBuilder buffer = new StringBuilder(checked((int)length + 1));
            if (CM_Get_Device_ID(device, buffer, buffer.Capacity, 0) != CrSuccess) return null;
            return NormalizeDeviceId(buffer.ToString());
        }

        /// <summary>
        /// Blank becomes null; anything else is trimmed and upper-cased with invariant rules, so
        /// ids compare consistently.
        /// </summary>
        private static string NormalizeDeviceId(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();
        }

        private static bool IsUsbDeviceId(string value)
        {
            return value.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith(@"USBSTOR\", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Either Started with a thread and no failure, or not started with a failure and no thread.
    /// The constructor throws for any other combination, and the two factories are the only way to
    /// build one.
    /// </summary>
    internal sealed class ServiceBackgroundThreadStartResult
    {
        private ServiceBackgroundThreadStartResult(
            bool started,
            System.Threading.Thread thread,
            Exception failure)
        {
            if (started != (thread != null) || started == (failure != null))
            {
                throw new ArgumentException("The background thread start result is invalid.");
            }
            Started = started;
            Thread = thread;
            Failure = failure;
        }

        internal bool Started { get; private set; }
        internal System.Threading.Thread Thread { get; private set; }
        internal Exception Failure { get; private set; }

        internal static ServiceBackgroundThreadStartResult StartedThread(
            System.Threading.Thread thread)
        {
            if (thread == null) throw new ArgumentNullException("thread");
            return new ServiceBackgroundThreadStartResult(true, thread, null);
        }

        internal static ServiceBackgroundThreadStartResult NotStarted(Exception failure)
        {
            if (failure == null) throw new ArgumentNullException("failure");
            return new ServiceBackgroundThreadStartResult(false, null, failure);
        }
    }

    internal sealed class SystemServiceBackgroundThreadStarter :
        IServiceBackgroundThreadStarter
    {
        internal static readonly SystemServiceBackgroundThreadStarter Instance =
            new SystemServiceBackgroundThreadStarter();

        private SystemServiceBackgroundThreadStarter() { }

        /// <summary>
        /// Marks the thread as background so it does not keep the process alive, and names it
        /// before starting. A failure from Start is returned as NotStarted, while
        /// OutOfMemoryException and StackOverflowException are rethrown. Exceptions from the Thread
        /// constructor are outside the try and propagate.
        /// </summary>
        public ServiceBackgroundThreadStartResult Start(
            System.Threading.ThreadStart callback,
            string name)
        {
            if (callback == null) throw new ArgumentNullException("callback");
            System.Threading.Thread thread =
                new System.Threading.Thread(callback);
            thread.IsBackground = true;
            thread.Name = name;
            try
            {
                thread.Start();
                return ServiceBackgroundThreadStartResult.StartedThread(thread);
            }
            catch (Exception exception)
            {
                if (exception is OutOfMemoryException ||
                    exception is StackOverflowException)
                {
                    throw;
                }
                return ServiceBackgroundThreadStartResult.NotStarted(exception);
            }
        }
    }

    /// <summary>
    /// Single shared instance that creates or opens a named mutex per token, using the name from
    /// ProtectionPauseLifetimeOwner.Name and the security from SecureStateMutex.
    /// </summary>
    internal sealed class WindowsProtectionPauseLifetimeKernel :
        IProtectionPauseLifetimeKernel
    {
        internal static readonly WindowsProtectionPauseLifetimeKernel Instance =
            new WindowsProtectionPauseLifetimeKernel();

        private WindowsProtectionPauseLifetimeKernel() { }

        /// <summary>
        /// Creates the mutex already owned and with the required security. If a mutex of that name
        /// already existed, ownership is false, so the handle is disposed and the call throws. A
        /// caller therefore only ever receives a newly created mutex it owns.
        /// </summary>
        public System.Threading.Mutex CreateOwned(string token)
        {
            bool ownership;
            System.Threading.Mutex mutex = new System.Threading.Mutex(
                true,
                ProtectionPauseLifetimeOwner.Name(token),
                out ownership,
                SecureStateMutex.CreateRequiredSecurity());
            if (!ownership)
            {
                mutex.Dispose();
                throw new InvalidOperationException(
                    "The protection pause lifetime already exists.");
            }
            return mutex;
        }

        /// <summary>
        /// OpenExisting throws when no mutex has the name. ReadPermissions is requested so the ACL
        /// can be read and checked. If the check fails, the handle is disposed before rethrowing so
        /// it does not leak.
        /// </summary>
        public System.Threading.Mutex OpenVerified(string token)
        {
            System.Threading.Mutex mutex =
                System.Threading.Mutex.OpenExisting(
                    ProtectionPauseLifetimeOwner.Name(token),
                    System.Security.AccessControl.MutexRights.Modify |
                        System.Security.AccessControl.MutexRights.ReadPermissions |
                        System.Security.AccessControl.MutexRights.Synchronize);
            try
            {
                SecureStateMutex.ValidateRequiredSecurity(mutex.GetAccessControl());
                return mutex;
            }
            catch
            {
                mutex.Dispose();
                throw;
            }
        }
    }
}
