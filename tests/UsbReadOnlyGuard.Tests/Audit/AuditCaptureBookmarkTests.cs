using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class AuditCaptureBookmarkTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own temporary
        /// root.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "usbro-bookmark-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> errors = new List<string>();
        private readonly AuditCaptureScheduler scheduler = new AuditCaptureScheduler();
        private readonly AuditCaptureEventLog eventLog = new AuditCaptureEventLog();

        public void Dispose()
        {
            // Tests that never save never create root, and a missing directory throws
            // DirectoryNotFoundException, which is an IOException.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        private AuditCaptureBookmarkStore Store(SecurityEventBookmarkState initial)
        {
            return new AuditCaptureBookmarkStore(Path.Combine(root, "Runtime", SecurityEventSubscription.CanonicalBookmarkFileName), initial);
        }

        private SecurityEventSubscription Subscription(ISecurityEventWatcherFactory watchers, AuditCaptureBookmarkStore store, string tailXml)
        {
            return new SecurityEventSubscription(root, watchers, scheduler, store, new AuditCaptureTail(tailXml),
                new EventLogSecurityEventBookmarkValidator(eventLog));
        }

        private void Start(SecurityEventSubscription subscription, Action<string> onEvent)
        {
            // Errors are kept as plain strings: the subscription code when there is one, otherwise
            // the exception type name.
            subscription.Start(onEvent, error =>
                errors.Add(error is SecurityEventSubscriptionException ? ((SecurityEventSubscriptionException)error).Code : error.GetType().Name));
        }

        [Fact]
        public void BookmarkWhoseEventsAreGoneIsReanchoredAtTheLogTail()
        {
            // An invalid-position seek means the stored bookmark at 500 points at events that are
            // gone. The expected result is one gap error and a re-anchor to tail 900.
            eventLog.SeekError = WindowsEventLogNativeConstants.ErrorEvtQueryResultInvalidPosition;
            AuditCaptureWatcherFactory watchers = new AuditCaptureWatcherFactory();
            AuditCaptureBookmarkStore store = Store(SecurityEventBookmarkState.Bookmark(AuditCaptureXml.Bookmark(500)));
            using (SecurityEventSubscription subscription = Subscription(watchers, store, AuditCaptureXml.Bookmark(900)))
            {
                Start(subscription, xml => { });

                Assert.Equal(new[] { "USB-AUDIT-SUBSCRIPTION-BOOKMARK-GAP" }, errors);
                Assert.Equal(AuditCaptureXml.Bookmark(900), store.Current.BookmarkXml);
                Assert.Equal(AuditCaptureXml.Bookmark(900), Assert.Single(watchers.Requests).BookmarkXml);
                // Every handle opened to check the bookmark must be closed again.
                Assert.Equal(0, eventLog.OpenHandles);
            }
        }

        [Fact]
        public void BookmarkThatCannotBeCheckedNowIsKeptAndRetried()
        {
            // Any other seek error keeps the bookmark, creates no watcher and queues exactly one
            // retry.
            eventLog.SeekError = 5;
            AuditCaptureWatcherFactory watchers = new AuditCaptureWatcherFactory();
            AuditCaptureBookmarkStore store = Store(SecurityEventBookmarkState.Bookmark(AuditCaptureXml.Bookmark(500)));
            using (SecurityEventSubscription subscription = Subscription(watchers, store, AuditCaptureXml.Bookmark(900)))
            {
                Start(subscription, xml => { });
                Assert.Equal(new[] { "USB-AUDIT-SUBSCRIPTION-BOOKMARK-UNAVAILABLE" }, errors);
                Assert.Empty(watchers.Requests);
                Assert.Equal(1, scheduler.Count);

                // Once the seek succeeds, the retry resumes from the original 500 and saves
                // nothing.
                eventLog.SeekError = 0;
                scheduler.RunPending();
                Assert.Equal(AuditCaptureXml.Bookmark(500), Assert.Single(watchers.Requests).BookmarkXml);
                Assert.Empty(store.Saved);
            }
        }

        [Fact]
        public void StrictSubscribeReportingAMissingBookmarkForcesReanchorOnReconnect()
        {
            // Only the first Subscribe fails, because the queue is then empty and the reconnect
            // succeeds.
            eventLog.SubscribeErrors.Enqueue(WindowsEventLogNativeConstants.ErrorEvtQueryResultStale);
            AuditCaptureBookmarkStore store = Store(SecurityEventBookmarkState.Bookmark(AuditCaptureXml.Bookmark(500)));
            using (SecurityEventSubscription subscription = Subscription(
                new EventLogSecurityEventWatcherFactory(eventLog), store, AuditCaptureXml.Bookmark(900)))
            {
                Start(subscription, xml => { });
                Assert.Equal(new[] { "USB-AUDIT-SUBSCRIPTION-BOOKMARK-GAP" }, errors);

                scheduler.RunPending();
                Assert.Equal(AuditCaptureXml.Bookmark(900), store.Current.BookmarkXml);
                // The reconnect subscribes from a bookmark built from the tail XML, not the stale
                // 500.
                Assert.Equal(AuditCaptureXml.Bookmark(900), eventLog.BookmarksCreated.Last());
                Assert.Equal(2, eventLog.Subscriptions.Count);
                // Both attempts, including the failed one, use strict start-after-bookmark flags.
                Assert.All(eventLog.Subscriptions, flags => Assert.Equal(
                    WindowsEventLogNativeApi.SubscribeStartAfterBookmark | WindowsEventLogNativeApi.SubscribeStrict, flags));
            }
        }

        [Fact]
        public void EmptyLogStartsFromItsOldestRecordAndOnlyDeliveredEventsAdvanceTheBookmark()
        {
            AuditCaptureWatcherFactory watchers = new AuditCaptureWatcherFactory();
            // A null stored state with a null tail stands for an empty log. Capture starts with no
            // bookmark and reads existing events.
            AuditCaptureBookmarkStore store = Store(null);
            using (SecurityEventSubscription subscription = Subscription(watchers, store, null))
            {
                // A throwing callback stands for a delivery that was not accepted. Its bookmark
                // must not be stored.
                Start(subscription, xml => { if (xml == "<Event>2</Event>") throw new IOException("queue refused"); });
                Assert.Equal(SecurityEventBookmarkStateKind.EmptyBaseline, store.Current.Kind);
                Assert.Null(watchers.Requests[0].BookmarkXml);
                Assert.True(watchers.Requests[0].ReadExistingEvents);

                watchers.Last.Deliver("<Event>1</Event>", AuditCaptureXml.Bookmark(1));
                Assert.Equal(AuditCaptureXml.Bookmark(1), store.Current.BookmarkXml);
                watchers.Last.Deliver("<Event>2</Event>", AuditCaptureXml.Bookmark(2));
                Assert.Equal(AuditCaptureXml.Bookmark(1), store.Current.BookmarkXml);
                Assert.Equal(new[] { "USB-AUDIT-SUBSCRIPTION-CALLBACK" }, errors);

                // The retry resumes after record 1, so event 2 can be delivered again.
                scheduler.RunPending();
                Assert.Equal(AuditCaptureXml.Bookmark(1), watchers.Requests.Last().BookmarkXml);
            }
        }
    }
}
