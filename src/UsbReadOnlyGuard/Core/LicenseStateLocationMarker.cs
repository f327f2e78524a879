/*
 * Defines the versioned marker document for a license state location migration, its strict JSON
 * serializer, and an exception that carries an error code for migration failures.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace UsbReadOnlyGuard
{
    [DataContract]
    internal sealed class LicenseStateLocationMarker
    {
        /// <summary>
        /// This is the schema version the code writes. All five members are required, and Order
        /// fixes their sequence in the JSON.
        /// </summary>
        internal const int CurrentSchemaVersion = 3;

        [DataMember(Order = 1, IsRequired = true)]
        public int SchemaVersion { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        public string Phase { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        public string SourceSha256 { get; set; }

        [DataMember(Order = 4, IsRequired = true)]
        public string DestinationSha256 { get; set; }

        [DataMember(Order = 5, IsRequired = true)]
        public string GenerationId { get; set; }
    }

    internal sealed class JsonLicenseStateLocationMarkerSerializer
        : IStateDocumentSerializer<LicenseStateLocationMarker>
    {
        public void Write(Stream stream, LicenseStateLocationMarker marker)
        {
            StrictDataContractJson.Write(stream, marker);
        }

        /// <summary>
        /// Reads through StrictDataContractJson and supplies the message used when the marker is
        /// missing.
        /// </summary>
        public LicenseStateLocationMarker Read(Stream stream)
        {
            return StrictDataContractJson.Read<LicenseStateLocationMarker>(
                stream,
                "License location migration marker is missing.");
        }
    }

    [Serializable]
    internal sealed class LicenseStateLocationMigrationException : IOException
    {
        /// <summary>
        /// The code becomes a prefix of the message, so code E1 and message Disk full give E1: Disk
        /// full. A blank code still throws ArgumentException after the base constructor has run.
        /// </summary>
        internal LicenseStateLocationMigrationException(
            string errorCode,
            string message,
            Exception innerException)
            : base(errorCode + ": " + message, innerException)
        {
            if (string.IsNullOrWhiteSpace(errorCode))
                throw new ArgumentException(
                    "A license migration error code is required.",
                    "errorCode");
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Restores ErrorCode from the same ErrorCode entry that GetObjectData writes. The two keys
        /// must match for a serialized exception to keep its code.
        /// </summary>
        private LicenseStateLocationMigrationException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
            ErrorCode = info.GetString("ErrorCode");
        }

        internal string ErrorCode { get; private set; }

        public override void GetObjectData(
            SerializationInfo info,
            StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ErrorCode", ErrorCode);
        }
    }
}
