/*
 * Kind of change a transaction records; None is 0, the default for an unset value.
 */
namespace UsbReadOnlyGuard
{
    internal enum ProtectionTransitionOperation
    {
        None = 0,
        SwitchMode = 1,
        AddAllowedDevice = 2,
        RemoveAllowedDevice = 3,
        ReconcileDevices = 4,
        InstallService = 5,
        UpdateService = 6,
        Uninstall = 7
    }
}
