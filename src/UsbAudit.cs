/*
 * Buffers USB audit events so that successful reads with the same account, process id and path,
 * device, object and access mask collapse into one row with a repeat count and an occurrence
 * range, while every other event passes through unmerged. Add normalizes a copy of each input,
 * then merges it into the nearest active read of the same key within the window, or appends it as
 * a new row. After a merge, older rows of that key that the widened range now reaches are absorbed
 * too. FlushReady releases non-read rows and reads idle longer than the window, and Flush releases
 * everything; both sort by first occurrence. The record list and the per-key buckets must stay in
 * step, because merged or flushed reads are removed from both.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Xml.Linq;
using System.Linq;
using DiagnosticsProvider = System.Diagnostics.EventLog;

namespace UsbReadOnlyGuard
{
    internal sealed class StartupConflictException : SecurityException
    {
        /// <summary>
        /// Both parts are validated before the base constructor runs, so bad text raises
        /// ArgumentException instead of this exception; ("Conflict", "port busy") yields the
        /// message "Conflict [port busy]".
        /// </summary>
        internal StartupConflictException(string safeMessage, string technicalReason)
            : base(StartupInlineText.Require(safeMessage, "safeMessage") + " [" +
                   StartupInlineText.Require(technicalReason, "technicalReason") + "]")
        {
        }
    }
    internal static class StartupInlineText
    {
        /// <summary>
        /// Returns the input unchanged, or throws, so it can be used inline inside constructor
        /// initializers.
        /// </summary>
        internal static string Require(string value, string parameterName)
        {
            // Comparing with Trim() rejects leading or trailing whitespace: " abc" fails because
            // it trims to "abc"; null, empty and all-whitespace input fail first.
            if (string.IsNullOrWhiteSpace(value) || !string.Equals(value, value.Trim(), StringComparison.Ordinal))
            {
                throw new ArgumentException("A trimmed single-line startup value is required.", parameterName);
            }
            for (int index = 0; index < value.Length; index++)
            {
                char current = value[index];
                // A well-formed surrogate pair is stepped over as one unit; a lone surrogate falls
                // through and is rejected by IsSurrogate below.
                if (char.IsHighSurrogate(current) && index + 1 < value.Length && char.IsLowSurrogate(value[index + 1]))
                {
                    index++;
                    continue;
                }
                UnicodeCategory category = char.GetUnicodeCategory(current);
                // Tabs and newlines fail as control characters, zero-width and direction marks as
                // Format, and U+2028/U+2029 as separators.
                if (char.IsControl(current) || char.IsSurrogate(current) ||
                    category == UnicodeCategory.Format || category == UnicodeCategory.LineSeparator ||
                    category == UnicodeCategory.ParagraphSeparator)
                {
                    throw new ArgumentException("A startup value contains an unsafe character.", parameterName);
                }
            }
            return value;
        }
    }

    // Coalesces adjacent successful read records while preserving account,
    // process, device, object and access-mask boundaries.
    internal sealed class UsbAuditAggregator
    {
        internal static readonly TimeSpan DefaultWindow = TimeSpan.FromSeconds(5);

        /// <summary>
        /// A zero window is allowed; reads then merge only when their ranges touch or overlap.
        /// </summary>
        private readonly TimeSpan window;
        /// <summary>
        /// Every unflushed row in arrival order, merged reads and pass-through events alike.
        /// </summary>
        private readonly List<UsbAuditEvent> records;
        /// <summary>
        /// Unflushed mergeable reads grouped by key; each entry is the same object held in records,
        /// so merges seen here show up in the output.
        /// </summary>
        private readonly Dictionary<UsbAuditAggregationKey, List<UsbAuditEvent>> activeReads;
        /// <summary>
        /// Repeats dropped because a merged RepeatCount saturated at int.MaxValue; Flush does not
        /// reset it.
        /// </summary>
        private long countOverflowEvents;

        internal UsbAuditAggregator() : this(DefaultWindow)
        {
        }

        internal UsbAuditAggregator(TimeSpan window)
        {
            if (window < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("window");
            }

            this.window = window;
            this.records = new List<UsbAuditEvent>();
            this.activeReads = new Dictionary<UsbAuditAggregationKey, List<UsbAuditEvent>>();
        }

        internal void Add(UsbAuditEvent item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            // Merges mutate this copy, never the caller's object; the copy also has a UTC
            // occurrence range with first not after last.
            UsbAuditEvent copy = UsbAuditEventCopy.Normalize(item);

            // Failed operations and non-reads never enter activeReads and are kept one row per
            // event.
            if (!UsbAuditAggregationRules.IsMergeableRead(copy))
            {
                records.Add(copy);
                return;
            }

            UsbAuditAggregationKey key = new UsbAuditAggregationKey(copy);
            UsbAuditEvent current = null;
            List<UsbAuditEvent> bucket;

            if (activeReads.TryGetValue(key, out bucket))
            {
                if (bucket.Count == 1)
                {
                    current = UsbAuditAggregationRules.IsWithinWindow(bucket[0], copy, window) ? bucket[0] : null;
                }
                else
                {
                    // With several rows for the key, the one with the smallest gap wins, ties
                    // going to the earlier start: rows ending at 0s and starting at 8s are both 4s
                    // from a read at 4s, so the first row takes it.
                    current = bucket
                        .Where(candidate => UsbAuditAggregationRules.IsWithinWindow(candidate, copy, window))
                        .OrderBy(candidate => UsbAuditAggregationRules.DistanceTicks(candidate, copy))
                        .ThenBy(candidate => candidate.FirstOccurrenceUtc)
                        .FirstOrDefault();
                }

                if (current != null)
                {
                    long overflow = UsbAuditAggregationRules.Merge(current, copy);

                    // Close transitive buffer gaps only after a direct merge proves that the new event
                    // bridges older active rows. This keeps independent bursts separate.
                    while (bucket.Count > 1)
                    {
                        // Continuing that example with a 5s window, the first row now ends at 4s,
                        // the 8s row is 4s away and is absorbed; the loop repeats because each
                        // absorption can widen the range further.
                        UsbAuditEvent bridge = bucket
                            .Where(candidate => !ReferenceEquals(candidate, current) &&
                                UsbAuditAggregationRules.IsWithinWindow(current, candidate, window))
                            .OrderBy(candidate => UsbAuditAggregationRules.DistanceTicks(current, candidate))
                            .ThenBy(candidate => candidate.FirstOccurrenceUtc)
                            .FirstOrDefault();

                        if (bridge == null)
                        {
                            break;
                        }

                        overflow += UsbAuditAggregationRules.Merge(current, bridge);
                        // The bridged row must leave both collections or it would be emitted
                        // twice.
                        records.Remove(bridge);
                        bucket.Remove(bridge);
                    }

                    countOverflowEvents += overflow;
                    return;
                }
            }

            // No row is close enough, so the read starts a new burst; a key can therefore hold
            // several rows spaced more than the window apart.
            records.Add(copy);

            // TryGetValue leaves bucket null when the key is absent.
            if (bucket == null)
            {
                bucket = new List<UsbAuditEvent>();
                activeReads[key] = bucket;
            }

            bucket.Add(copy);
        }

        /// <summary>
        /// Counts rows held, so a merged burst counts once however many events it absorbed.
        /// </summary>
        internal int Count
        {
            get { return records.Count; }
        }

        internal long CountOverflowEvents
        {
            get { return countOverflowEvents; }
        }

        /// <summary>
        /// Non-read rows are always ready; reads become ready only once their last occurrence is
        /// older than the window relative to nowUtc.
        /// </summary>
        internal UsbAuditEvent[] FlushReady(DateTime nowUtc)
        {
            DateTime now = EnsureUtc(nowUtc);
            List<UsbAuditEvent> ready = new List<UsbAuditEvent>();

            // Walking backward keeps RemoveAt from shifting entries not yet visited.
            for (int index = records.Count - 1; index >= 0; index--)
            {
                UsbAuditEvent item = records[index];
                if (!UsbAuditAggregationRules.IsMergeableRead(item) ||
                    UsbAuditAggregationRules.IsExpired(item, now, window))
                {
                    ready.Add(item);
                    records.RemoveAt(index);
                    RemoveActiveRead(item);
                }
            }

            // Restores arrival order; OrderBy is stable, so rows with equal first occurrence stay
            // in arrival order.
            ready.Reverse();
            return OrderByOccurrence(ready);
        }

        /// <summary>
        /// Releases every row regardless of age and resets both collections.
        /// </summary>
        internal UsbAuditEvent[] Flush()
        {
            UsbAuditEvent[] ready = OrderByOccurrence(records);
            records.Clear();
            activeReads.Clear();
            return ready;
        }

        private void RemoveActiveRead(UsbAuditEvent item)
        {
            // Non-mergeable rows were never placed in a bucket.
            if (!UsbAuditAggregationRules.IsMergeableRead(item))
            {
                return;
            }

            UsbAuditAggregationKey key = new UsbAuditAggregationKey(item);
            List<UsbAuditEvent> bucket;

            if (activeReads.TryGetValue(key, out bucket))
            {
                bucket.Remove(item);
                // Empty buckets are dropped so keys of finished bursts do not accumulate.
                if (bucket.Count == 0)
                {
                    activeReads.Remove(key);
                }
            }
        }

        private static UsbAuditEvent[] OrderByOccurrence(IEnumerable<UsbAuditEvent> values)
        {
            return values.OrderBy(value => value.FirstOccurrenceUtc).ToArray();
        }

        /// <summary>
        /// Unspecified values are relabelled as UTC without shifting; only Local values are
        /// converted.
        /// </summary>
        private static DateTime EnsureUtc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Utc)
            {
                return value;
            }

            return value.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
                : value.ToUniversalTime();
        }
    }

    // Stateless aggregation rules: only successful reads coalesce, and only while
    // their occurrence ranges lie within the window of each other.
    internal static class UsbAuditAggregationRules
    {
        internal static bool IsMergeableRead(UsbAuditEvent item)
        {
            return item != null &&
                item.Operation == UsbAuditOperation.Read &&
                item.Result == UsbAuditResult.Success;
        }

        internal static bool IsWithinWindow(UsbAuditEvent first, UsbAuditEvent second, TimeSpan window)
        {
            if (first == null || second == null)
            {
                return false;
            }

            // A read ending at 10:00:00 and one starting at 10:00:05 are 5s apart, so with the
            // default window they still merge.
            return DistanceTicks(first, second) <= window.Ticks;
        }

        /// <summary>
        /// Strictly greater than the window: with last occurrence 10:00:00 and a 5s window,
        /// 10:00:05 is not expired but one tick later is; a clock earlier than the range never
        /// expires it.
        /// </summary>
        internal static bool IsExpired(UsbAuditEvent item, DateTime nowUtc, TimeSpan window)
        {
            return item != null && nowUtc > item.LastOccurrenceUtc &&
                unchecked(nowUtc.Ticks - item.LastOccurrenceUtc.Ticks) > window.Ticks;
        }

        /// <summary>
        /// Returns how many repeats did not fit; e.g. 2,147,483,000 plus 1,000 is 2,147,484,000, so
        /// the count saturates at 2,147,483,647 and 353 is returned.
        /// </summary>
        internal static long Merge(UsbAuditEvent target, UsbAuditEvent addition)
        {
            long total = (long)target.RepeatCount + (long)addition.RepeatCount;
            long overflow = Math.Max(0L, total - int.MaxValue);

            target.RepeatCount = total >= int.MaxValue ? int.MaxValue : (int)total;

            if (addition.FirstOccurrenceUtc < target.FirstOccurrenceUtc)
            {
                target.FirstOccurrenceUtc = addition.FirstOccurrenceUtc;
                // TimestampUtc follows the first occurrence, keeping the alignment Normalize sets
                // up.
                target.TimestampUtc = addition.FirstOccurrenceUtc;
            }

            if (addition.LastOccurrenceUtc > target.LastOccurrenceUtc)
            {
                target.LastOccurrenceUtc = addition.LastOccurrenceUtc;
            }

            return overflow;
        }

        /// <summary>
        /// The gap in ticks between two occurrence ranges, symmetric in its arguments and zero when
        /// they overlap or touch.
        /// </summary>
        internal static long DistanceTicks(UsbAuditEvent first, UsbAuditEvent second)
        {
            if (second.FirstOccurrenceUtc > first.LastOccurrenceUtc)
            {
                return unchecked(second.FirstOccurrenceUtc.Ticks - first.LastOccurrenceUtc.Ticks);
            }

            if (first.FirstOccurrenceUtc > second.LastOccurrenceUtc)
            {
                return unchecked(first.FirstOccurrenceUtc.Ticks - second.LastOccurrenceUtc.Ticks);
            }

            return 0L;
        }
    }

    /// <summary>
    /// Merge identity for reads; strings compare ordinally ignoring case, and null is stored as
    /// empty, so a null field and "" match.
    /// </summary>
    internal sealed class UsbAuditAggregationKey : IEquatable<UsbAuditAggregationKey>
    {
        private static readonly StringComparer Comparer = StringComparer.OrdinalIgnoreCase;

        private readonly string account;
        private readonly int processId;
        private readonly string processPath;
        private readonly string deviceId;
        private readonly string objectPath;
        private readonly string accessMask;

        internal UsbAuditAggregationKey(UsbAuditEvent item)
        {
            account = item.Account ?? string.Empty;
            processId = item.ProcessId;
            processPath = item.ProcessPath ?? string.Empty;
            deviceId = item.DeviceId ?? string.Empty;
            objectPath = item.ObjectPath ?? string.Empty;
            accessMask = item.AccessMask ?? string.Empty;
        }

        public bool Equals(UsbAuditAggregationKey other)
        {
            return other != null &&
                processId == other.processId &&
                Comparer.Equals(account, other.account) &&
                Comparer.Equals(processPath, other.processPath) &&
                Comparer.Equals(deviceId, other.deviceId) &&
                Comparer.Equals(objectPath, other.objectPath) &&
                Comparer.Equals(accessMask, other.accessMask);
        }

        public override bool Equals(object value)
        {
            return Equals(value as UsbAuditAggregationKey);
        }

        /// <summary>
        /// Hashes strings with the same comparer used by Equals, so keys differing only in case
        /// land in the same bucket.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = processId;
                hash = (hash * 397) ^ Comparer.GetHashCode(account);
                hash = (hash * 397) ^ Comparer.GetHashCode(processPath);
                hash = (hash * 397) ^ Comparer.GetHashCode(deviceId);
                hash = (hash * 397) ^ Comparer.GetHashCode(objectPath);
                return (hash * 397) ^ Comparer.GetHashCode(accessMask);
            }
        }
    }

    internal static class UsbAuditEventCopy
    {
        /// <summary>
        /// Expects a non-null source; Add checks this before calling.
        /// </summary>
        internal static UsbAuditEvent Normalize(UsbAuditEvent source)
        {
            UsbAuditEvent copy = Clone(source);

            // A source with no occurrence range is a single event, so its count becomes 1 whatever
            // it claimed; otherwise the count is raised to at least 1.
            copy.RepeatCount = source.FirstOccurrenceUtc != default(DateTime) ||
                source.LastOccurrenceUtc != default(DateTime)
                    ? Math.Max(1, source.RepeatCount)
                    : 1;
            // A missing bound falls back to TimestampUtc, so a bare event at T gets the range
            // T..T.
            copy.FirstOccurrenceUtc = source.FirstOccurrenceUtc != default(DateTime)
                ? EnsureUtc(source.FirstOccurrenceUtc)
                : EnsureUtc(source.TimestampUtc);
            copy.LastOccurrenceUtc = source.LastOccurrenceUtc != default(DateTime)
                ? EnsureUtc(source.LastOccurrenceUtc)
                : EnsureUtc(source.TimestampUtc);

            // Reversed bounds are swapped so DistanceTicks and IsExpired can rely on first <=
            // last.
            if (copy.LastOccurrenceUtc < copy.FirstOccurrenceUtc)
            {
                DateTime swap = copy.FirstOccurrenceUtc;
                copy.FirstOccurrenceUtc = copy.LastOccurrenceUtc;
                copy.LastOccurrenceUtc = swap;
            }

            copy.TimestampUtc = copy.FirstOccurrenceUtc;

            if (!UsbAuditAggregationRules.IsMergeableRead(copy))
            {
                // Unmerged rows always report a single occurrence.
                copy.RepeatCount = 1;
            }

            return copy;
        }

        /// <summary>
        /// Copies each property one by one; a property not listed here would be lost in every
        /// normalized copy.
        /// </summary>
        internal static UsbAuditEvent Clone(UsbAuditEvent source)
        {
            if (source == null)
            {
                return null;
            }

            return new UsbAuditEvent
            {
                Id = source.Id,
                TimestampUtc = source.TimestampUtc,
                EventId = source.EventId,
                Account = source.Account,
                ObjectPath = source.ObjectPath,
                ProcessId = source.ProcessId,
                ProcessPath = source.ProcessPath,
                AccessMask = source.AccessMask,
                Operation = source.Operation,
                Result = source.Result,
                DeviceId = source.DeviceId,
                RepeatCount = source.RepeatCount,
                RawAccessList = source.RawAccessList,
                ClassificationBasis = source.ClassificationBasis,
                RawResult = source.RawResult,
                ResultBasis = source.ResultBasis,
                ParseDiagnostic = source.ParseDiagnostic,
                ParseSucceeded = source.ParseSucceeded,
                ProviderName = source.ProviderName,
                ProviderGuid = source.ProviderGuid,
                Channel = source.Channel,
                Computer = source.Computer,
                EventRecordId = source.EventRecordId,
                HandleId = source.HandleId,
                SubjectLogonId = source.SubjectLogonId,
                ObjectType = source.ObjectType,
                EvidenceKind = source.EvidenceKind,
                RequestedOperation = source.RequestedOperation,
                FirstOccurrenceUtc = source.FirstOccurrenceUtc,
                LastOccurrenceUtc = source.LastOccurrenceUtc
            };
        }

        /// <summary>
        /// Same conversion as the aggregator's: Unspecified is taken as UTC, Local is converted.
        /// </summary>
        private static DateTime EnsureUtc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Utc)
            {
                return value;
            }

            return value.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
                : value.ToUniversalTime();
        }
    }
}
