/*
 * Creates a security event watcher from a watcher request.
 */
namespace UsbReadOnlyGuard
{
    internal interface ISecurityEventWatcherFactory
    {
        ISecurityEventWatcher Create(SecurityEventWatcherRequest request);
    }
}
