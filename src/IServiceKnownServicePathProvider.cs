namespace UsbReadOnlyGuard
{
    internal interface IServiceKnownServicePathProvider
    {
        string GetExpectedExecutablePath(KnownServiceIdentity identity);
    }
}
