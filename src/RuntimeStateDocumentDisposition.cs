namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Values start at 1, so a default zero value matches neither member.
    /// </summary>
    internal enum RuntimeStateDocumentDisposition
    {
        Migrate = 1,
        PreserveInLegacy = 2
    }
}
