/*
 * Stores one completion marker file in the given root through SecureAtomicStateFile. Validation
 * uses FullRestoreCompletionMarkerValidator with DateTime.MaxValue, so no completion time is
 * treated as too late. Save throws ArgumentException with the validator's message for an invalid
 * marker, and nothing is written. Delete gives the state file a predicate that matches the stored
 * marker to the expected one.
 */
using System;

namespace UsbReadOnlyGuard
{
/// <summary>
/// Keeps the full restore completion marker in the Preserved root, so it
/// survives the deletion of the runtime and install roots.
/// </summary>
internal sealed class FullRestoreCompletionStore : IFullRestoreCompletionStore
{
    internal const string CanonicalStateFileName = "full-restore-completed.json";
    private const string TemporaryFilePrefix = "full-restore-completed.";
    private readonly SecureAtomicStateFile<FullRestoreCompletionMarker> stateFile;

    /// <summary>
    /// Default wiring: file-based committer and a 15-second lock timeout.
    /// </summary>
    internal FullRestoreCompletionStore(string preservedRoot, bool secureDirectory)
        : this(preservedRoot, secureDirectory, new FileAtomicStateCommitter(), TimeSpan.FromSeconds(15))
    {
    }

    /// <summary>
    /// Lets the committer and the lock timeout be supplied. A blank root or a null committer
    /// throws.
    /// </summary>
    internal FullRestoreCompletionStore(string preservedRoot, bool secureDirectory, IAtomicStateCommitter committer, TimeSpan mutexTimeout)
    {
        if (string.IsNullOrWhiteSpace(preservedRoot)) throw new ArgumentException("Preserved root is required.", "preservedRoot");
        if (committer == null) throw new ArgumentNullException("committer");
        stateFile = new SecureAtomicStateFile<FullRestoreCompletionMarker>(
            preservedRoot,
            CanonicalStateFileName,
            TemporaryFilePrefix,
            secureDirectory,
            new JsonFullRestoreCompletionMarkerSerializer(),
            committer,
            delegate(FullRestoreCompletionMarker marker) { return FullRestoreCompletionMarkerValidator.GetError(marker, DateTime.MaxValue); },
            mutexTimeout);
    }

    public bool TryLoad(out FullRestoreCompletionMarker marker)
    {
        return stateFile.TryLoad(out marker);
    }

    public void Save(FullRestoreCompletionMarker marker)
    {
        string error = FullRestoreCompletionMarkerValidator.GetError(marker, DateTime.MaxValue);
        if (error != null) throw new ArgumentException(error, "marker");
        stateFile.Save(marker, "marker");
    }

    public void Delete(FullRestoreCompletionMarker expected)
    {
        if (expected == null) throw new ArgumentNullException("expected");
        stateFile.Delete(delegate(FullRestoreCompletionMarker current)
        {
            // Only status, completion time and final report id are compared, so a marker that
            // differs only in schema or product fields still matches.
            return current != null &&
                current.Status == expected.Status &&
                current.CompletedUtc == expected.CompletedUtc &&
                string.Equals(current.FinalReportId, expected.FinalReportId, StringComparison.Ordinal);
        });
    }
}
}
