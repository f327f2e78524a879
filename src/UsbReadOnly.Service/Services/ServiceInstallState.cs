/*
 * Defines the persisted service ownership record as a data contract whose seven members are all
 * required and serialized in a fixed order. CurrentSchemaVersion is the only schema version
 * ServiceInstallStateValidator accepts. ServiceInstallStateStore compares every member when it
 * decides whether the stored ownership still matches a caller's copy.
 */
using System;
using System.Management;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;


namespace UsbReadOnlyGuard
{
    [DataContract]
    internal sealed class ServiceInstallState
    {
        internal const int CurrentSchemaVersion = 1;

        [DataMember(Order = 1, IsRequired = true)]
        public int SchemaVersion { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        public string InstallationId { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        public string ServiceName { get; set; }

        [DataMember(Order = 4, IsRequired = true)]
        public string InstalledExecutablePath { get; set; }

        [DataMember(Order = 5, IsRequired = true)]
        public string InstalledSha256 { get; set; }

        [DataMember(Order = 6, IsRequired = true)]
        public string ProductVersion { get; set; }

        [DataMember(Order = 7, IsRequired = true)]
        public DateTime InstalledUtc { get; set; }
    }
}
