/*
 * Hands out leases on a named machine-wide mutex. TryAcquire opens or creates the mutex through
 * the kernel, verifies its security, waits up to the configured timeout, and wraps the held mutex
 * in a Lease whose Dispose releases and closes it. A lease with Acquired false holds nothing and
 * its Dispose does nothing. A mutex left abandoned by a previous owner still counts as acquired
 * but is flagged through WasAbandoned.
 */
using System;
using System.Threading;

namespace UsbReadOnlyGuard
{
    // The machine-wide lock every protection change (GUI, service, migration, full restore) takes first.
    // A Global\ mutex secured for Administrators and SYSTEM; the GUI and the service use the same default name.
    // Like any Win32 mutex it is re-entrant on the owning thread: a second TryAcquire on that thread succeeds
    // at once and each lease releases its own hold.
    internal sealed class NamedMutexProtectionOperationGate : IProtectionOperationGate
    {
        internal const string DefaultMutexName = "Global\\SelmeVan.UsbReadOnlyGuard.ProtectionOperation.v1";
        internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);
        private readonly string mutexName;
        private readonly TimeSpan timeout;
        private readonly IProtectionOperationMutexKernel kernel;

        internal NamedMutexProtectionOperationGate()
            : this(DefaultMutexName, DefaultTimeout)
        {
        }

        internal NamedMutexProtectionOperationGate(string mutexName, TimeSpan timeout)
            : this(mutexName, timeout, new SecureProtectionOperationMutexKernel())
        {
        }

        internal NamedMutexProtectionOperationGate(string mutexName, TimeSpan timeout, IProtectionOperationMutexKernel kernel)
        {
            // Rejects names outside the Global\ namespace and the bare prefix itself: "Global\"
            // alone has length 7, which is not greater than 7, so it fails.
            if (string.IsNullOrWhiteSpace(mutexName)
                || !mutexName.StartsWith("Global\\", StringComparison.Ordinal)
                || mutexName.Length <= "Global\\".Length)
                throw new ArgumentException("The protection operation mutex must be a Global name.", "mutexName");
            // Negative timeouts are refused except Timeout.InfiniteTimeSpan (-1 ms), which makes
            // WaitOne block without limit; TimeSpan.Zero gives a single try that does not block.
            if (timeout < TimeSpan.Zero && timeout != Timeout.InfiniteTimeSpan)
                throw new ArgumentOutOfRangeException("timeout");
            if (kernel == null) throw new ArgumentNullException("kernel");
            this.mutexName = mutexName;
            this.timeout = timeout;
            this.kernel = kernel;
        }

        public IProtectionOperationLease TryAcquire()
        {
            bool createdNew;
            Mutex mutex = kernel.Create(mutexName, out createdNew);
            if (mutex == null) throw new InvalidOperationException("The protection operation mutex was not created.");
            try
            {
                // Verification runs before the wait, so a mutex with the wrong security throws
                // here and is closed without ever being owned.
                kernel.Verify(mutex);
                bool abandoned = false;
                bool acquired;
                try
                {
                    acquired = mutex.WaitOne(timeout);
                }
                catch (AbandonedMutexException)
                {
                    // WaitOne throws AbandonedMutexException when the previous owner ended while
                    // holding the mutex, but the calling thread still owns it, so this case is
                    // treated as acquired.
                    acquired = true;
                    abandoned = true;
                }
                if (!acquired)
                {
                    // A timed-out wait owns nothing, so the handle is closed here and the lease is
                    // built with null, which makes Acquired false.
                    mutex.Dispose();
                    return new Lease(null, false);
                }
                return new Lease(mutex, abandoned);
            }
            catch
            {
                // A failure from Verify or WaitOne closes the handle before the exception
                // propagates, and no lease is built.
                mutex.Dispose();
                throw;
            }
        }

        private sealed class Lease : IProtectionOperationLease
        {
            private Mutex mutex;

            internal Lease(Mutex mutex, bool wasAbandoned)
            {
                this.mutex = mutex;
                // Acquired depends only on whether a mutex was passed in.
                Acquired = mutex != null;
                WasAbandoned = wasAbandoned;
            }

            public bool Acquired { get; private set; }
            public bool WasAbandoned { get; private set; }

            public void Dispose()
            {
                // Interlocked.Exchange makes Dispose run once: only the first call gets the mutex,
                // and later calls see null and return.
                Mutex held = Interlocked.Exchange(ref mutex, null);
                if (held == null) return;
                try
                {
                    // ReleaseMutex throws unless it is called on the thread that acquired the
                    // mutex; the finally still closes the handle in that case.
                    held.ReleaseMutex();
                }
                finally
                {
                    held.Dispose();
                }
            }
        }
    }
}
