/*
 * Records the outcome of a full restore as a validated JSON state file per report id, and deletes
 * the product's runtime and install roots by walking them through open handles. The report writer
 * turns a FullRestoreReport into an ordered list of steps. It later reloads that list to confirm a
 * clean partial or completed record, and either promotes a clean partial to completed or appends a
 * failed correction step. Every load and save goes through a per-id SecureAtomicStateFile built
 * from the shared root, committer, mutex timeout and the Validate check. The cleaner accepts only
 * the two configured roots, checks every enumerated entry before deleting any, and removes files
 * before subdirectories and each directory after its contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Writes, reloads and advances full restore reports. A report starts as written by Write and
    /// can then be either promoted once by WriteCompleted or marked failed by
    /// WritePartialCorrection. Every read path re-checks the whole step set before trusting it.
    /// </summary>
    internal sealed class AtomicFullRestoreReportWriter : IFullRestoreReportWriter, IFullRestoreReportFinalizer
    {
        /// <summary>
        /// Passed to every state file as its temporary-file prefix, so each report's in-progress
        /// writes share one recognisable name pattern under the reports root.
        /// </summary>
        private const string TemporaryFilePrefix = "full-restore-report.";
        /// <summary>
        /// The root is stored as a full path so that each StateFile built later resolves against
        /// the same absolute directory, whatever the current directory is at that time. A blank
        /// root or a null committer fails here rather than on the first save.
        /// </summary>
        internal AtomicFullRestoreReportWriter(string reportsRoot, bool secureDirectory, IAtomicStateCommitter committer, TimeSpan mutexTimeout)
        {
            if (string.IsNullOrWhiteSpace(reportsRoot)) throw new ArgumentException("Reports root is required.", "reportsRoot");
            if (committer == null) throw new ArgumentNullException("committer");
            this.reportsRoot = Path.GetFullPath(reportsRoot);
            this.secureDirectory = secureDirectory;
            this.committer = committer;
            this.mutexTimeout = mutexTimeout;
        }
        /// <summary>
        /// Saves the converted document as written, without the 17-step closure check. That check
        /// runs only later, when the report is reloaded through RequireCleanPartial,
        /// RequireRecoverableStatus or WriteCompleted.
        /// </summary>
        public void Write(FullRestoreReport report)
        {
            var document = Convert(report);
            StateFile(report.ReportId).Save(document);
        }
        /// <summary>
        /// Throws unless the stored report is Partial, has no Failed or Conflict step, and has the
        /// full deferred parent action set.
        /// </summary>
        public void RequireCleanPartial(string reportId)
        {
            RequireCleanPartialDocument(Load(reportId), reportId);
        }
        /// <summary>
        /// Lets a caller resuming after an interruption learn which of the two accepted states the
        /// report is in. Both branches fully re-validate the steps. Any other Result, including a
        /// Partial report carrying a failure, throws a SecurityException instead of returning a
        /// value.
        /// </summary>
        public FullRestoreCompletionStatus RequireRecoverableStatus(string reportId)
        {
            var document = Load(reportId);
            if (string.Equals(document.Result, FullRestoreCompletionStatus.Partial.ToString(), StringComparison.Ordinal))
            {
                RequireCleanPartialDocument(document, reportId);
                return FullRestoreCompletionStatus.Partial;
            }
            if (string.Equals(document.Result, FullRestoreCompletionStatus.Completed.ToString(), StringComparison.Ordinal))
            {
                RequireCompletedDocument(document, reportId);
                return FullRestoreCompletionStatus.Completed;
            }
            throw new SecurityException("The full restore report status is invalid.");
        }
        /// <summary>
        /// Promotes a clean partial report to Completed. The promotion is idempotent: if the stored
        /// report is already Completed and consistent, nothing is saved again.
        /// </summary>
        public void WriteCompleted(string reportId, DateTime completedUtc)
        {
            RequireUtc(completedUtc);
            var document = Load(reportId);
            if (string.Equals(document.Result, FullRestoreCompletionStatus.Completed.ToString(), StringComparison.Ordinal))
            {
                RequireCompletedDocument(document, reportId);
                return;
            }
            // Checking the whole document first means the seven transitions below run only when
            // every one of those actions is still Deferred. Otherwise TransitionAction would throw
            // partway through, after some in-memory steps had already changed.
            RequireCleanPartialDocument(document, reportId);
            // Each transition needs exactly one step for the target, in the expected outcome, with
            // no error data. It then sets the new outcome and its matching description, so the
            // document saved below passes RequireCompletedDocument on the next load.
            TransitionAction(document, LaunchAction, "Deferred", "Launched");
            TransitionAction(document, ClaimAction, "Deferred", "Claimed");
            TransitionAction(document, "runtime-root", "Deferred", "Deleted");
            TransitionAction(document, "install-root", "Deferred", "Deleted");
            TransitionAction(document, CleanupAction, "Deferred", "Prepared");
            TransitionAction(document, ResultAction, "Deferred", "Prepared");
            TransitionAction(document, CompletionAction, "Deferred", "Ready");
            document.Result = FullRestoreCompletionStatus.Completed.ToString();
            document.CompletedUtc = completedUtc;
            // RequireCompletedDocument rejects a completed report without this flag, so it must be
            // set together with the Completed result.
            document.HandoffStarted = true;
            StateFile(reportId).Save(document);
        }
        /// <summary>
        /// Only two error/target pairs are accepted: the delete code with runtime-root or
        /// install-root, and the handoff code with owned-files-handoff. After this, the report
        /// holds a Failed step, so RequireCleanPartial and RequireRecoverableStatus throw for it
        /// from then on.
        /// </summary>
        public void WritePartialCorrection(string reportId, string errorCode, string target, Exception failure, DateTime completedUtc)
        {
            RequireUtc(completedUtc);
            bool commandDeletion = string.Equals(errorCode, "TALRANO-FULL-RESTORE-DELETE", StringComparison.Ordinal) && (string.Equals(target, "runtime-root", StringComparison.Ordinal) || string.Equals(target, "install-root", StringComparison.Ordinal));
            bool handoff = string.Equals(errorCode, "TALRANO-FULL-RESTORE-HANDOFF", StringComparison.Ordinal) && string.Equals(target, "owned-files-handoff", StringComparison.Ordinal);
            if (!commandDeletion && !handoff) throw new ArgumentException("A known restore correction is required.", "errorCode");
            var document = Load(reportId);
            document.Result = FullRestoreCompletionStatus.Partial.ToString();
            document.CompletedUtc = completedUtc;
            document.Steps.Add(Step(target, "Failed", new FullRestoreIssue(errorCode, target, failure)));
            StateFile(reportId).Save(document);
        }

        /// <summary>
        /// A missing file and a null document both surface as the same SecurityException, so
        /// callers cannot mistake an absent report for an empty one.
        /// </summary>
        private FullRestoreReportDocument Load(string reportId)
        {
            FullRestoreReportDocument document;
            if (!StateFile(reportId).TryLoad(out document) || document == null) throw new SecurityException("The full restore report is missing.");
            return document;
        }
        /// <summary>
        /// A new state file object is built on each call; the only shared state is the fields
        /// passed into it. The id must be the fixed prefix followed by exactly 32 characters.
        /// </summary>
        private SecureAtomicStateFile<FullRestoreReportDocument> StateFile(string reportId)
        {
            if (string.IsNullOrWhiteSpace(reportId) || !reportId.StartsWith("TALRANO_TalveDex_USBRO_", StringComparison.Ordinal) || reportId.Length != "TALRANO_TalveDex_USBRO_".Length + 32) throw new SecurityException("The full restore report identity is invalid.");
            var suffix = reportId.Substring("TALRANO_TalveDex_USBRO_".Length);
            foreach (var c in suffix)
            {
                // The suffix must be lowercase hexadecimal. For example, '7' and 'c' pass, while
                // 'C' and 'g' fail both ranges and throw. A 32-character suffix such as
                // "0123456789abcdef0123456789abcdef" is therefore accepted.
                if (c < '0' || c > '9') if (c < 'a' || c > 'f') throw new SecurityException("The full restore report identity is invalid.");
            }
            // The file name embeds only the checked suffix, so the id cannot add path separators.
            // Validate is handed in as the document check the state file applies.
            return new SecureAtomicStateFile<FullRestoreReportDocument>(reportsRoot, "full-restore-report-" + suffix + ".json", TemporaryFilePrefix, secureDirectory, new JsonFullRestoreReportSerializer(), committer, delegate(FullRestoreReportDocument document) { return Validate(document); }, mutexTimeout);
        }
        /// <summary>
        /// A clean partial has matching id and Partial result, with no failure or conflict step
        /// anywhere. Its parent stages must also be in their deferred form, which requires the
        /// launch step to still be Deferred.
        /// </summary>
        private static void RequireCleanPartialDocument(FullRestoreReportDocument document, string reportId)
        {
            if (document == null || !string.Equals(document.ReportId, reportId, StringComparison.Ordinal) || !string.Equals(document.Result, FullRestoreCompletionStatus.Partial.ToString(), StringComparison.Ordinal)) throw new SecurityException("A clean partial full restore report is required.");
            foreach (var step in document.Steps)
            {
                if (string.Equals(step.Outcome, "Failed", StringComparison.Ordinal) || string.Equals(step.Outcome, "Conflict", StringComparison.Ordinal)) throw new SecurityException("The partial full restore report contains a failure.");
            }
            RequireClosedParentStages(document, false);
        }
        private static void RequireCompletedDocument(FullRestoreReportDocument document, string reportId)
        {
            // Besides the id and result, the completion time must be UTC with positive ticks and
            // the handoff must be marked started. No step may remain Deferred, Failed or Conflict.
            if (document == null || !string.Equals(document.ReportId, reportId, StringComparison.Ordinal) || !string.Equals(document.Result, FullRestoreCompletionStatus.Completed.ToString(), StringComparison.Ordinal) || document.CompletedUtc.Kind != DateTimeKind.Utc || document.CompletedUtc.Ticks <= 0 || !document.HandoffStarted) throw new SecurityException("A completed full restore report is required.");
            foreach (var step in document.Steps)
            {
                if (string.Equals(step.Outcome, "Deferred", StringComparison.Ordinal) || string.Equals(step.Outcome, "Failed", StringComparison.Ordinal) || string.Equals(step.Outcome, "Conflict", StringComparison.Ordinal)) throw new SecurityException("The completed full restore report is inconsistent.");
            }
            RequireClosedParentStages(document, true);
        }
        /// <summary>
        /// The step list is closed by counting. There must be exactly 17 steps, and the calls below
        /// require one step for each of 17 targets. When the two service names differ from each
        /// other and from the fixed targets, no extra or duplicated step can be present. The
        /// completed flag picks which outcome each handoff and root action must have.
        /// </summary>
        private static void RequireClosedParentStages(FullRestoreReportDocument document, bool completed)
        {
            if (document.Steps == null || document.Steps.Count != 17) throw new SecurityException("The full restore parent action set is not closed.");
            RequireSuccessfulAudit(document);
            RequireAction(document, ManifestAction, "Prepared");
            RequireAction(document, LaunchAction, completed ? "Launched" : "Deferred");
            RequireAction(document, ClaimAction, completed ? "Claimed" : "Deferred");
            RequireAction(document, "runtime-root", completed ? "Deleted" : "Deferred");
            RequireAction(document, "install-root", completed ? "Deleted" : "Deferred");
            RequireAction(document, CleanupAction, completed ? "Prepared" : "Deferred");
            RequireAction(document, ResultAction, completed ? "Prepared" : "Deferred");
            RequireAction(document, CompletionAction, completed ? "Ready" : "Deferred");
            // Services are checked separately because they accept two outcomes, Missing or
            // Deleted, where other targets need one exact outcome.
            RequireServiceAction(document, ProductIdentity.CurrentService.ServiceName);
            RequireServiceAction(document, ProductIdentity.LegacyService.ServiceName);
            RequireAction(document, "device-policy", "Deleted");
            RequireAction(document, "transaction-state", "Deleted");
            RequireAction(document, "license-root", "Preserved");
            RequireAction(document, "audit-root", "Preserved");
            RequireAction(document, "maintenance-log", "Preserved");
            RequireAction(document, "reports-root", "Preserved");
        }
        private static void RequireServiceAction(FullRestoreReportDocument document, string target)
        {
            FullRestoreReportStepDocument action = null;
            foreach (var step in document.Steps)
            {
                if (string.Equals(step.Target, target, StringComparison.Ordinal))
                {
                    // A second step for the same service, an outcome other than Missing or
                    // Deleted, any error data, or a blank description all make the set invalid.
                    if (action != null || (!string.Equals(step.Outcome, FullRestoreServiceDisposition.Missing.ToString(), StringComparison.Ordinal) && !string.Equals(step.Outcome, FullRestoreServiceDisposition.Deleted.ToString(), StringComparison.Ordinal)) || !string.IsNullOrEmpty(step.ErrorCode) || !string.IsNullOrEmpty(step.ExceptionType) || step.NativeErrorCode.HasValue || string.IsNullOrWhiteSpace(step.ChineseDescription)) throw new SecurityException("The full restore service action is invalid.");
                    action = step;
                }
            }
            if (action == null) throw new SecurityException("The full restore service action is missing.");
        }
        /// <summary>
        /// Changes the step in place inside the loaded document; nothing is written until the
        /// caller saves.
        /// </summary>
        private static void TransitionAction(FullRestoreReportDocument document, string target, string expectedOutcome, string completedOutcome)
        {
            var action = RequireAction(document, target, expectedOutcome);
            action.Outcome = completedOutcome;
            action.ChineseDescription = ActionDescription(target, completedOutcome);
        }
        /// <summary>
        /// Returns the single matching step so TransitionAction can edit it. Finding zero matches,
        /// or more than one, throws, as does a match with the wrong outcome or any error fields.
        /// </summary>
        private static FullRestoreReportStepDocument RequireAction(FullRestoreReportDocument document, string target, string expectedOutcome)
        {
            FullRestoreReportStepDocument action = null;
            foreach (var step in document.Steps)
            {
                if (string.Equals(step.Target, target, StringComparison.Ordinal))
                {
                    if (action != null || !string.Equals(step.Outcome, expectedOutcome, StringComparison.Ordinal) || !string.IsNullOrEmpty(step.ErrorCode) || !string.IsNullOrEmpty(step.ExceptionType) || step.NativeErrorCode.HasValue || string.IsNullOrWhiteSpace(step.ChineseDescription)) throw new SecurityException("The full restore report action set is invalid.");
                    action = step;
                }
            }
            if (action == null) throw new SecurityException("The full restore report action is missing.");
            return action;
        }
        /// <summary>
        /// The audit outcome must be NoChange or Restored. The audit-policy step must then carry
        /// that same text, so the summary field and the step cannot disagree.
        /// </summary>
        private static void RequireSuccessfulAudit(FullRestoreReportDocument document)
        {
            if (!string.Equals(document.AuditPolicyOutcome, RestoreOutcome.NoChange.ToString(), StringComparison.Ordinal) && !string.Equals(document.AuditPolicyOutcome, RestoreOutcome.Restored.ToString(), StringComparison.Ordinal)) throw new SecurityException("A successful audit restore action is required.");
            RequireAction(document, "audit-policy", document.AuditPolicyOutcome);
        }
        /// <summary>
        /// Rejects Local and Unspecified kinds as well as DateTime.MinValue, which has zero ticks.
        /// </summary>
        private static void RequireUtc(DateTime value)
        {
            if (value.Kind != DateTimeKind.Utc || value.Ticks <= 0) throw new ArgumentException("A UTC completion time is required.");
        }

        /// <summary>
        /// Turns the in-memory report into its stored form. Step order is: manifest, audit,
        /// services, deleted, preserved, launch and claim, deferred, cleanup, result and
        /// completion, then issues. Targets and service names are filtered so only known names are
        /// stored.
        /// </summary>
        private static FullRestoreReportDocument Convert(FullRestoreReport report)
        {
            // The null check comes first so report is never dereferenced when absent. The id and
            // timestamp are then checked by building a completion marker from the report's own
            // values.
            if (report == null || FullRestoreCompletionMarkerValidator.GetError(new FullRestoreCompletionMarker { SchemaVersion = 1, ProductIdentity = "TALRANO_TalveDex_USBRO_", ProductVersion = "0.9.29.0", CompletedUtc = report.CompletedUtc, Status = report.Status, FinalReportId = report.ReportId }, report.CompletedUtc) != null) throw new ArgumentException("Full restore report identity is invalid.", "report");
            var document = new FullRestoreReportDocument { SchemaVersion = 1, ProductVersion = "0.9.29.0", ReportId = report.ReportId, Result = report.Status.ToString(), AuditPolicyOutcome = report.AuditPolicyOutcome.ToString(), AuditNewCollectionStopped = report.AuditNewCollectionStopped, AuditQueueDrained = report.AuditQueueDrained, AuditFinalSegmentClosed = report.AuditFinalSegmentClosed, AuditBookmarkSaved = report.AuditBookmarkSaved, AuditSubscriptionStopped = report.AuditSubscriptionStopped, AuditLocalSessionWasRunning = report.AuditLocalSessionWasRunning, AuditLogDirectory = report.AuditLogDirectory, CompletedUtc = report.CompletedUtc, HandoffStarted = report.HandoffStarted };
            if (report.HandoffPrepared) document.Steps.Add(Step(ManifestAction, "Prepared", null));
            if (report.AuditAttempted) document.Steps.Add(Step("audit-policy", report.AuditPolicyOutcome.ToString(), null));
            foreach (var service in report.Services) document.Steps.Add(Step(SafeServiceName(service.ServiceName), service.Disposition.ToString(), null));
            foreach (var target in report.DeletedTargets) document.Steps.Add(Step(SafeTarget(target), "Deleted", null));
            foreach (var target in report.PreservedTargets) document.Steps.Add(Step(SafeTarget(target), "Preserved", null));
            if (report.HandoffPrepared)
            {
                // The launch step records whether the handoff was started. A report written with
                // HandoffStarted true therefore cannot later pass the clean-partial check, which
                // requires Deferred here.
                document.Steps.Add(Step(LaunchAction, report.HandoffStarted ? "Launched" : "Deferred", null));
                document.Steps.Add(Step(ClaimAction, "Deferred", null));
            }
            foreach (var target in report.DeferredTargets) document.Steps.Add(Step(SafeTarget(target), "Deferred", null));
            if (report.HandoffPrepared)
            {
                document.Steps.Add(Step(CleanupAction, "Deferred", null));
                document.Steps.Add(Step(ResultAction, "Deferred", null));
                document.Steps.Add(Step(CompletionAction, "Deferred", null));
            }
            // An issue whose code ends in "-CONFLICT" becomes a Conflict step and any other issue
            // becomes Failed; for example "X-CONFLICT" gives Conflict. Either outcome makes the
            // report fail both the clean-partial and the completed checks.
            foreach (var issue in report.Issues) document.Steps.Add(Step(SafeTarget(issue.Target), issue.ErrorCode.EndsWith("-CONFLICT", StringComparison.Ordinal) ? "Conflict" : "Failed", issue));
            return document;
        }

        /// <summary>
        /// With no issue, all error fields stay null, which RequireAction demands. With an issue,
        /// the exception's full type name is recorded, plus the native code only when the failure
        /// is a Win32Exception.
        /// </summary>
        private static FullRestoreReportStepDocument Step(string target, string outcome, FullRestoreIssue issue)
        {
            var failure = issue == null ? null : issue.Failure;
            var native = failure as System.ComponentModel.Win32Exception;
            return new FullRestoreReportStepDocument { Target = target, Outcome = outcome, ErrorCode = issue == null ? null : issue.ErrorCode, ExceptionType = failure == null ? null : failure.GetType().FullName, NativeErrorCode = native == null ? (int?)null : native.NativeErrorCode, ChineseDescription = issue == null ? ActionDescription(target, outcome) : FailureDescription(issue, target) };
        }
        /// <summary>
        /// The two delete failures on the owned roots get fixed texts. Every other code is
        /// described through the shared protection error text using the "full-restore" context and
        /// the target.
        /// </summary>
        private static string FailureDescription(FullRestoreIssue issue, string target)
        {
            if (string.Equals(issue.ErrorCode, "TALRANO-FULL-RESTORE-DELETE", StringComparison.Ordinal) && string.Equals(target, "runtime-root", StringComparison.Ordinal)) return "产品运行数据目录未能安全删除，保留目录未受影响。";
            if (string.Equals(issue.ErrorCode, "TALRANO-FULL-RESTORE-DELETE", StringComparison.Ordinal) && string.Equals(target, "install-root", StringComparison.Ordinal)) return "产品安装目录未能安全删除，保留目录未受影响。";
            return ChineseProtectionText.DetailFor(ProtectionError.FromMessage(issue.ErrorCode, "full-restore", target, string.Empty, string.Empty, true));
        }
        /// <summary>
        /// Chooses fixed text by target and outcome. Targets without a case, such as the result
        /// action, services and the deleted or preserved roots, get the common fallback text. The
        /// description only has to be non-blank to pass RequireAction.
        /// </summary>
        private static string ActionDescription(string target, string outcome)
        {
            if (string.Equals(target, "audit-policy", StringComparison.Ordinal)) return string.Equals(outcome, "NoChange", StringComparison.Ordinal) ? "审计策略无需恢复。" : "审计策略已恢复为操作前状态。";
            if (string.Equals(target, ManifestAction, StringComparison.Ordinal)) return "安全清理交接清单已准备。";
            if (string.Equals(target, LaunchAction, StringComparison.Ordinal)) return string.Equals(outcome, "Launched", StringComparison.Ordinal) ? "安全清理助手已启动。" : "安全清理助手等待启动。";
            if (string.Equals(target, ClaimAction, StringComparison.Ordinal)) return string.Equals(outcome, "Claimed", StringComparison.Ordinal) ? "安全清理交接清单已被助手认领。" : "安全清理交接清单等待助手认领。";
            if (string.Equals(target, "runtime-root", StringComparison.Ordinal)) return string.Equals(outcome, "Deleted", StringComparison.Ordinal) ? "产品运行数据目录已安全删除。" : "产品运行数据目录等待安全清理。";
            if (string.Equals(target, "install-root", StringComparison.Ordinal)) return string.Equals(outcome, "Deleted", StringComparison.Ordinal) ? "产品安装目录已安全删除。" : "产品安装目录等待安全清理。";
            if (string.Equals(target, CleanupAction, StringComparison.Ordinal)) return string.Equals(outcome, "Prepared", StringComparison.Ordinal) ? "清理助手的退出后清理已准备。" : "清理助手的退出后清理等待准备。";
            if (string.Equals(target, CompletionAction, StringComparison.Ordinal)) return string.Equals(outcome, "Ready", StringComparison.Ordinal) ? "完成标记已通过写入前验证。" : "完成标记等待最终写入验证。";
            return "步骤已完成。";
        }
        /// <summary>
        /// Known target names pass through unchanged, as do known service names. Any other value is
        /// stored as "redacted-target", so arbitrary caller text never reaches the report file.
        /// </summary>
        private static string SafeTarget(string target)
        {
            switch (target)
            {
                case "device-policy": case "transaction-state": case "full-restore-lock": case "runtime-root": case "install-root": case "license-root": case "reports-root": case "audit-policy": case "final-report": case "audit-root": case "maintenance-log": case "full-restore-barrier": case "usb-write-protection": case CompletionAction: case LaunchAction: case ResultAction: case CleanupAction: case "owned-files-handoff": case ManifestAction: case ClaimAction: case "usb-disks":
                    return target;
            }
            return ProductIdentity.IsKnownServiceName(target) ? target : "redacted-target";
        }
        private static string SafeServiceName(string serviceName)
        {
            return ProductIdentity.IsKnownServiceName(serviceName) ? serviceName : "redacted-service";
        }
        /// <summary>
        /// Returns null when the document is acceptable and an error message otherwise. It checks
        /// the schema number, the product version, a UTC completion time and a non-null step list,
        /// but not the individual steps.
        /// </summary>
        private static string Validate(FullRestoreReportDocument document)
        {
            if (document == null || document.SchemaVersion != 1 || !string.Equals(document.ProductVersion, "0.9.29.0", StringComparison.Ordinal) || document.CompletedUtc.Kind != DateTimeKind.Utc || document.Steps == null) return "Full restore report is invalid.";
            return null;
        }
        private const string ManifestAction = "restore-handoff-manifest";
        private const string LaunchAction = "restore-handoff-launch";
        private const string ClaimAction = "restore-handoff-claim";
        private const string ResultAction = "restore-handoff-result";
        private const string CleanupAction = "restore-helper-cleanup";
        private const string CompletionAction = "full-restore-completed";
        /// <summary>
        /// Captured once in the constructor and reused for every state file, so all reports share
        /// one directory, commit mechanism and lock timeout.
        /// </summary>
        private readonly string reportsRoot; private readonly bool secureDirectory; private readonly IAtomicStateCommitter committer; private readonly TimeSpan mutexTimeout;
    }

    /// <summary>
    /// One enumerated child of a directory. The cleaner rejects the whole directory unless the name
    /// is a plain single component, the id is non-zero and unique, and the entry is not a reparse
    /// point.
    /// </summary>
    internal sealed class RestoreDeletionEntry
    {
        internal RestoreDeletionEntry(string name, ulong fileId, bool isDirectory, bool isReparsePoint) { Name = name; FileId = fileId; IsDirectory = isDirectory; IsReparsePoint = isReparsePoint; }
        internal string Name { get; private set; }
        internal ulong FileId { get; private set; }
        internal bool IsDirectory { get; private set; }
        internal bool IsReparsePoint { get; private set; }
    }

    /// <summary>
    /// What the deletion kernel reports for an opened handle. The cleaner compares it against the
    /// expected path, volume, id and type, then against a second inspection just before deletion.
    /// </summary>
    internal sealed class RestoreDeletionIdentity
    {
        /// <summary>
        /// Defaults the link count to 1, the only count the cleaner accepts for files.
        /// </summary>
        internal RestoreDeletionIdentity(string finalPath, uint volumeSerialNumber, ulong fileId, bool isDirectory, bool isReparsePoint, bool aclTrusted, string securityDescriptorHash, bool supportsRelativeOpen) : this(finalPath, volumeSerialNumber, fileId, isDirectory, isReparsePoint, aclTrusted, securityDescriptorHash, supportsRelativeOpen, 1U) { }
        internal RestoreDeletionIdentity(string finalPath, uint volumeSerialNumber, ulong fileId, bool isDirectory, bool isReparsePoint, bool aclTrusted, string securityDescriptorHash, bool supportsRelativeOpen, uint linkCount) { FinalPath = finalPath; VolumeSerialNumber = volumeSerialNumber; FileId = fileId; IsDirectory = isDirectory; IsReparsePoint = isReparsePoint; AclTrusted = aclTrusted; SecurityDescriptorHash = securityDescriptorHash; SupportsRelativeOpen = supportsRelativeOpen; LinkCount = linkCount; }
        internal string FinalPath { get; private set; }
        internal uint VolumeSerialNumber { get; private set; }
        internal ulong FileId { get; private set; }
        internal bool IsDirectory { get; private set; }
        internal bool IsReparsePoint { get; private set; }
        internal bool AclTrusted { get; private set; }
        internal string SecurityDescriptorHash { get; private set; }
        internal bool SupportsRelativeOpen { get; private set; }
        internal uint LinkCount { get; private set; }
    }

    /// <summary>Deletes only an exact owned root by handle-relative opens and no-follow delete operations.</summary>
    internal sealed class HandleBoundRestoreOwnedPathCleaner : IRestoreOwnedPathCleaner
    {
        private readonly string runtimeRoot;
        private readonly string installRoot;
        private readonly IRestoreHandleBoundDeletionKernel kernel;

        /// <summary>
        /// Both roots are made canonical up front, so later comparisons in DeleteOwnedPath are
        /// plain case-insensitive string matches against these values.
        /// </summary>
        internal HandleBoundRestoreOwnedPathCleaner(string runtimeRoot, string installRoot, IRestoreHandleBoundDeletionKernel kernel)
        {
            this.runtimeRoot = CanonicalRoot(runtimeRoot, "runtimeRoot");
            this.installRoot = CanonicalRoot(installRoot, "installRoot");
            if (kernel == null) throw new ArgumentNullException("kernel");
            this.kernel = kernel;
        }
        /// <summary>
        /// Only a path that is exactly one of the two roots is accepted, not a subpath of either. A
        /// null root handle ends the call without deleting anything.
        /// </summary>
        public void DeleteOwnedPath(string path)
        {
            string canonical = CanonicalRoot(path, "path");
            if (!EqualPath(canonical, runtimeRoot) && !EqualPath(canonical, installRoot)) throw Unsafe("The deletion root is not an exact owned root.");
            IRestoreDeletionHandle root = kernel.OpenRoot(canonical);
            if (root == null) return;
            ExecuteWithHandle(root, new Action(delegate
            {
                RestoreDeletionIdentity rootIdentity = kernel.Inspect(root);
                // Zero for volume and id means no expectation, since the root is the first object
                // seen. A null parent skips the direct-child test.
                DemandIdentity(rootIdentity, canonical, 0U, 0UL, true, null);
                if (!rootIdentity.SupportsRelativeOpen) throw new System.PlatformNotSupportedException("The target cannot open children relative to a pinned directory handle.");
                // The root's volume serial is passed down so every descendant must sit on the same
                // volume as the root.
                DeleteDirectory(root, rootIdentity, rootIdentity.VolumeSerialNumber);
            }));
        }

        /// <summary>
        /// All entries are validated before any deletion, so one bad entry leaves the directory
        /// untouched. Files are removed before subdirectories. The directory is re-inspected and
        /// marked for deletion only after its children are done.
        /// </summary>
        private void DeleteDirectory(IRestoreDeletionHandle directory, RestoreDeletionIdentity expected, uint rootVolume)
        {
            IList<RestoreDeletionEntry> entries = kernel.EnumerateDirectory(directory);
            if (entries == null) throw Unsafe("The directory enumeration was not returned.");
            // Names compare case-insensitively, so two entries differing only in case count as
            // duplicates and abort the walk.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<ulong> ids = new HashSet<ulong>();
            foreach (RestoreDeletionEntry entry in entries) DemandEntry(entry, names, ids);
            foreach (RestoreDeletionEntry entry in entries) if (!entry.IsDirectory) DeleteEntry(directory, expected, rootVolume, entry);
            foreach (RestoreDeletionEntry entry in entries) if (entry.IsDirectory) DeleteEntry(directory, expected, rootVolume, entry);
            DemandStable(expected, kernel.Inspect(directory));
            kernel.SetDeleteDisposition(directory);
        }

        /// <summary>
        /// The child is opened relative to the parent handle by name. The path built here is used
        /// only to check what the kernel reports for the opened object.
        /// </summary>
        private void DeleteEntry(IRestoreDeletionHandle parentDirectory, RestoreDeletionIdentity parent, uint rootVolume, RestoreDeletionEntry entry)
        {
            string childPath = Path.Combine(parent.FinalPath, entry.Name);
            // Rejects a name that GetFullPath would rewrite, so the expected path matches the form
            // the kernel's final path is compared against.
            if (!EqualPath(childPath, Path.GetFullPath(childPath))) throw Unsafe("A child path was not canonical.");
            IRestoreDeletionHandle child = kernel.OpenChild(parentDirectory, entry.Name);
            if (child == null) throw Unsafe("A child handle was not returned.");
            ExecuteWithHandle(child, new Action(delegate
            {
                RestoreDeletionIdentity identity = kernel.Inspect(child);
                // The opened object must have the enumerated id and type, the root's volume, and
                // sit directly inside the parent's final path. A file also needs a link count of
                // exactly 1.
                DemandIdentity(identity, childPath, rootVolume, entry.FileId, entry.IsDirectory, parent.FinalPath);
                // Directories recurse. Files are re-inspected and must be unchanged before being
                // marked for deletion.
                if (entry.IsDirectory) DeleteDirectory(child, identity, rootVolume);
                else { DemandStable(identity, kernel.Inspect(child)); kernel.SetDeleteDisposition(child); }
            }));
        }
        /// <summary>
        /// Always disposes the handle. If the action failed, a dispose failure is dropped and the
        /// action's exception is rethrown. If the action succeeded, a dispose failure propagates.
        /// </summary>
        private static void ExecuteWithHandle(IRestoreDeletionHandle handle, Action action)
        {
            Exception original = null;
            try
            {
                action.Invoke();
            }
            catch (Exception exception)
            {
                original = exception;
                throw;
            }
            finally
            {
                try
                {
                    handle.Dispose();
                }
                catch
                {
                    if (original == null)
                    {
                        // Preserve cleanup failure when no operation failure exists.
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// The Add calls both record the entry and detect repeats, so a name or file id seen twice
        /// in one enumeration is rejected.
        /// </summary>
        private static void DemandEntry(RestoreDeletionEntry entry, ISet<string> names, ISet<ulong> fileIds)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.Name) || string.Equals(entry.Name, ".", StringComparison.Ordinal) || string.Equals(entry.Name, "..", StringComparison.Ordinal) || entry.Name.IndexOf(Path.DirectorySeparatorChar) >= 0 || entry.Name.IndexOf(Path.AltDirectorySeparatorChar) >= 0 || Path.IsPathRooted(entry.Name) || entry.FileId == 0UL || entry.IsReparsePoint || !names.Add(entry.Name) || !fileIds.Add(entry.FileId)) throw Unsafe("A directory entry failed identity validation.");
        }
        private static void DemandIdentity(RestoreDeletionIdentity identity, string expectedPath, uint expectedVolume, ulong expectedFileId, bool expectedDirectory, string expectedParent)
        {
            // Besides matching the expectations, every object must have a trusted ACL, a non-blank
            // descriptor hash, a non-zero volume and id, a non-zero link count, and must not be a
            // reparse point.
            if (identity == null || string.IsNullOrWhiteSpace(identity.FinalPath) || !EqualPath(identity.FinalPath, expectedPath) || identity.VolumeSerialNumber == 0U || (expectedVolume != 0U && identity.VolumeSerialNumber != expectedVolume) || identity.FileId == 0UL || (expectedFileId != 0UL && identity.FileId != expectedFileId) || identity.IsDirectory != expectedDirectory || identity.LinkCount == 0U || (!identity.IsDirectory && identity.LinkCount != 1U) || identity.IsReparsePoint || !identity.AclTrusted || string.IsNullOrWhiteSpace(identity.SecurityDescriptorHash) || (expectedParent != null && !IsDirectChild(identity.FinalPath, expectedParent))) throw Unsafe("An opened object failed identity validation.");
        }
        private static void DemandStable(RestoreDeletionIdentity expected, RestoreDeletionIdentity current)
        {
            // Compares the second inspection with the first. A change in path, id, link count or
            // security descriptor hash between validation and deletion aborts the delete.
            if (current == null || !EqualPath(expected.FinalPath, current.FinalPath) || expected.VolumeSerialNumber != current.VolumeSerialNumber || expected.FileId != current.FileId || expected.IsDirectory != current.IsDirectory || expected.LinkCount != current.LinkCount || (!current.IsDirectory && current.LinkCount != 1U) || current.IsReparsePoint || !current.AclTrusted || !string.Equals(expected.SecurityDescriptorHash, current.SecurityDescriptorHash, StringComparison.Ordinal)) throw Unsafe("An opened object changed before deletion.");
        }
        private static bool IsDirectChild(string child, string parent)
        {
            return EqualPath(Path.GetDirectoryName(child), parent);
        }
        /// <summary>
        /// Requires a rooted path without wildcards that GetFullPath leaves unchanged apart from
        /// trailing separators. For example "C:\Data\" becomes "C:\Data", while "C:\a\..\b"
        /// resolves to "C:\b", differs from the input, and throws.
        /// </summary>
        private static string CanonicalRoot(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value) || value.IndexOf('*') >= 0 || value.IndexOf('?') >= 0) throw new ArgumentException("A canonical rooted path is required.", parameterName);
            string full = Path.GetFullPath(value).TrimEnd(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            if (!EqualPath(full, value.TrimEnd(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }))) throw new ArgumentException("A canonical rooted path is required.", parameterName);
            return full;
        }
        /// <summary>
        /// Case-insensitive ordinal comparison, used for every root, child and parent path check in
        /// the cleaner.
        /// </summary>
        private static bool EqualPath(string left, string right) { return string.Equals(left, right, StringComparison.OrdinalIgnoreCase); }
        private static SecurityException Unsafe(string message) { return new SecurityException(message); }
    }
}
