/*
 * Decides at startup whether an interrupted restore handoff must be resumed, and provides the UI
 * controller that runs pause and full-restore operations one at a time. When no token is given,
 * recovery gathers every claimed ".json.processing" candidate. It checks each one against its
 * manifest, completion marker, helper proof, owned paths, parent-ready record, report status and
 * journal, and retires any that fail. The newest surviving candidate is kept and the rest are
 * retired. The selected one is either reported as already completed or has its helper process
 * launched with the token. RestoreUiController guards both UI operations with one shared busy flag
 * and turns coordinator progress into RestoreUiProgress updates.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Windows.Forms;

namespace UsbReadOnlyGuard
{
    internal sealed class RestoreHandoffRecoveryArguments
    {
        private RestoreHandoffRecoveryArguments(string token)
        {
            Token = token;
        }

        internal string Token { get; private set; }

        /// <summary>
        /// Succeeds only for exactly two arguments: the flag, matched ordinally and so
        /// case-sensitively, followed by a token RestoreHandoffToken accepts. Null, a flag with no
        /// token, a third argument or a rejected token all return false with parsed left null.
        /// </summary>
        internal static bool TryParse(
            string[] arguments,
            out RestoreHandoffRecoveryArguments parsed)
        {
            parsed = null;
            if (arguments == null ||
                arguments.Length != 2 ||
                !string.Equals(arguments[0], "--complete-restore-recovery", StringComparison.Ordinal) ||
                !RestoreHandoffToken.IsValid(arguments[1])) {
                return false;
            }

            parsed = new RestoreHandoffRecoveryArguments(arguments[1]);
            return true;
        }
    }

    /// <summary>
    /// Construction throws SecurityException unless the token is valid and the path ends in
    /// ".json.processing" (case-insensitive), so every instance carries a checked pair.
    /// </summary>
    internal sealed class RestoreHandoffRecoveryCandidate
    {
        internal RestoreHandoffRecoveryCandidate(string token, string processingPath)
        {
            if (!RestoreHandoffToken.IsValid(token) ||
                string.IsNullOrWhiteSpace(processingPath) ||
                !processingPath.EndsWith(".json.processing", StringComparison.OrdinalIgnoreCase)) {
                throw new System.Security.SecurityException("The restore recovery candidate is invalid.");
            }

            Token = token;
            ProcessingPath = processingPath;
        }

        internal string Token { get; private set; }

        internal string ProcessingPath { get; private set; }
    }

    internal sealed class RestoreHandoffStartupRecovery
    {
        private readonly IRestoreHandoffProcessingDiscovery discovery;
        private readonly IRestoreHandoffRecoveryClaimer claims;
        private readonly IRestoreCompletionAuthority completion;
        private readonly IRestoreHelperProofVerifier helperProof;
        private readonly IRestoreHandoffPathGuard pathGuard;
        private readonly IRestoreParentReadyReader parentReady;
        private readonly IFullRestoreReportFinalizer reports;
        private readonly IRestoreHandoffJournalStore journals;
        private readonly IRestoreHandoffRecoveryProcessLauncher launcher;
        private readonly IClock clock;

        internal RestoreHandoffStartupRecovery(
            IRestoreHandoffProcessingDiscovery discovery,
            IRestoreHandoffRecoveryClaimer claims,
            IRestoreCompletionAuthority completion,
            IRestoreHelperProofVerifier helperProof,
            IRestoreHandoffPathGuard pathGuard,
            IRestoreParentReadyReader parentReady,
            IFullRestoreReportFinalizer reports,
            IRestoreHandoffJournalStore journals,
            IRestoreHandoffRecoveryProcessLauncher launcher,
            IClock clock)
        {
            // All ten collaborators are required; a single null throws before any field is
            // assigned.
            if (discovery == null ||
                claims == null ||
                completion == null ||
                helperProof == null ||
                pathGuard == null ||
                parentReady == null ||
                reports == null ||
                journals == null ||
                launcher == null ||
                clock == null) {
                throw new ArgumentNullException("A complete restore startup recovery is required.");
            }

            this.discovery = discovery;
            this.claims = claims;
            this.completion = completion;
            this.helperProof = helperProof;
            this.pathGuard = pathGuard;
            this.parentReady = parentReady;
            this.reports = reports;
            this.journals = journals;
            this.launcher = launcher;
            this.clock = clock;
        }

        /// <summary>
        /// A non-null token takes the exact path, where failures propagate to the caller. A null
        /// token scans everything: a null list or a null entry throws, while a candidate whose
        /// preparation fails is retired and skipped.
        /// </summary>
        internal RestoreHandoffStartupRecoveryOutcome TryLaunch(string token)
        {
            if (token != null) {
                return TryLaunchExact(token);
            }

            IList<RestoreHandoffRecoveryCandidate> candidates = discovery.FindAll();
            if (candidates == null) {
                throw new System.Security.SecurityException("Restore recovery discovery returned no evidence set.");
            }

            List<PreparedRecovery> prepared = new List<PreparedRecovery>();
            foreach (RestoreHandoffRecoveryCandidate candidate in candidates) {
                if (candidate == null) {
                    throw new System.Security.SecurityException("Restore recovery discovery returned an invalid candidate.");
                }

                // Critical exceptions, as judged by StartupExceptionPolicy, are rethrown; any
                // other failure only removes this candidate, so one bad claim does not block the
                // rest.
                try {
                    prepared.Add(Prepare(candidate));
                } catch (Exception exception) {
                    if (StartupExceptionPolicy.IsCriticalException(exception)) {
                        throw;
                    }

                    claims.Retire(candidate);
                }
            }

            if (prepared.Count == 0) {
                return RestoreHandoffStartupRecoveryOutcome.None;
            }

            // Only one recovery runs. For example, candidates created at 10:00 and 10:05 sort as
            // 10:05 first, so 10:05 is resumed and 10:00 is retired. Equal creation times fall
            // back to descending ordinal token order.
            prepared.Sort(CompareNewestFirst);
            PreparedRecovery selected = prepared[0];
            for (int index = 1; index < prepared.Count; index++) {
                claims.Retire(prepared[index].Candidate);
            }

            return Resume(selected);
        }

        /// <summary>
        /// Returns None when discovery has no such token. Exceptions from Prepare or Resume are not
        /// caught here, and nothing is retired on this path.
        /// </summary>
        private RestoreHandoffStartupRecoveryOutcome TryLaunchExact(string token)
        {
            RestoreHandoffRecoveryCandidate candidate = discovery.Find(token);
            if (candidate == null) {
                return RestoreHandoffStartupRecoveryOutcome.None;
            }

            return Resume(Prepare(candidate));
        }

        /// <summary>
        /// Recovers the claim and rebuilds the original handoff arguments from its path. It then
        /// checks the manifest, marker, helper proof, every owned path and the persisted
        /// parent-ready record in turn, and any check may throw. The marker and report statuses are
        /// captured together so Resume can act without reloading them.
        /// </summary>
        private PreparedRecovery Prepare(RestoreHandoffRecoveryCandidate candidate)
        {
            RestoreHandoffClaim claim = claims.Recover(candidate);
            RestoreHandoffManifest manifest = claim.Manifest;
            RestoreHandoffArguments recoveryArguments = RecoveryArguments(claim);
            // The manifest's own CreatedUtc is passed as the reference time for protocol
            // validation.
            AuthoritativeRestoreHandoff.ValidateProtocolManifest(
                manifest,
                recoveryArguments,
                manifest.CreatedUtc);

            FullRestoreCompletionStatus markerStatus = completion.RequireOwnedStatus(manifest.ReportId);
            helperProof.Verify(manifest);
            foreach (string ownedPath in manifest.OwnedPaths) {
                pathGuard.Validate(ownedPath);
            }
            parentReady.RequirePersistent(
                manifest.Token,
                manifest.ReportId,
                manifest.ParentProcessId,
                manifest.ParentProcessStartedUtc);

            FullRestoreCompletionStatus reportStatus =
                reports.RequireRecoverableStatus(manifest.ReportId);
            // Accepted combinations: a Completed marker needs a Completed report plus a fully
            // completed journal. A Partial marker with a Completed report needs a fully completed
            // journal. A Partial marker with any other recoverable report passes with no journal
            // check. Every other marker status throws.
            if (markerStatus == FullRestoreCompletionStatus.Completed) {
                if (reportStatus != FullRestoreCompletionStatus.Completed) {
                    throw new System.Security.SecurityException("The completed restore recovery evidence disagrees.");
                }

                RestoreHandoffJournal completedJournal = journals.LoadExisting(manifest);
                RequireCompletedJournal(manifest, completedJournal);
            } else if (markerStatus != FullRestoreCompletionStatus.Partial) {
                throw new System.Security.SecurityException("The restore recovery marker status is invalid.");
            } else if (reportStatus == FullRestoreCompletionStatus.Completed) {
                RequireCompletedJournal(manifest, journals.LoadExisting(manifest));
            }

            return new PreparedRecovery(candidate, manifest, markerStatus, reportStatus);
        }

        /// <summary>
        /// A Completed marker returns Completed without launching anything. Otherwise the journal
        /// is loaded or created, unless the report is already Completed, in which case Prepare has
        /// already required a finished journal. The helper is then started with the manifest token.
        /// </summary>
        private RestoreHandoffStartupRecoveryOutcome Resume(PreparedRecovery prepared)
        {
            if (prepared.MarkerStatus == FullRestoreCompletionStatus.Completed) {
                return RestoreHandoffStartupRecoveryOutcome.Completed;
            }

            if (prepared.ReportStatus != FullRestoreCompletionStatus.Completed) {
                journals.LoadOrCreate(prepared.Manifest);
            }

            launcher.StartRecovery(prepared.Manifest.HelperPath, prepared.Manifest.Token);
            return RestoreHandoffStartupRecoveryOutcome.Launched;
        }

        /// <summary>
        /// Operands are swapped (right compared to left) so List.Sort orders descending: newest
        /// CreatedUtc first, then the higher ordinal token.
        /// </summary>
        private static int CompareNewestFirst(PreparedRecovery left, PreparedRecovery right)
        {
            int created = right.Manifest.CreatedUtc.CompareTo(left.Manifest.CreatedUtc);
            if (created != 0) {
                return created;
            }

            return string.CompareOrdinal(right.Manifest.Token, left.Manifest.Token);
        }

        /// <summary>
        /// Every owned path must be marked completed in the journal. A manifest with no owned paths
        /// passes trivially.
        /// </summary>
        private void RequireCompletedJournal(
            RestoreHandoffManifest manifest,
            RestoreHandoffJournal journal)
        {
            foreach (string ownedPath in manifest.OwnedPaths) {
                if (!journals.IsCompleted(journal, ownedPath)) {
                    throw new System.Security.SecurityException("The completed restore recovery journal is incomplete.");
                }
            }
        }

        /// <summary>
        /// Strips ".processing" to get the committed handoff path: for example, "x.json.processing"
        /// becomes "x.json". That path is paired with the manifest's parent process id.
        /// </summary>
        private static RestoreHandoffArguments RecoveryArguments(RestoreHandoffClaim claim)
        {
            string processingPath = claim.ProcessingPath;
            const string ProcessingSuffix = ".processing";
            if (string.IsNullOrWhiteSpace(processingPath) ||
                !processingPath.EndsWith(ProcessingSuffix, StringComparison.OrdinalIgnoreCase)) {
                throw new System.Security.SecurityException("The restore recovery claim path is invalid.");
            }

            string committedPath = processingPath.Substring(
                0,
                processingPath.Length - ProcessingSuffix.Length);
            return new RestoreHandoffArguments(
                claim.Manifest.ParentProcessId,
                committedPath);
        }

        /// <summary>
        /// Holds a candidate that passed Prepare together with its manifest and both statuses, so
        /// sorting and Resume work from the same evidence.
        /// </summary>
        private sealed class PreparedRecovery
        {
            internal PreparedRecovery(
                RestoreHandoffRecoveryCandidate candidate,
                RestoreHandoffManifest manifest,
                FullRestoreCompletionStatus markerStatus,
                FullRestoreCompletionStatus reportStatus)
            {
                Candidate = candidate;
                Manifest = manifest;
                MarkerStatus = markerStatus;
                ReportStatus = reportStatus;
            }

            internal RestoreHandoffRecoveryCandidate Candidate { get; private set; }

            internal RestoreHandoffManifest Manifest { get; private set; }

            internal FullRestoreCompletionStatus MarkerStatus { get; private set; }

            internal FullRestoreCompletionStatus ReportStatus { get; private set; }
        }
    }

    /// <summary>
    /// A null step becomes an empty string, and a blank or whitespace message is replaced by a
    /// default wait message.
    /// </summary>
    internal sealed class RestoreUiProgress
    {
        internal RestoreUiProgress(string step, string message)
        {
            Step = step ?? string.Empty;
            Message = string.IsNullOrWhiteSpace(message)
                ? "正在安全处理 USB 状态，请稍候。"
                : message;
        }

        internal string Step { get; private set; }

        internal string Message { get; private set; }
    }

    /// <summary>
    /// Runs at most one pause or full restore at a time and forwards coordinator progress to an
    /// optional UI callback as RestoreUiProgress.
    /// </summary>
    internal sealed class RestoreUiController
    {
        private readonly Func<Action<PauseProgress>, PauseResult> pause;
        private readonly Func<Action<PauseProgress>, Action<FullRestoreProgress>, FullRestoreResult> fullRestore;
        /// <summary>
        /// 0 means idle and 1 means an operation is running; the value is changed only through
        /// Interlocked calls in RunExclusive.
        /// </summary>
        private int operationRunning;

        /// <summary>
        /// Adapts coordinator objects to delegates. A null coordinator becomes a null delegate, so
        /// the main constructor raises ArgumentNullException.
        /// </summary>
        internal RestoreUiController(
            IProtectionPauseCoordinator pauseCoordinator,
            FullRestoreCoordinator fullRestoreCoordinator)
            : this(
                pauseCoordinator == null ? null : new Func<Action<PauseProgress>, PauseResult>(pauseCoordinator.Pause),
                fullRestoreCoordinator == null
                    ? null
                    : new Func<Action<PauseProgress>, Action<FullRestoreProgress>, FullRestoreResult>(
                        fullRestoreCoordinator.Run))
        {
        }

        /// <summary>
        /// For full-restore delegates that take no stage callback; stage updates are discarded by
        /// the adapter lambda.
        /// </summary>
        internal RestoreUiController(
            Func<Action<PauseProgress>, PauseResult> pause,
            Func<Action<PauseProgress>, FullRestoreResult> fullRestore)
            : this(
                pause,
                fullRestore == null
                    ? null
                    : new Func<Action<PauseProgress>, Action<FullRestoreProgress>, FullRestoreResult>(
                        (pauseProgress, ignored) => fullRestore(pauseProgress)))
        {
        }

        internal RestoreUiController(
            Func<Action<PauseProgress>, PauseResult> pause,
            Func<Action<PauseProgress>, Action<FullRestoreProgress>, FullRestoreResult> fullRestore)
        {
            if (pause == null) {
                throw new ArgumentNullException("pause");
            }

            if (fullRestore == null) {
                throw new ArgumentNullException("fullRestore");
            }

            this.pause = pause;
            this.fullRestore = fullRestore;
        }

        /// <summary>
        /// Publishes a start step and forwards each non-null coordinator update under its own step
        /// code. A null result throws while still inside RunExclusive, so the busy flag is reset.
        /// The final message depends on both Success and Committed.
        /// </summary>
        internal PauseResult Pause(Action<RestoreUiProgress> progress)
        {
            return RunExclusive(() =>
            {
                Publish(progress, "pause-start", "正在准备暂停只读保护。USB 将恢复正常读写，后台服务和审计继续保留。");
                PauseResult result = pause(update =>
                {
                    if (update != null) {
                        Publish(progress, update.StepCode, update.Message);
                    }
                });
                if (result == null) {
                    throw new InvalidOperationException("暂停保护协调器未返回结果。");
                }

                Publish(
                    progress,
                    "pause-result",
                    result.Success && result.Committed
                        ? "暂停保护已完成，正在复检 USB 可写状态。"
                        : "暂停保护未完成，正在整理完整故障信息。");
                return result;
            });
        }

        /// <summary>
        /// Uses two progress channels: pause-style updates keep their StepCode, while stage updates
        /// become "full-restore-" plus the stage name. The success message requires LastStage
        /// HandoffLaunched, HandoffPrepared and zero issues; anything else gets the incomplete
        /// message.
        /// </summary>
        internal FullRestoreResult RunFullRestore(Action<RestoreUiProgress> progress)
        {
            return RunExclusive(() =>
            {
                Publish(progress, "full-restore-start", "正在开始完全恢复并建立安全恢复证据。");
                FullRestoreResult result = fullRestore(
                    update =>
                    {
                        if (update != null) {
                            Publish(progress, update.StepCode, update.Message);
                        }
                    },
                    update =>
                    {
                        if (update != null) {
                            Publish(progress, "full-restore-" + update.Stage, update.Message);
                        }
                    });
                if (result == null) {
                    throw new InvalidOperationException("完全恢复协调器未返回结果。");
                }

                Publish(
                    progress,
                    "full-restore-result",
                    result.LastStage == FullRestoreStage.HandoffLaunched &&
                    result.HandoffPrepared &&
                    result.Issues.Count == 0
                        ? "安全清理交接已启动，正在等待用户确认退出。"
                        : "完全恢复未全部完成，正在整理逐项结果和完整原因。");
                return result;
            });
        }

        /// <summary>
        /// CompareExchange sets the flag to 1 only when it is 0. A second call made concurrently or
        /// reentrantly, such as from a progress callback, throws immediately instead of waiting.
        /// The finally block clears the flag even when the operation throws.
        /// </summary>
        private T RunExclusive<T>(Func<T> operation)
        {
            if (Interlocked.CompareExchange(ref operationRunning, 1, 0) != 0) {
                throw new InvalidOperationException("另一项 USB 保护变更正在进行，请等待当前操作完成。");
            }

            try {
                return operation();
            } finally {
                Interlocked.Exchange(ref operationRunning, 0);
            }
        }

        /// <summary>
        /// A null callback is ignored. Exceptions thrown by the callback are dropped, apart from
        /// out-of-memory and stack overflow, so a failing UI handler cannot interrupt the restore
        /// operation itself.
        /// </summary>
        private static void Publish(
            Action<RestoreUiProgress> progress,
            string step,
            string message)
        {
            if (progress == null) {
                return;
            }

            try {
                progress(new RestoreUiProgress(step, message));
            } catch (Exception exception) {
                if (exception is System.OutOfMemoryException ||
                    exception is System.StackOverflowException) {
                    throw;
                }
            }
        }
    }
}
