/*
 * Turns one Windows event XML string into a UsbAuditEvent. Only event IDs 4656, 4658 and 4663 are
 * accepted, and only from the Security channel of the security auditing provider. TryParse loads
 * the XML with DTDs prohibited and a character cap, then checks the source identity and the
 * required EventData fields before filling the event. It classifies the operation from the access
 * mask, the result from the keyword bits, and the evidence meaning from the event ID. Rejections
 * come back as false plus a coded ParseDiagnostic, because exceptions are caught, and later
 * non-fatal problems are appended to it. A deterministic Id is hashed from a length-prefixed
 * canonical text of the identifying fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// 从 Windows 事件 XML 解析文件审核事件。
    /// 每个事件独立失败；XML 格式错误也不会影响其余实时日志线程。
    /// </summary>
    public sealed class UsbAuditEventParser
    {
        private const string EventNamespaceUri = "http://schemas.microsoft.com/win/2004/08/events/event";
        private const string SecurityProviderName = "Microsoft-Windows-Security-Auditing";
        private const string SecurityProviderGuidText = "{54849625-5478-4994-A5BA-3E3B0328C30D}";
        /// <summary>
        /// Used twice: as a length check on the input string and as the reader's
        /// MaxCharactersInDocument.
        /// </summary>
        private const int MaxXmlCharacters = 1048576;
        /// <summary>
        /// Bit masks tested against the parsed Keywords value in ClassifyResult; which one is set
        /// decides Success or Failure.
        /// </summary>
        private const ulong AuditSuccessKeyword = 0x0020000000000000UL;
        private const ulong AuditFailureKeyword = 0x0010000000000000UL;
        /// <summary>
        /// Access-right bits that ClassifyOperation groups into delete, write and read tests.
        /// </summary>
        private const ulong FileReadData = 0x00000001UL;
        private const ulong FileWriteData = 0x00000002UL;
        private const ulong FileAppendData = 0x00000004UL;
        private const ulong FileReadExtendedAttributes = 0x00000008UL;
        private const ulong FileWriteExtendedAttributes = 0x00000010UL;
        private const ulong FileDeleteChild = 0x00000040UL;
        private const ulong FileReadAttributes = 0x00000080UL;
        private const ulong FileWriteAttributes = 0x00000100UL;
        private const ulong Delete = 0x00010000UL;
        private static readonly XNamespace EventNamespace = EventNamespaceUri;
        /// <summary>
        /// The GUID is parsed once, so TryReadSourceIdentity can compare values as well as text.
        /// </summary>
        private static readonly Guid SecurityProviderGuid = new Guid(SecurityProviderGuidText);

        /// <summary>
        /// Holds the provider, channel, computer and record ID, built only after all are validated.
        /// The values are copied onto the event and fed first into the stable Id.
        /// </summary>
        private sealed class SourceIdentity
        {
            internal SourceIdentity(
                string providerName,
                Guid providerGuid,
                string channel,
                string computer,
                ulong eventRecordId)
            {
                ProviderName = providerName;
                ProviderGuid = providerGuid;
                Channel = channel;
                Computer = computer;
                EventRecordId = eventRecordId;
            }

            internal string ProviderName { get; private set; }
            internal Guid ProviderGuid { get; private set; }
            internal string Channel { get; private set; }
            internal string Computer { get; private set; }
            internal ulong EventRecordId { get; private set; }
        }

        /// <summary>
        /// The success flag is discarded, so callers must check ParseSucceeded or ParseDiagnostic
        /// on the returned event.
        /// </summary>
        public UsbAuditEvent Parse(string xml)
        {
            UsbAuditEvent item;
            TryParse(xml, out item);
            return item;
        }

        public bool TryParse(string xml, out UsbAuditEvent item)
        {
            // The event is created before any check, so the out value is never null and can carry
            // the diagnostic of whichever check fails.
            item = new UsbAuditEvent();
            if (string.IsNullOrWhiteSpace(xml))
            {
                item.ParseDiagnostic = "USB-AUDIT-XML-MALFORMED: Event XML is empty.";
                return false;
            }
            // Rejects oversized input before any reader is built; the reader enforces the same cap
            // again.
            if (xml.Length > MaxXmlCharacters)
            {
                item.ParseDiagnostic = "USB-AUDIT-XML-TOO-LARGE: Event XML exceeds the 1048576 character limit.";
                return false;
            }
            try
            {
                XElement root = LoadSecureDocument(xml).Root;
                if (root == null)
                {
                    item.ParseDiagnostic = "USB-AUDIT-XML-MALFORMED: Event root is missing.";
                    return false;
                }
                // XName equality includes the namespace, so an Event element without the Windows
                // event namespace fails here.
                if (root.Name != (EventNamespace + "Event"))
                {
                    item.ParseDiagnostic = "USB-AUDIT-NAMESPACE-INVALID: Event must use the Windows event namespace.";
                    return false;
                }
                var system = Child(root, "System");
                int eventId;
                // NumberStyles.None allows only digits after Value has trimmed the text. A value
                // such as "+4663" or "4663.0" is rejected.
                if (system == null || !int.TryParse(Value(Child(system, "EventID")), NumberStyles.None,
                    CultureInfo.InvariantCulture, out eventId))
                {
                    item.ParseDiagnostic = "USB-AUDIT-EVENT-ID-INVALID: EventID is missing or invalid.";
                    return false;
                }
                SourceIdentity source;
                if (!TryReadSourceIdentity(system, item, out source))
                {
                    return false;
                }
                // Source fields are set only after validation, so events rejected earlier carry
                // none of them.
                item.ProviderName = source.ProviderName;
                item.ProviderGuid = source.ProviderGuid;
                item.Channel = source.Channel;
                item.Computer = source.Computer;
                item.EventRecordId = source.EventRecordId;
                item.EventId = eventId;
                Dictionary<string, string> data;
                switch (eventId)
                {
                    case 4656:
                    case 4658:
                    case 4663:
                        // The short-circuit order makes the first failing step, whether timestamp,
                        // data or required fields, supply the diagnostic.
                        if (!ParseTimestamp(system, item) || !TryReadNamedData(root, item, out data) ||
                            !ValidateRequiredData(eventId, data, item))
                        {
                            return false;
                        }
                        string user = GetTrimmed(data, "SubjectUserName");
                        string domain = GetTrimmed(data, "SubjectDomainName");
                        item.Account = BuildAccount(domain, user);
                        item.ObjectPath = GetRaw(data, "ObjectName");
                        item.ProcessPath = GetRaw(data, "ProcessName");
                        // An unreadable ProcessId yields 0 and an appended diagnostic but does not
                        // fail the parse.
                        item.ProcessId = ParseProcessId(GetTrimmed(data, "ProcessId"), item);
                        item.AccessMask = GetRaw(data, "AccessMask");
                        item.RawAccessList = GetRaw(data, "AccessList");
                        item.HandleId = GetTrimmed(data, "HandleId");
                        item.SubjectLogonId = GetTrimmed(data, "SubjectLogonId");
                        item.ObjectType = GetTrimmed(data, "ObjectType");
                        // The order matters. ClassifyOperation sets Operation, ClassifyResult sets
                        // Result, and ApplyEvidenceSemantics reads both and may overwrite
                        // Operation.
                        ClassifyOperation(item);
                        string keywords = Value(Child(system, "Keywords"));
                        string status = GetTrimmed(data, "Status");
                        ClassifyResult(item, keywords, status);
                        ApplyEvidenceSemantics(item);
                        // Computed last because the hash reads fields filled above, including
                        // TimestampUtc, ProcessId and the classified access mask text.
                        item.Id = CreateStableEventId(
                            source,
                            item,
                            domain,
                            user,
                            keywords,
                            status);
                        // This is the only path that marks the parse as successful.
                        item.ParseSucceeded = true;
                        return true;
                    default:
                        // Unsupported IDs still keep the source fields already copied onto the
                        // event.
                        item.ParseDiagnostic = string.Format(
                            CultureInfo.InvariantCulture,
                            "USB-AUDIT-EVENT-UNSUPPORTED: EventID={0}.",
                            eventId);
                        return false;
                }
            }
            catch (XmlException exception)
            {
                item.ParseSucceeded = false;
                item.Operation = UsbAuditOperation.Other;
                item.Result = UsbAuditResult.Unknown;
                // The DOCTYPE test is a plain text search of the whole input. Any XmlException on
                // text containing that word is reported as a DTD rejection.
                item.ParseDiagnostic = xml.IndexOf("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "USB-AUDIT-XML-UNSAFE: DTD declarations are prohibited."
                    : "USB-AUDIT-XML-MALFORMED: " + exception.Message;
                return false;
            }
            catch (Exception exception)
            {
                item.ParseSucceeded = false;
                item.Operation = UsbAuditOperation.Other;
                item.Result = UsbAuditResult.Unknown;
                item.ParseDiagnostic = "USB-AUDIT-XML-MALFORMED: " + exception.Message;
                return false;
            }
        }

        private static XDocument LoadSecureDocument(string xml)
        {
            // With DTDs prohibited, a DOCTYPE raises XmlException. The null resolver prevents
            // external fetches, and zero entity characters blocks entity expansion.
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaxXmlCharacters,
                MaxCharactersFromEntities = 0
            };
            using (StringReader stringReader = new StringReader(xml))
            using (XmlReader xmlReader = XmlReader.Create(stringReader, settings))
            {
                return XDocument.Load(xmlReader, LoadOptions.None);
            }
        }

        private static bool TryReadSourceIdentity(
            XElement system,
            UsbAuditEvent item,
            out SourceIdentity identity)
        {
            identity = null;
            XElement provider = Child(system, "Provider");
            XAttribute nameAttribute = provider == null ? null : provider.Attribute("Name");
            XAttribute guidAttribute = provider == null ? null : provider.Attribute("Guid");
            Guid providerGuid;
            // The name must match exactly. The GUID text must match the braced constant ignoring
            // case, so an unbraced GUID fails. Guid.TryParse then also supplies the value that is
            // stored.
            if (nameAttribute == null || !string.Equals(
                    nameAttribute.Value,
                    SecurityProviderName,
                    StringComparison.Ordinal) ||
                guidAttribute == null ||
                !string.Equals(
                    guidAttribute.Value,
                    SecurityProviderGuidText,
                    StringComparison.OrdinalIgnoreCase) ||
                !Guid.TryParse(guidAttribute.Value, out providerGuid) ||
                providerGuid != SecurityProviderGuid)
            {
                item.ParseDiagnostic =
                    "USB-AUDIT-PROVIDER-INVALID: Provider Name and Guid must identify Microsoft-Windows-Security-Auditing.";
                return false;
            }
            string channel = Value(Child(system, "Channel"));
            // The comparison is ordinal after trimming, so "security" in lower case is rejected.
            if (!string.Equals(channel, "Security", StringComparison.Ordinal))
            {
                item.ParseDiagnostic = "USB-AUDIT-CHANNEL-INVALID: Channel must be Security.";
                return false;
            }
            string computer = Value(Child(system, "Computer"));
            if (string.IsNullOrWhiteSpace(computer))
            {
                item.ParseDiagnostic = "USB-AUDIT-COMPUTER-INVALID: Computer is missing or blank.";
                return false;
            }
            ulong recordId;
            // The record ID must be plain digits and not 0. For example, "0" and "0x10" both fail.
            if (!ulong.TryParse(
                    Value(Child(system, "EventRecordID")),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out recordId) ||
                recordId == 0)
            {
                item.ParseDiagnostic =
                    "USB-AUDIT-RECORD-ID-INVALID: EventRecordID must be a positive UInt64 value.";
                return false;
            }
            identity = new SourceIdentity(
                SecurityProviderName,
                providerGuid,
                channel,
                computer,
                recordId);
            return true;
        }

        private static XElement Child(XElement parent, string localName)
        {
            // Null passes through, so chained lookups such as Child(Child(root, "System"),
            // "EventID") need no checks in between.
            return parent == null ? null : parent.Element(EventNamespace + localName);
        }

        private static string Value(XElement element)
        {
            // A missing element reads as an empty string, which the callers' parse or blank checks
            // then reject.
            return element == null ? string.Empty : (element.Value ?? string.Empty).Trim();
        }

        private static bool TryReadNamedData(
            XElement root,
            UsbAuditEvent item,
            out Dictionary<string, string> values)
        {
            values = new Dictionary<string, string>(StringComparer.Ordinal);
            XElement eventData = Child(root, "EventData");
            if (eventData == null)
            {
                // An event with no EventData is accepted here; ValidateRequiredData then rejects
                // it because the required names are absent.
                return true;
            }
            foreach (XElement field in eventData.Elements(EventNamespace + "Data"))
            {
                XAttribute nameAttribute = field.Attribute("Name");
                // Data elements without a usable Name are skipped silently rather than rejected.
                if (nameAttribute != null && !string.IsNullOrWhiteSpace(nameAttribute.Value))
                {
                    // Names are trimmed before the duplicate test, so " HandleId" and "HandleId"
                    // count as duplicates.
                    string name = nameAttribute.Value.Trim();
                    if (values.ContainsKey(name))
                    {
                        item.ParseDiagnostic = "USB-AUDIT-DATA-DUPLICATE: EventData contains a duplicate Data Name.";
                        return false;
                    }
                    // The value is stored untrimmed; GetTrimmed or GetRaw decides per field
                    // whether whitespace is kept.
                    values.Add(name, field.Value ?? string.Empty);
                }
            }
            return true;
        }

        private static string GetRaw(IDictionary<string, string> values, string name)
        {
            string value;
            return values.TryGetValue(name, out value) ? value : string.Empty;
        }

        private static string GetTrimmed(IDictionary<string, string> values, string name)
        {
            return GetRaw(values, name).Trim();
        }

        private static bool ValidateRequiredData(
            int eventId,
            IDictionary<string, string> values,
            UsbAuditEvent item)
        {
            // A close event (4658) needs only the logon and handle IDs; 4656 and 4663 need five
            // fields. A whitespace-only value counts as missing.
            string[] required = eventId == 4658
                ? new[] { "SubjectLogonId", "HandleId" }
                : new[] { "SubjectLogonId", "ObjectType", "ObjectName", "HandleId", "AccessMask" };
            foreach (string name in required)
            {
                if (string.IsNullOrWhiteSpace(GetRaw(values, name)))
                {
                    item.ParseDiagnostic = "USB-AUDIT-DATA-MISSING: Required EventData field " + name + " is missing.";
                    return false;
                }
            }
            return true;
        }

        private static string BuildAccount(string domain, string user)
        {
            if (string.IsNullOrWhiteSpace(domain)) return user ?? string.Empty;
            if (string.IsNullOrWhiteSpace(user)) return domain ?? string.Empty;
            return domain + "\\" + user;
        }

        private static bool ParseTimestamp(XElement system, UsbAuditEvent item)
        {
            XElement node = Child(system, "TimeCreated");
            XAttribute attribute = node == null ? null : node.Attribute("SystemTime");
            DateTime parsed;
            // A time without an offset is read as UTC, and one with an offset is converted to UTC.
            // SpecifyKind then fixes Kind to Utc.
            if (attribute == null || !DateTime.TryParse(
                attribute.Value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out parsed))
            {
                AppendDiagnostic(item, "USB-AUDIT-TIME-INVALID: SystemTime is missing or invalid.");
                return false;
            }
            item.TimestampUtc = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            return true;
        }

        /// <summary>
        /// Accepts 0x-prefixed hex or plain decimal, so "0x1F4" gives 500. A blank value gives 0
        /// with no diagnostic. Values above int.MaxValue give 0 with one.
        /// </summary>
        private static int ParseProcessId(string raw, UsbAuditEvent item)
        {
            if (string.IsNullOrWhiteSpace(raw)) return 0;
            uint value;
            bool parsed = raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? uint.TryParse(raw.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value)
                : uint.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out value);
            if (!parsed || value > int.MaxValue)
            {
                AppendDiagnostic(item, "USB-AUDIT-PID-INVALID: ProcessId could not be represented.");
                return 0;
            }
            return (int)value;
        }

        private static void ClassifyOperation(UsbAuditEvent item)
        {
            // Handled before the mask is parsed, because 4658 does not require AccessMask.
            if (item.EventId == 4658)
            {
                item.Operation = UsbAuditOperation.Close;
                item.ClassificationBasis = "EventId=4658;Operation=Close";
                return;
            }

            uint maskValue;
            // An unparseable mask leaves the operation as Other with a diagnostic, but the parse
            // can still succeed.
            if (!TryParseHexUInt32(item.AccessMask, out maskValue))
            {
                item.Operation = UsbAuditOperation.Other;
                item.ClassificationBasis = "Matched=InvalidHexInt32;AccessMask=" + item.AccessMask +
                                           ";AccessList=" + (string.IsNullOrEmpty(item.RawAccessList)
                                               ? "<empty>" : item.RawAccessList);
                AppendDiagnostic(item,
                    "USB-AUDIT-ACCESS-MASK-INVALID: AccessMask must be an unsigned 32-bit hexadecimal value with a 0x prefix.");
                return;
            }

            ulong mask = maskValue;
            // Delete beats write, which beats read. For example, mask 0x10003 sets all three tests
            // and is classified as Delete.
            bool delete = (mask & (Delete | FileDeleteChild)) != 0;
            bool write = (mask & (FileWriteData | FileAppendData | FileWriteExtendedAttributes | FileWriteAttributes)) != 0;
            bool read = (mask & (FileReadData | FileReadExtendedAttributes | FileReadAttributes)) != 0;
            if (delete)
            {
                item.Operation = UsbAuditOperation.Delete;
            }
            else if (write)
            {
                item.Operation = UsbAuditOperation.Write;
            }
            else if (read)
            {
                item.Operation = UsbAuditOperation.Read;
            }
            else
            {
                item.Operation = UsbAuditOperation.Other;
            }
            item.ClassificationBasis = string.Format(CultureInfo.InvariantCulture,
                "Priority=Delete>Write>Read;Matched={0};AccessMask={1};AccessList={2}",
                MatchedAccess(delete, write, read, mask),
                string.IsNullOrEmpty(item.AccessMask) ? "<empty>" : item.AccessMask,
                string.IsNullOrEmpty(item.RawAccessList) ? "<empty>" : item.RawAccessList);
        }

        /// <summary>
        /// Specific bits are listed first. A generic label is added only while nothing has matched,
        /// so at most one generic label appears. For example, 0x10002 gives
        /// "DELETE,FILE_WRITE_DATA", 0x1 gives "FILE_READ_ACCESS", and 0x100 gives
        /// "FILE_WRITE_ACCESS".
        /// </summary>
        private static string MatchedAccess(bool delete, bool write, bool read, ulong mask)
        {
            List<string> matched = new List<string>();
            if ((mask & Delete) != 0) matched.Add("DELETE");
            if ((mask & FileDeleteChild) != 0) matched.Add("FILE_DELETE_CHILD");
            if ((mask & 0x00000002UL) != 0) matched.Add("FILE_WRITE_DATA");
            if ((mask & 0x00000004UL) != 0) matched.Add("FILE_APPEND_DATA");
            if (read && matched.Count == 0) matched.Add("FILE_READ_ACCESS");
            if (write && matched.Count == 0) matched.Add("FILE_WRITE_ACCESS");
            if (delete && matched.Count == 0) matched.Add("FILE_DELETE_ACCESS");
            return matched.Count == 0 ? "NoKnownAccess" : string.Join(",", matched.ToArray());
        }

        /// <summary>
        /// Trims the text, then accepts 0x-prefixed hex or plain decimal digits into 64 bits.
        /// Anything else, including a sign, fails.
        /// </summary>
        private static bool TryParseUnsigned(string raw, out ulong value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }
            string text = raw.Trim();
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? ulong.TryParse(text.Substring(2), NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out value)
                : ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Requires the 0x prefix plus one to eight hex digits, so the trimmed length is 3 to 10.
        /// "0x10080" parses, while "10080" and "0x" fail.
        /// </summary>
        private static bool TryParseHexUInt32(string raw, out uint value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }
            string text = raw.Trim();
            if (!text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ||
                text.Length <= 2 || text.Length > 10)
            {
                return false;
            }
            return uint.TryParse(text.Substring(2), NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out value);
        }

        private static void ClassifyResult(UsbAuditEvent item, string rawKeywords, string rawStatus)
        {
            // The raw keywords and status are recorded before interpretation, so the basis
            // survives even when the result is Unknown.
            item.RawResult = "Keywords=" + (string.IsNullOrEmpty(rawKeywords) ? "<empty>" : rawKeywords) +
                             ";Status=" + (string.IsNullOrEmpty(rawStatus) ? "<empty>" : rawStatus);
            ulong keywordValue;
            bool hasKeywords = TryParseUnsigned(rawKeywords, out keywordValue);
            bool success = hasKeywords && (keywordValue & AuditSuccessKeyword) != 0;
            bool failure = hasKeywords && (keywordValue & AuditFailureKeyword) != 0;
            // This covers both bits set and neither set. Keywords that fail to parse land in the
            // neither case.
            if (success == failure)
            {
                item.Result = UsbAuditResult.Unknown;
                item.ResultBasis = success ? "AmbiguousAuditResultKeywords" : "NoAuditResultKeyword";
                if (success)
                {
                    AppendDiagnostic(item,
                        "USB-AUDIT-RESULT-CONFLICT: AuditSuccess and AuditFailure keywords are both present.");
                }
                return;
            }
            // 4663 and 4658 are treated as success-only, so a failure bit on them becomes Unknown.
            // Only 4656 can end as Failure.
            if (failure &&
                (item.EventId == 4663 ||
                 item.EventId == 4658))
            {
                item.Result = UsbAuditResult.Unknown;
                item.ResultBasis = "AuditFailureKeyword;EventContract=SuccessOnly";
                AppendDiagnostic(item, string.Format(CultureInfo.InvariantCulture,
                    "USB-AUDIT-RESULT-CONFLICT: Event {0} is success-only but contains AuditFailure.",
                    item.EventId));
                return;
            }
            item.Result = failure ? UsbAuditResult.Failure : UsbAuditResult.Success;
            item.ResultBasis = failure ? "AuditFailureKeyword" : "AuditSuccessKeyword";
        }

        private static void ApplyEvidenceSemantics(UsbAuditEvent item)
        {
            // A 4663 keeps the Operation classified from the mask, since it records an access that
            // was performed.
            if (item.EventId == 4663)
            {
                item.EvidenceKind = UsbAuditEvidenceKind.Performed;
                item.RequestedOperation = UsbAuditOperation.Other;
                AppendClassificationBasis(item, "Evidence=Performed");
                return;
            }
            if (item.EventId == 4658)
            {
                item.EvidenceKind = UsbAuditEvidenceKind.Closed;
                item.RequestedOperation = UsbAuditOperation.Other;
                item.Operation = UsbAuditOperation.Close;
                AppendClassificationBasis(item, "Evidence=Closed");
                return;
            }

            // A 4656 moves the mask class into RequestedOperation. The class stays in Operation
            // only for a denied request; otherwise Operation becomes Other. For example, a
            // successful write request gives RequestedOperation Write and Operation Other.
            item.EvidenceKind = UsbAuditEvidenceKind.Requested;
            item.RequestedOperation = item.Operation;
            if (item.Result == UsbAuditResult.Failure)
            {
                AppendClassificationBasis(item, "Evidence=Requested;DeniedRequest;DoesNotProvePerformed");
            }
            else
            {
                item.Operation = UsbAuditOperation.Other;
                AppendClassificationBasis(item, "Evidence=Requested;DoesNotProvePerformed");
            }
        }

        private static void AppendClassificationBasis(UsbAuditEvent item, string value)
        {
            item.ClassificationBasis = string.IsNullOrEmpty(item.ClassificationBasis)
                ? value : item.ClassificationBasis + ";" + value;
        }

        /// <summary>
        /// Identifiers, channel and computer are upper-cased and trimmed, and numbers are rendered
        /// in invariant form. ObjectPath and ProcessPath are hashed as given, so their case and
        /// spacing change the Id.
        /// </summary>
        private static Guid CreateStableEventId(
            SourceIdentity identity,
            UsbAuditEvent item,
            string subjectDomainName,
            string subjectUserName,
            string rawKeywords,
            string rawStatus)
        {
            // Each field is written as name=length:value followed by a newline. For example, an
            // ObjectPath of "E:\a" is written as "ObjectPath=4:E:\a". The length prefix keeps a
            // value containing a newline or "=" from shifting into the next field.
            StringBuilder canonical = new StringBuilder();
            AppendCanonicalField(canonical, "ProviderName", identity.ProviderName);
            AppendCanonicalField(canonical, "ProviderGuid",
                identity.ProviderGuid.ToString("D").ToUpperInvariant());
            AppendCanonicalField(canonical, "Channel", identity.Channel.Trim().ToUpperInvariant());
            AppendCanonicalField(canonical, "Computer", identity.Computer.Trim().ToUpperInvariant());
            AppendCanonicalField(canonical, "EventRecordId",
                identity.EventRecordId.ToString(CultureInfo.InvariantCulture));
            AppendCanonicalField(canonical, "EventId",
                item.EventId.ToString(CultureInfo.InvariantCulture));
            AppendCanonicalField(canonical, "TimestampUtcTicks",
                item.TimestampUtc.Ticks.ToString(CultureInfo.InvariantCulture));
            AppendCanonicalField(canonical, "SubjectDomainName", NormalizeIdentifier(subjectDomainName));
            AppendCanonicalField(canonical, "SubjectUserName", NormalizeIdentifier(subjectUserName));
            AppendCanonicalField(canonical, "SubjectLogonId", NormalizeIdentifier(item.SubjectLogonId));
            AppendCanonicalField(canonical, "HandleId", NormalizeIdentifier(item.HandleId));
            AppendCanonicalField(canonical, "ObjectType", NormalizeIdentifier(item.ObjectType));
            AppendCanonicalField(canonical, "ObjectPath", item.ObjectPath);
            AppendCanonicalField(canonical, "ProcessId",
                item.ProcessId.ToString(CultureInfo.InvariantCulture));
            AppendCanonicalField(canonical, "ProcessPath", item.ProcessPath);
            AppendCanonicalField(canonical, "AccessMask", NormalizeAccessMask(item.AccessMask));
            AppendCanonicalField(canonical, "AccessList", NormalizeAccessList(item.RawAccessList));
            AppendCanonicalField(canonical, "Keywords", NormalizeUInt64Evidence(rawKeywords));
            AppendCanonicalField(canonical, "Status", NormalizeUInt32Evidence(rawStatus));

            byte[] bytes = Encoding.UTF8.GetBytes(canonical.ToString());
            using (SHA256 hash = SHA256.Create())
            {
                byte[] digest = hash.ComputeHash(bytes);
                byte[] guidBytes = new byte[16];
                // The first 16 bytes of the SHA-256 digest become the Guid bytes as they are.
                Array.Copy(digest, guidBytes, guidBytes.Length);
                return new Guid(guidBytes);
            }
        }

        private static void AppendCanonicalField(StringBuilder output, string name, string value)
        {
            string text = value == null ? string.Empty : value;
            output.Append(name)
                .Append('=')
                .Append(text.Length.ToString(CultureInfo.InvariantCulture))
                .Append(':')
                .Append(text)
                .Append('\n');
        }

        private static string NormalizeIdentifier(string value)
        {
            return (value ?? string.Empty).Trim().ToUpperInvariant();
        }

        private static string NormalizeAccessMask(string value)
        {
            uint parsedValue;
            // Equal masks written differently, such as "0x1" and "0X00000001", both normalise to
            // "0X00000001".
            return TryParseHexUInt32(value, out parsedValue)
                ? "0X" + parsedValue.ToString("X8", CultureInfo.InvariantCulture)
                : NormalizeIdentifier(value);
        }

        private static string NormalizeUInt64Evidence(string value)
        {
            ulong parsedValue;
            // Hex and decimal spellings of the same number hash alike. The UInt64 and RawText tags
            // keep parsed values apart from unparsed text.
            return TryParseUnsigned(value, out parsedValue)
                ? "UInt64:" + parsedValue.ToString(CultureInfo.InvariantCulture)
                : "RawText:" + (value ?? string.Empty).Trim();
        }

        private static string NormalizeUInt32Evidence(string value)
        {
            ulong parsedValue;
            // Values above uint.MaxValue are treated as raw text rather than as a number.
            return TryParseUnsigned(value, out parsedValue) && parsedValue <= uint.MaxValue
                ? "UInt32:" + parsedValue.ToString(CultureInfo.InvariantCulture)
                : "RawText:" + (value ?? string.Empty).Trim();
        }

        private static string NormalizeAccessList(string value)
        {
            // Splitting on whitespace, commas and semicolons, then sorting ordinally, makes the
            // result ignore order and separators. For example, "B A" and "A;B" both give "A,B".
            string[] tokens = (value ?? string.Empty).Split(
                new[] { ' ', '\t', '\r', '\n', ',', ';' },
                StringSplitOptions.RemoveEmptyEntries);
            Array.Sort(tokens, StringComparer.Ordinal);
            return string.Join(",", tokens);
        }

        private static void AppendDiagnostic(UsbAuditEvent item, string diagnostic)
        {
            if (string.IsNullOrWhiteSpace(diagnostic))
            {
                return;
            }
            // Diagnostics accumulate, joined by " | ", so an earlier message is never lost.
            item.ParseDiagnostic = string.IsNullOrWhiteSpace(item.ParseDiagnostic)
                ? diagnostic
                : item.ParseDiagnostic + " | " + diagnostic;
        }
    }
}
