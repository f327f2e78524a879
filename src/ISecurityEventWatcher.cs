/*
 * Disposable watcher that is started with callbacks for security event records and for errors,
 * then stopped.
 */
using System;

namespace UsbReadOnlyGuard
{
    internal interface ISecurityEventWatcher : IDisposable
    {
        void Start(Action<ISecurityEventRecord> recordCallback, Action<Exception> errorCallback);
        void Stop();
    }
}
