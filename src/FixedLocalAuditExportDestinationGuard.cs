/*
 * Checks an audit export destination before anything is written. Validate rejects a path that is
 * the audit root or lies inside it, compared case-insensitively. It then requires a drive-letter
 * root that passes the drive-type check. ValidateInternalBus uses the Windows Storage WMI
 * namespace: it maps the drive letter to one disk number through MSFT_Partition, then reads that
 * disk's BusType from MSFT_Disk. Only the listed bus codes are accepted, and each rejection throws
 * SecurityException.
 */
using System;
using System.Globalization;
using System.Management;
using System.Security;

namespace UsbReadOnlyGuard
{
    // USB 存储设备本身可能处于写保护状态；导出审计日志属于调查用途，不应被写保护阻止。
    // 用户可以选择内置磁盘上的可写文件夹作为导出位置，只需排除可移动/USB 卷。
    internal sealed class FixedLocalAuditExportDestinationGuard : IAuditExportDestinationGuard
    {
        public void Validate(string destinationPath, string auditRoot)
        {
            string full = System.IO.Path.GetFullPath(destinationPath);
            // Trailing separators are trimmed so "C:\Audit\" and "C:\Audit" compare equal. The
            // separator appended in the next check stops "C:\AuditExport" from counting as inside
            // "C:\Audit".
            string managedRoot = System.IO.Path.GetFullPath(auditRoot).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            if (full.StartsWith(managedRoot + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || string.Equals(full.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar), managedRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new SecurityException("导出位置不能位于受保护的审计日志目录内。请选择内置磁盘上的其他文件夹。");
            }
            string root = System.IO.Path.GetPathRoot(full);
            // Only a drive-letter root of at least three characters reaches the drive-type call. A
            // UNC root such as \\server\share fails at root[1].
            if (string.IsNullOrWhiteSpace(root) || root.Length < 3 || root[1] != ':' || SecureStatePathNative.GetDriveType(root) != 3u)
            {
                throw new SecurityException("导出位置不是可确认的内置固定磁盘；USB 存储设备可能处于只读状态，请选择内置磁盘。");
            }
            ValidateInternalBus(root[0]);
        }

        private static void ValidateInternalBus(char driveLetter)
        {
            int? diskNumber = null;
            var scope = new ManagementScope(@"\\.\ROOT\Microsoft\Windows\Storage");
            scope.Connect();
            // The letter comes from GetPathRoot and is upper-cased, so the query embeds a single
            // validated character.
            string partitionQuery = string.Format(CultureInfo.InvariantCulture, "SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter = '{0}'", char.ToUpperInvariant(driveLetter));
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(partitionQuery)))
            using (var results = searcher.Get())
            {
                foreach (ManagementObject item in results)
                {
                    using (item)
                    {
                        int candidate = Convert.ToInt32(item["DiskNumber"], CultureInfo.InvariantCulture);
                        // Several partition rows are tolerated only when every one reports the
                        // same disk number; any disagreement rejects the destination.
                        if (diskNumber.HasValue && diskNumber.Value != candidate)
                        {
                            throw new SecurityException("导出卷映射到多个磁盘，无法确认其为内置磁盘。");
                        }
                        diskNumber = candidate;
                    }
                }
            }
            if (!diskNumber.HasValue)
            {
                throw new SecurityException("无法确认导出位置所在的物理磁盘，请选择内置磁盘上的其他文件夹。");
            }
            uint? busType = null;
            string diskQuery = string.Format(CultureInfo.InvariantCulture, "SELECT BusType FROM MSFT_Disk WHERE Number = {0}", diskNumber.Value);
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(diskQuery)))
            using (var results = searcher.Get())
            {
                foreach (ManagementObject item in results)
                {
                    using (item)
                    {
                        object value = item["BusType"];
                        // A null BusType leaves the value unset unless another row supplies one;
                        // when several rows do, the last non-null row wins.
                        if (value != null)
                        {
                            busType = Convert.ToUInt32(value, CultureInfo.InvariantCulture);
                        }
                    }
                }
            }
            // No matching disk row, or only null BusType values, also ends here as a rejection.
            if (!busType.HasValue || !IsApprovedInternalBus(busType.Value))
            {
                throw new SecurityException("导出位置位于 USB、可移动或无法确认的磁盘上；请选择内置磁盘。");
            }
        }

        // 只批准已知的内置总线类型。未知或将来新增的总线默认拒绝，避免把外部磁盘误批准。
        internal static bool IsApprovedInternalBus(uint busType)
        {
            return busType == 1 || // SCSI
                busType == 3 || // ATA
                busType == 8 || // RAID
                busType == 10 || // SATA
                busType == 11 || // SAS
                busType == 17 || // NVMe
                busType == 18 || // SCM
                busType == 19;  // UFS
        }
    }
}
