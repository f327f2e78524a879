/*
 * Two record kinds numbered 1 and 2; a default value of zero matches neither name.
 */
namespace UsbReadOnlyGuard
{
    internal enum PauseMaintenanceRecordKind
    {
        Primary = 1,
        FinalizationCorrection = 2
    }
}
