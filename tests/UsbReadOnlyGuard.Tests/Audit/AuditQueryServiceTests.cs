/*
 * Checks the audit query service over a temporary store. It covers filtering and newest-first
 * paging across closed and live segments, skipping an unfinished last line, and refusing altered
 * segment content. It also covers full-result export to CSV and JSON lines, preview-then-delete by
 * day while a writer keeps committing, and the fixed-local export destination guard.
 * WriteThreeDays builds the shared six-event fixture and returns the still-open writer so a test
 * can keep committing.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Text;
using Xunit;
using static UsbReadOnlyGuard.Tests.AuditStoreTestRoot;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class AuditQueryServiceTests
    {
        /// <summary>
        /// Three consecutive UTC midnights; the fixture places events at 08:00 and 09:00 of each
        /// day.
        /// </summary>
        private static readonly DateTime Day1 = new DateTime(2026, 5, 18, 0, 0, 0, DateTimeKind.Utc);
        private static readonly DateTime Day2 = Day1.AddDays(1);
        private static readonly DateTime Day3 = Day1.AddDays(2);

        // Day 1 in a closed segment, day 2 in a closed segment, day 3 (with a gap record) in the live active segment.
        private static SegmentedAuditLogStore WriteThreeDays(AuditStoreTestRoot root)
        {
            // Disposing each store at the end of its using closes its segment, which is why the
            // first two days end up in closed segments.
            using (var store = root.OpenStore())
                store.Commit(Batch(
                    Event(Day1.AddHours(8), "e1", UsbAuditOperation.Read, UsbAuditResult.Success, "USBSTOR\\usb-a", @"C:\Windows\explorer.exe"),
                    Event(Day1.AddHours(9), "e2", UsbAuditOperation.Write, UsbAuditResult.Success, "USBSTOR\\usb-a", @"C:\Windows\explorer.exe", "PC\\bob")));
            using (var store = root.OpenStore())
                store.Commit(Batch(
                    Event(Day2.AddHours(8), "e3", UsbAuditOperation.Write, UsbAuditResult.Failure, "USBSTOR\\usb-b", @"C:\Windows\notepad.exe"),
                    Event(Day2.AddHours(9), "e4", UsbAuditOperation.Delete, UsbAuditResult.Success, "USBSTOR\\usb-b", @"C:\Windows\notepad.exe", "PC\\bob")));
            // This third store is left open and returned, so its segment stays an
            // active-*.jsonl.tmp file that queries must read live.
            var live = root.OpenStore();
            live.Commit(new UsbAuditBatch(new[]
            {
                Event(Day3.AddHours(8), "e5", UsbAuditOperation.Read, UsbAuditResult.Success, "USBSTOR\\usb-a", @"C:\Windows\explorer.exe"),
                Event(Day3.AddHours(9), "e6", UsbAuditOperation.Write, UsbAuditResult.Failure, "USBSTOR\\usb-b", @"C:\Windows\notepad.exe")
            }, new[] { new AuditGapRecord { DroppedSuccessfulReads = 3, TimeRangeComplete = true, FirstAffectedUtc = Day3.AddHours(8), LastAffectedUtc = Day3.AddHours(8) } }, 0));
            // Exactly one active segment file, because the two disposed stores left none behind.
            Assert.Single(Directory.GetFiles(root.Root, "active-*.jsonl.tmp"));
            return live;
        }

        private static string[] Names(AuditQueryPage page)
        {
            // Drops the three-character E:\ prefix that AuditStoreTestRoot.Event puts before every
            // name.
            return page.Events.Select(item => item.ObjectPath.Substring(3)).ToArray();
        }

        [Fact]
        public void QueryFiltersAndPagesNewestFirstOverClosedAndLiveSegments()
        {
            using (var root = new AuditStoreTestRoot())
            {
                WriteThreeDays(root);
                var service = root.OpenQueryService();

                // Taking 4 of six events newest first gives e6 to e3 with more remaining, and the
                // single day-3 gap record is reported.
                var first = service.Query(new AuditQuery { Take = 4 });
                Assert.Equal(new[] { "e6", "e5", "e4", "e3" }, Names(first));
                Assert.True(first.HasMore);
                Assert.Equal(1, first.GapRecordCount);
                var second = service.Query(new AuditQuery { Skip = 4, Take = 4 });
                Assert.Equal(new[] { "e2", "e1" }, Names(second));
                Assert.False(second.HasMore);

                // Day 2 only: of the three segments one is ruled out by its index and two are
                // read, and the day-3 gap record falls outside the range.
                var day2 = service.Query(new AuditQuery { FromUtc = Day2, ToUtc = Day3 });
                Assert.Equal(new[] { "e4", "e3" }, Names(day2));
                Assert.Equal(1, day2.SegmentsSkippedByIndex);
                Assert.Equal(2, day2.SegmentsVisited);
                Assert.Equal(0, day2.GapRecordCount);

                var failedWrites = service.Query(new AuditQuery { DeviceId = "USB-B", ProcessPath = "NOTEPAD", Account = "alice",
                    Operation = UsbAuditOperation.Write, Result = UsbAuditResult.Failure });
                Assert.Equal(new[] { "e6", "e3" }, Names(failedWrites));
                // e4 has the same account but is a Delete, so only e2 matches.
                Assert.Equal(new[] { "e2" }, Names(service.Query(new AuditQuery { Account = "bob", Operation = UsbAuditOperation.Write })));
            }
        }

        [Fact]
        public void UnfinishedLastLineIsSkippedAndATamperedBatchIsRefused()
        {
            using (var root = new AuditStoreTestRoot())
            {
                WriteThreeDays(root);
                var active = Directory.GetFiles(root.Root, "active-*.jsonl.tmp").Single();
                // Appends a record cut off before its closing brace and newline; the query skips
                // it and still returns all six events.
                File.AppendAllText(active, "{\"SchemaVersion\":1,\"RecordKind\":\"Batch");
                var service = root.OpenQueryService();
                Assert.Equal(6, service.Query(new AuditQuery()).Events.Count);

                // The ledger file audit-batches.jsonl also matches the pattern and is excluded;
                // the first remaining closed segment by path is the one edited.
                var closed = Directory.GetFiles(root.Root, "audit-*.jsonl").Where(path => !path.EndsWith("audit-batches.jsonl")).OrderBy(path => path).First();
                // Both closed segments contain the replaced account text, so whichever sorts first
                // is altered, and reading it must fail with InvalidDataException instead of
                // returning changed rows.
                File.WriteAllText(closed, File.ReadAllText(closed).Replace("bob", "eve"));
                Assert.Throws<InvalidDataException>(() => service.Query(new AuditQuery()));
            }
        }

        [Fact]
        public void ExportWritesEveryMatchingRowNotOnePageAsCsvAndJsonLines()
        {
            using (var root = new AuditStoreTestRoot())
            {
                // 150 events a minute apart on one device; the first name contains a comma and
                // double quotes to exercise CSV quoting.
                var events = Enumerable.Range(0, 150).Select(index => Event(Day1.AddMinutes(index), index == 0 ? "a,\"b\".txt" : "f" + index,
                    process: @"C:\tool.exe")).ToList();
                // Same day, different device: usb-a is not a substring of usb-other, so the filter
                // drops it.
                events.Add(Event(Day1.AddHours(5), "skip", device: "USBSTOR\\usb-other", process: @"C:\tool.exe"));
                using (var store = root.OpenStore()) store.Commit(Batch(events.ToArray()));
                var service = root.OpenQueryService();
                var query = new AuditQuery { DeviceId = "usb-a" };
                // The default Take is 100, below the 150 matches, so an export limited to one page
                // would fall short.
                Assert.Equal(100, query.Take);

                var csvPath = Path.Combine(root.Parent, "export.csv");
                var csv = service.Export(query, csvPath, AuditExportFormat.Csv);
                // The export passed the exact output path to the destination guard.
                Assert.Equal(csvPath, root.ExportDestinationChecked);
                Assert.Equal(150, csv.ExportedRecordCount);
                Assert.Equal(new FileInfo(csvPath).Length, csv.WrittenBytes);
                var lines = File.ReadAllLines(csvPath, Encoding.UTF8);
                // One header line plus one line per event.
                Assert.Equal(151, lines.Length);
                Assert.StartsWith("时间(UTC),设备标识,操作", lines[0]);
                // The field is wrapped in quotes and its inner quotes are doubled.
                Assert.Contains(lines, line => line.Contains("\"E:\\a,\"\"b\"\".txt\""));

                var jsonPath = Path.Combine(root.Parent, "export.jsonl");
                Assert.Equal(150, service.Export(query, jsonPath, AuditExportFormat.JsonLines).ExportedRecordCount);
                var serializer = new DataContractJsonSerializer(typeof(UsbAuditEvent));
                var exported = File.ReadAllLines(jsonPath).Select(line =>
                    (UsbAuditEvent)serializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(line)))).ToList();
                Assert.Equal(150, exported.Count);
                // Newest first: f149, at 149 minutes past Day1 midnight, leads the file.
                Assert.Equal(@"E:\f149", exported[0].ObjectPath);
                Assert.All(exported, item => Assert.Equal("USBSTOR\\usb-a", item.DeviceId));
            }
        }

        [Fact]
        public void DeleteByDayAfterPreviewRemovesThatDayWhileTheServiceKeepsWriting()
        {
            using (var root = new AuditStoreTestRoot())
            {
                var writer = WriteThreeDays(root);
                var service = root.OpenQueryService();
                var day1 = new AuditDateRange(Day1, Day2);

                // This plan is taken before e7 is committed. Deleting with it then throws
                // InvalidOperationException, so a plan cannot be applied once the store has
                // changed since the preview.
                var stale = service.PreviewDelete(day1);
                writer.Commit(Batch(Event(Day3.AddHours(10), "e7")));
                Assert.Throws<InvalidOperationException>(() => service.Delete(stale, "PC\\admin"));
                writer.Commit(Batch(Event(Day3.AddHours(11), "e8")));

                var plan = service.PreviewDelete(day1);
                // A fresh preview counts e1 and e2 and removes day 1's closed segment whole.
                Assert.Equal(2, plan.EstimatedDeletedRecordCount);
                Assert.Equal(AuditDeleteSegmentDisposition.RemoveWholeSegment, plan.Segments.Single().Disposition);
                var result = service.Delete(plan, "PC\\admin");
                // On failure the message joins the diagnostic with the per-segment failures.
                Assert.True(result.Succeeded, result.Diagnostic + AuditLogText.DeleteFailures(result));
                Assert.Equal(2, result.DeletedRecordCount);

                // The writer open throughout still commits after the deletion, and the query shows
                // days 2 and 3 plus e7 to e9.
                writer.Commit(Batch(Event(Day3.AddHours(12), "e9")));
                Assert.Equal(new[] { "e9", "e8", "e7", "e6", "e5", "e4", "e3" }, Names(service.Query(new AuditQuery())));
            }
        }

        [Fact]
        public void ExportDestinationInsideTheAuditRootOrOnAUsbBusIsRefused()
        {
            using (var root = new AuditStoreTestRoot())
            {
                var guard = new FixedLocalAuditExportDestinationGuard();
                // A file inside the audit root is refused, and so is the root itself even when
                // given with a trailing separator.
                Assert.Throws<SecurityException>(() => guard.Validate(Path.Combine(root.Root, "out.csv"), root.Root));
                Assert.Throws<SecurityException>(() => guard.Validate(root.Root, root.Root + Path.DirectorySeparatorChar));
                // Bus types are checked by number: one value is refused and another approved.
                Assert.False(FixedLocalAuditExportDestinationGuard.IsApprovedInternalBus(7));
                Assert.True(FixedLocalAuditExportDestinationGuard.IsApprovedInternalBus(17));
            }
        }
    }
}
