/*
 * Holds the shared constants, native callback signature and enums used by the guard. The Windows
 * Event Log constants and the subscribe callback delegate support calls into the native event log
 * API. The data-contract enums describe USB audit records: which operation, its outcome and what
 * kind of evidence was seen. The internal enums track a connection's USB status, a worker's
 * lifecycle and verification outcomes.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using Microsoft.Win32;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Query, seek and subscribe flags are combined with bitwise OR, so EvtQueryChannelPath |
    /// EvtQueryForwardDirection gives 0x101.
    /// </summary>
    internal static class WindowsEventLogNativeConstants
    {
        internal const int EvtQueryChannelPath = 0x00000001;
        internal const int EvtQueryForwardDirection = 0x00000100;
        internal const int EvtSeekRelativeToBookmark = 0x00000004;
        internal const int EvtSeekStrict = 0x00010000;
        internal const int EvtSubscribeToFutureEvents = 0x00000001;
        internal const int EvtSubscribeStartAtOldestRecord = 0x00000002;
        internal const int EvtSubscribeStartAfterBookmark = 0x00000003;
        internal const int EvtSubscribeStrict = 0x00010000;
        internal const int EvtSubscribeActionError = 0;
        internal const int EvtSubscribeActionDeliver = 1;
        internal const int EvtRenderEventXml = 1;
        internal const int EvtRenderBookmark = 2;
        /// <summary>
        /// These are Win32 error codes, matched against the last error after a native call fails.
        /// </summary>
        internal const int ErrorInsufficientBuffer = 122;
        internal const int ErrorNotFound = 1168;
        internal const int ErrorEvtQueryResultStale = 15011;
        internal const int ErrorEvtQueryResultInvalidPosition = 15012;
    }

    /// <summary>
    /// Winapi convention lets native code invoke this delegate, and action is compared with
    /// EvtSubscribeActionError or EvtSubscribeActionDeliver.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate uint WindowsEventLogSubscribeCallback(int action, IntPtr userContext, IntPtr eventHandle);

    /// <summary>
    /// With EnumMember and no Value set, data-contract serialization writes each member by its
    /// name.
    /// </summary>
    [DataContract]
    public enum UsbAuditOperation
    {
        [EnumMember] Read,
        [EnumMember] Write,
        [EnumMember] Delete,
        [EnumMember] Rename,
        [EnumMember] Format,
        [EnumMember] Close,
        [EnumMember] Other
    }

    [DataContract]
    public enum UsbAuditResult
    {
        [EnumMember] Success,
        [EnumMember] Failure,
        [EnumMember] Unknown
    }

    [DataContract]
    public enum UsbAuditEvidenceKind
    {
        [EnumMember] Unknown,
        [EnumMember] Requested,
        [EnumMember] Performed,
        [EnumMember] Closed
    }

    internal enum UsbConnectionState
    {
        Unknown,
        ConfirmedUsb,
        ConfirmedNonUsb
    }

    /// <summary>
    /// Explicit values make ServiceRegistrationOnly the default (0).
    /// </summary>
    public enum VerifiedLegacyCapabilityScope
    {
        ServiceRegistrationOnly = 0,
        FullFilesCleanup = 1
    }

    internal enum UsbProtectionWorkerState
    {
        Created,
        Starting,
        Running,
        Draining,
        Stopping,
        Stopped,
        Faulted
    }

    /// <summary>
    /// Aliases share values, so Passed == Verified and ToString may return either name.
    /// </summary>
    internal enum VerificationEvidence
    {
        Unknown,
        Verified,
        Failed,
        NotApplicable,
        Unverified = Unknown,
        Passed = Verified,
        ProductOwned = Verified,
        NotProductOwned = Failed
    }
}
