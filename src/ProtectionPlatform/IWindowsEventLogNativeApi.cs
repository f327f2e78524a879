using System;

namespace UsbReadOnlyGuard
{
    // wevtapi.dll. Every call that fails returns IntPtr.Zero / false and the Win32 error in `error`.
    internal interface IWindowsEventLogNativeApi
    {
        // bookmarkXml null creates an empty bookmark (for EvtUpdateBookmark).
        IntPtr CreateBookmark(string bookmarkXml, out int error);
        IntPtr Subscribe(string channelPath, string query, IntPtr bookmark, WindowsEventLogSubscribeCallback callback, int flags, out int error);
        IntPtr Query(string channelPath, string query, int flags, out int error);
        bool Seek(IntPtr resultSet, long position, IntPtr bookmark, int flags, out int error);
        bool RenderEventXml(IntPtr eventHandle, out string xml, out int error);
        bool RenderBookmarkXml(IntPtr bookmark, out string xml, out int error);
        bool UpdateBookmark(IntPtr bookmark, IntPtr eventHandle, out int error);
        // Closes any wevtapi handle; IntPtr.Zero is ignored.
        void Close(IntPtr handle);
    }
}
