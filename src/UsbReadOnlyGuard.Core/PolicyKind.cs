/*
 * Policy kinds numbered from 1, so a default value of 0 matches none.
 */
namespace UsbReadOnlyGuard
{
    internal enum PolicyKind
    {
        OfficialRemovableDisk = 1,
        CompatibilityStorageDevice = 2
    }
}
