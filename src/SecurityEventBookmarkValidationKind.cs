/*
 * Four bookmark validation results, numbered from one, so zero names none of them.
 */
namespace UsbReadOnlyGuard
{
    internal enum SecurityEventBookmarkValidationKind
    {
        Valid = 1,
        Missing = 2,
        Unavailable = 3,
        Corrupt = 4
    }
}
