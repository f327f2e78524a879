/*
 * Owns a kernel handle, treats 0 and -1 as invalid, and closes the handle with
 * NativeMethods.CloseHandle when it is released.
 */
using Microsoft.Win32.SafeHandles;

namespace UsbReadOnlyGuard
{
    internal sealed class SafeKernelHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private SafeKernelHandle() : base(true)
        {
        }

        protected override bool ReleaseHandle()
        {
            return NativeMethods.CloseHandle(handle);
        }
    }
}
