/*
 * Audit delete dispositions start at 1, so default zero names neither.
 */
namespace UsbReadOnlyGuard
{
    internal enum AuditDeleteSegmentDisposition
    {
        RemoveWholeSegment = 1,
        RewriteMatchingRecords = 2
    }
}
