/*
 * Single-method contract for cancelling pending asynchronous pipe I/O.
 */
namespace UsbReadOnlyGuard
{
    internal interface IServicePipeAsyncCancellation
    {
        void CancelPendingIo();
    }
}
