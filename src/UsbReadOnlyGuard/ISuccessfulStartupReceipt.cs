/*
 * A single call that marks startup as having completed successfully.
 */
namespace UsbReadOnlyGuard
{
    internal interface ISuccessfulStartupReceipt
    {
        void CompleteSuccessfulStartup();
    }
}
