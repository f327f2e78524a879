/*
 * Defines the marker document that records which migration is active, together with its validator
 * and its JSON serializer. The marker is written and read through the strict JSON helper, and
 * GetError checks its fields.
 */
using System;
using System.Runtime.Serialization;

namespace UsbReadOnlyGuard
{
    [DataContract]
    internal sealed class RuntimeStateActiveMarker
    {
        internal const int CurrentSchemaVersion = 1;

        /// <summary>
        /// IsRequired makes deserialization fail when the member is absent from the JSON, and Order
        /// fixes the member order on write.
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        public int SchemaVersion { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        public string MigrationId { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        public DateTime ActivatedUtc { get; set; }
    }

    internal static class RuntimeStateActiveMarkerValidator
    {
        /// <summary>
        /// Only the id's length is checked here, not its characters; the timestamp must be of UTC
        /// kind and not the default DateTime.MinValue.
        /// </summary>
        internal static string GetError(RuntimeStateActiveMarker marker)
        {
            if (marker == null ||
                marker.SchemaVersion != RuntimeStateActiveMarker.CurrentSchemaVersion ||
                marker.MigrationId == null ||
                marker.MigrationId.Length != 64 ||
                marker.ActivatedUtc.Kind != DateTimeKind.Utc ||
                marker.ActivatedUtc == DateTime.MinValue)
            {
                return "运行状态启用标记无效。";
            }
            return null;
        }
    }

    internal sealed class RuntimeStateActiveMarkerSerializer :
        IStateDocumentSerializer<RuntimeStateActiveMarker>
    {
        public void Write(System.IO.Stream stream, RuntimeStateActiveMarker value)
        {
            StrictDataContractJson.Write(stream, value);
        }

        public RuntimeStateActiveMarker Read(System.IO.Stream stream)
        {
            return StrictDataContractJson.Read<RuntimeStateActiveMarker>(
                stream,
                "运行状态启用标记缺失。");
        }
    }
}
