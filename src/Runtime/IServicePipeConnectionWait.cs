/*
 * Begin/End pair for an asynchronous pipe connection wait, plus Abort.
 */
using System;

namespace UsbReadOnlyGuard
{
    internal interface IServicePipeConnectionWait
    {
        IAsyncResult Begin();
        void End(IAsyncResult asyncResult);
        void Abort();
    }
}
