/*
 * Holds the persisted state of one install operation: its stage, the install directory, the
 * installed and staged paths, the planned SHA-256 and version, the source path, a planned
 * installation id and time, and whether the directory was created by the operation.
 * ProtectionTransaction carries it in its InstallOperation member.
 */
using System;
using System.Management;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.ServiceProcess;

namespace UsbReadOnlyGuard
{
    [DataContract]
    internal sealed class InstallOperationState
    {
        /// <summary>
        /// Every member is IsRequired, so reading a record that lacks any one of them throws a
        /// SerializationException rather than leaving a default value.
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        public ServiceInstallStage Stage { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        public string InstallDirectoryPath { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        public string InstalledPath { get; set; }

        [DataMember(Order = 4, IsRequired = true)]
        public string StagedPath { get; set; }

        [DataMember(Order = 5, IsRequired = true)]
        public string PlannedSha256 { get; set; }

        [DataMember(Order = 6, IsRequired = true)]
        public string PlannedVersion { get; set; }

        [DataMember(Order = 7, IsRequired = true)]
        public bool DirectoryCreatedByOperation { get; set; }

        [DataMember(Order = 8, IsRequired = true)]
        public string SourcePath { get; set; }

        [DataMember(Order = 9, IsRequired = true)]
        public string PlannedInstallationId { get; set; }

        [DataMember(Order = 10, IsRequired = true)]
        public DateTime PlannedInstalledUtc { get; set; }
    }
}
