/*
 * Holds the persisted state of one service update, carried by ProtectionTransaction.ServiceUpdate:
 * its stage, the installed, staged and backup paths, the previous and replacement SHA-256 and
 * versions, a rollback flag and the source path.
 */
using System.Runtime.Serialization;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace UsbReadOnlyGuard
{
    [DataContract]
    internal sealed class ServiceUpdateState
    {
        [DataMember(Order = 1, IsRequired = true)]
        public ServiceUpdateStage Stage { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        public string InstalledPath { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        public string StagedPath { get; set; }

        /// <summary>
        /// BackupPath, Rollback and SourcePath are optional, so records without them read as null
        /// or false; all the other members are required.
        /// </summary>
        [DataMember(Order = 4)]
        public string BackupPath { get; set; }

        [DataMember(Order = 5, IsRequired = true)]
        public string PreviousSha256 { get; set; }

        [DataMember(Order = 6, IsRequired = true)]
        public string ReplacementSha256 { get; set; }

        [DataMember(Order = 7, IsRequired = true)]
        public string PreviousVersion { get; set; }

        [DataMember(Order = 8, IsRequired = true)]
        public string ReplacementVersion { get; set; }

        [DataMember(Order = 9)]
        public bool Rollback { get; set; }

        [DataMember(Order = 10)]
        public string SourcePath { get; set; }
    }
}
