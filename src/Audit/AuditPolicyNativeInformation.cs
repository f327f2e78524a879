/*
 * Sequential-layout mirror of one native audit-policy entry: subcategory GUID, flag word and
 * category GUID, in that field order, plus constants for the unchanged, success, failure and none
 * flag values.
 */
using System;
using System.Runtime.InteropServices;

namespace UsbReadOnlyGuard
{
    // AUDIT_POLICY_INFORMATION (ntsecapi.h).
    [StructLayout(LayoutKind.Sequential)]
    internal struct AuditPolicyNativeInformation
    {
        internal const uint PolicyAuditEventUnchanged = 0x0;
        internal const uint PolicyAuditEventSuccess = 0x1;
        internal const uint PolicyAuditEventFailure = 0x2;
        internal const uint PolicyAuditEventNone = 0x4;

        public Guid AuditSubCategoryGuid;
        public uint AuditingInformation;
        public Guid AuditCategoryGuid;
    }
}
