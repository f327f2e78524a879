/*
 * Guards the paths used when license state moves between a source and a destination directory. The
 * constructor records a stable identity for each directory; later checks resolve it again and
 * throw if it differs, so a swapped directory is detected. With secureDirectory false, only kind
 * checks and the direct-child rule run. With it true, VerifyDirectory also rejects reparse points
 * along the existing ancestor chain and validates the directory ACL, and file checks validate the
 * file ACL. RegularFileExists and VerifyFile build on VerifyDirectory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;

namespace UsbReadOnlyGuard
{
    internal sealed class LicenseMigrationPathSecurity
    {
        private readonly bool secureDirectory;
        private readonly IStatePathInspector pathInspector;
        private readonly IStateSecurityProvider securityProvider;
        private readonly IStateDirectoryIdentityResolver identityResolver;
        /// <summary>
        /// Maps each full directory path, case-insensitively, to the identity captured at
        /// construction. Only directories present here can pass VerifyIdentity.
        /// </summary>
        private readonly Dictionary<string, string> identities;

        internal LicenseMigrationPathSecurity(
            string sourceDirectory,
            string destinationDirectory,
            bool secureDirectory,
            IStatePathInspector pathInspector,
            IStateSecurityProvider securityProvider,
            IStateDirectoryIdentityResolver identityResolver)
        {
            if (pathInspector == null)
                throw new ArgumentNullException("pathInspector");
            if (securityProvider == null)
                throw new ArgumentNullException("securityProvider");
            if (identityResolver == null)
                throw new ArgumentNullException("identityResolver");

            this.secureDirectory = secureDirectory;
            this.pathInspector = pathInspector;
            this.securityProvider = securityProvider;
            this.identityResolver = identityResolver;
            identities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Identities are captured at construction even when secureDirectory is false. If
            // source and destination have the same full path, that path is resolved only once.
            CaptureIdentity(sourceDirectory);
            CaptureIdentity(destinationDirectory);
        }

        /// <summary>
        /// Returns false when the file is absent and true for an existing regular file; everything
        /// else throws. The directory identity is checked again after the file is observed.
        /// </summary>
        internal bool RegularFileExists(string directory, string path)
        {
            VerifyDirectory(directory, false);
            // The path's parent must be exactly the directory. For C:\Data, C:\Data\license.dat
            // passes, while C:\Data\sub\license.dat throws.
            RequireDirectChild(directory, path);

            FileAttributes attributes;
            if (!pathInspector.TryGetAttributes(path, out attributes))
            {
                VerifyIdentity(directory);
                return false;
            }

            VerifyRegularFileAttributes(attributes);
            VerifyFileAcl(path);
            VerifyIdentity(directory);
            return true;
        }

        /// <summary>
        /// With mustExist true a missing file throws FileNotFoundException; with false an existing
        /// one throws IOException. The full RegularFileExists checks run first in both cases.
        /// </summary>
        internal void VerifyFile(string directory, string path, bool mustExist)
        {
            bool exists = RegularFileExists(directory, path);
            if (mustExist && !exists)
                throw new FileNotFoundException("Expected license state is missing.");
            if (!mustExist && exists)
                throw new IOException("A license migration path already exists.");
        }

        internal void VerifyDirectory(string directory, bool mustExist)
        {
            string fullDirectory = Path.GetFullPath(directory);
            if (secureDirectory)
            {
                // Ancestors are scanned and the identity is checked before the directory's own
                // attributes and ACL are read, and the identity is checked again after them.
                RejectExistingReparseComponents(fullDirectory);
                VerifyIdentity(fullDirectory);
            }

            FileAttributes attributes;
            if (!pathInspector.TryGetAttributes(fullDirectory, out attributes))
            {
                if (mustExist)
                    throw new DirectoryNotFoundException(
                        "License state directory is missing.");
                if (secureDirectory)
                    VerifyIdentity(fullDirectory);
                return;
            }
            if ((attributes & FileAttributes.Directory) == 0)
                throw new IOException("License state root is not a directory.");
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new SecurityException(
                    "License state root cannot be a reparse point.");

            if (secureDirectory)
            {
                SecureStateDirectory.ValidateRequiredSecurity(
                    securityProvider.GetDirectorySecurity(fullDirectory));
                VerifyIdentity(fullDirectory);
            }
        }

        /// <summary>
        /// Does nothing unless secureDirectory is true; otherwise writes the full required file
        /// security without reading the current security.
        /// </summary>
        internal void ApplyRequiredFileSecurity(string path)
        {
            if (!secureDirectory)
                return;
            securityProvider.SetFileSecurity(
                path,
                SecureStateFile.CreateRequiredSecurity());
        }

        private void CaptureIdentity(string directory)
        {
            string fullDirectory = Path.GetFullPath(directory);
            if (identities.ContainsKey(fullDirectory))
                return;

            string identity = identityResolver.Resolve(fullDirectory);
            if (string.IsNullOrWhiteSpace(identity))
                throw new SecurityException(
                    "License state directory identity is invalid.");
            identities.Add(fullDirectory, identity);
        }

        private void VerifyIdentity(string directory)
        {
            if (!secureDirectory)
                return;

            // Keys come from Path.GetFullPath without trimming, so the directory must be passed in
            // the form it had at construction, including any trailing separator.
            string fullDirectory = Path.GetFullPath(directory);
            string expected;
            if (!identities.TryGetValue(fullDirectory, out expected))
                throw new SecurityException("License state root is not trusted.");

            string current = identityResolver.Resolve(fullDirectory);
            if (!string.Equals(current, expected, StringComparison.OrdinalIgnoreCase))
                throw new SecurityException(
                    "License state directory identity changed.");
        }

        /// <summary>
        /// Walks toward the root, for example C:\A\B, then C:\A, then C:\, and stops once no
        /// distinct parent is returned. Components that do not exist are skipped.
        /// </summary>
        private void RejectExistingReparseComponents(string directory)
        {
            string path = directory;
            while (!string.IsNullOrEmpty(path))
            {
                FileAttributes attributes;
                if (pathInspector.TryGetAttributes(path, out attributes))
                {
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        throw new SecurityException(
                            "License state path contains a reparse point.");
                    if ((attributes & FileAttributes.Directory) == 0)
                        throw new IOException(
                            "License state path contains a non-directory component.");
                }

                string parent = Path.GetDirectoryName(
                    path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (
                    string.IsNullOrEmpty(parent)
                    || string.Equals(parent, path, StringComparison.OrdinalIgnoreCase))
                    break;
                path = parent;
            }
        }

        private void VerifyFileAcl(string path)
        {
            if (!secureDirectory)
                return;

            FileSecurity security = securityProvider.GetFileSecurity(path);
            SecureStateFile.ValidateRequiredSecurity(security);
        }

        /// <summary>
        /// Both sides are made absolute and trimmed of trailing separators before a
        /// case-insensitive comparison. A path with no parent gives null and never matches.
        /// </summary>
        private static void RequireDirectChild(string directory, string path)
        {
            string expected = Path.GetFullPath(directory).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            string actual = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.Equals(
                    expected,
                    actual == null
                        ? null
                        : actual.TrimEnd(
                            Path.DirectorySeparatorChar,
                            Path.AltDirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
                throw new SecurityException(
                    "License state path escaped its trusted root.");
        }

        private static void VerifyRegularFileAttributes(FileAttributes attributes)
        {
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new SecurityException(
                    "License state path is not a regular file.");
        }
    }

    internal sealed class LicenseMigrationDirectoryIdentityResolver
        : IStateDirectoryIdentityResolver
    {
        public string Resolve(string canonicalDirectory)
        {
            return SecureAtomicStateFile<object>.GetStableDirectoryIdentity(
                canonicalDirectory);
        }
    }
}
