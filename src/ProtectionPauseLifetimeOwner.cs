/*
 * Holds a named global mutex for a pause token on a dedicated background thread. Create validates
 * the token, starts the thread and blocks until the kernel has created and owned the mutex. If
 * that fails, it rethrows the recorded failure, or throws a timeout. The thread then sits on the
 * release event, and Dispose signals that event and joins. This way the mutex is released and
 * disposed on the same thread that acquired it.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace UsbReadOnlyGuard {
    /// <summary>
    /// Owns the pause mutex in a dedicated thread so the lifetime does not depend on a WinForms UI
    /// thread, a timer callback executor, a ThreadPool worker, or any other arbitrary caller thread.
    /// </summary>
    internal sealed class ProtectionPauseLifetimeOwner : IDisposable {
        private const string MutexPrefix = "Global\\SelmeVan.UsbReadOnlyGuard.PauseLease.";
        /// <summary>
        /// Both limits bound how long a caller blocks. Start waits for the owner thread to report
        /// ready; stop waits for it to exit once release is signalled.
        /// </summary>
        private static readonly TimeSpan OwnerStartTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan OwnerStopTimeout = TimeSpan.FromSeconds(5);

        private readonly Thread ownerThread;
        private readonly IProtectionPauseLifetimeKernel kernel;
        /// <summary>
        /// The owner thread sets ready after it holds the mutex or after it has recorded a failure.
        /// Release tells it to let go of the mutex and finish.
        /// </summary>
        private readonly ManualResetEvent ready = new ManualResetEvent(false);
        private readonly ManualResetEvent release = new ManualResetEvent(false);
        /// <summary>
        /// Written by the owner thread before it sets ready, and read by StartAndWait only after
        /// ready has been observed.
        /// </summary>
        private Exception ownerFailure;
        /// <summary>
        /// Both flags are 0/1 values changed through Interlocked. Started stays 0 if Thread.Start
        /// throws, so Dispose never joins a thread that never ran.
        /// </summary>
        private int started;
        private int disposed;

        private ProtectionPauseLifetimeOwner(string token, IProtectionPauseLifetimeKernel kernel) {
            Token = token;
            this.kernel = kernel;
            ownerThread = new Thread(OwnLifetime);
            ownerThread.IsBackground = true;
            ownerThread.Name = "UsbReadOnlyGuard.PauseLifetimeOwner";
        }

        internal string Token { get; private set; }

        internal static ProtectionPauseLifetimeOwner Create(string token) {
            return Create(token, WindowsProtectionPauseLifetimeKernel.Instance);
        }

        internal static ProtectionPauseLifetimeOwner Create(string token, IProtectionPauseLifetimeKernel kernel) {
            RequireToken(token);
            if (kernel == null) {
                throw new ArgumentNullException("kernel");
            }
            var owner = new ProtectionPauseLifetimeOwner(token, kernel);
            owner.StartAndWait();
            return owner;
        }

        private void StartAndWait() {
            try {
                ownerThread.Start();
                Interlocked.Exchange(ref started, 1);
            } catch {
                ready.Dispose();
                release.Dispose();
                throw;
            }
            // On timeout the thread is told to stop. The events are disposed only if it exits in
            // time, because a thread still running would keep using them.
            if (!ready.WaitOne(OwnerStartTimeout)) {
                release.Set();
                if (ownerThread.Join(OwnerStopTimeout)) {
                    ready.Dispose();
                    release.Dispose();
                }
                throw new TimeoutException("The protection pause lifetime owner did not start.");
            }
            if (ownerFailure != null) {
                // The join lets the failed thread finish its finally block before the events are
                // disposed. The failure is rethrown as is, and the owner is never handed to the
                // caller.
                bool stopped = ownerThread.Join(OwnerStopTimeout);
                var failure = ownerFailure;
                if (stopped) {
                    ready.Dispose();
                    release.Dispose();
                }
                throw failure;
            }
        }

        internal static Mutex OpenVerified(string token) {
            RequireToken(token);
            return WindowsProtectionPauseLifetimeKernel.Instance.OpenVerified(token);
        }

        internal static string Name(string token) {
            RequireToken(token);
            return MutexPrefix + token;
        }

        internal static bool IsValidToken(string token) {
            return DevicePolicyConfigurationValidator.IsLowerHexKey(token);
        }

        private static void RequireToken(string token) {
            if (!IsValidToken(token)) {
                throw new ArgumentException("Protection pause token is invalid.", "token");
            }
        }

        private void OwnLifetime() {
            Mutex mutex = null;
            try {
                // A mutex may only be released by the thread that owns it. That is why creation,
                // waiting and release all happen on this one thread.
                mutex = kernel.CreateOwned(Token);
                ready.Set();
                release.WaitOne();
            } catch (Exception ex) {
                ownerFailure = ex;
                ready.Set();
            } finally {
                if (mutex != null) {
                    try {
                        mutex.ReleaseMutex();
                    } finally {
                        mutex.Dispose();
                    }
                }
            }
        }

        public void Dispose() {
            // The exchange makes Dispose idempotent: every call after the first returns at once.
            if (Interlocked.Exchange(ref disposed, 1) != 0) {
                return;
            }
            release.Set();
            // If the thread has not exited within the stop timeout, this throws and leaves the
            // events undisposed, since the thread may still wait on release.
            if (Interlocked.CompareExchange(ref started, 0, 0) != 0 && !ownerThread.Join(OwnerStopTimeout)) {
                throw new TimeoutException("The protection pause lifetime owner did not stop.");
            }
            ready.Dispose();
            release.Dispose();
        }
    }
}
