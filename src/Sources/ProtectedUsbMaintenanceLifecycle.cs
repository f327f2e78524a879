/*
 * Schedules dashboard refreshes and controls which user actions may run. The refresh coordinator
 * keeps a single due time. Device changes push that time out by a debounce, while activation and
 * periodic signals pull it earlier but no sooner than a minimum interval after the last completed
 * refresh. An externally busy refresh leads to a limited number of retries. Callers poll
 * TryTakeDueRefresh, run the refresh, then call MarkCompleted. The interaction guard allows one
 * inspection or mutation at a time, and the close policy refuses closing only while a mutation is
 * running.
 */
using System;

namespace UsbReadOnlyGuard
{
    internal sealed class DashboardRefreshCoordinator
    {
        private readonly TimeSpan deviceDebounce;
        private readonly TimeSpan minimumInterval;
        private readonly TimeSpan externalBusyRetry;
        private readonly int maximumBusyRetries;
        /// <summary>
        /// Null means nothing is scheduled. Because there is only one slot, new signals merge into
        /// it instead of queueing.
        /// </summary>
        private DateTime? dueUtc;
        private DateTime lastCompletedUtc;
        /// <summary>
        /// Separates a real completion from the default value of lastCompletedUtc, so throttling
        /// applies only after the first refresh.
        /// </summary>
        private bool hasCompleted;
        /// <summary>
        /// Counts consecutive busy completions and is reset by the next non-busy one.
        /// </summary>
        private int busyRetries;

        internal DashboardRefreshCoordinator(TimeSpan deviceDebounce, TimeSpan minimumInterval, TimeSpan externalBusyRetry, int maximumBusyRetries)
        {
            if (deviceDebounce < TimeSpan.Zero) throw new ArgumentOutOfRangeException("deviceDebounce");
            if (minimumInterval < TimeSpan.Zero) throw new ArgumentOutOfRangeException("minimumInterval");
            if (externalBusyRetry <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("externalBusyRetry");
            if (maximumBusyRetries < 0) throw new ArgumentOutOfRangeException("maximumBusyRetries");
            this.deviceDebounce = deviceDebounce;
            this.minimumInterval = minimumInterval;
            this.externalBusyRetry = externalBusyRetry;
            this.maximumBusyRetries = maximumBusyRetries;
        }

        internal bool HasPendingRefresh { get { return dueUtc.HasValue; } }

        /// <summary>
        /// Unlike ScheduleEarlier, this overwrites the due time and can move it later. For example,
        /// with due time 10s, a device event at 9s with a 2s debounce moves it to 11s.
        /// </summary>
        internal void SignalDeviceChange(DateTime utcNow)
        {
            // Trailing debounce is intentional: the latest device event owns the due time.
            dueUtc = utcNow + deviceDebounce;
        }

        internal void SignalActivation(DateTime utcNow) { SignalThrottled(utcNow); }
        internal void SignalPeriodic(DateTime utcNow) { SignalThrottled(utcNow); }

        /// <summary>
        /// Takes the due refresh only when its time has come and no local operation is busy. A busy
        /// caller leaves it pending, so the next poll tries again.
        /// </summary>
        internal bool TryTakeDueRefresh(DateTime utcNow, bool localOperationBusy)
        {
            if (!dueUtc.HasValue || utcNow < dueUtc.Value || localOperationBusy) return false;
            dueUtc = null;
            return true;
        }

        /// <summary>
        /// The completion time feeds throttling. Example with a maximum of 2: the first two busy
        /// completions schedule retries 1 and 2. A third busy completion clears dueUtc, which also
        /// drops any pending device refresh, and the count stays at 2 until a non-busy completion.
        /// </summary>
        internal void MarkCompleted(bool externalBusy, DateTime utcNow)
        {
            lastCompletedUtc = utcNow;
            hasCompleted = true;
            if (!externalBusy) { busyRetries = 0; return; }
            if (busyRetries >= maximumBusyRetries) { dueUtc = null; return; }
            busyRetries++;
            ScheduleEarlier(utcNow + externalBusyRetry);
        }

        /// <summary>
        /// Returns null when nothing is pending and clamps an overdue time to zero.
        /// </summary>
        internal TimeSpan? TimeUntilDue(DateTime utcNow)
        {
            if (!dueUtc.HasValue) return null;
            TimeSpan delay = dueUtc.Value - utcNow;
            return delay <= TimeSpan.Zero ? TimeSpan.Zero : delay;
        }

        /// <summary>
        /// Example with minimumInterval 30s and the last completion at t=100: a signal at t=110
        /// targets 130, and a signal at t=140 targets 130, which is clamped to 140. Before the
        /// first completion the target is now.
        /// </summary>
        private void SignalThrottled(DateTime utcNow)
        {
            DateTime target = hasCompleted ? lastCompletedUtc + minimumInterval : utcNow;
            if (target < utcNow) target = utcNow;
            ScheduleEarlier(target);
        }

        /// <summary>
        /// Only ever moves the due time earlier, so an already sooner refresh is kept.
        /// </summary>
        private void ScheduleEarlier(DateTime target)
        {
            if (!dueUtc.HasValue || target < dueUtc.Value) dueUtc = target;
        }
    }

    /// <summary>
    /// Holds Idle, Inspection or Mutation in one int. CompareExchange makes each begin atomic, so
    /// of two concurrent callers only one succeeds.
    /// </summary>
    internal sealed class DashboardInteractionGuard
    {
        private const int Idle = 0;
        private const int Inspection = 1;
        private const int Mutation = 2;
        private int operation;

        // Raised when the guard is taken or released, so a window offers only the clicks that can act.
        internal event EventHandler Changed;

        internal bool TryBeginInspection()
        {
            return Notify(System.Threading.Interlocked.CompareExchange(ref operation, Inspection, Idle) == Idle);
        }

        internal bool TryBeginMutation()
        {
            return Notify(System.Threading.Interlocked.CompareExchange(ref operation, Mutation, Idle) == Idle);
        }

        /// <summary>
        /// Resets to Idle without checking who began the operation, and raises Changed whenever a
        /// handler is attached.
        /// </summary>
        internal void End()
        {
            System.Threading.Interlocked.Exchange(ref operation, Idle);
            Notify(true);
        }

        /// <summary>
        /// Copies the handler to a local before calling it, and raises Changed only when the state
        /// actually changed.
        /// </summary>
        private bool Notify(bool changed)
        {
            EventHandler handler = Changed;
            if (changed && handler != null) handler(this, EventArgs.Empty);
            return changed;
        }

        internal bool CanStart
        {
            // CompareExchange with Idle for both values is used as an atomic read that never
            // changes the field.
            get { return System.Threading.Interlocked.CompareExchange(ref operation, Idle, Idle) == Idle; }
        }

        /// <summary>
        /// Closing is allowed both when idle and during an inspection; only a mutation blocks it.
        /// </summary>
        internal bool CanClose
        {
            get { return System.Threading.Interlocked.CompareExchange(ref operation, Idle, Idle) != Mutation; }
        }
    }

    internal sealed class DashboardCloseDecision
    {
        internal DashboardCloseDecision(bool allowClose, string prompt)
        {
            AllowClose = allowClose;
            // A null prompt is stored as an empty string, so callers can show it without a null
            // check.
            Prompt = prompt ?? string.Empty;
        }

        internal bool AllowClose { get; private set; }
        internal string Prompt { get; private set; }
    }

    internal static class DashboardClosePolicy
    {
        internal const string SafetyMutationPrompt = "安全操作正在进行，请等待。操作完成前不能关闭程序，以免 USB 恢复事务中断。";

        internal static DashboardCloseDecision Evaluate(DashboardInteractionGuard interaction)
        {
            if (interaction == null) throw new ArgumentNullException("interaction");
            return interaction.CanClose ? new DashboardCloseDecision(true, string.Empty) : new DashboardCloseDecision(false, SafetyMutationPrompt);
        }
    }
}
