/*
 * Describes a full restore handoff from a parent process: the parent's id, its UTC start time, a
 * report id with a fixed prefix, and the paths it owns. The two shorter constructors fill in
 * defaults, and every check lives in the full constructor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;

namespace UsbReadOnlyGuard
{
internal sealed class FullRestoreHandoffRequest
{
    /// <summary>
    /// Builds the report id from the fixed prefix plus a GUID in N format, which is 32 hex digits
    /// with no hyphens, so it always passes the prefix check.
    /// </summary>
    internal FullRestoreHandoffRequest(
        int parentProcessId,
        IList<string> ownedPaths)
        : this(
            parentProcessId,
            "TALRANO_TalveDex_USBRO_" + Guid.NewGuid().ToString("N"),
            ownedPaths)
    {
    }

    /// <summary>
    /// Stamps the current UTC time as the parent start time.
    /// </summary>
    internal FullRestoreHandoffRequest(
        int parentProcessId,
        string reportId,
        IList<string> ownedPaths)
        : this(parentProcessId, DateTime.UtcNow, reportId, ownedPaths)
    {
    }

    internal FullRestoreHandoffRequest(
        int parentProcessId,
        DateTime parentProcessStartedUtc,
        string reportId,
        IList<string> ownedPaths)
    {
        if (parentProcessId <= 0)
        {
            throw new ArgumentOutOfRangeException("parentProcessId");
        }
        if (ownedPaths == null || ownedPaths.Count == 0)
        {
            throw new ArgumentException(
                "At least one owned path is required.",
                "ownedPaths");
        }
        // The prefix comparison is ordinal, so any difference in case fails it.
        if (string.IsNullOrWhiteSpace(reportId)
            || !reportId.StartsWith(
                "TALRANO_TalveDex_USBRO_",
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "A full restore report identity is required.",
                "reportId");
        }
        // Zero ticks, the default DateTime value, are rejected even when the kind is UTC.
        if (parentProcessStartedUtc.Kind != DateTimeKind.Utc
            || parentProcessStartedUtc.Ticks <= 0)
        {
            throw new ArgumentException(
                "A UTC parent process start time is required.",
                "parentProcessStartedUtc");
        }

        ParentProcessId = parentProcessId;
        ParentProcessStartedUtc = parentProcessStartedUtc;
        ReportId = reportId;
        // The paths are copied into a new list, so later edits to the caller's list do not reach
        // this request. Null entries and duplicates are not filtered out.
        OwnedPaths = new List<string>(ownedPaths);
    }

    internal int ParentProcessId { get; private set; }
    internal DateTime ParentProcessStartedUtc { get; private set; }
    internal string ReportId { get; private set; }
    internal IList<string> OwnedPaths { get; private set; }
}
}
