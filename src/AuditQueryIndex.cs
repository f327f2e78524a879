/*
 * Defines the in-memory and serialized shapes that describe audit log segment files and stored
 * event batches. AuditQuerySegment holds per-segment metadata with a full Path, while
 * AuditQueryIndexEntry is its DataContract counterpart, which keeps only FileName and adds a
 * Sha256 string. AuditQueryIndex wraps an array of those entries with a schema version and rebuild
 * time. AuditQueryBatchEnvelope carries events and gap records with kind, time and two hash
 * strings. AuditQueryBatchHashContent repeats only the envelope's SchemaVersion, BatchId, Events
 * and Gaps members.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace UsbReadOnlyGuard
{
    internal sealed class AuditQuerySegment
    {
        /// <summary>
        /// Carries the full path; the serialized index entry stores only FileName, so a path has to
        /// be rebuilt from the file name when an entry is loaded.
        /// </summary>
        internal string Path { get; set; }
        internal string FileName { get; set; }
        internal long Sequence { get; set; }
        internal bool IsActive { get; set; }
        internal long Length { get; set; }
        internal long RecordCount { get; set; }
        internal int MaximumLineBytes { get; set; }
        /// <summary>
        /// Nullable on both the segment and the index entry, so a segment can carry no record time
        /// bounds at all.
        /// </summary>
        internal DateTime? FirstRecordUtc { get; set; }
        internal DateTime? LastRecordUtc { get; set; }
    }

    internal sealed class AuditReverseLine
    {
        internal string Text { get; set; }
        internal bool Complete { get; set; }
    }

    /// <summary>
    /// The Order values fix the member sequence in serialized output, so renumbering or reusing
    /// them changes the stored format that existing index files were written in.
    /// </summary>
    [DataContract]
    internal sealed class AuditQueryIndex
    {
        [DataMember(Order = 1)] internal int SchemaVersion;
        [DataMember(Order = 2)] internal DateTime RebuiltUtc;
        [DataMember(Order = 3)] internal AuditQueryIndexEntry[] Segments;
    }

    [DataContract]
    internal sealed class AuditQueryIndexEntry
    {
        [DataMember(Order = 1)] internal string FileName;
        [DataMember(Order = 2)] internal long Sequence;
        [DataMember(Order = 3)] internal bool IsActive;
        [DataMember(Order = 4)] internal long Length;
        [DataMember(Order = 5)] internal long RecordCount;
        [DataMember(Order = 6)] internal int MaximumLineBytes;
        [DataMember(Order = 7)] internal DateTime? FirstRecordUtc;
        [DataMember(Order = 8)] internal DateTime? LastRecordUtc;
        /// <summary>
        /// Has no matching property on AuditQuerySegment, so converting an entry to a segment drops
        /// this value.
        /// </summary>
        [DataMember(Order = 9)] internal string Sha256;
    }

    [DataContract]
    internal sealed class AuditQueryBatchEnvelope
    {
        [DataMember(Order = 1)] internal int SchemaVersion;
        [DataMember(Order = 2)] internal string RecordKind;
        [DataMember(Order = 3)] internal string BatchId;
        [DataMember(Order = 4)] internal DateTime StoredUtc;
        [DataMember(Order = 5)] internal string OriginalBatchHash;
        [DataMember(Order = 6)] internal string ContentHash;
        /// <summary>
        /// If a member is absent from the input, DataContract deserialization leaves the array null
        /// rather than empty, so readers must allow for null Events and Gaps.
        /// </summary>
        [DataMember(Order = 7)] internal UsbAuditEvent[] Events;
        [DataMember(Order = 8)] internal AuditQueryStoredGap[] Gaps;
    }

    [DataContract]
    internal sealed class AuditQueryBatchHashContent
    {
        [DataMember(Order = 1)] internal int SchemaVersion;
        [DataMember(Order = 2)] internal string BatchId;
        [DataMember(Order = 3)] internal UsbAuditEvent[] Events;
        [DataMember(Order = 4)] internal AuditQueryStoredGap[] Gaps;
    }

    [DataContract]
    internal sealed class AuditQueryStoredGap
    {
        [DataMember(Order = 1)] internal long MergedSuccessfulReads;
        [DataMember(Order = 2)] internal long DroppedSuccessfulReads;
        [DataMember(Order = 3)] internal long DroppedPriorityEvents;
        [DataMember(Order = 4)] internal long ContentionRejectedEvents;
        [DataMember(Order = 5)] internal long CountOverflowEvents;
        [DataMember(Order = 6)] internal long DroppedOversizedEvents;
        [DataMember(Order = 7)] internal long DroppedMemoryBudgetEvents;
        [DataMember(Order = 8)] internal long DroppedBytes;
        [DataMember(Order = 9)] internal long Sequence;
        [DataMember(Order = 10)] internal bool IsCumulative;
        [DataMember(Order = 11)] internal bool TimeRangeComplete;
        [DataMember(Order = 12)] internal bool PeakComplete;
        /// <summary>
        /// Unlike the segment bounds, these are non-nullable, so a missing value deserializes as
        /// DateTime.MinValue.
        /// </summary>
        [DataMember(Order = 13)] internal DateTime FirstAffectedUtc;
        [DataMember(Order = 14)] internal DateTime LastAffectedUtc;
        [DataMember(Order = 15)] internal int PeakBufferedCount;
        [DataMember(Order = 16)] internal bool HardLimitReached;
    }
}
