/*
 * Wraps a protection intent store failure in an IOException that also carries a required error
 * code. The code is prefixed to the message with a full-width colon. The code survives binary
 * serialization through the ErrorCode entry that GetObjectData writes and the private constructor
 * reads back.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;

namespace UsbReadOnlyGuard
{
    [Serializable]
    public sealed class ProtectionIntentStoreException : IOException
    {
        public ProtectionIntentStoreException(
            string errorCode,
            string message,
            Exception innerException)
            : base(errorCode + "：" + message, innerException)
        {
            // The base message has already been built from the blank code by this point, but the
            // throw keeps any such instance from reaching a caller.
            if (string.IsNullOrWhiteSpace(errorCode))
            {
                throw new ArgumentException(
                    "Protection intent error code is required.",
                    "errorCode");
            }

            ErrorCode = errorCode;
        }

        private ProtectionIntentStoreException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
            ErrorCode = info.GetString("ErrorCode");
        }

        public string ErrorCode { get; private set; }

        public override void GetObjectData(
            SerializationInfo info,
            StreamingContext context)
        {
            base.GetObjectData(info, context);
            // This key must match the one read back by the deserialization constructor, or
            // ErrorCode comes back missing.
            info.AddValue("ErrorCode", ErrorCode);
        }
    }
}
