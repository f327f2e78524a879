/*
 * Runs Security event XML through the capture pipeline into the audit store and reads it back. A
 * SecurityEventSubscription receives scripted events and UsbAuditEventParser parses them.
 * UsbAuditDeviceResolver maps each object path to a device using snapshot history and volume
 * device paths, and UsbAuditService queues the events and commits them to a temporary
 * SegmentedAuditLogStore. StartSession assembles and starts that session. Each pipeline test
 * delivers events through watchers.Last, calls StopAndFinalize, disposes the session, checks the
 * stop evidence and then queries the store, while the last test calls the resolver directly to pin
 * which snapshot it picks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class AuditCapturePipelineTests
    {
        /// <summary>
        /// Device key carried by the scripted mappings; the first test expects it back as the
        /// stored event's DeviceId.
        /// </summary>
        private const string DeviceKey = "4f1c2d3e4f5a6b7c8d9e0f1a2b3c4d5e6f7a8b9c0d1e2f3a4b5c6d7e8f9a0b1c";

        /// <summary>
        /// Snapshot source whose history a test edits between calls, so one resolver instance can
        /// be asked again after each added snapshot.
        /// </summary>
        private sealed class Snapshots : IUsbAuditDeviceSnapshotSource
        {
            internal List<UsbAuditDeviceMappingSnapshot> History = new List<UsbAuditDeviceMappingSnapshot>();
            /// <summary>
            /// Returns the whole list in insertion order and ignores maximumSnapshots. The resolver
            /// test adds snapshots out of time order, so the resolver has to choose by capture time
            /// rather than by list position.
            /// </summary>
            public IList<UsbAuditDeviceMappingSnapshot> ReadHistory(int maximumSnapshots) { return History; }
        }

        private sealed class DevicePaths : IUsbAuditVolumeDevicePathSource
        {
            public bool TryGetDevicePath(string volumeGuid, out string devicePath)
            {
                // Volume GUIDs ending in 0001}\ or containing the GUID fragment used by the
                // scripted mappings give HarddiskVolume7, and those ending in 0002}\ give
                // HarddiskVolume8. Any other GUID has no device path and returns false.
                devicePath = volumeGuid.EndsWith("0001}\\") || volumeGuid.Contains("6f0e4c1a") ? @"\Device\HarddiskVolume7"
                    : volumeGuid.EndsWith("0002}\\") ? @"\Device\HarddiskVolume8" : null;
                return devicePath != null;
            }
        }

        [Fact]
        public void SecurityEventXmlIsParsedMappedQueuedAndCommittedToTheStore()
        {
            using (AuditStoreTestRoot root = new AuditStoreTestRoot())
            {
                Snapshots snapshots = new Snapshots();
                // The only snapshot is trusted, was captured 61.5 seconds before the first event,
                // and maps E: and its volume GUID to DeviceKey.
                snapshots.History.Add(new UsbAuditDeviceMappingSnapshot(
                    new DateTime(2026, 5, 20, 11, 59, 0, DateTimeKind.Utc), true,
                    new[] { new UsbAuditDeviceMapping("E:\\", @"\\?\Volume{6f0e4c1a-2b3d-4e5f-8a9b-0c1d2e3f4a5b}\",
                        @"\\.\PhysicalDrive3", DeviceKey, "USB 存储设备", UsbAuditDeviceBusType.Usb, "SN-0001") }));
                AuditCaptureWatcherFactory watchers;
                AuditCaptureBookmarkStore bookmarks;
                ProductionWindowsAuditCaptureSession session = StartSession(root, snapshots, out watchers, out bookmarks);
                // Volume 7 is the device path DevicePaths gives the mapped volume GUID, so this
                // write (access mask 0x2) resolves to DeviceKey and is stored as a Write.
                watchers.Last.Deliver(AuditCaptureXml.Event4663(1001, "2026-05-20T12:00:01.5000000Z",
                    @"\Device\HarddiskVolume7\报告\q2.docx", "0x2"), AuditCaptureXml.Bookmark(1001));
                // Volume 2 matches no mapping, so this event is not stored. Its bookmark is still
                // the one saved at stop, so the bookmark moves past events that are filtered out.
                watchers.Last.Deliver(AuditCaptureXml.Event4663(1002, "2026-05-20T12:00:02.0000000Z",
                    @"\Device\HarddiskVolume2\Windows\win.ini", "0x1"), AuditCaptureXml.Bookmark(1002));
                // Dispose comes only after StopAndFinalize has returned its evidence, and the
                // store is queried only after both.
                AuditLifecycleStopEvidence evidence = session.StopAndFinalize();
                session.Dispose();

                // All four stop steps must report success; the diagnostic text becomes the failure
                // message.
                Assert.True(evidence.QueueDrained && evidence.FinalSegmentClosed && evidence.BookmarkSaved && evidence.SubscriptionStopped,
                    evidence.Diagnostic);
                Assert.Equal(AuditCaptureXml.Bookmark(1002), bookmarks.Current.BookmarkXml);
                IList<UsbAuditEvent> events = root.OpenQueryService().Query(new AuditQuery()).Events;
                // Exactly one event is stored; its account and process id come from the XML that
                // AuditCaptureXml.Event4663 builds, not from the snapshot.
                UsbAuditEvent stored = Assert.Single(events);
                Assert.Equal(DeviceKey, stored.DeviceId);
                Assert.Equal(@"\Device\HarddiskVolume7\报告\q2.docx", stored.ObjectPath);
                Assert.Equal(@"CORP\alice", stored.Account);
                Assert.Equal(UsbAuditOperation.Write, stored.Operation);
                Assert.Equal(UsbAuditResult.Success, stored.Result);
                Assert.Equal(496, stored.ProcessId);
            }
        }

        // The session as ProductionWindowsAuditCaptureSessionFactory.Open joins it, over a temp store and scripted wevtapi.
        private static ProductionWindowsAuditCaptureSession StartSession(AuditStoreTestRoot root, IUsbAuditDeviceSnapshotSource snapshots,
            out AuditCaptureWatcherFactory watchers, out AuditCaptureBookmarkStore bookmarks)
        {
            // Runtime files sit in a Data folder beside the audit root under the same temp parent,
            // so disposing the root removes them too.
            string runtimeRoot = Path.Combine(root.Parent, "Data");
            watchers = new AuditCaptureWatcherFactory();
            // Bookmark store at the canonical file name under Runtime; tests read
            // bookmarks.Current to see what was saved at stop.
            bookmarks = new AuditCaptureBookmarkStore(
                Path.Combine(runtimeRoot, "Runtime", SecurityEventSubscription.CanonicalBookmarkFileName), null);
            // The scripted tail starts at record 1000's bookmark, and the tests deliver records
            // from 1001 on.
            SecurityEventSubscription subscription = new SecurityEventSubscription(runtimeRoot, watchers, new AuditCaptureScheduler(), bookmarks,
                new AuditCaptureTail(AuditCaptureXml.Bookmark(1000)));
            SegmentedAuditLogStore store = root.OpenStore();
            ProductionWindowsAuditCaptureSession session = new ProductionWindowsAuditCaptureSession(
                store,
                new UsbAuditService(new BoundedAuditQueue(8192, 2048), store, NullUsbAuditObserver.Instance, root),
                subscription,
                new UsbAuditEventParser(),
                new UsbAuditDeviceResolver(snapshots, new DevicePaths()));
            // The writer is started before the subscription, and tests deliver through
            // watchers.Last only after both calls return.
            session.StartWriter();
            session.StartSubscription();
            return session;
        }

        // The snapshot source takes a snapshot only when an event is resolved, and keeps ten minutes of them: the first
        // events after a quiet spell are resolved against the snapshot taken just after them.
        [Fact]
        public void EveryEventOfABurstAfterAQuietSpellIsStored()
        {
            using (AuditStoreTestRoot root = new AuditStoreTestRoot())
            {
                CoreDisks disks = new CoreDisks();
                disks.Plug(1, "SN-0001");
                TestClock clock = new TestClock(new DateTime(2026, 5, 20, 12, 0, 0, DateTimeKind.Utc));
                AuditCaptureWatcherFactory watchers;
                AuditCaptureBookmarkStore bookmarks;
                // The snapshot source reads the plugged disks through UsbDiskInventory and stamps
                // snapshots with the test clock, which sits at the first event's time.
                ProductionWindowsAuditCaptureSession session = StartSession(root,
                    new CurrentUsbAuditDeviceSnapshotSource(new UsbDiskInventory(disks, disks, disks), disks, clock), out watchers, out bookmarks);
                watchers.Last.Deliver(AuditCaptureXml.Event4663(1001, "2026-05-20T12:00:00.0000000Z",
                    @"\Device\HarddiskVolume7\a.txt", "0x2"), AuditCaptureXml.Bookmark(1001));
                // Fifteen minutes and two seconds later, past the ten-minute retention, so the
                // snapshot taken for the first event is gone. The burst's events at 0, 1 and 2
                // seconds past the quarter hour all fall at or before this clock time.
                clock.UtcNow = new DateTime(2026, 5, 20, 12, 15, 2, DateTimeKind.Utc);
                for (int second = 0; second < 3; second++)
                {
                    watchers.Last.Deliver(AuditCaptureXml.Event4663(1002 + second, "2026-05-20T12:15:0" + second + ".0000000Z",
                        @"\Device\HarddiskVolume7\b" + second + ".txt", "0x2"), AuditCaptureXml.Bookmark(1002 + second));
                }
                AuditLifecycleStopEvidence evidence = session.StopAndFinalize();
                session.Dispose();

                Assert.True(evidence.QueueDrained && evidence.BookmarkSaved, evidence.Diagnostic);
                // All four events are stored, newest first, so none of the burst was lost for lack
                // of an earlier snapshot.
                Assert.Equal(new[] { @"\Device\HarddiskVolume7\b2.txt", @"\Device\HarddiskVolume7\b1.txt", @"\Device\HarddiskVolume7\b0.txt",
                    @"\Device\HarddiskVolume7\a.txt" }, root.OpenQueryService().Query(new AuditQuery()).Events.Select(item => item.ObjectPath));
            }
        }

        // Stick A was written seconds ago, so the newest snapshot before stick B's first event maps B's letter E: to A; the
        // snapshot taken while that event is resolved holds B.
        [Fact]
        public void FirstEventOfANewlyInsertedStickIsConfirmedAndStored()
        {
            using (AuditStoreTestRoot root = new AuditStoreTestRoot())
            {
                CoreDisks disks = new CoreDisks();
                disks.Plug(1, "SN-0001");
                UsbDiskInventory inventory = new UsbDiskInventory(disks, disks, disks);
                TestClock clock = new TestClock(new DateTime(2026, 5, 20, 12, 0, 0, DateTimeKind.Utc));
                AuditCaptureWatcherFactory watchers;
                AuditCaptureBookmarkStore bookmarks;
                ProductionWindowsAuditCaptureSession session = StartSession(root,
                    new CurrentUsbAuditDeviceSnapshotSource(inventory, disks, clock), out watchers, out bookmarks);
                watchers.Last.Deliver(AuditCaptureXml.Event4663(1001, "2026-05-20T12:00:00.0000000Z",
                    @"\Device\HarddiskVolume7\a.txt", "0x2"), AuditCaptureXml.Bookmark(1001));
                disks.Unplug(1);
                disks.Plug(2, "SN-0002", "E");
                // Key of the only disk the inventory now lists; Single fails the test if the
                // unplugged stick were still listed.
                string stickB = DeviceAuthorizationKey.Build(inventory.GetUsbDisks().Single());
                // The clock is 200 ms past stick B's event, so the snapshot taken while resolving
                // it is later than the event.
                clock.UtcNow = new DateTime(2026, 5, 20, 12, 0, 5, 200, DateTimeKind.Utc);
                watchers.Last.Deliver(AuditCaptureXml.Event4663(1002, "2026-05-20T12:00:05.0000000Z",
                    @"\Device\HarddiskVolume8\b.txt", "0x2"), AuditCaptureXml.Bookmark(1002));
                AuditLifecycleStopEvidence evidence = session.StopAndFinalize();
                session.Dispose();

                Assert.True(evidence.QueueDrained && evidence.BookmarkSaved, evidence.Diagnostic);
                IList<UsbAuditEvent> events = root.OpenQueryService().Query(new AuditQuery()).Events;
                Assert.Equal(new[] { @"\Device\HarddiskVolume8\b.txt", @"\Device\HarddiskVolume7\a.txt" }, events.Select(item => item.ObjectPath));
                // Events come back newest first, so index 0 is b.txt, and it carries stick B's key
                // rather than A's.
                Assert.Equal(stickB, events[0].DeviceId);
            }
        }

        [Fact]
        public void ResolverUsesTheNewestTrustedSnapshotTakenAtOrBeforeTheEvent()
        {
            Snapshots snapshots = new Snapshots();
            DateTime eventUtc = new DateTime(2026, 5, 20, 12, 0, 0, DateTimeKind.Utc);
            UsbAuditDeviceMapping onE = new UsbAuditDeviceMapping("E:\\", @"\\?\Volume{6f0e4c1a-2b3d-4e5f-8a9b-0c1d2e3f4a5b}\",
                @"\\.\PhysicalDrive3", DeviceKey, "USB 存储设备", UsbAuditDeviceBusType.Usb, null);
            // This untrusted snapshot, one second before the event, does map volume 7 but is
            // ignored, so the first Resolve is not confirmed.
            snapshots.History.Add(new UsbAuditDeviceMappingSnapshot(eventUtc.AddSeconds(-1), false, new[] { onE }));
            // This trusted snapshot is empty: it is the newest trusted one at or before the event,
            // and it maps nothing.
            snapshots.History.Add(new UsbAuditDeviceMappingSnapshot(eventUtc.AddSeconds(-2), true, new UsbAuditDeviceMapping[0]));
            UsbAuditDeviceResolver resolver = new UsbAuditDeviceResolver(snapshots, new DevicePaths());

            Assert.False(resolver.Resolve(@"\Device\HarddiskVolume7\a.txt", eventUtc).ConfirmedUsbStorage);

            // An older trusted snapshot that maps volume 7 does not help, because the empty one at
            // minus two seconds is newer and still wins.
            snapshots.History.Add(new UsbAuditDeviceMappingSnapshot(eventUtc.AddSeconds(-3), true, new[] { onE }));
            Assert.False(resolver.Resolve(@"\Device\HarddiskVolume7\a.txt", eventUtc).ConfirmedUsbStorage);

            // With a trusted mapping one second after the event, the resolution reports that later
            // snapshot's capture time.
            snapshots.History.Add(new UsbAuditDeviceMappingSnapshot(eventUtc.AddSeconds(1), true, new[] { onE }));
            Assert.Equal(eventUtc.AddSeconds(1), resolver.Resolve(@"\Device\HarddiskVolume7\a.txt", eventUtc).MappingCapturedUtc);

            // A trusted snapshot captured exactly at the event time takes precedence over the
            // later one and confirms USB storage.
            snapshots.History.Add(new UsbAuditDeviceMappingSnapshot(eventUtc, true, new[] { onE }));
            UsbAuditDeviceResolution confirmed = resolver.Resolve(@"\Device\HarddiskVolume7\a.txt", eventUtc);
            Assert.True(confirmed.ConfirmedUsbStorage);
            Assert.Equal(eventUtc, confirmed.MappingCapturedUtc);
            // A drive-letter path is confirmed through the same mapping's E:\ root.
            Assert.True(resolver.Resolve(@"E:\a.txt", eventUtc).ConfirmedUsbStorage);
            // HarddiskVolume70 begins with the characters of HarddiskVolume7 yet is not confirmed,
            // so the match is not a plain string prefix.
            Assert.False(resolver.Resolve(@"\Device\HarddiskVolume70\a.txt", eventUtc).ConfirmedUsbStorage);
        }
    }
}
