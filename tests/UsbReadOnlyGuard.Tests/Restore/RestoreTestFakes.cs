/*
 * Shared samples and in-memory implementations for the restore tests. RestoreSamples fixes one
 * token, report id, clock instant and parent start time, and builds manifests, markers and the
 * owned runtime and install roots. When Windows folders are missing, those roots move under the
 * temp folder. RestoreManifestFiles acts as the claimer's file backend and manifest store at once.
 * RestoreProtocolMemory records the helper's protocol side effects, and RestoreParentKernel
 * supplies a start time and notes whether a wait happened. Tests inspect these objects after a run
 * to see what the code under test did.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    internal static class RestoreSamples
    {
        /// <summary>
        /// Sixty-four lower-case hex characters; recovery parsing rejects this token when
        /// upper-cased or one character short.
        /// </summary>
        internal const string Token = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        internal const string ReportId = "TALRANO_TalveDex_USBRO_0123456789abcdef0123456789abcdef";
        internal static readonly DateTime Now = new DateTime(2026, 7, 1, 8, 0, 0, DateTimeKind.Utc);
        // The parent's kernel start time keeps 100 ns; the JSON manifest keeps milliseconds.
        internal static readonly DateTime ParentStartedKernel = new DateTime(2026, 7, 1, 7, 59, 0, 123, DateTimeKind.Utc).AddTicks(4567);
        /// <summary>
        /// Same instant as ParentStartedKernel truncated to milliseconds, so identity checks must
        /// compare at millisecond precision to match the two.
        /// </summary>
        internal static readonly DateTime ParentStartedManifest = new DateTime(2026, 7, 1, 7, 59, 0, 123, DateTimeKind.Utc);

        /// <summary>
        /// Under the temp folder, so manifest paths built from it never touch a real install
        /// location.
        /// </summary>
        internal static string ReportsRoot { get { return Path.Combine(Path.GetTempPath(), "restore-tests", "Reports"); } }

        internal static string ManifestPath(string token) { return Path.Combine(ReportsRoot, "full-restore-handoff-" + token + ".json"); }

        /// <summary>
        /// Order matters: index 0 is the runtime root and index 1 the install root. PathGuard,
        /// IsCompleted and MarkCompleted all rely on that order.
        /// </summary>
        internal static IList<string> OwnedRoots()
        {
            if (WindowsFoldersFactAttribute.Missing)
                return new List<string> { Path.Combine(Path.GetTempPath(), "restore-tests", "Runtime"), Path.Combine(Path.GetTempPath(), "restore-tests", "Install") };
            return new List<string> { ProductIdentity.RuntimeRoot, ProductIdentity.InstallRoot };
        }

        internal static RestoreHandoffPathGuard PathGuard()
        {
            IList<string> roots = OwnedRoots();
            // Guards the runtime root, the install root and the user profile folder, using a real
            // file-system inspector.
            return new RestoreHandoffPathGuard(roots[0], roots[1], Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), new FileSystemRestoreHandoffPathInspector());
        }

        /// <summary>
        /// Only CreatedUtc varies between calls. HelperPath and TokenDirectory sit under a staging
        /// folder named by the token, and ParentProcessStartedUtc uses the millisecond value.
        /// </summary>
        internal static RestoreHandoffManifest Manifest(DateTime createdUtc)
        {
            return new RestoreHandoffManifest
            {
                SchemaVersion = 1,
                ParentProcessId = 4242,
                CreatedUtc = createdUtc,
                Token = Token,
                OwnedPaths = new List<string>(OwnedRoots()),
                ReportId = ReportId,
                HelperPath = Path.Combine(Path.GetTempPath(), "restore-tests", "HandoffStaging", Token, "restore-helper.exe"),
                HelperSha256 = "fedcba9876543210fedcba9876543210fedcba9876543210fedcba9876543210",
                HelperLength = 1024,
                HelperProductVersion = "0.9.29.0",
                HelperVolumeIdentity = "volume",
                HelperFileIdentity = "helper",
                TokenDirectory = Path.Combine(Path.GetTempPath(), "restore-tests", "HandoffStaging", Token),
                TokenDirectoryVolumeIdentity = "volume",
                TokenDirectoryFileIdentity = "directory",
                ParentProcessStartedUtc = ParentStartedManifest
            };
        }

        internal static FullRestoreCompletionMarker Marker(FullRestoreCompletionStatus status)
        {
            // Completed one minute before Now and tied to the sample report id.
            return new FullRestoreCompletionMarker { SchemaVersion = 1, ProductIdentity = "TALRANO_TalveDex_USBRO_", ProductVersion = "0.9.29.0", CompletedUtc = Now.AddMinutes(-1), Status = status, FinalReportId = ReportId };
        }
    }

    /// <summary>In-memory file table for the claimer: the manifest travels with its file identity.</summary>
    internal sealed class RestoreManifestFiles : IInstalledServiceFileBackend, IRestoreHandoffManifestStore
    {
        /// <summary>
        /// Keys compare case-insensitively, so paths differing only in case hit the same entry.
        /// Each value pairs a manifest with the file identity the claimer observes.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<ServiceFileIdentity, RestoreHandoffManifest>> files =
            new Dictionary<string, KeyValuePair<ServiceFileIdentity, RestoreHandoffManifest>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Identity counter: every Add takes the next number, even when it overwrites an existing
        /// path.
        /// </summary>
        private int nextId;

        internal void Add(string path, RestoreHandoffManifest manifest)
        {
            // A re-added path gets a new identity; for example, the first Add yields file-1 and
            // the second file-2.
            files[path] = new KeyValuePair<ServiceFileIdentity, RestoreHandoffManifest>(new ServiceFileIdentity("volume", "file-" + (++nextId)), manifest);
        }

        internal bool Exists(string path) { return files.ContainsKey(path); }
        public string ProgramFilesPath { get { return string.Empty; } }

        public ServiceFileObservation Observe(string path)
        {
            KeyValuePair<ServiceFileIdentity, RestoreHandoffManifest> entry;
            // A missing path comes back as a non-existent observation rather than an exception.
            if (!files.TryGetValue(path, out entry)) return new ServiceFileObservation { Exists = false, FinalPath = path };
            // A present entry looks like a single-link file on the same volume with the required
            // security.
            return new ServiceFileObservation { Exists = true, NumberOfLinks = 1, Length = 1, FinalPath = path, Identity = entry.Key, VolumeIdentity = "volume", HasRequiredSecurity = true };
        }

        public void MoveExact(string sourcePath, ServiceFileIdentity expectedSource, string destinationPath)
        {
            // Fails the test if the source identity differs from the identity the caller observed
            // before the move.
            Assert.Equal(expectedSource, files[sourcePath].Key);
            // The moved entry keeps its identity, so the .processing copy still matches the
            // earlier observation.
            files[destinationPath] = files[sourcePath];
            files.Remove(sourcePath);
        }

        public RestoreHandoffManifest Load(string path)
        {
            KeyValuePair<ServiceFileIdentity, RestoreHandoffManifest> entry;
            // A missing manifest fails the same way a validation failure would, with a
            // SecurityException.
            if (!files.TryGetValue(path, out entry)) throw new SecurityException("Restore handoff manifest validation failed.");
            return entry.Value;
        }

        public void Delete(string path) { files.Remove(path); }
        public void DeleteExact(string path, ServiceFileIdentity expectedIdentity) { files.Remove(path); }
        /// <summary>
        /// These members throw NotSupportedException, so any call to them fails the test.
        /// </summary>
        public void CreateSecureDirectory(string path) { throw new NotSupportedException(); }
        public void CopySourceToNew(string sourcePath, ServiceFileIdentity expectedSource, string destinationPath) { throw new NotSupportedException(); }
        public void DeleteEmptyDirectory(string path, ServiceFileIdentity expectedIdentity) { throw new NotSupportedException(); }
    }

    /// <summary>The helper's protocol evidence kept in memory: report status, receipt, journal, result.</summary>
    internal sealed class RestoreProtocolMemory : IFullRestoreReportFinalizer, IRestoreParentReadyReader, IRestoreHandoffJournalStore,
        IRestoreHandoffResultWriter, IRestoreOwnedPathCleaner, IRestoreHandoffCleanupScheduler, IRestoreHelperProofVerifier
    {
        /// <summary>
        /// Starts as Partial. WriteCompleted sets it to Completed and WritePartialCorrection sets
        /// it back to Partial.
        /// </summary>
        internal FullRestoreCompletionStatus ReportStatus = FullRestoreCompletionStatus.Partial;
        /// <summary>
        /// When false, both Require and RequirePersistent throw SecurityException.
        /// </summary>
        internal bool ParentReady = true;
        /// <summary>
        /// Null until LoadOrCreate runs; LoadExisting throws while it is still null.
        /// </summary>
        internal RestoreHandoffJournal Journal;
        internal readonly List<RestoreHandoffResult> Results = new List<RestoreHandoffResult>();
        internal readonly List<string> Deleted = new List<string>();
        internal readonly List<string> Scheduled = new List<string>();

        /// <summary>
        /// Returns the stored status without checking it.
        /// </summary>
        public FullRestoreCompletionStatus RequireRecoverableStatus(string reportId) { return ReportStatus; }
        public void RequireCleanPartial(string reportId) { if (ReportStatus != FullRestoreCompletionStatus.Partial) throw new SecurityException("A clean partial full restore report is required."); }
        public void WriteCompleted(string reportId, DateTime completedUtc) { ReportStatus = FullRestoreCompletionStatus.Completed; }
        public void WritePartialCorrection(string reportId, string errorCode, string target, Exception failure, DateTime completedUtc) { ReportStatus = FullRestoreCompletionStatus.Partial; }
        /// <summary>
        /// Require delegates to RequirePersistent, so receipt freshness is not modelled here.
        /// </summary>
        public void Require(string token, string reportId, int parentProcessId, DateTime parentProcessStartedUtc) { RequirePersistent(token, reportId, parentProcessId, parentProcessStartedUtc); }
        public void RequirePersistent(string token, string reportId, int parentProcessId, DateTime parentProcessStartedUtc) { if (!ParentReady) throw new SecurityException("The restore parent-ready receipt is missing."); }

        public RestoreHandoffJournal LoadOrCreate(RestoreHandoffManifest manifest)
        {
            // Created once and reused, so later calls see the completion marks set earlier.
            if (Journal == null) Journal = new RestoreHandoffJournal { SchemaVersion = 1, Token = manifest.Token, ReportId = manifest.ReportId, UpdatedUtc = RestoreSamples.Now };
            return Journal;
        }
        public RestoreHandoffJournal LoadExisting(RestoreHandoffManifest manifest) { if (Journal == null) throw new SecurityException("The restore handoff journal is missing."); return Journal; }
        /// <summary>
        /// Any path other than the runtime root is treated as the install root.
        /// </summary>
        public bool IsCompleted(RestoreHandoffJournal journal, string path) { return path == RestoreSamples.OwnedRoots()[0] ? journal.RuntimeRootCompleted : journal.InstallRootCompleted; }
        public RestoreHandoffJournal MarkCompleted(RestoreHandoffJournal journal, string path, DateTime completedUtc)
        {
            if (path == RestoreSamples.OwnedRoots()[0]) journal.RuntimeRootCompleted = true; else journal.InstallRootCompleted = true;
            return journal;
        }

        public void Write(RestoreHandoffResult result) { Results.Add(result); }
        /// <summary>
        /// Records each path in call order instead of deleting anything.
        /// </summary>
        public void DeleteOwnedPath(string path) { Deleted.Add(path); }
        public void Schedule(RestoreHandoffManifest manifest) { Scheduled.Add(manifest.Token); }
        /// <summary>
        /// Accepts every manifest.
        /// </summary>
        public void Verify(RestoreHandoffManifest manifest) { }
    }

    internal sealed class RestoreParentKernel : IRestoreParentProcessKernel
    {
        /// <summary>
        /// Defaults to the sub-millisecond kernel time; a test shifts it to make the identity match
        /// fail.
        /// </summary>
        internal DateTime StartedUtc = RestoreSamples.ParentStartedKernel;
        internal bool Waited;
        /// <summary>
        /// Any process id opens a session over this same kernel, so a wait is recorded whichever id
        /// is asked for.
        /// </summary>
        public IRestoreParentProcessSession Open(int processId) { return new Session(this); }
        private sealed class Session : IRestoreParentProcessSession
        {
            private readonly RestoreParentKernel kernel;
            internal Session(RestoreParentKernel kernel) { this.kernel = kernel; }
            public DateTime StartedUtc { get { return kernel.StartedUtc; } }
            /// <summary>
            /// Records the wait and reports that the process exited within the timeout.
            /// </summary>
            public bool WaitForExit(TimeSpan timeout) { kernel.Waited = true; return true; }
            public void Dispose() { }
        }
    }
}
