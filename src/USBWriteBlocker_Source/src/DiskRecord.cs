/*
 * Plain mutable record, one per disk, that IWindowsDiskDataReader.ReadDiskRecords returns; it
 * computes nothing and every property is set by the reader.
 */
namespace UsbReadOnlyGuard
{
    // One physical disk as MSFT_Disk / Win32_DiskDrive report it; "Known" flags say whether Windows returned the value.
    internal sealed class DiskRecord
    {
        internal int Number { get; set; }
        internal bool NumberKnown { get; set; }
        internal uint BusType { get; set; }
        internal bool BusTypeKnown { get; set; }
        internal string InterfaceType { get; set; }
        internal string PnpInstanceId { get; set; }
        internal string Model { get; set; }
        internal string SerialNumber { get; set; }
        internal string UniqueId { get; set; }
        internal int UniqueIdFormat { get; set; }
        internal bool UniqueIdFormatKnown { get; set; }
        /// <summary>
        /// Size has no Known flag, so a Size of 0 cannot be told apart from a size Windows did not
        /// report.
        /// </summary>
        internal long Size { get; set; }
        internal uint NumberOfPartitions { get; set; }
        internal bool NumberOfPartitionsKnown { get; set; }
        /// <summary>
        /// IsMediaPresent also has no Known flag, so false may mean not reported.
        /// </summary>
        internal bool IsMediaPresent { get; set; }
        /// <summary>
        /// BootSystemFlagsKnown covers IsBoot and IsSystem together.
        /// </summary>
        internal bool IsBoot { get; set; }
        internal bool IsSystem { get; set; }
        internal bool BootSystemFlagsKnown { get; set; }
    }
}
