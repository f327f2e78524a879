/*
 * Maps a canonical state directory path to an identity string.
 */
namespace UsbReadOnlyGuard
{
    internal interface IStateDirectoryIdentityResolver
    {
        string Resolve(string canonicalDirectory);
    }
}
