/*
 * Marker interface that applies the atomic state committer to the protection journal.
 */
namespace UsbReadOnlyGuard
{
    internal interface IProtectionJournalCommitter : IAtomicStateCommitter
    {
    }
}
