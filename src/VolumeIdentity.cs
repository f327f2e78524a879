using System;

namespace UsbReadOnlyGuard
{
    // The one accepted spelling of a volume identity: \\?\Volume{guid}\ with a lower-case GUID.
    // Canonicalizing a canonical value returns it unchanged.
    internal static class VolumeIdentity
    {
        private const string Prefix = @"\\?\Volume{";
        private const string Suffix = @"}\";

        internal static bool TryCanonicalize(string value, out string canonical)
        {
            canonical = null;
            if (value == null || value.Length != Prefix.Length + 36 + Suffix.Length
                || !value.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
                || !value.EndsWith(Suffix, StringComparison.Ordinal)
                || !string.Equals(value.Substring(0, 4), @"\\?\", StringComparison.Ordinal))
                return false;
            string guidText = value.Substring(Prefix.Length, 36);
            Guid guid;
            if (!Guid.TryParseExact(guidText, "D", out guid)) return false;
            canonical = @"\\?\Volume{" + guid.ToString("D") + Suffix;
            return true;
        }
    }
}
