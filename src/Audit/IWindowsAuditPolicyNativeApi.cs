/*
 * Single-subcategory seam over the system audit-policy query and set calls;
 * WindowsAuditPolicyGateway hands each non-null queried buffer back to Free.
 */
using System;

namespace UsbReadOnlyGuard
{
    internal interface IWindowsAuditPolicyNativeApi
    {
        bool Query(Guid subcategory, out IntPtr buffer);
        bool Set(AuditPolicyNativeInformation policy);
        int GetLastError();
        void Free(IntPtr buffer);
    }
}
