/*
 * Converts service pipe requests and responses to and from DataContract JSON bytes. Requests are
 * written member by member, so an optional member appears only when its Has flag is set; responses
 * go through DataContractJsonSerializer. Both outputs are checked against
 * ServicePipeContract.MaximumMessageBytes. Reading checks the length, strict UTF-8 and the absence
 * of a byte order mark before parsing under fixed reader quotas, then rejects a null result or any
 * data after the root object.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Xml;

namespace UsbReadOnlyGuard
{
    // Strict UTF-8 DataContract JSON of the service pipe. Bad input only ever
    // raises InvalidDataException or SerializationException.
    internal static class ServiceProtocolJson
    {
        /// <summary>
        /// The first argument false means no byte order mark is written; the second argument true
        /// means invalid bytes throw instead of being replaced.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        internal static byte[] SerializeRequest(ServiceCommandRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(stream, StrictUtf8, false))
                {
                    // The JSON writer maps XML-shaped calls to JSON: a root element typed object
                    // becomes the enclosing braces, and each child's type attribute selects its
                    // JSON kind.
                    writer.WriteStartDocument();
                    writer.WriteStartElement("root");
                    writer.WriteAttributeString("type", "object");
                    // Numbers are formatted with the invariant culture, so the JSON text never
                    // contains a locale's digit or sign characters.
                    WriteNumber(writer, "ProtocolVersion", request.ProtocolVersion.ToString(CultureInfo.InvariantCulture));
                    WriteString(writer, "ProductVersion", request.ProductVersion);
                    WriteString(writer, "RequestId", request.RequestId);
                    // The command enum is sent as its integer value.
                    WriteNumber(writer, "Command", ((int)request.Command).ToString(CultureInfo.InvariantCulture));
                    // EmitDefaultValue=false would drop a fresh configuration version 0:
                    // every member the sender set is written.
                    if (request.HasTargetMode)
                        WriteNumber(writer, "TargetMode", ((int)request.TargetMode).ToString(CultureInfo.InvariantCulture));
                    if (request.HasDeviceKey)
                        WriteString(writer, "DeviceKey", request.DeviceKey);
                    if (request.HasExpectedConfigurationVersion)
                        WriteNumber(writer, "ExpectedConfigurationVersion", request.ExpectedConfigurationVersion.ToString(CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    writer.Flush();
                }
                // An empty or oversized result is rejected here instead of being returned for
                // sending.
                return RequirePayload(stream.ToArray());
            }
        }

        internal static ServiceCommandRequest DeserializeRequest(byte[] payload)
        {
            return Read<ServiceCommandRequest>(payload, "Service command request is missing.");
        }

        internal static byte[] SerializeResponse(ServiceCommandResponse response)
        {
            if (response == null) throw new ArgumentNullException("response");
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(stream, StrictUtf8, false))
                {
                    // The response uses its own data contract, so which members appear follows
                    // that type's attributes.
                    new DataContractJsonSerializer(typeof(ServiceCommandResponse)).WriteObject(writer, response);
                    writer.Flush();
                }
                return RequirePayload(stream.ToArray());
            }
        }

        internal static ServiceCommandResponse DeserializeResponse(byte[] payload)
        {
            return Read<ServiceCommandResponse>(payload, "Service command response is missing.");
        }

        /// <summary>
        /// Checks run in order: length, then UTF-8 and byte order mark, then JSON. Each failure
        /// surfaces as InvalidDataException or SerializationException.
        /// </summary>
        private static T Read<T>(byte[] payload, string missingMessage) where T : class
        {
            if (payload == null || payload.Length == 0 || payload.Length > ServicePipeContract.MaximumMessageBytes)
                throw new InvalidDataException("Service protocol payload length is invalid.");
            try
            {
                // The decoded text is used only for these checks; the parser below reads the
                // original bytes.
                string text = StrictUtf8.GetString(payload);
                // A leading U+FEFF, the UTF-8 bytes EF BB BF, is refused.
                if (text.Length != 0 && text[0] == '\uFEFF')
                    throw new InvalidDataException("Service protocol payload has a byte order mark.");
            }
            catch (ArgumentException)
            {
                // The strict encoding throws DecoderFallbackException, which is an
                // ArgumentException, on invalid bytes.
                throw new InvalidDataException("Service protocol payload is not valid UTF-8.");
            }
            try
            {
                // Quotas limit nesting to 32 levels and every string, array and read to the
                // message size limit.
                XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas
                {
                    MaxDepth = 32,
                    MaxStringContentLength = ServicePipeContract.MaximumMessageBytes,
                    MaxArrayLength = ServicePipeContract.MaximumMessageBytes,
                    MaxBytesPerRead = ServicePipeContract.MaximumMessageBytes,
                    MaxNameTableCharCount = 16384
                };
                using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(
                    payload, 0, payload.Length, StrictUtf8, quotas, null))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                    // The as cast gives null for a JSON null root or a different type; either case
                    // raises SerializationException with the caller's message.
                    T value = serializer.ReadObject(reader, true) as T;
                    if (value == null) throw new SerializationException(missingMessage);
                    // After the root object the reader must be at the end of input; if Read finds
                    // another node, the payload is refused.
                    if (reader.Read()) throw new SerializationException("Service protocol payload has trailing data.");
                    return value;
                }
            }
            catch (SerializationException)
            {
                // SerializationException passes through without being wrapped.
                throw;
            }
            catch (Exception exception)
            {
                // Fatal runtime exceptions are rethrown. Any other failure, such as an
                // XmlException from malformed JSON or a quota breach, becomes
                // SerializationException.
                if (exception is OutOfMemoryException ||
                    exception is StackOverflowException ||
                    exception is ThreadAbortException)
                {
                    throw;
                }
                throw new SerializationException("Service protocol JSON is malformed.", exception);
            }
        }

        private static byte[] RequirePayload(byte[] payload)
        {
            if (payload.Length == 0 || payload.Length > ServicePipeContract.MaximumMessageBytes)
            {
                // The rejected bytes are zeroed before the exception is thrown.
                Array.Clear(payload, 0, payload.Length);
                throw new InvalidDataException("Service protocol payload length is invalid.");
            }
            return payload;
        }

        /// <summary>
        /// Writes the value as raw number text, so callers pass it already formatted with the
        /// invariant culture.
        /// </summary>
        private static void WriteNumber(XmlDictionaryWriter writer, string name, string value)
        {
            writer.WriteStartElement(name);
            writer.WriteAttributeString("type", "number");
            writer.WriteString(value);
            writer.WriteEndElement();
        }

        private static void WriteString(XmlDictionaryWriter writer, string name, string value)
        {
            writer.WriteStartElement(name);
            // A null string is written as JSON null, not as an empty string.
            if (value == null)
            {
                writer.WriteAttributeString("type", "null");
            }
            else
            {
                writer.WriteAttributeString("type", "string");
                writer.WriteString(value);
            }
            writer.WriteEndElement();
        }
    }
}
