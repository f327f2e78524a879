/*
 * Routes the three protection-changing dashboard actions to the controller and supplies their
 * progress text and operation names. Execute and BusyMessage throw for any other action kind,
 * while OperationName falls back to a generic name. Adding a new action kind means updating all
 * three switches.
 */
using System;

namespace UsbReadOnlyGuard {
internal sealed class DashboardProtectionActionDispatcher {
  private readonly ProtectionController controller;

  internal DashboardProtectionActionDispatcher(
      ProtectionController controller) {
    if (controller == null) {
      throw new ArgumentNullException("controller");
    }
    this.controller = controller;
  }

  /// <summary>
  /// Runs synchronously on the calling thread and returns the controller's report; controller
  /// exceptions are not caught here.
  /// </summary>
  internal ProtectionReport Execute(DashboardActionKind action) {
    switch (action) {
      case DashboardActionKind.Enable:
        return controller.Enable();
      case DashboardActionKind.Disable:
        return controller.Disable();
      case DashboardActionKind.Recover:
        return controller.Recover();
      default:
        throw new InvalidOperationException(
            "The dashboard action is not a protection mutation: " +
            action + ".");
    }
  }

  /// <summary>
  /// Throws rather than returning empty text, so a non-mutation action kind that reaches the
  /// progress display fails loudly.
  /// </summary>
  internal static string BusyMessage(DashboardActionKind action) {
    switch (action) {
      case DashboardActionKind.Enable:
        return "正在应用只读保护，请勿关闭程序。";
      case DashboardActionKind.Disable:
        return "正在关闭本软件设置的只读保护，请勿关闭程序。";
      case DashboardActionKind.Recover:
        return "正在继续安全恢复并重新核对保护状态，请勿关闭程序。";
      default:
        throw new InvalidOperationException(
            "The dashboard action has no mutation progress text: " +
            action + ".");
    }
  }

  /// <summary>
  /// Never throws: unknown kinds get the generic name dashboard-action, so this can label any
  /// action kind.
  /// </summary>
  internal static string OperationName(DashboardActionKind action) {
    switch (action) {
      case DashboardActionKind.Enable:
        return "enable";
      case DashboardActionKind.Disable:
        return "disable";
      case DashboardActionKind.Recover:
        return "recover";
      default:
        return "dashboard-action";
    }
  }
}
}
