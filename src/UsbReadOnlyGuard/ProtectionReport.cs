/*
 * Models the outcome of applying USB read-only protection and reduces it to one report.
 * ProtectionStatusEvaluator.Evaluate takes the two policy results and the per-disk
 * DiskProtectionResult entries. It gathers their errors as ProtectionError values and picks an
 * OverallState, a title, a detail and three evidence values, which ProtectionReport stores as
 * read-only copies. ProtectionIntentState is the persisted intent record,
 * ProtectionIntentChangeStamp compares existence, write time and length, and
 * ProtectionMutationResult pairs an ownership outcome with an optional failure.
 * ProtectionReleaseDiskSafety requires a disk or snapshot to yield a matching lowercase-hex stable
 * key, and ProtectionError rejects bad text fields after deserialization.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Every member is IsRequired, so JSON that omits any one of them fails to deserialize instead
    /// of silently leaving a default such as version 0 or DateTime.MinValue.
    /// </summary>
    [DataContract]
    public sealed class ProtectionIntentState
    {
        public const int CurrentSchemaVersion = 1;

        [DataMember(Order = 1, IsRequired = true)]
        public int SchemaVersion { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        public ProtectionIntent Intent { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        public DateTime UpdatedUtc { get; set; }
    }

    sealed class ProtectionIntentChangeStamp
    {
        internal ProtectionIntentChangeStamp(
            bool exists, long lastWriteUtcTicks, long length)
        {
            // A stamp for a missing file must carry zero ticks and zero length, and no value may
            // be negative: for example (false, 5, 0) and (true, -1, 0) throw, while (true, 0, 0)
            // is accepted.
            if ((!exists && (lastWriteUtcTicks != 0 || length != 0))
                || lastWriteUtcTicks < 0 || length < 0)
            {
                throw new ArgumentException(
                    "Protection intent change stamp is invalid.");
            }

            Exists = exists;
            LastWriteUtcTicks = lastWriteUtcTicks;
            Length = length;
        }

        internal bool Exists { get; private set; }
        internal long LastWriteUtcTicks { get; private set; }
        internal long Length { get; private set; }

        /// <summary>
        /// A null argument compares unequal rather than throwing; two missing-file stamps always
        /// match, because the constructor forces both numbers to zero in that case.
        /// </summary>
        internal bool SameAs(ProtectionIntentChangeStamp other)
        {
            return other != null && Exists == other.Exists
                && LastWriteUtcTicks == other.LastWriteUtcTicks
                && Length == other.Length;
        }
    }

    /// <summary>
    /// The shorter constructors chain down with Size 0 and TypedError null. Evaluate counts a disk
    /// as unverified when Verified is false or when either Error or TypedError is set, so a disk
    /// can be verified yet still fail.
    /// </summary>
    sealed class DiskProtectionResult
    {
        internal DiskProtectionResult(string name, string driveLetters, bool verified, string error)
            : this(name, driveLetters, 0, verified, error)
        {
        }

        internal DiskProtectionResult(
            string name,
            string driveLetters,
            long size,
            bool verified,
            string error)
            : this(name, driveLetters, size, verified, error, null)
        {
        }

        internal DiskProtectionResult(
            string name,
            string driveLetters,
            long size,
            bool verified,
            string error,
            ProtectionError typedError)
        {
            Name = name;
            DriveLetters = driveLetters;
            Size = size;
            Verified = verified;
            Error = error;
            TypedError = typedError;
        }

        public string Name { get; private set; }
        public string DriveLetters { get; private set; }
        public long Size { get; private set; }
        public bool Verified { get; private set; }
        public string Error { get; private set; }
        public ProtectionError TypedError { get; private set; }
    }

    sealed class ProtectionReport
    {
        /// <summary>
        /// The two shorter constructors default the error list to empty and all three evidence
        /// values to Unknown.
        /// </summary>
        internal ProtectionReport(
            OverallState state, string title, string detail,
            System.Collections.Generic.IList<DiskProtectionResult> disks)
            : this(state, title, detail, disks,
                   new System.Collections.Generic.List<ProtectionError>())
        {
        }

        internal ProtectionReport(
            OverallState state, string title, string detail,
            System.Collections.Generic.IList<DiskProtectionResult> disks,
            System.Collections.Generic.IList<ProtectionError> errors)
            : this(state, title, detail, disks, errors, VerificationEvidence.Unknown,
                   VerificationEvidence.Unknown, VerificationEvidence.Unknown)
        {
        }

        internal ProtectionReport(
            OverallState state, string title, string detail,
            System.Collections.Generic.IList<DiskProtectionResult> disks,
            System.Collections.Generic.IList<ProtectionError> errors,
            VerificationEvidence officialPolicyEvidence,
            VerificationEvidence compatibilityPolicyEvidence,
            VerificationEvidence deviceEvidence)
        {
            State = state;
            Title = title;
            Detail = detail;
            // Copies the passed lists before wrapping them, so later changes by the caller do not
            // show in the report; a null list becomes an empty one, so Disks and Errors are never
            // null.
            Disks = new System.Collections.Generic.List<DiskProtectionResult>(
                disks ?? new System.Collections.Generic.List<DiskProtectionResult>()
            ).AsReadOnly();
            Errors = new System.Collections.Generic.List<ProtectionError>(
                errors ?? new System.Collections.Generic.List<ProtectionError>()
            ).AsReadOnly();
            // An undefined enum value, such as an integer cast to VerificationEvidence, is stored
            // as Unknown rather than kept.
            OfficialPolicyEvidence = NormalizeEvidence(officialPolicyEvidence);
            CompatibilityPolicyEvidence = NormalizeEvidence(compatibilityPolicyEvidence);
            DeviceEvidence = NormalizeEvidence(deviceEvidence);
        }

        public OverallState State { get; private set; }
        public string Title { get; private set; }
        public string Detail { get; private set; }
        public System.Collections.Generic.IList<DiskProtectionResult> Disks { get; private set; }
        public System.Collections.Generic.IList<ProtectionError> Errors { get; private set; }
        public VerificationEvidence OfficialPolicyEvidence { get; private set; }
        public VerificationEvidence CompatibilityPolicyEvidence { get; private set; }
        public VerificationEvidence DeviceEvidence { get; private set; }

        private static VerificationEvidence NormalizeEvidence(VerificationEvidence evidence)
        {
            return Enum.IsDefined(typeof(VerificationEvidence), evidence)
                ? evidence
                : VerificationEvidence.Unknown;
        }
    }

    /// <summary>
    /// A failure exception is present exactly when ownership is AttemptedUnconfirmed. The four
    /// factories build the only valid shapes, and the constructor rejects any other pairing or an
    /// undefined ownership value.
    /// </summary>
    sealed class ProtectionMutationResult
    {
        private ProtectionMutationResult(
            ProtectionMutationOwnership ownership, Exception failure)
        {
            // The != compares two booleans as exclusive-or. For ConfirmedOwned with a failure, the
            // left side is false and the right is true, so the result is true and the constructor
            // throws; for AttemptedUnconfirmed with a failure, both sides are true and it passes.
            if (!Enum.IsDefined(typeof(ProtectionMutationOwnership), ownership)
                || (ownership == ProtectionMutationOwnership.AttemptedUnconfirmed)
                    != (failure != null))
            {
                throw new ArgumentException("The protection mutation result is invalid.");
            }

            Ownership = ownership;
            Failure = failure;
        }

        internal ProtectionMutationOwnership Ownership { get; private set; }
        internal Exception Failure { get; private set; }

        internal static ProtectionMutationResult ConfirmedOwned()
        {
            return new ProtectionMutationResult(
                ProtectionMutationOwnership.ConfirmedOwned, null);
        }

        internal static ProtectionMutationResult NoChangeNotOwned()
        {
            return new ProtectionMutationResult(
                ProtectionMutationOwnership.NoChangeNotOwned, null);
        }

        internal static ProtectionMutationResult ExternalConflict()
        {
            return new ProtectionMutationResult(
                ProtectionMutationOwnership.ExternalConflict, null);
        }

        internal static ProtectionMutationResult AttemptedUnconfirmed(Exception failure)
        {
            // Checked here so that a null failure raises ArgumentNullException naming the
            // parameter, instead of the constructor's generic ArgumentException.
            if (failure == null)
            {
                throw new ArgumentNullException("failure");
            }

            return new ProtectionMutationResult(
                ProtectionMutationOwnership.AttemptedUnconfirmed, failure);
        }
    }

    static class ProtectionStatusEvaluator
    {
        internal static ProtectionReport Evaluate(bool isHome, bool officialProtected,
            bool compatibilityProtected,
            System.Collections.Generic.IList<DiskProtectionResult> disks)
        {
            // A null list means the disk inventory was not obtained, which differs from an empty
            // list; this flag keeps that difference after safeDisks replaces null with an empty
            // list.
            bool disksUnavailable = disks == null; System.Collections.Generic.IList<DiskProtectionResult> safeDisks =
                disks ?? new System.Collections.Generic.List<DiskProtectionResult>();
            // On Home the official policy does not count, so its evidence is NotApplicable
            // whatever officialProtected says; elsewhere it is Verified or Failed.
            VerificationEvidence officialEvidence = isHome
                ? VerificationEvidence.NotApplicable
                : (officialProtected ? VerificationEvidence.Verified
                    : VerificationEvidence.Failed);
            VerificationEvidence compatibilityEvidence = compatibilityProtected
                ? VerificationEvidence.Verified
                : VerificationEvidence.Failed;
            // Gets the original list so it can tell a null list (Unknown) from an empty one
            // (NotApplicable).
            VerificationEvidence deviceEvidence = DeviceEvidence(disks, safeDisks);
            System.Collections.Generic.List<ProtectionError> errors =
                new System.Collections.Generic.List<ProtectionError>();
            // Errors are collected before any early return, so every report carries all disk
            // errors. A typed error takes the place of the plain message for the same disk, and
            // null entries add nothing here but are treated as unverified further down.
            foreach (DiskProtectionResult disk in safeDisks)
            {
                if (disk != null && disk.TypedError != null)
                {
                    errors.Add(disk.TypedError);
                }
                else if (disk != null && !string.IsNullOrEmpty(disk.Error))
                {
                    errors.Add(ProtectionError.FromMessage(
                        "USB-DISK-VERIFY", "verify-disk", disk.Name,
                        "设备未验证为只读。", disk.Error, true));
                }
            }

            // The checks run in a fixed priority: official policy, compatibility policy, missing
            // inventory, any unverified disk, then Home with no disks; the first match decides the
            // state. For example, a non-Home system with both policies applied but one unverified
            // disk reaches the disk loop and gets Warning.
            if (!isHome && !officialProtected)
            {
                return new ProtectionReport(
                    OverallState.Error, "保护不可用",
                    "Windows 可移动磁盘策略未能生效。", safeDisks, errors,
                    officialEvidence, compatibilityEvidence, deviceEvidence);
            }
            // A compatibility failure is Error on Home, where official evidence is NotApplicable,
            // but only Warning elsewhere, because reaching here means the official policy passed.
            if (!compatibilityProtected)
            {
                return new ProtectionReport(
                    isHome ? OverallState.Error : OverallState.Warning,
                    isHome ? "保护不可用" : "保护不完整",
                    "兼容保护设置未能生效。", safeDisks, errors, officialEvidence,
                    compatibilityEvidence, deviceEvidence);
            }
            if (disksUnavailable)
            {
                return new ProtectionReport(OverallState.Warning, "保护不完整",
                    "USB 存储设备清单不可用。", safeDisks, errors, officialEvidence,
                    compatibilityEvidence, deviceEvidence);
            }
            // Uses the same per-disk test as DeviceEvidence, so a Warning here always coincides
            // with Failed device evidence.
            foreach (DiskProtectionResult disk in safeDisks)
            {
                if (disk == null || !disk.Verified || disk.TypedError != null
                    || !string.IsNullOrEmpty(disk.Error))
                {
                    return new ProtectionReport(OverallState.Warning, "保护不完整",
                        "至少一个 USB 存储设备未验证为只读。", safeDisks, errors,
                        officialEvidence, compatibilityEvidence, deviceEvidence);
                }
            }
            // Reached only when every listed disk passed. On Home an empty list yields Warning
            // because no device has been checked, while on other editions an empty list falls
            // through to Protected.
            if (isHome && safeDisks.Count == 0)
            {
                return new ProtectionReport(OverallState.Warning,
                    "兼容保护已配置，接入设备后复检",
                    "Windows 家庭版需要在设备接入后验证。", safeDisks, errors,
                    officialEvidence, compatibilityEvidence, deviceEvidence);
            }
            return new ProtectionReport(OverallState.Protected, "只读保护已开启",
                "适用策略和当前 USB 存储设备均已验证。", safeDisks, errors,
                officialEvidence, compatibilityEvidence, deviceEvidence);
        }

        /// <summary>
        /// Receives both the original and the substituted list: null gives Unknown, empty gives
        /// NotApplicable, and one null or failing disk gives Failed.
        /// </summary>
        private static VerificationEvidence DeviceEvidence(
            System.Collections.Generic.IList<DiskProtectionResult> original,
            System.Collections.Generic.IList<DiskProtectionResult> disks)
        {
            if (original == null)
            {
                return VerificationEvidence.Unknown;
            }
            if (disks.Count == 0)
            {
                return VerificationEvidence.NotApplicable;
            }
            foreach (DiskProtectionResult disk in disks)
            {
                if (disk == null || !disk.Verified || disk.TypedError != null
                    || !string.IsNullOrEmpty(disk.Error))
                {
                    return VerificationEvidence.Failed;
                }
            }
            return VerificationEvidence.Verified;
        }
    }

    static class ProtectionReleaseDiskSafety
    {
        /// <summary>
        /// Every listed condition must hold before a key is built. For example, a disk with Size 0,
        /// an unknown bus type or the path \\.\PhysicalDrive with no digits throws
        /// InvalidOperationException. The built key must also pass IsLowerHexKey, so callers get
        /// either a valid key or an exception, never null.
        /// </summary>
        internal static string RequireStableKey(UsbDisk disk)
        {
            if (disk == null || !disk.IsUsb || disk.IsSystemRelated
                || !disk.IsMediaPresent || !disk.IdentityReliable
                || !disk.SystemAssociationKnown || !disk.CanChangeAttributes
                || !disk.BusTypeKnown || disk.Size <= 0
                || string.IsNullOrWhiteSpace(disk.DevicePath)
                || !PhysicalDiskPathValidator.IsValid(disk.DevicePath))
            {
                throw new InvalidOperationException(
                    "The USB disk does not have a safe stable identity.");
            }

            string stableKey = DeviceAuthorizationKey.Build(disk);
            if (!DevicePolicyConfigurationValidator.IsLowerHexKey(stableKey))
            {
                throw new InvalidOperationException(
                    "The USB disk stable identity is invalid.");
            }

            return stableKey;
        }

        internal static void ValidateSnapshot(DiskReadOnlySnapshot snapshot)
        {
            // The null checks come first so RequireStableKey never sees a null disk. The key is
            // then recomputed from the snapshot's disk and must match the stored key ordinally, so
            // a snapshot whose disk now yields a different key is rejected. RequireStableKey may
            // itself throw before the comparison is made.
            if (snapshot == null || snapshot.Disk == null
                || !DevicePolicyConfigurationValidator.IsLowerHexKey(snapshot.StableDeviceKey)
                || !string.Equals(
                    snapshot.StableDeviceKey, RequireStableKey(snapshot.Disk),
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The protection release disk snapshot is invalid.");
            }
        }
    }

    /// <summary>
    /// Diagnostic is marked IgnoreDataMember, so an instance read back from JSON always has a null
    /// Diagnostic and carries only the eight required members.
    /// </summary>
    [DataContract]
    sealed class ProtectionError
    {
        private ProtectionError(
            string code, string step, string target, int nativeCode,
            bool hasNativeCode, string userMessage, string technicalMessage,
            bool recoverable, DiagnosticFailure diagnostic)
        {
            Code = code;
            Step = step;
            Target = target;
            NativeCode = nativeCode;
            HasNativeCode = hasNativeCode;
            UserMessage = userMessage;
            TechnicalMessage = technicalMessage;
            Recoverable = recoverable;
            Diagnostic = diagnostic;
        }

        [DataMember(Order = 1, IsRequired = true)]
        public string Code { get; private set; }

        [DataMember(Order = 2, IsRequired = true)]
        public string Step { get; private set; }

        [DataMember(Order = 3, IsRequired = true)]
        public string Target { get; private set; }

        [DataMember(Order = 4, IsRequired = true)]
        public int NativeCode { get; private set; }

        [DataMember(Order = 5, IsRequired = true)]
        public bool HasNativeCode { get; private set; }

        [DataMember(Order = 6, IsRequired = true)]
        public string UserMessage { get; private set; }

        [DataMember(Order = 7, IsRequired = true)]
        public string TechnicalMessage { get; private set; }

        [DataMember(Order = 8, IsRequired = true)]
        public bool Recoverable { get; private set; }

        [IgnoreDataMember]
        public DiagnosticFailure Diagnostic { get; private set; }

        /// <summary>
        /// NativeCode and HasNativeCode come only from a Win32Exception: any other exception gives
        /// 0 and false. A null exception also yields an empty technical message.
        /// </summary>
        internal static ProtectionError FromException(
            string code, string step, string target, string userMessage,
            bool recoverable, Exception exception)
        {
            Win32Exception win32 = exception as Win32Exception;
            int nativeCode = win32 == null ? 0 : win32.NativeErrorCode;
            string message = exception == null ? string.Empty : exception.Message;
            DiagnosticFailure diagnostic = DiagnosticFailure.FromException(
                code, step, target, exception, null);
            return new ProtectionError(
                code, step, target, nativeCode, win32 != null, userMessage,
                message, recoverable, diagnostic);
        }

        internal static ProtectionError FromMessage(
            string code, string step, string target, string userMessage,
            string technicalMessage, bool recoverable)
        {
            return new ProtectionError(
                code, step, target, 0, false, userMessage, technicalMessage,
                recoverable, null);
        }

        /// <summary>
        /// Unlike the other factories, a diagnostic is mandatory here, and the technical message is
        /// left empty, with no native code recorded.
        /// </summary>
        internal static ProtectionError FromDiagnostic(
            string code, string step, string target, string userMessage,
            bool recoverable, DiagnosticFailure diagnostic)
        {
            if (diagnostic == null)
            {
                throw new ArgumentNullException("diagnostic");
            }
            return new ProtectionError(
                code, step, target, 0, false, userMessage, string.Empty,
                recoverable, diagnostic);
        }

        /// <summary>
        /// Same as FromException except that the caller supplies the technical message instead of
        /// using the exception's; a null message becomes empty.
        /// </summary>
        internal static ProtectionError FromExceptionWithTechnicalMessage(
            string code, string step, string target, string userMessage,
            string technicalMessage, bool recoverable, Exception exception)
        {
            Win32Exception win32 = exception as Win32Exception;
            DiagnosticFailure diagnostic = DiagnosticFailure.FromException(
                code, step, target, exception, null);
            return new ProtectionError(
                code, step, target, win32 == null ? 0 : win32.NativeErrorCode,
                win32 != null, userMessage, technicalMessage ?? string.Empty,
                recoverable, diagnostic);
        }

        /// <summary>
        /// No diagnostic is attached, and hasNativeCode is stored as given, so a true flag with
        /// code 0 is kept as it is.
        /// </summary>
        internal static ProtectionError FromDetails(
            string code, string step, string target, int nativeCode,
            bool hasNativeCode, string userMessage, string technicalMessage,
            bool recoverable)
        {
            return new ProtectionError(
                code, step, target, nativeCode, hasNativeCode, userMessage,
                technicalMessage, recoverable, null);
        }

        /// <summary>
        /// Runs after the serializer fills every property, so any failing field aborts
        /// deserialization of the whole response with SerializationException. Length limits are 64
        /// for Code and Step, 128 for Target and 512 for both messages; the boolean argument is
        /// false for the three identifiers and true for the two messages.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (!ServiceCommandValidator.IsSafeText(Code, 64, false)
                || !ServiceCommandValidator.IsSafeText(Step, 64, false)
                || !ServiceCommandValidator.IsSafeText(Target, 128, false)
                || !ServiceCommandValidator.IsSafeText(UserMessage, 512, true)
                || !ServiceCommandValidator.IsSafeText(TechnicalMessage, 512, true))
            {
                throw new SerializationException(
                    "Protection error response is invalid.");
            }
        }
    }
}
