/*
 * Builds DashboardViewModel objects from a ProtectionReport and the current ProtectionSessionMode.
 * Create picks the action button, adds one device row per non-null disk, composes the three
 * summary lines and a sanitized technical detail, and stamps the local check time. Busy and
 * CreateAfterPause produce variants. CreateAfterPause reuses Create's result as a baseline and
 * overrides only the title, detail, colour and technical text. Report titles and details are shown
 * only when they contain a CJK character; otherwise fixed Chinese text is used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace UsbReadOnlyGuard;

internal static class DashboardPresenter
{
    /// <summary>
    /// A null report is replaced by a generic Error report with no disks, so the rest of the method
    /// can dereference it. isHomeEdition only affects the official-policy summary line.
    /// </summary>
    internal static DashboardViewModel Create(
        ProtectionReport report,
        ProtectionSessionMode mode,
        bool isHomeEdition = false)
    {
        if (report == null)
        {
            report = new ProtectionReport(
                OverallState.Error,
                "保护状态异常",
                "请查看技术详情后重试。",
                new List<DiskProtectionResult>());
        }

        List<DashboardDeviceRow> devices = new List<DashboardDeviceRow>();
        // Null disk entries get no row, so the row count can be smaller than report.Disks.Count,
        // while CreateSummaries still counts raw entries.
        foreach (DiskProtectionResult disk in report.Disks)
        {
            if (disk != null)
            {
                devices.Add(CreateDeviceRow(disk, mode));
            }
        }

        // The default is Enable, which covers Inactive mode; Active maps to Pause and
        // RecoveryRequired to Recover.
        string actionText = "开启只读保护";
        DashboardActionKind actionKind = DashboardActionKind.Enable;
        if (mode == ProtectionSessionMode.Active)
        {
            actionText = "暂停保护";
            actionKind = DashboardActionKind.Pause;
        }
        else if (mode == ProtectionSessionMode.RecoveryRequired)
        {
            actionText = "继续安全恢复";
            actionKind = DashboardActionKind.Recover;
        }

        bool actionEnabled = true;
        // Report state overrides mode. Busy turns the button into an enabled Refresh. An
        // unsupported-platform error disables the button only while protection is Inactive, so an
        // active or recovering session keeps its Pause or Recover action.
        if (report.State == OverallState.Busy)
        {
            actionText = "重新检查";
            actionKind = DashboardActionKind.Refresh;
        }
        else if (
            HasErrorCode(report, "USB-PLATFORM-UNSUPPORTED")
            && mode == ProtectionSessionMode.Inactive)
        {
            actionText = "当前系统不受支持";
            actionKind = DashboardActionKind.None;
            actionEnabled = false;
        }

        string officialPolicySummary;
        string compatibilityPolicySummary;
        string deviceSummary;
        CreateSummaries(
            report,
            mode,
            isHomeEdition,
            out officialPolicySummary,
            out compatibilityPolicySummary,
            out deviceSummary);

        // The last-checked stamp is read from the local clock in the current culture at the moment
        // Create runs.
        return new DashboardViewModel(
            SafeTitle(report),
            SafeDetail(report),
            ColorFor(report.State),
            actionText,
            actionEnabled,
            actionKind,
            devices,
            FormatTechnicalDetail(report, mode),
            officialPolicySummary,
            compatibilityPolicySummary,
            deviceSummary,
            "最后检查：" + DateTime.Now.ToString("MM-dd HH:mm:ss", CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// Placeholder view for a running operation: the button is disabled with kind None, there are
    /// no rows and the technical detail is empty. Caller text is shown only when it contains a CJK
    /// character; null, blank or non-Chinese text falls back to the fixed message.
    /// </summary>
    internal static DashboardViewModel Busy(string detail)
    {
        string shownDetail = string.IsNullOrWhiteSpace(detail) || !ContainsChinese(detail)
            ? "正在安全处理 USB 保护状态，请稍候。"
            : detail;
        return new DashboardViewModel(
            "正在处理",
            shownDetail,
            UiTheme.Busy,
            "正在处理…",
            false,
            DashboardActionKind.None,
            new List<DashboardDeviceRow>(),
            string.Empty,
            "正式策略：正在检查",
            "兼容设置：正在检查",
            "当前设备：正在检查",
            "请勿关闭程序");
    }

    /// <summary>
    /// A missing inspection is shown as an error in RecoveryRequired mode, so the button offers
    /// recovery. Otherwise the pause counts as done only when it succeeded, was committed and the
    /// re-inspection reports Inactive. Any other combination, including a null pause, shows the
    /// failure variant and keeps the baseline action and summaries.
    /// </summary>
    internal static DashboardViewModel CreateAfterPause(
        PauseResult pause,
        ProtectionInspection inspection,
        bool isHomeEdition)
    {
        if (inspection == null)
        {
            return Create(
                UnexpectedError(
                    new InvalidOperationException("暂停保护后未返回复检结果。"),
                    "pause-inspection"),
                ProtectionSessionMode.RecoveryRequired,
                isHomeEdition);
        }

        DashboardViewModel baseline = Create(inspection.Report, inspection.Mode, isHomeEdition);
        if (
            pause != null
            && pause.Success
            && pause.Committed
            && inspection.Mode == ProtectionSessionMode.Inactive)
        {
            return new DashboardViewModel(
                "保护已暂停",
                "USB 设备可正常读写；读写审计仍在运行。",
                UiTheme.Off,
                baseline.ActionText,
                baseline.ActionEnabled,
                baseline.ActionKind,
                baseline.Devices,
                AppendPauseDetail(baseline.TechnicalDetail, pause),
                baseline.OfficialPolicySummary,
                baseline.CompatibilityPolicySummary,
                baseline.DeviceSummary,
                baseline.LastChecked);
        }

        // Both outcomes append pause failures and warnings to the baseline detail, so warnings are
        // listed even after a successful pause.
        string technicalDetail = AppendPauseDetail(baseline.TechnicalDetail, pause);
        return new DashboardViewModel(
            "暂停保护未完成",
            PauseFailureDetail(pause),
            UiTheme.Error,
            baseline.ActionText,
            baseline.ActionEnabled,
            baseline.ActionKind,
            baseline.Devices,
            technicalDetail,
            baseline.OfficialPolicySummary,
            baseline.CompatibilityPolicySummary,
            baseline.DeviceSummary,
            baseline.LastChecked);
    }

    /// <summary>
    /// Picks the report to display after an operation. Example: operation Busy with current
    /// Protected gives current; operation Warning with current Protected gives the operation
    /// report, so its problem stays visible; operation Protected with current Off gives current. A
    /// null current returns operationReport, which may itself be null, and Create handles null.
    /// </summary>
    internal static ProtectionReport SelectPostOperationReport(
        ProtectionReport operationReport,
        ProtectionReport currentReport)
    {
        if (currentReport == null)
        {
            return operationReport;
        }
        // If both reports are Busy, this test fails, the Error/Warning test fails too, and the
        // final return still yields currentReport.
        if (
            operationReport == null
            || (operationReport.State == OverallState.Busy
                && currentReport.State != OverallState.Busy))
        {
            return currentReport;
        }
        if (
            operationReport.State == OverallState.Error
            || operationReport.State == OverallState.Warning)
        {
            return operationReport;
        }
        return currentReport;
    }

    /// <summary>
    /// Formats sizes in binary units with the invariant culture, and zero or negative sizes read as
    /// unknown. Plain bytes, values of 10 or more, and values within 0.0001 of an integer get no
    /// decimal; all others get one. Examples: 1536 gives 1.5 KiB, 15360 gives 15 KiB, 1023 gives
    /// 1023 B.
    /// </summary>
    internal static string FormatSize(long bytes)
    {
        if (bytes <= 0L)
        {
            return "未知";
        }

        double value = bytes;
        string[] units = new string[] { "B", "KiB", "MiB", "GiB", "TiB" };
        int unitIndex = 0;
        // The division stops at TiB, so larger sizes stay in TiB with a value above 1024.
        while (value >= 1024d && unitIndex < units.Length - 1)
        {
            value /= 1024d;
            unitIndex++;
        }

        // With the "0" format, values such as 10.6 round to 11 rather than being truncated.
        bool whole = value >= 10d
            || unitIndex == 0
            || Math.Abs(value - Math.Round(value)) < 0.0001;
        string format = whole ? "0" : "0.0";
        return value.ToString(format, CultureInfo.InvariantCulture) + " " + units[unitIndex];
    }

    /// <summary>
    /// Wraps an exception in an Error report with no disks and one USB-DASHBOARD-OPERATION error,
    /// and a blank step gets a default step name. FormatTechnicalDetail appends diagnostic text
    /// only for errors with this code.
    /// </summary>
    internal static ProtectionReport UnexpectedError(Exception exception, string step)
    {
        ProtectionError error = ProtectionError.FromException(
            "USB-DASHBOARD-OPERATION",
            string.IsNullOrWhiteSpace(step) ? "dashboard" : step,
            "local-machine",
            "操作失败，请查看技术详情后重试。",
            true,
            exception);
        return new ProtectionReport(
            OverallState.Error,
            "操作失败",
            error.UserMessage,
            new List<DiskProtectionResult>(),
            new List<ProtectionError> { error });
    }

    /// <summary>
    /// In Inactive mode every disk shows as writable, whatever its Verified flag. In other modes a
    /// verified disk is shown as protected; an unverified disk is red only for the unsafe code and
    /// yellow for anything else, including offline.
    /// </summary>
    private static DashboardDeviceRow CreateDeviceRow(
        DiskProtectionResult disk,
        ProtectionSessionMode mode)
    {
        string status;
        Color statusColor;
        if (mode == ProtectionSessionMode.Inactive)
        {
            status = "保护未开启（可写）";
            statusColor = UiTheme.Off;
        }
        else if (disk.Verified)
        {
            status = "已验证只读";
            statusColor = UiTheme.Protected;
        }
        else
        {
            status = SafeDiskStatus(disk);
            statusColor = IsUnsafeDisk(disk) ? UiTheme.Error : UiTheme.Warning;
        }

        // Blank names and drive letters get fixed placeholders; other values are trimmed.
        return new DashboardDeviceRow(
            string.IsNullOrWhiteSpace(disk.Name) ? "未知 USB 存储设备" : disk.Name.Trim(),
            string.IsNullOrWhiteSpace(disk.DriveLetters) ? "未分配" : disk.DriveLetters.Trim(),
            FormatSize(disk.Size),
            status,
            statusColor);
    }

    /// <summary>
    /// Known typed codes map to fixed text using an ordinal, case-sensitive comparison, and offline
    /// and missing share one message. Any other or absent typed error gives the generic unverified
    /// text, so disk error text is never shown in the status column.
    /// </summary>
    private static string SafeDiskStatus(DiskProtectionResult disk)
    {
        ProtectionError error = disk.TypedError;
        if (error != null)
        {
            if (string.Equals(error.Code, "USB-DISK-UNSAFE", StringComparison.Ordinal))
            {
                return "设备未通过安全检查";
            }
            if (
                string.Equals(error.Code, "USB-DISK-OFFLINE", StringComparison.Ordinal)
                || string.Equals(error.Code, "USB-DISK-MISSING", StringComparison.Ordinal))
            {
                return "设备当前离线";
            }
        }
        return "未验证只读";
    }

    private static bool IsUnsafeDisk(DiskProtectionResult disk)
    {
        return disk.TypedError != null
            && string.Equals(disk.TypedError.Code, "USB-DISK-UNSAFE", StringComparison.Ordinal);
    }

    /// <summary>
    /// Adds one line per non-null report error. In non-Inactive modes, each unverified disk that
    /// has untyped error text adds a generic line in place of that text. The joined result passes
    /// through DiagnosticReportSanitizer; with no lines, an empty string is sanitized.
    /// </summary>
    private static string FormatTechnicalDetail(ProtectionReport report, ProtectionSessionMode mode)
    {
        List<string> lines = new List<string>();
        foreach (ProtectionError error in report.Errors)
        {
            if (error != null)
            {
                lines.Add(ChineseProtectionText.TechnicalLine(error));
                if (
                    string.Equals(error.Code, "USB-DASHBOARD-OPERATION", StringComparison.Ordinal)
                    && error.Diagnostic != null)
                {
                    lines.Add(error.Diagnostic.ToTechnicalText());
                }
            }
        }

        if (mode != ProtectionSessionMode.Inactive)
        {
            IEnumerable<DiskProtectionResult> unverified = report.Disks.Where(
                item => item != null
                    && !item.Verified
                    && item.TypedError == null
                    && !string.IsNullOrWhiteSpace(item.Error));
            foreach (DiskProtectionResult disk in unverified)
            {
                string name = string.IsNullOrWhiteSpace(disk.Name) ? "未知 USB 存储设备" : disk.Name.Trim();
                lines.Add("设备：" + name + "｜说明：设备只读状态尚未验证。");
            }
        }

        return DiagnosticReportSanitizer.Sanitize(string.Join(Environment.NewLine, lines.ToArray()));
    }

    /// <summary>
    /// Errors take priority. The title mode is derived only from the report state, with Off mapping
    /// to Inactive and every other state to Active, not from the session mode. Without errors, a
    /// Chinese report title is used; otherwise each state has a fixed title, and Error shares the
    /// final fallback with any unlisted state.
    /// </summary>
    private static string SafeTitle(ProtectionReport report)
    {
        if (report.Errors.Count != 0)
        {
            ProtectionSessionMode titleMode = report.State == OverallState.Off
                ? ProtectionSessionMode.Inactive
                : ProtectionSessionMode.Active;
            return ChineseProtectionText.TitleFor(report.State, titleMode, report.Errors);
        }
        if (!string.IsNullOrWhiteSpace(report.Title) && ContainsChinese(report.Title))
        {
            return report.Title.Trim();
        }
        if (report.State == OverallState.Protected)
        {
            return "只读保护已开启";
        }
        if (report.State == OverallState.Warning)
        {
            return "保护状态需要注意";
        }
        if (report.State == OverallState.Off)
        {
            return "保护未开启";
        }
        if (report.State == OverallState.Busy)
        {
            return "正在处理";
        }
        return "保护状态异常";
    }

    /// <summary>
    /// Only the first error supplies the detail, even when there are several. Without errors, Off
    /// gets the writable notice and every other state gets the retry hint.
    /// </summary>
    private static string SafeDetail(ProtectionReport report)
    {
        if (report.Errors.Count != 0)
        {
            return ChineseProtectionText.DetailFor(report.Errors[0]);
        }
        if (!string.IsNullOrWhiteSpace(report.Detail) && ContainsChinese(report.Detail))
        {
            return report.Detail.Trim();
        }
        if (report.State != OverallState.Off)
        {
            return "请查看技术详情后重试。";
        }
        return "USB 存储设备当前可以写入。";
    }

    /// <summary>
    /// Matches any UTF-16 unit in U+3400–U+9FFF, which covers CJK Extension A and the main CJK
    /// Unified Ideographs block. Kana-only text, full-width punctuation and surrogate pairs for
    /// supplementary-plane ideographs do not match, so a Latin-only string returns false.
    /// </summary>
    private static bool ContainsChinese(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        foreach (char character in value)
        {
            if (character >= '\u3400' && character <= '\u9FFF')
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Off and any unlisted state use the Off colour.
    /// </summary>
    private static Color ColorFor(OverallState state)
    {
        if (state == OverallState.Protected)
        {
            return UiTheme.Protected;
        }
        if (state == OverallState.Warning)
        {
            return UiTheme.Warning;
        }
        if (state == OverallState.Error)
        {
            return UiTheme.Error;
        }
        if (state == OverallState.Busy)
        {
            return UiTheme.Busy;
        }
        return UiTheme.Off;
    }

    /// <summary>
    /// Mode decides first. RecoveryRequired and Inactive give fixed lines, and Inactive counts
    /// every disk entry as writable, null entries included. Other modes build the lines from the
    /// report's evidence values.
    /// </summary>
    private static void CreateSummaries(
        ProtectionReport report,
        ProtectionSessionMode mode,
        bool isHomeEdition,
        out string officialPolicySummary,
        out string compatibilityPolicySummary,
        out string deviceSummary)
    {
        if (mode == ProtectionSessionMode.RecoveryRequired)
        {
            officialPolicySummary = "正式策略：需要安全恢复";
            compatibilityPolicySummary = "兼容设置：需要安全恢复";
            deviceSummary = "当前设备：恢复完成后复检";
            return;
        }

        if (mode == ProtectionSessionMode.Inactive)
        {
            officialPolicySummary = "正式策略：未由本软件开启";
            compatibilityPolicySummary = "兼容设置：未由本软件开启";
            deviceSummary = report.Disks.Count == 0
                ? "当前设备：未发现 USB 存储"
                : "当前设备：" + report.Disks.Count.ToString() + " 个，可写";
            return;
        }

        // NotApplicable official evidence gets the home-edition text only when isHomeEdition is
        // set; otherwise the generic mapping applies.
        officialPolicySummary =
            isHomeEdition && report.OfficialPolicyEvidence == VerificationEvidence.NotApplicable
                ? "正式策略：家庭版不作为绿色依据"
                : EvidenceSummary("正式策略", report.OfficialPolicyEvidence);
        compatibilityPolicySummary = EvidenceSummary("兼容设置", report.CompatibilityPolicyEvidence);

        // Unverified and NotApplicable device evidence produce fixed texts. Otherwise the line
        // shows verified/total; for example, 2 verified of 3 with Failed evidence gives "2/3" plus
        // the anomaly suffix. Only Verified evidence gets the all-read-only suffix. The total
        // includes null entries, which never count as verified.
        int verifiedCount = report.Disks.Count(disk => disk != null && disk.Verified);
        if (report.DeviceEvidence == VerificationEvidence.Unverified)
        {
            deviceSummary = "当前设备：未完成验证";
            return;
        }
        if (report.DeviceEvidence == VerificationEvidence.NotApplicable)
        {
            deviceSummary = "当前设备：未接入设备";
            return;
        }
        deviceSummary = "当前设备："
            + verifiedCount.ToString()
            + "/"
            + report.Disks.Count.ToString()
            + (report.DeviceEvidence == VerificationEvidence.Verified
                ? " 个已验证只读"
                : " 个已验证，存在异常");
    }

    /// <summary>
    /// Unverified and any unlisted evidence value fall through to the not-completed text.
    /// </summary>
    private static string EvidenceSummary(string label, VerificationEvidence evidence)
    {
        if (evidence == VerificationEvidence.Verified)
        {
            return label + "：已验证";
        }
        if (evidence == VerificationEvidence.Failed)
        {
            return label + "：验证失败";
        }
        if (evidence == VerificationEvidence.NotApplicable)
        {
            return label + "：不适用";
        }
        return label + "：未完成验证";
    }

    /// <summary>
    /// Null errors are skipped, and codes are compared ordinally and case-sensitively.
    /// </summary>
    private static bool HasErrorCode(ProtectionReport report, string code)
    {
        return report.Errors.Any(
            error => error != null && string.Equals(error.Code, code, StringComparison.Ordinal));
    }

    /// <summary>
    /// A null result, a null primary failure or a blank reason gives the fixed fallback; otherwise
    /// the primary failure's Chinese reason is shown as is.
    /// </summary>
    private static string PauseFailureDetail(PauseResult result)
    {
        if (
            result == null
            || result.Failure == null
            || string.IsNullOrWhiteSpace(result.Failure.ChineseReason))
        {
            return "暂停保护未通过完整安全复检，请查看技术详情。";
        }
        return result.Failure.ChineseReason;
    }

    /// <summary>
    /// Failures come first, then warnings, one section each. A section holds the code, the reason
    /// (a fallback if blank) and optional diagnostic text. Sections are separated from the existing
    /// text and from each other by a blank line. A null result adds nothing, and the combined text,
    /// including the existing part, is sanitized again.
    /// </summary>
    private static string AppendPauseDetail(string existing, PauseResult result)
    {
        List<string> sections = new List<string>();
        if (!string.IsNullOrWhiteSpace(existing))
        {
            sections.Add(existing);
        }

        if (result != null)
        {
            foreach (PauseFailure failure in result.Failures.Concat(result.Warnings))
            {
                if (failure != null)
                {
                    string reason = string.IsNullOrWhiteSpace(failure.ChineseReason)
                        ? "暂停保护步骤未完成。"
                        : failure.ChineseReason;
                    string section = "错误代码：" + failure.ErrorCode + "｜说明：" + reason;
                    if (failure.Diagnostic != null)
                    {
                        section = section + Environment.NewLine + failure.Diagnostic.ToTechnicalText();
                    }
                    sections.Add(section);
                }
            }
        }

        return DiagnosticReportSanitizer.Sanitize(
            string.Join(Environment.NewLine + Environment.NewLine, sections.ToArray()));
    }
}
