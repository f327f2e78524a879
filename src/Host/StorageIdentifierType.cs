namespace UsbReadOnlyGuard
{
    // The numbers of MSFT_Disk.UniqueIdFormat / STORAGE_IDENTIFIER_TYPE.
    internal enum StorageIdentifierType
    {
        VendorSpecific = 0,
        VendorId = 1,
        Eui64 = 2,
        Naa = 3,
        ScsiNameString = 8
    }
}
