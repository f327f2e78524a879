using System;
using System.Collections.Generic;
using System.IO;

namespace UsbReadOnlyGuard.Tests
{
    // Stand-ins for the Windows side of the Security-log capture (wevtapi, the event log watcher, the retry timer).
    internal static class AuditCaptureXml
    {
        /// <summary>
        /// Assertions compare these strings exactly, so bookmark XML has to pass through the code
        /// under test unchanged.
        /// </summary>
        internal static string Bookmark(long recordId)
        {
            return "<BookmarkList><Bookmark Channel='Security' RecordId='" + recordId + "' IsCurrent='true'/></BookmarkList>";
        }

        /// <summary>
        /// Only the record ID, time, object name and access mask vary. Every other field is fixed.
        /// </summary>
        internal static string Event4663(long recordId, string utc, string objectName, string accessMask)
        {
            return "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System>" +
                "<Provider Name='Microsoft-Windows-Security-Auditing' Guid='{54849625-5478-4994-A5BA-3E3B0328C30D}'/>" +
                "<EventID>4663</EventID><Version>1</Version><Level>0</Level><Task>12800</Task><Opcode>0</Opcode>" +
                "<Keywords>0x8020000000000000</Keywords><TimeCreated SystemTime='" + utc + "'/>" +
                "<EventRecordID>" + recordId + "</EventRecordID><Correlation/><Execution ProcessID='4' ThreadID='96'/>" +
                "<Channel>Security</Channel><Computer>PC-01.corp.example</Computer><Security/></System><EventData>" +
                "<Data Name='SubjectUserSid'>S-1-5-21-1000</Data><Data Name='SubjectUserName'>alice</Data>" +
                "<Data Name='SubjectDomainName'>CORP</Data><Data Name='SubjectLogonId'>0x3e7a1</Data>" +
                "<Data Name='ObjectServer'>Security</Data><Data Name='ObjectType'>File</Data>" +
                "<Data Name='ObjectName'>" + objectName + "</Data><Data Name='HandleId'>0x1a4</Data>" +
                "<Data Name='AccessList'>%%4417</Data><Data Name='AccessMask'>" + accessMask + "</Data>" +
                "<Data Name='ProcessId'>0x1f0</Data><Data Name='ProcessName'>C:\\Windows\\explorer.exe</Data>" +
                "<Data Name='ResourceAttributes'></Data></EventData></Event>";
        }
    }

    /// <summary>
    /// Holds state in memory and also writes the bookmark file at BookmarkPath.
    /// </summary>
    internal sealed class AuditCaptureBookmarkStore : ISecurityEventBookmarkStore
    {
        internal AuditCaptureBookmarkStore(string path, SecurityEventBookmarkState initial)
        {
            BookmarkPath = path;
            Current = initial;
            Saved = new List<SecurityEventBookmarkState>();
        }

        public string BookmarkPath { get; private set; }
        internal SecurityEventBookmarkState Current { get; private set; }
        internal List<SecurityEventBookmarkState> Saved { get; private set; }

        public SecurityEventBookmarkState Load() { return Current; }
        /// <summary>
        /// A state passed to the constructor wins, and the proposed state is adopted only when
        /// Current is null.
        /// </summary>
        public SecurityEventBookmarkState LoadOrCreate(SecurityEventBookmarkState proposed) { return Current ?? (Current = proposed); }
        /// <summary>
        /// A test that reaches legacy migration fails with NotSupportedException.
        /// </summary>
        public SecurityEventBookmarkState CommitLegacyMigration(SecurityEventBookmarkState proposed, Action deleteLegacy) { throw new NotSupportedException(); }

        /// <summary>
        /// Every state passed in is appended to Saved, so a test can assert that nothing was saved.
        /// A null BookmarkXml, as with an empty baseline, is written as an empty file.
        /// </summary>
        public void Save(SecurityEventBookmarkState bookmarkState)
        {
            Current = bookmarkState;
            Saved.Add(bookmarkState);
            // The Runtime directory under the temporary root does not exist until the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(BookmarkPath));
            File.WriteAllText(BookmarkPath, bookmarkState.BookmarkXml ?? string.Empty);
        }
    }

    /// <summary>
    /// The delay is ignored. Actions run only when a test calls RunPending.
    /// </summary>
    internal sealed class AuditCaptureScheduler : ISecurityEventRetryScheduler
    {
        private readonly List<Action> pending = new List<Action>();

        internal int Count { get { return pending.Count; } }

        public IDisposable Schedule(TimeSpan delay, Action action)
        {
            pending.Add(action);
            // Disposing the returned handle does not remove the action from pending.
            return new MemoryStream();
        }

        internal void RunPending()
        {
            // Snapshot the list and clear it first. An action that reschedules then waits for the
            // next RunPending, and the loop never sees the list change under it.
            Action[] ready = pending.ToArray();
            pending.Clear();
            foreach (Action action in ready) action();
        }
    }

    internal sealed class AuditCaptureTail : ISecurityEventTailBookmarkProvider
    {
        internal AuditCaptureTail(string xml) { Xml = xml; }
        internal string Xml { get; set; }
        internal int Captures { get; private set; }
        /// <summary>
        /// Captures counts calls. A null Xml is returned unchanged.
        /// </summary>
        public string CaptureTailBookmarkXml() { Captures++; return Xml; }
    }

    internal sealed class AuditCaptureWatcherFactory : ISecurityEventWatcherFactory
    {
        internal AuditCaptureWatcherFactory() { Requests = new List<SecurityEventWatcherRequest>(); }
        internal List<SecurityEventWatcherRequest> Requests { get; private set; }
        internal AuditCaptureWatcher Last { get; private set; }

        /// <summary>
        /// Requests keeps every creation in order, and Last is always the most recently created
        /// watcher.
        /// </summary>
        public ISecurityEventWatcher Create(SecurityEventWatcherRequest request)
        {
            Requests.Add(request);
            return Last = new AuditCaptureWatcher();
        }
    }

    internal sealed class AuditCaptureWatcher : ISecurityEventWatcher
    {
        private Action<ISecurityEventRecord> onRecord;
        internal bool Stopped { get; private set; }

        /// <summary>
        /// The error callback is dropped, so this watcher never reports errors.
        /// </summary>
        public void Start(Action<ISecurityEventRecord> recordCallback, Action<Exception> errorCallback) { onRecord = recordCallback; }
        /// <summary>
        /// Stop clears the callback, so a Deliver after Stop fails on the null callback.
        /// </summary>
        public void Stop() { Stopped = true; onRecord = null; }
        public void Dispose() { Stop(); }

        internal void Deliver(string eventXml, string bookmarkXml)
        {
            onRecord(new BufferedSecurityEventRecord(eventXml, bookmarkXml));
        }
    }

    // wevtapi with handles as counters; failures are queued Win32 errors per call kind.
    internal sealed class AuditCaptureEventLog : IWindowsEventLogNativeApi
    {
        /// <summary>
        /// Handles start at 100, so none equals IntPtr.Zero, which marks failure and is skipped by
        /// Close.
        /// </summary>
        private long nextHandle = 100;

        internal AuditCaptureEventLog()
        {
            SubscribeErrors = new Queue<int>();
            BookmarksCreated = new List<string>();
            Subscriptions = new List<int>();
        }

        internal Queue<int> SubscribeErrors { get; private set; }
        internal int QueryError { get; set; }
        internal int SeekError { get; set; }
        internal List<string> BookmarksCreated { get; private set; }
        internal List<int> Subscriptions { get; private set; }
        internal int OpenHandles { get; private set; }

        public IntPtr CreateBookmark(string bookmarkXml, out int error)
        {
            error = 0;
            BookmarksCreated.Add(bookmarkXml);
            return Open();
        }

        public IntPtr Subscribe(string channelPath, string query, IntPtr bookmark, WindowsEventLogSubscribeCallback callback, int flags, out int error)
        {
            // Flags are recorded even when the call then fails.
            Subscriptions.Add(flags);
            // Each call takes at most one queued error, and an empty queue means success.
            error = SubscribeErrors.Count > 0 ? SubscribeErrors.Dequeue() : 0;
            return error != 0 ? IntPtr.Zero : Open();
        }

        public IntPtr Query(string channelPath, string query, int flags, out int error)
        {
            // Unlike SubscribeErrors, QueryError and SeekError apply to every call until a test
            // resets them.
            error = QueryError;
            return error != 0 ? IntPtr.Zero : Open();
        }

        public bool Seek(IntPtr resultSet, long position, IntPtr bookmark, int flags, out int error)
        {
            error = SeekError;
            return error == 0;
        }

        /// <summary>
        /// Rendering and bookmark updates throw, so any path that reaches them fails with
        /// NotSupportedException.
        /// </summary>
        public bool RenderEventXml(IntPtr eventHandle, out string xml, out int error) { throw new NotSupportedException(); }
        public bool RenderBookmarkXml(IntPtr bookmark, out string xml, out int error) { throw new NotSupportedException(); }
        public bool UpdateBookmark(IntPtr bookmark, IntPtr eventHandle, out int error) { throw new NotSupportedException(); }

        public void Close(IntPtr handle)
        {
            // OpenHandles returns to 0 only when every successful open has a matching Close.
            if (handle != IntPtr.Zero) OpenHandles--;
        }

        private IntPtr Open()
        {
            OpenHandles++;
            return new IntPtr(nextHandle++);
        }
    }
}
