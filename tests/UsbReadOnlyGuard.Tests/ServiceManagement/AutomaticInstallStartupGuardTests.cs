using System;
using System.Collections.Generic;
using System.Security;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    // After a full restore the program must not reinstall its service on its own; only an explicit user
    // reactivation of a completed restore clears the marker, and only after the Fresh intent is saved.
    public sealed class AutomaticInstallStartupGuardTests
    {
        private sealed class Markers : IFullRestoreCompletionStore
        {
            internal FullRestoreCompletionMarker Marker;
            public bool TryLoad(out FullRestoreCompletionMarker marker) { marker = Marker; return marker != null; }
            public void Save(FullRestoreCompletionMarker marker) { Marker = marker; }
            public void Delete(FullRestoreCompletionMarker expected) { Marker = null; }
        }

        private sealed class Latch : IFullRestoreSessionLatch
        {
            public bool PreventAutomaticInstall { get; private set; }
            public void PreventAutomaticInstallation() { PreventAutomaticInstall = true; }
        }

        private sealed class Intents : IProtectionIntentStore
        {
            internal readonly List<ProtectionIntent> Saved = new List<ProtectionIntent>();
            public ProtectionIntentState Load() { throw new NotSupportedException(); }
            public void Save(ProtectionIntent intent) { Saved.Add(intent); }
        }

        private sealed class Gate : IProtectionOperationGate, IProtectionOperationLease
        {
            internal bool Free = true;
            public IProtectionOperationLease TryAcquire() { return this; }
            public bool Acquired { get { return Free; } }
            public bool WasAbandoned { get { return false; } }
            public void Dispose() { }
        }

        private sealed class Runner : IStartupSelfHealingRunner, IStartupServiceRepairRunner
        {
            internal int Runs;
            public StartupResult Run(Action<StartupProgress> publishProgress) { Runs++; return StartupResult.Paused(null); }
            public StartupResult RepairService(Action<StartupProgress> publishProgress) { Runs++; return StartupResult.Paused(null); }
        }

        private readonly Markers markers = new Markers();
        private readonly Latch latch = new Latch();
        private readonly Gate gate = new Gate();
        private readonly Runner inner = new Runner();

        private static FullRestoreCompletionMarker Marker(FullRestoreCompletionStatus status)
        {
            return new FullRestoreCompletionMarker { Status = status };
        }

        [Fact]
        public void StartupRepairIsSkippedAfterARestoreOrWhileTheGateIsBusy()
        {
            AutomaticInstallStartupGuard guard = new AutomaticInstallStartupGuard(markers, latch);
            BarrierProtectedStartupSelfHealingRunner runner = new BarrierProtectedStartupSelfHealingRunner(gate, guard, inner, inner);

            Assert.Equal(ProtectionIntent.Paused, runner.Run(null).Intent);
            Assert.Equal(1, inner.Runs);

            markers.Marker = Marker(FullRestoreCompletionStatus.Partial);
            Assert.Equal(ProtectionIntent.FullRestoreCompleted, runner.Run(null).Intent);
            markers.Marker = null;
            gate.Free = false;
            Assert.Equal(ProtectionIntent.FullRestoreCompleted, runner.RepairService(null).Intent);
            gate.Free = true;
            latch.PreventAutomaticInstallation();
            Assert.Equal(ProtectionIntent.FullRestoreCompleted, runner.Run(null).Intent);
            Assert.Equal(1, inner.Runs);
        }

        [Fact]
        public void ExplicitReactivationNeedsACompletedRestoreAndSavesFreshBeforeDroppingTheMarker()
        {
            Intents intents = new Intents();
            AutomaticInstallStartupGuard guard = new AutomaticInstallStartupGuard(markers, latch);
            ExplicitUserStartupReactivationRunner runner = new ExplicitUserStartupReactivationRunner(gate, guard, intents, inner);

            markers.Marker = Marker(FullRestoreCompletionStatus.Partial);
            Assert.Throws<SecurityException>(() => runner.Run(null));
            Assert.NotNull(markers.Marker);
            Assert.Empty(intents.Saved);
            Assert.Equal(0, inner.Runs);

            markers.Marker = Marker(FullRestoreCompletionStatus.Completed);
            runner.Run(null);
            Assert.Null(markers.Marker);
            Assert.Equal(new[] { ProtectionIntent.Fresh }, intents.Saved.ToArray());
            Assert.Equal(1, inner.Runs);
        }
    }
}
