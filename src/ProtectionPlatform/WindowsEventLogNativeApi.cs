/*
 * Wraps wevtapi P/Invoke functions behind the native API interface and turns each failure into a
 * Win32 error code read right after the call. Handle-returning calls signal failure with
 * IntPtr.Zero and Boolean calls with false; error is 0 on success. Rendering makes a size query
 * first, then fills an unmanaged buffer that is freed on every path. The public constants
 * re-export the native subscribe flags and callback actions for callers of Subscribe.
 */
using System;
using System.Runtime.InteropServices;

namespace UsbReadOnlyGuard
{
    // The Windows Event Log (wevtapi.dll) calls the Security-log watcher and bookmark validator use.
    internal sealed class WindowsEventLogNativeApi : IWindowsEventLogNativeApi
    {
        internal const int SubscribeToFutureEvents = WindowsEventLogNativeConstants.EvtSubscribeToFutureEvents;
        internal const int SubscribeStartAtOldestRecord = WindowsEventLogNativeConstants.EvtSubscribeStartAtOldestRecord;
        internal const int SubscribeStartAfterBookmark = WindowsEventLogNativeConstants.EvtSubscribeStartAfterBookmark;
        internal const int SubscribeStrict = WindowsEventLogNativeConstants.EvtSubscribeStrict;
        internal const int EvtSubscribeActionError = WindowsEventLogNativeConstants.EvtSubscribeActionError;
        internal const int EvtSubscribeActionDeliver = WindowsEventLogNativeConstants.EvtSubscribeActionDeliver;

        public IntPtr CreateBookmark(string bookmarkXml, out int error)
        {
            IntPtr handle = EvtCreateBookmark(bookmarkXml);
            // GetLastWin32Error is valid only because the import sets SetLastError; it is read
            // only on failure, since after a success it could hold an unrelated old code.
            error = handle == IntPtr.Zero ? Marshal.GetLastWin32Error() : 0;
            return handle;
        }

        public IntPtr Subscribe(string channelPath, string query, IntPtr bookmark, WindowsEventLogSubscribeCallback callback, int flags, out int error)
        {
            if (callback == null) throw new ArgumentNullException("callback");
            // No session, signal event or context is passed, so events arrive only through the
            // callback. Native code keeps only a function pointer, so the caller must keep the
            // delegate referenced while the subscription lives.
            IntPtr handle = EvtSubscribe(IntPtr.Zero, IntPtr.Zero, channelPath, query, bookmark, IntPtr.Zero, callback, flags);
            error = handle == IntPtr.Zero ? Marshal.GetLastWin32Error() : 0;
            return handle;
        }

        public IntPtr Query(string channelPath, string query, int flags, out int error)
        {
            IntPtr handle = EvtQuery(IntPtr.Zero, channelPath, query, flags);
            error = handle == IntPtr.Zero ? Marshal.GetLastWin32Error() : 0;
            return handle;
        }

        public bool Seek(IntPtr resultSet, long position, IntPtr bookmark, int flags, out int error)
        {
            bool sought = EvtSeek(resultSet, position, bookmark, 0, flags);
            // Seek follows the same error pattern: error is nonzero only when the call returns
            // false.
            error = sought ? 0 : Marshal.GetLastWin32Error();
            return sought;
        }

        public bool RenderEventXml(IntPtr eventHandle, out string xml, out int error)
        {
            return Render(eventHandle, WindowsEventLogNativeConstants.EvtRenderEventXml, out xml, out error);
        }

        public bool RenderBookmarkXml(IntPtr bookmark, out string xml, out int error)
        {
            return Render(bookmark, WindowsEventLogNativeConstants.EvtRenderBookmark, out xml, out error);
        }

        public bool UpdateBookmark(IntPtr bookmark, IntPtr eventHandle, out int error)
        {
            bool updated = EvtUpdateBookmark(bookmark, eventHandle);
            error = updated ? 0 : Marshal.GetLastWin32Error();
            return updated;
        }

        public void Close(IntPtr handle)
        {
            // The EvtClose result is ignored, so a failed close is not reported.
            if (handle != IntPtr.Zero) EvtClose(handle);
        }

        // EvtRender reports the UTF-16 size it needs on the first call; the second call fills a buffer of that size.
        private static bool Render(IntPtr fragment, int flags, out string xml, out int error)
        {
            xml = null;
            int used;
            int properties;
            // A first call that succeeds with no buffer means there is nothing to render, so an
            // empty string is returned.
            if (EvtRender(IntPtr.Zero, fragment, flags, 0, IntPtr.Zero, out used, out properties))
            {
                error = 0;
                xml = string.Empty;
                return true;
            }
            error = Marshal.GetLastWin32Error();
            // Any error other than insufficient buffer, or a reported size of zero, fails without
            // allocating, and error keeps the Win32 code.
            if (error != WindowsEventLogNativeConstants.ErrorInsufficientBuffer || used <= 0) return false;
            IntPtr buffer = Marshal.AllocHGlobal(used);
            try
            {
                if (!EvtRender(IntPtr.Zero, fragment, flags, used, buffer, out used, out properties))
                {
                    error = Marshal.GetLastWin32Error();
                    return false;
                }
                // used is a byte count, so it is halved to UTF-16 characters: 10 bytes give 5
                // characters. The trailing NULs, terminator included, are then trimmed.
                xml = Marshal.PtrToStringUni(buffer, used / 2).TrimEnd('\0');
                error = 0;
                return true;
            }
            finally
            {
                // The buffer is freed whether the second call succeeds, fails or throws.
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// CharSet.Unicode marshals strings as UTF-16 for the wide Evt functions, and SetLastError
        /// makes the native error readable afterwards.
        /// </summary>
        [DllImport("wevtapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr EvtCreateBookmark(string bookmarkXml);

        [DllImport("wevtapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr EvtSubscribe(IntPtr session, IntPtr signalEvent, string channelPath, string query,
            IntPtr bookmark, IntPtr context, WindowsEventLogSubscribeCallback callback, int flags);

        [DllImport("wevtapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr EvtQuery(IntPtr session, string path, string query, int flags);

        [DllImport("wevtapi.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EvtSeek(IntPtr resultSet, long position, IntPtr bookmark, int timeout, int flags);

        /// <summary>
        /// These functions return a Win32 BOOL, marshalled as a 4-byte Boolean. They take no
        /// strings, so no CharSet is needed.
        /// </summary>
        [DllImport("wevtapi.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EvtRender(IntPtr context, IntPtr fragment, int flags, int bufferSize, IntPtr buffer,
            out int bufferUsed, out int propertyCount);

        [DllImport("wevtapi.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EvtUpdateBookmark(IntPtr bookmark, IntPtr eventHandle);

        [DllImport("wevtapi.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EvtClose(IntPtr handle);
    }
}
