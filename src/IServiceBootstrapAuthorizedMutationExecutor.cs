namespace UsbReadOnlyGuard
{
    // Named by ServiceBootstrapAuthorizedMutationExecutor; its callers take the class itself, so no member is called through it.
    internal interface IServiceBootstrapAuthorizedMutationExecutor
    {
    }
}
