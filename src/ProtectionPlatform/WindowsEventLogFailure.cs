namespace UsbReadOnlyGuard
{
    internal static class WindowsEventLogFailure
    {
        // The errors with which wevtapi reports that a bookmark's position no longer exists (log cleared or wrapped).
        internal static bool IsMissing(int error)
        {
            return error == WindowsEventLogNativeConstants.ErrorNotFound ||
                error == WindowsEventLogNativeConstants.ErrorEvtQueryResultStale ||
                error == WindowsEventLogNativeConstants.ErrorEvtQueryResultInvalidPosition;
        }
    }
}
