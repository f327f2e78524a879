/*
 * Carries the filters and paging window for an audit search, plus the result shapes for one page
 * of events and for an export. None of these types holds logic beyond defaults and copying.
 */
using System;
using System.Collections.Generic;

namespace UsbReadOnlyGuard
{
    internal sealed class AuditQuery
    {
        /// <summary>
        /// Strings start empty rather than null, and Take starts at 100, so a fresh query covers a
        /// 100-record window from Skip 0.
        /// </summary>
        internal AuditQuery()
        {
            DeviceId = string.Empty;
            ProcessPath = string.Empty;
            Account = string.Empty;
            Take = 100;
        }

        internal DateTime? FromUtc { get; set; }
        internal DateTime? ToUtc { get; set; }
        internal string DeviceId { get; set; }
        internal string ProcessPath { get; set; }
        internal string Account { get; set; }
        internal UsbAuditOperation? Operation { get; set; }
        internal UsbAuditResult? Result { get; set; }
        internal int Skip { get; set; }
        internal int Take { get; set; }

        /// <summary>
        /// Builds an independent query object. Any string that was set to null on the source comes
        /// back as empty, so copies keep the constructor's no-null strings.
        /// </summary>
        internal AuditQuery Copy()
        {
            return new AuditQuery
            {
                FromUtc = FromUtc,
                ToUtc = ToUtc,
                DeviceId = DeviceId ?? string.Empty,
                ProcessPath = ProcessPath ?? string.Empty,
                Account = Account ?? string.Empty,
                Operation = Operation,
                Result = Result,
                Skip = Skip,
                Take = Take
            };
        }
    }

    internal sealed class AuditQueryPage
    {
        internal AuditQueryPage()
        {
            // Events starts as an empty list, so a page built with no matches is empty rather than
            // null.
            Events = new List<UsbAuditEvent>();
        }

        internal IList<UsbAuditEvent> Events { get; set; }
        internal bool HasMore { get; set; }
        internal int SegmentsVisited { get; set; }
        internal int SegmentsSkippedByIndex { get; set; }
        internal long GapRecordCount { get; set; }
    }

    internal sealed class AuditExportResult
    {
        public AuditExportResult()
        {
        }

        internal string Path { get; set; }
        internal long ExportedRecordCount { get; set; }
        internal long GapRecordCount { get; set; }
        internal long WrittenBytes { get; set; }
    }
}
