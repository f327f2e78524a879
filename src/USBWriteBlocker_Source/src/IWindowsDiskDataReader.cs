/*
 * Contract for raw Windows disk data: disk and partition rows, page file and crash dump paths, and
 * the system drive.
 */
using System.Collections.Generic;

namespace UsbReadOnlyGuard
{
    internal interface IWindowsDiskDataReader
    {
        IList<DiskRecord> ReadDiskRecords();
        IList<PartitionRecord> ReadPartitions();
        IList<string> ReadPageFilePaths();
        IList<string> ReadCrashDumpPaths();
        string ReadSystemDrive();
    }
}
