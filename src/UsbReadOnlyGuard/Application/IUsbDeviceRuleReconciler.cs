/*
 * Contract for one reconciliation pass that returns its result.
 */
namespace UsbReadOnlyGuard
{
    internal interface IUsbDeviceRuleReconciler
    {
        ReconciliationResult Reconcile();
    }
}
