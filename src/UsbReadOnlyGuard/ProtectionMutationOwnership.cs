/*
 * Four numbered ownership outcomes for a protection mutation, starting at 1.
 */
namespace UsbReadOnlyGuard
{
    internal enum ProtectionMutationOwnership
    {
        ConfirmedOwned = 1,
        NoChangeNotOwned = 2,
        ExternalConflict = 3,
        AttemptedUnconfirmed = 4
    }
}
