/*
 * Evaluates a stored license state against a given UTC time. LicenseState is the persisted data
 * contract, and LicenseStateValidator returns an error message or null. LicensePolicy.Evaluate
 * turns the state into a LicenseSnapshot whose access is Valid, Expired, ClockRollback or
 * InvalidState. Only Valid permits protected changes.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace UsbReadOnlyGuard
{
[DataContract]
internal sealed class LicenseState
{
    internal const int CurrentSchemaVersion = 1;

    [DataMember(Order = 1, IsRequired = true)]
    public int SchemaVersion { get; set; }

    [DataMember(Order = 2, IsRequired = true)]
    public LicenseGrant Grant { get; set; }

    // One committed UTC high-water mark prevents protected-state rollback.
    [DataMember(Order = 3, IsRequired = true)]
    public DateTime LastTrustedUtc { get; set; }
}

internal sealed class LicenseSnapshot
{
    internal LicenseSnapshot(
        LicenseAccess access,
        LicenseGrant grant,
        DateTime? deadlineUtc)
    {
        Access = access;
        Grant = grant;
        DeadlineUtc = deadlineUtc;
    }

    internal LicenseAccess Access { get; private set; }
    internal LicenseGrant Grant { get; private set; }
    internal DateTime? DeadlineUtc { get; private set; }

    internal bool AllowsProtectedMutations
    {
        get { return Access == LicenseAccess.Valid; }
    }

    internal bool AllowsSafetyExit
    {
        // Restore and exit are allowed even in invalid or expired states.
        get { return true; }
    }
}

internal static class LicenseStateValidator
{
    /// <summary>
    /// Returns the message of the first check that fails, in fixed order, or null when the state is
    /// usable.
    /// </summary>
    internal static string GetError(LicenseState state)
    {
        if (state == null)
            return "License state is missing.";
        if (state.SchemaVersion != LicenseState.CurrentSchemaVersion)
            return "License state schema is invalid.";
        if (!Enum.IsDefined(typeof(LicenseGrant), state.Grant))
            return "License grant is invalid.";
        // DateTime equality ignores kind, so MinValue is caught here whatever its kind.
        if (state.LastTrustedUtc.Kind != DateTimeKind.Utc
            || state.LastTrustedUtc == DateTime.MinValue)
        {
            return "License trusted time is invalid.";
        }
        return null;
    }
}

internal static class LicensePolicy
{
    internal static readonly DateTime BaseDeadlineUtc =
        new DateTime(2026, 12, 31, 16, 0, 0, DateTimeKind.Utc);
    internal static readonly DateTime RenewedDeadlineUtc =
        new DateTime(2027, 12, 31, 16, 0, 0, DateTimeKind.Utc);
    // Negative-only skew tolerance avoids false lockouts after NTP corrections.
    internal static readonly TimeSpan ClockRollbackTolerance =
        TimeSpan.FromMinutes(5);

    /// <summary>
    /// Checks run in this order: bad input, then expiry, then clock rollback. Expiry wins when both
    /// apply, and the stored high-water mark alone can mark a grant expired even if utcNow is
    /// earlier. A grant with no deadline skips the expiry check.
    /// </summary>
    internal static LicenseSnapshot Evaluate(
        LicenseState state,
        DateTime utcNow)
    {
        if (utcNow.Kind != DateTimeKind.Utc
            || LicenseStateValidator.GetError(state) != null)
        {
            return Invalid();
        }

        DateTime? deadline = DeadlineFor(state.Grant);
        if (deadline.HasValue
            && (state.LastTrustedUtc >= deadline.Value
                || utcNow >= deadline.Value))
        {
            return new LicenseSnapshot(
                LicenseAccess.Expired,
                state.Grant,
                deadline);
        }
        // Rollback is flagged only when the stored mark is more than the tolerance ahead. With
        // five minutes, a mark three minutes ahead of utcNow is Valid, and ten minutes ahead is
        // ClockRollback.
        if (utcNow < state.LastTrustedUtc
            && state.LastTrustedUtc - utcNow > ClockRollbackTolerance)
        {
            return new LicenseSnapshot(
                LicenseAccess.ClockRollback,
                state.Grant,
                deadline);
        }
        return new LicenseSnapshot(LicenseAccess.Valid, state.Grant, deadline);
    }

    /// <summary>
    /// Only Base and Renewed have deadlines; any other grant value returns null.
    /// </summary>
    internal static DateTime? DeadlineFor(LicenseGrant grant)
    {
        if (grant == LicenseGrant.Base)
            return BaseDeadlineUtc;
        if (grant == LicenseGrant.Renewed)
            return RenewedDeadlineUtc;
        return null;
    }

    /// <summary>
    /// Grant and DeadlineUtc are filled with the Base values rather than anything read from the
    /// rejected state.
    /// </summary>
    internal static LicenseSnapshot Invalid()
    {
        return new LicenseSnapshot(
            LicenseAccess.InvalidState,
            LicenseGrant.Base,
            BaseDeadlineUtc);
    }
}
}
