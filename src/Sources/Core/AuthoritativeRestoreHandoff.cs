/*
 * Runs the second half of a full restore: once the parent process has exited, it deletes the
 * runtime and install roots named in a signed manifest and commits the outcome through a
 * completion report and a completion marker. Run handles a fresh handoff by inspecting, validating
 * and then claiming the manifest. RunRecovered resumes a claim kept as a .processing file. Both
 * hold an execution lease for the whole run and end in RunClaimed. RunClaimed keeps a per-path
 * journal so deletions resume where they stopped, and it treats the completed report as the commit
 * point, after which no failure is turned back into a partial restore. Exit codes are 0 for
 * success, 1 for failure after claiming, 2 for a rejected or mismatched claim, and 3 when the
 * execution gate is not acquired.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Security;
using System.Threading;

namespace UsbReadOnlyGuard;

/// <summary>
/// Thrown when writing the completed report failed and reading its status back also failed, so
/// nobody knows whether the report committed. RunClaimed turns it into a trace and exit code 1,
/// without writing a partial correction.
/// </summary>
internal sealed class RestoreReportCommitUnknownException : Exception
{
    internal RestoreReportCommitUnknownException(Exception innerException)
        : base(
            "The completed restore report commit is indeterminate.",
            innerException)
    {
    }
}

internal sealed class AuthoritativeRestoreHandoff
{
    internal const string ExecutionMutexName =
        @"Global\SelmeVan.UsbReadOnlyGuard.FullRestoreExecution.v1";

    /// <summary>
    /// Report ids are this prefix followed by exactly 32 lowercase hexadecimal digits; see
    /// IsReportId.
    /// </summary>
    private const string ReportPrefix = "TALRANO_TalveDex_USBRO_";

    private readonly IProtectionOperationGate executionGate;
    private readonly IRestoreHandoffManifestClaimer claims;
    private readonly IRestoreHelperProofVerifier helperProof;
    private readonly IRestoreHandoffPathGuard pathGuard;
    private readonly IIdentityBoundRestoreParentProcessWaiter parentWaiter;
    private readonly IRestoreParentReadyReader parentReady;
    private readonly IFullRestoreReportFinalizer reports;
    private readonly IRestoreCompletionAuthority completion;
    private readonly IRestoreHandoffJournalStore journals;
    private readonly IRestoreOwnedPathCleaner cleaner;
    private readonly IRestoreHandoffResultWriter results;
    private readonly IRestoreHandoffCleanupScheduler cleanup;
    private readonly IClock clock;

    internal AuthoritativeRestoreHandoff(
        IProtectionOperationGate executionGate,
        IRestoreHandoffManifestClaimer claims,
        IRestoreHelperProofVerifier helperProof,
        IRestoreHandoffPathGuard pathGuard,
        IIdentityBoundRestoreParentProcessWaiter parentWaiter,
        IRestoreParentReadyReader parentReady,
        IFullRestoreReportFinalizer reports,
        IRestoreCompletionAuthority completion,
        IRestoreHandoffJournalStore journals,
        IRestoreOwnedPathCleaner cleaner,
        IRestoreHandoffResultWriter results,
        IRestoreHandoffCleanupScheduler cleanup,
        IClock clock)
    {
        // Every collaborator is mandatory, and a single null rejects the whole composition before
        // any restore step can run.
        if (executionGate == null || claims == null || helperProof == null ||
            pathGuard == null || parentWaiter == null || parentReady == null ||
            reports == null || completion == null || journals == null ||
            cleaner == null || results == null || cleanup == null || clock == null)
        {
            throw new ArgumentNullException("A complete authoritative handoff is required.");
        }
        this.executionGate = executionGate;
        this.claims = claims;
        this.helperProof = helperProof;
        this.pathGuard = pathGuard;
        this.parentWaiter = parentWaiter;
        this.parentReady = parentReady;
        this.reports = reports;
        this.completion = completion;
        this.journals = journals;
        this.cleaner = cleaner;
        this.results = results;
        this.cleanup = cleanup;
        this.clock = clock;
    }

    /// <summary>
    /// Fresh handoff: take the lease, inspect the manifest in place, validate it, claim it by
    /// moving it, confirm the claim matches the inspection, then run the claimed restore. The lease
    /// is released in the finally block on every path.
    /// </summary>
    internal int Run(RestoreHandoffArguments arguments)
    {
        if (arguments == null)
        {
            throw new ArgumentNullException("arguments");
        }

        // A gate that is not acquired returns 3 without touching the manifest or writing any
        // result.
        IProtectionOperationLease execution = TryAcquireExecution();
        if (execution == null)
        {
            return 3;
        }

        try
        {
        // Nothing has been claimed yet, so a failure in Inspect or ValidateInitialPreclaim
        // propagates to the caller and no result document is written.
        RestoreHandoffPreclaim preliminary = claims.Inspect(arguments);
        ValidateInitialPreclaim(arguments, preliminary);

        RestoreHandoffClaim claim;
        try
        {
            // Claim moves the manifest to its .processing name. Any failure, including a second
            // claim of the same manifest, is recorded as ReplayRejected with no report id and
            // returns 2.
            claim = claims.Claim(arguments);
        }
        catch (Exception exception)
        {
            if (IsCritical(exception))
            {
                throw;
            }
            results.Write(Result(
                arguments.Token,
                null,
                RestoreHandoffResultOutcome.ReplayRejected,
                "TALRANO-FULL-RESTORE-REPLAY",
                exception,
                clock.UtcNow));
            return 2;
        }

        try
        {
            // The claimed file must be the inspected file with an identical manifest, and its
            // authority is checked again against the clock. A mismatch records Failed under the
            // preliminary report id and returns 2 before any deletion.
            RequireSameClaim(preliminary, claim);
            ValidateClaimAuthority(claim.Manifest, arguments, false);
        }
        catch (Exception exception)
        {
            if (IsCritical(exception))
            {
                throw;
            }
            results.Write(Result(
                arguments.Token,
                preliminary.Manifest.ReportId,
                RestoreHandoffResultOutcome.Failed,
                "TALRANO-FULL-RESTORE-HANDOFF",
                exception,
                clock.UtcNow));
            return 2;
        }

        // Authority was just validated, so RunClaimed does not repeat it. Passing
        // persistentRecovery false selects the ordinary parent-ready check.
        return RunClaimed(arguments, claim, false, true);
        }
        finally
        {
            ReleaseExecution(execution);
        }
    }

    /// <summary>
    /// Resumes a claim kept from an interrupted run. The claim path must end in .processing, and
    /// stripping that suffix rebuilds the signed manifest path; for example, a claim at
    /// X.json.processing yields arguments for X.json. The parent process id is taken from the
    /// manifest itself. Failures from Recover or from the path check propagate without writing a
    /// result.
    /// </summary>
    internal int RunRecovered(RestoreHandoffRecoveryCandidate candidate)
    {
        if (candidate == null)
        {
            throw new ArgumentNullException("candidate");
        }

        IProtectionOperationLease execution = TryAcquireExecution();
        if (execution == null)
        {
            return 3;
        }

        try
        {
            RestoreHandoffClaim claim = claims.Recover(candidate);
            if (string.IsNullOrWhiteSpace(claim.ProcessingPath) ||
                !claim.ProcessingPath.EndsWith(
                    ".processing", StringComparison.OrdinalIgnoreCase))
            {
                throw new SecurityException("The retained restore claim path is invalid.");
            }
            RestoreHandoffArguments arguments = new RestoreHandoffArguments(
                claim.Manifest.ParentProcessId,
                claim.ProcessingPath.Substring(
                    0, claim.ProcessingPath.Length - ".processing".Length));
            // Authority is validated inside RunClaimed, using the manifest's creation time, and
            // the persistent parent-ready receipt is required.
            return RunClaimed(arguments, claim, true, false);
        }
        finally
        {
            ReleaseExecution(execution);
        }
    }

    /// <summary>
    /// Drives a claimed handoff to a committed state. target and operation record the step in
    /// progress, so a partial-correction report names the step that failed. Once
    /// reportCommitUnknown is set, the completed report may already be durable; from then on any
    /// failure is only traced and returns 1, instead of preserving a partial marker.
    /// </summary>
    private int RunClaimed(
        RestoreHandoffArguments arguments,
        RestoreHandoffClaim claim,
        bool persistentRecovery,
        bool claimAuthorityValidated)
    {
        RestoreHandoffManifest manifest = claim.Manifest;
        string target = "owned-files-handoff";
        string operation = "TALRANO-FULL-RESTORE-HANDOFF";
        if (!claimAuthorityValidated)
        {
            ValidateClaimAuthority(manifest, arguments, persistentRecovery);
        }
        bool reportCommitUnknown = false;

        try
        {
            // The wait is bound to the parent's id and its recorded start time. If the parent has
            // not exited within RestoreHandoff.ParentExitTimeout, the TimeoutException goes down
            // the failure path.
            if (!parentWaiter.WaitForExit(
                manifest.ParentProcessId,
                manifest.ParentProcessStartedUtc,
                RestoreHandoff.ParentExitTimeout))
            {
                throw new TimeoutException("The full restore parent did not exit.");
            }
            // Recovered runs require the persistent form of the parent-ready receipt; fresh runs
            // use the ordinary one.
            if (persistentRecovery)
            {
                parentReady.RequirePersistent(
                    manifest.Token,
                    manifest.ReportId,
                    manifest.ParentProcessId,
                    manifest.ParentProcessStartedUtc);
            }
            else
            {
                parentReady.Require(
                    manifest.Token,
                    manifest.ReportId,
                    manifest.ParentProcessId,
                    manifest.ParentProcessStartedUtc);
            }

            // Both the report status and the marker status are read before acting, and together
            // they choose the path. Marker Completed means an earlier run finished. Marker Partial
            // with report Completed means a crash between the report commit and the promotion.
            // Marker Partial with any other report status means deletions remain.
            FullRestoreCompletionStatus reportStatus =
                reports.RequireRecoverableStatus(manifest.ReportId);
            FullRestoreCompletionStatus markerStatus =
                completion.RequireOwnedStatus(manifest.ReportId);
            if (markerStatus == FullRestoreCompletionStatus.Completed)
            {
                if (reportStatus != FullRestoreCompletionStatus.Completed)
                {
                    throw new SecurityException(
                        "The completed restore marker and report disagree.");
                }
                // The flag is set first, so an incomplete journal here is traced and returns 1
                // rather than rewriting a finished restore as partial. This path returns 0 without
                // promoting the marker or scheduling cleanup.
                reportCommitUnknown = true;
                RequireCompletedJournal(manifest, journals.LoadExisting(manifest));
                return 0;
            }
            // Any marker status other than Completed or Partial is rejected.
            if (markerStatus != FullRestoreCompletionStatus.Partial)
            {
                throw new SecurityException(
                    "A matching partial restore marker is required.");
            }
            if (reportStatus == FullRestoreCompletionStatus.Completed)
            {
                // A crash after the completed atomic commit but before promotion
                // is resolved idempotently from that durable report.
                reportCommitUnknown = true;
                RequireCompletedJournal(manifest, journals.LoadExisting(manifest));
                PromoteOrConfirmCompleted(manifest.ReportId);
                SchedulePostCommitCleanup(manifest);
                return 0;
            }

            // The journal records each deleted root, and paths already marked are skipped, so a
            // rerun resumes after the last recorded deletion. MarkCompleted's return value
            // replaces the local journal so that later IsCompleted checks see it.
            RestoreHandoffJournal journal = journals.LoadOrCreate(manifest);
            foreach (string ownedPath in manifest.OwnedPaths)
            {
                if (!journals.IsCompleted(journal, ownedPath))
                {
                    // target and operation are set before the delete, so a failure is reported
                    // against this root.
                    target = RestoreRootTarget(ownedPath);
                    operation = "TALRANO-FULL-RESTORE-DELETE";
                    // The marker is required to be Partial again before every removal, so a marker
                    // that has changed stops deletion before the next root.
                    completion.RequirePartial(manifest.ReportId);
                    cleaner.DeleteOwnedPath(ownedPath);
                    journal = journals.MarkCompleted(journal, ownedPath, clock.UtcNow);
                }
            }

            // Reset so that failures in the result write or report write are not attributed to the
            // last deleted root.
            target = "owned-files-handoff";
            operation = "TALRANO-FULL-RESTORE-HANDOFF";
            // The Prepared result is written before the completed report. If this write fails, the
            // failure path still preserves the partial marker.
            results.Write(Result(
                manifest.Token,
                manifest.ReportId,
                RestoreHandoffResultOutcome.Prepared,
                null,
                null,
                clock.UtcNow));

            // If the write throws but the report reads back as Completed, the restore counts as
            // committed. If the read-back also fails, the commit is unknown and the matching catch
            // returns 1.
            WriteOrConfirmCompletedReport(manifest.ReportId);
            // The completed atomic action is the restore's observable commit.
            // Marker promotion and cleanup must not turn it into a failure.
            reportCommitUnknown = true;
            // A failed promotion is accepted when the marker reads back Completed. Otherwise the
            // error is only traced with exit 1, because the flag is already set.
            PromoteOrConfirmCompleted(manifest.ReportId);
            // Scheduling failures are only traced, so this step cannot change the result.
            SchedulePostCommitCleanup(manifest);
            return 0;
        }
        catch (RestoreReportCommitUnknownException exception)
        {
            Trace.TraceError(DiagnosticReportSanitizer.Sanitize(exception.ToString()));
            return 1;
        }
        catch (Exception failure)
        {
            // Out-of-memory, stack overflow and thread abort are not handled here and pass up
            // unchanged.
            if (IsCritical(failure))
            {
                throw;
            }
            if (reportCommitUnknown)
            {
                Trace.TraceError(DiagnosticReportSanitizer.Sanitize(failure.ToString()));
                return 1;
            }

            // Collects the original failure plus any failure from the recovery steps below;
            // CombineFailures keeps a lone failure unwrapped.
            List<Exception> cleanupFailures = new List<Exception>();
            cleanupFailures.Add(failure);
            // Partial even before the first removal: a later crash must leave
            // service recovery in charge.
            bool partialPreserved = false;
            try
            {
                completion.PreservePartial(manifest.ReportId);
                partialPreserved = true;
            }
            catch (Exception preservationFailure)
            {
                if (IsCritical(preservationFailure))
                {
                    throw;
                }
                cleanupFailures.Add(preservationFailure);
            }
            // The correction report is written only after the marker is confirmed Partial. It
            // receives the step label and the failures collected so far.
            if (partialPreserved)
            {
                try
                {
                    reports.WritePartialCorrection(
                        manifest.ReportId,
                        operation,
                        target,
                        CombineFailures(cleanupFailures),
                        clock.UtcNow);
                }
                catch (Exception reportFailure)
                {
                    if (IsCritical(reportFailure))
                    {
                        throw;
                    }
                    cleanupFailures.Add(reportFailure);
                }
            }
            // Example: the original failure alone is recorded as itself. The original failure plus
            // a failed correction report is recorded as an AggregateException of both.
            Exception failureToRecord = CombineFailures(cleanupFailures);

            // If writing the Failed result also fails, no result document holds the failures, so
            // all collected failures are thrown together.
            try
            {
                results.Write(Result(
                    manifest.Token,
                    manifest.ReportId,
                    RestoreHandoffResultOutcome.Failed,
                    "TALRANO-FULL-RESTORE-HANDOFF",
                    failureToRecord,
                    clock.UtcNow));
            }
            catch (Exception resultException)
            {
                if (IsCritical(resultException))
                {
                    throw;
                }
                cleanupFailures.Add(resultException);
                throw new AggregateException(cleanupFailures);
            }
            return 1;
        }
    }

    /// <summary>
    /// Used on the already-committed paths: every owned path must be marked in the journal,
    /// otherwise the completion is rejected. An empty OwnedPaths list would pass, but
    /// ValidateProtocolManifest requires two entries.
    /// </summary>
    private void RequireCompletedJournal(
        RestoreHandoffManifest manifest,
        RestoreHandoffJournal journal)
    {
        foreach (string path in manifest.OwnedPaths)
        {
            if (!journals.IsCompleted(journal, path))
            {
                throw new SecurityException(
                    "The completed restore journal is incomplete.");
            }
        }
    }

    /// <summary>
    /// Writes the completed report. On failure it reads the status back. Completed means the
    /// replacement committed and the method returns normally. Any other status rethrows the write
    /// failure, so the caller preserves the partial marker. A failed read-back becomes
    /// RestoreReportCommitUnknownException carrying both errors.
    /// </summary>
    private void WriteOrConfirmCompletedReport(string reportId)
    {
        try
        {
            reports.WriteCompleted(reportId, clock.UtcNow);
        }
        catch (Exception failure)
        {
            if (IsCritical(failure))
            {
                throw;
            }

            try
            {
                if (reports.RequireRecoverableStatus(reportId) ==
                    FullRestoreCompletionStatus.Completed)
                {
                    // The atomic report replacement committed; finish the marker
                    // and replay cleanup using its verified final state.
                    return;
                }
            }
            catch (Exception confirmationFailure)
            {
                if (IsCritical(confirmationFailure))
                {
                    throw;
                }
                throw new RestoreReportCommitUnknownException(
                    new AggregateException(
                        failure,
                        confirmationFailure));
            }
            throw;
        }
    }

    /// <summary>
    /// Preflight before the manifest is moved. The inspected path must equal the requested signed
    /// path, ignoring case. The manifest must carry valid authority, the report must be a clean
    /// partial, and the marker must be Partial. A fresh run therefore cannot start on a restore
    /// whose marker is already Completed.
    /// </summary>
    private void ValidateInitialPreclaim(
        RestoreHandoffArguments arguments,
        RestoreHandoffPreclaim preclaim)
    {
        if (preclaim == null ||
            preclaim.Manifest == null ||
            !string.Equals(
                preclaim.ManifestPath,
                arguments.SignedManifestPath,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new SecurityException("The restore preclaim is invalid.");
        }
        ValidateClaimAuthority(preclaim.Manifest, arguments, false);
        reports.RequireCleanPartial(preclaim.Manifest.ReportId);
        if (completion.RequireOwnedStatus(preclaim.Manifest.ReportId) !=
            FullRestoreCompletionStatus.Partial)
        {
            throw new SecurityException(
                "A matching partial restore marker is required.");
        }
    }

    /// <summary>
    /// Checks the protocol fields first, then the helper proof, then each owned path through the
    /// path guard. Recovery passes the manifest's own CreatedUtc as the current time, so the
    /// time-dependent checks in ValidateManifest see the creation instant. Fresh runs use the
    /// clock.
    /// </summary>
    private void ValidateClaimAuthority(
        RestoreHandoffManifest manifest,
        RestoreHandoffArguments arguments,
        bool persistentRecovery)
    {
        ValidateProtocolManifest(
            manifest, arguments, persistentRecovery ? manifest.CreatedUtc : clock.UtcNow);
        helperProof.Verify(manifest);
        foreach (string ownedPath in manifest.OwnedPaths)
        {
            pathGuard.Validate(ownedPath);
        }
    }

    /// <summary>
    /// Ties the claim to the preflight: the moved file's identity must equal the inspected file's
    /// identity, and every manifest field must match.
    /// </summary>
    private static void RequireSameClaim(
        RestoreHandoffPreclaim preclaim,
        RestoreHandoffClaim claim)
    {
        if (claim == null || claim.Manifest == null ||
            !claim.ProcessingIdentity.Equals(preclaim.ManifestIdentity) ||
            !SameManifest(preclaim.Manifest, claim.Manifest))
        {
            throw new SecurityException("The claimed restore manifest changed after preflight.");
        }
    }

    /// <summary>
    /// Field-by-field equality. Paths and directories compare ignoring case. Tokens, report ids,
    /// hashes, versions and file identities compare ordinally. Owned paths must match in the same
    /// order, so [A, B] against [B, A] returns false even though both lists hold the same roots.
    /// </summary>
    private static bool SameManifest(
        RestoreHandoffManifest left,
        RestoreHandoffManifest right)
    {
        if (left == null || right == null ||
            left.SchemaVersion != right.SchemaVersion ||
            left.ParentProcessId != right.ParentProcessId ||
            left.ParentProcessStartedUtc != right.ParentProcessStartedUtc ||
            left.CreatedUtc != right.CreatedUtc ||
            left.HelperLength != right.HelperLength ||
            !string.Equals(left.Token, right.Token, StringComparison.Ordinal) ||
            !string.Equals(left.ReportId, right.ReportId, StringComparison.Ordinal) ||
            !string.Equals(left.HelperPath, right.HelperPath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(left.HelperSha256, right.HelperSha256, StringComparison.Ordinal) ||
            !string.Equals(
                left.HelperProductVersion, right.HelperProductVersion,
                StringComparison.Ordinal) ||
            !string.Equals(
                left.HelperVolumeIdentity, right.HelperVolumeIdentity,
                StringComparison.Ordinal) ||
            !string.Equals(
                left.HelperFileIdentity, right.HelperFileIdentity,
                StringComparison.Ordinal) ||
            !string.Equals(
                left.TokenDirectory, right.TokenDirectory,
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                left.TokenDirectoryVolumeIdentity,
                right.TokenDirectoryVolumeIdentity,
                StringComparison.Ordinal) ||
            !string.Equals(
                left.TokenDirectoryFileIdentity,
                right.TokenDirectoryFileIdentity,
                StringComparison.Ordinal) ||
            left.OwnedPaths == null || right.OwnedPaths == null ||
            left.OwnedPaths.Count != right.OwnedPaths.Count)
        {
            return false;
        }

        for (int i = 0; i < left.OwnedPaths.Count; i++)
        {
            if (!string.Equals(
                    left.OwnedPaths[i], right.OwnedPaths[i],
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Promotes the marker. If promotion throws but the marker already reads Completed, the call
    /// succeeds, which lets a repeated run finish. A failed read-back throws both errors
    /// aggregated; any other status rethrows the promotion error.
    /// </summary>
    private void PromoteOrConfirmCompleted(string reportId)
    {
        try
        {
            completion.PromotePartialToCompleted(reportId, clock.UtcNow);
        }
        catch (Exception failure)
        {
            if (IsCritical(failure))
            {
                throw;
            }
            try
            {
                if (completion.RequireOwnedStatus(reportId) ==
                    FullRestoreCompletionStatus.Completed)
                {
                    return;
                }
            }
            catch (Exception confirmationFailure)
            {
                if (IsCritical(confirmationFailure))
                {
                    throw;
                }
                throw new AggregateException(failure, confirmationFailure);
            }
            throw;
        }
    }

    /// <summary>
    /// Cleanup is scheduled only after commit, so its non-critical failures are traced and
    /// swallowed.
    /// </summary>
    private void SchedulePostCommitCleanup(RestoreHandoffManifest manifest)
    {
        try
        {
            cleanup.Schedule(manifest);
        }
        catch (Exception failure)
        {
            if (IsCritical(failure))
            {
                throw;
            }
            Trace.TraceError(
                DiagnosticReportSanitizer.Sanitize(failure.ToString()));
        }
    }

    private static Exception CombineFailures(IList<Exception> failures)
    {
        return failures.Count == 1
            ? failures[0]
            : new AggregateException(failures);
    }

    /// <summary>
    /// Maps an owned path to the short label used in correction reports. Only the runtime root and
    /// the install root are accepted, ignoring case; anything else throws.
    /// </summary>
    internal static string RestoreRootTarget(string path)
    {
        if (string.Equals(path, ProductIdentity.RuntimeRoot, StringComparison.OrdinalIgnoreCase))
        {
            return "runtime-root";
        }
        if (string.Equals(path, ProductIdentity.InstallRoot, StringComparison.OrdinalIgnoreCase))
        {
            return "install-root";
        }
        throw new SecurityException("The restore root target is invalid.");
    }

    /// <summary>
    /// Returns the lease only when it was actually acquired. A null or unacquired lease yields
    /// null, which the callers turn into exit 3.
    /// </summary>
    private IProtectionOperationLease TryAcquireExecution()
    {
        IProtectionOperationLease lease = executionGate.TryAcquire();
        return lease != null && lease.Acquired ? lease : null;
    }

    /// <summary>
    /// Releasing the lease is the last step of a run, so disposal errors are traced and swallowed
    /// rather than replacing the run's result. A failing trace is swallowed as well.
    /// </summary>
    private static void ReleaseExecution(IProtectionOperationLease lease)
    {
        if (lease == null)
        {
            return;
        }
        try
        {
            lease.Dispose();
        }
        catch (Exception exception)
        {
            try
            {
                Trace.TraceError(
                    DiagnosticReportSanitizer.Sanitize(exception.ToString()));
            }
            catch (Exception)
            {
                // No cleanup or teardown work follows this terminal release.
            }
        }
    }

    /// <summary>
    /// On top of RestoreHandoff.ValidateManifest, it requires all of the following: the command's
    /// token, a well-formed report id, and exactly two owned paths that include both the runtime
    /// and install roots. It also requires a valid helper hash, a positive helper length, the fixed
    /// helper product version, and non-blank helper and token-directory identities. Finally, the
    /// parent start time must be UTC with positive ticks. Any miss throws SecurityException.
    /// </summary>
    internal static void ValidateProtocolManifest(
        RestoreHandoffManifest manifest,
        RestoreHandoffArguments arguments,
        DateTime utcNow)
    {
        RestoreHandoff.ValidateManifest(manifest, arguments.ParentProcessId, utcNow);
        if (!string.Equals(manifest.Token, arguments.Token, StringComparison.Ordinal) ||
            !IsReportId(manifest.ReportId) ||
            manifest.OwnedPaths.Count != 2 ||
            !ContainsExact(manifest.OwnedPaths, ProductIdentity.RuntimeRoot) ||
            !ContainsExact(manifest.OwnedPaths, ProductIdentity.InstallRoot) ||
            string.IsNullOrWhiteSpace(manifest.HelperPath) ||
            !RestoreHandoffToken.IsValid(manifest.HelperSha256) ||
            manifest.HelperLength <= 0 ||
            !string.Equals(
                manifest.HelperProductVersion,
                "0.9.29.0",
                StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(manifest.HelperVolumeIdentity) ||
            string.IsNullOrWhiteSpace(manifest.HelperFileIdentity) ||
            string.IsNullOrWhiteSpace(manifest.TokenDirectory) ||
            string.IsNullOrWhiteSpace(manifest.TokenDirectoryVolumeIdentity) ||
            string.IsNullOrWhiteSpace(manifest.TokenDirectoryFileIdentity) ||
            manifest.ParentProcessStartedUtc.Kind != DateTimeKind.Utc ||
            manifest.ParentProcessStartedUtc.Ticks <= 0)
        {
            throw new SecurityException("The authoritative restore manifest is invalid.");
        }
    }

    private static bool ContainsExact(IList<string> values, string expected)
    {
        foreach (string value in values)
        {
            if (string.Equals(value, expected, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Accepts only the prefix followed by exactly 32 characters from 0-9 and a-f. For example, 32
    /// lowercase hex digits after the prefix pass; an uppercase A in any of those positions fails,
    /// and so do 31 digits.
    /// </summary>
    internal static bool IsReportId(string value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            !value.StartsWith(ReportPrefix, StringComparison.Ordinal) ||
            value.Length != ReportPrefix.Length + 32)
        {
            return false;
        }
        for (int i = ReportPrefix.Length; i < value.Length; i++)
        {
            char ch = value[i];
            if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'f'))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Builds a schema-1 result record. The exception type and sanitized detail are filled only
    /// when an exception is given. NativeErrorCode is set only when the exception itself is a
    /// Win32Exception, so one wrapped in an AggregateException yields null.
    /// </summary>
    private static RestoreHandoffResult Result(
        string token,
        string reportId,
        RestoreHandoffResultOutcome outcome,
        string errorCode,
        Exception exception,
        DateTime utcNow)
    {
        Win32Exception win32 = exception as Win32Exception;
        return new RestoreHandoffResult
        {
            SchemaVersion = 1,
            Token = token,
            ReportId = reportId,
            CompletedUtc = utcNow,
            Outcome = outcome,
            ErrorCode = errorCode,
            ExceptionType = exception == null
                ? null
                : exception.GetType().FullName,
            NativeErrorCode = win32 == null ? (int?)null : win32.NativeErrorCode,
            TechnicalDetail = exception == null
                ? null
                : DiagnosticReportSanitizer.Sanitize(exception.ToString())
        };
    }

    /// <summary>
    /// Exceptions treated as unrecoverable: catch blocks that call this rethrow them instead of
    /// recording them as handoff failures.
    /// </summary>
    private static bool IsCritical(Exception exception)
    {
        return exception is OutOfMemoryException ||
               exception is StackOverflowException ||
               exception is ThreadAbortException;
    }
}
