using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace UsbReadOnlyGuard
{
    // Opens \\.\PhysicalDriveN with CreateFileW: read access to inspect, read/write access to change attributes.
    internal sealed class Win32PhysicalDiskSessionFactory : IPhysicalDiskSessionFactory
    {
        private const uint GenericRead = 0x80000000;
        private const uint GenericWrite = 0x40000000;
        private const uint FileShareRead = 0x1;
        private const uint FileShareWrite = 0x2;
        private const uint OpenExisting = 3;

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode,
            IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        public IPhysicalDiskSession Open(string devicePath, bool writeAccess)
        {
            if (!PhysicalDiskPathValidator.IsValid(devicePath))
                throw new ArgumentException("Only exact physical disk paths are allowed.", "devicePath");
            SafeFileHandle handle = CreateFile(
                devicePath,
                GenericRead | (writeAccess ? GenericWrite : 0u),
                FileShareRead | FileShareWrite,
                IntPtr.Zero,
                OpenExisting,
                0,
                IntPtr.Zero);
            if (handle.IsInvalid)
            {
                int code = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new Win32Exception(code, "The physical disk could not be opened.");
            }
            return new Win32PhysicalDiskSession(handle);
        }
    }
}
