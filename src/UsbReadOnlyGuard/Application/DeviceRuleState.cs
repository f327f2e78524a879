/*
 * Device rule states numbered from 1, so a default value of 0 names none of them.
 */
namespace UsbReadOnlyGuard
{
    internal enum DeviceRuleState
    {
        Applying = 1,
        VerifiedReadOnly = 2,
        VerifiedWritable = 3,
        ExternalReadOnly = 4,
        IdentityUnavailable = 5,
        Offline = 6,
        Error = 7
    }
}
