namespace UsbReadOnlyGuard
{
// Stored as a number in LicenseState and checked with Enum.IsDefined.
internal enum LicenseGrant
{
    Base = 0,
    Renewed = 1,
    Unlimited = 2
}
}
