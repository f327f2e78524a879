/*
 * Guards the full-restore completion marker. Every public method takes a lease from the protection
 * operation gate, checks that the stored marker names the given report ID, and runs its step while
 * the lease is held. RequirePartial and PreservePartial only check that a matching Partial marker
 * exists. RequireOwnedStatus returns the matching marker's status, and PromotePartialToCompleted
 * replaces a matching Partial marker with a Completed one. A missing lease or a mismatched marker
 * raises SecurityException.
 */
using System;
using System.Security;

namespace UsbReadOnlyGuard;

/// <summary>
/// Checks and updates the full restore completion marker while holding the
/// protection operation gate.
/// </summary>
internal sealed class RestoreCompletionAuthority : IRestoreCompletionAuthority
{
    private readonly IFullRestoreCompletionStore markers;
    private readonly IProtectionOperationGate gate;

    internal RestoreCompletionAuthority(
        IFullRestoreCompletionStore markers,
        IProtectionOperationGate gate)
    {
        if (markers == null || gate == null)
        {
            throw new ArgumentNullException(
                "A complete restore completion authority is required.");
        }
        this.markers = markers;
        this.gate = gate;
    }

    public void RequirePartial(string reportId)
    {
        WithGate(delegate
        {
            DemandPartial(reportId);
        });
    }

    public FullRestoreCompletionStatus RequireOwnedStatus(string reportId)
    {
        FullRestoreCompletionStatus status = default(FullRestoreCompletionStatus);
        // The status is captured through the closure; WithGate runs the delegate synchronously, so
        // it is set before the return.
        WithGate(delegate
        {
            FullRestoreCompletionMarker marker = DemandOwned(reportId);
            status = marker.Status;
        });
        return status;
    }

    public void PreservePartial(string reportId)
    {
        WithGate(delegate
        {
            DemandPartial(reportId);
        });
    }

    public void PromotePartialToCompleted(string reportId, DateTime completedUtc)
    {
        WithGate(delegate
        {
            DemandPartial(reportId);
            // The check and the save run within one lease. The new marker keeps the caller's
            // report ID and completion time.
            markers.Save(new FullRestoreCompletionMarker
            {
                SchemaVersion = 1,
                ProductIdentity = "TALRANO_TalveDex_USBRO_",
                ProductVersion = "0.9.29.0",
                CompletedUtc = completedUtc,
                Status = FullRestoreCompletionStatus.Completed,
                FinalReportId = reportId
            });
        });
    }

    private void DemandPartial(string reportId)
    {
        FullRestoreCompletionMarker marker = DemandOwned(reportId);
        if (marker.Status != FullRestoreCompletionStatus.Partial)
        {
            throw new SecurityException("A matching partial restore marker is required.");
        }
    }

    private FullRestoreCompletionMarker DemandOwned(string reportId)
    {
        FullRestoreCompletionMarker marker;
        // Fails when the marker cannot be loaded, is null, names another report under ordinal
        // comparison, or holds a status number outside the enum.
        if (!markers.TryLoad(out marker)
            || marker == null
            || !string.Equals(marker.FinalReportId, reportId, StringComparison.Ordinal)
            || !Enum.IsDefined(typeof(FullRestoreCompletionStatus), marker.Status))
        {
            throw new SecurityException("A matching restore marker is required.");
        }
        return marker;
    }

    private void WithGate(Action action)
    {
        using (IProtectionOperationLease lease = gate.TryAcquire())
        {
            // An abandoned lease is refused as well as a failed acquisition. In either case the
            // action does not run, and the using block still disposes the lease.
            if (lease == null || !lease.Acquired || lease.WasAbandoned)
            {
                throw new SecurityException(
                    "The restore protocol gate is unavailable.");
            }
            action();
        }
    }
}
