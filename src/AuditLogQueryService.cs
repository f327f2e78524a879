/*
 * Reads the segmented audit store straight from disk for the log window and returns matching
 * events newest first, either as one page or as a full export; date-range deletion is handed to a
 * separate backend. Query and Export both run Scan. Scan checks the root, lists segments by
 * descending sequence, skips closed segments whose index entry rules out the filter's time range,
 * and reads every other segment's lines backwards. Each complete line is parsed as a batch
 * envelope whose SHA-256 content hash is recomputed before its gaps are counted and its events are
 * offered to a visitor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace UsbReadOnlyGuard
{
    // 审计日志窗口的读取端：直接读取分段审计存储的文件（audit-index.json、audit-*.jsonl 与正在写入的
    // active-*.jsonl.tmp），按从新到旧的顺序返回记录；删除通过分段存储的删除后端完成。
    internal sealed class AuditLogQueryService
    {
        /// <summary>
        /// Size of each backward read; a single line may span several chunks up to the segment's
        /// MaximumLineBytes.
        /// </summary>
        private const int ReadChunkBytes = 64 * 1024;
        /// <summary>
        /// No BOM is written, and invalid bytes throw instead of being replaced, so corrupt log
        /// text becomes an InvalidDataException in TakeLine.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Full path without a trailing separator; it is used both for file listing and for the
        /// export guard.
        /// </summary>
        private readonly string root;
        private readonly IAuditLogRootGuard rootGuard;
        private readonly IAuditExportDestinationGuard exportGuard;
        private readonly IAuditLogDeletionBackend deletionBackend;

        /// <summary>
        /// Wires the Windows root guard, the fixed local export guard and a segmented deletion
        /// backend on the same root.
        /// </summary>
        internal AuditLogQueryService(string root)
            : this(root, new WindowsInternalAuditStorageRootGuard(),
                new FixedLocalAuditExportDestinationGuard(), new SegmentedAuditLogDeletionBackend(root))
        {
        }

        internal AuditLogQueryService(string root, IAuditLogRootGuard rootGuard,
            IAuditExportDestinationGuard exportGuard, IAuditLogDeletionBackend deletionBackend)
        {
            if (string.IsNullOrWhiteSpace(root)) throw new ArgumentNullException("root");
            if (rootGuard == null) throw new ArgumentNullException("rootGuard");
            if (exportGuard == null) throw new ArgumentNullException("exportGuard");
            if (deletionBackend == null) throw new ArgumentNullException("deletionBackend");
            // For example, a relative "logs\" becomes the absolute path ending in "logs", with no
            // separator after it.
            this.root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            this.rootGuard = rootGuard;
            this.exportGuard = exportGuard;
            this.deletionBackend = deletionBackend;
        }

        internal AuditQueryPage Query(AuditQuery query)
        {
            if (query == null) throw new ArgumentNullException("query");
            if (query.Skip < 0) throw new ArgumentOutOfRangeException("query", "分页起点不能为负数。");
            if (query.Take <= 0) throw new ArgumentOutOfRangeException("query", "每页条数必须大于零。");
            var filter = query.Copy();
            var page = new AuditQueryPage();
            long matched = 0L;
            // Computed as long so that Skip plus Take cannot overflow int. Example: Skip 20, Take
            // 10 gives 30; matches 21 to 30 fill the page, and the 31st sets HasMore and stops the
            // scan.
            long wanted = (long)filter.Skip + filter.Take;
            Scan(filter, page, delegate(UsbAuditEvent item)
            {
                matched++;
                if (matched > wanted)
                {
                    page.HasMore = true;
                    return false;
                }
                if (matched > filter.Skip) page.Events.Add(item);
                return true;
            });
            return page;
        }

        // 导出写入全部符合筛选条件的记录；查询的分页（Skip/Take）不限制导出。
        internal AuditExportResult Export(AuditQuery query, string destinationPath, AuditExportFormat format)
        {
            if (query == null) throw new ArgumentNullException("query");
            if (string.IsNullOrWhiteSpace(destinationPath)) throw new ArgumentNullException("destinationPath");
            // Only CSV and JSON Lines are supported.
            if (format != AuditExportFormat.Csv && format != AuditExportFormat.JsonLines)
                throw new ArgumentOutOfRangeException("format");
            var full = Path.GetFullPath(destinationPath);
            // The destination is validated against the log root before any file is created.
            exportGuard.Validate(full, root);
            var filter = query.Copy();
            var result = new AuditExportResult { Path = full };
            var statistics = new AuditQueryPage();
            // The data goes first to a uniquely named file beside the target. CreateNew fails
            // instead of overwriting if that name already exists.
            var temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream,
                    format == AuditExportFormat.Csv ? new UTF8Encoding(true) : new UTF8Encoding(false)))
                {
                    // CSV uses CRLF and a UTF-8 BOM; JSON Lines uses LF and no BOM.
                    writer.NewLine = format == AuditExportFormat.Csv ? "\r\n" : "\n";
                    if (format == AuditExportFormat.Csv) writer.WriteLine(CsvHeader);
                    var serializer = new DataContractJsonSerializer(typeof(UsbAuditEvent));
                    // The visitor always returns true, so every match is written; the statistics
                    // page only collects the gap count and segment counters here.
                    Scan(filter, statistics, delegate(UsbAuditEvent item)
                    {
                        if (format == AuditExportFormat.Csv) writer.WriteLine(CsvRow(item));
                        else writer.WriteLine(JsonLine(serializer, item));
                        result.ExportedRecordCount++;
                        return true;
                    });
                    writer.Flush();
                    // Flushes through to disk before the temporary file is swapped in, so the
                    // destination receives complete content.
                    stream.Flush(true);
                }
                // An existing destination is replaced in a single call with no backup; a new one
                // is created by a move. Either way the destination never holds a partly written
                // export.
                if (File.Exists(full)) File.Replace(temporary, full, null);
                else File.Move(temporary, full);
            }
            finally
            {
                // Removes the temporary file when writing or swapping failed; after a successful
                // swap it no longer exists.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            // The byte count is read from the final file, so it includes the CSV BOM.
            result.GapRecordCount = statistics.GapRecordCount;
            result.WrittenBytes = new FileInfo(full).Length;
            return result;
        }

        internal AuditDeletePlan PreviewDelete(AuditDateRange range)
        {
            if (range == null) throw new ArgumentNullException("range");
            return deletionBackend.Preview(range);
        }

        internal AuditDeleteResult Delete(AuditDeletePlan plan, string requestedBy)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            return deletionBackend.Delete(plan, requestedBy);
        }

        // Visits the matching events newest first until visit returns false.
        private void Scan(AuditQuery filter, AuditQueryPage statistics, Func<UsbAuditEvent, bool> visit)
        {
            // A rejected root yields no visits at all: Query returns an empty page and Export
            // writes only the header, if any.
            if (!rootGuard.ValidateForRead(root)) return;
            foreach (var segment in ListSegments())
            {
                if (IsSkippedByIndex(segment, filter))
                {
                    statistics.SegmentsSkippedByIndex++;
                    continue;
                }
                statistics.SegmentsVisited++;
                foreach (var line in ReadLinesNewestFirst(segment))
                {
                    // 写入方可能正在追加最后一行；没有换行结尾的行尚未完成，跳过。
                    if (!line.Complete) continue;
                    var envelope = ReadEnvelope(line.Text, segment.FileName);
                    // Gaps are counted for each complete line that is read. When the visitor stops
                    // partway through, later lines are never read, so a paged query's gap count
                    // covers only the lines read so far.
                    foreach (var gap in envelope.Gaps ?? new AuditQueryStoredGap[0])
                        if (gap != null && GapMatches(gap, envelope.StoredUtc, filter)) statistics.GapRecordCount++;
                    var events = envelope.Events ?? new UsbAuditEvent[0];
                    // Each batch's events are taken last to first, matching the backward order of
                    // the lines.
                    for (var index = events.Length - 1; index >= 0; index--)
                    {
                        var item = events[index];
                        if (item == null || !EventMatches(item, filter)) continue;
                        if (!visit(item)) return;
                    }
                }
            }
        }

        private IList<AuditQuerySegment> ListSegments()
        {
            var index = ReadIndex();
            // 先列出正在写入的分段，再列出已关闭分段：两次列举之间被定稿（改名）的分段会以关闭名称出现，按序号只读取一次。
            var activePaths = Directory.GetFiles(root, "active-*.jsonl.tmp");
            var closedPaths = ClosedSegmentPaths();
            var segments = new Dictionary<long, AuditQuerySegment>();
            // Closed paths come first, so a sequence found under both an active and a closed name
            // keeps the closed entry.
            foreach (var path in closedPaths.Concat(activePaths))
            {
                var info = new FileInfo(path);
                var sequence = SegmentedAuditLogStore.GetSequence(info.Name);
                if (segments.ContainsKey(sequence)) continue;
                var active = info.Name.EndsWith(".jsonl.tmp", StringComparison.OrdinalIgnoreCase);
                // A missing active file is kept with Length -1; ReadLinesNewestFirst then
                // relocates it by sequence.
                if (!info.Exists)
                {
                    // 已关闭分段在列举后被删除时跳过；正在写入的分段改名后在读取时按序号重新定位。
                    if (!active) continue;
                }
                else if ((info.Attributes & (FileAttributes.ReparsePoint | FileAttributes.Directory)) != 0)
                {
                    // Throwing here aborts the whole query or export rather than skipping the
                    // file.
                    throw new InvalidDataException("审计日志文件是重解析点或目录，已拒绝读取：" + info.Name);
                }
                var segment = new AuditQuerySegment
                {
                    Path = info.FullName,
                    FileName = info.Name,
                    Sequence = sequence,
                    IsActive = active,
                    Length = info.Exists ? info.Length : -1L,
                    MaximumLineBytes = SegmentedAuditLogStore.MaximumLineBytes
                };
                AuditQueryIndexEntry entry;
                // 索引只对内容未变的已关闭分段有效；正在写入的分段总是完整读取。
                if (!segment.IsActive && index.TryGetValue(segment.FileName, out entry) && !entry.IsActive
                    && entry.Length == segment.Length)
                {
                    // Trusted only when the index also records the file as closed and its length
                    // equals the current length.
                    segment.RecordCount = entry.RecordCount;
                    segment.FirstRecordUtc = entry.FirstRecordUtc;
                    segment.LastRecordUtc = entry.LastRecordUtc;
                    // The index entry can only lower the line limit below the store maximum, never
                    // raise it.
                    if (entry.MaximumLineBytes > 0)
                        segment.MaximumLineBytes = Math.Min(SegmentedAuditLogStore.MaximumLineBytes, entry.MaximumLineBytes);
                }
                else
                {
                    // -1 marks the record count as unknown, so IsSkippedByIndex never skips this
                    // segment.
                    segment.RecordCount = -1L;
                }
                segments.Add(sequence, segment);
            }
            // Highest sequence first; Scan relies on this order for newest-first results.
            return segments.Values.OrderByDescending(item => item.Sequence).ToList();
        }

        // audit-*.jsonl without the batch ledger, listed when called.
        private IList<string> ClosedSegmentPaths()
        {
            // The ledger file matches the same pattern and is filtered out by name.
            return Directory.GetFiles(root, "audit-*.jsonl")
                .Where(path => !string.Equals(Path.GetFileName(path), SegmentedAuditLogStore.LedgerFileName, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private Dictionary<string, AuditQueryIndexEntry> ReadIndex()
        {
            // Keys are compared case-insensitively, like Windows file names.
            var result = new Dictionary<string, AuditQueryIndexEntry>(StringComparer.OrdinalIgnoreCase);
            var path = Path.Combine(root, SegmentedAuditLogStore.IndexFileName);
            AuditQueryIndex index;
            try
            {
                if (!File.Exists(path)) return result;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                    index = (AuditQueryIndex)new DataContractJsonSerializer(typeof(AuditQueryIndex)).ReadObject(stream);
            }
            catch (Exception exception)
            {
                // 索引只用于跳过分段；读不到（正被替换或已损坏）时逐个读取分段。
                if (exception is IOException || exception is UnauthorizedAccessException
                    || exception is System.Runtime.Serialization.SerializationException)
                    return result;
                // Any other exception propagates and ends the scan.
                throw;
            }
            // An unknown schema version or a missing segment list leaves the index empty, so every
            // segment is read in full.
            if (index == null || index.SchemaVersion != 1 || index.Segments == null) return result;
            foreach (var entry in index.Segments)
                if (entry != null && !string.IsNullOrWhiteSpace(entry.FileName)) result[entry.FileName] = entry;
            return result;
        }

        private static bool IsSkippedByIndex(AuditQuerySegment segment, AuditQuery filter)
        {
            // Active segments and segments with an unknown record count are always read.
            if (segment.IsActive || segment.RecordCount < 0L) return false;
            // A closed segment recorded as empty is skipped whatever the filter.
            if (segment.RecordCount == 0L) return true;
            if (!segment.FirstRecordUtc.HasValue || !segment.LastRecordUtc.HasValue) return false;
            // Skipped only when the segment's first-to-last record span does not overlap the
            // filter's range.
            return !Intersects(filter, SegmentedAuditLogStore.EnsureUtc(segment.FirstRecordUtc.Value), SegmentedAuditLogStore.EnsureUtc(segment.LastRecordUtc.Value));
        }

        private IEnumerable<AuditReverseLine> ReadLinesNewestFirst(AuditQuerySegment segment)
        {
            FileStream stream;
            try
            {
                // FileShare.Delete lets the service finalize (rename) the active segment while it is read.
                stream = new FileStream(segment.Path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
            }
            catch (FileNotFoundException)
            {
                // The active file may have been renamed after listing; a null result means the
                // segment is skipped silently.
                stream = OpenRenamedSegment(segment);
            }
            if (stream == null) yield break;
            using (stream)
            {
                // The length is read once, so bytes appended after this point are not read.
                var length = stream.Length;
                if (length == 0L) yield break;
                stream.Seek(length - 1L, SeekOrigin.Begin);
                // When the file ends with a newline, that byte is excluded. When it does not, the
                // trailing bytes form a line that is still being written.
                var lastComplete = stream.ReadByte() == '\n';
                var position = lastComplete ? length - 1L : length;
                var buffer = new byte[ReadChunkBytes];
                // Holds the pieces of the line being assembled, in file order, across chunk
                // boundaries.
                var tail = new List<byte[]>();
                long tailLength = 0L;
                var first = true;
                while (position > 0L)
                {
                    var count = (int)Math.Min(buffer.Length, position);
                    var start = position - count;
                    stream.Seek(start, SeekOrigin.Begin);
                    ReadExactly(stream, buffer, count, segment.FileName);
                    var end = count;
                    // Each newline closes the line that follows it. Example: "A\nB" with no final
                    // newline first yields "B" as incomplete, then "A" as complete; "A\nB\n"
                    // yields both as complete.
                    for (var index = count - 1; index >= 0; index--)
                    {
                        if (buffer[index] != (byte)'\n') continue;
                        var piece = new byte[end - index - 1];
                        Buffer.BlockCopy(buffer, index + 1, piece, 0, piece.Length);
                        tail.Insert(0, piece);
                        tailLength += piece.Length;
                        // Only the first line produced, which is the file's last line, can be
                        // unfinished.
                        var line = TakeLine(tail, ref tailLength, first && !lastComplete, segment);
                        first = false;
                        if (line != null) yield return line;
                        end = index;
                    }
                    // Bytes before the chunk's first newline belong to a line that continues into
                    // the earlier chunk, so they stay in the tail.
                    var rest = new byte[end];
                    Buffer.BlockCopy(buffer, 0, rest, 0, end);
                    tail.Insert(0, rest);
                    tailLength += rest.Length;
                    // Checked on every chunk, so an overlong line fails without buffering the rest
                    // of the file.
                    if (tailLength > segment.MaximumLineBytes)
                        throw new InvalidDataException("审计日志行超过安全长度上限：" + segment.FileName);
                    position = start;
                }
                // What remains is the file's first line, which has no newline before it; in a file
                // with no newline at all it may also be the unfinished one.
                var firstLine = TakeLine(tail, ref tailLength, first && !lastComplete, segment);
                if (firstLine != null) yield return firstLine;
            }
        }

        private FileStream OpenRenamedSegment(AuditQuerySegment segment)
        {
            // 列出文件后，正在写入的分段可能已被定稿为 audit-*-序号.jsonl；按序号重新定位。
            // 分段已被保留期清理或删除时跳过。
            foreach (var path in ClosedSegmentPaths())
            {
                // Matches by sequence, because the closed name differs from the active one.
                if (SegmentedAuditLogStore.GetSequence(path) != segment.Sequence) continue;
                try
                {
                    return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                }
                catch (FileNotFoundException)
                {
                    // The segment was deleted between listing and opening.
                    return null;
                }
            }
            return null;
        }

        private static AuditReverseLine TakeLine(List<byte[]> parts, ref long length, bool unfinished,
            AuditQuerySegment segment)
        {
            if (length > segment.MaximumLineBytes)
                throw new InvalidDataException("审计日志行超过安全长度上限：" + segment.FileName);
            // Joins the pieces in order; length is the sum of their sizes.
            var bytes = new byte[length];
            var offset = 0;
            foreach (var part in parts)
            {
                Buffer.BlockCopy(part, 0, bytes, offset, part.Length);
                offset += part.Length;
            }
            // The accumulator is reset even for unfinished or blank lines, because the caller
            // keeps using the same list.
            parts.Clear();
            length = 0L;
            var count = bytes.Length;
            // Strips a trailing CR, so CRLF-terminated lines decode the same as LF-terminated
            // ones.
            if (count > 0 && bytes[count - 1] == (byte)'\r') count--;
            // Unfinished text is never decoded, so a half-written UTF-8 sequence does not raise an
            // error.
            if (unfinished) return new AuditReverseLine { Text = string.Empty, Complete = false };
            string text;
            try { text = StrictUtf8.GetString(bytes, 0, count); }
            catch (DecoderFallbackException exception)
            {
                throw new InvalidDataException("审计日志包含无效的 UTF-8 文本：" + segment.FileName, exception);
            }
            // Blank lines yield null, and the caller does not return them.
            if (string.IsNullOrWhiteSpace(text)) return null;
            return new AuditReverseLine { Text = text, Complete = true };
        }

        private static void ReadExactly(Stream stream, byte[] buffer, int count, string fileName)
        {
            var offset = 0;
            while (offset < count)
            {
                // Read may return fewer bytes than asked, so it loops; a zero means the file
                // shrank after its length was taken.
                var read = stream.Read(buffer, offset, count - offset);
                if (read == 0) throw new InvalidDataException("审计日志在读取过程中被截短：" + fileName);
                offset += read;
            }
        }

        private static AuditQueryBatchEnvelope ReadEnvelope(string line, string fileName)
        {
            AuditQueryBatchEnvelope envelope;
            try { envelope = SegmentedAuditLogStore.Deserialize<AuditQueryBatchEnvelope>(line); }
            catch (System.Runtime.Serialization.SerializationException exception)
            {
                throw new InvalidDataException("审计日志包含无法解析的批次记录：" + fileName, exception);
            }
            Guid batchId;
            // Any failed check rejects the whole read rather than skipping the line: schema
            // version 1, the BatchCommit kind, a parseable batch GUID and a SHA-256-shaped hash
            // are all required.
            if (envelope == null || envelope.SchemaVersion != 1
                || !string.Equals(envelope.RecordKind, "BatchCommit", StringComparison.Ordinal)
                || !Guid.TryParse(envelope.BatchId, out batchId) || !SegmentedAuditLogStore.IsSha256(envelope.ContentHash))
                throw new InvalidDataException("审计日志包含无效的批次记录：" + fileName);
            // Only the schema version, batch ID, events and gaps are hashed, with missing arrays
            // treated as empty, so an envelope with null arrays must hash like one with empty
            // arrays.
            var hashable = new AuditQueryBatchHashContent
            {
                SchemaVersion = envelope.SchemaVersion,
                BatchId = envelope.BatchId,
                Events = envelope.Events ?? new UsbAuditEvent[0],
                Gaps = envelope.Gaps ?? new AuditQueryStoredGap[0]
            };
            // Any mismatch throws, which ends the entire query or export.
            if (!string.Equals(SegmentedAuditLogStore.Sha256(SegmentedAuditLogStore.Serialize(hashable)), envelope.ContentHash, StringComparison.Ordinal))
                throw new InvalidDataException("审计日志批次 " + envelope.BatchId + " 的内容与 SHA-256 校验值不符，记录可能已被篡改：" + fileName);
            return envelope;
        }

        private static bool EventMatches(UsbAuditEvent item, AuditQuery filter)
        {
            // Missing occurrence times fall back step by step. An event with only TimestampUtc
            // 10:00 is matched as the range 10:00 to 10:00.
            var first = item.FirstOccurrenceUtc == default(DateTime) ? item.TimestampUtc : item.FirstOccurrenceUtc;
            var last = item.LastOccurrenceUtc == default(DateTime) ? first : item.LastOccurrenceUtc;
            // Text filters are case-insensitive substring matches; operation and result must be
            // equal whenever they are set.
            return Intersects(filter, SegmentedAuditLogStore.EnsureUtc(first), SegmentedAuditLogStore.EnsureUtc(last))
                && Contains(item.DeviceId, filter.DeviceId)
                && Contains(item.ProcessPath, filter.ProcessPath)
                && Contains(item.Account, filter.Account)
                && (!filter.Operation.HasValue || item.Operation == filter.Operation.Value)
                && (!filter.Result.HasValue || item.Result == filter.Result.Value);
        }

        private static bool GapMatches(AuditQueryStoredGap gap, DateTime storedUtc, AuditQuery filter)
        {
            // A gap without a complete time range is matched at its batch's stored time.
            return gap.TimeRangeComplete
                ? Intersects(filter, SegmentedAuditLogStore.EnsureUtc(gap.FirstAffectedUtc), SegmentedAuditLogStore.EnsureUtc(gap.LastAffectedUtc))
                : Intersects(filter, SegmentedAuditLogStore.EnsureUtc(storedUtc), SegmentedAuditLogStore.EnsureUtc(storedUtc));
        }

        // Same half-open rule as AuditDateRange: start <= time < end.
        private static bool Intersects(AuditQuery filter, DateTime first, DateTime last)
        {
            // A reversed range is swapped, so 11:00 to 10:00 is treated as 10:00 to 11:00.
            if (last < first)
            {
                var exchange = first;
                first = last;
                last = exchange;
            }
            // Example: with From 10:00 and To 11:00, a range from 09:30 to 10:00 matches, while
            // one starting exactly at 11:00 does not.
            return (!filter.ToUtc.HasValue || first < SegmentedAuditLogStore.EnsureUtc(filter.ToUtc.Value))
                && (!filter.FromUtc.HasValue || last >= SegmentedAuditLogStore.EnsureUtc(filter.FromUtc.Value));
        }

        private static bool Contains(string value, string wanted)
        {
            // A blank filter matches everything; a null value is searched as an empty string, and
            // the filter text is trimmed first.
            if (string.IsNullOrWhiteSpace(wanted)) return true;
            return (value ?? string.Empty).IndexOf(wanted.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The column order must match the fields array built in CsvRow.
        /// </summary>
        private const string CsvHeader = "时间(UTC),设备标识,操作,结果,文件路径,程序路径,账号,次数,事件号,进程号,访问掩码,Windows 记录 ID,日志记录 ID";

        private static string CsvRow(UsbAuditEvent item)
        {
            var fields = new[]
            {
                SegmentedAuditLogStore.EnsureUtc(item.TimestampUtc).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                item.DeviceId,
                AuditLogText.Operation(item.Operation),
                AuditLogText.Result(item),
                item.ObjectPath,
                item.ProcessPath,
                item.Account,
                Math.Max(1, item.RepeatCount).ToString(CultureInfo.InvariantCulture),
                item.EventId.ToString(CultureInfo.InvariantCulture),
                item.ProcessId.ToString(CultureInfo.InvariantCulture),
                item.AccessMask,
                item.EventRecordId.ToString(CultureInfo.InvariantCulture),
                item.Id.ToString("D")
            };
            // A repeat count below 1 is written as 1; the record ID is written in hyphenated GUID
            // form.
            return string.Join(",", fields.Select(CsvField));
        }

        private static string CsvField(string value)
        {
            value = value ?? string.Empty;
            // Fields that contain a comma, quote, CR or LF are quoted with inner quotes doubled.
            // Example: a"b,c becomes "a""b,c".
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private static string JsonLine(DataContractJsonSerializer serializer, UsbAuditEvent item)
        {
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, item);
                // Decodes the UTF-8 bytes the serializer produced into one JSON object per line.
                return StrictUtf8.GetString(stream.ToArray());
            }
        }
    }
}
