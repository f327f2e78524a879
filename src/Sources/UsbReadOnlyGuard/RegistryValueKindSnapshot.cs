namespace UsbReadOnlyGuard
{
    // The numbers of Microsoft.Win32.RegistryValueKind kept in RegistryValueSnapshot.Kind.
    internal static class RegistryValueKindSnapshot
    {
        internal const int None = 0;
        internal const int String = 1;
        internal const int Dword = 4;
    }
}
