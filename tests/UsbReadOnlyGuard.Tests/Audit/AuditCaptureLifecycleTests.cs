using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class AuditCaptureLifecycleTests
    {
        /// <summary>
        /// One object plays policy, factory and session, so every call lands in one ordered log.
        /// Record logs a step before throwing for FailAt, so the failing step still appears in the
        /// log.
        /// </summary>
        private sealed class Steps : IWindowsAuditPolicyLifecycle, IWindowsAuditCaptureSessionFactory, IWindowsAuditCaptureSession
        {
            internal readonly List<string> Log = new List<string>();
            internal string FailAt;
            internal bool DrainFails;

            public string LogDirectory { get { return "C:\\ProgramData\\Audit"; } }

            public AuditPolicyEnsureResult EnsureEnabled()
            {
                Record("policy-enable");
                return new AuditPolicyEnsureResult { Status = AuditPolicyOperationStatus.Active, Enabled = true, HasPolicyValues = true };
            }

            public AuditPolicyRestoreResult Restore()
            {
                Record("policy-restore");
                return new AuditPolicyRestoreResult { Status = AuditPolicyOperationStatus.Restored, Restored = true, HasPolicyValues = true };
            }

            public IWindowsAuditCaptureSession Open() { Record("open"); return this; }
            public void StartWriter() { Record("writer"); }
            public void StartSubscription() { Record("subscription"); }
            public void Dispose() { Record("dispose"); }

            public AuditLifecycleStopEvidence StopAndFinalize()
            {
                Record("drain");
                return new AuditLifecycleStopEvidence
                {
                    NewCollectionStopped = true, QueueDrained = !DrainFails, FinalSegmentClosed = !DrainFails,
                    BookmarkSaved = !DrainFails, SubscriptionStopped = !DrainFails, LogDirectory = LogDirectory
                };
            }

            private void Record(string step)
            {
                Log.Add(step);
                if (step == FailAt) throw new InvalidOperationException(step + " failed");
            }
        }

        [Fact]
        public void PolicyIsOwnedBeforeCaptureStartsAndRestoredOnlyAfterTheQueueDrains()
        {
            Steps steps = new Steps();
            WindowsAuditLifecycle lifecycle = new WindowsAuditLifecycle(steps, steps);

            lifecycle.EnsureRunning();
            // The second call must add no steps: EnsureRunning does nothing while capture is
            // already running.
            lifecycle.EnsureRunning();
            Assert.Equal(new[] { "policy-enable", "open", "writer", "subscription" }, steps.Log);

            // Stop order is drain, dispose, then restore, so the policy stays enabled until every
            // queued event is written.
            Assert.Equal(RestoreOutcome.Restored, lifecycle.StopAndRestoreOwnedPolicy());
            Assert.Equal(new[] { "policy-enable", "open", "writer", "subscription", "drain", "dispose", "policy-restore" }, steps.Log);
            Assert.True(lifecycle.LastStopEvidence.PolicyRestored);
            // A lifecycle that has been stopped cannot be started again.
            Assert.Throws<InvalidOperationException>(() => lifecycle.EnsureRunning());
        }

        [Fact]
        public void FailedSubscriptionStartClosesTheSessionAndRestoresThePolicy()
        {
            Steps steps = new Steps { FailAt = "subscription" };
            WindowsAuditLifecycle lifecycle = new WindowsAuditLifecycle(steps, steps);

            Assert.Throws<InvalidOperationException>(() => lifecycle.EnsureRunning());
            // Nothing was drained because the subscription never started. The session is still
            // disposed before the policy is restored.
            Assert.Equal(new[] { "policy-enable", "open", "writer", "subscription", "dispose", "policy-restore" }, steps.Log);
        }

        [Fact]
        public void UndrainedQueueKeepsThePolicyOwned()
        {
            Steps steps = new Steps { DrainFails = true };
            WindowsAuditLifecycle lifecycle = new WindowsAuditLifecycle(steps, steps);
            lifecycle.EnsureRunning();

            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => lifecycle.StopAndRestoreOwnedPolicy());
            Assert.StartsWith("USB-AUDIT-STOP-INCOMPLETE", error.Message);
            // When the drain evidence is incomplete, the session is not disposed and the policy is
            // not restored, and the error message starts with the stop-incomplete code.
            Assert.DoesNotContain("policy-restore", steps.Log);
            Assert.DoesNotContain("dispose", steps.Log);
        }

        // advapi32 stand-in: AUDIT_POLICY_INFORMATION buffers on the unmanaged heap, as AuditQuerySystemPolicy returns them.
        private sealed class AuditPolicyApi : IWindowsAuditPolicyNativeApi
        {
            internal uint Flags;
            internal int Error;
            internal int Freed;

            public bool Query(Guid subcategory, out IntPtr buffer)
            {
                buffer = IntPtr.Zero;
                if (Error != 0) return false;
                // Each query allocates a fresh unmanaged buffer, so the test can count every Free
                // the gateway makes.
                buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(AuditPolicyNativeInformation)));
                Marshal.StructureToPtr(new AuditPolicyNativeInformation { AuditSubCategoryGuid = subcategory, AuditingInformation = Flags }, buffer, false);
                return true;
            }

            public bool Set(AuditPolicyNativeInformation policy)
            {
                if (Error != 0) return false;
                Flags = policy.AuditingInformation;
                return true;
            }

            public int GetLastError() { return Error; }
            public void Free(IntPtr buffer) { Freed++; Marshal.FreeHGlobal(buffer); }
        }

        [Fact]
        public void GatewayTranslatesTheRemovableStorageAuditFlags()
        {
            AuditPolicyApi api = new AuditPolicyApi();
            WindowsAuditPolicyGateway gateway = new WindowsAuditPolicyGateway(api);
            Guid removable = WindowsAuditPolicyGateway.RemovableStorageSubcategory;

            Assert.Equal(AuditPolicyValue.Disabled, gateway.Read(removable));
            // No flags read as Disabled, and 3 reads as SuccessAndFailure. The unknown bit 8 is
            // refused.
            api.Flags = 3;
            Assert.Equal(AuditPolicyValue.SuccessAndFailure, gateway.Read(removable));
            api.Flags = 8;
            Assert.Throws<InvalidOperationException>(() => gateway.Read(removable));
            // Three reads give three frees, so the buffer is released even when the read throws.
            Assert.Equal(3, api.Freed);

            // Writing Disabled stores 4, not 0, and Success stores 1.
            gateway.Write(removable, AuditPolicyValue.Disabled);
            Assert.Equal(4u, api.Flags);
            gateway.Write(removable, AuditPolicyValue.Success);
            Assert.Equal(1u, api.Flags);

            api.Error = 5;
            // A failed set surfaces as a Win32Exception that carries GetLastError's code.
            Assert.Equal(5, Assert.Throws<Win32Exception>(() => gateway.Write(removable, AuditPolicyValue.SuccessAndFailure)).NativeErrorCode);
        }
    }
}
