/*
 * Checks a full restore completion marker field by field and returns the first failing reason as
 * an English message, or null when every check passes. The checks run in this order: presence,
 * schema version, product identity prefix, the running product's file version, a positive UTC
 * completion time no later than latestUtc, a defined status, and a report id that
 * AuthoritativeRestoreHandoff accepts.
 */
using System;

namespace UsbReadOnlyGuard
{
internal static class FullRestoreCompletionMarkerValidator
{
    private const string ReportPrefix = "TALRANO_TalveDex_USBRO_";

    /// <summary>Returns null for a structurally valid marker that is not later than <paramref name="latestUtc"/>.</summary>
    internal static string GetError(FullRestoreCompletionMarker marker, DateTime latestUtc)
    {
        if (marker == null) return "Full restore completion marker is missing.";
        if (marker.SchemaVersion != FullRestoreCompletionMarker.CurrentSchemaVersion) return "Full restore completion marker schema is unsupported.";
        if (!string.Equals(marker.ProductIdentity, ReportPrefix, StringComparison.Ordinal)) return "Full restore completion marker product identity is invalid.";
        // A marker with any other file version than the running one fails here.
        if (!string.Equals(marker.ProductVersion, ProductIdentity.FileVersion, StringComparison.Ordinal)) return "Full restore completion marker product version is invalid.";
        // A Local or Unspecified time fails even when the instant is valid. Passing
        // DateTime.MaxValue as latestUtc removes the upper bound.
        if (marker.CompletedUtc.Kind != DateTimeKind.Utc || marker.CompletedUtc.Ticks <= 0 || marker.CompletedUtc > latestUtc) return "Full restore completion marker time is invalid.";
        if (!Enum.IsDefined(typeof(FullRestoreCompletionStatus), marker.Status)) return "Full restore completion marker status is invalid.";
        if (!AuthoritativeRestoreHandoff.IsReportId(marker.FinalReportId)) return "Full restore completion marker report identity is invalid.";
        return null;
    }
}
}
