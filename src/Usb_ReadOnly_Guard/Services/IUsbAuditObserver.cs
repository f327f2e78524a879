/*
 * One callback that receives a batch notification; each implementer decides how to handle it.
 */
namespace UsbReadOnlyGuard
{
    internal interface IUsbAuditObserver
    {
        void OnAuditRecordsAvailable(UsbAuditBatchNotification notification);
    }
}
