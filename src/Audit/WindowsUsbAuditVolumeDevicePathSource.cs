/*
 * Resolves a volume GUID path to its current NT device path: the GUID is canonicalized, its DOS
 * device name is queried, and the first returned target is kept only if it starts with \Device\.
 */
using System;
using System.Runtime.InteropServices;

namespace UsbReadOnlyGuard
{
    // kernel32 QueryDosDevice("Volume{...}") -> "\Device\HarddiskVolumeN".
    internal sealed class WindowsUsbAuditVolumeDevicePathSource : IUsbAuditVolumeDevicePathSource
    {
        /// <summary>
        /// A target list longer than this many characters makes QueryDosDevice fail, which is
        /// returned as false.
        /// </summary>
        private const int MaximumTargetCharacters = 1024;

        public bool TryGetDevicePath(string volumeGuid, out string devicePath)
        {
            devicePath = null;
            string volume;
            if (!VolumeIdentity.TryCanonicalize(volumeGuid, out volume)) return false;
            char[] buffer = new char[MaximumTargetCharacters];
            // Drops the first four characters and the last one, so a canonical \\?\Volume{...}\ is
            // passed as Volume{...}.
            int length = QueryDosDevice(volume.Substring(4, volume.Length - 5), buffer, buffer.Length);
            if (length <= 0) return false;
            // The result is a list of NUL-terminated names; the first is the current target.
            int end = Array.IndexOf(buffer, '\0', 0, Math.Min(length, buffer.Length));
            // If no NUL occurs within the reported length, all of the returned characters are
            // taken.
            string first = new string(buffer, 0, end < 0 ? length : end);
            if (!first.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase)) return false;
            devicePath = first;
            return true;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int QueryDosDevice(string deviceName, [Out] char[] targetPath, int maximumCharacters);
    }
}
