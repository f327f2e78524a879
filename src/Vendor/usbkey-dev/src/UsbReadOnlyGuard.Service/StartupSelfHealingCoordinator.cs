/*
 * Drives the startup repair of the background service and reports the outcome as a StartupResult.
 * It first observes every known service identity and removes present legacy registrations. It then
 * brings the current service to a healthy running state by stopping, cleaning, deleting,
 * installing and starting it as its observed disposition requires. Unless only service repair was
 * asked for, it ends by verifying protection. Every mutation goes through Invoke, which logs
 * diagnostic attempts and sets the failure context, and is followed by a fresh observation that
 * must still match the expected registration. The per-run state is reset at the start of each run,
 * and an interlocked flag lets only one run proceed at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ServiceProcess;
using System.Security;
using System.Text;
using System.Threading;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Both runner interfaces are implemented explicitly and forward to the internal Run and
    /// RepairService, so every caller reaches the same RunCore path and the same single-run guard.
    /// </summary>
    internal sealed class StartupSelfHealingCoordinator : IStartupSelfHealingRunner,
        IStartupServiceRepairRunner
    {
        /// <summary>
        /// This is the denominator of every StartupProgress; the step numbers passed to Publish run
        /// from 1 to 7.
        /// </summary>
        private const int TotalSteps = 7;
        /// <summary>
        /// Each action is invoked at most twice. After a failed first call the service is
        /// re-observed before the single retry, so the retry acts on fresh state.
        /// </summary>
        private const int MaxAttemptsPerAction = 2;
        /// <summary>
        /// Together with PollInterval this bounds each wait loop to 10 requested waits of 250 ms,
        /// about 2.5 seconds plus the time spent observing.
        /// </summary>
        private const int MaxPolls = 10;
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250d);

        /// <summary>
        /// Passes authoritativeTakeover as false, so any observation classified as NameConflict
        /// raises a conflict instead of being removed and replaced.
        /// </summary>
        internal StartupSelfHealingCoordinator(
            StartupServiceObserver observer,
            StartupAuthorizedMutationGateway mutations,
            IStartupProvisioningPort provisioning,
            IStartupProtectionVerifier verifier,
            IStartupWaiter waiter,
            IStartupClock clock)
            : this(observer, mutations, provisioning, verifier, waiter, clock, false)
        {
        }

        private readonly StartupServiceObserver observer;
        private readonly StartupAuthorizedMutationGateway mutations;
        private readonly IStartupProvisioningPort provisioning;
        private readonly IStartupProtectionVerifier verifier;
        private readonly IStartupWaiter waiter;
        private readonly IStartupClock clock;
        /// <summary>
        /// When true, NameConflict services pass DemandSafeState and are removed like legacy or
        /// outdated services. When false, they abort the run at the first observation.
        /// </summary>
        private readonly bool authoritativeTakeover;
        /// <summary>
        /// An ordered diagnostic log that Invoke appends to. Each entry's sequence number is
        /// attempts.Count + 1 at the moment it is added, and the same list is handed to every
        /// result.
        /// </summary>
        private readonly List<DiagnosticAttempt> attempts = new List<DiagnosticAttempt>();
        /// <summary>
        /// Counts invocations per method name across the whole run, using ordinal comparison, so
        /// each log entry can carry its per-method attempt number.
        /// </summary>
        private readonly Dictionary<string, int> methodAttemptNumbers =
            new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// 0 when idle and 1 while RunCore is executing. It is changed only through Interlocked, so
        /// two simultaneous callers cannot both enter.
        /// </summary>
        private int running;
        /// <summary>
        /// The highest step published so far. Publish never reports a lower step, so the progress
        /// shown cannot move backwards.
        /// </summary>
        private int lastPublishedStep;
        /// <summary>
        /// These three fields describe the operation most recently started. SetFailureContext
        /// overwrites them before each Invoke, each Publish and each deliberate failure, so Failure
        /// reports whatever was in progress when the exception escaped.
        /// </summary>
        private string failureCode;
        private string failureStage;
        private string failureTarget;

        internal StartupSelfHealingCoordinator(
            StartupServiceObserver observer,
            StartupAuthorizedMutationGateway mutations,
            IStartupProvisioningPort provisioning,
            IStartupProtectionVerifier verifier,
            IStartupWaiter waiter,
            IStartupClock clock,
            bool authoritativeTakeover)
        {
            // Every collaborator is required; a null one fails construction rather than surfacing
            // later in the middle of a repair.
            if (observer == null) throw new ArgumentNullException("observer");
            if (mutations == null) throw new ArgumentNullException("mutations");
            if (provisioning == null) throw new ArgumentNullException("provisioning");
            if (verifier == null) throw new ArgumentNullException("verifier");
            if (waiter == null) throw new ArgumentNullException("waiter");
            if (clock == null) throw new ArgumentNullException("clock");
            this.observer = observer;
            this.mutations = mutations;
            this.provisioning = provisioning;
            this.verifier = verifier;
            this.waiter = waiter;
            this.clock = clock;
            this.authoritativeTakeover = authoritativeTakeover;
        }

        /// <summary>
        /// Runs the full sequence: service repair followed by protection verification.
        /// </summary>
        internal StartupResult Run(Action<StartupProgress> publishProgress)
        {
            return RunCore(publishProgress, false);
        }

        /// <summary>
        /// Repairs the service only. CompleteStartup then returns a Paused result without calling
        /// the verifier.
        /// </summary>
        internal StartupResult RepairService(Action<StartupProgress> publishProgress)
        {
            return RunCore(publishProgress, true);
        }

        private StartupResult RunCore(
            Action<StartupProgress> publishProgress,
            bool serviceRepairOnly)
        {
            // A second concurrent call throws here, before the try block. The finally that clears
            // the flag therefore does not run for it, and the flag still belongs to the run in
            // progress.
            if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
            {
                throw new InvalidOperationException("Startup self healing is already running.");
            }
            // The shared state is reset so that attempts and counters from an earlier run do not
            // leak into this result. The default failure context covers an exception thrown before
            // any SetFailureContext call.
            attempts.Clear();
            methodAttemptNumbers.Clear();
            lastPublishedStep = 0;
            failureCode = "TALRANO-STARTUP-UNEXPECTED";
            failureStage = "启动检查";
            failureTarget = "本机系统";
            try
            {
                // Step 1. If this callback throws, the progress failure code is still set, and the
                // generic catch picks the progress-specific summary.
                Publish(publishProgress, 1, "发现服务", "正在读取并核对后台服务身份");
                // The initial snapshot has one state per known identity, in the order
                // ProductIdentity returns them. Each observation is retried once on a non-security
                // failure.
                StartupServiceState[] states = ObserveAllKnownServices();
                // All observations are validated before anything is mutated. One incomplete
                // classification, or a NameConflict without takeover, ends the run with nothing
                // changed.
                foreach (StartupServiceState state in states)
                {
                    DemandSafeState(state);
                }

                // Legacy removal. Missing legacy services are skipped. A present one must be
                // VerifiedLegacy, or NameConflict under takeover, otherwise the run stops with a
                // conflict.
                bool removedLegacy = false;
                foreach (StartupServiceState state in states)
                {
                    if (!state.Identity.IsLegacy ||
                        state.Classification.Disposition == ServiceDisposition.Missing)
                    {
                        continue;
                    }
                    if (state.Classification.Disposition
                        != ServiceDisposition.VerifiedLegacy &&
                        (!authoritativeTakeover ||
                         state.Classification.Disposition
                         != ServiceDisposition.NameConflict))
                    {
                        throw Conflict(
                            state,
                            "检测到不可验证的旧服务状态，已保留冲突服务。");
                    }
                    RemoveServiceOnce(state, publishProgress);
                    removedLegacy = true;
                }

                // The current state comes from the snapshot taken before any legacy removal. That
                // snapshot may be stale once a legacy service was removed, so it is observed again
                // and revalidated.
                StartupServiceState current = FindCurrentState(states);
                if (removedLegacy)
                {
                    current = DiscoverOnce(current.Identity);
                    DemandSafeState(current);
                }
                // From here the work depends on the current service's disposition; the legacy
                // loop's results are not used further.
                return ProcessCurrent(current, publishProgress, serviceRepairOnly);
            }
            catch (StartupConflictException exception)
            {
                return Failure(
                    "检测到服务冲突，已保留冲突服务，请查看完整诊断信息",
                    exception);
            }
            catch (SecurityException exception)
            {
                return Failure("安全校验未通过，已停止操作并保留当前系统设置", exception);
            }
            catch (Exception exception)
            {
                // Critical exceptions propagate unchanged. For the rest, the summary is chosen by
                // checking whether the last context set was the progress callback's, as happens
                // when publishProgress itself throws.
                if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                string summary = string.Equals(
                    failureCode,
                    "TALRANO-STARTUP-PROGRESS",
                    StringComparison.Ordinal)
                    ? "启动进度显示失败，已停止后续操作"
                    : "启动修复未完成，请查看完整诊断信息";
                return Failure(summary, exception);
            }
            finally
            {
                // Clears the flag on every exit path from the try, including rethrown critical
                // exceptions, so a later run can start.
                Interlocked.Exchange(ref running, 0);
            }
        }

        StartupResult IStartupSelfHealingRunner.Run(Action<StartupProgress> publishProgress)
        {
            return Run(publishProgress);
        }

        StartupResult IStartupServiceRepairRunner.RepairService(Action<StartupProgress> publishProgress)
        {
            return RepairService(publishProgress);
        }

        /// <summary>
        /// Observes each known identity in turn through InvokeWithRetry. This method does not
        /// validate the results; the caller runs DemandSafeState on each one.
        /// </summary>
        private StartupServiceState[] ObserveAllKnownServices()
        {
            KnownServiceIdentity[] identities = ProductIdentity.GetKnownServices();
            StartupServiceState[] states = new StartupServiceState[identities.Length];
            for (int index = 0; index < identities.Length; index++)
            {
                KnownServiceIdentity identity = identities[index];
                states[index] = InvokeWithRetry(
                    "DiscoverAndClassify",
                    "发现服务",
                    identity.ServiceName,
                    delegate { return observer.Observe(identity); });
            }
            return states;
        }

        /// <summary>
        /// Picks the first non-null, non-legacy observation. If there is none, a SecurityException
        /// is thrown, which the run reports as a security failure.
        /// </summary>
        private static StartupServiceState FindCurrentState(IEnumerable<StartupServiceState> states)
        {
            foreach (StartupServiceState state in states)
            {
                if (state != null &&
                    state.Identity != null &&
                    !state.Identity.IsLegacy)
                {
                    return state;
                }
            }
            throw new SecurityException("The current service observation is missing.");
        }

        /// <summary>
        /// Dispatches on the current service. A pending deletion takes precedence over the
        /// disposition, and every path that reaches CompleteStartup has first brought the service
        /// to a healthy state.
        /// </summary>
        private StartupResult ProcessCurrent(
            StartupServiceState current,
            Action<StartupProgress> publishProgress,
            bool serviceRepairOnly)
        {
            DemandSafeState(current);
            // ProcessCurrent works only on the non-legacy service. A legacy identity here is
            // refused rather than installed over.
            if (current.Identity.IsLegacy)
            {
                throw new SecurityException("A current service observation is required.");
            }

            // A registration already marked for deletion is waited out and then reinstalled.
            // RemoveServiceOnce returns only Missing states, which meets InstallAndStart's
            // precondition.
            if (current.MarkedForDeletion)
            {
                StartupServiceState deleted = RemoveServiceOnce(
                    current,
                    publishProgress);
                InstallAndStart(deleted, publishProgress);
                return CompleteStartup(publishProgress, serviceRepairOnly);
            }

            // Missing leads to install, HealthyCurrent completes at once, CurrentNeedsStart is
            // started, and CurrentPending is waited on. NeedsUpdate, Orphaned and taken-over
            // NameConflict are removed and reinstalled; any other disposition is a conflict.
            switch (current.Classification.Disposition)
            {
                case ServiceDisposition.Missing:
                    InstallAndStart(current, publishProgress);
                    return CompleteStartup(publishProgress, serviceRepairOnly);
                case ServiceDisposition.HealthyCurrent:
                    return CompleteStartup(publishProgress, serviceRepairOnly);
                case ServiceDisposition.CurrentNeedsStart:
                    StartCurrent(current, publishProgress);
                    return CompleteStartup(publishProgress, serviceRepairOnly);
                case ServiceDisposition.CurrentPending:
                    return HandlePendingCurrent(
                        current,
                        publishProgress,
                        serviceRepairOnly);
                case ServiceDisposition.CurrentNeedsUpdate:
                case ServiceDisposition.CurrentOrphaned:
                case ServiceDisposition.NameConflict:
                    // DemandSafeState has already rejected NameConflict without takeover, and this
                    // check keeps that refusal local to the replacement branch as well.
                    if (current.Classification.Disposition == ServiceDisposition.NameConflict &&
                        !authoritativeTakeover)
                    {
                        throw Conflict(
                            current,
                            "检测到不可验证的当前服务状态，已保留冲突服务。");
                    }
                    // Every return path of RemoveServiceOnce yields a Missing state. This lets
                    // InstallAndStart start from a verified absence and not from the stale
                    // observation.
                    StartupServiceState removed = RemoveServiceOnce(
                        current,
                        publishProgress);
                    InstallAndStart(removed, publishProgress);
                    return CompleteStartup(publishProgress, serviceRepairOnly);
                default:
                    throw Conflict(
                        current,
                        "检测到不可验证的当前服务状态，已保留冲突服务。");
            }
        }

        /// <summary>
        /// Waits out a transitional state at step 1. startIfStopped is true, so a service that
        /// settles into CurrentNeedsStart is then started instead of being treated as a conflict.
        /// </summary>
        private StartupResult HandlePendingCurrent(
            StartupServiceState initial,
            Action<StartupProgress> publishProgress,
            bool serviceRepairOnly)
        {
            WaitForCurrentHealthy(
                initial,
                publishProgress,
                true,
                1,
                "发现服务",
                "后台服务正在切换状态");
            return CompleteStartup(publishProgress, serviceRepairOnly);
        }

        /// <summary>
        /// Brings one service registration to Missing: stop it if needed, clean up owned files,
        /// delete it, then wait for the deletion. A registration already marked for deletion is
        /// only cleaned and waited on, since asking to delete it again is not needed.
        /// </summary>
        private StartupServiceState RemoveServiceOnce(
            StartupServiceState initial,
            Action<StartupProgress> publishProgress)
        {
            StartupServiceState stopped = initial;
            if (initial.MarkedForDeletion)
            {
                if (IsStopped(initial))
                {
                    stopped = CleanupBeforeDeletion(initial, publishProgress);
                }
                return WaitForDeletion(stopped, publishProgress, false);
            }

            // Stopping is skipped when the record already shows Stopped with process id 0, so the
            // stop step (step 2) appears only for a running service.
            if (!IsStopped(initial))
            {
                stopped = StopWithFallback(initial, publishProgress);
            }
            // StopWithFallback may report the service gone or marked for deletion by the time it
            // stopped; both end the removal early.
            if (stopped.Classification.Disposition == ServiceDisposition.Missing)
            {
                return stopped;
            }
            if (stopped.MarkedForDeletion)
            {
                if (IsStopped(stopped))
                {
                    stopped = CleanupBeforeDeletion(stopped, publishProgress);
                }
                return WaitForDeletion(stopped, publishProgress, false);
            }
            // Requires the stopped service to have the same disposition and stable identity as the
            // one first observed. This makes sure the registration about to be deleted is still
            // the one that was classified.
            DemandSameRepairFamily(
                initial,
                stopped,
                "服务停止后身份或设置发生变化，已保留外部设置。");

            // Cleanup can return a Missing state, a state marked for deletion, or a stopped state
            // with no file left. Each result is routed to the matching next step below.
            StartupServiceState cleaned = CleanupBeforeDeletion(stopped, publishProgress);
            if (cleaned.Classification.Disposition == ServiceDisposition.Missing)
            {
                return cleaned;
            }
            if (cleaned.MarkedForDeletion)
            {
                return WaitForDeletion(cleaned, publishProgress, false);
            }

            bool deletionRequested;
            // deletionRequested is true only if a Delete call returned normally. It only changes
            // the wording of the timeout message in WaitForDeletion.
            StartupServiceState deleted = DeleteStoppedService(
                cleaned,
                publishProgress,
                out deletionRequested);
            if (deleted.Classification.Disposition == ServiceDisposition.Missing)
            {
                return deleted;
            }
            return WaitForDeletion(deleted, publishProgress, deletionRequested);
        }

        /// <summary>
        /// Cleans up owned files of a stopped service, at most twice. It returns early when the
        /// service has no cleanup evidence, and after each try it observes again and compares with
        /// the original stopped state.
        /// </summary>
        private StartupServiceState CleanupBeforeDeletion(
            StartupServiceState stopped,
            Action<StartupProgress> publishProgress)
        {
            if (!CanCleanup(stopped))
            {
                return stopped;
            }

            // Step 3 is published only when cleanup applies. Later steps are still published in
            // rising order, so the progress view skips straight from 2 to 4.
            Publish(
                publishProgress,
                3,
                "清理残留",
                "正在清理经所有权验证的本产品残留");
            StartupServiceState current = stopped;
            Exception lastFailure = null;
            // Every attempt checks against the original stopped registration. current is updated
            // only to give the retry the latest evidence.
            for (int attempt = 1; attempt <= MaxAttemptsPerAction; attempt++)
            {
                bool helperReported = false;
                try
                {
                    Invoke(
                        "CleanupVerifiedOwnedFiles",
                        "清理残留",
                        "本产品拥有的文件",
                        delegate
                        {
                            // A false return is turned into a SecurityException. Invoke logs it as
                            // a failed attempt, and the catch below rethrows it without retrying.
                            if (!mutations.TryCleanupOwnedFiles(current))
                            {
                                throw new SecurityException(
                                    "The observed service is not eligible for owned-file cleanup.");
                            }
                        });
                    helperReported = true;
                    lastFailure = null;
                }
                catch (SecurityException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                    lastFailure = exception;
                }

                // The state is observed again whether the helper succeeded or failed. The decision
                // is based on the observation, not on what the helper reported.
                StartupServiceState fresh = DiscoverOnce(stopped.Identity);
                DemandSafeState(fresh);
                if (fresh.Classification.Disposition == ServiceDisposition.Missing)
                {
                    return fresh;
                }
                DemandSameServiceRegistration(
                    stopped,
                    fresh,
                    "清理残留期间服务注册发生变化，已保留外部设置。");
                // A service that starts running again during cleanup ends the run rather than
                // having its files removed underneath it.
                if (!IsStopped(fresh))
                {
                    throw Conflict(fresh, "清理残留期间服务重新运行，已停止后续操作。");
                }
                // With no file left, cleanup has reached its goal, even if the helper call failed.
                if (!fresh.Classification.Record.FileExists)
                {
                    return fresh;
                }
                // The helper reported success but the verified file still exists. Retrying would
                // not help, so the run fails with the cleanup-incomplete code.
                if (helperReported)
                {
                    SetFailureContext(
                        "TALRANO-STARTUP-CLEANUP-INCOMPLETE",
                        "清理残留",
                        "本产品拥有的文件");
                    throw new InvalidOperationException(
                        "Owned-file cleanup reported success but the verified file still exists.");
                }
                if (attempt == MaxAttemptsPerAction)
                {
                    throw lastFailure;
                }
                // Before a retry the cleanup evidence must still hold. If it changed after a
                // failed attempt, the run raises a conflict rather than cleaning files it can no
                // longer verify.
                if (!CanCleanup(fresh))
                {
                    throw Conflict(
                        fresh,
                        "清理残留重试前文件证据发生变化，已保留外部设置。");
                }
                current = fresh;
            }
            throw lastFailure;
        }

        /// <summary>
        /// Deletes a stopped service registration, at most twice. The service need not vanish at
        /// once: a state marked for deletion, or a stopped state after a successful Delete call, is
        /// returned for WaitForDeletion to poll.
        /// </summary>
        private StartupServiceState DeleteStoppedService(
            StartupServiceState stopped,
            Action<StartupProgress> publishProgress,
            out bool deletionRequested)
        {
            deletionRequested = false;
            Publish(
                publishProgress,
                4,
                "删除旧服务",
                "正在删除已验证的旧服务注册");
            StartupServiceState current = stopped;
            Exception lastFailure = null;
            // As in cleanup, each attempt is followed by an observation checked against the
            // original stopped registration.
            for (int attempt = 1; attempt <= MaxAttemptsPerAction; attempt++)
            {
                bool deleteSucceeded = false;
                try
                {
                    Invoke(
                        "DeleteVerifiedService",
                        "删除旧服务",
                        "已验证后台服务",
                        delegate { mutations.Delete(current); });
                    deleteSucceeded = true;
                    deletionRequested = true;
                    lastFailure = null;
                }
                catch (SecurityException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                    lastFailure = exception;
                }

                StartupServiceState fresh = DiscoverOnce(stopped.Identity);
                DemandSafeState(fresh);
                if (fresh.Classification.Disposition == ServiceDisposition.Missing)
                {
                    return fresh;
                }
                DemandSameServiceRegistration(
                    stopped,
                    fresh,
                    "删除服务期间身份或设置发生变化，已保留外部设置。");
                // Marked for deletion means the service is already on its way out, so the caller
                // waits rather than calling Delete again.
                if (fresh.MarkedForDeletion)
                {
                    return fresh;
                }
                if (!IsStopped(fresh))
                {
                    throw Conflict(fresh, "删除服务期间服务重新运行，已停止后续操作。");
                }
                // Delete returned, but the registration is still present and not yet marked. It is
                // handed to WaitForDeletion, with deletionRequested true, instead of being deleted
                // a second time.
                if (deleteSucceeded)
                {
                    return fresh;
                }
                if (attempt == MaxAttemptsPerAction)
                {
                    throw lastFailure;
                }
                current = fresh;
            }
            throw lastFailure;
        }

        /// <summary>
        /// Stops a running service in two phases. First a normal stop is requested, at most twice,
        /// and then polled for up to 10 rounds. If that does not leave the service stopped, a
        /// fallback termination is tried, at most twice, and then observed. It returns as soon as
        /// the service is Missing, marked for deletion or stopped.
        /// </summary>
        private StartupServiceState StopWithFallback(
            StartupServiceState initial,
            Action<StartupProgress> publishProgress)
        {
            Publish(publishProgress, 2, "停止旧服务", "正在请求已验证的服务正常停止");
            StartupServiceState stopExpected = initial;
            bool stopSucceeded = false;
            for (int attempt = 1; attempt <= MaxAttemptsPerAction; attempt++)
            {
                try
                {
                    Invoke(
                        "StopVerifiedService",
                        "停止旧服务",
                        "已验证后台服务",
                        delegate { mutations.Stop(stopExpected); });
                    stopSucceeded = true;
                    break;
                }
                catch (SecurityException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    if (StartupExceptionPolicy.IsCriticalException(exception))
                        throw;
                    // After a failed stop request the service is observed again. Its disposition
                    // and stable identity must still match the initial observation, otherwise the
                    // run raises a conflict.
                    stopExpected = RefreshRepairState(
                        initial,
                        "正常停止失败后检测到外部设置变化。");
                    if (stopExpected.Classification.Disposition == ServiceDisposition.Missing ||
                        stopExpected.MarkedForDeletion ||
                        IsStopped(stopExpected))
                    {
                        return stopExpected;
                    }
                    // Two failed stop requests skip the polling below, because nothing was
                    // accepted that would make the service stop, and go straight to the fallback.
                    if (attempt == MaxAttemptsPerAction)
                    {
                        break;
                    }
                }
            }

            StartupServiceState current = stopExpected;
            if (stopSucceeded)
            {
                // Polling happens only after a stop request returned. Each round waits first and
                // then observes, so even a service that is already stopped costs one PollInterval.
                for (int poll = 1; poll <= MaxPolls; poll++)
                {
                    Publish(
                        publishProgress,
                        2,
                        "停止旧服务",
                        "正在等待服务停止，第 " + poll.ToString(CultureInfo.InvariantCulture) +
                            " / " + MaxPolls.ToString(CultureInfo.InvariantCulture) + " 次复检");
                    WaitOnce("等待服务停止");
                    current = DiscoverOnce(initial.Identity);
                    DemandSafeState(current);
                    if (current.Classification.Disposition == ServiceDisposition.Missing)
                    {
                        return current;
                    }
                    DemandSameRepairFamily(
                        initial,
                        current,
                        "服务停止期间身份或设置发生变化，已保留外部设置。");
                    if (current.MarkedForDeletion)
                    {
                        return current;
                    }
                    if (IsStopped(current))
                    {
                        return current;
                    }
                }
            }

            // Reached when both stop requests failed, or when all 10 polls saw a running service.
            // current then holds the latest observation, which the termination works on.
            Publish(
                publishProgress,
                2,
                "停止旧服务",
                "第一次停止未完成，正在尝试备用方法");
            StartupServiceState terminateExpected = current;
            Exception lastFailure = null;
            for (int attempt = 1; attempt <= MaxAttemptsPerAction; attempt++)
            {
                bool terminateSucceeded = false;
                try
                {
                    Invoke(
                        "TerminateExactVerifiedProcess",
                        "停止旧服务",
                        "精确服务进程",
                        delegate
                        {
                            mutations.TerminateExact(terminateExpected);
                        });
                    terminateSucceeded = true;
                    lastFailure = null;
                }
                catch (SecurityException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                    lastFailure = exception;
                }

                // Compares with the initial observation, not the previous attempt, so a change in
                // disposition or identity raises a conflict, even a gradual one.
                StartupServiceState fresh = RefreshRepairState(
                    initial,
                    terminateSucceeded
                        ? "备用终止后身份或设置发生变化，已保留外部设置。"
                        : "备用终止失败后检测到外部设置变化。");
                if (fresh.Classification.Disposition == ServiceDisposition.Missing)
                {
                    return fresh;
                }
                if (fresh.MarkedForDeletion || IsStopped(fresh))
                {
                    return fresh;
                }
                // The termination call returned but the service is still running. The run fails
                // with the terminate-incomplete code instead of trying again.
                if (terminateSucceeded)
                {
                    SetFailureContext(
                        "TALRANO-STARTUP-TERMINATE-INCOMPLETE",
                        "停止旧服务",
                        "精确服务进程");
                    throw new InvalidOperationException(
                        "The exact process termination did not produce a stopped service.");
                }
                if (attempt == MaxAttemptsPerAction)
                {
                    throw lastFailure;
                }
                terminateExpected = fresh;
            }
            throw lastFailure;
        }

        /// <summary>
        /// Polls up to 10 rounds for the registration to disappear. While waiting, the registration
        /// must match the expected one and be either marked for deletion or stopped; a service that
        /// runs again raises a conflict. If it never disappears, the run fails with the
        /// delete-timeout code.
        /// </summary>
        private StartupServiceState WaitForDeletion(
            StartupServiceState expected,
            Action<StartupProgress> publishProgress,
            bool deletionRequested)
        {
            StartupServiceState current = expected;
            for (int poll = 1; poll <= MaxPolls; poll++)
            {
                Publish(
                    publishProgress,
                    4,
                    "删除旧服务",
                    "正在等待服务删除完成，第 " + poll.ToString(CultureInfo.InvariantCulture) +
                        " / " + MaxPolls.ToString(CultureInfo.InvariantCulture) + " 次复检");
                WaitOnce("等待服务删除");
                current = DiscoverOnce(expected.Identity);
                DemandSafeState(current);
                if (current.Classification.Disposition == ServiceDisposition.Missing)
                {
                    return current;
                }
                DemandSameServiceRegistration(
                    expected,
                    current,
                    "服务删除期间身份或设置发生变化，已保留外部设置。");
                if (!current.MarkedForDeletion && !IsStopped(current))
                {
                    throw Conflict(current, "服务删除期间重新运行，已停止后续操作。");
                }
            }
            SetFailureContext(
                "TALRANO-STARTUP-DELETE-TIMEOUT",
                "删除旧服务",
                "后台服务");
            throw new System.TimeoutException(
                deletionRequested
                    ? "The service deletion did not complete within the bounded wait."
                    : "The already-marked service did not disappear within the bounded wait.");
        }

        /// <summary>
        /// Installs the current service and drives it to HealthyCurrent. It requires a fresh,
        /// non-legacy Missing observation so that it never installs over an existing registration.
        /// </summary>
        private StartupServiceState InstallAndStart(
            StartupServiceState expectedMissing,
            Action<StartupProgress> publishProgress)
        {
            if (expectedMissing == null ||
                expectedMissing.Identity == null ||
                expectedMissing.Identity.IsLegacy ||
                expectedMissing.Classification.Disposition != ServiceDisposition.Missing)
            {
                throw new SecurityException(
                    "A fresh missing current-service observation is required before installation.");
            }

            Publish(publishProgress, 5, "安装当前服务", "正在安装 0.9.29 Beta 后台服务");
            Exception lastFailure = null;
            // A failed install is retried only while the service is still Missing. Any other
            // outcome of the observation decides the result immediately.
            for (int attempt = 1; attempt <= MaxAttemptsPerAction; attempt++)
            {
                bool installSucceeded = false;
                try
                {
                    Invoke(
                        "InstallCurrentService",
                        "安装当前服务",
                        "当前后台服务",
                        provisioning.InstallCurrentService);
                    installSucceeded = true;
                    lastFailure = null;
                }
                catch (SecurityException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                    lastFailure = exception;
                }

                StartupServiceState current = DiscoverOnce(expectedMissing.Identity);
                DemandSafeState(current);
                // A registration marked for deletion right after installing means something else
                // is acting on the service, so the run stops with a conflict.
                if (current.MarkedForDeletion)
                {
                    throw Conflict(current, "安装服务期间检测到待删除服务，已保留外部设置。");
                }

                // Installed but stopped is started, and pending is waited on with startIfStopped
                // true. A healthy service is returned as is.
                switch (current.Classification.Disposition)
                {
                    case ServiceDisposition.HealthyCurrent:
                        return current;
                    case ServiceDisposition.CurrentNeedsStart:
                        return StartCurrent(current, publishProgress);
                    case ServiceDisposition.CurrentPending:
                        return WaitForCurrentHealthy(
                            current,
                            publishProgress,
                            true,
                            5,
                            "安装当前服务",
                            "安装后的后台服务正在切换状态");
                    case ServiceDisposition.Missing:
                        // Install returned but no service appeared, so the run fails with the
                        // install-incomplete code. The break below is reached only after a failed
                        // install and goes on to the second attempt.
                        if (installSucceeded)
                        {
                            SetFailureContext(
                                "TALRANO-STARTUP-INSTALL-INCOMPLETE",
                                "安装当前服务",
                                "当前后台服务");
                            throw new InvalidOperationException(
                                "Service installation reported success but the service is still missing.");
                        }
                        if (attempt == MaxAttemptsPerAction)
                        {
                            throw lastFailure;
                        }
                        break;
                    default:
                        throw Conflict(
                            current,
                            "安装服务期间检测到外部服务变化，已保留外部设置。");
                }
            }
            throw lastFailure;
        }

        /// <summary>
        /// Starts a service observed as CurrentNeedsStart and returns it once HealthyCurrent. A
        /// start call that succeeded but left the service in CurrentNeedsStart fails with the
        /// start-incomplete code; a failed call is retried once.
        /// </summary>
        private StartupServiceState StartCurrent(
            StartupServiceState expected,
            Action<StartupProgress> publishProgress)
        {
            DemandCurrentTransition(
                expected,
                ServiceDisposition.CurrentNeedsStart,
                "启动前的当前服务状态无效。");
            Publish(publishProgress, 6, "启动当前服务", "正在启动当前后台服务");
            Exception lastFailure = null;
            for (int attempt = 1; attempt <= MaxAttemptsPerAction; attempt++)
            {
                bool startSucceeded = false;
                try
                {
                    Invoke(
                        "StartCurrentService",
                        "启动当前服务",
                        "当前后台服务",
                        provisioning.StartCurrentService);
                    startSucceeded = true;
                    lastFailure = null;
                }
                catch (SecurityException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                    lastFailure = exception;
                }

                StartupServiceState current = DiscoverOnce(expected.Identity);
                // Checks the stable identity and that neither observation is marked for deletion,
                // and allows the disposition to change, since a successful start moves it from
                // NeedsStart through Pending to Healthy.
                DemandCurrentRegistration(
                    expected,
                    current,
                    "启动服务期间身份或配置发生变化，已保留外部设置。");
                if (current.Classification.Disposition == ServiceDisposition.HealthyCurrent)
                {
                    return current;
                }
                if (current.Classification.Disposition == ServiceDisposition.CurrentPending)
                {
                    // startIfStopped is false here. A service that falls back to CurrentNeedsStart
                    // while pending is a conflict rather than a second call to StartCurrent, which
                    // limits the recursion between these two methods to one level.
                    return WaitForCurrentHealthy(
                        current,
                        publishProgress,
                        false,
                        6,
                        "启动当前服务",
                        "启动后的后台服务正在切换状态");
                }
                if (current.Classification.Disposition != ServiceDisposition.CurrentNeedsStart)
                {
                    throw Conflict(current, "启动服务期间状态发生变化，已保留外部设置。");
                }
                if (startSucceeded)
                {
                    SetFailureContext(
                        "TALRANO-STARTUP-START-INCOMPLETE",
                        "启动当前服务",
                        "当前后台服务");
                    throw new InvalidOperationException(
                        "Service start reported success but the service is not healthy.");
                }
                if (attempt == MaxAttemptsPerAction)
                {
                    throw lastFailure;
                }
            }
            throw lastFailure;
        }

        /// <summary>
        /// Polls for up to 10 rounds, waiting before each observation, until the service is
        /// HealthyCurrent. CurrentNeedsStart either triggers one start or is a conflict, depending
        /// on startIfStopped. Any disposition other than pending stops the run with a conflict, and
        /// running out of polls gives the pending-timeout failure.
        /// </summary>
        private StartupServiceState WaitForCurrentHealthy(
            StartupServiceState initial,
            Action<StartupProgress> publishProgress,
            bool startIfStopped,
            int progressStep,
            string progressTitle,
            string progressDetail)
        {
            StartupServiceState current = initial;
            for (int poll = 1; poll <= MaxPolls; poll++)
            {
                Publish(
                    publishProgress,
                    progressStep,
                    progressTitle,
                    progressDetail + "，等待第 " + poll.ToString(CultureInfo.InvariantCulture) +
                        " 次复检");
                WaitOnce("等待服务状态");
                // Each poll compares with the first observation, not the previous one, so identity
                // changes spread over several polls are still caught.
                current = DiscoverOnce(initial.Identity);
                DemandCurrentRegistration(
                    initial,
                    current,
                    "服务状态在等待期间被外部修改，已保留外部设置。");
                if (current.Classification.Disposition == ServiceDisposition.HealthyCurrent)
                {
                    return current;
                }
                if (current.Classification.Disposition == ServiceDisposition.CurrentNeedsStart &&
                    startIfStopped)
                {
                    return StartCurrent(current, publishProgress);
                }
                if (current.Classification.Disposition != ServiceDisposition.CurrentPending)
                {
                    throw Conflict(current, "服务未收敛到健康运行状态，已停止后续操作。");
                }
            }
            // The timeout is reported under the discovery stage whatever progressStep the caller
            // passed.
            SetFailureContext(
                "TALRANO-STARTUP-PENDING-TIMEOUT",
                "发现服务",
                "后台服务");
            throw new System.TimeoutException(
                "The current service did not leave its pending state within the bounded wait.");
        }

        /// <summary>
        /// Step 7. Verification is retried once on a non-security failure, and the first flag of
        /// the success result is true only when no USB device was discovered.
        /// </summary>
        private StartupResult Verify(Action<StartupProgress> publishProgress)
        {
            Publish(publishProgress, 7, "验证保护", "正在验证服务、策略和 USB 设备");
            StartupProtectionVerification verification = InvokeWithRetry(
                "VerifyProtection",
                "验证保护",
                "本机系统",
                verifier.VerifyProtection);
            if (verification == null)
            {
                SetFailureContext(
                    "TALRANO-STARTUP-VERIFY-NULL",
                    "验证保护",
                    "本机系统");
                throw new SecurityException("A structured startup verification is required.");
            }
            // The exception message lists each failed check, so the diagnostic failure names which
            // parts of protection were not reached.
            if (!verification.AllChecksPassed)
            {
                SetFailureContext(
                    "TALRANO-STARTUP-VERIFY-FAILED",
                    "验证保护",
                    "本机系统");
                throw new InvalidOperationException(BuildVerificationFailure(verification));
            }
            if (verification.DiscoveredUsbDevices == 0)
            {
                return StartupResult.Success(
                    true,
                    "只读保护已开启，等待 USB 设备",
                    attempts);
            }
            return StartupResult.Success(false, "只读保护已开启", attempts);
        }

        /// <summary>
        /// The only exit on success. A service repair reports step 7 and returns Paused with the
        /// attempt log; a full run hands off to Verify.
        /// </summary>
        private StartupResult CompleteStartup(
            Action<StartupProgress> publishProgress,
            bool serviceRepairOnly)
        {
            if (!serviceRepairOnly)
            {
                return Verify(publishProgress);
            }

            Publish(
                publishProgress,
                7,
                "确认服务",
                "后台服务已修复，未重新启用只读保护");
            return StartupResult.Paused(attempts);
        }

        /// <summary>
        /// Observes the service again after a stop or terminate attempt. Missing is accepted
        /// without comparison; otherwise the disposition and stable identity must match the
        /// original observation.
        /// </summary>
        private StartupServiceState RefreshRepairState(
            StartupServiceState original,
            string conflictMessage)
        {
            StartupServiceState current = DiscoverOnce(original.Identity);
            DemandSafeState(current);
            if (current.Classification.Disposition == ServiceDisposition.Missing)
            {
                return current;
            }
            DemandSameRepairFamily(original, current, conflictMessage);
            return current;
        }

        /// <summary>
        /// Every observation in a repair goes through here: it is retried once on a non-security
        /// failure and validated before being returned.
        /// </summary>
        private StartupServiceState DiscoverOnce(KnownServiceIdentity identity)
        {
            if (identity == null) throw new ArgumentNullException("identity");
            StartupServiceState state = InvokeWithRetry(
                "DiscoverAndClassify",
                "发现服务",
                identity.ServiceName,
                delegate { return observer.Observe(identity); });
            DemandSafeState(state);
            return state;
        }

        /// <summary>
        /// Rejects a state that lacks a classification or record with a SecurityException, and a
        /// NameConflict without takeover with a conflict. Callers rely on this before they read
        /// Classification.Record.
        /// </summary>
        private void DemandSafeState(StartupServiceState state)
        {
            if (state == null ||
                state.Classification == null ||
                state.Classification.Record == null)
            {
                SetFailureContext(
                    "TALRANO-STARTUP-DISCOVERY-INVALID",
                    "发现服务",
                    "后台服务");
                throw new SecurityException("A complete service classification is required.");
            }
            if (state.Classification.Disposition == ServiceDisposition.NameConflict &&
                !authoritativeTakeover)
            {
                throw Conflict(
                    state,
                    "服务身份、版本或配置无法验证，已保留冲突服务。");
            }
        }

        /// <summary>
        /// Both the discovery state and a process id of zero are required. A record that shows
        /// Stopped but still has a process id counts as running, so the stop logic goes on to
        /// handle it.
        /// </summary>
        private static bool IsStopped(StartupServiceState state)
        {
            return state != null &&
                state.Classification.Record.State == ServiceDiscoveryState.Stopped &&
                state.Classification.Record.ProcessId == 0;
        }

        /// <summary>
        /// Cleanup needs a stopped service, an existing file and binary evidence from
        /// VerifiedOwnedFilesAuthority. Without all three, cleanup is skipped rather than
        /// attempted.
        /// </summary>
        private static bool CanCleanup(StartupServiceState state)
        {
            return IsStopped(state) &&
                state.Classification.Record.FileExists &&
                VerifiedOwnedFilesAuthority.HasCleanupBinaryEvidence(
                    state.Classification);
        }

        /// <summary>
        /// Used during cleanup, deletion and the deletion wait. It compares the registration
        /// fingerprint only and ignores the disposition, which can change, for example when a
        /// service becomes marked for deletion.
        /// </summary>
        private void DemandSameServiceRegistration(
            StartupServiceState expected,
            StartupServiceState fresh,
            string message)
        {
            // A missing state or classification is a SecurityException rather than a conflict, so
            // it is reported as a failed security check.
            if (expected == null || fresh == null ||
                expected.Classification == null || fresh.Classification == null)
            {
                throw new SecurityException("A complete service state is required.");
            }
            ServiceRecordFingerprint expectedRecord = new ServiceRecordFingerprint(
                expected.Classification.Record);
            if (!expectedRecord.MatchesServiceRegistration(fresh.Classification.Record))
            {
                throw Conflict(fresh, message);
            }
        }

        /// <summary>
        /// Used while starting and waiting for health. Either state being marked for deletion is a
        /// conflict; apart from that, only the stable identity must match, so the disposition may
        /// advance.
        /// </summary>
        private void DemandCurrentRegistration(
            StartupServiceState expected,
            StartupServiceState fresh,
            string message)
        {
            DemandSafeState(fresh);
            if (expected == null || expected.Classification == null ||
                expected.MarkedForDeletion || fresh.MarkedForDeletion)
            {
                throw Conflict(fresh, message);
            }
            ServiceRecordFingerprint expectedRecord = new ServiceRecordFingerprint(
                expected.Classification.Record);
            if (!expectedRecord.MatchesStableIdentity(fresh.Classification.Record))
            {
                throw Conflict(fresh, message);
            }
        }

        /// <summary>
        /// A guard on entry to StartCurrent: the state must be complete, not marked for deletion,
        /// and exactly in the expected disposition.
        /// </summary>
        private void DemandCurrentTransition(
            StartupServiceState state,
            ServiceDisposition expectedDisposition,
            string message)
        {
            DemandSafeState(state);
            if (state.MarkedForDeletion ||
                state.Classification.Disposition != expectedDisposition)
            {
                throw Conflict(state, message);
            }
        }

        /// <summary>
        /// Used around stopping. Unlike the registration checks, the disposition must stay the same
        /// as well as the stable identity, so a service that gets reclassified halfway through a
        /// stop raises a conflict.
        /// </summary>
        private void DemandSameRepairFamily(
            StartupServiceState expected,
            StartupServiceState fresh,
            string message)
        {
            if (expected == null || fresh == null ||
                expected.Classification == null || fresh.Classification == null)
            {
                throw new SecurityException("A complete service state is required.");
            }
            ServiceDisposition expectedDisposition = expected.Classification.Disposition;
            ServiceDisposition freshDisposition = fresh.Classification.Disposition;
            ServiceRecordFingerprint expectedRecord = new ServiceRecordFingerprint(
                expected.Classification.Record);
            if (expectedDisposition != freshDisposition ||
                !expectedRecord.MatchesStableIdentity(fresh.Classification.Record))
            {
                throw Conflict(fresh, message);
            }
        }

        /// <summary>
        /// Returns the exception for the caller to throw, after setting the generic conflict
        /// context. The result reports a conflict rather than the step that detected it, and the
        /// classification's technical reason travels with it.
        /// </summary>
        private StartupConflictException Conflict(
            StartupServiceState state,
            string safeMessage)
        {
            SetFailureContext(
                "TALRANO-STARTUP-SERVICE-CONFLICT",
                "发现服务",
                "后台服务");
            string technicalReason = state == null || state.Classification == null
                ? "SERVICE-CLASSIFICATION-MISSING"
                : state.Classification.TechnicalReason;
            return new StartupConflictException(safeMessage, technicalReason);
        }

        /// <summary>
        /// Each wait goes through Invoke, so every poll adds two log entries and sets the wait
        /// failure context. It is not retried, and a wait that throws ends the run.
        /// </summary>
        private void WaitOnce(string target)
        {
            Invoke(
                "Wait",
                "等待状态变化",
                target,
                delegate { waiter.Wait(PollInterval); });
        }

        /// <summary>
        /// Makes up to two calls and returns the first result. For example, if the first
        /// observation throws an IO error and the second succeeds, the log gains Started, Failed,
        /// Started and Succeeded entries with per-method numbers 1, 1, 2 and 2. SecurityException
        /// and critical exceptions are never retried.
        /// </summary>
        private T InvokeWithRetry<T>(
            string method,
            string stage,
            string target,
            Func<T> operation)
        {
            Exception lastFailure = null;
            for (int attempt = 1; attempt <= MaxAttemptsPerAction; attempt++)
            {
                try
                {
                    return Invoke(method, stage, target, operation);
                }
                catch (SecurityException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                    lastFailure = exception;
                }
            }
            throw lastFailure;
        }

        /// <summary>
        /// Logs each call as a Started entry and then a Succeeded or Failed entry. Failure context
        /// is set before the call, so any exception from the operation is reported under this
        /// method, stage and target. On the first call of a run, Started gets sequence 1 and its
        /// outcome gets sequence 2.
        /// </summary>
        private T Invoke<T>(
            string method,
            string stage,
            string target,
            Func<T> operation)
        {
            // The failure code is built from the method name in upper case, for example
            // DiscoverAndClassify gives a code ending in DISCOVERANDCLASSIFY.
            SetFailureContext("TALRANO-STARTUP-" + method.ToUpperInvariant(), stage, target);
            int methodAttemptNumber = NextMethodAttemptNumber(method);
            attempts.Add(DiagnosticAttempt.Started(
                attempts.Count + 1,
                methodAttemptNumber,
                method,
                stage,
                target));
            try
            {
                T result = operation();
                attempts.Add(DiagnosticAttempt.SucceededAttempt(
                    attempts.Count + 1,
                    methodAttemptNumber,
                    method,
                    stage,
                    target,
                    "调用完成"));
                return result;
            }
            catch (Exception exception)
            {
                // Critical exceptions get no Failed entry and pass straight through to the
                // caller's own rethrow.
                if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                attempts.Add(DiagnosticAttempt.Failed(
                    attempts.Count + 1,
                    methodAttemptNumber,
                    method,
                    stage,
                    target,
                    exception));
                throw;
            }
        }

        /// <summary>
        /// Counts across the whole run, not per step. The third observation of any service in one
        /// run gets number 3, even if the first two were for other identities.
        /// </summary>
        private int NextMethodAttemptNumber(string method)
        {
            int value;
            if (!methodAttemptNumbers.TryGetValue(method, out value)) value = 0;
            value++;
            methodAttemptNumbers[method] = value;
            return value;
        }

        /// <summary>
        /// Adapts an Action to the Func overload so that void operations get the same logging and
        /// failure context.
        /// </summary>
        private void Invoke(string method, string stage, string target, Action operation)
        {
            Invoke(
                method,
                stage,
                target,
                delegate
                {
                    operation();
                    return (object)null;
                });
        }

        /// <summary>
        /// Skips everything when there is no callback. Otherwise it sets the progress context
        /// before calling back, so an exception thrown by the callback is reported as a progress
        /// failure.
        /// </summary>
        private void Publish(
            Action<StartupProgress> callback,
            int stepNumber,
            string title,
            string detail)
        {
            if (callback == null) return;
            SetFailureContext("TALRANO-STARTUP-PROGRESS", "显示启动进度", "主界面");
            // Clamps the step to the highest one reported so far. For example, after a legacy
            // removal reached step 4, a later pending wait that asks for step 1 still reports 4 of
            // 7.
            int normalized = Math.Max(stepNumber, lastPublishedStep);
            lastPublishedStep = normalized;
            callback(new StartupProgress(normalized, TotalSteps, title, detail));
        }

        private StartupResult Failure(string summary, Exception exception)
        {
            // The timestamp is normalised to UTC. A Local or Unspecified value is converted with
            // ToUniversalTime, which treats Unspecified as local time.
            DateTime timestamp = clock.UtcNow;
            if (timestamp.Kind != DateTimeKind.Utc)
            {
                timestamp = timestamp.ToUniversalTime();
            }
            // Combines the last failure context, the exception and the full attempt log. The
            // result shows both where the run stopped and every call made before it.
            DiagnosticFailure failure = DiagnosticFailure.FromException(
                failureCode,
                failureStage,
                failureTarget,
                timestamp,
                exception,
                attempts);
            return StartupResult.Failed(summary, failure, attempts);
        }

        /// <summary>
        /// Each value goes through StartupInlineText.Require before being stored, and it is stored
        /// only if all three pass.
        /// </summary>
        private void SetFailureContext(string code, string stage, string target)
        {
            failureCode = StartupInlineText.Require(code, "code");
            failureStage = StartupInlineText.Require(stage, "stage");
            failureTarget = StartupInlineText.Require(target, "target");
        }

        /// <summary>
        /// Appends one token per failed check. For example, a stopped service with one of two USB
        /// devices protected gives "Startup protection verification failed: service-running
        /// usb-devices".
        /// </summary>
        private static string BuildVerificationFailure(
            StartupProtectionVerification verification)
        {
            StringBuilder builder = new StringBuilder(
                "Startup protection verification failed:");
            if (!verification.ServiceIdentityVerified) builder.Append(" service-identity");
            if (!verification.ServiceVersionCurrent) builder.Append(" service-version");
            if (!verification.AutomaticStart) builder.Append(" automatic-start");
            if (!verification.ServiceRunning) builder.Append(" service-running");
            if (!verification.CommunicationSucceeded) builder.Append(" communication");
            if (!verification.ProtectionPolicyReached) builder.Append(" protection-policy");
            if (verification.ProtectedUsbDevices != verification.DiscoveredUsbDevices)
            {
                builder.Append(" usb-devices");
            }
            return builder.ToString();
        }
    }
}
