/*
 * Holds one display row of the dashboard's device list.
 */
using System.Drawing;

namespace UsbReadOnlyGuard {
internal sealed class DashboardDeviceRow {
  internal DashboardDeviceRow(string device, string drives, string capacity,
                              string status, Color statusColor) {
    Device = device;
    Drives = drives;
    Capacity = capacity;
    Status = status;
    StatusColor = statusColor;
  }

  /// <summary>
  /// The values are set only by the constructor and stored as given, with no null checks.
  /// </summary>
  public string Device { get; private set; }
  public string Drives { get; private set; }
  public string Capacity { get; private set; }
  public string Status { get; private set; }
  public Color StatusColor { get; private set; }
}
}
