/*
 * Starts the restore helper in recovery mode, after checking that its path is rooted and the token
 * is valid. The recovery argument and the token are each quoted by the shared launcher's
 * QuoteArgument. The child runs hidden without the shell. The process object is disposed right
 * away because the launcher neither waits for the helper nor reads its exit code.
 */
using System;
using System.Diagnostics;

namespace UsbReadOnlyGuard
{
    /// <summary>Starts the staged restore helper as "--complete-restore-recovery &lt;token&gt;".</summary>
    internal sealed class SystemRestoreHandoffRecoveryProcessLauncher : IRestoreHandoffRecoveryProcessLauncher
    {
        public void StartRecovery(string executablePath, string token)
        {
            // A rooted path keeps the helper from being resolved relative to the working
            // directory.
            if (string.IsNullOrWhiteSpace(executablePath) || !System.IO.Path.IsPathRooted(executablePath)) {
                throw new ArgumentException("A rooted helper path is required.", "executablePath");
            }

            if (!RestoreHandoffToken.IsValid(token)) {
                throw new System.Security.SecurityException("The restore recovery token is invalid.");
            }

            Process process = Process.Start(new ProcessStartInfo {
                FileName = executablePath,
                Arguments = SystemRestoreHandoffProcessLauncher.QuoteArgument(ProductIdentity.FullRestoreRecoveryArgument) + " " +
                    SystemRestoreHandoffProcessLauncher.QuoteArgument(token),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // A null process means no process was started, which is reported as a failure.
            if (process == null) {
                throw new InvalidOperationException("The restore recovery process did not start.");
            }

            process.Dispose();
        }
    }
}
