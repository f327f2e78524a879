/*
 * Checks a ServiceInstallState and returns the first failing rule as a message, or null when the
 * record is valid. Rules run in a fixed order: schema version, identifier, service name, digest,
 * product version and timestamp. The executable path comes last and must sit directly in a fixed
 * folder under Program Files. Entry points differ in which names are required (current or retired
 * legacy) and in whether existing path components are inspected on disk. That disk inspection
 * throws SecurityException instead of returning a message.
 */
using System;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;


namespace UsbReadOnlyGuard
{
    internal static class ServiceInstallStateValidator
    {
        private static readonly string RequiredServiceName = UsbProtectionWindowsService.CanonicalServiceName;
        private const string RequiredExecutableName = "数据取证USB只读保护器.exe";
        private const string RequiredInstallDirectoryName = "TALRANO_TalveDex_USBRO_";
        /// <summary>
        /// The retired directory name is paired with the legacy service and executable names only
        /// in GetRetiredLegacyStructuralError.
        /// </summary>
        private const string RetiredLegacyInstallDirectoryName = "UsbReadOnlyGuard";
        private const int MaximumProductVersionLength = 128;

        /// <summary>
        /// Full check with a real file-system inspector: current names plus on-disk reparse and
        /// file-type checks.
        /// </summary>
        internal static string GetError(ServiceInstallState state)
        {
            return GetError(state, new FileSystemStatePathInspector());
        }

        internal static string GetError(ServiceInstallState state, IStatePathInspector pathInspector)
        {
            return GetError(state, pathInspector, true);
        }

        /// <summary>
        /// The null inspector is acceptable because validateFileSystem is false, so
        /// RejectExistingReparseComponents is never reached.
        /// </summary>
        internal static string GetStructuralError(ServiceInstallState state)
        {
            return GetError(state, null, false, RequiredServiceName, RequiredExecutableName,
                RequiredInstallDirectoryName);
        }

        internal static string GetRetiredLegacyStructuralError(ServiceInstallState state)
        {
            return GetError(state, null, false,
                ProductIdentity.LegacyService.ServiceName,
                ProductIdentity.LegacyService.ExecutableName,
                RetiredLegacyInstallDirectoryName);
        }

        private static string GetError(ServiceInstallState state,
            IStatePathInspector pathInspector, bool validateFileSystem)
        {
            return GetError(state, pathInspector, validateFileSystem,
                RequiredServiceName, RequiredExecutableName,
                RequiredInstallDirectoryName);
        }

        private static string GetError(ServiceInstallState state,
            IStatePathInspector pathInspector, bool validateFileSystem,
            string requiredServiceName, string requiredExecutableName,
            string requiredInstallDirectoryName)
        {
            if (state == null)
                return "Service installation state is required.";
            if (state.SchemaVersion != ServiceInstallState.CurrentSchemaVersion)
                return "Service installation state schema version is invalid.";
            Guid installationId;
            // The identifier must be a non-empty, non-zero GUID in lowercase hyphenated D form.
            // The round trip through ToString("D") rejects uppercase:
            // 0A1B2C3D-4E5F-4A6B-8C7D-9E0F1A2B3C4D parses but prints in lowercase, so it fails.
            if (string.IsNullOrEmpty(state.InstallationId) ||
                !Guid.TryParseExact(state.InstallationId, "D", out installationId) ||
                installationId == Guid.Empty ||
                !string.Equals(state.InstallationId, installationId.ToString("D"),
                    StringComparison.Ordinal))
                return "Service installation identifier is invalid.";
            if (!string.Equals(state.ServiceName, requiredServiceName,
                    StringComparison.Ordinal))
                return "Service installation name is invalid.";
            if (!IsLowerSha256(state.InstalledSha256))
                return "Service installation digest is invalid.";
            if (!IsCanonicalProductVersion(state.ProductVersion))
                return "Service installation product version is invalid.";
            // A default DateTime with zero ticks fails, as does any Local or Unspecified value,
            // even with a sensible clock time.
            if (state.InstalledUtc.Ticks <= 0 ||
                state.InstalledUtc.Kind != DateTimeKind.Utc)
                return "Service installation timestamp must be UTC.";
            if (!IsCanonicalInstalledExecutablePath(state.InstalledExecutablePath,
                    pathInspector, validateFileSystem, requiredExecutableName,
                    requiredInstallDirectoryName))
                return "Service installation executable path is invalid.";
            return null;
        }

        /// <summary>
        /// Accepts exactly 64 characters of 0-9 and a-f, the lowercase hex text of a 32-byte
        /// digest. Uppercase hex fails at its first letter.
        /// </summary>
        private static bool IsLowerSha256(string value)
        {
            if (value == null || value.Length != 64) return false;
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                bool digit = character >= '0' && character <= '9';
                bool lowerHex = character >= 'a' && character <= 'f';
                if (!digit && !lowerHex) return false;
            }
            return true;
        }

        /// <summary>
        /// The text must be reproduced exactly by Version.ToString. Example: "1.2.3" passes, but
        /// "1.02.3" parses to 1.2.3 and fails the round trip. A single number like "1" does not
        /// parse at all.
        /// </summary>
        private static bool IsCanonicalProductVersion(string value)
        {
            Version parsed;
            if (string.IsNullOrWhiteSpace(value) ||
                value.Length > MaximumProductVersionLength ||
                !string.Equals(value, value.Trim(), StringComparison.Ordinal))
                return false;
            return Version.TryParse(value, out parsed) &&
                string.Equals(value, parsed.ToString(), StringComparison.Ordinal);
        }

        /// <summary>
        /// The path must be rooted, free of surrounding whitespace and already normalized. Its leaf
        /// must be the required or an accepted current executable name, and its parent must be
        /// Program Files plus the required folder.
        /// </summary>
        private static bool IsCanonicalInstalledExecutablePath(string value,
            IStatePathInspector pathInspector, bool validateFileSystem,
            string requiredExecutableName, string requiredInstallDirectoryName)
        {
            if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value) ||
                !string.Equals(value, value.Trim(), StringComparison.Ordinal))
                return false;
            string full;
            string expectedDirectory;
            try
            {
                // GetFullPath or the folder lookup can throw on malformed input. Any such failure
                // other than out-of-memory or stack overflow makes the path invalid instead of
                // propagating.
                full = Path.GetFullPath(value);
                string programFiles = Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFiles);
                if (string.IsNullOrWhiteSpace(programFiles)) return false;
                expectedDirectory = Path.GetFullPath(Path.Combine(programFiles,
                    requiredInstallDirectoryName)).TrimEnd(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch (Exception exception)
            {
                if (exception is OutOfMemoryException ||
                    exception is StackOverflowException)
                    throw;
                return false;
            }
            // Rejects any path that normalization would change, such as C:\A\..\A\x.exe;
            // differences in letter case alone are tolerated.
            if (!string.Equals(value, full, StringComparison.OrdinalIgnoreCase))
                return false;
            string directory = Path.GetDirectoryName(full);
            string leaf = Path.GetFileName(full);
            // The extra accepted names are honored only against the current install directory, so
            // a legacy-shaped check still demands the legacy executable name.
            bool newLeafAcceptedDuringStagedRename =
                requiredInstallDirectoryName == RequiredInstallDirectoryName &&
                ProductIdentity.IsAcceptedCurrentServiceExecutableName(leaf);
            if ((!string.Equals(leaf, requiredExecutableName, StringComparison.OrdinalIgnoreCase) &&
                 !newLeafAcceptedDuringStagedRename) ||
                !SecureAtomicStateFile<ServiceInstallState>.IsCanonicalWindowsLeafName(leaf) ||
                !string.Equals(directory, expectedDirectory, StringComparison.OrdinalIgnoreCase))
                return false;
            string volumeRoot = Path.GetPathRoot(full);
            int prefixLength = volumeRoot == null ? 0 : volumeRoot.Length;
            // A colon after the volume prefix would name an NTFS alternate data stream. Example:
            // for C:\Dir\x.exe:s the root C:\ has length 3, and the colon found later rejects the
            // path.
            if (full.IndexOf(':', prefixLength) >= 0)
                return false;
            // Only the full check touches the disk, and its failures are thrown rather than
            // returned.
            if (validateFileSystem) RejectExistingReparseComponents(full, pathInspector);
            return true;
        }

        /// <summary>
        /// Walks from the executable path up to the volume root. Each component that exists must
        /// not be a reparse point, the leaf must not be a directory, and every ancestor must be a
        /// directory. Components that do not exist are skipped, so a path not yet created passes.
        /// </summary>
        private static void RejectExistingReparseComponents(string path,
            IStatePathInspector pathInspector)
        {
            string current = path;
            while (!string.IsNullOrEmpty(current))
            {
                FileAttributes attributes;
                if (TryGetAttributesSafely(pathInspector, current, out attributes))
                {
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        throw new SecurityException(
                            "Service installation path contains a reparse point.");
                    bool isLeaf = string.Equals(current, path,
                        StringComparison.OrdinalIgnoreCase);
                    if (isLeaf && (attributes & FileAttributes.Directory) != 0)
                        throw new SecurityException(
                            "Service installation executable path is not a file.");
                    if (!isLeaf && (attributes & FileAttributes.Directory) == 0)
                        throw new SecurityException(
                            "Service installation path contains a non-directory component.");
                }
                // Trailing separators are trimmed so GetDirectoryName moves up exactly one level.
                // The loop stops once no parent remains or the parent repeats the current path.
                string parent = Path.GetDirectoryName(current.TrimEnd(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (string.IsNullOrEmpty(parent) || string.Equals(parent, current,
                    StringComparison.OrdinalIgnoreCase))
                    break;
                current = parent;
            }
        }

        /// <summary>
        /// A missing file or directory counts as absent. Any other inspector failure, except fatal
        /// runtime exceptions, becomes a SecurityException, so an unreadable component fails
        /// validation instead of being skipped.
        /// </summary>
        private static bool TryGetAttributesSafely(IStatePathInspector pathInspector,
            string path, out FileAttributes attributes)
        {
            try
            {
                return pathInspector.TryGetAttributes(path, out attributes);
            }
            catch (FileNotFoundException)
            {
                attributes = 0;
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                attributes = 0;
                return false;
            }
            catch (Exception exception)
            {
                if (exception is OutOfMemoryException ||
                    exception is StackOverflowException ||
                    exception is ThreadAbortException)
                    throw;
                throw new SecurityException(
                    "Service installation executable path validation failed.");
            }
        }
    }
}
