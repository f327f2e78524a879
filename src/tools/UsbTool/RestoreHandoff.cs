/*
 * Hands off cleanup of up to two owned directories to a separate helper process that deletes them
 * once the parent process has exited. The launching side creates a random token, builds a
 * manifest, encrypts it with machine-scoped DPAPI inside a versioned JSON envelope under the
 * reports root, and starts this executable with the parent id and manifest path. The helper side
 * checks that the manifest sits directly in the reports root, then decrypts and validates the
 * manifest and checks every owned path. It then waits for the parent to exit, deletes the paths,
 * and removes the manifest last. Validation is repeated at each stage so that no stage relies only
 * on the checks made before it.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Globalization;
using System.Runtime.Serialization;
using System.Text;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Runs the helper side of the handoff in a fixed order: load the manifest, validate it, guard
    /// the paths, wait for the parent, delete the paths, delete the manifest. A failure at any step
    /// throws and skips every later step, so nothing is deleted unless all earlier checks passed.
    /// </summary>
    internal sealed class RestoreHandoff
    {
        /// <summary>
        /// Window between manifest creation and the helper reading it; Run compares the manifest's
        /// CreatedUtc against the injected clock using this limit.
        /// </summary>
        internal static readonly TimeSpan MaximumManifestAge = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Upper bound on waiting for the parent; the waiter converts it to whole milliseconds, so
        /// 15 minutes becomes 900000.
        /// </summary>
        internal static readonly TimeSpan ParentExitTimeout = TimeSpan.FromMinutes(15);
        private readonly IRestoreHandoffManifestStore manifests;
        private readonly IRestoreHandoffPathGuard pathGuard;
        private readonly IRestoreParentProcessWaiter parentWaiter;
        private readonly IRestoreOwnedPathCleaner cleaner;
        private readonly IClock clock;

        internal RestoreHandoff(IRestoreHandoffManifestStore manifests, IRestoreHandoffPathGuard pathGuard,
            IRestoreParentProcessWaiter parentWaiter, IRestoreOwnedPathCleaner cleaner, IClock clock)
        {
            this.manifests = Require(manifests, "manifests");
            this.pathGuard = Require(pathGuard, "pathGuard");
            this.parentWaiter = Require(parentWaiter, "parentWaiter");
            this.cleaner = Require(cleaner, "cleaner");
            this.clock = Require(clock, "clock");
        }

        /// <summary>
        /// Each owned path is guarded before the wait, so an unsafe entry aborts the run before the
        /// parent is waited on and before anything is deleted. If the parent is still alive after
        /// ParentExitTimeout, the TimeoutException leaves both the paths and the manifest file in
        /// place. The manifest is deleted only after every path deletion has returned.
        /// </summary>
        internal void Run(RestoreHandoffArguments arguments)
        {
            if (arguments == null) throw new ArgumentNullException("arguments");
            var manifest = manifests.Load(arguments.SignedManifestPath);
            // The parent id comes from the command line and must match the id inside the encrypted
            // manifest, which ties the process arguments to the manifest's contents.
            ValidateManifest(manifest, arguments.ParentProcessId, clock.UtcNow);
            foreach (var path in manifest.OwnedPaths) pathGuard.Validate(path);
            if (!parentWaiter.WaitForExit(manifest.ParentProcessId, ParentExitTimeout))
                throw new TimeoutException("The full restore parent process did not exit in time.");
            foreach (var path in manifest.OwnedPaths) cleaner.DeleteOwnedPath(path);
            manifests.Delete(arguments.SignedManifestPath);
        }

        /// <summary>
        /// All rules live in one condition that throws SecurityException without naming which rule
        /// failed. Both timestamps must have Kind Utc, and the manifest may not be dated in the
        /// future. Its age may be at most two minutes, so a manifest created at 10:00:00 passes at
        /// 10:02:00 and fails at 10:02:01. The token must be 64 lowercase hex characters, and the
        /// path list must hold one or two entries. Callers that pass the manifest's own CreatedUtc
        /// as utcNow get an age of zero, so only the structural rules apply in that case.
        /// </summary>
        internal static void ValidateManifest(RestoreHandoffManifest manifest, int expectedParentProcessId,
            DateTime utcNow)
        {
            if (manifest == null || manifest.SchemaVersion != 1 || manifest.ParentProcessId <= 0 ||
                manifest.ParentProcessId != expectedParentProcessId || manifest.CreatedUtc == default(DateTime) ||
                manifest.CreatedUtc.Kind != DateTimeKind.Utc || utcNow.Kind != DateTimeKind.Utc ||
                utcNow < manifest.CreatedUtc || utcNow - manifest.CreatedUtc > MaximumManifestAge ||
                !IsLowerHexToken(manifest.Token) || manifest.OwnedPaths == null ||
                manifest.OwnedPaths.Count == 0 || manifest.OwnedPaths.Count > 2)
            {
                throw new SecurityException("The full restore handoff manifest is invalid or expired.");
            }
            // Duplicates are detected ignoring case, so "C:\rt\A" and "C:\rt\a" count as the same
            // path and are rejected.
            var distinct = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in manifest.OwnedPaths)
            {
                if (string.IsNullOrWhiteSpace(path) || !distinct.Add(path))
                    throw new SecurityException("The full restore handoff path list is invalid.");
            }
        }

        /// <summary>
        /// Accepts only exactly 64 characters drawn from 0-9 and a-f. Uppercase hex is refused,
        /// which matches the "x2" formatting used by CryptographicHandoffTokenSource.
        /// </summary>
        private static bool IsLowerHexToken(string token)
        {
            if (token == null || token.Length != 64) return false;
            foreach (char value in token)
            {
                if (!((value >= '0' && value <= '9') || (value >= 'a' && value <= 'f'))) return false;
            }
            return true;
        }

        private static T Require<T>(T value, string parameterName) where T : class
        {
            if (value == null) throw new ArgumentNullException(parameterName);
            return value;
        }
    }

    /// <summary>
    /// Decides whether a path may be deleted. The path must be absolute and already canonical, and
    /// it must not be a drive root. It must not lie at or below the user profile, and it must lie
    /// at or below the runtime root or the install root. No existing component of the path may be a
    /// reparse point. Every rejection throws the same SecurityException.
    /// </summary>
    internal sealed class RestoreHandoffPathGuard : IRestoreHandoffPathGuard
    {
        private readonly string runtimeRoot;
        private readonly string installRoot;
        private readonly string userProfile;
        private readonly IRestoreHandoffPathInspector inspector;

        internal RestoreHandoffPathGuard(string runtimeRoot, string installRoot, string userProfile,
            IRestoreHandoffPathInspector inspector)
        {
            this.runtimeRoot = CanonicalRoot(runtimeRoot, "runtimeRoot");
            this.installRoot = CanonicalRoot(installRoot, "installRoot");
            this.userProfile = CanonicalRoot(userProfile, "userProfile");
            if (inspector == null) throw new ArgumentNullException("inspector");
            this.inspector = inspector;
        }

        /// <summary>
        /// Wildcards and relative paths are rejected before GetFullPath runs. Any exception from
        /// that parsing, other than the two fatal types, becomes the generic unsafe error.
        /// Requiring full to equal the input ignoring case rejects forms such as "C:\rt\x\..\y",
        /// which normalises to a different string. The root comparison trims separators from both
        /// sides, so "C:\" and "C:" are both treated as the bare drive root and refused. The
        /// user-profile exclusion is checked before the allowed roots, so it applies even if a root
        /// lies inside the profile.
        /// </summary>
        public void Validate(string path)
        {
            string full;
            try
            {
                if (string.IsNullOrWhiteSpace(path) || path.IndexOf('*') >= 0 || path.IndexOf('?') >= 0 ||
                    !Path.IsPathRooted(path)) throw Unsafe();
                full = Path.GetFullPath(path);
            }
            catch (SecurityException) { throw; }
            catch (Exception exception)
            {
                if (exception is OutOfMemoryException || exception is StackOverflowException) throw;
                throw Unsafe();
            }
            var root = Path.GetPathRoot(full);
            if (!string.Equals(full, path, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    root == null ? null : root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase) || IsAtOrBelow(full, userProfile) ||
                (!IsAtOrBelow(full, runtimeRoot) && !IsAtOrBelow(full, installRoot)) ||
                inspector.HasReparsePoint(full)) throw Unsafe();
        }

        /// <summary>
        /// Stores roots fully qualified and without trailing separators, so IsAtOrBelow can append
        /// exactly one separator when matching prefixes.
        /// </summary>
        private static string CanonicalRoot(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value))
                throw new ArgumentException("A rooted path is required.", parameterName);
            return Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Appending the separator stops a sibling with a shared prefix from matching: "C:\Prog\x"
        /// is below "C:\Prog", but "C:\Program\x" is not.
        /// </summary>
        private static bool IsAtOrBelow(string candidate, string root)
        {
            return string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase) ||
                candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static SecurityException Unsafe()
        {
            return new SecurityException("The full restore handoff path is unsafe.");
        }
    }

    internal sealed class FileSystemRestoreHandoffPathInspector : IRestoreHandoffPathInspector
    {
        /// <summary>
        /// Walks the path from its root outward and checks the attributes of every component that
        /// currently exists. For "C:\rt\a\b" it checks "C:\rt", "C:\rt\a" and "C:\rt\a\b", but not
        /// the drive root itself. Components that do not exist are skipped rather than treated as
        /// failures.
        /// </summary>
        public bool HasReparsePoint(string path)
        {
            var root = Path.GetPathRoot(path);
            var parts = path.Substring(root.Length).Split(new[] { Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                root = Path.Combine(root, part);
                if ((File.Exists(root) || Directory.Exists(root)) &&
                    (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) return true;
            }
            return false;
        }
    }

    internal sealed class SystemRestoreParentProcessWaiter : IRestoreParentProcessWaiter
    {
        /// <summary>
        /// Process.GetProcessById throws ArgumentException when no process has that id, and that
        /// case is reported as already exited. The checked cast throws OverflowException for
        /// timeouts longer than int.MaxValue milliseconds, which is about 24.8 days.
        /// </summary>
        public bool WaitForExit(int processId, TimeSpan timeout)
        {
            try
            {
                using (var process = System.Diagnostics.Process.GetProcessById(processId))
                    return process.WaitForExit(checked((int)timeout.TotalMilliseconds));
            }
            catch (ArgumentException) { return true; }
        }
    }

    internal sealed class SystemRestoreParentProcessKernel : IRestoreParentProcessKernel
    {
        /// <summary>
        /// Returns null rather than throwing when no process with the id is running. The caller
        /// owns the returned session and must dispose it to release the Process handle.
        /// </summary>
        public IRestoreParentProcessSession Open(int processId)
        {
            try { return new Session(System.Diagnostics.Process.GetProcessById(processId)); }
            catch (ArgumentException) { return null; }
        }

        private sealed class Session : IRestoreParentProcessSession
        {
            private readonly System.Diagnostics.Process process;
            internal Session(System.Diagnostics.Process process) { this.process = process; }
            /// <summary>
            /// Process.StartTime is in local time, so it is converted here to allow comparison with
            /// UTC values such as ParentProcessStartedUtc.
            /// </summary>
            public DateTime StartedUtc { get { return process.StartTime.ToUniversalTime(); } }
            public bool WaitForExit(TimeSpan timeout)
            {
                return process.WaitForExit(checked((int)timeout.TotalMilliseconds));
            }
            public void Dispose() { process.Dispose(); }
        }
    }

    internal static class RestoreHandoffEntropy
    {
        /// <summary>
        /// Fixed bytes passed as the optional entropy to every DPAPI call; Protect and Unprotect
        /// must use the same value, or decryption fails.
        /// </summary>
        internal static readonly byte[] Value = Encoding.UTF8.GetBytes("TALRANO-Full-Restore-Handoff-v1");
    }

    /// <summary>
    /// Uses LocalMachine scope, so the ciphertext can be decrypted by a process on the same machine
    /// whatever account it runs under, but not on another machine.
    /// </summary>
    internal sealed class DpapiRestoreHandoffDataProtector : IRestoreHandoffDataProtector
    {
        public byte[] Protect(byte[] plaintext)
        {
            if (plaintext == null) throw new ArgumentNullException("plaintext");
            return ProtectedData.Protect(plaintext, RestoreHandoffEntropy.Value,
                DataProtectionScope.LocalMachine);
        }
        public byte[] Unprotect(byte[] ciphertext)
        {
            if (ciphertext == null) throw new ArgumentNullException("ciphertext");
            return ProtectedData.Unprotect(ciphertext, RestoreHandoffEntropy.Value,
                DataProtectionScope.LocalMachine);
        }
    }

    /// <summary>
    /// Outer on-disk wrapper: a schema number plus the Base64 text of the DPAPI-protected manifest
    /// JSON. Both members are IsRequired, so deserialization fails if either is missing.
    /// </summary>
    [DataContract]
    internal sealed class RestoreHandoffEnvelope
    {
        internal const int CurrentSchemaVersion = 1;
        [DataMember(Order = 1, IsRequired = true)] public int SchemaVersion { get; set; }
        [DataMember(Order = 2, IsRequired = true)] public string Ciphertext { get; set; }
    }

    internal sealed class JsonRestoreHandoffEnvelopeSerializer :
        IStateDocumentSerializer<RestoreHandoffEnvelope>
    {
        public void Write(Stream stream, RestoreHandoffEnvelope envelope)
        {
            StrictDataContractJson.Write(stream, envelope);
        }
        public RestoreHandoffEnvelope Read(Stream stream)
        {
            return StrictDataContractJson.Read<RestoreHandoffEnvelope>(stream,
                "Restore handoff envelope is missing.");
        }
    }

    /// <summary>
    /// Saves and loads the handoff manifest as an encrypted envelope. The manifest is serialized to
    /// JSON, protected by the data protector, Base64-encoded and written through a
    /// SecureAtomicStateFile. Load reverses these steps and re-validates the result.
    /// </summary>
    internal sealed class RestoreHandoffManifestStore : IRestoreHandoffManifestStore,
        IRestoreHandoffManifestWriter
    {
        private const string TemporaryFilePrefix = "full-restore-handoff.";
        /// <summary>
        /// Limit on the Base64 ciphertext length in characters, checked in ValidateEnvelope.
        /// </summary>
        private const int MaximumCiphertextLength = 131072;
        private readonly bool secureDirectory;
        private readonly IRestoreHandoffDataProtector protector;
        private readonly IAtomicStateCommitter committer;
        private readonly TimeSpan mutexTimeout;

        internal RestoreHandoffManifestStore(bool secureDirectory)
            : this(secureDirectory, new DpapiRestoreHandoffDataProtector(), new FileAtomicStateCommitter(),
                TimeSpan.FromSeconds(15))
        {
        }

        internal RestoreHandoffManifestStore(bool secureDirectory, IRestoreHandoffDataProtector protector,
            IAtomicStateCommitter committer, TimeSpan mutexTimeout)
        {
            if (protector == null) throw new ArgumentNullException("protector");
            if (committer == null) throw new ArgumentNullException("committer");
            this.secureDirectory = secureDirectory;
            this.protector = protector;
            this.committer = committer;
            this.mutexTimeout = mutexTimeout;
        }

        /// <summary>
        /// Validates before writing so an invalid manifest never reaches disk. A null manifest
        /// yields parent id 0 and the default time, and fails on its null check. Because the
        /// manifest's own id and time are passed back in, this checks structure only and not age.
        /// </summary>
        public void Save(string path, RestoreHandoffManifest manifest)
        {
            RestoreHandoff.ValidateManifest(manifest, manifest == null ? 0 : manifest.ParentProcessId,
                manifest == null ? default(DateTime) : manifest.CreatedUtc);
            byte[] plaintext;
            using (var memory = new MemoryStream())
            {
                StrictDataContractJson.Write(memory, manifest);
                plaintext = memory.ToArray();
            }
            var encrypted = protector.Protect(plaintext);
            StateFile(path).Save(new RestoreHandoffEnvelope
            {
                SchemaVersion = RestoreHandoffEnvelope.CurrentSchemaVersion,
                Ciphertext = Convert.ToBase64String(encrypted)
            });
        }

        /// <summary>
        /// Every failure except the two fatal exception types is collapsed into one
        /// SecurityException. This includes a missing file, bad Base64, failed decryption, bad JSON
        /// and failed validation, so callers cannot tell these causes apart. The age check here is
        /// also self-referential, so RestoreHandoff.Run must still check age against the real
        /// clock.
        /// </summary>
        public RestoreHandoffManifest Load(string path)
        {
            try
            {
                var envelope = StateFile(path).Load();
                var encrypted = Convert.FromBase64String(envelope.Ciphertext);
                using (var memory = new MemoryStream(protector.Unprotect(encrypted), false))
                {
                    var manifest = StrictDataContractJson.Read<RestoreHandoffManifest>(memory,
                        "Restore handoff manifest is missing.");
                    RestoreHandoff.ValidateManifest(manifest, manifest.ParentProcessId, manifest.CreatedUtc);
                    return manifest;
                }
            }
            catch (Exception exception)
            {
                if (exception is OutOfMemoryException || exception is StackOverflowException) throw;
                throw new SecurityException("Restore handoff manifest validation failed.");
            }
        }

        public void Delete(string path) { StateFile(path).Delete(); }

        /// <summary>
        /// Builds a new state-file wrapper on every call from the validated path. The same path
        /// rules as the guard apply: absolute, no wildcards, and equal to its own full form
        /// ignoring case. The folder and file name are split out, and the envelope validator and
        /// mutex timeout are handed to the wrapper.
        /// </summary>
        private SecureAtomicStateFile<RestoreHandoffEnvelope> StateFile(string path)
        {
            string full;
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) ||
                    path.IndexOf('*') >= 0 || path.IndexOf('?') >= 0) throw new SecurityException();
                full = Path.GetFullPath(path);
            }
            catch (Exception exception)
            {
                if (exception is OutOfMemoryException || exception is StackOverflowException) throw;
                throw new SecurityException("Restore handoff manifest path is unsafe.");
            }
            if (!string.Equals(full, path, StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("Restore handoff manifest path is not canonical.");
            var folder = Path.GetDirectoryName(full);
            var fileName = Path.GetFileName(full);
            return new SecureAtomicStateFile<RestoreHandoffEnvelope>(folder, fileName,
                TemporaryFilePrefix, secureDirectory, new JsonRestoreHandoffEnvelopeSerializer(),
                committer, ValidateEnvelope, mutexTimeout);
        }

        /// <summary>
        /// Returns null when the envelope is acceptable and an error message otherwise. The length
        /// cap applies to the Base64 text before it is decoded.
        /// </summary>
        private static string ValidateEnvelope(RestoreHandoffEnvelope envelope)
        {
            var valid = envelope != null && envelope.SchemaVersion == RestoreHandoffEnvelope.CurrentSchemaVersion &&
                !string.IsNullOrWhiteSpace(envelope.Ciphertext) &&
                envelope.Ciphertext.Length <= MaximumCiphertextLength;
            return valid ? null : "Restore handoff envelope is invalid.";
        }
    }

    /// <summary>
    /// Produces 32 random bytes as 64 lowercase hex characters, matching the rule in
    /// IsLowerHexToken. For example, byte 0x0f formats as "0f", keeping every byte at two
    /// characters.
    /// </summary>
    internal sealed class CryptographicHandoffTokenSource : IRestoreHandoffTokenSource
    {
        public string CreateToken()
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            var token = new StringBuilder(64);
            foreach (var value in bytes) token.Append(value.ToString("x2"));
            return token.ToString();
        }
    }

    /// <summary>
    /// Puts the token into the manifest file name, so each handoff gets its own manifest file under
    /// the reports root.
    /// </summary>
    internal sealed class PreservedHandoffManifestPathProvider : IRestoreHandoffManifestPathProvider
    {
        private readonly string reportsRoot;
        internal PreservedHandoffManifestPathProvider(string reportsRoot)
        {
            if (string.IsNullOrWhiteSpace(reportsRoot))
                throw new ArgumentException("Reports root is required.", "reportsRoot");
            this.reportsRoot = Path.GetFullPath(reportsRoot);
        }
        public string CreatePath(string token)
        {
            return Path.Combine(reportsRoot, "full-restore-handoff-" + token + ".json");
        }
    }

    /// <summary>
    /// Starts the helper hidden and without the shell, and quotes each of the three arguments
    /// separately. The Process object is disposed immediately, so the launcher does not wait on or
    /// track the child.
    /// </summary>
    internal sealed class SystemRestoreHandoffProcessLauncher : IRestoreHandoffProcessLauncher
    {
        public void Start(string executablePath, string[] arguments)
        {
            if (arguments == null || arguments.Length != 3)
                throw new ArgumentException("Exact handoff arguments are required.", "arguments");
            var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = string.Join(" ", Array.ConvertAll(arguments, QuoteArgument)),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            });
            if (process == null) throw new InvalidOperationException("The restore handoff process did not start.");
            process.Dispose();
        }

        /// <summary>
        /// Refuses NUL, CR, LF and embedded double quotes, so a value cannot end its own quoted
        /// argument or add a new one. Everything else is wrapped in quotes unchanged.
        /// </summary>
        internal static string QuoteArgument(string value)
        {
            if (value == null || value.IndexOf('\0') >= 0 || value.IndexOf('\r') >= 0 ||
                value.IndexOf('\n') >= 0 || value.IndexOf('"') >= 0)
                throw new SecurityException("A handoff process argument is unsafe.");
            return "\"" + value + "\"";
        }
    }

    /// <summary>
    /// Parent side of the handoff. It builds the manifest, validates it against the real clock,
    /// saves it encrypted, and starts the helper with the arguments the helper expects.
    /// </summary>
    internal sealed class SecureRestoreHandoffLauncher : IRestoreHandoffLauncher
    {
        private readonly string executablePath;
        private readonly IRestoreHandoffManifestWriter manifests;
        private readonly IRestoreHandoffManifestPathProvider paths;
        private readonly IRestoreHandoffTokenSource tokens;
        private readonly IRestoreHandoffProcessLauncher processes;
        private readonly IClock clock;
        internal SecureRestoreHandoffLauncher(string executablePath, IRestoreHandoffManifestWriter manifests,
            IRestoreHandoffManifestPathProvider paths, IRestoreHandoffTokenSource tokens,
            IRestoreHandoffProcessLauncher processes, IClock clock)
        {
            this.executablePath = Path.GetFullPath(executablePath);
            this.manifests = manifests; this.paths = paths; this.tokens = tokens;
            this.processes = processes; this.clock = clock;
            if (manifests == null || paths == null || tokens == null || processes == null || clock == null)
                throw new ArgumentNullException("A complete restore handoff composition is required.");
        }

        /// <summary>
        /// The order matters here. Validation runs before Save, so a bad request creates no file.
        /// Save runs before Start, so the manifest exists when the helper reads it. The helper must
        /// load it within MaximumManifestAge of CreatedUtc. ParentProcessStartedUtc is stored in
        /// the manifest, but ValidateManifest does not check it.
        /// </summary>
        public void Launch(FullRestoreHandoffRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            var token = tokens.CreateToken();
            var manifest = new RestoreHandoffManifest
            {
                SchemaVersion = 1,
                ParentProcessId = request.ParentProcessId,
                CreatedUtc = clock.UtcNow,
                Token = token,
                OwnedPaths = new System.Collections.Generic.List<string>(request.OwnedPaths),
                ParentProcessStartedUtc = request.ParentProcessStartedUtc
            };
            RestoreHandoff.ValidateManifest(manifest, request.ParentProcessId, clock.UtcNow);
            var manifestPath = paths.CreatePath(token);
            manifests.Save(manifestPath, manifest);
            // These three values become the helper's command line: a mode switch, the parent id in
            // invariant digits, and the manifest path. The parent id is checked again on the
            // helper side against the id inside the manifest.
            processes.Start(executablePath, new[]
            {
                "--complete-restore-handoff",
                request.ParentProcessId.ToString(CultureInfo.InvariantCulture), manifestPath
            });
        }
    }

    /// <summary>
    /// Helper entry point. It parses the arguments and requires the manifest file's directory to
    /// equal the fully qualified reports root under common application data, ignoring case, before
    /// building the production composition and running the handoff.
    /// </summary>
    internal static class RestoreHandoffProgram
    {
        internal static int Run(string[] args)
        {
            RestoreHandoffArguments arguments;
            if (!RestoreHandoffArguments.TryParse(args, out arguments))
                throw new SecurityException("The restore handoff arguments are invalid.");
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var reports = ProductIdentity.GetReportsRoot(common);
            // GetDirectoryName does not normalise the path, so a manifest path reaching the
            // reports root through ".." segments gives a different folder string and is rejected.
            var folder = Path.GetDirectoryName(arguments.SignedManifestPath);
            if (!string.Equals(Path.GetFullPath(reports), folder, StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("The restore handoff manifest is outside the reports root.");
            return RestoreHandoffProductionComposition.Create(common).Handoff.Run(arguments);
        }
    }

    /// <summary>
    /// Outcome record for a handoff. The members marked EmitDefaultValue false are left out of the
    /// JSON when they are null, so only failures need to carry the error fields.
    /// </summary>
    [DataContract]
    internal sealed class RestoreHandoffResult
    {
        internal const int CurrentSchemaVersion = 1;
        [DataMember(Order = 1, IsRequired = true)] public int SchemaVersion { get; set; }
        [DataMember(Order = 2, IsRequired = true)] public string Token { get; set; }
        [DataMember(Order = 3, EmitDefaultValue = false)] public string ReportId { get; set; }
        [DataMember(Order = 4, IsRequired = true)] public DateTime CompletedUtc { get; set; }
        [DataMember(Order = 5, IsRequired = true)] public RestoreHandoffResultOutcome Outcome { get; set; }
        [DataMember(Order = 6, EmitDefaultValue = false)] public string ErrorCode { get; set; }
        [DataMember(Order = 7, EmitDefaultValue = false)] public string ExceptionType { get; set; }
        [DataMember(Order = 8, EmitDefaultValue = false)] public int? NativeErrorCode { get; set; }
        [DataMember(Order = 9, EmitDefaultValue = false)] public string TechnicalDetail { get; set; }
    }

    /// <summary>
    /// Record of a parent's readiness, tying the token and report id to the parent's process id and
    /// start time. All of its members are required when it is deserialized.
    /// </summary>
    [DataContract]
    internal sealed class RestoreParentReadyReceipt
    {
        internal const int CurrentSchemaVersion = 1;
        [DataMember(Order = 1, IsRequired = true)] public int SchemaVersion { get; set; }
        [DataMember(Order = 2, IsRequired = true)] public string Token { get; set; }
        [DataMember(Order = 3, IsRequired = true)] public string ReportId { get; set; }
        [DataMember(Order = 4, IsRequired = true)] public int ParentProcessId { get; set; }
        [DataMember(Order = 5, IsRequired = true)] public DateTime CreatedUtc { get; set; }
        [DataMember(Order = 6, IsRequired = true)] public DateTime ParentProcessStartedUtc { get; set; }
    }

    /// <summary>
    /// Immutable pairing of a processing file path, its file identity and its manifest. The
    /// constructor rejects a blank path, a null manifest, or an identity equal to the default
    /// ServiceFileIdentity value.
    /// </summary>
    internal sealed class RestoreHandoffClaim
    {
        internal RestoreHandoffClaim(string processingPath, ServiceFileIdentity processingIdentity,
            RestoreHandoffManifest manifest)
        {
            if (string.IsNullOrWhiteSpace(processingPath) || processingIdentity.Equals(default(ServiceFileIdentity)) ||
                manifest == null) throw new ArgumentException("A complete restore handoff claim is required.");
            ProcessingPath = processingPath;
            ProcessingIdentity = processingIdentity;
            Manifest = manifest;
        }

        internal string ProcessingPath { get; private set; }
        internal ServiceFileIdentity ProcessingIdentity { get; private set; }
        internal RestoreHandoffManifest Manifest { get; private set; }
    }

    /// <summary>
    /// Same invariants as RestoreHandoffClaim, but for a manifest file that is identified before it
    /// has been claimed.
    /// </summary>
    internal sealed class RestoreHandoffPreclaim
    {
        internal RestoreHandoffPreclaim(string manifestPath, ServiceFileIdentity manifestIdentity,
            RestoreHandoffManifest manifest)
        {
            if (string.IsNullOrWhiteSpace(manifestPath) ||
                manifestIdentity.Equals(default(ServiceFileIdentity)) ||
                manifest == null) throw new ArgumentException("A complete restore handoff preclaim is required.");
            ManifestPath = manifestPath;
            ManifestIdentity = manifestIdentity;
            Manifest = manifest;
        }

        internal string ManifestPath { get; private set; }
        internal ServiceFileIdentity ManifestIdentity { get; private set; }
        internal RestoreHandoffManifest Manifest { get; private set; }
    }

    /// <summary>
    /// Persisted progress for one handoff, with a separate completion flag for the runtime root and
    /// the install root. UpdatedUtc records when it was last written.
    /// </summary>
    [DataContract]
    internal sealed class RestoreHandoffJournal
    {
        internal const int CurrentSchemaVersion = 1;
        [DataMember(Order = 1, IsRequired = true)] public int SchemaVersion { get; set; }
        [DataMember(Order = 2, IsRequired = true)] public string Token { get; set; }
        [DataMember(Order = 3, IsRequired = true)] public string ReportId { get; set; }
        [DataMember(Order = 4, IsRequired = true)] public bool RuntimeRootCompleted { get; set; }
        [DataMember(Order = 5, IsRequired = true)] public bool InstallRootCompleted { get; set; }
        [DataMember(Order = 6, IsRequired = true)] public DateTime UpdatedUtc { get; set; }
    }
}
