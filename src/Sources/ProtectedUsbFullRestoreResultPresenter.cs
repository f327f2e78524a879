/*
 * Turns a full-restore result into a view model: a headline, a conclusion, ten per-item statuses,
 * sanitized technical detail, a visual state and two flags. Create first screens out a null
 * result, contradictory flags or a NotStarted stage and sends them to fallbacks that mark every
 * item Incomplete. Otherwise it derives trusted-completed and trusted-handoff evidence, and these
 * two decide the headline, the install-files item and the visual state. Each item's success comes
 * from how far LastStage got, from exact deleted or deferred target names, and from service and
 * audit outcomes. Failure text comes from the first issue whose Target matches that item's target
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UsbReadOnlyGuard
{
    // Maps the structured coordinator result into user-facing completion text.
    // It uses exact lifecycle targets and never promotes raw log text into an
    // unverified success indication.
    internal static class FullRestoreResultPresenter
    {
        internal static FullRestoreResultViewModel Create(FullRestoreResult result)
        {
            if (result == null) return MissingResult();
            // The contradiction check runs before any evidence check, so a result with Completed
            // set together with Partial or any issue never reaches the success path. For example,
            // Completed=true with one issue gives the untrusted view, not Success.
            if (IsContradictory(result) || result.LastStage == FullRestoreStage.NotStarted) return UntrustedResult(result, "完全恢复结果缺少可信阶段证据或包含相互矛盾的完成信息。");
            bool completed = HasTrustedCompletedEvidence(result);
            // The Completed flag alone is not accepted. Trusted completion also needs LastStage
            // exactly HandoffLaunched, a prepared handoff, parent evidence and exactly the four
            // deleted targets. A Completed result missing any of these is shown as untrusted.
            if (result.Completed && !completed) return UntrustedResult(result, "结果带有完成标记，但缺少完整且一致的完成证据。");
            // Handoff evidence requires Completed to be false and completed evidence requires it
            // to be true, so at most one of these two flags can be set.
            bool handoff = HasTrustedHandoffEvidence(result);
            // Authorization and history-log items count as preserved once the stage has reached
            // SafetyMarker or any stage ordered after it.
            bool hasStageEvidence = Reached(result, FullRestoreStage.SafetyMarker);
            List<FullRestoreUiItem> items = new List<FullRestoreUiItem>();
            // Both USB items become Restored once LastStage reaches Pause. The write-protection
            // item searches issues for either target key, so one usb-disks issue can supply the
            // reason for both items.
            items.Add(RestoredWhen("USB 写保护策略", Reached(result, FullRestoreStage.Pause), "已关闭正式和兼容写保护策略，并完成可写复检。", FailureReason(result, new string[] { "usb-write-protection", "usb-disks" })));
            items.Add(RestoredWhen("当前磁盘属性", Reached(result, FullRestoreStage.Pause), "当前 USB 磁盘的软件只读属性已清除并完成复检。", FailureReason(result, new string[] { "usb-disks" })));
            items.Add(ServiceItem(result));
            items.Add(InstallFilesItem(result, handoff, completed));
            items.Add(RestoredWhen("运行状态", Contains(result.DeletedTargets, "transaction-state"), "本产品运行状态和安装事务记录已清理。", FailureReason(result, new string[] { "transaction-state" })));
            // Audit collection needs two things: the audit step was attempted, and the stage
            // reached AuditStopped.
            items.Add(RestoredWhen("审计采集", result.AuditAttempted && Reached(result, FullRestoreStage.AuditStopped), "本产品已停止采集新的 USB 读写审计记录。", FailureReason(result, new string[] { "audit-policy" })));
            items.Add(AuditPolicyItem(result));
            items.Add(new FullRestoreUiItem("授权", hasStageEvidence ? FullRestoreUiItemStatus.Preserved : FullRestoreUiItemStatus.Incomplete, hasStageEvidence ? "授权信息按完全恢复保留规则保存在保留目录。" : "尚无可信恢复阶段证据确认授权保留结果。"));
            items.Add(new FullRestoreUiItem("历史日志", hasStageEvidence ? FullRestoreUiItemStatus.Preserved : FullRestoreUiItemStatus.Incomplete, hasStageEvidence ? "已有 USB 读写审计与维护记录保持不变。" : "尚无可信恢复阶段证据确认历史日志保留结果。"));
            items.Add(ReportItem(result));
            string headline; string conclusion;
            // The headline is picked in the order trusted completion, trusted handoff, then
            // failure. The visual state below follows the same order: Success, Busy, Error.
            if (completed)
            {
                headline = "完全恢复已完成";
                conclusion = "USB 已恢复正常读写；授权、历史日志和恢复报告已保留。";
            }
            else if (handoff)
            {
                headline = "完全恢复尚未结束：请确认退出";
                conclusion = "USB 已恢复正常读写，但旧状态清理尚未执行。程序不会自动退出；必须点击“确认退出并完成清理”并等待本程序退出。在此之前不要重新启动或继续保护操作。";
            }
            else
            {
                headline = "完全恢复未全部完成";
                conclusion = "后续破坏性步骤已停止。现有恢复证据和完整故障信息已保留，可继续排查。";
            }
            // The sixth argument is true only for a trusted handoff, and the seventh is true for
            // either trusted outcome.
            return new FullRestoreResultViewModel(
                headline,
                conclusion,
                items,
                FormatTechnicalDetail(result),
                completed ? FullRestoreVisualState.Success : (handoff ? FullRestoreVisualState.Busy : FullRestoreVisualState.Error),
                handoff,
                completed || handoff);
        }

        /// <summary>
        /// Used when no result object exists. Every required name is marked Incomplete and both
        /// flags are false, so nothing can appear as success.
        /// </summary>
        private static FullRestoreResultViewModel MissingResult()
        {
            List<FullRestoreUiItem> items = RequiredNames().Select(name => new FullRestoreUiItem(name, FullRestoreUiItemStatus.Incomplete, "未收到该步骤的安全结果，未将其显示为成功。")).ToList();
            return new FullRestoreResultViewModel(
                "完全恢复结果不可用",
                "未收到可信的完全恢复结果，请保留现场并查看技术详情。",
                items,
                "错误代码：TALRANO-FULL-RESTORE-RESULT｜说明：完全恢复协调器未返回结果。",
                FullRestoreVisualState.Error,
                false, false);
        }

        /// <summary>
        /// Puts a fixed error code in front of the reason and appends the formatted issue rows when
        /// there are any. The combined detail is sanitized again because it now holds new text
        /// around the already sanitized rows.
        /// </summary>
        private static FullRestoreResultViewModel UntrustedResult(FullRestoreResult result, string reason)
        {
            List<FullRestoreUiItem> items = RequiredNames().Select(name => new FullRestoreUiItem(name, FullRestoreUiItemStatus.Incomplete, "结果证据不完整或相互矛盾，未将该项目显示为成功。")).ToList();
            string detail = "错误代码：TALRANO-FULL-RESTORE-RESULT｜说明：" + reason;
            string technical = FormatTechnicalDetail(result);
            if (!string.IsNullOrWhiteSpace(technical)) detail += Environment.NewLine + Environment.NewLine + technical;
            return new FullRestoreResultViewModel("完全恢复结果不可信", "未收到一致且完整的恢复证据，所有项目均按未完成处理。", items, DiagnosticReportSanitizer.Sanitize(detail), FullRestoreVisualState.Error, false, false);
        }

        /// <summary>
        /// A preserved-conflict service replaces any reason taken from issues, and its own
        /// technical reason is shown instead. Only the first such entry is used.
        /// </summary>
        private static FullRestoreUiItem ServiceItem(FullRestoreResult result)
        {
            if (ServicesCompleted(result)) return new FullRestoreUiItem("后台服务", FullRestoreUiItemStatus.Restored, "当前服务和可验证归属的旧服务均已停止并移除。未安装的服务无需处理。");
            string reason = FailureReason(result, new string[] { "service" });
            FullRestoreServiceResult preserved = result.Services.FirstOrDefault(service => service != null && service.Disposition == FullRestoreServiceDisposition.PreservedConflict);
            if (preserved != null) reason = "检测到身份不一致的同名服务，已保留该服务且未继续删除产品数据。" + TechnicalSuffix(preserved.TechnicalReason);
            return new FullRestoreUiItem("后台服务", FullRestoreUiItemStatus.Incomplete, SafeReason(reason, "后台服务尚未完成安全停止和移除。"));
        }

        /// <summary>
        /// Conflict maps to Preserved rather than Incomplete because the external settings are
        /// kept. Restored and NoChange both count as Restored. Any other outcome after an attempt
        /// falls through to Incomplete.
        /// </summary>
        private static FullRestoreUiItem AuditPolicyItem(FullRestoreResult result)
        {
            if (!result.AuditAttempted) return new FullRestoreUiItem("审计策略", FullRestoreUiItemStatus.Incomplete, SafeReason(FailureReason(result, new string[] { "audit-policy" }), "尚未进入审计策略恢复步骤。"));
            if (result.AuditPolicyOutcome == RestoreOutcome.Conflict) return new FullRestoreUiItem("审计策略", FullRestoreUiItemStatus.Preserved, "检测到管理员或其他程序的新设置，已保留外部设置并报告冲突。" + TechnicalSuffix(FailureReason(result, new string[] { "audit-policy" })));
            if (result.AuditPolicyOutcome == RestoreOutcome.Restored || result.AuditPolicyOutcome == RestoreOutcome.NoChange) return new FullRestoreUiItem("审计策略", FullRestoreUiItemStatus.Restored, result.AuditPolicyOutcome == RestoreOutcome.Restored ? "本产品拥有的审计策略已恢复到启用前状态。" : "审计策略无需更改，已验证未覆盖外部设置。");
            return new FullRestoreUiItem("审计策略", FullRestoreUiItemStatus.Incomplete, SafeReason(FailureReason(result, new string[] { "audit-policy" }), "审计策略恢复结果未能确认。"));
        }

        /// <summary>
        /// A report error code anywhere in the issues wins over stage evidence. The report is then
        /// Incomplete even if LastStage reached PartialEvidencePersisted.
        /// </summary>
        private static FullRestoreUiItem ReportItem(FullRestoreResult result)
        {
            bool failed = result.Issues.Any(issue => issue != null && string.Equals(issue.ErrorCode, "TALRANO-FULL-RESTORE-REPORT", StringComparison.Ordinal));
            bool preserved = !failed && Reached(result, FullRestoreStage.PartialEvidencePersisted);
            return new FullRestoreUiItem("恢复报告", preserved ? FullRestoreUiItemStatus.Preserved : FullRestoreUiItemStatus.Incomplete, preserved ? "恢复报告已写入保留目录，不随运行文件删除。" : (failed ? SafeReason(FailureReason(result, new string[] { "final-report" }), "恢复报告未能完整写入保留目录。") : "尚无明确证据确认恢复报告已写入保留目录。"));
        }

        /// <summary>
        /// There are three outcomes: Restored only under trusted completion, PendingExit under a
        /// trusted handoff, and otherwise Incomplete with the install-root issue reason or a
        /// fallback.
        /// </summary>
        private static FullRestoreUiItem InstallFilesItem(FullRestoreResult result, bool handoffPending, bool trustedCompleted)
        {
            if (trustedCompleted) return RestoredWhen("安装文件", true, "完成证据确认安装文件和运行目录已由安全助手清理。", null);
            return new FullRestoreUiItem("安装文件", handoffPending ? FullRestoreUiItemStatus.PendingExit : FullRestoreUiItemStatus.Incomplete, handoffPending ? "等待退出后处理：安全清理助手将在本程序退出后核验并删除安装文件。当前状态不是错误。" : SafeReason(FailureReason(result, new string[] { "install-root" }), "没有确认安装文件已安全删除的正向证据。"));
        }

        /// <summary>
        /// If the item is not restored and no issue reason was found, a generic fallback text is
        /// used instead of an empty reason.
        /// </summary>
        private static FullRestoreUiItem RestoredWhen(string name, bool restored, string successReason, string failureReason) =>
            new FullRestoreUiItem(name, restored ? FullRestoreUiItemStatus.Restored : FullRestoreUiItemStatus.Incomplete, restored ? successReason : SafeReason(failureReason, "该项目尚未完成或未通过安全复检。"));
        /// <summary>
        /// Compares the enum's numeric values, so the result depends on how FullRestoreStage values
        /// are ordered. Reaching a stage means being at that stage or any stage with a higher
        /// value.
        /// </summary>
        private static bool Reached(FullRestoreResult result, FullRestoreStage stage) => (int)result.LastStage >= (int)stage;
        private static bool Contains(IList<string> values, string value) => values != null && values.Any(item => string.Equals(item, value, StringComparison.Ordinal));
        /// <summary>
        /// A completed result must carry no Partial flag and no issues. Either one makes the
        /// completion claim contradictory.
        /// </summary>
        private static bool IsContradictory(FullRestoreResult result) => result.Completed && (result.Partial || result.Issues.Count != 0);
        /// <summary>
        /// This is the partial counterpart of completion: no issues, stage exactly HandoffLaunched,
        /// a prepared handoff, parent evidence, and deferred targets that are exactly runtime-root
        /// and install-root, in any order.
        /// </summary>
        private static bool HasTrustedHandoffEvidence(FullRestoreResult result) => !result.Completed && result.Partial && result.Issues.Count == 0 && result.LastStage == FullRestoreStage.HandoffLaunched && result.HandoffPrepared && HasRequiredParentEvidence(result) && ExactTargets(result.DeferredTargets, "runtime-root", "install-root");
        /// <summary>
        /// Completion needs no deferred targets and deleted targets that are exactly the four
        /// listed names. A fifth deleted name or a missing one fails the check.
        /// </summary>
        private static bool HasTrustedCompletedEvidence(FullRestoreResult result) => result.Completed && !result.Partial && result.Issues.Count == 0 && result.LastStage == FullRestoreStage.HandoffLaunched && result.HandoffPrepared && HasRequiredParentEvidence(result) && result.DeferredTargets.Count == 0 && ExactTargets(result.DeletedTargets, "device-policy", "transaction-state", "runtime-root", "install-root");
        // The translated success/pending result must prove that the coordinator
        // reached the service, integrated-audit, device-rule, and transaction-state
        // boundaries; a bare deleted-directory list is not enough to display a
        // completed outcome.
        private static bool HasRequiredParentEvidence(FullRestoreResult result) => result.AuditAttempted && (result.AuditPolicyOutcome == RestoreOutcome.Restored || result.AuditPolicyOutcome == RestoreOutcome.NoChange) && ServicesCompleted(result) && Contains(result.DeletedTargets, "device-policy") && Contains(result.DeletedTargets, "transaction-state");

        /// <summary>
        /// Needs exactly two non-null entries, each Deleted or Missing, with distinct names that
        /// match the current and legacy service names. For example, two entries both carrying the
        /// current name fail on the duplicate check, and a third entry fails on the count.
        /// </summary>
        private static bool ServicesCompleted(FullRestoreResult result)
        {
            if (result.Services == null || result.Services.Count != 2) return false;
            Dictionary<string, FullRestoreServiceResult> values = new Dictionary<string, FullRestoreServiceResult>(StringComparer.Ordinal);
            foreach (FullRestoreServiceResult service in result.Services)
            {
                if (service == null || (service.Disposition != FullRestoreServiceDisposition.Deleted && service.Disposition != FullRestoreServiceDisposition.Missing) || values.ContainsKey(service.ServiceName)) return false;
                values.Add(service.ServiceName, service);
            }
            return values.ContainsKey(ProductIdentity.CurrentService.ServiceName) && values.ContainsKey(ProductIdentity.LegacyService.ServiceName);
        }

        /// <summary>
        /// Compares as sets but also checks the length. A list such as {runtime-root, runtime-root}
        /// has the expected count of two, but its set shrinks to one, so it fails.
        /// </summary>
        private static bool ExactTargets(IList<string> actual, params string[] expected)
        {
            if (actual == null || actual.Count != expected.Length) return false;
            HashSet<string> values = new HashSet<string>(actual, StringComparer.Ordinal);
            return values.Count == expected.Length && expected.All(values.Contains);
        }
        /// <summary>
        /// Returns the reason of the first issue whose Target equals any key. The "service" key
        /// also matches any Target that contains "service" in any letter case. Returns null when
        /// nothing matches, so callers pass the result through SafeReason for a fallback.
        /// </summary>
        private static string FailureReason(FullRestoreResult result, params string[] targets)
        {
            FullRestoreIssue issue = result.Issues.FirstOrDefault(candidate => candidate != null && targets.Any(target => string.Equals(candidate.Target, target, StringComparison.Ordinal) || (string.Equals(target, "service", StringComparison.Ordinal) && candidate.Target != null && candidate.Target.IndexOf("service", StringComparison.OrdinalIgnoreCase) >= 0)));
            return issue == null ? null : IssueReason(issue);
        }

        /// <summary>
        /// Builds the detail text through ProtectionError and ChineseProtectionText, then appends
        /// the issue's error code in parentheses so it stays visible next to the text.
        /// </summary>
        private static string IssueReason(FullRestoreIssue issue)
        {
            if (issue == null) return null;
            return ChineseProtectionText.DetailFor(ProtectionError.FromMessage(issue.ErrorCode, "full-restore", issue.Target, "完全恢复步骤未完成。", string.Empty, false)) + "（错误代码：" + issue.ErrorCode + "）";
        }

        /// <summary>
        /// Writes one row per non-null issue with its code, target label and reason, plus the full
        /// failure text from ToString when a failure is present. Rows are joined with blank lines
        /// and then sanitized.
        /// </summary>
        private static string FormatTechnicalDetail(FullRestoreResult result)
        {
            List<string> rows = new List<string>();
            foreach (FullRestoreIssue issue in result.Issues)
            {
                if (issue == null) continue;
                string row = "错误代码：" + issue.ErrorCode + "｜步骤：完全恢复｜目标：" + ChineseProtectionText.TargetFor(issue.Target) + "｜说明：" + IssueReason(issue);
                if (issue.Failure != null) row += Environment.NewLine + "完整技术信息：" + issue.Failure.ToString();
                rows.Add(row);
            }
            // With no issues at HandoffLaunched, a status row explains the pending exit, so the
            // detail is not left blank during a handoff.
            if (rows.Count == 0 && result.LastStage == FullRestoreStage.HandoffLaunched) rows.Add("当前状态：安全交接已启动，没有检测到错误。程序不会自动退出；用户确认退出后，助手将再次核验交接证据、清理安装和运行目录，并以完成标记作为最终成功依据。");
            return DiagnosticReportSanitizer.Sanitize(string.Join(Environment.NewLine + Environment.NewLine, rows.ToArray()));
        }
        /// <summary>
        /// Whitespace-only text counts as missing, just like null.
        /// </summary>
        private static string SafeReason(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;
        /// <summary>
        /// Returns an empty string when there is no value; otherwise the value is sanitized before
        /// it is appended to user-facing text.
        /// </summary>
        private static string TechnicalSuffix(string value) => string.IsNullOrWhiteSpace(value) ? string.Empty : " 技术原因：" + DiagnosticReportSanitizer.Sanitize(value);
        /// <summary>
        /// The same ten names in the same order as the items Create builds, so the fallback views
        /// list exactly the items a normal result would.
        /// </summary>
        private static IList<string> RequiredNames() => new string[] { "USB 写保护策略", "当前磁盘属性", "后台服务", "安装文件", "运行状态", "审计采集", "审计策略", "授权", "历史日志", "恢复报告" };
    }
}
