/*
 * Fakes the Windows-facing parts of the protection core in memory, so the real coordinators,
 * inventory, registry gateway and serializers run unchanged in tests. CoreDisks models disks,
 * their read-only attribute and their volumes. CoreRegistry, CoreJournal, CorePolicies and
 * CoreApprovals hold registry values and serialized state documents. CoreRig builds one of each
 * and joins the service-side objects over them. Every object in a rig shares those instances, so a
 * write by one, such as a disk attribute or a saved journal, is what the others read next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;

namespace UsbReadOnlyGuard.Tests
{
    // A machine with one internal system disk (C:) and any number of plugged USB disks. It is the snapshot
    // source, ancestry and volume resolver the real UsbDiskInventory reads, and the disk attribute gateway.
    internal sealed class CoreDisks : IUsbDiskSnapshotSource, IUsbDeviceAncestry, IVolumeIdentityResolver,
        IDiskAttributeGateway, IConditionalDiskAttributeGateway
    {
        /// <summary>
        /// Volume path for C:, used both in the capture and by TryResolve; it is exactly 49
        /// characters long, which matches the cut TryResolve makes on volume paths.
        /// </summary>
        private const string SystemVolume = @"\\?\Volume{00000000-0000-0000-0000-0000000000c0}\";
        /// <summary>
        /// Plugged USB disks keyed by disk number; the sorted order makes Capture list them by
        /// ascending number after the system disk.
        /// </summary>
        private readonly SortedDictionary<int, DiskRecord> usb = new SortedDictionary<int, DiskRecord>();
        /// <summary>
        /// Read-only attribute per disk number. Entries survive Unplug, so a disk plugged again
        /// under the same number keeps the attribute it had.
        /// </summary>
        private readonly Dictionary<int, bool> readOnly = new Dictionary<int, bool>();
        /// <summary>
        /// Drive letter per disk number; it also survives Unplug and is overwritten on the next
        /// Plug.
        /// </summary>
        private readonly Dictionary<int, string> letters = new Dictionary<int, string>();

        /// <summary>
        /// Counts only writes that reached the attribute store; a write refused through FailWrites
        /// is not counted.
        /// </summary>
        internal int Writes { get; private set; }
        /// <summary>
        /// When set, every SetReadOnly throws IOException before touching any state, and
        /// TrySetReadOnly turns that into an unconfirmed attempt.
        /// </summary>
        internal bool FailWrites { get; set; }

        /// <summary>
        /// Adds or replaces a one-partition USB disk with bus type 7 and a USBSTOR instance id
        /// built from the serial.
        /// </summary>
        internal void Plug(int number, string serial, string letter = null)
        {
            // The default letter counts up from D by disk number: disk 1 gets E, and disk 2 gets
            // F.
            letters[number] = letter ?? ((char)('D' + number)).ToString();
            usb[number] = new DiskRecord
            {
                Number = number, NumberKnown = true, BusType = 7, BusTypeKnown = true, InterfaceType = "USB",
                PnpInstanceId = @"USBSTOR\DISK&VEN_TEST&PROD_STICK\" + serial + "&0",
                Model = "Test Stick " + serial, SerialNumber = serial,
                Size = 16L * 1024 * 1024 * 1024, NumberOfPartitions = 1, NumberOfPartitionsKnown = true,
                IsMediaPresent = true, IsBoot = false, IsSystem = false, BootSystemFlagsKnown = true
            };
            // A first plug starts writable. A replug keeps the earlier attribute, including one
            // set by SetExternally.
            if (!readOnly.ContainsKey(number)) readOnly[number] = false;
        }

        /// <summary>
        /// Only the disk record is dropped. Capture, TryResolve and attribute calls stop seeing the
        /// disk, while its letter and attribute stay for a later Plug.
        /// </summary>
        internal void Unplug(int number) { usb.Remove(number); }
        internal bool ReadOnly(int number) { return readOnly[number]; }
        /// <summary>
        /// Changes the attribute outside the product, bypassing FailWrites and the Writes count, to
        /// stage an external change; it also accepts a number that was never plugged.
        /// </summary>
        internal void SetExternally(int number, bool value) { readOnly[number] = value; }

        /// <summary>
        /// Builds a fresh snapshot on each call. Disk 0, the boot and system disk on C:, comes
        /// first, followed by each plugged USB disk with one partition, its letter and its volume
        /// path.
        /// </summary>
        public DiskInventorySnapshot Capture()
        {
            List<DiskRecord> disks = new List<DiskRecord>
            {
                new DiskRecord
                {
                    // A SCSI instance id, so Classify reports the system disk as confirmed
                    // non-USB.
                    Number = 0, NumberKnown = true, BusType = 11, BusTypeKnown = true, InterfaceType = "IDE",
                    PnpInstanceId = @"SCSI\DISK&VEN_NVME\4&1&0&000000", Model = "System", SerialNumber = "SYS",
                    Size = 512L * 1024 * 1024 * 1024, NumberOfPartitions = 1, NumberOfPartitionsKnown = true,
                    IsMediaPresent = true, IsBoot = true, IsSystem = true, BootSystemFlagsKnown = true
                }
            };
            // C: lists both its drive root and SystemVolume as access paths, so both forms resolve
            // to the same volume.
            List<PartitionRecord> partitions = new List<PartitionRecord>
            {
                new PartitionRecord { DiskNumber = 0, PartitionNumber = 1, DriveLetter = "C", AccessPaths = new List<string> { @"C:\", SystemVolume } }
            };
            foreach (DiskRecord record in usb.Values)
            {
                disks.Add(TestCopy.Shallow(record));
                partitions.Add(new PartitionRecord
                {
                    DiskNumber = record.Number, PartitionNumber = 1, DriveLetter = Letter(record.Number),
                    AccessPaths = new List<string> { Letter(record.Number) + @":\", Volume(record.Number) }
                });
            }
            // Page file and crash dump paths all sit on C:, the system drive.
            return new DiskInventorySnapshot
            {
                Disks = disks, AssociationsKnown = true, Partitions = partitions, SystemDrive = "C:",
                PageFilePaths = new List<string> { @"C:\pagefile.sys" },
                CrashDumpPaths = new List<string> { @"C:\Windows\MEMORY.DMP", @"C:\Windows\Minidump" }
            };
        }

        /// <summary>
        /// Only the USBSTOR prefix counts as USB, compared case-sensitively. Null and every other
        /// id are reported as confirmed non-USB, never as unknown.
        /// </summary>
        public UsbConnectionState Classify(string pnpInstanceId)
        {
            return pnpInstanceId != null && pnpInstanceId.StartsWith(@"USBSTOR\", StringComparison.Ordinal)
                ? UsbConnectionState.ConfirmedUsb : UsbConnectionState.ConfirmedNonUsb;
        }

        /// <summary>
        /// Maps a volume path, an extended \\?\ path or a plain path to a volume path by its drive
        /// letter. Letters compare case-sensitively, so "c:\" fails. The letter of an unplugged
        /// disk fails too, and a null path throws NullReferenceException.
        /// </summary>
        public bool TryResolve(string path, out string volume)
        {
            volume = null;
            // Keeps the first 49 characters, the length of a full volume path with its trailing
            // backslash, so any folder after it is dropped; a shorter string throws
            // ArgumentOutOfRangeException.
            if (path.StartsWith(@"\\?\Volume{", StringComparison.Ordinal)) { volume = path.Substring(0, 49); return true; }
            // For \\?\E:\x the letter is at index 4; for E:\x it is at index 0.
            string drive = path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path.Substring(4, 1) : path.Substring(0, 1);
            if (drive == "C") { volume = SystemVolume; return true; }
            foreach (int number in usb.Keys)
                if (Letter(number) == drive) { volume = Volume(number); return true; }
            return false;
        }

        /// <summary>
        /// Throws IOException through Number when the disk is not plugged.
        /// </summary>
        public bool IsReadOnly(UsbDisk expectedDisk) { return readOnly[Number(expectedDisk)]; }

        /// <summary>
        /// FailWrites is checked before the disk lookup, so a failing write throws the same
        /// IOException whether or not the disk is plugged.
        /// </summary>
        public void SetReadOnly(UsbDisk expectedDisk, bool value)
        {
            if (FailWrites) throw new IOException("The disk refused the attribute change.");
            Writes++;
            readOnly[Number(expectedDisk)] = value;
        }

        /// <summary>
        /// Compare-and-set over the attribute. A target that is already in place is a no-op the
        /// core does not own. An observed value that differs from the caller's expectation is an
        /// external conflict. Otherwise the write is made. Example: with expected false, observed
        /// false and target true, the write happens and ConfirmedOwned is returned; if
        /// SetExternally had already set true, the result is NoChangeNotOwned.
        /// </summary>
        public ProtectionMutationResult TrySetReadOnly(UsbDisk expectedDisk, bool expectedCurrentReadOnly, bool value)
        {
            // This read sits outside the try, so an unplugged disk throws IOException out of this
            // method instead of becoming an unconfirmed attempt.
            bool observed = IsReadOnly(expectedDisk);
            if (observed == value) return ProtectionMutationResult.NoChangeNotOwned();
            if (observed != expectedCurrentReadOnly) return ProtectionMutationResult.ExternalConflict();
            try { SetReadOnly(expectedDisk, value); }
            catch (IOException exception) { return ProtectionMutationResult.AttemptedUnconfirmed(exception); }
            return ProtectionMutationResult.ConfirmedOwned();
        }

        /// <summary>
        /// Parses the number after the PhysicalDrive prefix of the device path, so
        /// \\.\PhysicalDrive2 gives 2, and refuses disks that are not plugged now.
        /// </summary>
        private int Number(UsbDisk disk)
        {
            int number = int.Parse(disk.DevicePath.Substring(@"\\.\PhysicalDrive".Length), CultureInfo.InvariantCulture);
            if (!usb.ContainsKey(number)) throw new IOException("The disk is not connected.");
            return number;
        }

        private string Letter(int number) { return letters[number]; }

        /// <summary>
        /// Gives each USB disk a distinct volume path by writing its number as 12 lowercase hex
        /// digits in the last GUID group: disk 1 ends in 000000000001, and disk 10 ends in
        /// 00000000000a.
        /// </summary>
        private static string Volume(int number)
        {
            return @"\\?\Volume{00000000-0000-0000-0000-" + number.ToString("x12", CultureInfo.InvariantCulture) + @"}\";
        }
    }

    /// <summary>
    /// Registry held as a map from value address to snapshot; a missing key means the value does
    /// not exist.
    /// </summary>
    internal sealed class CoreRegistry : IRegistryBackend
    {
        internal readonly Dictionary<string, RegistryDwordSnapshot> Values = new Dictionary<string, RegistryDwordSnapshot>();

        /// <summary>
        /// Returns the stored number, or null when the value is absent, so tests can check that a
        /// value was deleted.
        /// </summary>
        internal int? Dword(string address)
        {
            RegistryDwordSnapshot value;
            return Values.TryGetValue(address, out value) ? value.Value : (int?)null;
        }

        /// <summary>
        /// Returns a new snapshot on each call. A stored entry keeps its own IsDword, so a test can
        /// plant a value of another type. An absent value reads as Exists false.
        /// </summary>
        public RegistryDwordSnapshot Read(string address)
        {
            RegistryDwordSnapshot value;
            return Values.TryGetValue(address, out value)
                ? new RegistryDwordSnapshot { Exists = true, IsDword = value.IsDword, Value = value.Value }
                : new RegistryDwordSnapshot { Exists = false, IsDword = true };
        }

        /// <summary>
        /// Replaces any earlier value, including a non-DWORD one, with a DWORD.
        /// </summary>
        public void WriteDword(string address, int value) { Values[address] = new RegistryDwordSnapshot { Exists = true, IsDword = true, Value = value }; }
        /// <summary>
        /// Removing an absent value is a no-op.
        /// </summary>
        public void Delete(string address) { Values.Remove(address); }
    }

    // Keeps each state document as the bytes the product's serializer writes and validates like the secure
    // state files: invalid documents are refused on save.
    internal sealed class CoreJournal : IProtectionStateStore
    {
        /// <summary>
        /// Shared by the validator and the serializer; it throws if asked for update evidence.
        /// </summary>
        private readonly IServiceUpdateJournalEvidenceInspector inspector = new CoreNoUpdateInspector();
        /// <summary>
        /// Serialized journal; null means no journal exists.
        /// </summary>
        private byte[] document;

        internal int Saves { get; private set; }
        /// <summary>
        /// When set, Load throws it even if a document is stored, to simulate an unreadable
        /// journal.
        /// </summary>
        internal Exception LoadFailure;
        public bool Exists { get { return document != null; } }

        /// <summary>
        /// Each call deserializes the stored bytes again. Changes a test makes to a returned
        /// transaction are not written back unless it calls Save.
        /// </summary>
        public ProtectionTransaction Load()
        {
            if (LoadFailure != null) throw LoadFailure;
            if (document == null) throw new FileNotFoundException("No protection journal.");
            using (MemoryStream stream = new MemoryStream(document))
                return new JsonProtectionTransactionSerializer(inspector).Read(stream);
        }

        /// <summary>
        /// Validates before writing, so a refused transaction leaves the stored bytes and Saves
        /// unchanged. The bytes are what the real serializer writes, so Load exercises the real
        /// read path.
        /// </summary>
        public void Save(ProtectionTransaction transaction)
        {
            string error = ProtectionTransactionValidator.GetError(transaction, inspector);
            if (error != null) throw new ArgumentException(error, "transaction");
            using (MemoryStream stream = new MemoryStream())
            {
                new JsonProtectionTransactionSerializer(inspector).Write(stream, transaction);
                document = stream.ToArray();
            }
            Saves++;
        }

        /// <summary>
        /// Afterwards Exists is false, and Load throws FileNotFoundException unless LoadFailure is
        /// set.
        /// </summary>
        public void Delete() { document = null; }
    }

    /// <summary>
    /// Any capture throws, so a test that reaches update-journal evidence fails loudly.
    /// </summary>
    internal sealed class CoreNoUpdateInspector : IServiceUpdateJournalEvidenceInspector
    {
        public ServiceUpdateJournalEvidenceObservation CaptureEphemeralJournalEvidence(string expectedDirectory, IList<string> paths)
        {
            throw new NotSupportedException("No service update is staged in these tests.");
        }
    }

    internal sealed class CorePolicies : IDevicePolicyStore
    {
        private byte[] document;

        /// <summary>
        /// Null when nothing has been saved, unlike LoadOrCreate.
        /// </summary>
        internal DevicePolicyConfiguration Current
        {
            get { DevicePolicyConfiguration value; return TryLoad(out value) ? value : null; }
        }

        public bool TryLoad(out DevicePolicyConfiguration configuration)
        {
            configuration = null;
            if (document == null) return false;
            using (MemoryStream stream = new MemoryStream(document))
                configuration = new JsonDevicePolicyConfigurationSerializer().Read(stream);
            return true;
        }

        public DevicePolicyConfiguration LoadOrCreate()
        {
            DevicePolicyConfiguration value;
            // With nothing saved, the policy reads as version 0 with mode Off, the base for a
            // first change passing expected version 0.
            return TryLoad(out value) ? value : new DevicePolicyConfiguration { Version = 0, Mode = ProtectionMode.Off };
        }

        /// <summary>
        /// Optimistic save: the stored version, 0 when empty, must equal expected.Version, and the
        /// replacement must be exactly one higher. Example: from an empty store, expected 0 with
        /// replacement 1 succeeds; a second save still passing expected 0 throws, because the store
        /// now holds 1. Only the Version of expected is compared.
        /// </summary>
        public void Save(DevicePolicyConfiguration expected, DevicePolicyConfiguration replacement)
        {
            // Validation runs before the version check, so an invalid replacement throws
            // ArgumentException even when the versions are stale.
            if (DevicePolicyConfigurationValidator.GetError(replacement) != null) throw new ArgumentException("replacement");
            if (LoadOrCreate().Version != expected.Version || replacement.Version != expected.Version + 1)
                throw new InvalidOperationException("Device policy configuration version is stale.");
            using (MemoryStream stream = new MemoryStream())
            {
                new JsonDevicePolicyConfigurationSerializer().Write(stream, replacement);
                document = stream.ToArray();
            }
        }

        public void Delete() { document = null; }
    }

    /// <summary>
    /// Approval state store. Unlike CorePolicies it has no version check, and Current never reads
    /// as null.
    /// </summary>
    internal sealed class CoreApprovals : IDeviceApprovalStateStore
    {
        private byte[] document;

        internal DeviceApprovalState Current { get { return LoadOrCreate(); } }

        public DeviceApprovalState LoadOrCreate()
        {
            DeviceApprovalState state;
            // Without a saved document, the state is DeviceApprovalStateStore.CreateNormal().
            return TryLoad(out state) ? state : DeviceApprovalStateStore.CreateNormal();
        }

        public bool TryLoad(out DeviceApprovalState state)
        {
            state = null;
            if (document == null) return false;
            using (MemoryStream stream = new MemoryStream(document))
                state = new JsonDeviceApprovalStateSerializer().Read(stream);
            return true;
        }

        /// <summary>
        /// An invalid state throws ArgumentException and keeps the earlier document.
        /// </summary>
        public void Save(DeviceApprovalState state)
        {
            string error = DeviceApprovalStateValidator.GetError(state);
            if (error != null) throw new ArgumentException(error, "state");
            using (MemoryStream stream = new MemoryStream())
            {
                new JsonDeviceApprovalStateSerializer().Write(stream, state);
                document = stream.ToArray();
            }
        }

        public void Delete() { document = null; }
    }

    /// <summary>
    /// Fixed answers, so the edition and support checks always see a known, supported, non-Home
    /// system.
    /// </summary>
    internal sealed class CorePlatform : IPlatformInfo
    {
        public bool IsHomeEdition { get { return false; } }
        public bool IsEditionKnown { get { return true; } }
        public bool IsSupportedOperatingSystem { get { return true; } }
        public string Description { get { return "Windows 11 Pro"; } }
    }

    // The service side of the protection core, joined as UsbProtectionServiceComposition.Create joins it,
    // over fake Windows parts.
    internal sealed class CoreRig
    {
        /// <summary>
        /// The one CoreDisks serves as snapshot source, ancestry, volume resolver and attribute
        /// gateway for every object built below.
        /// </summary>
        internal readonly CoreDisks Disks = new CoreDisks();
        internal readonly CoreRegistry Registry = new CoreRegistry();
        internal readonly CoreJournal Journal = new CoreJournal();
        internal readonly CorePolicies Policies = new CorePolicies();
        internal readonly CoreApprovals Approvals = new CoreApprovals();
        internal readonly TestIntent Intent = new TestIntent();
        internal readonly TestGate Gate = new TestGate();
        internal readonly TestEnforcer Enforcer = new TestEnforcer();
        /// <summary>
        /// The clock starts at a fixed UTC instant, so timestamps are repeatable.
        /// </summary>
        internal readonly TestClock Clock = new TestClock(new DateTime(2026, 6, 1, 8, 0, 0, DateTimeKind.Utc));
        internal readonly IUsbDiskInventory Inventory;
        internal readonly RegistryPolicyGateway PolicyGateway;
        internal readonly IProtectionModeCoordinator Coordinator;
        internal readonly UsbDeviceRuleReconciler Reconciler;
        internal readonly DeviceApprovalCoordinator ApprovalCoordinator;

        internal CoreRig()
        {
            // One CoreDisks fills all three inventory roles, so snapshots, USB classification and
            // volume resolution always agree.
            Inventory = new UsbDiskInventory(Disks, Disks, Disks);
            PolicyGateway = new RegistryPolicyGateway(Registry);
            IPlatformInfo platform = new CorePlatform();
            // The mode coordinator is wrapped by the device-control layer. That layer shares
            // Enforcer, Approvals, Policies and Inventory with the reconciler and approval
            // coordinator built below.
            Coordinator = new DeviceControlSynchronizedProtectionModeCoordinator(
                new ProtectionModeCoordinator(PolicyGateway, Inventory, Disks, Journal, Policies,
                    new RunningServiceHealth("0.9.29.0"), Gate, Clock, platform, new CoreNoUpdateInspector(), Intent),
                Enforcer, Approvals, Policies, Inventory);
            // The reconciler works on the same journal, policies, gate and intent as the
            // coordinator, so a mode switch is what the next Reconcile sees.
            Reconciler = new UsbDeviceRuleReconciler(Inventory, Disks, Journal, Policies,
                new GlobalWritePolicyProbe(PolicyGateway, platform), Gate, Intent,
                new DeviceArrivalFailSafe(Approvals, Enforcer, PolicyGateway, Clock));
            // Receives the wrapped coordinator, so approval-driven changes pass through the same
            // coordinator as direct calls.
            ApprovalCoordinator = new DeviceApprovalCoordinator(Approvals, Policies, Inventory, Enforcer, Gate, Coordinator);
        }

        /// <summary>
        /// Null means the policy value is absent from the fake registry.
        /// </summary>
        internal int? Official { get { return Registry.Dword(RegistryPolicyGateway.OfficialValue); } }
        internal int? Compatibility { get { return Registry.Dword(RegistryPolicyGateway.CompatibilityValue); } }
        /// <summary>
        /// Stays 0 until the first saved policy change.
        /// </summary>
        internal long Version { get { return Policies.LoadOrCreate().Version; } }

        /// <summary>
        /// Finds the disk by its PhysicalDrive path in a fresh inventory read and returns its
        /// authorization key; throws if that disk number is not plugged.
        /// </summary>
        internal string KeyOf(int number)
        {
            foreach (UsbDisk disk in Inventory.GetUsbDisks())
                if (disk.DevicePath == @"\\.\PhysicalDrive" + number.ToString(CultureInfo.InvariantCulture))
                    return DeviceAuthorizationKey.Build(disk);
            throw new InvalidOperationException("Disk " + number + " is not connected.");
        }
    }
}
