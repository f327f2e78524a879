/*
 * Decides whether automatic startup install or self-healing may run after a full restore, using
 * two signals: a per-process latch and a persisted completion marker. The latch is a static int
 * that PreventAutomaticInstallation sets to 1 and nothing in this class clears.
 * AutomaticInstallStartupGuard refuses normal startup while the latch is set or while any marker
 * can be loaded. BarrierProtectedStartupSelfHealingRunner takes the operation gate, consults the
 * guard and only then runs self-healing or service repair, reporting RestoreCompleted otherwise.
 * ExplicitUserStartupReactivationRunner also holds the gate, but first saves a Fresh intent and
 * removes a completed marker, then runs its inner runner.
 */
using System;
using System.IO;
using System.Security;
using System.Threading;

namespace UsbReadOnlyGuard
{
    // This latch is intentionally private to one application process. A new GUI
    // or service process starts with the latch disabled.
    internal sealed class ProcessFullRestoreSessionLatch : IFullRestoreSessionLatch
    {
        /// <summary>
        /// Single shared instance; the private constructor stops anyone else from creating one, and
        /// the flag it reads is static anyway.
        /// </summary>
        internal static readonly ProcessFullRestoreSessionLatch Instance = new ProcessFullRestoreSessionLatch();

        /// <summary>
        /// Zero means automatic install is allowed; any nonzero value blocks it for the rest of the
        /// process.
        /// </summary>
        private static int preventAutomaticInstall;

        private ProcessFullRestoreSessionLatch() { }

        /// <summary>
        /// VolatileRead ensures that a flag set on another thread is seen here without any lock.
        /// </summary>
        public bool PreventAutomaticInstall { get { return Thread.VolatileRead(ref preventAutomaticInstall) != 0; } }
        /// <summary>
        /// Repeated calls are harmless, because the value is only ever set to 1.
        /// </summary>
        public void PreventAutomaticInstallation() { Interlocked.Exchange(ref preventAutomaticInstall, 1); }
    }

    internal sealed class AutomaticInstallStartupGuard
    {
        private readonly IFullRestoreCompletionStore markers;
        private readonly IFullRestoreSessionLatch sessionLatch;

        internal AutomaticInstallStartupGuard(IFullRestoreCompletionStore markers, IFullRestoreSessionLatch sessionLatch)
        {
            if (markers == null) { throw new ArgumentNullException("markers"); }
            if (sessionLatch == null) { throw new ArgumentNullException("sessionLatch"); }
            this.markers = markers;
            this.sessionLatch = sessionLatch;
        }

        /// <summary>
        /// A marker blocks startup whenever it loads, whatever its Status; its contents are not
        /// inspected here.
        /// </summary>
        internal bool CanEnterNormalStartup()
        {
            if (sessionLatch.PreventAutomaticInstall) { return false; }
            FullRestoreCompletionMarker marker;
            return !markers.TryLoad(out marker);
        }

        /// <summary>
        /// The checks run in order: latch, marker, then intent. An invalid intent throws
        /// InvalidDataException instead of returning false, but only when no marker exists. A valid
        /// FullRestoreCompleted intent with no marker still returns false.
        /// </summary>
        internal bool CanCreateStartupSelfHealing(ProtectionIntentState intent)
        {
            if (sessionLatch.PreventAutomaticInstall) { return false; }
            FullRestoreCompletionMarker marker;
            if (markers.TryLoad(out marker)) { return false; }
            string error = ProtectionIntentStateValidator.GetError(intent);
            if (error != null)
            {
                throw new InvalidDataException(error);
            }
            return intent.Intent != ProtectionIntent.FullRestoreCompleted;
        }

        // Validate and stage the Fresh intent first; delete the marker only
        // after the intent store accepts the value.
        internal bool PrepareExplicitUserReactivation(IProtectionIntentStore intents)
        {
            if (intents == null) { throw new ArgumentNullException("intents"); }
            if (sessionLatch.PreventAutomaticInstall)
            {
                throw new SecurityException("XZKS-EXPLICIT-REACTIVATION-SESSION: Full restore is still active in this process. Exit and start the program again before explicitly enabling protection.");
            }
            FullRestoreCompletionMarker marker;
            // With no marker, nothing is saved or deleted and the caller gets false.
            if (!markers.TryLoad(out marker)) { return false; }
            if (marker.Status != FullRestoreCompletionStatus.Completed)
            {
                throw new SecurityException("XZKS-EXPLICIT-REACTIVATION-INCOMPLETE: Full restore has not reached a verified completed state.");
            }
            intents.Save(ProtectionIntent.Fresh);
            markers.Delete(marker);
            FullRestoreCompletionMarker ignored;
            // Reloads after Delete to confirm the marker is really gone. A marker that still
            // loaded would keep CanEnterNormalStartup returning false, so this is reported as an
            // error rather than as success.
            if (markers.TryLoad(out ignored))
            {
                throw new SecurityException("XZKS-EXPLICIT-REACTIVATION-MARKER: The full restore completion marker remained after explicit reactivation.");
            }
            return true;
        }
    }

    internal sealed class ExplicitUserStartupReactivationRunner : IStartupSelfHealingRunner
    {
        private readonly IProtectionOperationGate barrier;
        private readonly AutomaticInstallStartupGuard guard;
        private readonly IProtectionIntentStore intents;
        private readonly IStartupSelfHealingRunner inner;
        internal ExplicitUserStartupReactivationRunner(IProtectionOperationGate barrier, AutomaticInstallStartupGuard guard, IProtectionIntentStore intents, IStartupSelfHealingRunner inner)
        {
            if (barrier == null) { throw new ArgumentNullException("barrier"); }
            if (guard == null) { throw new ArgumentNullException("guard"); }
            if (intents == null) { throw new ArgumentNullException("intents"); }
            if (inner == null) { throw new ArgumentNullException("inner"); }
            this.barrier = barrier;
            this.guard = guard;
            this.intents = intents;
            this.inner = inner;
        }

        /// <summary>
        /// The gate is held across preparation and the inner run. Failing to acquire it throws,
        /// unlike the barrier-protected runner, which returns RestoreCompleted. The bool from
        /// PrepareExplicitUserReactivation is ignored, so the inner runner still runs when no
        /// marker existed.
        /// </summary>
        public StartupResult Run(Action<StartupProgress> publishProgress)
        {
            using (var operation = barrier.TryAcquire())
            {
                if (operation == null || !operation.Acquired)
                {
                    throw new InvalidOperationException("XZKS-EXPLICIT-REACTIVATION-BUSY: Full restore or another startup operation is still running.");
                }
                guard.PrepareExplicitUserReactivation(intents);
                return inner.Run(publishProgress);
            }
        }
    }

    // Keeps the operation gate for the complete self-healing or service repair,
    // so parallel GUI/service recovery cannot enter a half-installed state.
    internal sealed class BarrierProtectedStartupSelfHealingRunner : IStartupSelfHealingRunner, IStartupServiceRepairRunner
    {
        private readonly IProtectionOperationGate barrier;
        private readonly AutomaticInstallStartupGuard startupGuard;
        private readonly IStartupSelfHealingRunner selfHealing;
        private readonly IStartupServiceRepairRunner serviceRepair;
        internal BarrierProtectedStartupSelfHealingRunner(IProtectionOperationGate barrier, AutomaticInstallStartupGuard startupGuard, IStartupSelfHealingRunner selfHealing, IStartupServiceRepairRunner serviceRepair)
        {
            if (barrier == null) { throw new ArgumentNullException("barrier"); }
            if (startupGuard == null) { throw new ArgumentNullException("startupGuard"); }
            if (selfHealing == null) { throw new ArgumentNullException("selfHealing"); }
            if (serviceRepair == null) { throw new ArgumentNullException("serviceRepair"); }
            this.barrier = barrier;
            this.startupGuard = startupGuard;
            this.selfHealing = selfHealing;
            this.serviceRepair = serviceRepair;
        }

        public StartupResult Run(Action<StartupProgress> publishProgress)
        {
            return RunProtected(() => selfHealing.Run(publishProgress));
        }

        public StartupResult RepairService(Action<StartupProgress> publishProgress)
        {
            return RunProtected(() => serviceRepair.RepairService(publishProgress));
        }

        /// <summary>
        /// A busy gate and a refusing guard both report RestoreCompleted instead of throwing.
        /// Because the using disposes the operation only after action returns or throws, the gate
        /// covers the whole repair. A null operation is allowed by using and is handled by the
        /// check below.
        /// </summary>
        private StartupResult RunProtected(Func<StartupResult> action)
        {
            using (var operation = barrier.TryAcquire())
            {
                if (operation == null || !operation.Acquired)
                {
                    return StartupResult.RestoreCompleted();
                }
                if (!startupGuard.CanEnterNormalStartup())
                {
                    return StartupResult.RestoreCompleted();
                }
                return action();
            }
        }
    }
}
