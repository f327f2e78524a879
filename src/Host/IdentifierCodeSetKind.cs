/*
 * Code set of a storage identifier: binary, text or unsupported.
 */
namespace UsbReadOnlyGuard
{
    internal enum IdentifierCodeSetKind
    {
        Unsupported = 0,
        Binary = 1,
        Text = 2
    }
}
