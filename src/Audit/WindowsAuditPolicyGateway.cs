/*
 * Translates between AuditPolicyValue and the native flag word for one subcategory at a time,
 * delegating the system calls to an IWindowsAuditPolicyNativeApi. Read queries, copies the
 * returned structure out of native memory, frees the buffer, checks that the structure names the
 * requested subcategory, then maps its flags. Write builds a single entry and sets it. Failures
 * surface as Win32Exception carrying the native last-error code, or as InvalidOperationException
 * for malformed results.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace UsbReadOnlyGuard
{
    // Reads and writes one advanced-audit subcategory through the system audit policy.
    internal sealed class WindowsAuditPolicyGateway : IAuditPolicyGateway
    {
        // Object Access \ Removable Storage.
        internal static readonly Guid RemovableStorageSubcategory =
            new Guid("0CCE9245-69AE-11D9-BED3-505054503030");

        /// <summary>
        /// The parameterless constructor binds WindowsAuditPolicyNativeApi; the other constructor
        /// accepts any implementation and rejects null.
        /// </summary>
        private readonly IWindowsAuditPolicyNativeApi native;

        internal WindowsAuditPolicyGateway()
            : this(new WindowsAuditPolicyNativeApi())
        {
        }

        internal WindowsAuditPolicyGateway(IWindowsAuditPolicyNativeApi native)
        {
            if (native == null) throw new ArgumentNullException("native");
            this.native = native;
        }

        public AuditPolicyValue Read(Guid subcategory)
        {
            IntPtr buffer;
            // GetLastError is read straight after the failing call so the Win32Exception carries
            // that call's code.
            if (!native.Query(subcategory, out buffer))
            {
                throw new Win32Exception(native.GetLastError(), "AuditQuerySystemPolicy failed.");
            }
            // A reported success with a null buffer is treated as an error rather than marshaled
            // from address zero.
            if (buffer == IntPtr.Zero)
            {
                throw new InvalidOperationException("AuditQuerySystemPolicy returned no policy.");
            }
            AuditPolicyNativeInformation information;
            // The structure is copied into a managed value before the finally block frees the
            // buffer, so the buffer is released even when marshaling throws.
            try
            {
                information = (AuditPolicyNativeInformation)Marshal.PtrToStructure(
                    buffer, typeof(AuditPolicyNativeInformation));
            }
            finally
            {
                native.Free(buffer);
            }
            // Rejects a buffer that describes a different subcategory instead of mapping its
            // flags.
            if (information.AuditSubCategoryGuid != subcategory)
            {
                throw new InvalidOperationException("AuditQuerySystemPolicy returned another subcategory.");
            }
            return FromFlags(information.AuditingInformation);
        }

        public void Write(Guid subcategory, AuditPolicyValue value)
        {
            // Only the subcategory GUID identifies the target; the category GUID is left empty.
            AuditPolicyNativeInformation policy = new AuditPolicyNativeInformation
            {
                AuditSubCategoryGuid = subcategory,
                AuditingInformation = ToFlags(value),
                AuditCategoryGuid = Guid.Empty
            };
            if (!native.Set(policy))
            {
                throw new Win32Exception(native.GetLastError(), "AuditSetSystemPolicy failed.");
            }
        }

        // A query reports the success/failure bits in effect: no bit means "No Auditing" (POLICY_AUDIT_EVENT_NONE is a
        // set-only request, reported here as Disabled as well). Any other bit is unknown.
        internal static AuditPolicyValue FromFlags(uint flags)
        {
            // Only exact values are accepted: 0x3 gives SuccessAndFailure and 0x4 gives Disabled,
            // while 0x5 or 0x8 throws.
            switch (flags)
            {
                case AuditPolicyNativeInformation.PolicyAuditEventUnchanged:
                case AuditPolicyNativeInformation.PolicyAuditEventNone:
                    return AuditPolicyValue.Disabled;
                case AuditPolicyNativeInformation.PolicyAuditEventSuccess:
                    return AuditPolicyValue.Success;
                case AuditPolicyNativeInformation.PolicyAuditEventFailure:
                    return AuditPolicyValue.Failure;
                case AuditPolicyNativeInformation.PolicyAuditEventSuccess | AuditPolicyNativeInformation.PolicyAuditEventFailure:
                    return AuditPolicyValue.SuccessAndFailure;
                default:
                    throw new InvalidOperationException("Audit policy contains unknown flags.");
            }
        }

        internal static uint ToFlags(AuditPolicyValue value)
        {
            // Disabled is written as 0x4, which FromFlags also maps back to Disabled. Unchanged is
            // written as 0x0, but 0x0 read back also yields Disabled, so Unchanged never comes
            // back from Read.
            switch (value)
            {
                case AuditPolicyValue.Unchanged:
                    return AuditPolicyNativeInformation.PolicyAuditEventUnchanged;
                case AuditPolicyValue.Success:
                    return AuditPolicyNativeInformation.PolicyAuditEventSuccess;
                case AuditPolicyValue.Failure:
                    return AuditPolicyNativeInformation.PolicyAuditEventFailure;
                case AuditPolicyValue.SuccessAndFailure:
                    return AuditPolicyNativeInformation.PolicyAuditEventSuccess | AuditPolicyNativeInformation.PolicyAuditEventFailure;
                case AuditPolicyValue.Disabled:
                    return AuditPolicyNativeInformation.PolicyAuditEventNone;
                default:
                    // Values outside the enum's five members are rejected.
                    throw new ArgumentOutOfRangeException("value");
            }
        }
    }
}
