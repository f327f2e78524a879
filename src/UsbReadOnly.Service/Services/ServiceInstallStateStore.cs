/*
 * Keeps the service ownership record in a fixed-name JSON file inside a given directory by
 * delegating to SecureAtomicStateFile. That object receives the serializer, committer, mutex
 * timeout, path inspector and a validation callback. The public constructors all chain to one
 * private constructor and differ only in which collaborators are defaulted and whether a retired
 * legacy record shape is accepted. Create throws unless LoadOrCreate actually invoked its factory.
 * The two-argument Save and the one-argument Delete act only if the stored record still equals an
 * expected copy in every field.
 */
using System;
using System.Management;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace UsbReadOnlyGuard
{
    internal sealed class ServiceInstallStateStore : IServiceInstallStateStore
    {
        internal const string CanonicalStateFileName = "service-install-state.json";
        private const string TemporaryFilePrefix = "service-install-state.";
        private static readonly TimeSpan DefaultMutexTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// All persistence, locking and validation go through this instance; the store holds no
        /// other state.
        /// </summary>
        private readonly SecureAtomicStateFile<ServiceInstallState> stateFile;

        internal ServiceInstallStateStore(string directory, bool secureDirectory)
            : this(directory, secureDirectory,
                new JsonServiceInstallStateSerializer(),
                new FileAtomicStateCommitter(), DefaultMutexTimeout)
        {
        }

        internal ServiceInstallStateStore(string directory, bool secureDirectory,
            bool acceptRetiredLegacyIdentity)
            : this(directory, secureDirectory,
                new JsonServiceInstallStateSerializer(),
                new FileAtomicStateCommitter(), DefaultMutexTimeout,
                new FileSystemStatePathInspector(), acceptRetiredLegacyIdentity)
        {
        }

        internal ServiceInstallStateStore(string directory, bool secureDirectory,
            IStateDocumentSerializer<ServiceInstallState> serializer,
            IAtomicStateCommitter committer, TimeSpan mutexTimeout)
            : this(directory, secureDirectory, serializer, committer, mutexTimeout,
                new FileSystemStatePathInspector())
        {
        }

        internal ServiceInstallStateStore(string directory, bool secureDirectory,
            IStateDocumentSerializer<ServiceInstallState> serializer,
            IAtomicStateCommitter committer, TimeSpan mutexTimeout,
            IStatePathInspector pathInspector)
            : this(directory, secureDirectory, serializer, committer, mutexTimeout,
                pathInspector, false)
        {
        }

        private ServiceInstallStateStore(string directory, bool secureDirectory,
            IStateDocumentSerializer<ServiceInstallState> serializer,
            IAtomicStateCommitter committer, TimeSpan mutexTimeout,
            IStatePathInspector pathInspector, bool acceptRetiredLegacyIdentity)
        {
            stateFile = new SecureAtomicStateFile<ServiceInstallState>(directory,
                CanonicalStateFileName, TemporaryFilePrefix, secureDirectory,
                serializer, committer,
                state =>
                {
                    // The callback returns null for a valid record. When legacy acceptance is on,
                    // a record failing the full current check is re-checked structurally against
                    // the retired legacy names and directory, and that result replaces the first
                    // error. Example: a record with the legacy service name fails with "name is
                    // invalid", then passes the legacy check and is accepted.
                    string error = ServiceInstallStateValidator.GetError(
                        state, pathInspector);
                    if (error != null && acceptRetiredLegacyIdentity)
                        error = ServiceInstallStateValidator
                            .GetRetiredLegacyStructuralError(state);
                    return error;
                },
                mutexTimeout, null, null, pathInspector);
        }

        public bool Exists
        {
            get { return stateFile.Exists; }
        }

        public ServiceInstallState Load()
        {
            return stateFile.Load();
        }

        public void Save(ServiceInstallState state)
        {
            stateFile.Save(state);
        }

        public void Create(ServiceInstallState state)
        {
            bool created = false;
            // The flag is set only if LoadOrCreate calls this factory. When it does not, whatever
            // record is stored stays in place and Create throws below.
            stateFile.LoadOrCreate(delegate
            {
                created = true;
                return state;
            });
            if (!created)
                throw new InvalidOperationException(
                    "Service installation ownership already exists.");
        }

        public void Save(ServiceInstallState expected, ServiceInstallState replacement)
        {
            if (expected == null)
                throw new ArgumentNullException("expected");
            if (replacement == null)
                throw new ArgumentNullException("replacement");
            // Inside Update the currently stored record is compared with expected in all seven
            // fields. Any difference throws before replacement is returned, so a record changed
            // since expected was read is not overwritten.
            stateFile.Update(delegate (ServiceInstallState current)
            {
                if (!SameOwnershipVersion(expected, current))
                    throw new InvalidOperationException(
                        "Service installation ownership changed.");
                return replacement;
            });
        }

        public void Delete()
        {
            stateFile.Delete();
        }

        public void Delete(ServiceInstallState expected)
        {
            if (expected == null)
                throw new ArgumentNullException("expected");
            // The predicate returns false on any field mismatch and also when no current record is
            // given, leaving stateFile.Delete to act on that answer.
            stateFile.Delete(delegate(ServiceInstallState current)
            {
                return SameOwnershipVersion(expected, current);
            });
        }

        /// <summary>
        /// Uses ordinal string equality and exact equality for the schema version and timestamp. A
        /// null on either side yields false, so two nulls never match. DateTime == compares ticks
        /// only and ignores Kind.
        /// </summary>
        private static bool SameOwnershipVersion(ServiceInstallState expected,
            ServiceInstallState actual)
        {
            return expected != null && actual != null &&
                expected.SchemaVersion == actual.SchemaVersion &&
                string.Equals(expected.InstallationId, actual.InstallationId,
                    StringComparison.Ordinal) &&
                string.Equals(expected.ServiceName, actual.ServiceName,
                    StringComparison.Ordinal) &&
                string.Equals(expected.InstalledExecutablePath,
                    actual.InstalledExecutablePath, StringComparison.Ordinal) &&
                string.Equals(expected.InstalledSha256, actual.InstalledSha256,
                    StringComparison.Ordinal) &&
                string.Equals(expected.ProductVersion, actual.ProductVersion,
                    StringComparison.Ordinal) &&
                expected.InstalledUtc == actual.InstalledUtc;
        }

        /// <summary>
        /// Returns the mutex name SecureAtomicStateFile derives from this directory and the
        /// canonical file name, letting other code take the same lock as this store.
        /// </summary>
        internal static string GetMutexName(string directory)
        {
            return SecureAtomicStateFile<ServiceInstallState>.GetMutexName(
                directory, CanonicalStateFileName);
        }
    }
}
