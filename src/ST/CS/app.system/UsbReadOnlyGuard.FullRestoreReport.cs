/*
 * Mutable summary of a finished full restore, filled in through setters. It holds the report id,
 * UTC completion time, status, audit shutdown flags and directory, and handoff flags, plus lists
 * of issues, service outcomes and deleted, preserved and deferred targets. Compared with
 * FullRestoreResult, it adds the report id, completion time, status, HandoffStarted and
 * PreservedTargets.
 */
using System;
using System.Collections.Generic;

namespace UsbReadOnlyGuard
{
internal sealed class FullRestoreReport
{
    /// <summary>
    /// The lists start empty and cannot be replaced. AuditPolicyOutcome keeps the enum's zero
    /// default, whereas FullRestoreResult sets NoChange.
    /// </summary>
    internal FullRestoreReport()
    {
        Issues = new List<FullRestoreIssue>();
        Services = new List<FullRestoreServiceResult>();
        DeletedTargets = new List<string>();
        PreservedTargets = new List<string>();
        DeferredTargets = new List<string>();
    }

    internal string ReportId { get; set; }
    internal DateTime CompletedUtc { get; set; }
    internal FullRestoreCompletionStatus Status { get; set; }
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
    internal bool HandoffStarted { get; set; }
    internal IList<FullRestoreIssue> Issues { get; private set; }
    internal IList<FullRestoreServiceResult> Services { get; private set; }
    internal IList<string> DeletedTargets { get; private set; }
    internal IList<string> PreservedTargets { get; private set; }
    internal IList<string> DeferredTargets { get; private set; }
}
}
