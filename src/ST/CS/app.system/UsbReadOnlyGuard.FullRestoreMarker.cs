/*
 * Data contract for a full restore completion marker: schema version, product identity and
 * version, UTC completion time, status and final report id. IsRequired on every member makes
 * data-contract deserialization fail when any member is absent, and Order fixes the sequence in
 * which they are written.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;

namespace UsbReadOnlyGuard
{
[DataContract]
internal sealed class FullRestoreCompletionMarker
{
    internal const int CurrentSchemaVersion = 1;

    [DataMember(Order = 1, IsRequired = true)]
    public int SchemaVersion { get; set; }

    [DataMember(Order = 2, IsRequired = true)]
    public string ProductIdentity { get; set; }

    [DataMember(Order = 3, IsRequired = true)]
    public string ProductVersion { get; set; }

    [DataMember(Order = 4, IsRequired = true)]
    public DateTime CompletedUtc { get; set; }

    [DataMember(Order = 5, IsRequired = true)]
    public FullRestoreCompletionStatus Status { get; set; }

    [DataMember(Order = 6, IsRequired = true)]
    public string FinalReportId { get; set; }
}
}
