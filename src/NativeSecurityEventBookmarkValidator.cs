using System;

namespace UsbReadOnlyGuard
{
    // Checks that a persisted Security-log bookmark still points at an event in the log: the log is queried
    // and a strict seek to the bookmark is made. Missing only when wevtapi says the position is gone; a
    // transient failure is Unavailable so the subscription keeps the bookmark and retries.
    internal sealed class NativeSecurityEventBookmarkValidator
    {
        /// <summary>
        /// Matching every event leaves the seek's outcome depending on the bookmark's position
        /// alone, not on which events a filter selects.
        /// </summary>
        private const string AnyEventQuery = "*";
        private readonly IWindowsEventLogNativeApi native;

        internal NativeSecurityEventBookmarkValidator(IWindowsEventLogNativeApi native)
        {
            if (native == null) throw new ArgumentNullException("native");
            this.native = native;
        }

        internal SecurityEventBookmarkValidationResult Validate(string bookmarkXml)
        {
            // Blank XML is classed Corrupt with error code 0, since no native call was made that
            // could report one.
            if (string.IsNullOrWhiteSpace(bookmarkXml))
            {
                return SecurityEventBookmarkValidationResult.Failed(SecurityEventBookmarkValidationKind.Corrupt, 0);
            }
            IntPtr bookmark = IntPtr.Zero;
            IntPtr results = IntPtr.Zero;
            try
            {
                int error;
                bookmark = native.CreateBookmark(bookmarkXml, out error);
                if (bookmark == IntPtr.Zero)
                {
                    return SecurityEventBookmarkValidationResult.Failed(SecurityEventBookmarkValidationKind.Corrupt, error);
                }
                // Failing to open the log says nothing about the bookmark itself, so this is
                // Unavailable rather than Missing.
                results = native.Query(
                    SecurityEventSubscription.SecurityLogName,
                    AnyEventQuery,
                    WindowsEventLogNativeConstants.EvtQueryChannelPath | WindowsEventLogNativeConstants.EvtQueryForwardDirection,
                    out error);
                if (results == IntPtr.Zero)
                {
                    return SecurityEventBookmarkValidationResult.Failed(SecurityEventBookmarkValidationKind.Unavailable, error);
                }
                // A strict seek at offset 0 fails when the bookmarked event is no longer in the
                // log, instead of moving to a nearby one.
                if (!native.Seek(
                    results,
                    0,
                    bookmark,
                    WindowsEventLogNativeConstants.EvtSeekRelativeToBookmark | WindowsEventLogNativeConstants.EvtSeekStrict,
                    out error))
                {
                    return SecurityEventBookmarkValidationResult.Failed(
                        WindowsEventLogFailure.IsMissing(error)
                            ? SecurityEventBookmarkValidationKind.Missing
                            : SecurityEventBookmarkValidationKind.Unavailable,
                        error);
                }
                return SecurityEventBookmarkValidationResult.Valid();
            }
            catch (Exception exception)
            {
                // Non-fatal exceptions count as Unavailable, so the caller keeps the bookmark and
                // retries.
                if (SecurityEventExceptionPolicy.IsFatal(exception)) throw;
                return SecurityEventBookmarkValidationResult.Failed(SecurityEventBookmarkValidationKind.Unavailable, 0);
            }
            finally
            {
                // Runs on every return, so a bookmark created before a failed query is still
                // closed; either handle can be IntPtr.Zero here.
                native.Close(results);
                native.Close(bookmark);
            }
        }
    }
}
