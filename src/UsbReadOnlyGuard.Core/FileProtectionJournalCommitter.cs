using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace UsbReadOnlyGuard
{
    // Puts a fully written temporary journal in place with one MoveFileExW that does not return until the
    // rename is on disk, so a crash leaves either the old or the new journal, never neither.
    internal sealed class FileProtectionJournalCommitter : IProtectionJournalCommitter
    {
        public void Commit(string temporaryPath, string destinationPath, bool destinationExists)
        {
            if (string.IsNullOrWhiteSpace(temporaryPath)) throw new ArgumentException("Temporary journal path is required.", "temporaryPath");
            if (string.IsNullOrWhiteSpace(destinationPath)) throw new ArgumentException("Journal path is required.", "destinationPath");
            uint flags = FileNativeMethods.MoveFileWriteThrough |
                (destinationExists ? FileNativeMethods.MoveFileReplaceExisting : 0u);
            if (!FileNativeMethods.MoveFileEx(temporaryPath, destinationPath, flags))
            {
                int code = Marshal.GetLastWin32Error();
                throw new Win32Exception(code, "The protection journal could not be committed.");
            }
        }
    }
}
