/*
 * Stops the current and legacy background services before a migration and records each step in a
 * durable transaction, so that a failed or interrupted migration can restart whichever services
 * had been running. EnsureStopped observes and checks both services, stores a Planned transaction,
 * then stops the current service, advances the stored stage to CurrentStopped, stops the legacy
 * service and advances it to LegacyStopped. It returns a lease that then commits, marks the
 * transaction DoNotRestore, or restores. RecoverPending handles a transaction left in the store by
 * an earlier run. Mutations go through a session bound to a MutationAuthority, whose Demand
 * methods check the stored stage before a stop, terminate or start.
 */
using System;
using System.IO;
using System.ServiceProcess;

namespace UsbReadOnlyGuard {
    internal sealed class RuntimeStateKnownServiceStopCoordinator : IRuntimeStateKnownServiceStopCoordinator {
        /// <summary>
        /// With MaximumPolls, each polling phase waits at most 10 × 250 ms, about 2.5 s.
        /// EnsureStopped can run two phases (after stop and after terminate), so about 5 s.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
        private const int MaximumPolls = 10;
        private readonly IRuntimeStateVerifiedServiceStopPort port;
        private readonly IStartupWaiter waiter;
        private readonly IRuntimeStateServiceStopTransactionStore store;
        private readonly IRuntimeStateServiceIdentityPreflight preflight;
        /// <summary>
        /// When true, RecoverPending discards a pending transaction without restoring. Restart
        /// intent is None except for HealthyCurrent and CurrentPending services, and NameConflict
        /// observations pass DemandVerified.
        /// </summary>
        private readonly bool authoritativeTakeover;
        /// <summary>
        /// Only code inside this class can reach this object. Comparing against it by reference,
        /// MutationAuthority accepts construction, Update and BeginRestore only from callers
        /// holding it.
        /// </summary>
        private static readonly object MutationAuthoritySeal = new object();

        /// <summary>
        /// Holds the transaction it was issued for plus a rollback flag. DemandStop,
        /// DemandTerminate and DemandStart throw SecurityException unless the transaction,
        /// re-verified against the store, permits that exact operation on that service.
        /// </summary>
        internal sealed class MutationAuthority {
            private readonly IRuntimeStateServiceStopTransactionStore store;
            private RuntimeStateServiceStopTransaction transaction;
            private bool restoring;
            /// <summary>
            /// Keys are "operation:ServiceName", compared case-insensitively. Each operation on
            /// each service is allowed once per authority, so a second DemandStop on the current
            /// service throws even at the right stage.
            /// </summary>
            private readonly System.Collections.Generic.HashSet<string> consumed = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal MutationAuthority(object seal, IRuntimeStateServiceStopTransactionStore store, RuntimeStateServiceStopTransaction transaction) {
                if (!object.ReferenceEquals(seal, MutationAuthoritySeal)) {
                    throw new System.Security.SecurityException("The durable migration mutation authority issuer is invalid.");
                }
                this.store = store;
                // The stored value comes from Copy and is replaced only through Update.
                this.transaction = RuntimeStateServiceStopTransactionSemantics.Copy(transaction);
            }
            internal void DemandStop(KnownServiceIdentity identity) { DemandMutation("stop", identity, false, null); }
            internal void DemandTerminate(KnownServiceIdentity identity) { DemandMutation("terminate", identity, false, null); }
            internal void DemandStart(KnownServiceIdentity identity, string stableFingerprint) { DemandMutation("start", identity, true, stableFingerprint); }
            /// <summary>
            /// Switches the authority into rollback mode. After this, stop and terminate are
            /// refused and only starts matching the recorded restart intent pass. The expected
            /// transaction must match the held one and the stored record, and a DoNotRestore stage
            /// blocks entry.
            /// </summary>
            internal void BeginRestore(object seal, RuntimeStateServiceStopTransaction expected) {
                DemandIssuer(seal);
                RuntimeStateServiceStopTransactionSemantics.DemandValid(expected);
                if (!RuntimeStateServiceStopTransactionSemantics.Same(transaction, expected) || transaction.Stage == RuntimeStateServiceStopStage.DoNotRestore) { throw new System.Security.SecurityException("The durable migration transaction cannot enter rollback."); }
                store.VerifyExact(transaction);
                restoring = true;
            }
            /// <summary>
            /// The replacement is verified against the store before it is accepted. Callers must
            /// therefore call store.Replace first, as MarkDoNotRestore and EnsureStopped do.
            /// </summary>
            internal void Update(object seal, RuntimeStateServiceStopTransaction replacement) {
                DemandIssuer(seal); RuntimeStateServiceStopTransactionSemantics.DemandValid(replacement); store.VerifyExact(replacement); transaction = RuntimeStateServiceStopTransactionSemantics.Copy(replacement);
            }
            /// <summary>
            /// For stop or terminate, the current service requires stage Planned and the legacy
            /// service requires CurrentStopped, so legacy cannot be stopped until the current stop
            /// is recorded. For start, rollback must have begun, the intent must be Start, and the
            /// fingerprint must match. The consumption key is added last, so a rejected demand
            /// consumes nothing.
            /// </summary>
            private void DemandMutation(string operation, KnownServiceIdentity identity, bool requireRestart, string stableFingerprint) {
                RuntimeStateServiceStopTransactionSemantics.DemandValid(transaction);
                store.VerifyExact(transaction);
                // A service counts as known only by ordinal name equality with one of the two
                // product identities. Any other name is refused.
                bool current = IsIdentity(identity, ProductIdentity.CurrentService), legacy = IsIdentity(identity, ProductIdentity.LegacyService);
                if ((!current && !legacy) || transaction.Stage == RuntimeStateServiceStopStage.DoNotRestore) throw new System.Security.SecurityException("The durable migration transaction does not authorize this service mutation.");
                if (!requireRestart) {
                    if (restoring) throw new System.Security.SecurityException("A rollback-bound authority cannot stop or terminate services.");
                    RuntimeStateServiceStopStage required = current ? RuntimeStateServiceStopStage.Planned : RuntimeStateServiceStopStage.CurrentStopped;
                    if (transaction.Stage != required) throw new System.Security.SecurityException("The durable migration transaction is not at the required stop stage.");
                } else {
                    if (!restoring) throw new System.Security.SecurityException("The durable migration transaction has not entered rollback.");
                    RuntimeStateServiceRestartIntent intent = current ? RuntimeStateServiceStopTransactionSemantics.GetCurrentRestartIntent(transaction) : RuntimeStateServiceStopTransactionSemantics.GetLegacyRestartIntent(transaction);
                    string expectedFingerprint = current ? transaction.CurrentStableFingerprint : transaction.LegacyStableFingerprint;
                    if (intent != RuntimeStateServiceRestartIntent.Start || !FixedEquals(expectedFingerprint, stableFingerprint)) throw new System.Security.SecurityException("The durable migration transaction does not authorize this service restart.");
                }
                // Stop and terminate use different keys. This is why EnsureStopped can terminate a
                // service after its stop request, but cannot do either twice.
                string key = operation + ":" + identity.ServiceName;
                if (!consumed.Add(key)) throw new System.Security.SecurityException("The durable migration mutation authority was already consumed.");
            }
            /// <summary>
            /// Returns false if either side is null.
            /// </summary>
            private static bool IsIdentity(KnownServiceIdentity actual, KnownServiceIdentity expected) { return actual != null && expected != null && string.Equals(actual.ServiceName, expected.ServiceName, StringComparison.Ordinal); }
            private static void DemandIssuer(object seal) { if (!object.ReferenceEquals(seal, MutationAuthoritySeal)) { throw new System.Security.SecurityException("The durable migration mutation authority issuer is invalid."); } }
        }

        /// <summary>
        /// Owns one stored transaction after EnsureStopped succeeds. Commit, Restore, or Dispose
        /// ends it, and DemandUsable then rejects further calls.
        /// </summary>
        private sealed class StopLease : IRuntimeStateKnownServiceStopLease {
            private readonly RuntimeStateKnownServiceStopCoordinator owner;
            private RuntimeStateServiceStopTransaction transaction;
            private readonly MutationAuthority authority;
            private readonly IRuntimeStateVerifiedServiceMutationSession mutationSession;
            private bool completed;
            private bool restoreAttempted;
            private bool restorationForbidden;
            private bool disposed;
            internal StopLease(RuntimeStateKnownServiceStopCoordinator owner, RuntimeStateServiceStopTransaction transaction, MutationAuthority authority, IRuntimeStateVerifiedServiceMutationSession mutationSession) {
                if (authority == null || mutationSession == null) throw new System.ArgumentNullException(authority == null ? "authority" : "mutationSession");
                this.owner = owner; this.transaction = transaction; this.authority = authority; this.mutationSession = mutationSession;
            }
            public void VerifyFresh() { DemandUsable(); owner.store.VerifyExact(transaction); }
            public void Commit() {
                DemandUsable();
                owner.store.VerifyExact(transaction);
                // Deletes the record without restarting anything, so a later Dispose does nothing.
                owner.store.Delete(transaction);
                completed = true;
            }
            /// <summary>
            /// The flag is set before any store access. If the stage replacement then fails,
            /// Restore still throws and Dispose skips restoration, leaving the record in the store.
            /// The store is replaced before authority.Update, because Update verifies against the
            /// store.
            /// </summary>
            public void MarkDoNotRestore() {
                DemandUsable(); restorationForbidden = true; owner.store.VerifyExact(transaction);
                RuntimeStateServiceStopTransaction replacement = RuntimeStateServiceStopTransactionSemantics.WithStage(transaction, RuntimeStateServiceStopStage.DoNotRestore);
                owner.store.Replace(transaction, replacement);
                authority.Update(RuntimeStateKnownServiceStopCoordinator.MutationAuthoritySeal, replacement);
                transaction = replacement;
            }
            /// <summary>
            /// restoreAttempted is set first, so a failed restore leaves the lease unusable and
            /// Dispose does not retry it. A DoNotRestore stage just deletes the record.
            /// </summary>
            public void Restore() {
                DemandUsable();
                restoreAttempted = true;
                owner.store.VerifyExact(transaction);
                if (transaction.Stage == RuntimeStateServiceStopStage.DoNotRestore) { owner.store.Delete(transaction); completed = true; return; }
                // Reached when MarkDoNotRestore set the flag but its stage replacement did not
                // complete.
                if (restorationForbidden) throw new System.Security.SecurityException("Service restoration is forbidden after committed activation.");
                owner.Restore(transaction, authority, mutationSession);
                owner.store.Delete(transaction);
                completed = true;
            }
            /// <summary>
            /// Acts only if neither Commit nor Restore ran. It mirrors Restore, but when
            /// restoration is forbidden it returns silently and leaves the record for
            /// RecoverPending.
            /// </summary>
            public void Dispose() {
                if (disposed) return;
                disposed = true;
                if (!completed && !restoreAttempted) {
                    restoreAttempted = true;
                    owner.store.VerifyExact(transaction);
                    if (transaction.Stage == RuntimeStateServiceStopStage.DoNotRestore) { owner.store.Delete(transaction); completed = true; return; }
                    if (restorationForbidden) return;
                    owner.Restore(transaction, authority, mutationSession);
                    owner.store.Delete(transaction);
                    completed = true;
                }
            }
            /// <summary>
            /// Called by EnsureStopped after the store already holds the replacement. The authority
            /// re-verifies it there.
            /// </summary>
            internal void Update(RuntimeStateServiceStopTransaction replacement) {
                DemandUsable();
                RuntimeStateServiceStopTransactionSemantics.DemandValid(replacement);
                authority.Update(RuntimeStateKnownServiceStopCoordinator.MutationAuthoritySeal, replacement);
                transaction = replacement;
            }
            private void DemandUsable() { if (disposed || completed || restoreAttempted) throw new System.InvalidOperationException("The service stop lease is no longer active."); }
        }

        /// <summary>
        /// Defaults authoritativeTakeover to false.
        /// </summary>
        internal RuntimeStateKnownServiceStopCoordinator(IRuntimeStateVerifiedServiceStopPort port, IStartupWaiter waiter, IRuntimeStateServiceStopTransactionStore store, IRuntimeStateServiceIdentityPreflight preflight) : this(port, waiter, store, preflight, false) { }
        internal RuntimeStateKnownServiceStopCoordinator(IRuntimeStateVerifiedServiceStopPort port, IStartupWaiter waiter, IRuntimeStateServiceStopTransactionStore store, IRuntimeStateServiceIdentityPreflight preflight, bool authoritativeTakeover) {
            if (port == null) {
                throw new ArgumentNullException("port");
            }
            if (waiter == null) {
                throw new ArgumentNullException("waiter");
            }
            if (store == null) {
                throw new ArgumentNullException("store");
            }
            if (preflight == null) {
                throw new ArgumentNullException("preflight");
            }
            this.port = port;
            this.waiter = waiter;
            this.store = store;
            this.preflight = preflight;
            this.authoritativeTakeover = authoritativeTakeover;
        }

        /// <summary>
        /// Cases in order. With no stored transaction, it returns. Under takeover, it deletes the
        /// record. With a committed id, the id must be valid; schema version 1 or a matching
        /// ExpectedMigrationId deletes the record without restarting, and a mismatch on a
        /// DoNotRestore record throws. Without a committed id, DoNotRestore throws. Otherwise both
        /// services are restored and the record is deleted.
        /// </summary>
        public void RecoverPending(string committedActivationMigrationId) {
            preflight.VerifyCoherentIdentity();
            RuntimeStateServiceStopTransaction transaction;
            if (!store.TryLoad(out transaction)) {
                return;
            }
            DemandValidTransaction(transaction);
            store.VerifyExact(transaction);
            if (authoritativeTakeover) {
                store.Delete(transaction);
                return;
            }
            if (committedActivationMigrationId != null) {
                if (!RuntimeStateServiceStableFingerprint.IsValid(committedActivationMigrationId)) { throw new System.Security.SecurityException("The committed activation identity is invalid."); }
                // Comparison uses FixedEquals, whose time depends only on the longer length.
                if (transaction.SchemaVersion == 1 || FixedEquals(transaction.ExpectedMigrationId, committedActivationMigrationId)) { store.Delete(transaction); return; }
                if (transaction.Stage == RuntimeStateServiceStopStage.DoNotRestore) { throw new System.Security.SecurityException("The committed activation does not match the non-restorable durable service-stop transaction."); }
            }
            if (transaction.Stage == RuntimeStateServiceStopStage.DoNotRestore) { throw new System.Security.SecurityException("The durable service-stop transaction forbids restoration without its committed activation."); }
            MutationAuthority authority = CreateMutationAuthority(transaction);
            IRuntimeStateVerifiedServiceMutationSession mutationSession = port.BindMutationTransaction(authority);
            Restore(transaction, authority, mutationSession);
            // Deletion follows a successful restore. If restoring throws, the record remains for
            // the next call.
            store.Delete(transaction);
        }

        /// <summary>
        /// Both services are observed, verified and checked as restorable before anything is
        /// stored, so a refusal leaves no transaction behind. Restart intents and fingerprints are
        /// captured from these observations.
        /// </summary>
        public IRuntimeStateKnownServiceStopLease EnsureStopped(string expectedMigrationId) {
            preflight.VerifyCoherentIdentity();
            if (!RuntimeStateServiceStableFingerprint.IsValid(expectedMigrationId)) {
                throw new System.Security.SecurityException("A valid expected migration identity is required before stopping services.");
            }
            RuntimeStateKnownServiceObservation current = Observe(ProductIdentity.CurrentService);
            RuntimeStateKnownServiceObservation legacy = Observe(ProductIdentity.LegacyService);
            DemandVerified(current);
            DemandVerified(legacy);
            DemandRestorable(current);
            DemandRestorable(legacy);
            RuntimeStateServiceStopTransaction transaction = CreateTransaction(expectedMigrationId, current, legacy);
            // The record is created before any service is touched. A crash mid-stop therefore
            // leaves a transaction that RecoverPending can restore.
            store.Create(transaction);
            MutationAuthority authority = CreateMutationAuthority(transaction);
            IRuntimeStateVerifiedServiceMutationSession mutationSession = port.BindMutationTransaction(authority);
            StopLease lease = new StopLease(this, transaction, authority, mutationSession);
            try {
                EnsureStopped(ProductIdentity.CurrentService, current, mutationSession);
                RuntimeStateServiceStopTransaction replacement = RuntimeStateServiceStopTransactionSemantics.WithStage(transaction, RuntimeStateServiceStopStage.CurrentStopped);
                // The order matters: store first, then the local variable, then the lease, whose
                // authority verifies against the store. The stage must reach CurrentStopped before
                // the legacy stop, because the authority requires that stage for it.
                store.Replace(transaction, replacement); transaction = replacement; lease.Update(transaction);
                EnsureStopped(ProductIdentity.LegacyService, legacy, mutationSession);
                replacement = RuntimeStateServiceStopTransactionSemantics.WithStage(transaction, RuntimeStateServiceStopStage.LegacyStopped);
                store.Replace(transaction, replacement); transaction = replacement; lease.Update(transaction);
                lease.VerifyFresh();
                return lease;
            } catch (Exception exception) {
                try {
                    lease.Restore();
                } catch (Exception rollbackException) {
                    throw new AggregateException("Service stop failed and rollback also failed.", exception, rollbackException);
                } finally {
                    lease.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// A stopped or missing service needs nothing. For StopPending, no new stop request is sent
        /// and it is only polled. If polling does not reach stopped, the process is terminated and
        /// polled once more, and failure then throws.
        /// </summary>
        private void EnsureStopped(KnownServiceIdentity identity, RuntimeStateKnownServiceObservation observed, IRuntimeStateVerifiedServiceMutationSession mutationSession) {
            if (IsStopped(observed)) {
                return;
            }
            if (observed.State != ServiceDiscoveryState.StopPending) {
                Stop(mutationSession, observed);
            }
            observed = PollUntilStopped(identity);
            if (IsStopped(observed)) {
                return;
            }
            DemandVerified(observed);
            TerminateExact(mutationSession, observed);
            observed = PollUntilStopped(identity);
            if (!IsStopped(observed)) {
                throw new InvalidOperationException("已验证后台服务未能在限定时间内停止。服务：" + identity.ServiceName + "。");
            }
        }

        /// <summary>
        /// Waits before each observation, so the first check is 250 ms after the stop request. It
        /// returns the first stopped observation, or the tenth observation otherwise. Every
        /// observation must pass DemandVerified, so an identity change mid-poll throws.
        /// </summary>
        private RuntimeStateKnownServiceObservation PollUntilStopped(KnownServiceIdentity identity) {
            RuntimeStateKnownServiceObservation observed = null;
            for (int index = 0; index < MaximumPolls; index++) {
                waiter.Wait(PollInterval);
                observed = Observe(identity);
                DemandVerified(observed);
                if (IsStopped(observed)) {
                    return observed;
                }
            }
            return observed;
        }

        /// <summary>
        /// BeginRestore puts the authority into rollback mode before any start. The store is
        /// re-verified between the two services, so a changed record halts rollback before the
        /// legacy restart.
        /// </summary>
        private void Restore(RuntimeStateServiceStopTransaction transaction, MutationAuthority authority, IRuntimeStateVerifiedServiceMutationSession mutationSession) {
            DemandValidTransaction(transaction);
            store.VerifyExact(transaction);
            authority.BeginRestore(MutationAuthoritySeal, transaction);
            Restore(ProductIdentity.CurrentService, RuntimeStateServiceStopTransactionSemantics.GetCurrentRestartIntent(transaction), transaction.CurrentStableFingerprint, mutationSession);
            store.VerifyExact(transaction);
            Restore(ProductIdentity.LegacyService, RuntimeStateServiceStopTransactionSemantics.GetLegacyRestartIntent(transaction), transaction.LegacyStableFingerprint, mutationSession);
        }

        /// <summary>
        /// Skips services whose recorded intent is None. The observed fingerprint must equal the
        /// recorded one before and after the start. A running service is left alone, and any state
        /// other than stopped or running (for example StopPending) throws.
        /// </summary>
        private void Restore(KnownServiceIdentity identity, RuntimeStateServiceRestartIntent restartIntent, string stableFingerprint, IRuntimeStateVerifiedServiceMutationSession mutationSession) {
            if (restartIntent == RuntimeStateServiceRestartIntent.None) {
                return;
            }
            RuntimeStateKnownServiceObservation observed = Observe(identity);
            DemandVerified(observed);
            string observedFingerprint = port.GetStableFingerprint(observed);
            if (!string.Equals(stableFingerprint, observedFingerprint, StringComparison.Ordinal)) {
                throw new System.Security.SecurityException("The service identity changed before migration rollback.");
            }
            if (IsRunning(observed)) {
                return;
            }
            if (!IsStopped(observed)) {
                throw new InvalidOperationException("The service cannot be restored from its current state.");
            }
            StartPreviouslyRunning(mutationSession, identity, stableFingerprint);
            observed = PollUntilRunning(identity);
            if (!IsRunning(observed) || !string.Equals(stableFingerprint, port.GetStableFingerprint(observed), StringComparison.Ordinal)) {
                throw new InvalidOperationException("The previously running service was not restored.");
            }
        }

        /// <summary>
        /// Same pattern as PollUntilStopped: at most ten 250 ms waits, returning the first running
        /// observation or the last one.
        /// </summary>
        private RuntimeStateKnownServiceObservation PollUntilRunning(KnownServiceIdentity identity) {
            RuntimeStateKnownServiceObservation observed = null;
            for (int index = 0; index < MaximumPolls; index++) {
                waiter.Wait(PollInterval);
                observed = Observe(identity);
                DemandVerified(observed);
                if (IsRunning(observed)) {
                    return observed;
                }
            }
            return observed;
        }

        /// <summary>
        /// Creates a schema version 2 record at stage Planned with a new GUID id. A fingerprint is
        /// taken only for services whose intent is Start; otherwise it stays empty, since Restore
        /// skips those services.
        /// </summary>
        private RuntimeStateServiceStopTransaction CreateTransaction(string expectedMigrationId, RuntimeStateKnownServiceObservation current, RuntimeStateKnownServiceObservation legacy) {
            RuntimeStateServiceRestartIntent currentIntent = GetRestartIntent(current);
            RuntimeStateServiceRestartIntent legacyIntent = GetRestartIntent(legacy);
            return new RuntimeStateServiceStopTransaction {
                SchemaVersion = 2,
                TransactionId = Guid.NewGuid().ToString("D"),
                Stage = RuntimeStateServiceStopStage.Planned,
                ExpectedMigrationId = expectedMigrationId,
                CurrentRestartIntent = currentIntent,
                CurrentStableFingerprint = currentIntent == RuntimeStateServiceRestartIntent.Start ? port.GetStableFingerprint(current) : string.Empty,
                LegacyRestartIntent = legacyIntent,
                LegacyStableFingerprint = legacyIntent == RuntimeStateServiceRestartIntent.Start ? port.GetStableFingerprint(legacy) : string.Empty
            };
        }

        /// <summary>
        /// StartPending, Running, ContinuePending and PausePending yield Start, while Stopped,
        /// StopPending and Paused yield None. Example: under takeover, a running VerifiedLegacy
        /// service gets None, so it is stopped and never restarted.
        /// </summary>
        private RuntimeStateServiceRestartIntent GetRestartIntent(RuntimeStateKnownServiceObservation observed) {
            if (authoritativeTakeover && observed.Disposition != ServiceDisposition.HealthyCurrent && observed.Disposition != ServiceDisposition.CurrentPending) {
                return RuntimeStateServiceRestartIntent.None;
            }
            ServiceDiscoveryState observedState = observed.State;
            if (observedState == ServiceDiscoveryState.StartPending ||
                observedState == ServiceDiscoveryState.Running ||
                observedState == ServiceDiscoveryState.ContinuePending ||
                observedState == ServiceDiscoveryState.PausePending) {
                return RuntimeStateServiceRestartIntent.Start;
            }
            return RuntimeStateServiceRestartIntent.None;
        }
        private void DemandRestorable(RuntimeStateKnownServiceObservation observed) {
            // 暂停表示服务既没有停止也没有正在运行。没有安全的受事务保护的睡眠
            // 状态协议，因此拒绝该状态，而不是引入破坏性的第二次续启。
            if (observed.State == ServiceDiscoveryState.Paused) {
                throw new System.Security.SecurityException("A paused service cannot be restored exactly by the migration rollback primitive.");
            }
            // A running CurrentOrphaned service would get intent Start and would need a restart
            // during rollback, so it is refused before anything is stored.
            if (observed.Disposition == ServiceDisposition.CurrentOrphaned && GetRestartIntent(observed) == RuntimeStateServiceRestartIntent.Start) {
                throw new System.Security.SecurityException("A running orphaned service cannot be stopped because its restart identity is unavailable.");
            }
        }

        private static void DemandValidTransaction(RuntimeStateServiceStopTransaction transaction) {
            RuntimeStateServiceStopTransactionSemantics.DemandValid(transaction);
        }

        private static bool IsRunning(RuntimeStateKnownServiceObservation observed) {
            return observed.State == ServiceDiscoveryState.Running && observed.ProcessId > 0;
        }

        /// <summary>
        /// A Missing service counts as stopped whatever its state. A Stopped state with a nonzero
        /// process id does not.
        /// </summary>
        private static bool IsStopped(RuntimeStateKnownServiceObservation observed) {
            return observed.Disposition == ServiceDisposition.Missing || (observed.State == ServiceDiscoveryState.Stopped && observed.ProcessId == 0);
        }

        /// <summary>
        /// Accepts only the listed dispositions, plus NameConflict under takeover. A null
        /// observation throws. The message gets a diagnostic suffix from DescribeUnverifiedService.
        /// </summary>
        private void DemandVerified(RuntimeStateKnownServiceObservation observed) {
            if (observed == null || (observed.Disposition != ServiceDisposition.Missing && observed.Disposition != ServiceDisposition.HealthyCurrent && observed.Disposition != ServiceDisposition.CurrentNeedsStart && observed.Disposition != ServiceDisposition.CurrentPending && observed.Disposition != ServiceDisposition.CurrentNeedsUpdate && observed.Disposition != ServiceDisposition.CurrentOrphaned && observed.Disposition != ServiceDisposition.VerifiedLegacy && (!authoritativeTakeover || observed.Disposition != ServiceDisposition.NameConflict))) {
                throw new System.Security.SecurityException("后台服务身份未知、版本超前或已漂移，迁移已拒绝。" + DescribeUnverifiedService(observed));
            }
        }

        /// <summary>
        /// File evidence is reported only when the sealed state and its classification are both
        /// present. Otherwise the suffix says it is unavailable.
        /// </summary>
        private static string DescribeUnverifiedService(RuntimeStateKnownServiceObservation observed) {
            if (observed == null) {
                return " 详细信息：服务观察结果为空。";
            }
            ServiceDiscoveryRecord record = observed.SealedState == null || observed.SealedState.Classification == null ? null : observed.SealedState.Classification.Record;
            return " 详细信息：服务=" + observed.Identity.ServiceName + "；软件版本=0.9.29 Beta；分类=" + observed.Disposition.ToString() + "；状态=" + observed.State.ToString() + "；进程号=" + observed.ProcessId.ToString() + (record == null ? "；文件证据不可用。" : "；文件存在=" + record.FileExists.ToString() + "；文件版本=" + (record.FileVersion ?? "不可用") + "；文件SHA-256=" + (record.FileSha256 ?? "不可用") + "；路径证据=" + record.PathEvidence.ToString() + "；程序证据=" + record.BinaryEvidence.ToString() + "。");
        }

        /// <summary>
        /// The transaction must be valid and match the stored record exactly before an authority is
        /// issued for it.
        /// </summary>
        private MutationAuthority CreateMutationAuthority(RuntimeStateServiceStopTransaction transaction) {
            DemandValidTransaction(transaction);
            store.VerifyExact(transaction);
            return new MutationAuthority(MutationAuthoritySeal, store, transaction);
        }


        /// <summary>
        /// Every observation, including each poll, re-runs the identity preflight first. The stop,
        /// terminate and start wrappers below do the same before each mutation.
        /// </summary>
        private RuntimeStateKnownServiceObservation Observe(KnownServiceIdentity identity) {
            preflight.VerifyCoherentIdentity();
            return port.Observe(identity);
        }

        private void Stop(IRuntimeStateVerifiedServiceMutationSession mutationSession, RuntimeStateKnownServiceObservation observed) {
            preflight.VerifyCoherentIdentity();
            mutationSession.Stop(observed);
        }

        private void TerminateExact(IRuntimeStateVerifiedServiceMutationSession mutationSession, RuntimeStateKnownServiceObservation observed) {
            preflight.VerifyCoherentIdentity();
            mutationSession.TerminateExact(observed);
        }

        private void StartPreviouslyRunning(IRuntimeStateVerifiedServiceMutationSession mutationSession, KnownServiceIdentity identity, string stableFingerprint) {
            preflight.VerifyCoherentIdentity();
            mutationSession.StartPreviouslyRunning(identity, stableFingerprint);

        }

        /// <summary>
        /// Both strings are scanned to the longer length, with the shorter padded by '\0'. Length
        /// difference and character differences are ORed into diff, so the loop never exits early.
        /// Example: "abc" vs "abd" gives 'c'^'d' = 7, so false; two nulls are equal, and one null
        /// is not.
        /// </summary>
        private static bool FixedEquals(string first, string second) {
            if (first == null || second == null) { return first == second; }
            int diff = first.Length ^ second.Length;
            int max = Math.Max(first.Length, second.Length);
            for (int index = 0; index < max; index++) {
                char a = index < first.Length ? first[index] : '\0';
                char b = index < second.Length ? second[index] : '\0';
                diff |= a ^ b;
            }
            return diff == 0;
        }
    }
}
