/*
 * Turns protection errors, step names and target names into the Chinese text shown to users, and
 * builds a single-line technical summary. TitleFor picks a heading from the first non-null error's
 * code, falling back to the overall state and session mode. DetailFor maps a code to an
 * explanation. StepFor and TargetFor translate free-form step and target strings. TechnicalLine
 * calls all of these for one error, filters the printed code through SafeCode, and joins the parts
 * with full-width bars. Every method returns a fixed fallback string when nothing matches, so
 * callers always get displayable text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UsbReadOnlyGuard {
internal static class ChineseProtectionText {
  /// <summary>
  /// Returned by DetailFor for any code its branches do not recognise, including the USB-UNKNOWN
  /// used for a null error or a null code.
  /// </summary>
  private const string GenericDetail = "保护操作未完成，请记录诊断编号后联系服务人员。";

  /// <summary>
  /// Only the first non-null entry of errors is consulted; later errors never affect the title. The
  /// code checks run in order, so a more specific prefix must stay above a broader one. State and
  /// mode are consulted only when the code matched nothing, or when it is empty because there were
  /// no errors.
  /// </summary>
  internal static string TitleFor(
      OverallState state,
      ProtectionSessionMode mode,
      IList<ProtectionError> errors) {
    ProtectionError first = First(errors);
    // An empty code fails every StartsWith and equality test below, so control reaches the state
    // and mode checks.
    string code = first == null ? string.Empty : first.Code ?? string.Empty;
    // Must stay above the plain USB-AUDIT- test, which would otherwise also match policy codes and
    // give them the generic audit title.
    if (code.StartsWith("USB-AUDIT-POLICY-", StringComparison.Ordinal)) {
      return "Windows 可移动存储审核策略需要检查";
    }
    if (code.StartsWith("USB-AUDIT-", StringComparison.Ordinal)) {
      return "USB 审计事件需要检查";
    }
    // Exact match placed before the USB-JOURNAL- prefix test; moved below it, a load failure would
    // get the recovery title instead.
    if (code == "USB-JOURNAL-LOAD") {
      return "无法读取保护状态";
    }
    if (code.StartsWith("USB-JOURNAL-", StringComparison.Ordinal) ||
        code.StartsWith("USB-RECOVERY-", StringComparison.Ordinal) ||
        code == "USB-RESTORE-INCOMPLETE") {
      return "USB 保护需要安全恢复";
    }
    if (code == "USB-DISK-VERIFY" ||
        code.StartsWith("USB-IDENTITY", StringComparison.Ordinal)) {
      return "USB 设备验证失败";
    }
    if (code == "USB-DISK-PROTECT") {
      return "USB 设备只读设置未完成";
    }
    if (code.StartsWith("USB-POLICY-", StringComparison.Ordinal)) {
      return "系统只读策略需要检查";
    }
    if (code.StartsWith("USB-SERVICE-", StringComparison.Ordinal)) {
      return "USB 保护服务状态异常";
    }
    if (code.StartsWith("TALRANO-PAUSE-MONITOR-", StringComparison.Ordinal) ||
        code == "TALRANO-AUDIT-START" ||
        code == "TALRANO-AUDIT-STOP" ||
        code.StartsWith("TALRANO-INTENT-RELOAD", StringComparison.Ordinal)) {
      return "USB 保护服务状态需要检查";
    }
    if (code.StartsWith("TALRANO-FULL-RESTORE-", StringComparison.Ordinal)) {
      return "完全恢复需要检查";
    }
    if (code.StartsWith("TALRANO-DEVICE-", StringComparison.Ordinal)) {
      return "USB 设备放行需要检查";
    }
    if (code == "XZKS-INTENT-PAUSED") {
      return "保护已暂停";
    }
    if (code == "USB-PLATFORM-UNSUPPORTED") {
      return "当前 Windows 系统不受支持";
    }
    // A busy state wins over recovery mode. For example, no errors with state Busy and mode
    // RecoveryRequired gives the in-progress title.
    if (code == "USB-OPERATION-BUSY" || state == OverallState.Busy) {
      return "USB 保护操作正在进行";
    }
    // Mode is checked before the plain states, so with no errors, state Protected and
    // RecoveryRequired, the recovery title is returned, not the protected one.
    if (mode == ProtectionSessionMode.RecoveryRequired) {
      return "USB 保护需要安全恢复";
    }
    if (state == OverallState.Protected) {
      return "USB 只读保护已开启";
    }
    if (state == OverallState.Warning) {
      return "USB 保护状态需要注意";
    }
    if (state == OverallState.Unprotected) {
      return "USB 只读保护未开启";
    }
    return "USB 保护状态异常";
  }

  /// <summary>
  /// Codes are compared ordinally and case-sensitively. Exact audit-policy codes sit before the
  /// USB-AUDIT-POLICY- prefix, and that prefix sits before USB-AUDIT-, so reordering these tests
  /// would hide the specific texts.
  /// </summary>
  internal static string DetailFor(ProtectionError error) {
    // A null error or null code becomes USB-UNKNOWN, which no branch matches, so the result is
    // GenericDetail.
    string code = error == null ? "USB-UNKNOWN" : error.Code ?? "USB-UNKNOWN";
    if (code == "USB-AUDIT-POLICY-EXTERNAL") {
      return "检测到管理员已更改可移动存储审核策略；本产品已保留该值，不会覆盖管理员设置。";
    }
    if (code.StartsWith("USB-AUDIT-SUBSCRIPTION-", StringComparison.Ordinal)) {
      return "Windows 安全审核订阅或书签处理失败，已停止不可信事件交付并保留诊断信息。";
    }
    if (code.StartsWith("USB-AUDIT-DEVICE-", StringComparison.Ordinal)) {
      return "USB 设备映射证据不足、冲突或已过期，事件不会作为 USB 存储日志送往下游。";
    }
    // These three exact codes must stay above the general USB-AUDIT-POLICY- prefix test below, or
    // they would get its text.
    if (code == "USB-AUDIT-POLICY-SNAPSHOT-FIELD-MISSING") {
      return "可移动存储审核策略所有权记录缺少关键阶段字段；为避免误认所有权，未读取或更改系统策略。";
    }
    if (code == "USB-AUDIT-POLICY-SNAPSHOT-UNSAFE") {
      return "可移动存储审核策略所有权记录包含不可安全恢复的原始值；为避免误写系统策略，已停止恢复。";
    }
    if (code == "USB-AUDIT-POLICY-UNCHANGED-UNSAFE") {
      return "Windows 返回的审核策略为“保持不变”，无法确认可恢复原值；系统策略未更改。";
    }
    if (code.StartsWith("USB-AUDIT-POLICY-", StringComparison.Ordinal)) {
      return "Windows 可移动存储审核策略操作未完成，已保留所有权诊断信息供安全恢复。";
    }
    if (code.StartsWith("USB-AUDIT-", StringComparison.Ordinal)) {
      return "Windows 安全审计事件无法被可靠解析，已保留原始诊断信息供排查。";
    }
    if (code.StartsWith("TALRANO-PAUSE-MONITOR-", StringComparison.Ordinal)) {
      return "暂停保护监视线程未能安全启动、恢复或停止。";
    }
    if (code.StartsWith("TALRANO-INTENT-RELOAD", StringComparison.Ordinal)) {
      return "已保存暂停设置，但后台服务未能立即确认最新保护意图。";
    }
    if (code == "TALRANO-AUDIT-START") {
      return "可移动存储审计记录未能启动，保护操作将继续并保留诊断。";
    }
    if (code == "TALRANO-AUDIT-STOP") {
      return "可移动存储审计未能安全停止；已保留详细诊断，完全恢复不会把未完成的日志收尾误报为成功。";
    }
    // Full-restore codes without a listed subcode get the inner default about the final report,
    // not GenericDetail.
    if (code.StartsWith("TALRANO-FULL-RESTORE-", StringComparison.Ordinal)) {
      switch (code) {
        case "TALRANO-FULL-RESTORE-BARRIER-BUSY":
          return "完全恢复安全屏障正由另一项操作占用，本次恢复未进入写保护或清理阶段。";
        case "TALRANO-FULL-RESTORE-GATE-BUSY":
          return "另一项完全恢复操作正在进行，本次操作未开始。";
        case "TALRANO-FULL-RESTORE-PAUSE":
          return "未能安全暂停保护，未继续删除产品数据。";
        case "TALRANO-FULL-RESTORE-DISK-WRITABLE":
          return "未能确认所有目标 USB 磁盘已经可写，未继续删除产品数据。";
        case "TALRANO-FULL-RESTORE-AUDIT-CONFLICT":
          return "检测到外部审计策略变更，已保留外部策略并记录到最终报告。";
        case "TALRANO-FULL-RESTORE-AUDIT-STOP":
          return "审计停止或所属策略恢复失败，后续服务和数据删除步骤已停止，并已记录部分完成报告。";
        case "TALRANO-FULL-RESTORE-SERVICE-CONFLICT":
          return "同名服务的完整身份不匹配，已保留该服务并记录冲突。";
        case "TALRANO-FULL-RESTORE-SERVICE":
          return "产品服务未能完成安全停止或删除，已记录部分完成结果。";
        case "TALRANO-FULL-RESTORE-DELETE":
          return "部分产品运行数据未能删除，保留目录未受影响。";
        case "TALRANO-FULL-RESTORE-MARKER":
          return "未能安全写入完全恢复标记，已阻止自动重新安装。";
        case "TALRANO-FULL-RESTORE-HANDOFF":
          return "安全清理交接未能完成，已保留部分完成报告和恢复证据。";
        case "TALRANO-FULL-RESTORE-RECOVERY":
          return "检测到未完成的完全恢复交接，但保留证据未能通过安全验证；程序已停止启动，且不会自动安装或修复服务。";
        case "TALRANO-FULL-RESTORE-REPLAY":
          return "完全恢复交接清单已被认领、缺失或与本次恢复不匹配，未执行任何待清理目录。";
        case "TALRANO-FULL-RESTORE-RELEASE":
          return "完全恢复已保持为部分完成，但安全锁释放出现异常，诊断已追加到同一份报告。";
        case "TALRANO-FULL-RESTORE-REPORT":
          return "最终恢复报告未能完整写入保留目录。";
        default:
          return "完全恢复未能全部完成，请查看保留的最终报告。";
      }
    }
    // Remaining codes need an exact match. Some codes, such as USB-DISK-PROTECT, also have a title
    // in TitleFor; others fall to GenericDetail.
    switch (code) {
      case "TALRANO-DEVICE-CONTROL-FREEZE":
        return "Microsoft Defender Device Control 未能确认全局只读安全屏障；所有设备继续保持只读，未执行放行。";
      case "TALRANO-DEVICE-CONTROL-APPLY":
        return "Microsoft Defender Device Control 未能确认所选设备放行策略；所有设备继续保持只读。";
      case "TALRANO-DEVICE-CONTROL-FALLBACK":
        return "设备级内核策略发生异常，已尝试切换到全局只读保底；请查看完整技术信息。";
      case "TALRANO-DEVICE-CONTROL-UNAVAILABLE":
        return "当前系统未运行 Microsoft Defender for Endpoint，无法保证按设备分别开放写入；全局只读与安全恢复仍可正常使用。";
      case "TALRANO-DEVICE-IDENTITY":
        return "当前 USB 设备缺少可供内核策略精确匹配的即插即用身份，未开放写入。";
      case "TALRANO-DEVICE-IDENTITY-DUPLICATE":
        return "检测到重复的 USB 即插即用身份，无法安全区分设备，未开放写入。";
      case "TALRANO-DEVICE-APPROVAL-REQUIRED":
        return "USB 设备集合已发生变化；系统已切换为全局只读，等待用户重新确认可写设备。";
      case "XZKS-INTENT-PAUSED":
        return "USB 设备可正常读写；读写审计仍在运行。";
      case "USB-CLIENT-UNAUTHORIZED":
        return "当前程序未通过保护服务身份验证。";
      case "USB-CONFIG-CAS":
      case "USB-CONFIG-STALE":
        return "设备配置已被其他操作更新，请重新检查。";
      case "USB-CONFIG-INVALID":
        return "设备保护配置无效，已停止更改。";
      case "USB-CONFIG-LOAD":
        return "设备保护配置读取失败。";
      case "USB-DASHBOARD-OPERATION":
        return "界面操作未完成，请重新尝试。";
      case "USB-DEVICE-AMBIGUOUS":
        return "检测到重复或不明确的 USB 设备记录。";
      case "USB-DEVICE-KEY-INVALID":
        return "USB 设备身份信息不足，无法安全配置。";
      case "USB-DEVICE-OFFLINE":
        return "USB 设备当前未连接。";
      case "USB-DISK-CONFLICT":
        return "磁盘现有设置与本软件记录冲突，已保留现有设置。";
      case "USB-DISK-DRIFT":
        return "磁盘状态在操作期间发生变化，已停止更改。";
      case "USB-DISK-MISSING":
      case "USB-DISK-OFFLINE":
        return "USB 存储设备当前离线。";
      case "USB-DISK-PROTECT":
        return "无法完成 USB 存储设备只读设置。";
      case "USB-DISK-RESTORE":
        return "无法安全恢复该磁盘的可写状态。";
      case "USB-DISK-UNSAFE":
        return "USB 存储设备未通过安全身份检查。";
      case "USB-DISK-VERIFY":
        return "物理磁盘身份已变化或无法完成验证。";
      case "USB-IDENTITY":
        return "无法取得可靠的 USB 设备身份。";
      case "USB-IDENTITY-AMBIGUOUS":
        return "USB 设备身份信息存在歧义。";
      case "USB-IDENTITY-DUPLICATE":
        return "检测到重复的 USB 设备身份。";
      case "USB-INVENTORY":
        return "无法完整读取当前 USB 存储设备列表。";
      case "USB-JOURNAL-AMBIGUOUS":
        return "发现多份不一致的保护状态记录。";
      case "USB-JOURNAL-CONFLICT":
        return "保护状态已被其他操作更新，请重新检查。";
      case "USB-JOURNAL-DELETE":
        return "已完成恢复，但旧保护状态记录未能清理。";
      case "USB-JOURNAL-INVALID":
        return "保护状态记录无效，必须先安全恢复。";
      case "USB-JOURNAL-LOAD":
        return "状态文件读取或安全升级失败。";
      case "USB-JOURNAL-MISSING":
        return "缺少完成当前保护所需的状态记录。";
      case "USB-JOURNAL-RECOVERY":
        return "保护状态记录需要继续安全恢复。";
      case "USB-JOURNAL-SAVE":
        return "无法安全保存保护状态记录。";
      case "USB-JOURNAL-UNEXPECTED":
        return "检测到与当前模式不一致的保护状态记录。";
      case "XZKS-JOURNAL-TAKEOVER-OBSERVE":
        return "无法读取当前写保护策略或 USB 磁盘状态，未执行接管恢复。";
      case "XZKS-JOURNAL-TAKEOVER-POLICY":
        return "写保护策略值类型异常，已停止接管并保留现状。";
      case "XZKS-JOURNAL-TAKEOVER-IDENTITY":
        return "存在身份无法唯一确认的 USB 磁盘，已停止接管，未修改磁盘。";
      case "XZKS-JOURNAL-TAKEOVER-DISK":
        return "无法读取 USB 磁盘当前只读属性，已停止接管。";
      case "XZKS-JOURNAL-TAKEOVER-SAVE":
      case "XZKS-JOURNAL-TAKEOVER-PREPARE":
      case "XZKS-JOURNAL-TAKEOVER-CHECKPOINT":
        return "无法建立并保存新的安全恢复记录，原记录和系统设置已保留。";
      case "XZKS-JOURNAL-TAKEOVER-RESTORE":
      case "XZKS-JOURNAL-TAKEOVER-INCOMPLETE":
        return "已替换损坏记录，但 USB 保护状态尚未完成同步，请查看完整原因。";
      case "XZKS-JOURNAL-TAKEOVER-DELETE":
        return "USB 已恢复可写，但接管恢复记录未能清理。";
      case "USB-MODE-INVALID":
        return "请求的 USB 保护模式无效。";
      case "USB-OPERATION-BUSY":
        return "另一个保护操作正在进行，请稍后重新检查。";
      case "USB-OPERATION-FAILED":
        return "USB 保护操作未能完成。";
      case "USB-OPERATION-GATE":
        return "暂时无法取得保护操作权限，请稍后重试。";
      case "USB-OWNERSHIP-AMBIGUOUS":
        return "无法确认现有设置是否由本软件创建，已保留现状。";
      case "USB-PLATFORM-UNSUPPORTED":
        return "当前 Windows 版本或版本类型不支持此保护功能。";
      case "USB-POLICY-CONFLICT":
        return "系统策略已被管理员修改，已保留管理员的新设置。";
      case "USB-POLICY-DRIFT":
        return "系统策略在操作期间发生变化，已停止更改。";
      case "USB-POLICY-EXTERNAL":
        return "检测到外部只读策略，本软件不会覆盖该设置。";
      case "USB-POLICY-OPTIONAL":
        return "辅助只读设置未完全生效，请检查当前设备状态。";
      case "USB-POLICY-OPTIONAL-CONFLICT":
        return "辅助设置与管理员设置冲突，已保留管理员设置。";
      case "USB-POLICY-PROTECT":
        return "无法完成 Windows USB 写入限制设置。";
      case "USB-POLICY-RESTORE":
        return "无法安全恢复原有 Windows 策略设置。";
      case "USB-POLICY-RESTORE-VERIFY":
        return "原有 Windows 策略已尝试恢复，但未能完成验证。";
      case "USB-POLICY-VERIFY":
        return "Windows USB 写入限制未能通过验证。";
      case "USB-PROTOCOL-INVALID":
        return "保护程序与服务之间的通信数据无效。";
      case "USB-RECONCILE-FAILED":
        return "当前 USB 设备状态未能完成同步。";
      case "USB-RECOVERY-INCOMPLETE":
        return "安全恢复尚未完成，请继续恢复。";
      case "USB-RECOVERY-PENDING":
        return "检测到待完成的保护恢复，请继续处理。";
      case "USB-RECOVERY-REVIEW":
        return "恢复结果需要人工复核，系统现有设置已保留。";
      case "USB-RESTORE-INCOMPLETE":
        return "部分原有设置尚未恢复，请继续安全恢复。";
      case "USB-SERVICE-CLEANUP":
        return "保护服务清理未完成，请重新检查。";
      case "USB-SERVICE-COMMAND":
        return "保护服务未能完成请求。";
      case "USB-SERVICE-DRAIN":
        return "保护服务未能进入安全维护状态。";
      case "USB-SERVICE-DRAIN-EXIT":
        return "保护服务未能退出维护状态。";
      case "USB-SERVICE-DRAINING":
        return "保护服务正在进入安全维护状态。";
      case "USB-SERVICE-ERROR":
        return "保护服务报告了异常状态。";
      case "USB-SERVICE-HEALTH":
        return "无法确认保护服务的当前状态。";
      case "USB-SERVICE-PIPE-STOP":
        return "保护服务通信通道未能安全停止。";
      case "USB-SERVICE-QUEUE-STOP":
        return "保护服务仍有操作尚未安全结束。";
      case "USB-SERVICE-RECONCILE":
        return "保护服务未能完成设备状态同步。";
      case "USB-SERVICE-RECOVERY":
        return "保护服务未能完成启动恢复。";
      case "USB-SERVICE-START":
        return "保护服务未能正常启动。";
      case "USB-SERVICE-STOP-TIMEOUT":
        return "保护服务停止超时，请稍后重新检查。";
      case "USB-SERVICE-UNHEALTHY":
        return "保护服务未安装、未运行或版本不匹配。";
      case "USB-SERVICE-VERSION-MISMATCH":
        return "保护程序与已安装服务版本不一致。";
      case "USB-STATE-MIGRATION":
        return "旧状态安全升级失败，已保留原有设置。";
      case "USB-STARTUP-MAINTENANCE":
        return "程序已进入启动维护界面，请选择需要执行的操作。";
      case "USB-STARTUP-MANUAL":
        return "程序已就绪，等待用户手动检查环境或开启保护。";
      case "USB-UNINSTALL-PREPARED":
        return "系统已准备卸载保护服务。";
      case "USB-UNINSTALL-RESTORE":
        return "卸载前未能完整恢复本软件创建的设置。";
      default:
        return GenericDetail;
    }
  }

  /// <summary>
  /// Input is trimmed and lower-cased with the invariant culture, so " Verify-Disk " matches
  /// verify-disk. Null or unknown steps give the generic processing label.
  /// </summary>
  internal static string StepFor(string step) {
    switch ((step ?? string.Empty).Trim().ToLowerInvariant()) {
      case "inspect":
      case "inspection":
        return "检查";
      case "verify":
        return "验证";
      case "verify-disk":
        return "验证磁盘";
      case "protect-disk":
      case "set-disk-read-only":
        return "设置磁盘只读";
      case "restore-disk":
        return "恢复磁盘设置";
      case "inventory":
      case "enumerate":
        return "读取设备列表";
      case "load-journal":
      case "load":
        return "读取状态";
      case "save-journal":
      case "save":
        return "保存状态";
      case "delete":
      case "delete-journal":
        return "清理状态";
      case "recover":
      case "recovery":
      case "takeover-recovery":
        return "安全恢复";
      case "reconcile":
        return "同步设备状态";
      case "set-policy":
      case "protect-policy":
        return "设置系统策略";
      case "restore-policy":
        return "恢复系统策略";
      case "verify-policy":
        return "验证系统策略";
      case "dashboard":
        return "界面操作";
      case "start-service":
      case "service-start":
        return "启动保护服务";
      case "service-stop":
      case "stop-service":
        return "停止保护服务";
      case "install-service":
        return "安装保护服务";
      case "uninstall-service":
        return "卸载保护服务";
      case "prepare-uninstall":
        return "准备卸载";
      case "prepare-update":
        return "准备更新";
      case "command":
        return "执行服务请求";
      case "start-pause-lifetime-monitor":
        return "启动暂停监视线程";
      case "stop-pause-lifetime-monitor":
        return "停止暂停监视线程";
      case "rollback-pause-monitor-start":
      case "resume-after-pause-monitor-start":
        return "恢复自动保护队列";
      case "reload-protection-intent":
        return "重读保护意图";
      case "recheck-protection-intent":
        return "复检保护状态";
      case "stop-and-restore-audit":
        return "停止审计并恢复所属策略";
      case "launch-restore-handoff":
        return "启动安全清理交接";
      case "resume-restore-handoff":
        return "继续安全清理交接";
      case "full-restore":
        return "执行完全恢复";
      case "ensure-audit-running":
        return "启动审计记录";
      default:
        return "处理";
    }
  }

  /// <summary>
  /// Null becomes empty and is trimmed. Unknown values get the generic system-component label, so
  /// the raw target string never appears in the output.
  /// </summary>
  internal static string TargetFor(string target) {
    string value = (target ?? string.Empty).Trim();
    // Tested case-insensitively before the lower-cased switch. A path such as \\.\PhysicalDrive3
    // maps to the physical-disk label, so the drive number is not shown.
    if (value.StartsWith("\\\\.\\PhysicalDrive", StringComparison.OrdinalIgnoreCase)) {
      return "USB 物理磁盘";
    }
    switch (value.ToLowerInvariant()) {
      case "protection-state":
      case "journal":
        return "保护状态";
      case "write-protection-policy":
        return "USB 写保护策略";
      case "physical-disk":
        return "USB 物理磁盘";
      case "configuration":
      case "device-policy":
        return "设备保护配置";
      case "policy":
      case "official-policy":
        return "Windows 正式策略";
      case "compatibility-policy":
        return "Windows 兼容设置";
      case "disk":
      case "usb-disk":
      case "usb-storage":
        return "USB 存储设备";
      case "device":
      case "usb-device":
        return "USB 设备";
      case "inventory":
        return "USB 设备列表";
      case "service":
      case "protection-service":
        return "USB 保护服务";
      case "service-worker":
        return "USB 保护服务工作线程";
      case "protection-intent":
        return "保护意图";
      case "removable-storage-audit":
        return "可移动存储审计";
      case "audit-policy":
        return "审计策略";
      case "owned-files-handoff":
        return "待清理的产品文件";
      case "restore-handoff-manifest":
        return "安全清理交接清单";
      case "restore-handoff-launch":
        return "安全清理助手启动";
      case "restore-handoff-claim":
        return "安全清理交接认领";
      case "restore-helper-cleanup":
        return "安全清理助手退出清理";
      case "runtime-root":
        return "产品运行目录";
      case "install-root":
        return "产品安装目录";
      case "full-restore-barrier":
        return "完全恢复安全屏障";
      case "transaction-state":
        return "恢复事务状态";
      case "full-restore-lock":
        return "完全恢复操作锁";
      case "full-restore-completed":
        return "完全恢复完成标记";
      case "final-report":
        return "完全恢复最终报告";
      case "machine":
      case "local-machine":
        return "本机系统";
      case "dashboard":
        return "软件界面";
      default:
        return "相关系统组件";
    }
  }

  /// <summary>
  /// Builds code, step, target and detail in that fixed order, then adds the native code and
  /// technical message only when present. A null error still yields a full line with USB-UNKNOWN
  /// and the fallback labels.
  /// </summary>
  internal static string TechnicalLine(ProtectionError error) {
    // Only the printed code is filtered. DetailFor still receives the raw error, so an XZKS- code
    // gets its own detail text even though it prints as USB-UNKNOWN.
    string code = SafeCode(error == null ? null : error.Code);
    string line = "错误代码：" + code +
                  "｜步骤：" + StepFor(error == null ? null : error.Step) +
                  "｜目标：" + TargetFor(error == null ? null : error.Target) +
                  "｜说明：" + DetailFor(error);
    // The native code is printed with the invariant culture so its digits do not depend on the
    // user's regional settings.
    if (error != null && error.HasNativeCode) {
      line += "｜系统代码：" +
              error.NativeCode.ToString(CultureInfo.InvariantCulture);
    }
    // The technical message is appended only if it is non-blank, differs ordinally from the user
    // message, and contains CJK characters. An English-only message is therefore left out.
    if (error != null &&
        !string.IsNullOrWhiteSpace(error.TechnicalMessage) &&
        !string.Equals(error.TechnicalMessage, error.UserMessage,
                       StringComparison.Ordinal) &&
        ContainsChineseText(error.TechnicalMessage)) {
      // The message is trimmed and sanitized first. If nothing but whitespace remains, the
      // technical section is dropped instead of being printed empty.
      string cleaned = DiagnosticReportSanitizer.Sanitize(
          error.TechnicalMessage.Trim());
      if (!string.IsNullOrWhiteSpace(cleaned)) {
        line += "｜技术信息：" + cleaned;
      }
    }
    return line;
  }

  private static bool ContainsChineseText(string value) {
    if (string.IsNullOrEmpty(value)) {
      return false;
    }
    foreach (char character in value) {
      // Tests each UTF-16 code unit against U+3400 to U+9FFF. Full-width punctuation such as the
      // bar separator lies outside this range and does not count.
      if (character >= '\u3400' && character <= '\u9FFF') {
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Skips null entries and returns the first real error, or null when the list is null, empty or
  /// all nulls.
  /// </summary>
  private static ProtectionError First(IList<ProtectionError> errors) {
    if (errors == null) {
      return null;
    }
    foreach (ProtectionError error in errors) {
      if (error != null) {
        return error;
      }
    }
    return null;
  }

  /// <summary>
  /// Any code that is blank, longer than 64 characters, or not starting with USB- or TALRANO-
  /// becomes USB-UNKNOWN.
  /// </summary>
  private static string SafeCode(string code) {
    if (string.IsNullOrWhiteSpace(code) ||
        code.Length > 64 ||
        !code.StartsWith("USB-", StringComparison.Ordinal) && !code.StartsWith("TALRANO-", StringComparison.Ordinal)) {
      return "USB-UNKNOWN";
    }
    // Only A–Z, 0–9 and hyphen are allowed. For example, USB-disk fails on the lowercase d and
    // becomes USB-UNKNOWN.
    foreach (char c in code) {
      bool allowed = c >= 'A' && c <= 'Z' ||
                     c >= '0' && c <= '9' ||
                     c == '-';
      if (!allowed) {
        return "USB-UNKNOWN";
      }
    }
    return code;
  }
}
}
