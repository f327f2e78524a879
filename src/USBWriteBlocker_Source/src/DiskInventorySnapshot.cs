using System.Collections.Generic;

namespace UsbReadOnlyGuard
{
    // Disks and the storage associations (partitions, page files, crash dumps, system drive) read in one pass.
    internal sealed class DiskInventorySnapshot
    {
        internal IList<DiskRecord> Disks { get; set; }
        internal bool AssociationsKnown { get; set; }
        internal IList<PartitionRecord> Partitions { get; set; }
        internal IList<string> PageFilePaths { get; set; }
        internal IList<string> CrashDumpPaths { get; set; }
        internal string SystemDrive { get; set; }
    }
}
