/*
 * Bounds named-pipe I/O and connection waits by a timeout and a cancellation token. A read or
 * write starts an asynchronous operation on a private buffer and waits on it together with the
 * token. On success it finishes the operation inline. On timeout or cancellation it cancels and
 * disposes the stream, then hands the still-pending operation to a thread-pool cleanup object that
 * ends it and releases its buffer and wait handle once it completes. Server connection waits
 * follow the same pattern through IServicePipeConnectionWait, while client connects poll in short
 * slices until a deadline.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace UsbReadOnlyGuard
{
    internal static class TimedStreamIo
    {
        internal static int Read(
            Stream stream,
            byte[] buffer,
            int offset,
            int count,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The stream check runs before any I/O starts, so an unsupported stream throws
            // NotSupportedException without leaving an operation pending.
            RequireOwnedCancellation(stream);
            // The read lands in a private buffer prefilled with a constant byte and is copied to
            // the caller's buffer only on success, so a read that completes after a timeout never
            // writes into the caller's buffer.
            var operationBuffer = new byte[count];
            for (int index = 0; index < operationBuffer.Length; index++)
            {
                operationBuffer[index] = 0xa5;
            }
            IAsyncResult pending = stream.BeginRead(operationBuffer, 0, count, null, null);
            int signaled = Wait(pending, timeout, cancellationToken);
            // WaitAny returns 0 when the read completes, 1 when the token is signalled, and
            // WaitHandle.WaitTimeout otherwise; only 0 reaches EndRead.
            if (signaled == 0)
            {
                try
                {
                    int read = stream.EndRead(pending);
                    Buffer.BlockCopy(operationBuffer, 0, buffer, offset, read);
                    return read;
                }
                finally
                {
                    // The private buffer is zeroed and the operation's wait handle closed whether
                    // EndRead returns or throws.
                    Array.Clear(operationBuffer, 0, operationBuffer.Length);
                    pending.AsyncWaitHandle.Close();
                }
            }
            // On cancellation or timeout the stream is cancelled and disposed first, then cleanup
            // of the pending read is scheduled, and only then is the exception thrown. The stream
            // is therefore unusable after any failed read.
            Cancel(stream);
            PendingStreamIoCleanup.ScheduleRead(stream, pending, operationBuffer);
            if (signaled == 1)
            {
                throw new OperationCanceledException(cancellationToken);
            }
            throw new TimeoutException("Named-pipe read timed out.");
        }

        internal static void Write(
            Stream stream,
            byte[] buffer,
            int offset,
            int count,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            RequireOwnedCancellation(stream);
            // The caller's bytes are copied into a private buffer, so the caller may reuse its
            // array even while a timed-out write is still pending.
            var operationBuffer = new byte[count];
            Buffer.BlockCopy(buffer, offset, operationBuffer, 0, count);
            IAsyncResult pending = stream.BeginWrite(
                operationBuffer,
                0,
                count,
                null,
                null);
            int signaled = Wait(pending, timeout, cancellationToken);
            if (signaled == 0)
            {
                try
                {
                    stream.EndWrite(pending);
                    return;
                }
                finally
                {
                    Array.Clear(operationBuffer, 0, operationBuffer.Length);
                    pending.AsyncWaitHandle.Close();
                }
            }
            Cancel(stream);
            PendingStreamIoCleanup.ScheduleWrite(stream, pending, operationBuffer);
            if (signaled == 1)
            {
                throw new OperationCanceledException(cancellationToken);
            }
            throw new TimeoutException("Named-pipe write timed out.");
        }

        /// <summary>
        /// Converts the timeout to whole milliseconds, rounded up with a minimum of 1: 0.2 ms waits
        /// 1 ms, 2.5 s waits 2500 ms, and a zero or negative timeout also waits 1 ms. Values at or
        /// above int.MaxValue are capped at int.MaxValue.
        /// </summary>
        private static int Wait(
            IAsyncResult pending,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            int milliseconds = timeout.TotalMilliseconds >= int.MaxValue
                ? int.MaxValue
                : Math.Max(1, (int)Math.Ceiling(timeout.TotalMilliseconds));
            return WaitHandle.WaitAny(
                new WaitHandle[] { pending.AsyncWaitHandle, cancellationToken.WaitHandle },
                milliseconds);
        }

        /// <summary>
        /// Accepts a stream that implements IServicePipeAsyncCancellation, or a PipeStream opened
        /// for asynchronous I/O; anything else throws.
        /// </summary>
        private static void RequireOwnedCancellation(Stream stream)
        {
            var pipe = stream as PipeStream;
            if (((stream as IServicePipeAsyncCancellation) == null)
                && (pipe == null || !pipe.IsAsync))
            {
                throw new NotSupportedException(
                    "Timed service-pipe I/O requires an owned cancellable stream.");
            }
        }

        /// <summary>
        /// Both steps swallow their own exceptions, so the caller sees its timeout or cancellation
        /// exception rather than a cleanup error.
        /// </summary>
        private static void Cancel(Stream stream)
        {
            try
            {
                var cancellable = stream as IServicePipeAsyncCancellation;
                if (cancellable != null)
                {
                    cancellable.CancelPendingIo();
                }
            }
            catch
            {
            }
            try
            {
                stream.Dispose();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Owns a read or write whose caller has already thrown. When the operation's wait handle
    /// signals, one thread-pool callback ends the operation, zeroes the buffer, unregisters itself
    /// and closes the handle.
    /// </summary>
    internal sealed class PendingStreamIoCleanup
    {
        private readonly Stream stream;
        private readonly IAsyncResult pending;
        private readonly WaitHandle waitHandle;
        private readonly byte[] operationBuffer;
        private readonly bool read;
        private RegisteredWaitHandle registration;
        private int completed;

        private PendingStreamIoCleanup(
            Stream stream,
            IAsyncResult pending,
            byte[] operationBuffer,
            bool read)
        {
            this.stream = stream;
            this.pending = pending;
            waitHandle = pending.AsyncWaitHandle;
            this.operationBuffer = operationBuffer;
            this.read = read;
        }

        internal static void ScheduleRead(
            Stream stream,
            IAsyncResult pending,
            byte[] operationBuffer)
        {
            Schedule(new PendingStreamIoCleanup(stream, pending, operationBuffer, true));
        }

        internal static void ScheduleWrite(
            Stream stream,
            IAsyncResult pending,
            byte[] operationBuffer)
        {
            Schedule(new PendingStreamIoCleanup(stream, pending, operationBuffer, false));
        }

        /// <summary>
        /// Registered with an infinite timeout and execute-once set, so the callback fires only
        /// when the operation completes.
        /// </summary>
        private static void Schedule(PendingStreamIoCleanup owner)
        {
            owner.registration = ThreadPool.RegisterWaitForSingleObject(
                owner.waitHandle,
                delegate(object state, bool timedOut)
                {
                    ((PendingStreamIoCleanup)state).Complete();
                },
                owner,
                Timeout.Infinite,
                true);
        }

        private void Complete()
        {
            // The completed flag lets only the first caller run the cleanup body.
            if (Interlocked.Exchange(ref completed, 1) != 0)
            {
                return;
            }
            try
            {
                // EndRead or EndWrite errors are ignored because the original caller has already
                // thrown. The finally block still releases the buffer, the registration and the
                // handle.
                if (read)
                {
                    stream.EndRead(pending);
                }
                else
                {
                    stream.EndWrite(pending);
                }
            }
            catch
            {
            }
            finally
            {
                Array.Clear(operationBuffer, 0, operationBuffer.Length);
                if (registration != null)
                {
                    registration.Unregister(null);
                }
                waitHandle.Close();
            }
        }
    }

    /// <summary>
    /// Adapts a NamedPipeServerStream to IServicePipeConnectionWait. Abort disposes the pipe, which
    /// is how a timed-out connection wait is torn down.
    /// </summary>
    internal sealed class NamedPipeConnectionWait : IServicePipeConnectionWait
    {
        private readonly NamedPipeServerStream pipe;

        internal NamedPipeConnectionWait(NamedPipeServerStream pipe)
        {
            if (pipe == null)
            {
                throw new ArgumentNullException("pipe");
            }
            this.pipe = pipe;
        }

        public IAsyncResult Begin()
        {
            return pipe.BeginWaitForConnection(null, null);
        }

        public void End(IAsyncResult asyncResult)
        {
            pipe.EndWaitForConnection(asyncResult);
        }

        public void Abort()
        {
            pipe.Dispose();
        }
    }

    /// <summary>
    /// Connection-wait counterpart of PendingStreamIoCleanup. It holds the operation so that End
    /// can be called once the abandoned wait completes.
    /// </summary>
    internal sealed class PendingConnectionWaitCleanup
    {
        private readonly IServicePipeConnectionWait operation;
        private readonly IAsyncResult pending;
        private readonly WaitHandle waitHandle;
        private RegisteredWaitHandle registration;
        private int completed;

        private PendingConnectionWaitCleanup(
            IServicePipeConnectionWait operation,
            IAsyncResult pending,
            WaitHandle waitHandle)
        {
            this.operation = operation;
            this.pending = pending;
            this.waitHandle = waitHandle;
        }

        internal static void Schedule(
            IServicePipeConnectionWait operation,
            IAsyncResult pending,
            WaitHandle waitHandle)
        {
            var owner = new PendingConnectionWaitCleanup(operation, pending, waitHandle);
            var registration = ThreadPool.RegisterWaitForSingleObject(
                waitHandle,
                delegate(object state, bool timedOut)
                {
                    ((PendingConnectionWaitCleanup)state).Complete();
                },
                owner,
                Timeout.Infinite,
                true);
            // The registration is published with CompareExchange. If Complete already ran and
            // found no registration to release, completed is 1, so Schedule unregisters the
            // registration itself.
            Interlocked.CompareExchange(ref owner.registration, registration, null);
            if (Interlocked.CompareExchange(ref owner.completed, 0, 0) != 0)
            {
                registration.Unregister(null);
            }
        }

        private void Complete()
        {
            if (Interlocked.Exchange(ref completed, 1) != 0)
            {
                return;
            }
            try
            {
                operation.End(pending);
            }
            catch
            {
            }
            finally
            {
                // Atomic read of the registration. It is null when the callback ran before
                // Schedule stored it, and Schedule then does the unregister.
                RegisteredWaitHandle owned = Interlocked.CompareExchange(
                    ref registration,
                    null,
                    null);
                if (owned != null)
                {
                    owned.Unregister(null);
                }
                waitHandle.Close();
            }
        }
    }

    internal static class TimedPipeIo
    {
        internal static void WaitForConnection(
            NamedPipeServerStream pipe,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (pipe == null)
            {
                throw new ArgumentNullException("pipe");
            }
            // A synchronous server pipe is rejected up front, before BeginWaitForConnection is
            // called.
            if (!pipe.IsAsync)
            {
                throw new NotSupportedException(
                    "Timed service-pipe connection waits require an asynchronous pipe.");
            }
            WaitForConnection(new NamedPipeConnectionWait(pipe), timeout, cancellationToken);
        }

        internal static void WaitForConnection(
            IServicePipeConnectionWait operation,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (operation == null)
            {
                throw new ArgumentNullException("operation");
            }
            ValidateTimeout(timeout);
            IAsyncResult pending = operation.Begin();
            // A null result leaves nothing to wait on or clean up, so it is reported as
            // InvalidOperationException.
            if (pending == null)
            {
                throw new InvalidOperationException(
                    "The named-pipe connection wait did not return an asynchronous result.");
            }
            WaitHandle waitHandle = pending.AsyncWaitHandle;
            int signaled = Wait(waitHandle, timeout, cancellationToken);
            if (signaled == 0)
            {
                try
                {
                    operation.End(pending);
                }
                finally
                {
                    waitHandle.Close();
                }
                return;
            }
            // Abort errors are swallowed. The pending wait is then handed to the cleanup object,
            // which calls End once the aborted wait signals.
            try
            {
                operation.Abort();
            }
            catch
            {
            }
            PendingConnectionWaitCleanup.Schedule(operation, pending, waitHandle);
            if (signaled == 1)
            {
                throw new OperationCanceledException(cancellationToken);
            }
            throw new TimeoutException("Named-pipe connection timed out.");
        }

        internal static void Connect(
            NamedPipeClientStream pipe,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(1))
            {
                throw new ArgumentOutOfRangeException("timeout");
            }
            // Polls Connect in slices of at most 50 ms, so cancellation is checked between
            // attempts. Each slice's TimeoutException is swallowed, and the loop runs until the
            // pipe connects or the overall deadline passes.
            var deadline = Stopwatch.StartNew();
            while (!pipe.IsConnected)
            {
                cancellationToken.ThrowIfCancellationRequested();
                TimeSpan remaining = timeout - deadline.Elapsed;
                if (remaining <= TimeSpan.Zero)
                {
                    throw new TimeoutException("Named-pipe connection timed out.");
                }
                // The slice is the remaining time rounded up, capped at 50 ms and at least 1 ms:
                // with 120 ms left it waits 50 ms, and with 30.2 ms left it waits 31 ms.
                int slice = Math.Max(1, Math.Min(50, (int)Math.Ceiling(remaining.TotalMilliseconds)));
                try
                {
                    pipe.Connect(slice);
                }
                catch (TimeoutException)
                {
                }
            }
        }

        private static int Wait(
            WaitHandle waitHandle,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            // No upper cap is needed because ValidateTimeout has already limited the timeout to
            // one minute, which is 60000 ms.
            int milliseconds = Math.Max(1, (int)Math.Ceiling(timeout.TotalMilliseconds));
            return WaitHandle.WaitAny(
                new WaitHandle[] { waitHandle, cancellationToken.WaitHandle },
                milliseconds);
        }

        private static void ValidateTimeout(TimeSpan timeout)
        {
            if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(1))
            {
                throw new ArgumentOutOfRangeException("timeout");
            }
        }
    }
}
