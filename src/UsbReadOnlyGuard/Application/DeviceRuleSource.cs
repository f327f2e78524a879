/*
 * Where a device rule came from; the default, None = 0, means no source.
 */
namespace UsbReadOnlyGuard
{
    internal enum DeviceRuleSource
    {
        None = 0,
        Global = 1,
        Device = 2,
        Allowlist = 3,
        AllReadOnly = 4,
        DefaultReadOnly = 5,
        ExternalRestriction = 6
    }
}
