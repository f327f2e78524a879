/*
 * Two stored bookmark state kinds, numbered from one, so zero is neither of them.
 */
namespace UsbReadOnlyGuard
{
    internal enum SecurityEventBookmarkStateKind
    {
        Bookmark = 1,
        EmptyBaseline = 2
    }
}
