/*
 * Stage of a protection transaction; Preparing is 0, the value an unset field takes.
 */
namespace UsbReadOnlyGuard
{
    internal enum TransactionStage
    {
        Preparing = 0,
        Active = 1,
        Restoring = 2,
        RecoveryRequired = 3
    }
}
