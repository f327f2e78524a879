/*
 * Disposable work queue with one started action and calls to enqueue, pause, freeze, resume and
 * stop with a timeout.
 */
using System;

namespace UsbReadOnlyGuard
{
    internal interface ISingleConsumerServiceWorkQueue : IDisposable
    {
        void Start(Action action);
        void Enqueue();
        void PauseAndDrain();
        void FreezeAndDrain();
        void Resume();
        bool StopAndDrain(TimeSpan timeout);
    }
}
