/*
 * Tests the path checks applied when the licence file is relocated between two roots. A fake file
 * system answers attribute lookups from a dictionary and always reports the required access rules,
 * so only attributes and directory identities vary. The checks reject a required file that is
 * absent, a present file when the flag is false, a reparse point, and a file that sits under a
 * different root from the one it is checked against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    // The guards every step of the licence relocation (Runtime -> Preserved\License) passes through.
    public sealed class LicenseMigrationPathSecurityTests
    {
        /// <summary>
        /// Both roots are made absolute from the working directory, so they match the keys the fake
        /// stores and looks up.
        /// </summary>
        private static readonly string Source = Path.GetFullPath(Path.Combine("licence-test", "Runtime"));
        private static readonly string Destination = Path.GetFullPath(Path.Combine("licence-test", "Preserved", "License"));

        private sealed class FakeFileSystem : IStatePathInspector, IStateSecurityProvider, IStateDirectoryIdentityResolver
        {
            /// <summary>
            /// Keys are full paths compared case-insensitively, and any path not in the dictionary
            /// counts as absent.
            /// </summary>
            internal readonly Dictionary<string, FileAttributes> Entries = new Dictionary<string, FileAttributes>(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, string> Identities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public bool TryGetAttributes(string path, out FileAttributes attributes)
            {
                // The queried path is normalised with GetFullPath before lookup, so relative and
                // absolute forms hit the same entry.
                return Entries.TryGetValue(Path.GetFullPath(path), out attributes);
            }

            public string Resolve(string canonicalDirectory)
            {
                string identity;
                // An unregistered directory gets a fixed volume prefix plus its own path, so
                // different directories always resolve to different identities.
                return Identities.TryGetValue(canonicalDirectory, out identity) ? identity : @"\\?\Volume{1}" + canonicalDirectory;
            }

            /// <summary>
            /// Getters return exactly the required descriptors and setters do nothing, so no
            /// access-rule check can fail in these tests.
            /// </summary>
            public DirectorySecurity GetDirectorySecurity(string path) { return SecureStateDirectory.CreateRequiredSecurity(); }
            public void SetDirectorySecurity(string path, DirectorySecurity security) { }
            public FileSecurity GetFileSecurity(string path) { return SecureStateFile.CreateRequiredSecurity(); }
            public void SetFileSecurity(string path, FileSecurity security) { }
        }

        [Fact]
        public void LicencePathsMustStayRegularDirectChildrenOfUnchangedRoots()
        {
            FakeFileSystem files = new FakeFileSystem();
            // The same fake instance fills the inspector, security-provider and identity-resolver
            // roles.
            LicenseMigrationPathSecurity security = new LicenseMigrationPathSecurity(
                Source, Destination, false, files, files, files);
            string licence = Path.Combine(Source, "license-state.json");

            // With no entry registered, the file is simply reported missing, and VerifyFile with
            // true refuses it with FileNotFoundException.
            Assert.False(security.RegularFileExists(Source, licence));
            Assert.Throws<FileNotFoundException>(() => security.VerifyFile(Source, licence, true));

            // Once the file is registered as Normal it counts as regular, and VerifyFile with
            // false now rejects it with IOException.
            files.Entries[licence] = FileAttributes.Normal;
            Assert.True(security.RegularFileExists(Source, licence));
            Assert.Throws<IOException>(() => security.VerifyFile(Source, licence, false));

            // A reparse point is not reported as absent; it raises SecurityException.
            files.Entries[licence] = FileAttributes.ReparsePoint;
            Assert.Throws<SecurityException>(() => security.RegularFileExists(Source, licence));

            // A file under Source checked against the Destination root is refused, even though the
            // file itself is regular.
            Assert.Throws<SecurityException>(() => security.RegularFileExists(
                Destination, Path.Combine(Source, "license-state.json")));
        }
    }
}
