/*
 * Holds the data contracts and result models for lifting USB read-only protection and for owning
 * the audit policy, plus the JSON reader and writer for the ownership document.
 * ProtectionReleaseSnapshot records registry policy values and each disk's read-only state so they
 * can be put back. PauseResult and PauseMaintenanceRecord carry the outcome, with failures and
 * rollback entries. UsbAuditEvent applies its defaults both when constructed and just before
 * deserialization. AuditPolicyOwnershipSnapshot is persisted through
 * JsonAuditPolicyOwnershipSerializer, which caps the document at 64 KiB in both directions and
 * turns one kind of data-contract failure into a specific error code.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using Guid = System.Guid;
using ResourceManager = System.Resources.ResourceManager;

[assembly: AssemblyTitle("数据取证USB只读保护器")]
[assembly: AssemblyDescription("检测新插入USB移动存储设备并维持磁盘只读状态的本地保护工具")]
[assembly: AssemblyCompany("本地工具")]
[assembly: AssemblyProduct("数据取证USB只读保护器")]
[assembly: AssemblyCopyright("Copyright (C) 2026")]
[assembly: AssemblyFileVersion("0.9.29.0")]
namespace UsbReadOnlyGuard {
  /// <summary>
  /// One disk's saved state, keyed by StableDeviceKey. All three members are IsRequired, so the
  /// data contract serializer rejects a document that lacks any of them with a
  /// SerializationException.
  /// </summary>
  [DataContract]
  internal sealed class DiskReadOnlySnapshot {
    [DataMember(Order = 1, IsRequired = true)]
    public string StableDeviceKey { get; set; }
    [DataMember(Order = 2, IsRequired = true)]
    public UsbDisk Disk { get; set; }
    [DataMember(Order = 3, IsRequired = true)]
    public bool WasReadOnly { get; set; }
  }
  [DataContract]
  internal sealed class ProtectionReleaseSnapshot {
    /// <summary>
    /// The constructor does not set SchemaVersion, so a new snapshot holds 0 until a writer assigns
    /// this constant.
    /// </summary>
    internal const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Data contract deserialization does not run constructors, so this list exists only for
    /// snapshots built in code. A loaded snapshot gets Disks from the document, where the member is
    /// required.
    /// </summary>
    internal ProtectionReleaseSnapshot() {
      Disks = new List<DiskReadOnlySnapshot>();
    }
    [DataMember(Order = 1, IsRequired = true)] public int SchemaVersion { get; set; }
    [DataMember(Order = 2, IsRequired = true)] public string TransactionId { get; set; }
    [DataMember(Order = 3, IsRequired = true)] public DateTime CapturedUtc { get; set; }
    [DataMember(Order = 4, IsRequired = true)] public RegistryDwordSnapshot OfficialPolicy { get; set; }
    [DataMember(Order = 5, IsRequired = true)] public RegistryDwordSnapshot CompatibilityPolicy { get; set; }
    /// <summary>
    /// The two historical policy members are optional, so a document without them still loads and
    /// leaves them null.
    /// </summary>
    [DataMember(Order = 6)] public RegistryDwordSnapshot HistoricalOfficialPolicy { get; set; }
    [DataMember(Order = 7)] public RegistryDwordSnapshot HistoricalCompatibilityPolicy { get; set; }
    [DataMember(Order = 8, IsRequired = true)] public List<DiskReadOnlySnapshot> Disks { get; set; }
  }
  internal sealed class PauseFailure {
    internal PauseFailure(string errorCode, string chineseReason, DiagnosticFailure diagnostic) {
      ErrorCode = errorCode;
      ChineseReason = chineseReason;
      Diagnostic = diagnostic;
    }
    internal string ErrorCode { get; private set; }
    internal string ChineseReason { get; private set; }
    internal DiagnosticFailure Diagnostic { get; private set; }
  }
  /// <summary>
  /// One rollback step: what was restored, how it ended, and the failure if it had one.
  /// </summary>
  internal sealed class PauseRollbackResult {
    internal PauseRollbackResult(string target, RestoreOutcome outcome, PauseFailure failure) {
      Target = target;
      Outcome = outcome;
      Failure = failure;
    }
    internal string Target { get; private set; }
    internal RestoreOutcome Outcome { get; private set; }
    internal PauseFailure Failure { get; private set; }
  }
  internal sealed class PauseDiskResult {
    internal PauseDiskResult(string stableDeviceKey, bool finalReadOnly) {
      StableDeviceKey = stableDeviceKey;
      FinalReadOnly = finalReadOnly;
    }
    internal string StableDeviceKey { get; private set; }
    internal bool FinalReadOnly { get; private set; }
  }
  internal sealed class PauseProgress {
    internal PauseProgress(string stepCode, string message) {
      StepCode = stepCode;
      Message = message;
    }
    internal string StepCode { get; private set; }
    internal string Message { get; private set; }
  }
  /// <summary>
  /// The lists start empty, but their setters are open, so a caller can still replace them with
  /// null.
  /// </summary>
  internal sealed class PauseMaintenanceRecord {
    internal PauseMaintenanceRecord() {
      Failures = new List<PauseFailure>();
      Rollback = new List<PauseRollbackResult>();
      FinalDisks = new List<PauseDiskResult>();
    }
    internal PauseMaintenanceRecordKind RecordKind { get; set; }
    internal int Sequence { get; set; }
    internal int CorrectsSequence { get; set; }
    internal string TransactionId { get; set; }
    internal DateTime RecordedUtc { get; set; }
    internal ProtectionReleaseSnapshot Snapshot { get; set; }
    internal PauseCommitStatus CommitStatus { get; set; }
    internal string OverrideReason { get; set; }
    internal List<PauseFailure> Failures { get; set; }
    internal List<PauseRollbackResult> Rollback { get; set; }
    internal bool ServiceWasRunning { get; set; }
    internal RegistryDwordSnapshot OfficialPolicyFinal { get; set; }
    internal RegistryDwordSnapshot CompatibilityPolicyFinal { get; set; }
    internal List<PauseDiskResult> FinalDisks { get; set; }
  }
  /// <summary>
  /// Failures, Rollback and Disks start empty. Warnings has a private setter, so it always stays
  /// the list made here.
  /// </summary>
  internal sealed class PauseResult {
    internal PauseResult() {
      Disks = new List<PauseDiskResult>();
      Rollback = new List<PauseRollbackResult>();
      Failures = new List<PauseFailure>();
      Warnings = new List<PauseFailure>();
    }
    internal bool Success { get; set; }
    /// <summary>
    /// Derived from CommitStatus alone: every status other than NotCommitted counts as committed.
    /// </summary>
    internal bool Committed { get { return CommitStatus != PauseCommitStatus.NotCommitted; } }
    internal bool AlreadyPaused { get; set; }
    internal bool IntentReloadDeferred { get; set; }
    internal PauseCommitStatus CommitStatus { get; set; }
    internal RegistryDwordSnapshot OfficialPolicyFinal { get; set; }
    internal RegistryDwordSnapshot CompatibilityPolicyFinal { get; set; }
    internal List<PauseDiskResult> Disks { get; set; }
    internal List<PauseRollbackResult> Rollback { get; set; }
    internal List<PauseFailure> Failures { get; set; }
    internal List<PauseFailure> Warnings { get; private set; }
    /// <summary>
    /// Returns the first recorded failure, or null when the list is empty. It throws if Failures
    /// has been set to null.
    /// </summary>
    internal PauseFailure Failure { get { return Failures.Count == 0 ? null : Failures[0]; } }
  }
  /// <summary>
  /// Audit record whose members all have defaults, so a partly filled or sparse JSON record still
  /// yields usable values.
  /// </summary>
  [DataContract]
  public sealed class UsbAuditEvent {
    /// <summary>
    /// Each new instance gets a fresh Id from SetDefaults.
    /// </summary>
    public UsbAuditEvent() { SetDefaults(); }
    [DataMember(Order = 1)] public Guid Id { get; set; }
    [DataMember(Order = 2)] public DateTime TimestampUtc { get; set; }
    [DataMember(Order = 3)] public int EventId { get; set; }
    [DataMember(Order = 4)] public string Account { get; set; }
    [DataMember(Order = 5)] public string ObjectPath { get; set; }
    [DataMember(Order = 6)] public int ProcessId { get; set; }
    [DataMember(Order = 7)] public string ProcessPath { get; set; }
    [DataMember(Order = 8)] public string AccessMask { get; set; }
    [DataMember(Order = 9)] public UsbAuditOperation Operation { get; set; }
    [DataMember(Order = 10)] public UsbAuditResult Result { get; set; }
    [DataMember(Order = 11)] public string DeviceId { get; set; }
    [DataMember(Order = 12)] public int RepeatCount { get; set; }
    [DataMember(Order = 13, EmitDefaultValue = false)] public string RawAccessList { get; set; }
    [DataMember(Order = 14, EmitDefaultValue = false)] public string ClassificationBasis { get; set; }
    [DataMember(Order = 15, EmitDefaultValue = false)] public string RawResult { get; set; }
    [DataMember(Order = 16, EmitDefaultValue = false)] public string ResultBasis { get; set; }
    [DataMember(Order = 17, EmitDefaultValue = false)] public string ParseDiagnostic { get; set; }
    [DataMember(Order = 18)] public bool ParseSucceeded { get; set; }
    [DataMember(Order = 19, EmitDefaultValue = false)] public string ProviderName { get; set; }
    /// <summary>
    /// With EmitDefaultValue false, a Guid.Empty provider is left out of the output, and
    /// SetDefaults puts Guid.Empty back on read.
    /// </summary>
    [DataMember(Order = 20, EmitDefaultValue = false)] public Guid ProviderGuid { get; set; }
    [DataMember(Order = 21, EmitDefaultValue = false)] public string Channel { get; set; }
    [DataMember(Order = 22, EmitDefaultValue = false)] public string Computer { get; set; }
    [DataMember(Order = 23, EmitDefaultValue = false)] public ulong EventRecordId { get; set; }
    [DataMember(Order = 24, EmitDefaultValue = false)] public string HandleId { get; set; }
    [DataMember(Order = 25, EmitDefaultValue = false)] public string SubjectLogonId { get; set; }
    [DataMember(Order = 26, EmitDefaultValue = false)] public string ObjectType { get; set; }
    [DataMember(Order = 27, EmitDefaultValue = false)] public UsbAuditEvidenceKind EvidenceKind { get; set; }
    [DataMember(Order = 28)] public UsbAuditOperation RequestedOperation { get; set; }
    /// <summary>
    /// Left out when equal to default(DateTime), which is also the value SetDefaults restores, so
    /// omission round-trips.
    /// </summary>
    [DataMember(Order = 29, EmitDefaultValue = false)] public DateTime FirstOccurrenceUtc { get; set; }
    [DataMember(Order = 30, EmitDefaultValue = false)] public DateTime LastOccurrenceUtc { get; set; }

    /// <summary>
    /// The serializer skips the constructor, so defaults are applied here first. Members missing
    /// from the document keep them instead of null or zero. A record without Id also receives a
    /// newly generated Guid.
    /// </summary>
    [OnDeserializing]
    private void OnDeserializing(StreamingContext context) { SetDefaults(); }
    private void SetDefaults() {
      Id = Guid.NewGuid();
      // The timestamp default is marked Utc. The two occurrence fields further down stay at
      // Unspecified kind.
      TimestampUtc = DateTime.SpecifyKind(default(DateTime), DateTimeKind.Utc);
      EventId = 0;
      Account = String.Empty;
      ObjectPath = String.Empty;
      ProcessId = 0;
      ProcessPath = String.Empty;
      AccessMask = String.Empty;
      Operation = UsbAuditOperation.Other;
      Result = UsbAuditResult.Unknown;
      DeviceId = String.Empty;
      // A record that lacks RepeatCount counts as one occurrence, not zero.
      RepeatCount = 1;
      RawAccessList = String.Empty;
      ClassificationBasis = String.Empty;
      RawResult = String.Empty;
      ResultBasis = String.Empty;
      ParseDiagnostic = String.Empty;
      ParseSucceeded = false;
      ProviderName = String.Empty;
      ProviderGuid = Guid.Empty;
      Channel = String.Empty;
      Computer = String.Empty;
      EventRecordId = 0;
      HandleId = String.Empty;
      SubjectLogonId = String.Empty;
      ObjectType = String.Empty;
      EvidenceKind = UsbAuditEvidenceKind.Unknown;
      RequestedOperation = UsbAuditOperation.Other;
      FirstOccurrenceUtc = default(DateTime);
      LastOccurrenceUtc = default(DateTime);
    }
  }
  /// <summary>
  /// IExtensibleDataObject keeps members this version does not know in ExtensionData, so they are
  /// written back out unchanged.
  /// </summary>
  [DataContract]
  internal sealed class AuditPolicyOwnershipSnapshot : IExtensibleDataObject {
    internal const int CurrentSchemaVersion = 1;
    /// <summary>
    /// These backing fields let the Status and AcquisitionCompleted setters also flag that a value
    /// was assigned. A fresh instance has both flags false.
    /// </summary>
    private AuditPolicyOwnershipStatus status;
    private bool acquisitionCompleted;
    [DataMember(Order = 1, IsRequired = true)] public int SchemaVersion { get; set; }
    [DataMember(Order = 2, IsRequired = true)] public AuditPolicyValue OriginalValue { get; set; }
    [DataMember(Order = 3, IsRequired = true)] public AuditPolicyValue ProductValue { get; set; }
    [DataMember(Order = 4, IsRequired = true)] public DateTime SetUtc { get; set; }
    [DataMember(Order = 5, IsRequired = true)] public String ProductVersion { get; set; }
    [DataMember(Order = 6, IsRequired = true)] public String OwnershipToken { get; set; }
    /// <summary>
    /// Any assignment sets StatusSpecified, including one made by the serializer when it reads the
    /// member.
    /// </summary>
    [DataMember(Order = 7, IsRequired = true)] public AuditPolicyOwnershipStatus Status {
      get { return status; }
      set { status = value; StatusSpecified = true; }
    }
    [IgnoreDataMember] internal Boolean StatusSpecified { get; private set; }
    /// <summary>
    /// Both conflict members are nullable and left out while null, so a document without a conflict
    /// has no trace of them.
    /// </summary>
    [DataMember(Order = 8, EmitDefaultValue = false)] public Nullable<AuditPolicyValue> ConflictCurrentValue { get; set; }
    [DataMember(Order = 9, EmitDefaultValue = false)] public Nullable<DateTime> ConflictUtc { get; set; }
    /// <summary>
    /// Works like Status: every assignment, including the serializer's, sets
    /// AcquisitionCompletedSpecified.
    /// </summary>
    [DataMember(Order = 10, IsRequired = true)] public Boolean AcquisitionCompleted {
      get { return acquisitionCompleted; }
      set { acquisitionCompleted = value; AcquisitionCompletedSpecified = true; }
    }
    [IgnoreDataMember] internal Boolean AcquisitionCompletedSpecified { get; private set; }
    public ExtensionDataObject ExtensionData { get; set; }
  }
  /// <summary>
  /// Derives from SerializationException, so handlers that catch SerializationException also catch
  /// it. The message has the form "code: detail".
  /// </summary>
  [Serializable]
  internal sealed class AuditPolicySnapshotException :
      SerializationException {
    internal AuditPolicySnapshotException(string errorCode,
        string detail,
        Exception innerException)
      : base(errorCode + ": " + detail, innerException) {
      ErrorCode = errorCode;
    }
    /// <summary>
    /// Restores ErrorCode from the entry that GetObjectData writes under the same name.
    /// </summary>
    private AuditPolicySnapshotException(SerializationInfo info,
        StreamingContext context)
      : base(info, context) {
      ErrorCode = info.GetString("ErrorCode");
    }
    internal String ErrorCode { get; private set; }
    public override void GetObjectData(SerializationInfo info,
        StreamingContext context) {
      base.GetObjectData(info, context);
      info.AddValue("ErrorCode", ErrorCode);
    }
  }
  /// <summary>
  /// Plain result carrier for ensuring the policy. No member is validated here.
  /// </summary>
  internal sealed class AuditPolicyEnsureResult {
    internal AuditPolicyOperationStatus Status { get; set; }
    internal Boolean HasPolicyValues { get; set; }
    internal Boolean Enabled { get; set; }
    internal Boolean ExternalConflictPreserved { get; set; }
    internal AuditPolicyValue OriginalValue { get; set; }
    internal AuditPolicyValue ProductValue { get; set; }
    internal AuditPolicyValue CurrentValue { get; set; }
    internal String Detail { get; set; }
    internal String ErrorCode { get; set; }
  }
  /// <summary>
  /// Restore counterpart of the ensure result, with flags for missing ownership and completed
  /// restore.
  /// </summary>
  internal sealed class AuditPolicyRestoreResult {
    internal AuditPolicyOperationStatus Status { get; set; }
    internal Boolean HasPolicyValues { get; set; }
    internal Boolean NoOwnership { get; set; }
    internal Boolean Restored { get; set; }
    internal Boolean ExternalConflictPreserved { get; set; }
    internal AuditPolicyValue OriginalValue { get; set; }
    internal AuditPolicyValue ProductValue { get; set; }
    internal AuditPolicyValue CurrentValue { get; set; }
    internal String Detail { get; set; }
    internal String ErrorCode { get; set; }
  }
  /// <summary>
  /// Builds the message as code, a full-width colon, then the Chinese reason, and rejects a blank
  /// code or reason with ArgumentException.
  /// </summary>
  [Serializable]
  internal sealed class AuditPolicyOwnershipException : IOException {
    internal AuditPolicyOwnershipException(String errorCode,
        String chineseReason,
        Exception innerException)
      : base(errorCode + "：" + chineseReason, innerException) {
      // These checks run after the base constructor, so a bad argument fails only after the
      // message has already been built.
      if (String.IsNullOrWhiteSpace(errorCode)) {
        throw new ArgumentException("Audit policy error code is required.",
            "errorCode");
      }
      if (String.IsNullOrWhiteSpace(chineseReason)) {
        throw new ArgumentException("Audit policy Chinese reason is required.",
            "chineseReason");
      }
      ErrorCode = errorCode;
      ChineseReason = chineseReason;
    }
    /// <summary>
    /// Reads back the two names that GetObjectData stores, so both properties survive binary
    /// serialization.
    /// </summary>
    private AuditPolicyOwnershipException(SerializationInfo info,
        StreamingContext context)
      : base(info, context) {
      ErrorCode = info.GetString("ErrorCode");
      ChineseReason = info.GetString("ChineseReason");
    }
    internal String ErrorCode { get; private set; }
    internal String ChineseReason { get; private set; }
    /// <summary>
    /// Fixed: every exception of this type reports Failed.
    /// </summary>
    internal AuditPolicyOperationStatus Status {
      get { return AuditPolicyOperationStatus.Failed; }
    }
    public override void GetObjectData(SerializationInfo info,
        StreamingContext context) {
      base.GetObjectData(info, context);
      info.AddValue("ErrorCode", ErrorCode);
      info.AddValue("ChineseReason", ChineseReason);
    }
  }
  internal sealed class JsonAuditPolicyOwnershipSerializer :
      IStateDocumentSerializer<AuditPolicyOwnershipSnapshot> {
    /// <summary>
    /// 64 * 1024 = 65536 bytes, the cap for both writing and reading.
    /// </summary>
    internal const int MaximumDocumentBytes = 64 * 1024;
    /// <summary>
    /// Serializes into memory first, so an oversized document throws before any byte reaches the
    /// target stream.
    /// </summary>
    public void Write(Stream stream, AuditPolicyOwnershipSnapshot value) {
      using (MemoryStream jsonStream = new MemoryStream()) {
        StrictDataContractJson.Write(jsonStream, value);
        if (jsonStream.Length > MaximumDocumentBytes) {
          throw new SerializationException("Audit policy ownership document exceeds the maximum size.");
        }
        jsonStream.Position = 0;
        jsonStream.CopyTo(stream);
      }
    }
    public AuditPolicyOwnershipSnapshot Read(Stream stream) {
      using (MemoryStream jsonStream = new MemoryStream()) {
        byte[] buffer = new byte[4096];
        int total = 0;
        while (true) {
          // Each read asks for at most MaximumDocumentBytes + 1 - total bytes, so at most one byte
          // past the limit is taken. After 65536 bytes the next request is for 1 byte. If that
          // byte arrives, total becomes 65537 and the size check throws.
          int read = stream.Read(buffer, 0,
              Math.Min(buffer.Length, MaximumDocumentBytes + 1 - total));
          // A zero-length read marks the end of the stream and stops buffering.
          if (read == 0) break;
          total += read;
          if (total > MaximumDocumentBytes) {
            throw new SerializationException("Audit policy ownership document exceeds the maximum size.");
          }
          jsonStream.Write(buffer, 0, read);
        }
        jsonStream.Position = 0;
        try {
          return StrictDataContractJson.Read<AuditPolicyOwnershipSnapshot>(
              jsonStream, "Audit policy ownership document is empty.");
        } catch (SerializationException dataContractFailure) {
          string rawJson = Encoding.UTF8.GetString(jsonStream.ToArray());
          if (HasTopLevelMember(rawJson, "SchemaVersion") &&
              HasTopLevelMember(rawJson, "OwnershipToken") &&
              (!HasTopLevelMember(rawJson, "Status") ||
               !HasTopLevelMember(rawJson, "AcquisitionCompleted"))) {
            throw new AuditPolicySnapshotException(
                "USB-AUDIT-POLICY-SNAPSHOT-FIELD-MISSING",
                "Audit policy ownership stage field is missing.",
                dataContractFailure);
          }
          // Any other failure is rethrown as the original exception with its stack trace intact.
          throw;
        }
      }
    }
    // Scan only depth-one names. This diagnostic must not interpret a policy
    // value and therefore does not parse the complete JSON document.
    private static bool HasTopLevelMember(string json, string memberName) {
      // Depth counts only braces, so members of nested objects sit at depth two or deeper. For
      // {"A":{"Status":1}}, the name Status is at depth 2 and the result is false. Square brackets
      // do not change the depth.
      int depth = 0;
      for (int index = 0; index < json.Length; ) {
        char current = json[index];
        if (current == '{') { depth += 1; index += 1; continue; }
        if (current == '}') { depth -= 1; index += 1; continue; }
        if (current != '"') { index += 1; continue; }

        // Every quoted string is read whole, keys and values alike, so braces or quotes inside a
        // string value never change the depth.
        int start = ++index;
        bool escaped = false;
        for (; index < json.Length; index += 1) {
          char behind = json[index];
          // A backslash marks the next character as escaped, so \" does not end the string.
          if (escaped) { escaped = false; continue; }
          if (behind == '\\') { escaped = true; continue; }
          if (behind == '"') break;
        }
        // An unterminated string ends the scan with false.
        if (index >= json.Length) return false;
        string name = json.Substring(start, index - start);
        index += 1;
        // A string is a member name only when the next non-whitespace character is a colon. Quoted
        // values fail this test and are skipped.
        int next = index;
        while (next < json.Length && Char.IsWhiteSpace(json[next])) next += 1;
        // Names are compared ordinally, so the match is case-sensitive.
        if (depth == 1 && next < json.Length && json[next] == ':' &&
            String.Equals(name, memberName, StringComparison.Ordinal)) {
          return true;
        }
      }
      return false;
    }
  }
}
