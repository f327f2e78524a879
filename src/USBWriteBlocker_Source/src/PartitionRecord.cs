/*
 * Plain data row that ties a partition to its disk through DiskNumber, with its drive letter and
 * access paths.
 */
using System.Collections.Generic;

namespace UsbReadOnlyGuard
{
    // One MSFT_Partition row.
    internal sealed class PartitionRecord
    {
        internal int DiskNumber { get; set; }
        internal uint PartitionNumber { get; set; }
        internal string DriveLetter { get; set; }
        internal IList<string> AccessPaths { get; set; }
    }
}
