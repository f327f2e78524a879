/*
 * Provides small runtime helpers for USB auditing: a Stopwatch-based monotonic clock, a
 * Monitor-backed gate, two bags of counters, a size estimator for audit events, and a byte budget.
 * The sizer returns an int estimate. That is the same int type that AuditMemoryBudget reserves and
 * releases. Each successful TryReserve must be matched by one Release of the same amount, or the
 * reserved total drifts. The budget and the gate hold the only shared state. The budget uses
 * Interlocked operations, and the gate wraps a private lock object.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace UsbReadOnlyGuard
{
    internal sealed class SystemMonotonicClock : IMonotonicClock
    {
        public long Timestamp { get { return Stopwatch.GetTimestamp(); } }

        public TimeSpan Elapsed(long start, long end)
        {
            // A negative span, where end comes before start, is clamped to zero. Ticks are divided
            // by Stopwatch.Frequency, so at a frequency of 10,000,000 a difference of 25,000,000
            // ticks gives 2.5 seconds.
            return TimeSpan.FromSeconds((double)Math.Max(0, end - start) / Stopwatch.Frequency);
        }
    }

    internal sealed class MonitorAuditQueueGate : IAuditQueueGate
    {
        private readonly object gate = new object();

        /// <summary>
        /// With a zero timeout, TryEnter returns false at once if another thread holds the lock.
        /// Exit must run on the thread that entered, as Monitor requires.
        /// </summary>
        public bool TryEnter() { return Monitor.TryEnter(gate, 0); }
        public void Enter() { Monitor.Enter(gate); }
        public void Exit() { Monitor.Exit(gate); }
    }

    /// <summary>
    /// Holds counters and flags with no logic of its own; nothing here checks the fields against
    /// each other.
    /// </summary>
    internal sealed class AuditGapRecord
    {
        internal long MergedSuccessfulReads { get; set; }
        internal long DroppedSuccessfulReads { get; set; }
        internal long DroppedPriorityEvents { get; set; }
        internal long ContentionRejectedEvents { get; set; }
        internal long CountOverflowEvents { get; set; }
        internal long DroppedOversizedEvents { get; set; }
        internal long DroppedMemoryBudgetEvents { get; set; }
        internal long DroppedBytes { get; set; }
        internal long Sequence { get; set; }
        internal bool IsCumulative { get; set; }
        internal bool TimeRangeComplete { get; set; }
        internal bool PeakComplete { get; set; }
        internal DateTime FirstAffectedUtc { get; set; }
        internal DateTime LastAffectedUtc { get; set; }
        internal int PeakBufferedCount { get; set; }
        internal bool HardLimitReached { get; set; }
    }

    internal sealed class AuditQueueStatistics
    {
        internal long MergedSuccessfulReads { get; set; }
        internal long DroppedSuccessfulReads { get; set; }
        internal long DroppedPriorityEvents { get; set; }
        internal long ContentionRejectedEvents { get; set; }
        internal long CountOverflowEvents { get; set; }
        internal long DroppedOversizedEvents { get; set; }
        internal long DroppedMemoryBudgetEvents { get; set; }
        internal long DroppedBytes { get; set; }
        internal long HardLimitWarningCount { get; set; }
        internal int PeakBufferedCount { get; set; }
    }

    internal static class UsbAuditRecordSizer
    {
        /// <summary>
        /// A flat allowance added once per event, before any string field is counted.
        /// </summary>
        private const int FixedEventBytes = 256;

        internal static int EstimateEventBytes(UsbAuditEvent item)
        {
            // Passing int.MaxValue - 1 keeps the per-field cap below int.MaxValue, so the over-cap
            // result of cap + 1 still fits in an int.
            return EstimateEventBytes(item, int.MaxValue - 1);
        }

        /// <summary>
        /// Each string field is measured against stopAfterBytes as its cap. A field over the cap
        /// adds stopAfterBytes + 1, which pushes the total past the cap without encoding the whole
        /// string. For example, a cap of 100 is below the fixed 256 bytes, so the method returns
        /// 101 at once. A null event costs 0.
        /// </summary>
        internal static int EstimateEventBytes(UsbAuditEvent item, int stopAfterBytes)
        {
            if (item == null)
            {
                return 0;
            }
            if (stopAfterBytes < FixedEventBytes)
            {
                return stopAfterBytes + 1;
            }
            long bytes = FixedEventBytes;
            string[] fields = new string[]
            {
                item.Account, item.ObjectPath, item.ProcessPath, item.AccessMask, item.DeviceId,
                item.RawAccessList, item.ClassificationBasis, item.RawResult, item.ResultBasis,
                item.ParseDiagnostic, item.ProviderName, item.Channel, item.Computer,
                item.HandleId, item.SubjectLogonId, item.ObjectType
            };
            foreach (string field in fields)
            {
                bytes += Utf8Length(field, stopAfterBytes);
            }
            // The sum is kept as a long because sixteen capped fields can exceed the int range,
            // and it is clamped to int.MaxValue.
            return bytes >= int.MaxValue ? int.MaxValue : (int)bytes;
        }

        private static int Utf8Length(string value, long maximumFieldCharacters)
        {
            if (string.IsNullOrEmpty(value))
            {
                return 0;
            }
            // 保守下界：1 UTF-16 字符最少表示 1 UTF-8 字节。
            // 超上限的字段只需超过预算，返回上限加一即可，免去精确扫描。
            if (value.Length > maximumFieldCharacters)
            {
                return maximumFieldCharacters >= int.MaxValue
                    ? int.MaxValue
                    : (int)Math.Max(1L, maximumFieldCharacters + 1L);
            }
            return Encoding.UTF8.GetByteCount(value);
        }
    }

    internal sealed class AuditMemoryBudget
    {
        private readonly long maximumBytes;
        private long reservedBytes;

        internal AuditMemoryBudget(long maximumBytes)
        {
            if (maximumBytes <= 0)
            {
                throw new ArgumentOutOfRangeException("maximumBytes");
            }
            this.maximumBytes = maximumBytes;
        }

        internal long ReservedBytes { get { return Interlocked.Read(ref reservedBytes); } }

        /// <summary>
        /// Adds first and undoes the add on overshoot, so no lock is needed. A caller reserving at
        /// the same moment can see the temporary total and be refused as well. For example, with a
        /// limit of 1000 and 900 already reserved, TryReserve(200) reaches 1100, rolls back to 900
        /// and returns false.
        /// </summary>
        internal bool TryReserve(int bytes)
        {
            long total = Interlocked.Add(ref reservedBytes, bytes);
            if (total <= maximumBytes)
            {
                return true;
            }
            Interlocked.Add(ref reservedBytes, -bytes);
            return false;
        }

        internal void Release(int bytes)
        {
            // A release that takes the total below zero resets the counter to 0 before throwing,
            // so later reservations start from an empty budget.
            if (Interlocked.Add(ref reservedBytes, -bytes) < 0)
            {
                Interlocked.Exchange(ref reservedBytes, 0);
                throw new InvalidOperationException(
                    "The USB audit memory reservation was released more than once.");
            }
        }
    }
}
