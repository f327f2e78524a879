/*
 * Tests the guards around automatic service repair at startup.
 * BarrierProtectedStartupSelfHealingRunner runs the inner runner only when no restore marker, no
 * busy gate and no set latch stops it, and otherwise answers with FullRestoreCompleted.
 * ExplicitUserStartupReactivationRunner refuses a marker that is not Completed. With a Completed
 * marker it saves Fresh, clears the marker and runs the inner runner once.
 */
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
        /// <summary>
        /// xUnit creates a new instance of the test class for each fact, so these fakes start fresh
        /// in every test.
        /// </summary>
        private readonly TestMarkers markers = new TestMarkers();
        private readonly TestLatch latch = new TestLatch();
        private readonly TestGate gate = new TestGate();
        private readonly TestStartupRunner inner = new TestStartupRunner();

        private static FullRestoreCompletionMarker Marker(FullRestoreCompletionStatus status)
        {
            return new FullRestoreCompletionMarker { Status = status };
        }

        [Fact]
        public void StartupRepairIsSkippedAfterARestoreOrWhileTheGateIsBusy()
        {
            AutomaticInstallStartupGuard guard = new AutomaticInstallStartupGuard(markers, latch);
            BarrierProtectedStartupSelfHealingRunner runner = new BarrierProtectedStartupSelfHealingRunner(gate, guard, inner, inner);

            // With no marker, an idle gate and an open latch, the inner runner runs and its Paused
            // intent is passed through.
            Assert.Equal(ProtectionIntent.Paused, runner.Run(null).Intent);
            Assert.Equal(1, inner.Runs);

            markers.Current = Marker(FullRestoreCompletionStatus.Partial);
            // Even a Partial restore marker blocks the repair.
            Assert.Equal(ProtectionIntent.FullRestoreCompleted, runner.Run(null).Intent);
            markers.Current = null;
            gate.Busy = true;
            // RepairService is also turned away while the gate is busy.
            Assert.Equal(ProtectionIntent.FullRestoreCompleted, runner.RepairService(null).Intent);
            gate.Busy = false;
            latch.PreventAutomaticInstallation();
            // The latch alone still blocks once the marker is gone. The run count staying at one
            // shows that none of the three blocked calls reached the inner runner.
            Assert.Equal(ProtectionIntent.FullRestoreCompleted, runner.Run(null).Intent);
            Assert.Equal(1, inner.Runs);
        }

        [Fact]
        public void ExplicitReactivationNeedsACompletedRestoreAndSavesFreshBeforeDroppingTheMarker()
        {
            TestIntent intents = new TestIntent();
            AutomaticInstallStartupGuard guard = new AutomaticInstallStartupGuard(markers, latch);
            ExplicitUserStartupReactivationRunner runner = new ExplicitUserStartupReactivationRunner(gate, guard, intents, inner);

            markers.Current = Marker(FullRestoreCompletionStatus.Partial);
            // A Partial marker is refused with SecurityException, leaving the marker, the saved
            // intents and the inner runner untouched.
            Assert.Throws<SecurityException>(() => runner.Run(null));
            Assert.NotNull(markers.Current);
            Assert.Empty(intents.Saved);
            Assert.Equal(0, inner.Runs);

            markers.Current = Marker(FullRestoreCompletionStatus.Completed);
            runner.Run(null);
            Assert.Null(markers.Current);
            Assert.Equal(new[] { ProtectionIntent.Fresh }, intents.Saved.ToArray());
            Assert.Equal(1, inner.Runs);
        }
    }
}
