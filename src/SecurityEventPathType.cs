namespace UsbReadOnlyGuard
{
    // Same values as System.Diagnostics.Eventing.Reader.PathType.
    internal enum SecurityEventPathType
    {
        LogName = 1,
        FilePath = 2
    }
}
