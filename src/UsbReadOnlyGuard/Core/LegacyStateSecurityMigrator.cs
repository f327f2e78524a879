/*
 * Brings existing state directories and files up to the security the secure state classes require,
 * but only takes over items whose owner and rules match a narrow legacy pattern.
 * MigrateKnownStatePaths canonicalizes the directory and validates every file name, then migrates
 * the directory, and migrates each file only if the directory exists. Each item is rejected if it
 * is the wrong kind or a reparse point, and left alone if it already passes validation. Otherwise
 * its owner and its exact Administrators-plus-SYSTEM rule set are checked before its security is
 * replaced and validated again. Non-critical provider failures surface as SecurityException.
 */
using System;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;

namespace UsbReadOnlyGuard
{
    internal sealed class LegacyStateSecurityMigrator
    {
        private readonly IStatePathInspector pathInspector;
        private readonly IStateSecurityProvider securityProvider;
        private readonly IAdministrativeIdentity identity;

        internal LegacyStateSecurityMigrator(
            IStatePathInspector pathInspector,
            IStateSecurityProvider securityProvider,
            IAdministrativeIdentity identity)
        {
            if (pathInspector == null)
                throw new ArgumentNullException("pathInspector");
            if (securityProvider == null)
                throw new ArgumentNullException("securityProvider");
            if (identity == null)
                throw new ArgumentNullException("identity");

            this.pathInspector = pathInspector;
            this.securityProvider = securityProvider;
            this.identity = identity;
        }

        /// <summary>
        /// The same FileSystemStatePathInspector instance serves as both the attribute inspector
        /// and the security provider.
        /// </summary>
        internal static LegacyStateSecurityMigrator CreateProduction()
        {
            FileSystemStatePathInspector fileSystem = new FileSystemStatePathInspector();
            return new LegacyStateSecurityMigrator(
                fileSystem,
                fileSystem,
                new WindowsAdministrativeIdentity());
        }

        /// <summary>
        /// Every name is checked and every path is built before anything is changed, so one bad
        /// name throws with nothing migrated. An absent directory ends the call quietly, and its
        /// files are never visited.
        /// </summary>
        internal void MigrateKnownStatePaths(string directory, string[] knownFileNames)
        {
            if (directory == null)
                throw new ArgumentNullException("directory");
            if (knownFileNames == null)
                throw new ArgumentNullException("knownFileNames");

            // Throws ArgumentException for blank, UNC or device paths. The result has no trailing
            // separator, so C:\State\ plus a.json combines to C:\State\a.json.
            string canonicalDirectory = CanonicalizeDirectory(directory);
            string[] paths = new string[knownFileNames.Length];
            for (int index = 0; index < knownFileNames.Length; index++)
            {
                string fileName = knownFileNames[index];
                // A name that fails the leaf-name check aborts the whole call with
                // ArgumentException, before any security is read or written.
                if (!SecureAtomicStateFile<object>.IsCanonicalWindowsLeafName(fileName))
                    throw new ArgumentException(
                        "Known state file name is invalid.",
                        "knownFileNames");
                paths[index] = Path.Combine(canonicalDirectory, fileName);
            }

            if (!MigrateDirectory(canonicalDirectory))
                return;
            foreach (string path in paths)
                MigrateFile(path);
        }

        /// <summary>
        /// Returns false only when the path is absent. True means the directory now meets the
        /// required security, either already or after replacement, and any other outcome throws.
        /// </summary>
        internal bool MigrateDirectory(string path)
        {
            FileAttributes attributes;
            if (!TryObserve(path, out attributes))
                return false;
            if ((attributes & FileAttributes.Directory) == 0)
                throw new IOException("State directory path is not a directory.");
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new SecurityException(
                    "State directory cannot be a reparse point.");

            DirectorySecurity security = GetDirectorySecurity(path);
            try
            {
                // ValidateRequiredSecurity signals non-compliance with SecurityException. Catching
                // only that type turns non-compliance into the migration path, while other
                // exceptions still propagate.
                SecureStateDirectory.ValidateRequiredSecurity(security);
                return true;
            }
            catch (SecurityException)
            {
            }

            // Owner and rules are checked against the security read before any write, so an item
            // outside the legacy pattern is rejected unchanged.
            RequireTrustedOwner(security);
            RequireTrustedRules(security, true);
            // The whole security descriptor is replaced with a freshly created required one rather
            // than edited in place.
            SetDirectorySecurity(path, SecureStateDirectory.CreateRequiredSecurity());
            // Reading the security again after the write confirms that what was stored, not just
            // the object that was sent, passes validation.
            SecureStateDirectory.ValidateRequiredSecurity(GetDirectorySecurity(path));
            return true;
        }

        /// <summary>
        /// Mirrors MigrateDirectory for files: a directory at the path is an IOException, and the
        /// rule check expects no inheritance flags.
        /// </summary>
        internal bool MigrateFile(string path)
        {
            FileAttributes attributes;
            if (!TryObserve(path, out attributes))
                return false;
            if ((attributes & FileAttributes.Directory) != 0)
                throw new IOException("State file path is a directory.");
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new SecurityException("State file cannot be a reparse point.");

            FileSecurity security = GetFileSecurity(path);
            try
            {
                SecureStateFile.ValidateRequiredSecurity(security);
                return true;
            }
            catch (SecurityException)
            {
            }

            RequireTrustedOwner(security);
            RequireTrustedRules(security, false);
            SetFileSecurity(path, SecureStateFile.CreateRequiredSecurity());
            SecureStateFile.ValidateRequiredSecurity(GetFileSecurity(path));
            return true;
        }

        /// <summary>
        /// Any non-critical provider failure becomes a SecurityException with a fixed message, so
        /// callers see one exception type for unverifiable paths. The original exception is not
        /// attached.
        /// </summary>
        private DirectorySecurity GetDirectorySecurity(string path)
        {
            try
            {
                return securityProvider.GetDirectorySecurity(path);
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                    throw;
                throw new SecurityException(
                    "State directory security could not be verified.");
            }
        }

        private void SetDirectorySecurity(string path, DirectorySecurity security)
        {
            try
            {
                securityProvider.SetDirectorySecurity(path, security);
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                    throw;
                throw new SecurityException(
                    "State directory security could not be established.");
            }
        }

        private FileSecurity GetFileSecurity(string path)
        {
            try
            {
                return securityProvider.GetFileSecurity(path);
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                    throw;
                throw new SecurityException("State file security could not be verified.");
            }
        }

        private void SetFileSecurity(string path, FileSecurity security)
        {
            try
            {
                securityProvider.SetFileSecurity(path, security);
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                    throw;
                throw new SecurityException(
                    "State file security could not be established.");
            }
        }

        /// <summary>
        /// An absent path yields false with attributes 0, whether the inspector returns false or
        /// throws FileNotFoundException or DirectoryNotFoundException. Any other non-critical
        /// failure becomes a SecurityException rather than being read as absence.
        /// </summary>
        private bool TryObserve(string path, out FileAttributes attributes)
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
                if (IsCritical(exception))
                    throw;
                throw new SecurityException("State path could not be inspected.");
            }
        }

        /// <summary>
        /// An owner that SecureStateDirectory trusts passes outright. Otherwise the owner passes
        /// only when it equals the current user's SID and that user is an elevated administrator; a
        /// null owner or unknown current user is rejected.
        /// </summary>
        private void RequireTrustedOwner(FileSystemSecurity security)
        {
            SecurityIdentifier owner =
                security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (SecureStateDirectory.IsTrustedOwner(owner))
                return;

            if (
                owner == null
                || identity.CurrentUser == null
                || !owner.Equals(identity.CurrentUser)
                || !identity.IsElevatedAdministrator)
                throw new SecurityException("Legacy state owner is not trusted.");
        }

        private static void RequireTrustedRules(
            FileSystemSecurity security,
            bool directory)
        {
            // Both explicit and inherited rules are read, so an inherited entry counts toward the
            // total and must match as well.
            AuthorizationRuleCollection rules = security.GetAccessRules(
                true,
                true,
                typeof(SecurityIdentifier));
            // Exactly two entries are allowed, and the loop below requires one for Administrators
            // and one for SYSTEM. An extra deny rule or a third principal fails.
            if (rules.Count != 2)
                throw new SecurityException("Legacy state access rules are not trusted.");

            SecurityIdentifier administrators = new SecurityIdentifier(
                WellKnownSidType.BuiltinAdministratorsSid,
                null);
            SecurityIdentifier system = new SecurityIdentifier(
                WellKnownSidType.LocalSystemSid,
                null);
            bool hasAdministrators = false;
            bool hasSystem = false;

            foreach (FileSystemAccessRule rule in rules)
            {
                SecurityIdentifier identity = rule.IdentityReference as SecurityIdentifier;
                // Directories expect container and object inheritance and files expect none.
                // PropagationFlags must be None in both cases, and rights must equal FullControl
                // exactly.
                InheritanceFlags expectedInheritance = directory
                    ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit
                    : InheritanceFlags.None;
                if (
                    identity == null
                    || rule.AccessControlType != AccessControlType.Allow
                    || rule.FileSystemRights != FileSystemRights.FullControl
                    || rule.InheritanceFlags != expectedInheritance
                    || rule.PropagationFlags != PropagationFlags.None)
                {
                    throw new SecurityException(
                        "Legacy state access rules are not trusted.");
                }

                // A second rule for the same SID throws, so the two permitted rules must name two
                // distinct principals.
                if (administrators.Equals(identity))
                {
                    if (hasAdministrators)
                        throw new SecurityException(
                            "Legacy state access rules are not trusted.");
                    hasAdministrators = true;
                }
                else if (system.Equals(identity))
                {
                    if (hasSystem)
                        throw new SecurityException(
                            "Legacy state access rules are not trusted.");
                    hasSystem = true;
                }
                else
                {
                    throw new SecurityException("Legacy state access rules are not trusted.");
                }
            }

            if (!hasAdministrators || !hasSystem)
                throw new SecurityException("Legacy state access rules are not trusted.");
        }

        /// <summary>
        /// Rejects blank paths and anything starting with two backslashes, which covers UNC shares
        /// and the \\?\ and \\.\ prefixes. The rest is made absolute and stripped of trailing
        /// separators.
        /// </summary>
        private static string CanonicalizeDirectory(string directory)
        {
            if (
                string.IsNullOrWhiteSpace(directory)
                || directory.StartsWith("\\\\", StringComparison.Ordinal)
                || directory.StartsWith("\\\\?\\", StringComparison.OrdinalIgnoreCase)
                || directory.StartsWith("\\\\.\\", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("State directory is invalid.", "directory");

            try
            {
                // Path.GetFullPath resolves relative input against the current directory. Its
                // failures, such as invalid characters, become ArgumentException.
                string fullPath = Path.GetFullPath(directory);
                return fullPath.TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                    throw;
                throw new ArgumentException("State directory is invalid.", "directory");
            }
        }

        /// <summary>
        /// Only OutOfMemoryException and StackOverflowException count as critical, and they pass
        /// through every wrapper unchanged.
        /// </summary>
        private static bool IsCritical(Exception exception)
        {
            return exception is OutOfMemoryException
                || exception is StackOverflowException;
        }
    }
}
