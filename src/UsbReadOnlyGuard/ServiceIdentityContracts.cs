/*
 * Checks from the client side that the named-pipe server is the expected running Windows service.
 * The probe gathers facts about the server process: its ID, whether it runs as LocalSystem, its
 * reported image path, the path resolved from an open handle on that image, and the file's
 * SHA-256. The authorizer captures a fresh expected identity on each call and compares every fact
 * against it, stopping at the first mismatch. CanonicalPath normalizes paths on both sides so they
 * can be compared exactly. Each rejection stores a readable reason in LastFailureReason; it is
 * reset on every call, so read it before calling the same instance again.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// A plain result holder filled by the probe. Sha256 holds lowercase hex, and
    /// FinalExecutablePath is taken from a handle on the opened image file.
    /// </summary>
    internal sealed class ServicePipeServerIdentity
    {
        internal uint ProcessId { get; set; }
        internal bool IsLocalSystem { get; set; }
        internal string ExecutablePath { get; set; }
        internal string FinalExecutablePath { get; set; }
        internal string Sha256 { get; set; }
    }

    internal static class ServiceExecutableIdentityValidator
    {
        /// <summary>
        /// Returns an absolute path that Path.GetFullPath leaves unchanged, or null. Null is
        /// returned for blank, relative or space-padded input, paths that would be rewritten, paths
        /// ending in a separator, and paths with a colon after the root. For example,
        /// C:\Svc\guard.exe is returned as is, while C:\Svc\..\guard.exe and C:\Svc\guard.exe:x
        /// both give null.
        /// </summary>
        internal static string CanonicalPath(string value)
        {
            if (string.IsNullOrWhiteSpace(value) ||
                !Path.IsPathRooted(value) ||
                !string.Equals(value, value.Trim(), StringComparison.Ordinal))
            {
                return null;
            }

            string candidate = value;
            // The extended-length prefix is removed so both forms compare equal. \\?\C:\a\b.exe
            // becomes C:\a\b.exe, and \\?\UNC\srv\share\b.exe becomes \\srv\share\b.exe.
            // GetFinalPathNameByFileHandle returns names in this prefixed form.
            if (candidate.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                candidate = @"\\" + candidate.Substring(8);
            else if (candidate.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
                candidate = candidate.Substring(4);

            try
            {
                string full = Path.GetFullPath(candidate);
                // The path is rejected rather than normalized if GetFullPath would change it
                // beyond letter case. A trailing separator leaves GetFileName empty, so a
                // directory-looking path also fails.
                if (!string.Equals(candidate, full, StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrEmpty(Path.GetFileName(full)))
                {
                    return null;
                }
                string root = Path.GetPathRoot(full);
                int rootLength = root == null ? 0 : root.Length;
                // The search starts after the root so the drive colon in C:\ is allowed, but any
                // later colon, such as a stream suffix on the file name, rejects the path.
                if (full.IndexOf(':', rootLength) >= 0) return null;
                return full;
            }
            catch (Exception failure)
            {
                // Fatal runtime failures are rethrown. Any other exception from path parsing
                // simply makes the path non-canonical.
                if (failure is OutOfMemoryException || failure is StackOverflowException)
                    throw;
                return null;
            }
        }
    }

    /// <summary>
    /// Compares the live pipe server with the expected service identity. The checks run in a fixed
    /// order: expected identity complete, probe capture, nonzero process ID, matching process ID,
    /// LocalSystem, canonical paths, path equality, then hash equality.
    /// </summary>
    internal sealed class WindowsServicePipeServerAuthorizer
        : IServicePipeServerAuthorizer,
          IServicePipeServerAuthorizationDiagnostics
    {
        private readonly IFreshServiceIdentityProvider identityProvider;
        private readonly IServicePipeServerIdentityProbe probe;
        /// <summary>
        /// Holds the reason for the most recent refusal of this instance. It is null after a
        /// success and is overwritten by every IsAuthorized call.
        /// </summary>
        private string lastFailureReason;

        public string LastFailureReason { get { return lastFailureReason; } }

        internal WindowsServicePipeServerAuthorizer(
            IFreshServiceIdentityProvider identityProvider)
            : this(
                identityProvider,
                new WindowsServicePipeServerIdentityProbe())
        {
        }

        internal WindowsServicePipeServerAuthorizer(
            IFreshServiceIdentityProvider identityProvider,
            IServicePipeServerIdentityProbe probe)
        {
            if (identityProvider == null) throw new ArgumentNullException("identityProvider");
            if (probe == null) throw new ArgumentNullException("probe");
            this.identityProvider = identityProvider;
            this.probe = probe;
        }

        public bool IsAuthorized(NamedPipeClientStream pipe)
        {
            lastFailureReason = null;
            if (pipe == null)
            {
                lastFailureReason = "The connected service pipe is missing.";
                return false;
            }
            try
            {
                // The expected identity is captured on every call, so the comparison uses the
                // service's state when the pipe connects, not a cached value.
                FreshServiceIdentity expected = identityProvider.Capture();
                if (!IsCompleteExpected(expected))
                {
                    lastFailureReason = DescribeIncompleteExpected(expected);
                    return false;
                }
                ServicePipeServerIdentity actual;
                if (!probe.TryCapture(pipe, out actual))
                {
                    IServicePipeServerIdentityProbeDiagnostics diagnostics =
                        probe as IServicePipeServerIdentityProbeDiagnostics;
                    // The probe's own reason is passed through when the probe exposes diagnostics
                    // and set one. Otherwise a generic message is used.
                    lastFailureReason =
                        diagnostics == null ||
                        string.IsNullOrEmpty(diagnostics.LastFailureReason)
                            ? "The service process identity could not be captured."
                            : diagnostics.LastFailureReason;
                    return false;
                }
                if (actual == null)
                {
                    lastFailureReason =
                        "The service process identity result is missing.";
                    return false;
                }
                if (actual.ProcessId == 0u)
                {
                    lastFailureReason =
                        "The named-pipe server reported process ID 0.";
                    return false;
                }
                // The server PID must equal the running service's PID. For example, a pipe served
                // by PID 4120 while the service runs as PID 3988 is refused, even if every other
                // fact would match.
                if (actual.ProcessId != expected.Service.ProcessId)
                {
                    lastFailureReason =
                        "The named-pipe server process does not match the fresh Windows " +
                        "service process. PipeProcessId=" + actual.ProcessId +
                        "; ServiceProcessId=" + expected.Service.ProcessId + ".";
                    return false;
                }
                if (!actual.IsLocalSystem)
                {
                    lastFailureReason =
                        "The named-pipe server process is not running as LocalSystem. " +
                        "ProcessId=" + actual.ProcessId + ".";
                    return false;
                }
                // Both paths must pass CanonicalPath. This also strips the \\?\ prefix from the
                // handle-derived final path, so it can equal a plain installed path.
                string processPath =
                    ServiceExecutableIdentityValidator.CanonicalPath(actual.ExecutablePath);
                string finalPath =
                    ServiceExecutableIdentityValidator.CanonicalPath(actual.FinalExecutablePath);
                if (processPath == null || finalPath == null)
                {
                    lastFailureReason =
                        "The service process executable path is not canonical. " +
                        "ProcessImage=" + (actual.ExecutablePath ?? "<null>") +
                        "; FinalImage=" + (actual.FinalExecutablePath ?? "<null>") + ".";
                    return false;
                }
                // The reported image name and the path resolved through the open file handle must
                // each equal the installed path, ignoring case. A process started through a
                // differently named link therefore fails here.
                if (!string.Equals(
                        expected.Installed.Path,
                        processPath,
                        StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(
                        expected.Installed.Path,
                        finalPath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    lastFailureReason =
                        "The service process executable path does not match the verified " +
                        "installed binary. Expected=" + expected.Installed.Path +
                        "; ProcessImage=" + processPath +
                        "; FinalImage=" + finalPath + ".";
                    return false;
                }
                // The hash comparison is ordinal and case-sensitive. The probe emits lowercase
                // hex, so the expected hash must also be lowercase to match.
                if (!string.Equals(
                        expected.Installed.Sha256,
                        actual.Sha256,
                        StringComparison.Ordinal))
                {
                    lastFailureReason =
                        "The service process executable hash does not match the verified " +
                        "installed binary. ExpectedSha256=" + expected.Installed.Sha256 +
                        "; ActualSha256=" + (actual.Sha256 ?? "<null>") + ".";
                    return false;
                }
                return true;
            }
            catch (Exception failure)
            {
                // Fatal exceptions propagate. Any other exception becomes a refusal whose reason
                // names the exception type and message, plus one level of inner exception when
                // present.
                if (failure is OutOfMemoryException ||
                    failure is StackOverflowException ||
                    failure is ThreadAbortException)
                {
                    throw;
                }
                lastFailureReason =
                    "Service identity verification raised " +
                    failure.GetType().FullName + ": " + failure.Message;
                if (failure.InnerException != null)
                {
                    lastFailureReason +=
                        " Inner=" + failure.InnerException.GetType().FullName + ": " +
                        failure.InnerException.Message;
                }
                return false;
            }
        }

        /// <summary>
        /// Builds a diagnostic line showing which parts of the expected identity are present, so an
        /// incomplete capture can be told apart from a mismatch.
        /// </summary>
        private static string DescribeIncompleteExpected(FreshServiceIdentity expected)
        {
            if (expected == null)
                return "The fresh owned-service identity is missing.";
            return "The fresh owned-service identity is incomplete. Ownership=" +
                (expected.Ownership != null) +
                "; Service=" + (expected.Service != null) +
                "; InstalledBinary=" + (expected.Installed != null) +
                "; ServiceState=" +
                (expected.Service == null ? "<null>" : expected.Service.State.ToString()) +
                "; ServiceProcessId=" +
                (expected.Service == null ? "<null>" : expected.Service.ProcessId.ToString()) +
                "; InstalledPath=" +
                (expected.Installed == null ? "<null>" : expected.Installed.Path ?? "<null>") +
                "; IsX64=" +
                (expected.Installed != null && expected.Installed.IsX64) +
                "; HasSha256=" +
                (expected.Installed != null && !string.IsNullOrEmpty(expected.Installed.Sha256)) +
                ".";
        }

        /// <summary>
        /// The expected identity counts as complete only if the service is Running with a nonzero
        /// PID, the installed binary is marked x64, its path passes CanonicalPath, and its hash is
        /// non-empty.
        /// </summary>
        private static bool IsCompleteExpected(FreshServiceIdentity expected)
        {
            return expected != null &&
                expected.Ownership != null &&
                expected.Service != null &&
                expected.Installed != null &&
                expected.Service.State == ServiceRunState.Running &&
                expected.Service.ProcessId != 0u &&
                expected.Installed.IsX64 &&
                ServiceExecutableIdentityValidator.CanonicalPath(
                    expected.Installed.Path) != null &&
                !string.IsNullOrEmpty(expected.Installed.Sha256);
        }
    }

    /// <summary>
    /// Gathers identity facts about the process serving a pipe the client has connected to. On
    /// failure it records a reason that includes the last Win32 error.
    /// </summary>
    internal sealed class WindowsServicePipeServerIdentityProbe
        : IServicePipeServerIdentityProbe,
          IServicePipeServerIdentityProbeDiagnostics
    {
        private string lastFailureReason;

        public string LastFailureReason { get { return lastFailureReason; } }

        /// <summary>
        /// Steps run in order: get the server PID, open the process, confirm the handle matches
        /// that PID, read the image path, read the token, then open and hash the image file. The
        /// first failure stops the sequence and leaves identity null.
        /// </summary>
        public bool TryCapture(
            NamedPipeClientStream pipe,
            out ServicePipeServerIdentity identity)
        {
            identity = null;
            lastFailureReason = null;
            uint processId;
            if (!NativeMethods.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out processId)
                || processId == 0u)
            {
                lastFailureReason =
                    "GetNamedPipeServerProcessId failed. Win32Error=" +
                    Marshal.GetLastWin32Error() + "; ProcessId=" + processId + ".";
                return false;
            }
            // Limited query access is enough for the image name and token queries. The handle is
            // disposed when the using block ends.
            using (SafeKernelHandle process = NativeMethods.OpenProcess(
                NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION,
                false,
                processId))
            {
                // Re-reading the PID from the opened handle confirms that the handle refers to the
                // process the pipe reported.
                if (process == null || process.IsInvalid || NativeMethods.GetProcessId(process) != processId)
                {
                    lastFailureReason =
                        "The named-pipe server process could not be opened or rebound " +
                        "to the reported process ID. ProcessId=" + processId +
                        "; Win32Error=" + Marshal.GetLastWin32Error() + ".";
                    return false;
                }
                string processPath = QueryProcessImage(process);
                if (processPath == null)
                {
                    lastFailureReason =
                        "QueryFullProcessImageName failed for the named-pipe server. " +
                        "ProcessId=" + processId +
                        "; Win32Error=" + Marshal.GetLastWin32Error() + ".";
                    return false;
                }
                bool isLocalSystem;
                if (!TryReadSystemToken(process, out isLocalSystem))
                {
                    lastFailureReason =
                        "The named-pipe server process token could not be read. ProcessId=" +
                        processId + "; Win32Error=" + Marshal.GetLastWin32Error() + ".";
                    return false;
                }
                string finalPath;
                string sha256;
                string hashFailure;
                if (!TryCaptureExecutable(
                        processPath,
                        out finalPath,
                        out sha256,
                        out hashFailure))
                {
                    lastFailureReason = hashFailure;
                    return false;
                }
                identity = new ServicePipeServerIdentity
                {
                    ProcessId = processId,
                    IsLocalSystem = isLocalSystem,
                    ExecutablePath = processPath,
                    FinalExecutablePath = finalPath,
                    Sha256 = sha256
                };
                return true;
            }
        }

        /// <summary>
        /// The buffer holds 32768 characters. Flag 0 requests the Win32 path form rather than the
        /// native device form. Null is returned when the query fails or writes no characters.
        /// </summary>
        internal static string QueryProcessImage(SafeKernelHandle process)
        {
            StringBuilder path = new StringBuilder(32768);
            // The size goes in as the buffer capacity and comes back as the number of characters
            // written.
            uint size = (uint)path.Capacity;
            if (!NativeMethods.QueryFullProcessImageName(process, 0u, path, ref size) || size == 0u)
                return null;
            return path.ToString();
        }

        /// <summary>
        /// Returns false only when the token cannot be opened. Otherwise it returns true and sets
        /// isLocalSystem according to whether the token's user SID is LocalSystem.
        /// </summary>
        private static bool TryReadSystemToken(SafeKernelHandle process, out bool isLocalSystem)
        {
            isLocalSystem = false;
            SafeKernelHandle token;
            if (!NativeMethods.OpenProcessToken(
                    process,
                    NativeMethods.TOKEN_QUERY,
                    out token))
            {
                return false;
            }
            // The token handle stays open for as long as the WindowsIdentity built from it is in
            // use. Both are disposed together.
            using (token)
            using (WindowsIdentity identity = new WindowsIdentity(token.DangerousGetHandle()))
            {
                SecurityIdentifier localSystem = new SecurityIdentifier(
                    WellKnownSidType.LocalSystemSid,
                    null);
                isLocalSystem = identity.User != null && identity.User.Equals(localSystem);
                return true;
            }
        }

        /// <summary>
        /// Opens the image file once and takes both the resolved final path and the SHA-256 from
        /// that same handle, so they describe the same file. The share mode omits Write, so other
        /// opens that ask for write access fail while the file is being hashed.
        /// </summary>
        private static bool TryCaptureExecutable(
            string path,
            out string finalExecutablePath,
            out string sha256,
            out string failureReason)
        {
            finalExecutablePath = null;
            sha256 = null;
            failureReason = null;
            try
            {
                using (FileStream stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Delete))
                {
                    StringBuilder finalPath = new StringBuilder(32768);
                    uint length = NativeMethods.GetFinalPathNameByFileHandle(
                        stream.SafeFileHandle,
                        finalPath,
                        (uint)finalPath.Capacity,
                        0u);
                    // Zero means the call failed. A value at or above the capacity means the
                    // buffer was too small, because the API then returns the size it would need.
                    if (length == 0u || length >= finalPath.Capacity)
                    {
                        failureReason =
                            "GetFinalPathNameByFileHandle failed for the service executable. " +
                            "Path=" + path + "; Win32Error=" + Marshal.GetLastWin32Error() + ".";
                        return false;
                    }
                    byte[] bytes;
                    using (SHA256 algorithm = SHA256.Create())
                    {
                        // The stream is still at position 0 because the path query does not read
                        // from it, so the whole file is hashed.
                        bytes = algorithm.ComputeHash(stream);
                    }
                    StringBuilder hex = new StringBuilder(bytes.Length * 2);
                    // Each byte becomes two lowercase hex digits, so the 32-byte SHA-256 digest
                    // becomes 64 characters.
                    foreach (byte value in bytes) hex.Append(value.ToString("x2"));
                    Array.Clear(bytes, 0, bytes.Length);
                    finalExecutablePath = finalPath.ToString();
                    sha256 = hex.ToString();
                    return true;
                }
            }
            catch (Exception failure)
            {
                // Fatal exceptions are rethrown. Any other exception while opening or hashing is
                // reported through failureReason.
                if (failure is OutOfMemoryException || failure is StackOverflowException ||
                    failure is ThreadAbortException)
                {
                    throw;
                }
                failureReason =
                    "The service executable could not be opened and hashed. Path=" +
                    (path ?? "<null>") + "; Exception=" + failure.GetType().FullName +
                    ": " + failure.Message;
                return false;
            }
        }
    }
}
