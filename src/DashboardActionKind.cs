/*
 * Actions the dashboard's main button can start; None starts nothing.
 */
namespace UsbReadOnlyGuard;

internal enum DashboardActionKind
{
    None = 0,
    Enable = 1,
    Disable = 2,
    Pause = 3,
    Recover = 4,
    Refresh = 5
}
