/*
 * Four results of a license check: valid, expired, clock rollback or invalid state.
 */
namespace UsbReadOnlyGuard
{
internal enum LicenseAccess
{
    Valid,
    Expired,
    ClockRollback,
    InvalidState
}
}
