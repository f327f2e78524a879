/*
 * Exercises NamedMutexProtectionOperationGate over an ordinary .NET Mutex: the test thread takes
 * two leases and releases them one by one, while probes on fresh threads report whether the gate
 * is free.
 */
using System;
using System.Threading;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    // The protection operation gate behaves as the Win32 mutex it wraps: re-entrant on the holding thread
    // (full restore takes it, then its pause coordinator takes it again), busy for every other thread.
    public sealed class OperationGateTests
    {
        /// <summary>
        /// Creates a plain process mutex with every backslash in the name swapped for an
        /// underscore, and verifies nothing.
        /// </summary>
        private sealed class ProcessMutexKernel : IProtectionOperationMutexKernel
        {
            public Mutex Create(string mutexName, out bool createdNew) { return new Mutex(false, mutexName.Replace('\\', '_'), out createdNew); }
            public void Verify(Mutex mutex) { }
        }

        /// <summary>
        /// The probe disposes its lease on its own thread, so a successful probe gives the gate
        /// back before returning.
        /// </summary>
        private static bool AcquiredOnAnotherThread(NamedMutexProtectionOperationGate gate)
        {
            bool acquired = false;
            Thread thread = new Thread(() => { using (IProtectionOperationLease lease = gate.TryAcquire()) acquired = lease.Acquired; });
            thread.Start();
            thread.Join();
            return acquired;
        }

        [Fact]
        public void GateIsReentrantOnItsThreadAndBusyForOthersUntilEveryLeaseEnds()
        {
            // A new GUID per run keeps the mutex name unique.
            NamedMutexProtectionOperationGate gate = new NamedMutexProtectionOperationGate(
                "Global\\UsbReadOnlyGuard.Tests." + Guid.NewGuid().ToString("N"), TimeSpan.Zero, new ProcessMutexKernel());

            IProtectionOperationLease outer = gate.TryAcquire();
            IProtectionOperationLease inner = gate.TryAcquire();
            Assert.True(outer.Acquired);
            Assert.True(inner.Acquired);
            Assert.False(outer.WasAbandoned);

            inner.Dispose();
            // The outer lease still holds the mutex, so another thread is refused.
            Assert.False(AcquiredOnAnotherThread(gate));
            outer.Dispose();
            // A second Dispose of the outer lease must not throw, and afterwards the gate is free
            // for other threads.
            outer.Dispose();
            Assert.True(AcquiredOnAnotherThread(gate));
        }
    }
}
