namespace UsbReadOnlyGuard
{
    internal interface ISecurityEventTailReaderFactory
    {
        ISecurityEventTailReader Create(string logName, SecurityEventPathType pathType, string query, bool reverseDirection);
    }
}
