namespace UsbReadOnlyGuard
{
    // SCM dwServiceType of a classified service; only SERVICE_WIN32_OWN_PROCESS (0x10) is supported.
    public enum DiscoveredServiceType
    {
        Win32OwnProcess = 0x10
    }
}
