/*
 * Runs a full restore of USB read-only protection as one ordered, fail-stop sequence, together
 * with the service, policy and license helpers it relies on. FullRestoreCoordinator.Run takes two
 * leases, pauses protection, saves a partial-completion marker and prepares a handoff. It then
 * stops auditing, removes both known services and deletes product data before launching the
 * handoff. Any failed step writes a report and returns, and the leases are released on the way
 * out. VerifiedFullRestoreServiceLifecycle drives a stop-then-delete loop over a verified service
 * port, the pause wrapper falls back to that lifecycle, GlobalWritePolicyProbe reads two policy
 * values, and LicenseController keeps a trusted timestamp current.
 */
using System;
using System.Diagnostics;
using System.Security;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Holds one collaborator per step and no mutable fields, so all per-run state lives in Run's
    /// locals and the FullRestoreResult it returns.
    /// </summary>
    internal sealed class FullRestoreCoordinator
    {
        /// <summary>
        /// The restore gate is acquired inside the barrier and released before it, so the two
        /// leases nest.
        /// </summary>
        private readonly IProtectionOperationGate restoreGate;
        private readonly IProtectionOperationGate fullRestoreBarrier;
        /// <summary>
        /// Used once, after both leases are held and before the pause, so nothing can reinstall
        /// components while the run tears them down.
        /// </summary>
        private readonly IFullRestoreSessionLatch sessionLatch;
        private readonly IProtectionPauseCoordinator pause;
        private readonly IAuditLifecycle audit;
        private readonly IFullRestoreServiceLifecycle services;
        private readonly IFullRestoreDataCleaner cleaner;
        /// <summary>
        /// Receives two saves per successful run, both carrying the same report id and status
        /// Partial.
        /// </summary>
        private readonly IFullRestoreCompletionStore markers;
        private readonly IFullRestoreReportWriter reports;
        private readonly IRestoreHandoffPreparation handoff;
        private readonly IClock clock;
        internal FullRestoreCoordinator(IProtectionOperationGate restoreGate, IProtectionOperationGate fullRestoreBarrier, IFullRestoreSessionLatch sessionLatch, IProtectionPauseCoordinator pause, IAuditLifecycle audit, IFullRestoreServiceLifecycle services, IFullRestoreDataCleaner cleaner, IFullRestoreCompletionStore markers, IFullRestoreReportWriter reports, IRestoreHandoffPreparation handoff, IClock clock)
        {
            // Require throws ArgumentNullException with the parameter name, so a missing
            // dependency fails here rather than partway through a run.
            this.restoreGate = Require(restoreGate, "restoreGate");
            this.fullRestoreBarrier = Require(fullRestoreBarrier, "fullRestoreBarrier");
            this.sessionLatch = Require(sessionLatch, "sessionLatch");
            this.pause = Require(pause, "pause");
            this.audit = Require(audit, "audit");
            this.services = Require(services, "services");
            this.cleaner = Require(cleaner, "cleaner");
            this.markers = Require(markers, "markers");
            this.reports = Require(reports, "reports");
            this.handoff = Require(handoff, "handoff");
            this.clock = Require(clock, "clock");
        }
        /// <summary>
        /// Same run with no stage-progress listener; the pause progress callback is still
        /// forwarded.
        /// </summary>
        internal FullRestoreResult Run(Action<PauseProgress> progress)
        {
            return Run(progress, null);
        }
        internal FullRestoreResult Run(Action<PauseProgress> progress, Action<FullRestoreProgress> fullRestoreProgress)
        {
            // The deferred targets are added before any step, so every report, even one written
            // after a busy barrier, lists the runtime and install roots as left for the handoff.
            var result = new FullRestoreResult();
            result.DeferredTargets.Add("runtime-root");
            result.DeferredTargets.Add("install-root");
            // These locals are read by the finally block, which releases the leases, aborts or
            // disposes the handoff and decides whether a late report is needed.
            IProtectionOperationLease restoreLease = null;
            IProtectionOperationLease barrierLease = null;
            IPreparedFullRestoreHandoff preparedHandoff = null;
            string reportId = null;
            // Becomes true only once a marker naming reportId is stored, so a late report from
            // finally reuses that id instead of minting a new one.
            bool reportWithdrawalRequired = false;
            bool launched = false;
            // Set only inside finally, when abort, parent-ready, dispose or a lease release
            // throws; it triggers one more report.
            bool critical = false;
            try
            {
                PublishFullRestoreProgress(fullRestoreProgress, FullRestoreStage.FullRestoreBarrier, "正在建立完全恢复安全屏障，阻止自动安装和启动修复。");
                // A throwing TryAcquire and an unacquired lease both produce the BUSY issue, and
                // the run stops before anything has changed, with a report under a fresh id.
                try { barrierLease = fullRestoreBarrier.TryAcquire(); }
                catch (Exception exception) { AddIssue(result, "TALRANO-FULL-RESTORE-BARRIER-BUSY", "full-restore-barrier", exception); WriteReport(result, false); return Finish(result); }
                // A non-null but unacquired lease stays in barrierLease, so finally still disposes
                // it.
                if (barrierLease == null || !barrierLease.Acquired) { AddIssue(result, "TALRANO-FULL-RESTORE-BARRIER-BUSY", "full-restore-barrier", null); WriteReport(result, false); return Finish(result); }
                // LastStage moves only after a stage succeeds, so it names the last completed
                // stage, not the one that failed.
                result.LastStage = FullRestoreStage.FullRestoreBarrier;
                PublishFullRestoreProgress(fullRestoreProgress, FullRestoreStage.RestoreGate, "正在获取阻止普通保护和设备策略变更的全局操作锁。");
                try { restoreLease = restoreGate.TryAcquire(); }
                catch (Exception exception) { AddIssue(result, "TALRANO-FULL-RESTORE-GATE-BUSY", "full-restore-lock", exception); WriteReport(result, false); return Finish(result); }
                if (restoreLease == null || !restoreLease.Acquired) { AddIssue(result, "TALRANO-FULL-RESTORE-GATE-BUSY", "full-restore-lock", null); WriteReport(result, false); return Finish(result); }
                result.LastStage = FullRestoreStage.RestoreGate;
                // Not wrapped: if this throws, the exception leaves Run after finally releases
                // both leases, and no report is written because critical stays false.
                sessionLatch.PreventAutomaticInstallation();
                PublishFullRestoreProgress(fullRestoreProgress, FullRestoreStage.Pause, "正在暂停只读保护并验证所有 USB 存储设备恢复可写。");
                PauseResult pauseResult;
                // The caller's PauseProgress callback goes straight to the pause, unlike the stage
                // messages, which pass through the exception-swallowing wrapper.
                try { pauseResult = pause.Pause(progress); }
                catch (Exception exception) { AddIssue(result, "TALRANO-FULL-RESTORE-PAUSE", "usb-write-protection", exception); WriteReport(result, false); return Finish(result); }
                // For example, a pause reporting Success with one disk still FinalReadOnly is
                // rejected here; when it lists no usable failure codes, the generic DISK-WRITABLE
                // issue is recorded instead.
                if (!IsVerifiedWritable(pauseResult))
                {
                    if (!AddPauseIssues(result, pauseResult)) AddIssue(result, "TALRANO-FULL-RESTORE-DISK-WRITABLE", "usb-disks", null);
                    WriteReport(result, false);
                    return Finish(result);
                }
                result.LastStage = FullRestoreStage.Pause;
                // The id is created only once the disks are verified writable, and the marker, the
                // handoff request and every later report share it.
                reportId = "TALRANO_TalveDex_USBRO_" + Guid.NewGuid().ToString("N");
                PublishFullRestoreProgress(fullRestoreProgress, FullRestoreStage.SafetyMarker, "正在保存完全恢复部分完成标记，防止后台组件被自动重装。");
                // The Partial marker is stored before any destructive step, so a run that stops
                // from here on has already left its report id on record.
                if (!TrySaveMarker(result, CreateMarker(reportId, FullRestoreCompletionStatus.Partial)))
                {
                    WriteReport(result, false, reportId, FullRestoreCompletionStatus.Partial);
                    return Finish(result);
                }
                reportWithdrawalRequired = true;
                result.LastStage = FullRestoreStage.SafetyMarker;
                PublishFullRestoreProgress(fullRestoreProgress, FullRestoreStage.HandoffPrepared, "正在核验并准备独立的安全清理助手。");
                try
                {
                    // The request carries this process's id and its start time converted to UTC,
                    // the shared report id, and the runtime and install roots that the handoff
                    // owns.
                    preparedHandoff = handoff.Prepare(new FullRestoreHandoffRequest(
                        Process.GetCurrentProcess().Id,
                        Process.GetCurrentProcess().StartTime.ToUniversalTime(),
                        reportId,
                        new[] { ProductIdentity.RuntimeRoot, ProductIdentity.InstallRoot }));
                    // A null handoff goes through the same catch, so it is reported as a HANDOFF
                    // issue like a thrown failure.
                    if (preparedHandoff == null) throw new InvalidOperationException("The prepared full restore handoff was not returned.");
                }
                catch (Exception exception)
                {
                    AddIssue(result, "TALRANO-FULL-RESTORE-HANDOFF", "owned-files-handoff", exception);
                    WriteReport(result, false, reportId, FullRestoreCompletionStatus.Partial);
                    return Finish(result);
                }
                // From here on, any early return leaves preparedHandoff unlaunched, so finally
                // aborts it.
                result.LastStage = FullRestoreStage.HandoffPrepared;
                result.HandoffPrepared = true;
                PublishFullRestoreProgress(fullRestoreProgress, FullRestoreStage.AuditStopped, "正在停止新的 USB 读写审计采集并恢复本产品拥有的审计策略。");
                // Audit stops before services are touched; an audit policy conflict ends the run
                // with the handoff aborted and both services left in place.
                if (!StopAudit(result)) { WriteReport(result, false, reportId, FullRestoreCompletionStatus.Partial); return Finish(result); }
                result.LastStage = FullRestoreStage.AuditStopped;
                PublishFullRestoreProgress(fullRestoreProgress, FullRestoreStage.CurrentServiceRemoved, "正在核验、停止并移除当前后台服务。");
                // The current service goes first; if it conflicts or fails, the legacy service is
                // not attempted.
                if (!RemoveService(result, ProductIdentity.CurrentService)) { WriteReport(result, false, reportId, FullRestoreCompletionStatus.Partial); return Finish(result); }
                result.LastStage = FullRestoreStage.CurrentServiceRemoved;
                PublishFullRestoreProgress(fullRestoreProgress, FullRestoreStage.LegacyServiceRemoved, "正在核验并清理可确认归属的旧后台服务。");
                if (!RemoveService(result, ProductIdentity.LegacyService)) { WriteReport(result, false, reportId, FullRestoreCompletionStatus.Partial); return Finish(result); }
                result.LastStage = FullRestoreStage.LegacyServiceRemoved;
                PublishFullRestoreProgress(fullRestoreProgress, FullRestoreStage.PolicyConfigurationDeleted, "正在清理本产品的设备读写配置。");
                // The cleaner's methods are passed as delegates, and a target enters
                // DeletedTargets only after its delete returns.
                if (!Delete(result, "device-policy", cleaner.DeletePolicyConfiguration)) { WriteReport(result, false, reportId, FullRestoreCompletionStatus.Partial); return Finish(result); }
                result.LastStage = FullRestoreStage.PolicyConfigurationDeleted;
                PublishFullRestoreProgress(fullRestoreProgress, FullRestoreStage.TransactionStateDeleted, "正在清理本产品的运行状态和安装事务记录。");
                if (!Delete(result, "transaction-state", cleaner.DeleteTransactionState)) { WriteReport(result, false, reportId, FullRestoreCompletionStatus.Partial); return Finish(result); }
                result.LastStage = FullRestoreStage.TransactionStateDeleted;
                PublishFullRestoreProgress(fullRestoreProgress, FullRestoreStage.PartialEvidencePersisted, "正在保存逐项恢复报告和可继续处理的安全证据。");
                // This is the only report on the successful path, written before launch, so its
                // HandoffStarted is false; if writing fails, WriteReport has already recorded the
                // REPORT issue.
                if (!WriteReport(result, false, reportId, FullRestoreCompletionStatus.Partial)) { return Finish(result); }
                // Saves the marker again with the same id and status but a new CompletedUtc from
                // the clock, now that the report exists.
                if (!TrySaveMarker(result, CreateMarker(reportId, FullRestoreCompletionStatus.Partial)))
                {
                    WriteReport(result, false, reportId, FullRestoreCompletionStatus.Partial);
                    return Finish(result);
                }
                result.LastStage = FullRestoreStage.PartialEvidencePersisted;
                PublishFullRestoreProgress(fullRestoreProgress, FullRestoreStage.HandoffLaunched, "正在启动安全清理交接；退出后将清理安装文件和运行目录。");
                // launched becomes true only after Launch returns, so a throwing Launch leaves it
                // false and finally aborts the handoff.
                try { preparedHandoff.Launch(); launched = true; }
                catch (Exception exception) { AddIssue(result, "TALRANO-FULL-RESTORE-HANDOFF", "owned-files-handoff", exception); WriteReport(result, false, reportId, FullRestoreCompletionStatus.Partial); return Finish(result); }
                result.LastStage = FullRestoreStage.HandoffLaunched;
                // Finish marks this path Partial too, so LastStage and Issues are what separate
                // outcomes; the returned reference is the object finally keeps changing, so
                // cleanup issues still reach the caller.
                return Finish(result);
            }
            finally
            {
                // Covers every early return after preparation and any exception escaping the try,
                // so a prepared but unlaunched handoff is always aborted.
                if (preparedHandoff != null && !launched)
                {
                    try { preparedHandoff.Abort(); }
                    catch (Exception exception) { AddIssue(result, "TALRANO-FULL-RESTORE-HANDOFF", "owned-files-handoff", exception); critical = true; }
                }
                // Parent-ready is signalled only after a clean launch with no issues, and it must
                // come before Dispose.
                if (launched && !critical && result.Issues.Count == 0)
                {
                    try { preparedHandoff.MarkParentReady(); }
                    catch (Exception exception) { AddIssue(result, "TALRANO-FULL-RESTORE-HANDOFF", "owned-files-handoff", exception); critical = true; }
                }
                // Dispose runs whether the handoff was launched or aborted.
                if (preparedHandoff != null)
                {
                    try { preparedHandoff.Dispose(); }
                    catch (Exception exception) { AddIssue(result, "TALRANO-FULL-RESTORE-RELEASE", "owned-files-handoff", exception); critical = true; }
                }
                // The gate is released before the barrier, the reverse of acquisition; a compound
                // |= evaluates both calls, so a failed gate release still lets the barrier be
                // released.
                critical |= !TryRelease(result, restoreLease, "full-restore-lock");
                critical |= !TryRelease(result, barrierLease, "full-restore-barrier");
                // For example, if Launch succeeds but Dispose throws, a RELEASE issue is added and
                // a second report goes out under reportId with HandoffStarted true.
                if (critical)
                {
                    if (reportWithdrawalRequired && reportId != null) WriteReport(result, launched, reportId, FullRestoreCompletionStatus.Partial);
                    else WriteReport(result, launched);
                    // Its return value is discarded; it only sets the flags on the shared result
                    // object.
                    Finish(result);
                }
            }
        }
        /// <summary>
        /// A null listener is skipped, and exceptions from the callback are swallowed so progress
        /// reporting can never stop the restore.
        /// </summary>
        private static void PublishFullRestoreProgress(Action<FullRestoreProgress> progress, FullRestoreStage stage, string message)
        {
            if (progress == null) return;
            try { progress(new FullRestoreProgress(stage, message)); }
            catch (Exception) { }
        }
        private bool StopAudit(FullRestoreResult result)
        {
            // Set before the call, so the report shows the attempt even if stopping throws.
            result.AuditAttempted = true;
            try
            {
                result.AuditPolicyOutcome = audit.StopAndRestoreOwnedPolicy();
                // The stop evidence is optional; if the audit object does not expose it, or
                // LastStopEvidence is null, the audit detail fields keep their defaults.
                var evidence = audit as IAuditLifecycleEvidence;
                var lifecycle = evidence == null ? null : evidence.LastStopEvidence;
                if (lifecycle != null)
                {
                    result.AuditNewCollectionStopped = lifecycle.NewCollectionStopped;
                    result.AuditQueueDrained = lifecycle.QueueDrained;
                    result.AuditFinalSegmentClosed = lifecycle.FinalSegmentClosed;
                    result.AuditBookmarkSaved = lifecycle.BookmarkSaved;
                    result.AuditSubscriptionStopped = lifecycle.SubscriptionStopped;
                    result.AuditLocalSessionWasRunning = lifecycle.LocalSessionWasRunning;
                    result.AuditLogDirectory = lifecycle.LogDirectory;
                }
                // Only Conflict halts the run; every other outcome lets service removal proceed.
                if (result.AuditPolicyOutcome == RestoreOutcome.Conflict) { AddIssue(result, "TALRANO-FULL-RESTORE-AUDIT-CONFLICT", "audit-policy", null); return false; }
                return true;
            }
            catch (Exception exception) { AddIssue(result, "TALRANO-FULL-RESTORE-AUDIT-STOP", "audit-policy", exception); return false; }
        }
        private bool RemoveService(FullRestoreResult result, KnownServiceIdentity identity)
        {
            try
            {
                var serviceResult = services.StopAndDelete(identity);
                // A null result is turned into an exception so it lands in the catch and is
                // recorded as Failed.
                if (serviceResult == null) throw new InvalidOperationException("The full restore service result was not returned.");
                // Recorded before its disposition is checked, so a conflicting or failed service
                // still appears in the report; Missing and Deleted both fall through to true.
                result.Services.Add(serviceResult);
                if (serviceResult.Disposition == FullRestoreServiceDisposition.PreservedConflict) { AddIssue(result, "TALRANO-FULL-RESTORE-SERVICE-CONFLICT", serviceResult.ServiceName, null); return false; }
                if (serviceResult.Disposition == FullRestoreServiceDisposition.Failed) { AddIssue(result, "TALRANO-FULL-RESTORE-SERVICE", serviceResult.ServiceName, null); return false; }
                return true;
            }
            catch (Exception exception)
            {
                // Keeps the Services list complete by recording the service as Failed, with the
                // exception's type name as the technical reason.
                result.Services.Add(new FullRestoreServiceResult(identity.ServiceName, FullRestoreServiceDisposition.Failed, exception.GetType().FullName));
                AddIssue(result, "TALRANO-FULL-RESTORE-SERVICE", identity.ServiceName, exception);
                return false;
            }
        }
        private static bool Delete(FullRestoreResult result, string target, Action action)
        {
            // The target is recorded as deleted only if the action returns without throwing.
            try { action(); result.DeletedTargets.Add(target); return true; }
            catch (Exception exception) { AddIssue(result, "TALRANO-FULL-RESTORE-DELETE", target, exception); return false; }
        }
        private bool TryRelease(FullRestoreResult result, IProtectionOperationLease lease, string target)
        {
            // A null lease was never obtained, so there is nothing to release; false comes back
            // only when Dispose throws, which Run counts as critical.
            if (lease == null) return true;
            try { lease.Dispose(); return true; }
            catch (Exception exception) { AddIssue(result, "TALRANO-FULL-RESTORE-RELEASE", target, exception); return false; }
        }
        /// <summary>
        /// Each call stamps the current clock time, so the two markers Run saves differ only in
        /// CompletedUtc.
        /// </summary>
        private FullRestoreCompletionMarker CreateMarker(string reportId, FullRestoreCompletionStatus status)
        {
            return new FullRestoreCompletionMarker
            {
                SchemaVersion = 1,
                ProductIdentity = "TALRANO_TalveDex_USBRO_",
                ProductVersion = "0.9.29.0",
                CompletedUtc = clock.UtcNow,
                Status = status,
                FinalReportId = reportId
            };
        }
        private bool TrySaveMarker(FullRestoreResult result, FullRestoreCompletionMarker marker)
        {
            // A failed save adds the MARKER issue, after which Run writes a report and stops.
            try { markers.Save(marker); return true; }
            catch (Exception exception) { AddIssue(result, "TALRANO-FULL-RESTORE-MARKER", "full-restore-completed", exception); return false; }
        }
        /// <summary>
        /// Used when no marker holds an id yet, so each call mints a new id; the status is always
        /// Partial.
        /// </summary>
        private bool WriteReport(FullRestoreResult result, bool handoffStarted) { return WriteReport(result, handoffStarted, "TALRANO_TalveDex_USBRO_" + Guid.NewGuid().ToString("N"), FullRestoreCompletionStatus.Partial); }
        /// <summary>
        /// The report copies the result as it stands when called, so issues added later, including
        /// this method's own REPORT issue, appear only in a later report.
        /// </summary>
        private bool WriteReport(FullRestoreResult result, bool handoffStarted, string reportId, FullRestoreCompletionStatus status)
        {
            var report = new FullRestoreReport
            {
                ReportId = reportId,
                CompletedUtc = clock.UtcNow,
                Status = status,
                AuditPolicyOutcome = result.AuditPolicyOutcome,
                AuditAttempted = result.AuditAttempted,
                AuditNewCollectionStopped = result.AuditNewCollectionStopped,
                AuditQueueDrained = result.AuditQueueDrained,
                AuditFinalSegmentClosed = result.AuditFinalSegmentClosed,
                AuditBookmarkSaved = result.AuditBookmarkSaved,
                AuditSubscriptionStopped = result.AuditSubscriptionStopped,
                AuditLocalSessionWasRunning = result.AuditLocalSessionWasRunning,
                AuditLogDirectory = result.AuditLogDirectory,
                HandoffPrepared = result.HandoffPrepared,
                HandoffStarted = handoffStarted
            };
            foreach (var issue in result.Issues) report.Issues.Add(issue);
            foreach (var service in result.Services) report.Services.Add(service);
            foreach (var target in result.DeletedTargets) report.DeletedTargets.Add(target);
            foreach (var target in result.DeferredTargets) report.DeferredTargets.Add(target);
            // These four preserved targets are fixed and are listed in every report, whatever
            // stage was reached.
            report.PreservedTargets.Add("license-root");
            report.PreservedTargets.Add("audit-root");
            report.PreservedTargets.Add("maintenance-log");
            report.PreservedTargets.Add("reports-root");
            try { reports.Write(report); return true; }
            catch (Exception exception) { AddIssue(result, "TALRANO-FULL-RESTORE-REPORT", "final-report", exception); return false; }
        }
        private static FullRestoreResult Finish(FullRestoreResult result)
        {
            // Every return path and the critical-cleanup path pass through here, so the result
            // always ends with Completed false and Partial true.
            result.Completed = false; result.Partial = true; return result;
        }
        private static bool IsVerifiedWritable(PauseResult result)
        {
            // A missing, unsuccessful or uncommitted pause fails outright.
            if (result == null || !result.Success || !result.Committed) return false;
            // An empty Disks list passes, while any null entry or any disk still FinalReadOnly
            // fails; for example, disks [writable, read-only] returns false.
            foreach (var disk in result.Disks)
            {
                if (disk == null || disk.FinalReadOnly) return false;
            }
            return true;
        }
        private static bool AddPauseIssues(FullRestoreResult result, PauseResult pauseResult)
        {
            // Returns false when nothing usable is listed, which makes Run add the generic
            // DISK-WRITABLE issue.
            if (pauseResult == null || pauseResult.Failures == null || pauseResult.Failures.Count == 0) return false;
            var added = false;
            foreach (var failure in pauseResult.Failures)
            {
                // Entries without an error code are skipped, so added can stay false even when the
                // list is not empty.
                if (failure == null || string.IsNullOrWhiteSpace(failure.ErrorCode)) continue;
                // A default user-facing reason is used when none is given, and the diagnostic's
                // technical text is appended on a new line.
                var reason = failure.ChineseReason ?? "暂停保护步骤未完成。";
                if (failure.Diagnostic != null) reason += Environment.NewLine + failure.Diagnostic.ToTechnicalText();
                // The reason travels as the issue's exception, tagged with the pause failure's own
                // error code.
                AddIssue(result, failure.ErrorCode, "usb-write-protection", new InvalidOperationException(reason));
                added = true;
            }
            return added;
        }
        private static void AddIssue(FullRestoreResult result, string errorCode, string target, Exception failure) { result.Issues.Add(new FullRestoreIssue(errorCode, target, failure)); }
        private static T Require<T>(T value, string parameterName) where T : class { if (value == null) throw new ArgumentNullException(parameterName); return value; }
    }

    /// <summary>
    /// A fixed snapshot of one service, since all setters are private; only the identity is
    /// checked, and the port checks SealedObservation's type before any mutation.
    /// </summary>
    internal sealed class FullRestoreServiceObservation
    {
        internal FullRestoreServiceObservation(KnownServiceIdentity identity, ServiceDisposition disposition, ServiceDiscoveryState state, bool markedForDeletion, bool cleanupEligible, object sealedObservation)
        {
            if (identity == null) throw new ArgumentNullException("identity");
            Identity = identity; Disposition = disposition; State = state; MarkedForDeletion = markedForDeletion; CleanupEligible = cleanupEligible; SealedObservation = sealedObservation;
        }
        internal KnownServiceIdentity Identity { get; private set; }
        internal ServiceDisposition Disposition { get; private set; }
        internal ServiceDiscoveryState State { get; private set; }
        internal bool MarkedForDeletion { get; private set; }
        internal bool CleanupEligible { get; private set; }
        internal object SealedObservation { get; private set; }
    }

    /// <summary>
    /// Adapts the startup observer and mutation gateway so every mutation is made through the
    /// observer's own state object.
    /// </summary>
    internal sealed class StartupFullRestoreVerifiedServicePort : IFullRestoreVerifiedServicePort
    {
        private readonly StartupServiceObserver observer;
        private readonly StartupAuthorizedMutationGateway mutations;
        internal StartupFullRestoreVerifiedServicePort(StartupServiceObserver observer, StartupAuthorizedMutationGateway mutations)
        {
            if (observer == null) throw new ArgumentNullException("observer"); if (mutations == null) throw new ArgumentNullException("mutations"); this.observer = observer; this.mutations = mutations;
        }
        public FullRestoreServiceObservation Observe(KnownServiceIdentity identity)
        {
            var observation = observer.Observe(identity);
            // The classification's disposition and the record's state are passed through
            // unchanged.
            var classification = observation.Classification; var record = classification.Record;
            // CleanupEligible requires all four conditions, for example a stopped service whose
            // file exists, with process id 0 and cleanup binary evidence; a running service is
            // never eligible.
            return new FullRestoreServiceObservation(identity, classification.Disposition, record.State, observation.MarkedForDeletion, record.FileExists && record.State == ServiceDiscoveryState.Stopped && record.ProcessId == 0 && VerifiedOwnedFilesAuthority.HasCleanupBinaryEvidence(classification), observation);
        }
        /// <summary>
        /// Each mutation unwraps the stored observer state, so an observation built elsewhere with
        /// a different object fails with SecurityException.
        /// </summary>
        public void Stop(FullRestoreServiceObservation observation) { mutations.Stop(RequireSealed(observation)); }
        /// <summary>
        /// A false answer from the gateway becomes a SecurityException instead of a silent no-op.
        /// </summary>
        public void CleanupOwnedFiles(FullRestoreServiceObservation observation) { if (!mutations.TryCleanupOwnedFiles(RequireSealed(observation))) throw new System.Security.SecurityException("The service is not eligible for verified file cleanup."); }
        public void Delete(FullRestoreServiceObservation observation) { mutations.Delete(RequireSealed(observation)); }
        private static StartupServiceState RequireSealed(FullRestoreServiceObservation observation) { var sealedObservation = observation == null ? null : observation.SealedObservation as StartupServiceState; if (sealedObservation == null) throw new System.Security.SecurityException("A sealed full restore service observation is required."); return sealedObservation; }
    }

    internal sealed class VerifiedFullRestoreServiceLifecycle : IFullRestoreServiceLifecycle
    {
        private readonly IFullRestoreVerifiedServicePort port;
        /// <summary>
        /// False when built through the one-argument constructor, which leaves a name conflict as a
        /// preserved conflict.
        /// </summary>
        private readonly bool authoritativeTakeover;
        internal VerifiedFullRestoreServiceLifecycle(IFullRestoreVerifiedServicePort port) : this(port, false) { }
        internal VerifiedFullRestoreServiceLifecycle(IFullRestoreVerifiedServicePort port, bool authoritativeTakeover)
        {
            if (port == null) throw new ArgumentNullException("port"); this.port = port; this.authoritativeTakeover = authoritativeTakeover;
        }
        /// <summary>
        /// Trace for a running service: observe Running, Stop, observe Stopped, Delete, then
        /// observe Absent, which yields Deleted; a service already Stopped goes straight to Delete.
        /// </summary>
        public FullRestoreServiceResult StopAndDelete(KnownServiceIdentity identity)
        {
            var observation = port.Observe(identity);
            var terminal = ClassifyTerminal(observation);
            if (terminal != null) return terminal;
            // Stop's effect is judged only from a fresh observation; a service still not stopped
            // afterwards becomes a preserved conflict, not a failure.
            if (observation.State != ServiceDiscoveryState.Stopped)
            {
                port.Stop(observation);
                observation = port.Observe(identity);
                terminal = ClassifyTerminal(observation);
                if (terminal != null) return terminal;
                if (observation.State != ServiceDiscoveryState.Stopped) return Conflict(identity, "SERVICE-NOT-STOPPED");
            }
            // Deletes using the most recent observation, since the sealed state it carries is what
            // the port acts on.
            port.Delete(observation);
            observation = port.Observe(identity);
            // A service marked for deletion counts as deleted, even though it is still present.
            if (observation.Disposition == ServiceDisposition.Absent || observation.MarkedForDeletion)
                return new FullRestoreServiceResult(identity.ServiceName, FullRestoreServiceDisposition.Deleted, null);
            return new FullRestoreServiceResult(identity.ServiceName, FullRestoreServiceDisposition.Failed, "SERVICE-DELETION-INCOMPLETE");
        }
        /// <summary>
        /// The checks run in order: a null observation throws, an absent service is Missing, an
        /// unauthorized name conflict is preserved, and a pending deletion is already Deleted; null
        /// means keep going.
        /// </summary>
        private FullRestoreServiceResult ClassifyTerminal(FullRestoreServiceObservation observation)
        {
            if (observation == null) throw new System.Security.SecurityException("A full restore service observation is required.");
            if (observation.Disposition == ServiceDisposition.Absent) return new FullRestoreServiceResult(observation.Identity.ServiceName, FullRestoreServiceDisposition.Missing, null);
            // With authoritativeTakeover, a name-conflicting service is stopped and deleted like
            // any other.
            if (observation.Disposition == ServiceDisposition.NameConflict && !authoritativeTakeover) return Conflict(observation.Identity, "SERVICE-NAME-CONFLICT");
            if (observation.MarkedForDeletion) return new FullRestoreServiceResult(observation.Identity.ServiceName, FullRestoreServiceDisposition.Deleted, "SERVICE-DELETION-PENDING");
            return null;
        }
        private static FullRestoreServiceResult Conflict(KnownServiceIdentity identity, string reason) { return new FullRestoreServiceResult(identity.ServiceName, FullRestoreServiceDisposition.PreservedConflict, reason); }
    }

    /// <summary>
    /// Wraps the normal pause so that, when it fails, both known product services are forcibly
    /// stopped and removed instead.
    /// </summary>
    internal sealed class AuthoritativeFullRestorePauseServiceCoordinator : IProtectionPauseServiceCoordinator
    {
        private readonly IProtectionPauseServiceCoordinator primary;
        private readonly IFullRestoreServiceLifecycle services;
        internal AuthoritativeFullRestorePauseServiceCoordinator(IProtectionPauseServiceCoordinator primary, IFullRestoreServiceLifecycle services)
        {
            if (primary == null) throw new ArgumentNullException("primary"); if (services == null) throw new ArgumentNullException("services"); this.primary = primary; this.services = services;
        }
        public IProtectionPauseServiceLease PauseAndDrain(string transactionId)
        {
            try { return primary.PauseAndDrain(transactionId); }
            catch (Exception exception)
            {
                // OutOfMemoryException and StackOverflowException are rethrown untouched; every
                // other failure leads to the takeover.
                if (IsCritical(exception)) throw;
                // The current service is taken over first, so if it throws, the legacy service is
                // never attempted; on success the caller gets a no-op lease reporting no running
                // service.
                try { TakeOver(ProductIdentity.CurrentService); TakeOver(ProductIdentity.LegacyService); return NoServicePauseLease.Instance; }
                catch (Exception takeover)
                {
                    if (IsCritical(takeover)) throw;
                    // Both the original pause failure and the takeover failure are kept, as the
                    // inner AggregateException.
                    throw new InvalidOperationException("The service pause failed and the exact product service takeover did not complete.", new AggregateException(exception, takeover));
                }
            }
        }
        private void TakeOver(KnownServiceIdentity identity)
        {
            var result = services.StopAndDelete(identity);
            // Missing and Deleted are accepted, including a deletion still pending; anything else
            // throws, with the technical reason appended when one is present.
            if (result == null || (result.Disposition != FullRestoreServiceDisposition.Missing && result.Disposition != FullRestoreServiceDisposition.Deleted))
                throw new InvalidOperationException("The exact product service could not be stopped and removed: " + identity.ServiceName + "." + (result == null || string.IsNullOrWhiteSpace(result.TechnicalReason) ? string.Empty : " Reason: " + result.TechnicalReason));
        }
        private static bool IsCritical(Exception exception) { return exception is OutOfMemoryException || exception is StackOverflowException; }
        /// <summary>
        /// A stateless shared lease whose methods do nothing and whose ServiceWasRunning is always
        /// false.
        /// </summary>
        private sealed class NoServicePauseLease : IProtectionPauseServiceLease
        {
            internal static readonly NoServicePauseLease Instance = new NoServicePauseLease();
            public bool ServiceWasRunning { get { return false; } }
            public void NotifyIntentChanged() { }
            public void RecheckStatus() { }
            public void Dispose() { }
        }
    }

    /// <summary>
    /// Reports whether either of two storage write-policy values is set to block writes.
    /// </summary>
    internal sealed class GlobalWritePolicyProbe : IGlobalWritePolicyProbe
    {
        private readonly IPolicyGateway policies;
        private readonly IPlatformInfo platform;
        internal GlobalWritePolicyProbe(IPolicyGateway policies, IPlatformInfo platform)
        {
            if (policies == null) throw new ArgumentNullException("policies"); if (platform == null) throw new ArgumentNullException("platform");
            this.policies = policies; this.platform = platform;
        }
        public bool HasActiveRestriction()
        {
            // The official policy is skipped only when the edition is known to be Home; an unknown
            // edition still reads it.
            var official = platform.IsEditionKnown && platform.IsHomeEdition ? null : ReadValid(PolicyKind.OfficialRemovableDisk);
            // The compatibility policy is read on every edition.
            var compatibility = ReadValid(PolicyKind.CompatibilityStorageDevice);
            return IsProtected(official) || IsProtected(compatibility);
        }
        /// <summary>
        /// A null snapshot, or an existing value that is not a DWORD, throws, so a malformed value
        /// raises an error instead of counting as no restriction.
        /// </summary>
        private RegistryDwordSnapshot ReadValid(PolicyKind kind)
        {
            var snapshot = policies.Read(kind);
            if (snapshot == null) throw new InvalidOperationException("Policy read returned no snapshot.");
            if (snapshot.Exists && !snapshot.IsDword) throw new InvalidOperationException("Policy value exists but is not DWORD.");
            return snapshot;
        }
        /// <summary>
        /// Only an existing DWORD equal to 1 counts as protected; a missing value, 0 or 2 do not.
        /// </summary>
        private static bool IsProtected(RegistryDwordSnapshot snapshot) { return snapshot != null && snapshot.Exists && snapshot.IsDword && snapshot.Value == 1; }
    }

    internal sealed class LicenseController
    {
        /// <summary>
        /// The minimum gap between saves that refresh LastTrustedUtc while access is valid.
        /// </summary>
        private static readonly TimeSpan SaveInterval = TimeSpan.FromMinutes(5);
        private readonly ILicenseStateStore store;
        private readonly IClock clock;
        internal LicenseController(ILicenseStateStore store, IClock clock)
        {
            if (store == null) throw new ArgumentNullException("store"); if (clock == null) throw new ArgumentNullException("clock");
            this.store = store;
            this.clock = clock;
        }

        internal LicenseSnapshot Check()
        {
            try
            {
                var now = clock.UtcNow;
                // A clock value not marked UTC yields Invalid without touching the store.
                if (now.Kind != DateTimeKind.Utc) return LicensePolicy.Invalid();
                LicenseState state;
                // When nothing can be loaded, a Base grant stamped with now is saved before it is
                // evaluated.
                if (!store.TryLoad(out state))
                {
                    state = NewState(LicenseGrant.Base, now);
                    store.Save(state);
                }

                var snapshot = LicensePolicy.Evaluate(state, now);
                // With LastTrustedUtc at 10:00, a check at 10:04 saves nothing, while one at 10:05
                // refreshes it; a time earlier than LastTrustedUtc never refreshes it.
                if (snapshot.Access == LicenseAccess.Valid &&
                    now >= state.LastTrustedUtc &&
                    now - state.LastTrustedUtc >= SaveInterval)
                {
                    // Keeps the grant and moves only the trusted timestamp, then evaluates again
                    // against the saved state.
                    state = NewState(state.Grant, now);
                    store.Save(state);
                    snapshot = LicensePolicy.Evaluate(state, now);
                }
                return snapshot;
            }
            catch (Exception exception)
            {
                // Only OutOfMemoryException and StackOverflowException escape; any other failure
                // yields an Invalid snapshot.
                if (IsCritical(exception)) throw;
                return LicensePolicy.Invalid();
            }
        }

        internal LicenseSnapshot Renew()
        {
            return ChangeGrant(LicenseGrant.Renewed);
        }

        internal LicenseSnapshot MakeUnlimited()
        {
            return ChangeGrant(LicenseGrant.Unlimited);
        }

        /// <summary>
        /// Replaces the stored state with the new grant stamped at now, without reading or checking
        /// the previous state.
        /// </summary>
        private LicenseSnapshot ChangeGrant(LicenseGrant grant)
        {
            try
            {
                var now = clock.UtcNow;
                if (now.Kind != DateTimeKind.Utc) return LicensePolicy.Invalid();
                var state = NewState(grant, now);
                store.Save(state);
                return LicensePolicy.Evaluate(state, now);
            }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
                return LicensePolicy.Invalid();
            }
        }

        private static LicenseState NewState(LicenseGrant grant, DateTime utcNow)
        {
            return new LicenseState { SchemaVersion = 1, Grant = grant, LastTrustedUtc = utcNow };
        }

        private static bool IsCritical(Exception exception)
        {
            return exception is OutOfMemoryException || exception is StackOverflowException;
        }
    }
}
