/*
 * Validates the path and opens the disk through FileNativeMethods with shared read and write
 * access, adding write access only when asked. The handle is wrapped in a session that then owns
 * it, and an invalid handle becomes a Win32Exception.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace UsbReadOnlyGuard
{
    // Opens \\.\PhysicalDriveN with CreateFileW: read access to inspect, read/write access to change attributes.
    internal sealed class Win32PhysicalDiskSessionFactory : IPhysicalDiskSessionFactory
    {
        public IPhysicalDiskSession Open(string devicePath, bool writeAccess)
        {
            // A path the validator rejects fails before any handle is opened.
            if (!PhysicalDiskPathValidator.IsValid(devicePath))
                throw new ArgumentException("Only exact physical disk paths are allowed.", "devicePath");
            SafeFileHandle handle = FileNativeMethods.OpenHandle(
                devicePath,
                FileNativeMethods.GenericRead | (writeAccess ? FileNativeMethods.GenericWrite : 0u),
                FileNativeMethods.FileShareRead | FileNativeMethods.FileShareWrite,
                FileNativeMethods.OpenExisting,
                0);
            if (handle.IsInvalid)
            {
                // The error code is read before the invalid handle is disposed, and the exception
                // carries it.
                int code = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new Win32Exception(code, "The physical disk could not be opened.");
            }
            return new Win32PhysicalDiskSession(handle);
        }
    }
}
