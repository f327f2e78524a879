/*
 * Guards the audit storage root. The root must be the product's fixed audit directory on a fixed
 * local volume whose drive letter resolves to a single system or boot disk on an approved bus.
 * Both the directory and its parent must carry the required access rules. ValidateAndPrepare runs
 * all of these checks, including the disk lookup through the Windows Storage management namespace,
 * and creates the directory with the required security when it is absent. ValidateExisting repeats
 * the identity, drive type and ACL checks without the disk lookup or creation, and ValidateForRead
 * applies it only when the directory already exists.
 */
using System;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace UsbReadOnlyGuard
{
    internal sealed class WindowsInternalAuditStorageRootGuard : IAuditStorageRootGuard, IAuditLogRootGuard
    {
        private const uint DriveFixed = 3;

        public void ValidateAndPrepare(string root)
        {
            // Both sides are fully normalized and stripped of trailing separators before a
            // case-insensitive comparison, so D:\Data\Audit\ and d:\data\audit match.
            string expectedRoot = Path.GetFullPath(ProductIdentity.AuditRoot)
                .TrimEnd(Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
            string actualRoot = Path.GetFullPath(root).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(expectedRoot, actualRoot,
                StringComparison.OrdinalIgnoreCase))
                throw new SecurityException(
                    "Production USB audit storage must use the product audit directory.");
            string volumeRoot = Path.GetPathRoot(actualRoot);
            // The root must be drive-letter form such as C:\, with a colon second. A UNC root such
            // as \\server\share fails before the drive type is queried.
            if (string.IsNullOrWhiteSpace(volumeRoot) || volumeRoot.Length < 3 ||
                volumeRoot[1] != ':' ||
                SecureStatePathNative.GetDriveType(volumeRoot) != DriveFixed)
                throw new SecurityException(
                    "USB audit storage must use a registered fixed local volume.");
            // Only a volume that passed the checks above reaches the physical-disk lookup. That
            // lookup throws if the disk cannot be confirmed.
            ValidateInternalDisk(volumeRoot[0]);
            // The parent must already exist with the required ACL; it is never created here, so
            // storage does not start under a parent without those rules.
            string programData = Path.GetDirectoryName(actualRoot);
            if (string.IsNullOrWhiteSpace(programData) ||
                !Directory.Exists(programData))
                throw new SecurityException(
                    "The protected product data directory must exist before audit storage starts.");
            SecureStateDirectory.ValidateRequiredSecurity(
                Directory.GetAccessControl(programData));
            // The directory is created with the required security when absent and then validated
            // in every case, so an existing directory with other rules is rejected rather than
            // repaired.
            if (!Directory.Exists(actualRoot))
                Directory.CreateDirectory(actualRoot,
                    SecureStateDirectory.CreateRequiredSecurity());
            SecureStateDirectory.ValidateRequiredSecurity(
                Directory.GetAccessControl(actualRoot));
        }

        /// <summary>
        /// Unlike ValidateAndPrepare, a missing directory is an error here. The drive-letter form
        /// and physical disk are not rechecked.
        /// </summary>
        public void ValidateExisting(string root)
        {
            string expectedRoot = Path.GetFullPath(ProductIdentity.AuditRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string actualRoot = Path.GetFullPath(root).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(expectedRoot, actualRoot,
                    StringComparison.OrdinalIgnoreCase) ||
                !Directory.Exists(actualRoot))
                throw new SecurityException(
                    "The protected USB audit storage directory identity changed while the service was running.");
            string volumeRoot = Path.GetPathRoot(actualRoot);
            if (string.IsNullOrWhiteSpace(volumeRoot) ||
                SecureStatePathNative.GetDriveType(volumeRoot) != DriveFixed)
                throw new SecurityException(
                    "The USB audit storage volume is no longer a fixed local volume.");
            string programData = Path.GetDirectoryName(actualRoot);
            if (string.IsNullOrWhiteSpace(programData) ||
                !Directory.Exists(programData))
                throw new SecurityException(
                    "The protected USB audit storage parent directory disappeared while the service was running.");
            SecureStateDirectory.ValidateRequiredSecurity(
                Directory.GetAccessControl(programData));
            SecureStateDirectory.ValidateRequiredSecurity(
                Directory.GetAccessControl(actualRoot));
        }

        // 日志窗口读取前的检查：目录尚未创建时没有日志可读；已存在的目录必须通过与服务相同的身份和 ACL 检查。
        public bool ValidateForRead(string root)
        {
            if (!Directory.Exists(root)) return false;
            ValidateExisting(root);
            return true;
        }

        /// <summary>
        /// Maps the drive letter to a disk number through MSFT_Partition, then reads the bus type
        /// and system and boot flags for that number from MSFT_Disk.
        /// </summary>
        private static void ValidateInternalDisk(char driveLetter)
        {
            ManagementScope scope = new ManagementScope(
                @"\\.\ROOT\Microsoft\Windows\Storage");
            scope.Connect();
            // The letter comes from the validated root, so a single uppercased character is placed
            // inside the quotes.
            string partitionQuery = string.Format(
                CultureInfo.InvariantCulture,
                "SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter = '{0}'",
                char.ToUpperInvariant(driveLetter));
            int? diskNumber = null;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                scope, new ObjectQuery(partitionQuery)))
            using (ManagementObjectCollection partitions = searcher.Get())
            {
                foreach (ManagementObject partition in partitions)
                {
                    using (partition)
                    {
                        int value = Convert.ToInt32(partition["DiskNumber"],
                            CultureInfo.InvariantCulture);
                        // Several partitions may report the same disk, but disagreement throws. No
                        // rows at all leave diskNumber empty, which throws below.
                        if (diskNumber.HasValue && diskNumber.Value != value)
                            throw new SecurityException(
                                "The audit volume maps to more than one physical disk.");
                        diskNumber = value;
                    }
                }
            }
            if (!diskNumber.HasValue)
                throw new SecurityException(
                    "The physical disk for the audit volume could not be resolved.");
            uint? busType = null;
            bool isSystem = false;
            bool isBoot = false;
            string diskQuery = string.Format(CultureInfo.InvariantCulture,
                "SELECT BusType, IsSystem, IsBoot FROM MSFT_Disk WHERE Number = {0}",
                diskNumber.Value);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                scope, new ObjectQuery(diskQuery)))
            using (ManagementObjectCollection disks = searcher.Get())
            {
                // If several rows come back, the last row's values win. A missing BusType leaves
                // busType null and fails the check, and missing flags count as false.
                foreach (ManagementObject disk in disks)
                {
                    using (disk)
                    {
                        object busValue = disk["BusType"];
                        if (busValue != null)
                            busType = Convert.ToUInt32(busValue,
                                CultureInfo.InvariantCulture);
                        object systemValue = disk["IsSystem"];
                        object bootValue = disk["IsBoot"];
                        isSystem = systemValue != null && Convert.ToBoolean(
                            systemValue, CultureInfo.InvariantCulture);
                        isBoot = bootValue != null && Convert.ToBoolean(
                            bootValue, CultureInfo.InvariantCulture);
                    }
                }
            }
            if (!busType.HasValue || !IsApprovedInternalSystemDisk(
                    busType.Value, isSystem, isBoot))
                throw new SecurityException(
                    "USB audit storage resolved to an external or unverified disk bus.");
        }

        internal static bool IsApprovedInternalSystemDisk(
            uint busType, bool isSystem, bool isBoot)
        {
            // A disk that is neither system nor boot is refused before the bus type is looked at.
            if (!isSystem && !isBoot) return false;
            // Only the listed bus type codes pass. Example: busType 7 with isBoot true still
            // returns false.
            switch (busType)
            {
                case 1:
                case 3:
                case 8:
                case 10:
                case 11:
                case 17:
                case 18:
                case 19:
                    return true;
                default:
                    return false;
            }
        }
    }
}
