/*
 * Defines the persisted record of a protection transaction and of each device it owns, both
 * serialized as data contracts. The members ordered 11 to 19 route their setters through
 * MarkVersionedMember, which records one bit per member only while deserialization runs. Callers
 * can then ask, through HasAnySerializedVersionedMember and HasAllSerializedVersionedMembers,
 * which of those members the stored data held. OnDeserializing resets fields to the defaults a
 * stored record implies. OnDeserialized hands the finished object to
 * ProtectionTransactionValidator and turns any structural error into a SerializationException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Per-device entry in OwnedDevices: the device key and disk, its read-only state before the
    /// change, and flags for the attempted change, the attempted restore and the verified change.
    /// </summary>
    [DataContract]
    internal sealed class OwnedDeviceState
    {
        [DataMember(Order = 1, IsRequired = true)]
        public string DeviceKey { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        public UsbDisk Disk { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        public bool OriginalReadOnly { get; set; }

        [DataMember(Order = 4, IsRequired = true)]
        public bool ReadOnlyChangeAttempted { get; set; }

        [DataMember(Order = 5, IsRequired = true)]
        public bool RestoreAttempted { get; set; }

        /// <summary>
        /// Unlike the members above, this one is not required, so a stored entry without it
        /// deserializes with the value false.
        /// </summary>
        [DataMember(Order = 6)]
        public bool ReadOnlyChangeVerified { get; set; }
    }

    [DataContract]
    internal sealed class ProtectionTransaction
    {
        /// <summary>
        /// Only new instances receive this value; stored records that omit SchemaVersion are read
        /// as version 1 instead (see OnDeserializing).
        /// </summary>
        internal const int CurrentSchemaVersion = 2;

        private int schemaVersion = CurrentSchemaVersion;
        private ProtectionMode mode = ProtectionMode.AllReadOnly;
        private ProtectionTransitionOperation operation =
            ProtectionTransitionOperation.None;
        private ProtectionMode targetMode = ProtectionMode.AllReadOnly;
        private long sourceConfigurationVersion;
        private long targetConfigurationVersion;
        private List<OwnedDeviceState> ownedDevices = new List<OwnedDeviceState>();
        private ServiceUpdateState serviceUpdate;
        private InstallOperationState installOperation;
        private ServiceUninstallStage uninstallStage = ServiceUninstallStage.None;
        /// <summary>
        /// True only between the OnDeserializing and OnDeserialized callbacks; MarkVersionedMember
        /// records bits only while it holds.
        /// </summary>
        private bool isDeserializing;
        private bool wasDeserialized;
        /// <summary>
        /// One bit per versioned member, from 1 for SchemaVersion through 256 for UninstallStage;
        /// there are nine bits, so 511 means every one of them was present in the data.
        /// </summary>
        private int versionedMemberMask;

        /// <summary>
        /// Deserialization does not call this constructor, so in that case Disks holds whatever
        /// list the stored data gives.
        /// </summary>
        internal ProtectionTransaction()
        {
            Disks = new List<DiskSnapshot>();
        }

        [DataMember(Order = 1)]
        public string Id { get; set; }

        [DataMember(Order = 2)]
        public DateTime CreatedUtc { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        public TransactionStage Stage { get; set; }

        [DataMember(Order = 4)]
        public RegistryDwordSnapshot OfficialOriginal { get; set; }

        [DataMember(Order = 5)]
        public RegistryDwordSnapshot CompatibilityOriginal { get; set; }

        [DataMember(Order = 6)]
        public bool OfficialChangeAttempted { get; set; }

        [DataMember(Order = 7)]
        public bool CompatibilityChangeAttempted { get; set; }

        [DataMember(Order = 8)]
        public List<DiskSnapshot> Disks { get; set; }

        [DataMember(Order = 9)]
        public bool OfficialRestoreAttempted { get; set; }

        [DataMember(Order = 10)]
        public bool CompatibilityRestoreAttempted { get; set; }

        [DataMember(Order = 11)]
        public int SchemaVersion
        {
            get { return schemaVersion; }
            set
            {
                schemaVersion = value;
                MarkVersionedMember(1);
            }
        }

        [DataMember(Order = 12)]
        public ProtectionMode Mode
        {
            get { return mode; }
            set
            {
                mode = value;
                MarkVersionedMember(2);
            }
        }

        [DataMember(Order = 13)]
        public ProtectionTransitionOperation Operation
        {
            get { return operation; }
            set
            {
                operation = value;
                MarkVersionedMember(4);
            }
        }

        [DataMember(Order = 14)]
        public ProtectionMode TargetMode
        {
            get { return targetMode; }
            set
            {
                targetMode = value;
                MarkVersionedMember(8);
            }
        }

        [DataMember(Order = 15)]
        public long SourceConfigurationVersion
        {
            get { return sourceConfigurationVersion; }
            set
            {
                sourceConfigurationVersion = value;
                MarkVersionedMember(16);
            }
        }

        [DataMember(Order = 16)]
        public long TargetConfigurationVersion
        {
            get { return targetConfigurationVersion; }
            set
            {
                targetConfigurationVersion = value;
                MarkVersionedMember(32);
            }
        }

        [DataMember(Order = 17)]
        public List<OwnedDeviceState> OwnedDevices
        {
            get { return ownedDevices; }
            set
            {
                ownedDevices = value;
                MarkVersionedMember(64);
            }
        }

        [DataMember(Order = 18)]
        public ServiceUpdateState ServiceUpdate
        {
            get { return serviceUpdate; }
            set
            {
                serviceUpdate = value;
                MarkVersionedMember(128);
            }
        }

        [DataMember(Order = 19)]
        public ServiceUninstallStage UninstallStage
        {
            get { return uninstallStage; }
            set
            {
                uninstallStage = value;
                MarkVersionedMember(256);
            }
        }

        [DataMember(Order = 20)]
        public bool OfficialChangeVerified { get; set; }

        [DataMember(Order = 21)]
        public bool CompatibilityChangeVerified { get; set; }

        /// <summary>
        /// No bit is set for this member, and EmitDefaultValue = false leaves it out of the output
        /// when it is null, so records without an install operation omit it.
        /// </summary>
        [DataMember(Order = 22, EmitDefaultValue = false)]
        public InstallOperationState InstallOperation
        {
            get { return installOperation; }
            set { installOperation = value; }
        }

        internal bool HasAnySerializedVersionedMember
        {
            get { return versionedMemberMask != 0; }
        }

        internal bool HasAllSerializedVersionedMembers
        {
            // Example: a record holding only SchemaVersion and Mode gives a mask of 1 | 2 = 3, so
            // HasAnySerializedVersionedMember is true and this property is false.
            get { return versionedMemberMask == 511; }
        }

        internal bool WasDeserialized
        {
            get { return wasDeserialized; }
        }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            // The serializer skips constructors and field initializers, so these assignments
            // supply the defaults instead; members absent from the data keep these values.
            isDeserializing = true;
            wasDeserialized = false;
            versionedMemberMask = 0;
            // This runs before any member is read, so a record without SchemaVersion reads as
            // version 1 rather than CurrentSchemaVersion.
            schemaVersion = 1;
            mode = ProtectionMode.AllReadOnly;
            targetMode = ProtectionMode.AllReadOnly;
            operation = ProtectionTransitionOperation.None;
            ownedDevices = new List<OwnedDeviceState>();
            serviceUpdate = null;
            installOperation = null;
            uninstallStage = ServiceUninstallStage.None;
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Cleared first so that setters called later, outside deserialization, leave the mask
            // unchanged.
            isDeserializing = false;
            wasDeserialized = true;
            string structuralError =
                ProtectionTransactionValidator.GetStructuralError(this);
            // Throwing here makes the whole read fail, so no caller receives an object the
            // validator rejected.
            if (structuralError != null)
                throw new SerializationException(structuralError);
        }

        private void MarkVersionedMember(int bit)
        {
            // Outside deserialization the setter only stores the value, so normal assignments
            // never change what the mask reports about the stored data.
            if (isDeserializing) versionedMemberMask |= bit;
        }
    }
}
