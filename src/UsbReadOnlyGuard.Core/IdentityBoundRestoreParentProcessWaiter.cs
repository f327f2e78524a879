/*
 * Waits for a parent process only if the process now holding that ID has the expected start time.
 * The kernel opens the ID once, the session's start time is compared with the expected one, and
 * the wait then runs on that same session. A process that cannot be opened, or one whose start
 * time differs, is treated as already exited.
 */
using System;

namespace UsbReadOnlyGuard;

/// <summary>Opens the exact manifest process identity once and waits on that handle.</summary>
internal sealed class IdentityBoundRestoreParentProcessWaiter
    : IIdentityBoundRestoreParentProcessWaiter
{
    private readonly IRestoreParentProcessKernel kernel;

    internal IdentityBoundRestoreParentProcessWaiter(IRestoreParentProcessKernel kernel)
    {
        if (kernel == null)
        {
            throw new ArgumentNullException("kernel");
        }
        this.kernel = kernel;
    }

    public bool WaitForExit(int processId, DateTime expectedStartedUtc, TimeSpan timeout)
    {
        if (processId <= 0
            || expectedStartedUtc.Kind != DateTimeKind.Utc
            || expectedStartedUtc.Ticks <= 0)
        {
            throw new ArgumentException("A complete parent process identity is required.");
        }
        using (IRestoreParentProcessSession session = kernel.Open(processId))
        {
            if (session == null)
            {
                return true;
            }
            // Start times are compared in whole milliseconds of 10,000 ticks each, so ticks 20,000
            // and 29,999 both give 2 and match.
            if (session.StartedUtc.Kind != DateTimeKind.Utc
                || session.StartedUtc.Ticks / TimeSpan.TicksPerMillisecond != expectedStartedUtc.Ticks / TimeSpan.TicksPerMillisecond)
            {
                return true;
            }
            return session.WaitForExit(timeout);
        }
    }
}
