/*
 * Registers the restore helper executable and its token directory, both named by the handoff
 * manifest, for deletion at the next restart. Before the helper is queued it is checked again
 * through the proof verifier. Before the directory is queued it must still be a real directory,
 * not a reparse point, with the volume and file identity recorded in the manifest. An item that no
 * longer exists is skipped, but a null observation is refused. Both deletions go through
 * MoveFileEx with a null destination and the delay-until-reboot flag, and a failed call surfaces
 * as a Win32Exception carrying the last error.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;

namespace UsbReadOnlyGuard;

/// <summary>
/// After the completed restore commit, registers the running helper and its
/// token directory for deletion at the next restart (MoveFileExW with
/// MOVEFILE_DELAY_UNTIL_REBOOT): a running image cannot delete itself.
/// </summary>
internal sealed class DelayedRestoreHelperCleanupScheduler : IRestoreHandoffCleanupScheduler
{
    private readonly IInstalledServiceFileBackend files;
    private readonly IRestoreHelperProofVerifier helperProof;

    internal DelayedRestoreHelperCleanupScheduler(
        IInstalledServiceFileBackend files,
        IRestoreHelperProofVerifier helperProof)
    {
        if (files == null || helperProof == null)
        {
            throw new ArgumentNullException("A complete restore helper cleanup composition is required.");
        }
        this.files = files;
        this.helperProof = helperProof;
    }

    public void Schedule(RestoreHandoffManifest manifest)
    {
        if (manifest == null)
        {
            throw new ArgumentNullException("manifest");
        }
        ServiceFileObservation helper = files.Observe(manifest.HelperPath);
        if (helper == null)
        {
            throw new SecurityException("The restore helper observation is missing.");
        }
        if (helper.Exists)
        {
            // Verification runs before queueing, so any exception from Verify stops the schedule
            // before the helper or the directory is queued.
            helperProof.Verify(manifest);
            DeleteAtRestart(manifest.HelperPath);
        }
        ServiceFileObservation directory = files.Observe(manifest.TokenDirectory);
        if (directory == null)
        {
            throw new SecurityException("The restore helper directory observation is missing.");
        }
        if (directory.Exists)
        {
            // The identity comparison refuses a directory that was replaced, or redirected through
            // a reparse point, after the manifest recorded it.
            if (!directory.IsDirectory || directory.IsReparsePoint ||
                !directory.Identity.Equals(new ServiceFileIdentity(
                    manifest.TokenDirectoryVolumeIdentity,
                    manifest.TokenDirectoryFileIdentity)))
            {
                throw new SecurityException("The restore helper directory changed before cleanup.");
            }
            DeleteAtRestart(manifest.TokenDirectory);
        }
    }

    private static void DeleteAtRestart(string path)
    {
        if (!FileNativeMethods.MoveFileEx(path, null, FileNativeMethods.MoveFileDelayUntilReboot))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }
}
