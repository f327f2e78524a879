/*
 * Plain result types for a full restore: a progress message tagged with its stage, an issue that
 * pairs an error code with a target and an exception, one outcome per service, and a mutable
 * result. The result collects issues, service outcomes, deleted and deferred targets, and audit
 * shutdown flags. Only the issue and service-result constructors check their input. The result is
 * filled in by its caller through setters and through the lists its constructor creates.
 */
using System;
using System.Collections.Generic;

namespace UsbReadOnlyGuard
{
internal sealed class FullRestoreProgress
{
    internal FullRestoreProgress(FullRestoreStage stage, string message)
    {
        Stage = stage;
        // A blank or null message is replaced by fixed waiting text, so Message is never empty.
        Message = string.IsNullOrWhiteSpace(message)
            ? "正在执行完全恢复，请稍候。"
            : message;
    }

    internal FullRestoreStage Stage { get; private set; }
    internal string Message { get; private set; }
}

internal sealed class FullRestoreIssue
{
    internal FullRestoreIssue(
        string errorCode,
        string target,
        Exception failure)
    {
        // Only the error code is required; target and failure may be null.
        if (string.IsNullOrWhiteSpace(errorCode))
        {
            throw new ArgumentException(
                "A full restore error code is required.",
                "errorCode");
        }

        ErrorCode = errorCode;
        Target = target;
        Failure = failure;
    }

    internal string ErrorCode { get; private set; }
    internal string Target { get; private set; }
    internal Exception Failure { get; private set; }
}

internal sealed class FullRestoreServiceResult
{
    internal FullRestoreServiceResult(
        string serviceName,
        FullRestoreServiceDisposition disposition,
        string technicalReason)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            throw new ArgumentException(
                "A service name is required.",
                "serviceName");
        }
        // Enum.IsDefined also rejects integers cast to the enum that match no declared member.
        if (!Enum.IsDefined(
            typeof(FullRestoreServiceDisposition),
            disposition))
        {
            throw new ArgumentOutOfRangeException("disposition");
        }

        ServiceName = serviceName;
        Disposition = disposition;
        TechnicalReason = technicalReason;
    }

    internal string ServiceName { get; private set; }
    internal FullRestoreServiceDisposition Disposition { get; private set; }
    internal string TechnicalReason { get; private set; }
}

internal sealed class FullRestoreResult
{
    /// <summary>
    /// All four lists start empty and have private setters, so callers can add to them but not
    /// replace them. The audit policy outcome starts as NoChange and every flag starts false.
    /// </summary>
    internal FullRestoreResult()
    {
        Issues = new List<FullRestoreIssue>();
        Services = new List<FullRestoreServiceResult>();
        DeletedTargets = new List<string>();
        DeferredTargets = new List<string>();
        AuditPolicyOutcome = RestoreOutcome.NoChange;
    }

    internal bool Completed { get; set; }
    internal bool Partial { get; set; }
    internal FullRestoreStage LastStage { get; set; }
    internal RestoreOutcome AuditPolicyOutcome { get; set; }
    internal bool AuditAttempted { get; set; }
    internal bool AuditNewCollectionStopped { get; set; }
    internal bool AuditQueueDrained { get; set; }
    internal bool AuditFinalSegmentClosed { get; set; }
    internal bool AuditBookmarkSaved { get; set; }
    internal bool AuditSubscriptionStopped { get; set; }
    internal bool AuditLocalSessionWasRunning { get; set; }
    internal string AuditLogDirectory { get; set; }
    internal bool HandoffPrepared { get; set; }
    internal IList<FullRestoreIssue> Issues { get; private set; }
    internal IList<FullRestoreServiceResult> Services { get; private set; }
    internal IList<string> DeletedTargets { get; private set; }
    internal IList<string> DeferredTargets { get; private set; }
}
}
