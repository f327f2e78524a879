/*
 * Array-based shape of the audit-policy calls: query takes several subcategory GUIDs and set takes
 * several entries, each with an explicit count, alongside last-error and buffer release.
 */
using System;

namespace UsbReadOnlyGuard
{
    internal interface IWindowsAuditPolicyNativeMethods
    {
        bool QuerySystemPolicy(Guid[] subcategories, uint policyCount, out IntPtr policy);
        bool SetSystemPolicy(AuditPolicyNativeInformation[] policies, uint policyCount);
        int GetLastError();
        void Free(IntPtr buffer);
    }
}
