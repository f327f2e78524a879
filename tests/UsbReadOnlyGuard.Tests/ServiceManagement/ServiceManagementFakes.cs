/*
 * In-memory fakes for the service-management interfaces, plus builders for the service-discovery
 * records the service tests share. SmRecords derives every expected executable path from one
 * Program Files root, and SmFileSystem starts from that same root, so the records and the fake
 * disk agree on where the current and legacy binaries live. SmFileSystem gives each created entry
 * a fresh identity and refuses a copy, move or delete once the caller's identity no longer
 * matches. SmServiceControl, SmJournal and the other fakes log each call or stage into lists that
 * tests compare afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;

namespace UsbReadOnlyGuard.Tests
{
    // Service-discovery records as the Windows reader builds them for the product's known services.
    internal static class SmRecords
    {
        internal const string PublishedVersion = "0.9.27.0";
        internal const string PublishedSha256 = "b39508025ac84417e774fe2e40e2c65954347856b4f78894556a049f6ac36768";
        internal const string CurrentSha256 = "1111111111111111111111111111111111111111111111111111111111111111";

        /// <summary>
        /// The expected install paths come from the product's own path provider over ProgramFiles,
        /// so these records follow whatever layout that provider computes.
        /// </summary>
        internal static string CurrentPath { get { return new ProductServicePathProvider(ProgramFiles).GetExpectedExecutablePath(ProductIdentity.CurrentService); } }
        internal static string LegacyPath { get { return new ProductServicePathProvider(ProgramFiles).GetExpectedExecutablePath(ProductIdentity.LegacyService); } }

        internal static string ProgramFiles
        {
            // When Windows folders are unavailable (WindowsFoldersFactAttribute.Missing), a fixed
            // root keeps the fake tree consistent. Otherwise the machine's Program Files folder is
            // used, and the fakes here use it only as a path string.
            get { return WindowsFoldersFactAttribute.Missing ? "/sm-program-files" : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); }
        }

        /// <summary>
        /// The defaults describe a healthy current service: running as process 42, automatic start
        /// under LocalSystem, canonical path, and a binary verified as current with CurrentSha256.
        /// Tests override single arguments, e.g. Current(ServiceDiscoveryState.Stopped, 0) for an
        /// installed but stopped service.
        /// </summary>
        internal static ServiceDiscoveryRecord Current(
            ServiceDiscoveryState state = ServiceDiscoveryState.Running,
            int processId = 42,
            string version = "0.9.29.0",
            ServiceStartMode startMode = ServiceStartMode.Automatic,
            string account = "LocalSystem",
            ServicePathEvidence path = ServicePathEvidence.Canonical,
            ServiceBinaryEvidence binary = ServiceBinaryEvidence.VerifiedCurrent,
            string displayName = null,
            bool fileExists = true,
            string sha256 = CurrentSha256)
        {
            return Record(ProductIdentity.CurrentService, CurrentPath, state, processId, version, startMode,
                account, fileExists, path, binary, displayName, sha256);
        }

        internal static ServiceDiscoveryRecord CurrentWithoutFile()
        {
            // A registered service whose executable is gone: stopped, no process, no version or
            // hash, path evidence CanonicalMissing and a binary that was not checked.
            return Current(ServiceDiscoveryState.Stopped, 0, null, fileExists: false,
                path: ServicePathEvidence.CanonicalMissing, binary: ServiceBinaryEvidence.NotChecked, sha256: null);
        }

        internal static ServiceDiscoveryRecord FromBootstrapFile(WindowsBootstrapFileObservation file)
        {
            // Turns what the bootstrap observed on disk into a stopped current-service record with
            // no process. File existence, version, hash and both evidence values come from the
            // observation.
            return Current(ServiceDiscoveryState.Stopped, 0, file.FileVersion, fileExists: file.FileExists,
                path: file.PathEvidence, binary: file.BinaryEvidence, sha256: file.FileSha256);
        }

        /// <summary>
        /// The legacy record is always stopped, with its canonical path and a fixed version and
        /// hash. Only the binary evidence varies, so a test chooses what the classifier sees.
        /// </summary>
        internal static ServiceDiscoveryRecord Legacy(ServiceBinaryEvidence binary = ServiceBinaryEvidence.VerifiedLegacy)
        {
            return Record(ProductIdentity.LegacyService, LegacyPath, ServiceDiscoveryState.Stopped, 0, "0.1.0.0",
                ServiceStartMode.Automatic, "LocalSystem", true, ServicePathEvidence.Canonical, binary, null,
                "7df613a661bc81e1794a55526ccacdf2900343b4902a63c10e1f4a9f6c4e82f8");
        }

        private static ServiceDiscoveryRecord Record(KnownServiceIdentity identity, string path,
            ServiceDiscoveryState state, int processId, string version, ServiceStartMode startMode, string account,
            bool fileExists, ServicePathEvidence pathEvidence, ServiceBinaryEvidence binary, string displayName, string sha256)
        {
            // Each record is an own-process service whose command line is the quoted executable
            // path plus " --service", with the same single argument in the argument array. A null
            // displayName falls back to the identity's display name.
            return new ServiceDiscoveryRecord(identity.ServiceName, displayName ?? identity.DisplayName,
                DiscoveredServiceType.Win32OwnProcess, startMode, account, "\"" + path + "\" --service", path,
                new[] { "--service" }, state, processId, version, fileExists, pathEvidence, binary, sha256);
        }
    }

    // An in-memory volume for IInstalledServiceFileBackend: handle identities, exact copy / move / delete.
    internal sealed class SmFileSystem : IInstalledServiceFileBackend
    {
        /// <summary>
        /// One stored path, either a directory or a file, holding the identity handed out at
        /// creation and the product fields that Observe reports.
        /// </summary>
        private sealed class Entry
        {
            internal bool Directory;
            internal ServiceFileIdentity Identity;
            internal string ProductName;
            internal string Version;
            internal string Sha256;
        }

        /// <summary>
        /// Keys are full paths compared ignoring case. Parent relationships come from
        /// Path.GetDirectoryName, so there is no separate tree.
        /// </summary>
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The counter behind NewIdentity only grows, so a path that is deleted and recreated gets
        /// a different identity from the one it had before.
        /// </summary>
        private int nextIdentity;

        internal SmFileSystem()
        {
            ProgramFilesPath = SmRecords.ProgramFiles;
            AddDirectory(ProgramFilesPath);
        }

        public string ProgramFilesPath { get; private set; }
        /// <summary>
        /// Mutating calls in order, in the short forms tests assert on: "mkdir &lt;name&gt;", "copy
        /// stage", "move", "delete", "rmdir".
        /// </summary>
        internal readonly List<string> Operations = new List<string>();

        internal void AddDirectory(string path)
        {
            // Ancestors are added first, recursing until GetDirectoryName returns null at the
            // root. An existing directory keeps its identity.
            string parent = Path.GetDirectoryName(path);
            if (parent != null && !entries.ContainsKey(parent)) AddDirectory(parent);
            if (!entries.ContainsKey(path)) entries[path] = new Entry { Directory = true, Identity = NewIdentity() };
        }

        internal void AddFile(string path, string productName, string version, string sha256)
        {
            AddDirectory(Path.GetDirectoryName(path));
            // Adding over an existing path replaces the entry with a new identity, which
            // invalidates any identity a caller read earlier.
            entries[path] = new Entry { Identity = NewIdentity(), ProductName = productName, Version = version, Sha256 = sha256 };
        }

        internal bool Exists(string path)
        {
            return entries.ContainsKey(path);
        }

        internal IEnumerable<string> Children(string directory)
        {
            // Only direct children match, by comparing parent paths. ToList takes a snapshot, so
            // entries can change while a caller iterates.
            return entries.Keys.Where(key => string.Equals(Path.GetDirectoryName(key), directory, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public ServiceFileObservation Observe(string path)
        {
            Entry entry;
            // A missing path reports only Exists false; every other field stays at its default.
            if (!entries.TryGetValue(path, out entry)) return new ServiceFileObservation { Exists = false };
            string parent = Path.GetDirectoryName(path);
            Entry parentEntry;
            entries.TryGetValue(parent ?? string.Empty, out parentEntry);
            // Every existing path is reported as single-linked, secured and unresolved: the final
            // path equals the requested one, on one fixed volume. Files report x64 and directories
            // do not. A parent that is not stored leaves ParentIdentity at its default.
            return new ServiceFileObservation
            {
                Exists = true,
                IsDirectory = entry.Directory,
                NumberOfLinks = 1,
                FinalPath = path,
                ParentFinalPath = parent,
                Identity = entry.Identity,
                ParentIdentity = parentEntry == null ? default(ServiceFileIdentity) : parentEntry.Identity,
                VolumeIdentity = "volume",
                HasRequiredSecurity = true,
                Sha256 = entry.Sha256,
                ProductName = entry.ProductName,
                ProductVersion = entry.Version,
                IsX64 = !entry.Directory
            };
        }

        public void CreateSecureDirectory(string path)
        {
            // Unlike AddDirectory, this creates no parents and fails with IOException on any
            // existing entry, whether file or directory.
            if (entries.ContainsKey(path)) throw new IOException("exists");
            Operations.Add("mkdir " + Path.GetFileName(path));
            entries[path] = new Entry { Directory = true, Identity = NewIdentity() };
        }

        public void CopySourceToNew(string sourcePath, ServiceFileIdentity expectedSource, string destinationPath)
        {
            // The source must still carry the identity the caller observed, otherwise
            // SecurityException; the destination must not exist yet.
            Entry source = Require(sourcePath, expectedSource);
            if (entries.ContainsKey(destinationPath)) throw new IOException("exists");
            // Only the first five characters of the destination name are logged, which gives "copy
            // stage" for the staging file. A name shorter than five characters makes Substring
            // throw ArgumentOutOfRangeException.
            Operations.Add("copy " + Path.GetFileName(destinationPath).Substring(0, 5));
            // The copy gets a fresh identity but keeps the source's product name, version and
            // hash.
            entries[destinationPath] = new Entry { Identity = NewIdentity(), ProductName = source.ProductName, Version = source.Version, Sha256 = source.Sha256 };
        }

        public void MoveExact(string sourcePath, ServiceFileIdentity expectedSource, string destinationPath)
        {
            Entry source = Require(sourcePath, expectedSource);
            if (entries.ContainsKey(destinationPath)) throw new IOException("exists");
            Operations.Add("move");
            // The Entry object itself moves, so the destination keeps the source's identity. An
            // identity read before the move still passes Require at the new path.
            entries.Remove(sourcePath);
            entries[destinationPath] = source;
        }

        public void DeleteExact(string path, ServiceFileIdentity expectedIdentity)
        {
            // Files and directories are handled alike; only the identity is checked.
            Require(path, expectedIdentity);
            Operations.Add("delete");
            entries.Remove(path);
        }

        public void DeleteEmptyDirectory(string path, ServiceFileIdentity expectedIdentity)
        {
            Require(path, expectedIdentity);
            // Any direct child makes this fail with IOException after the identity check, and the
            // directory stays in place.
            if (Children(path).Any()) throw new IOException("The directory is not empty.");
            Operations.Add("rmdir");
            entries.Remove(path);
        }

        private Entry Require(string path, ServiceFileIdentity expected)
        {
            Entry entry;
            // A vanished path and a path whose identity changed since it was observed fail the
            // same way.
            if (!entries.TryGetValue(path, out entry) || !entry.Identity.Equals(expected))
                throw new SecurityException("identity changed");
            return entry;
        }

        private ServiceFileIdentity NewIdentity()
        {
            nextIdentity++;
            // Identities run "file-1", "file-2" and so on in order of creation, all on the same
            // "volume" that Observe reports.
            return new ServiceFileIdentity("volume", "file-" + nextIdentity);
        }
    }

    // The SCM as IServiceControlBackend: one service table, Start/Stop reach RUNNING/STOPPED at once.
    internal sealed class SmServiceControl : IServiceControlBackend
    {
        /// <summary>
        /// Keyed by service name, ignoring case. Tests seed or inspect records here directly, which
        /// leaves Calls untouched.
        /// </summary>
        internal readonly Dictionary<string, ServiceRecord> Services = new Dictionary<string, ServiceRecord>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Control calls in order: "create", "start", "stop", "delete". Read is not logged.
        /// </summary>
        internal readonly List<string> Calls = new List<string>();
        /// <summary>
        /// When set, Create logs "create" and then throws this exception before touching the table.
        /// </summary>
        internal Exception CreateFailure;

        public ServiceRecord Read(string serviceName)
        {
            ServiceRecord record;
            // An unknown name reads as null; a known one comes back through TestCopy.Shallow
            // rather than as the stored object.
            return Services.TryGetValue(serviceName, out record) ? TestCopy.Shallow(record) : null;
        }

        public void Create(ServiceDefinition definition)
        {
            Calls.Add("create");
            if (CreateFailure != null) throw CreateFailure;
            if (Services.ContainsKey(definition.ServiceName)) throw new InvalidOperationException("exists");
            // A new registration starts stopped with no process. Name, display name, binary path,
            // account and automatic start come from the definition; the numeric type fields are
            // fixed.
            Services[definition.ServiceName] = new ServiceRecord
            {
                ServiceName = definition.ServiceName,
                DisplayName = definition.DisplayName,
                BinaryPath = definition.BinaryPath,
                AccountName = definition.AccountName,
                AutomaticStart = definition.AutomaticStart,
                ServiceType = 0x10,
                StartType = 2,
                ErrorControl = 1,
                State = ServiceRunState.Stopped
            };
        }

        public void Start(ServiceRecord expected)
        {
            Calls.Add("start");
            // Only the name of expected is used, and an unknown name throws KeyNotFoundException.
            // The stored record becomes running as process 4242 at once, with no pending state.
            ServiceRecord record = Services[expected.ServiceName];
            record.State = ServiceRunState.Running;
            record.ProcessId = 4242;
        }

        public void Stop(ServiceRecord expected)
        {
            Calls.Add("stop");
            // Same lookup as Start; the record goes straight to stopped with process 0.
            ServiceRecord record = Services[expected.ServiceName];
            record.State = ServiceRunState.Stopped;
            record.ProcessId = 0;
        }

        public void Delete(ServiceRecord expected, ServiceDeletionCapability capability)
        {
            Calls.Add("delete");
            // The capability is demanded before removal, so a rejected demand leaves the service
            // registered while the call is still logged.
            capability.Demand(expected);
            Services.Remove(expected.ServiceName);
        }
    }

    /// <summary>
    /// Single-slot ownership store. The Save and Delete overloads taking expected ignore it, and
    /// only Create refuses when a state is already present.
    /// </summary>
    internal sealed class SmInstallState : IServiceInstallStateStore
    {
        internal ServiceInstallState State;

        public bool Exists { get { return State != null; } }
        public ServiceInstallState Load() { return State; }
        public void Save(ServiceInstallState state) { State = state; }
        public void Create(ServiceInstallState state)
        {
            // An existing state makes Create fail with InvalidOperationException and stay
            // unchanged.
            if (State != null) throw new InvalidOperationException("exists");
            State = state;
        }
        public void Save(ServiceInstallState expected, ServiceInstallState replacement) { State = replacement; }
        public void Delete() { State = null; }
        public void Delete(ServiceInstallState expected) { State = null; }
    }

    internal sealed class SmJournal : IProtectionStateStore
    {
        internal ProtectionTransaction Transaction;
        /// <summary>
        /// Stages are recorded by Save only. Delete and direct writes to Transaction leave the list
        /// alone, so tests can read the whole sequence after the journal is gone.
        /// </summary>
        internal readonly List<string> Stages = new List<string>();

        public bool Exists { get { return Transaction != null; } }
        public ProtectionTransaction Load() { return Transaction; }
        public void Save(ProtectionTransaction transaction)
        {
            Transaction = transaction;
            // Install journals record the install operation's stage, and transactions without one
            // record their uninstall stage, so one class serves both journals.
            Stages.Add(transaction.InstallOperation != null
                ? transaction.InstallOperation.Stage.ToString()
                : transaction.UninstallStage.ToString());
        }
        public void Delete() { Transaction = null; }
    }

    internal sealed class SmRuntime : IServiceRuntimeControl
    {
        internal string Version = "0.9.29.0";
        /// <summary>
        /// Must be set before PrepareUninstall runs; calling it unset throws
        /// NullReferenceException.
        /// </summary>
        internal Func<long, DevicePolicyStatus> OnPrepareUninstall;

        public DevicePolicyStatus Inspect()
        {
            return Status(0);
        }

        public DevicePolicyStatus PrepareUpdate(long expectedConfigurationVersion)
        {
            // Update preparation is not supported here; any call throws.
            throw new NotSupportedException();
        }

        public DevicePolicyStatus PrepareUninstall(long expectedConfigurationVersion)
        {
            return OnPrepareUninstall(expectedConfigurationVersion);
        }

        /// <summary>
        /// A running, compatible, communicating service in mode Off at the given configuration
        /// version, with empty rule, device and error lists. Version sets the reported service
        /// version.
        /// </summary>
        internal DevicePolicyStatus Status(long configurationVersion)
        {
            return new DevicePolicyStatus(ProtectionMode.Off, configurationVersion,
                new ServiceHealthSnapshot { Installed = true, Running = true, AutomaticStart = true, Version = Version, VersionCompatible = true, Communicating = true },
                new List<DeviceRuleResult>(), new List<AllowedDeviceRecord>(), new List<ProtectionError>(), false);
        }
    }

    internal sealed class SmNoPaths : IStatePathInspector, IServiceGuidSource, ILocalUpdateSafetyVerifier, IClock
    {
        private int guid;
        /// <summary>
        /// Every path reads as absent, with attributes zero.
        /// </summary>
        public bool TryGetAttributes(string path, out FileAttributes attributes) { attributes = 0; return false; }
        /// <summary>
        /// Ids count up as 32 lowercase hex digits, so the first is 31 zeros then "1" and the tenth
        /// ends in "a". Each instance counts from zero.
        /// </summary>
        public string NewGuidN() { guid++; return guid.ToString("x32"); }
        /// <summary>
        /// Both verification methods return without checking anything.
        /// </summary>
        public void Verify(long expectedConfigurationVersion, DevicePolicyStatus preparedStatus) { }
        public void VerifyCurrentSafeMode() { }
        /// <summary>
        /// A fixed instant, so timestamps written through this clock are the same on every run.
        /// </summary>
        public DateTime UtcNow { get { return new DateTime(2026, 7, 1, 8, 0, 0, DateTimeKind.Utc); } }
    }
}
