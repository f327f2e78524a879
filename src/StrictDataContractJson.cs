/*
 * Serializes and deserializes state documents as DataContract JSON. Reading is strict: the stream
 * must hold exactly one document of the requested type and nothing after it.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Xml;

namespace UsbReadOnlyGuard
{
    internal static class StrictDataContractJson
    {
        internal static void Write<T>(Stream stream, T value)
        {
            DataContractJsonSerializer serializer =
                new DataContractJsonSerializer(typeof(T));
            serializer.WriteObject(stream, value);
        }

        internal static T Read<T>(Stream stream, string missingDocumentMessage)
            where T : class
        {
            try
            {
                // Maximum quotas lift the reader's size limits.
                using (XmlDictionaryReader reader = JsonReaderWriterFactory
                    .CreateJsonReader(stream, XmlDictionaryReaderQuotas.Max))
                {
                    DataContractJsonSerializer serializer =
                        new DataContractJsonSerializer(typeof(T));
                    // A verifyObjectName of true requires the expected root element; the as-cast
                    // gives null for a JSON null or for a result of another type.
                    T value = serializer.ReadObject(reader, true) as T;
                    if (value == null)
                    {
                        throw new SerializationException(missingDocumentMessage);
                    }
                    // After one complete object, any further token means extra content, such as a
                    // second object appended to the first.
                    if (reader.Read())
                    {
                        throw new SerializationException(
                            "State document contains trailing data.");
                    }
                    return value;
                }
            }
            catch (IOException)
            {
                throw;
            }
            catch (SecurityException)
            {
                throw;
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // I/O, security and access errors propagate unchanged, as do these fatal
                // exceptions; every other failure becomes one generic malformed-document
                // SerializationException.
                if (exception is OutOfMemoryException ||
                    exception is StackOverflowException ||
                    exception is System.Threading.ThreadAbortException)
                {
                    throw;
                }
                throw new SerializationException("State document JSON is malformed.");
            }
        }
    }
}
