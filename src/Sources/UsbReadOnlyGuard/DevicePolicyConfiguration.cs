/*
 * Serializable policy settings: a schema version, a version number, a protection mode and an
 * allowlist of device records keyed by DeviceKey. The constructor presets the current schema
 * version and an empty list. DataContractSerializer does not run constructors, so a deserialized
 * instance holds only what the payload carries. IsRequired members make reading fail when their
 * element is missing. DevicePolicyConfigurationValidator enforces the value rules.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace UsbReadOnlyGuard {
    [DataContract]
    internal sealed class AllowedDeviceRecord {
        [DataMember(Order = 1, IsRequired = true)]
        public string DeviceKey { get; set; }
        [DataMember(Order = 2)]
        public string Model { get; set; }
        [DataMember(Order = 3)]
        public string SerialSuffix { get; set; }
        [DataMember(Order = 4)]
        public long Size { get; set; }
        [DataMember(Order = 5, IsRequired = true)]
        public System.DateTime AddedUtc { get; set; }
    }

    [DataContract]
    internal sealed class DevicePolicyConfiguration {
        internal const int CurrentSchemaVersion = 1;

        internal DevicePolicyConfiguration() {
            SchemaVersion = CurrentSchemaVersion;
            AllowedDevices = new List<AllowedDeviceRecord>();
        }

        [DataMember(Order = 1, IsRequired = true)]
        public int SchemaVersion { get; set; }
        [DataMember(Order = 2, IsRequired = true)]
        public long Version { get; set; }
        [DataMember(Order = 3, IsRequired = true)]
        public ProtectionMode Mode { get; set; }
        [DataMember(Order = 4, IsRequired = true)]
        public List<AllowedDeviceRecord> AllowedDevices { get; set; }
    }
}
