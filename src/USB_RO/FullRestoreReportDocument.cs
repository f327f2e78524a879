/*
 * Holds one finished full restore report in its stored shape. The DataMember attributes, not the
 * order of the properties in code, define the stored format and member order. Every member except
 * AuditLogDirectory is IsRequired, so a stored report missing any other member fails to read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace UsbReadOnlyGuard
{
    /// <summary>Persisted full restore report: status and audit outcome by name, one step per action.</summary>
    [DataContract]
    internal sealed class FullRestoreReportDocument
    {
        internal FullRestoreReportDocument()
        {
            // Only a report built with new gets this empty list. DataContract deserialization does
            // not run constructors, so a report that is read gets Steps from the stored data.
            Steps = new List<FullRestoreReportStepDocument>();
        }

        [DataMember(Order = 1, IsRequired = true)] public int SchemaVersion { get; set; }
        [DataMember(Order = 2, IsRequired = true)] public string ProductVersion { get; set; }
        [DataMember(Order = 3, IsRequired = true)] public string ReportId { get; set; }
        [DataMember(Order = 4, IsRequired = true)] public string Result { get; set; }
        [DataMember(Order = 5, IsRequired = true)] public DateTime CompletedUtc { get; set; }
        [DataMember(Order = 6, IsRequired = true)] public string AuditPolicyOutcome { get; set; }
        [DataMember(Order = 7, IsRequired = true)] public bool AuditNewCollectionStopped { get; set; }
        [DataMember(Order = 8, IsRequired = true)] public bool AuditQueueDrained { get; set; }
        [DataMember(Order = 9, IsRequired = true)] public bool AuditFinalSegmentClosed { get; set; }
        [DataMember(Order = 10, IsRequired = true)] public bool AuditBookmarkSaved { get; set; }
        [DataMember(Order = 11, IsRequired = true)] public bool AuditSubscriptionStopped { get; set; }
        [DataMember(Order = 12, IsRequired = true)] public bool AuditLocalSessionWasRunning { get; set; }
        /// <summary>
        /// EmitDefaultValue = false leaves a null log directory out of the output, which lets it be
        /// absent on read.
        /// </summary>
        [DataMember(Order = 13, EmitDefaultValue = false)] public string AuditLogDirectory { get; set; }
        [DataMember(Order = 14, IsRequired = true)] public bool HandoffStarted { get; set; }
        [DataMember(Order = 15, IsRequired = true)] public List<FullRestoreReportStepDocument> Steps { get; set; }
    }
}
