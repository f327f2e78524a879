/*
 * Exception that carries a failed Event Log operation's name, its Win32 error and a validation
 * kind. Because it derives from IOException, catch blocks for IOException also catch it. The
 * message formats the error number with the invariant culture, so it reads the same in every
 * locale. For binary serialization, GetObjectData adds the three values under fixed keys, with
 * Kind as its integer value, and the private constructor reads them back under the same keys.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace UsbReadOnlyGuard
{
    // A failed wevtapi call; Kind tells the subscription whether the bookmark's events are gone (Missing).
    [Serializable]
    internal sealed class WindowsEventLogOperationException : IOException
    {
        internal WindowsEventLogOperationException(SecurityEventBookmarkValidationKind kind, string operation, int error)
            : base("Windows Event Log " + operation + " failed with Win32 error " + error.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".")
        {
            Kind = kind;
            // A null operation name is stored as an empty string.
            Operation = operation ?? string.Empty;
            NativeError = error;
        }

        private WindowsEventLogOperationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            Kind = (SecurityEventBookmarkValidationKind)info.GetInt32("Kind");
            Operation = info.GetString("Operation");
            NativeError = info.GetInt32("NativeError");
        }

        internal SecurityEventBookmarkValidationKind Kind { get; private set; }
        internal string Operation { get; private set; }
        internal int NativeError { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Kind", (int)Kind);
            info.AddValue("Operation", Operation);
            info.AddValue("NativeError", NativeError);
        }
    }
}
