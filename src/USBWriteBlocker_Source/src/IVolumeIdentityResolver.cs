namespace UsbReadOnlyGuard
{
    internal interface IVolumeIdentityResolver
    {
        // Resolves a drive root or path to its \\?\Volume{GUID}\ name; false when Windows cannot.
        bool TryResolve(string path, out string volume);
    }
}
