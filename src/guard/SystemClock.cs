/*
 * Supplies the real UTC time through IClock and an IServiceHealth that reports the service as
 * entirely absent.
 */
using System;

namespace UsbReadOnlyGuard
{
    internal sealed class SystemClock : IClock
    {
        public DateTime UtcNow { get { return DateTime.UtcNow; } }
    }

    /// <summary>
    /// Every flag is false and the version is empty.
    /// </summary>
    internal sealed class AbsentServiceHealth : IServiceHealth
    {
        public bool IsInstalled { get { return false; } }
        public bool IsRunning { get { return false; } }
        public bool IsAutomaticStart { get { return false; } }
        public string ProductVersion { get { return string.Empty; } }
        public bool IsVersionCompatible { get { return false; } }
    }
}
