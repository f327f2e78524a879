/*
 * Checks a release manifest field by field and throws InvalidDataException at the first rule it
 * breaks. When every rule passes, it returns the same object. The download-address rule and the
 * numeric version comparison are also exposed as separate methods.
 */
using System;
using System.IO;

namespace UsbReadOnlyGuard
{
    internal static class ApplicationReleaseManifestValidator
    {
        internal const int SupportedSchemaVersion = 1;
        internal const string ProductId = "usb";
        internal const string OfficialHost = "updates.example";
        internal static ApplicationReleaseManifest Validate(ApplicationReleaseManifest manifest)
        {
            if (manifest == null)
            {
                throw new InvalidDataException("更新清单为空。");
            }

            if (manifest.SchemaVersion != SupportedSchemaVersion)
            {
                throw new InvalidDataException("更新清单版本不受支持。");
            }

            if (!string.Equals(manifest.ProductId, ProductId, StringComparison.Ordinal))
            {
                throw new InvalidDataException("更新清单不属于本产品。");
            }

            Version fileVersion;
            if (!Version.TryParse(manifest.FileVersion, out fileVersion) ||
                fileVersion.ToString() != manifest.FileVersion ||
                fileVersion.Revision < 0)
            {
                throw new InvalidDataException("更新清单中的文件版本无效。");
            }

            if (string.IsNullOrWhiteSpace(manifest.DisplayVersion) ||
                manifest.DisplayVersion.Length > 64)
            {
                throw new InvalidDataException("更新清单中的显示版本无效。");
            }

            DateTimeOffset published;
            // A time string with no explicit offset is given the machine's local offset, so it
            // passes only where local time is UTC.
            if (!DateTimeOffset.TryParse(manifest.PublishedUtc, out published) ||
                published.Offset != TimeSpan.Zero)
            {
                throw new InvalidDataException("更新清单中的发布时间必须是 UTC 时间。");
            }

            RequireOfficialDownloadUri(manifest.DownloadUrl);
            if (!IsLowerSha256(manifest.Sha256))
            {
                throw new InvalidDataException("更新清单中的 SHA-256 无效。");
            }

            // The upper limit is 256 MiB, which is 268,435,456 bytes.
            if (manifest.SizeBytes <= 0 || manifest.SizeBytes > 256L * 1024 * 1024)
            {
                throw new InvalidDataException("更新文件大小超出允许范围。");
            }

            // Requires between 1 and 20 notes, each non-blank and at most 300 characters.
            if (manifest.ReleaseNotes == null ||
                manifest.ReleaseNotes.Count == 0 ||
                manifest.ReleaseNotes.Count > 20 ||
                System.Linq.Enumerable.Any(manifest.ReleaseNotes, note =>
                    string.IsNullOrWhiteSpace(note) ||
                    note.Length > 300))
            {
                throw new InvalidDataException("更新说明为空或超出允许范围。");
            }

            return manifest;
        }

        internal static bool IsNewer(string availableFileVersion, string installedFileVersion)
        {
            Version available;
            Version installed;
            if (!Version.TryParse(availableFileVersion, out available) ||
                !Version.TryParse(installedFileVersion, out installed))
            {
                throw new ArgumentException("必须提供有效的文件版本号。");
            }

            return available > installed;
        }

        internal static Uri RequireOfficialDownloadUri(string value)
        {
            Uri uri;
            // The host and the .exe suffix compare case-insensitively, but the /usb/downloads/
            // prefix is case-sensitive. The port must be the scheme default, which is 443 for
            // https. Embedded credentials or a fragment cause rejection.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(uri.Host, OfficialHost, StringComparison.OrdinalIgnoreCase) ||
                !uri.IsDefaultPort ||
                !uri.AbsolutePath.StartsWith("/usb/downloads/", StringComparison.Ordinal) ||
                !uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrEmpty(uri.UserInfo) ||
                !string.IsNullOrEmpty(uri.Fragment))
            {
                throw new InvalidDataException("更新下载地址不是受信任的官方 HTTPS 地址。");
            }

            return uri;
        }

        private static bool IsLowerSha256(string value)
        {
            if (value == null || value.Length != 64)
            {
                return false;
            }

            // Only 0-9 and a-f are accepted, so an uppercase digest of the correct length is
            // rejected.
            foreach (char character in value)
            {
                bool digit = character >= '0' && character <= '9';
                bool hex = character >= 'a' && character <= 'f';
                if (!digit && !hex)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
