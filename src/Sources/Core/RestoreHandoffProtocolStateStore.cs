/*
 * Persists three kinds of restore handoff state: the parent-ready receipt, the helper result and
 * the deletion journal. Each is a JSON file under the reports root, named by a fixed prefix plus
 * the handoff token. Every access builds a fresh SecureAtomicStateFile that shares the committer,
 * the mutex timeout and the validator for its kind. The parent saves the receipt and the helper
 * checks it, either within a time window for a live run or by identity alone for recovery. The
 * journal records which of the two restore roots has been deleted and advances one root at a time,
 * refusing an update if the stored flags changed in between.
 */
using System;
using System.IO;
using System.Security;

namespace UsbReadOnlyGuard;

/// <summary>
/// Keeps the restore handoff protocol state under the reports root: the
/// parent-ready receipt, the helper result and the deletion journal, one
/// secure state file of each per handoff token.
/// </summary>
internal sealed class RestoreHandoffProtocolStateStore
    : IRestoreParentReadyWriter,
      IRestoreParentReadyReader,
      IRestoreHandoffResultWriter,
      IRestoreHandoffJournalStore
{
    /// <summary>
    /// A receipt may be as old as a manifest can be plus the time allowed for the parent to exit;
    /// if those were 10 and 2 minutes, a receipt older than 12 minutes is stale.
    /// </summary>
    private static readonly TimeSpan MaximumReceiptAge =
        RestoreHandoff.MaximumManifestAge + RestoreHandoff.ParentExitTimeout;

    private readonly string reportsRoot;
    private readonly bool secureDirectory;
    private readonly IAtomicStateCommitter committer;
    private readonly IClock clock;
    private readonly TimeSpan mutexTimeout;

    /// <summary>
    /// Production defaults: a file-based committer, the system clock and a 15 second mutex timeout.
    /// </summary>
    internal RestoreHandoffProtocolStateStore(string reportsRoot, bool secureDirectory)
        : this(reportsRoot, secureDirectory, new FileAtomicStateCommitter(), new SystemClock(), TimeSpan.FromSeconds(15))
    {
    }

    internal RestoreHandoffProtocolStateStore(
        string reportsRoot,
        bool secureDirectory,
        IAtomicStateCommitter committer,
        IClock clock,
        TimeSpan mutexTimeout)
    {
        if (string.IsNullOrWhiteSpace(reportsRoot))
        {
            throw new ArgumentException("Reports root is required.", "reportsRoot");
        }
        if (committer == null)
        {
            throw new ArgumentNullException("committer");
        }
        if (clock == null)
        {
            throw new ArgumentNullException("clock");
        }
        // Normalized to an absolute path so every state file resolves under the same root whatever
        // the working directory is.
        this.reportsRoot = Path.GetFullPath(reportsRoot);
        this.secureDirectory = secureDirectory;
        this.committer = committer;
        this.clock = clock;
        this.mutexTimeout = mutexTimeout;
    }

    public void Save(RestoreParentReadyReceipt receipt)
    {
        string error = ValidateReceipt(receipt);
        if (error != null)
        {
            throw new ArgumentException(error, "receipt");
        }
        // The receipt's own token chooses the file, and validation runs first, so an invalid
        // receipt never reaches the file layer.
        ReceiptFile(receipt.Token).Save(receipt, "receipt");
    }

    /// <summary>Live helper run: the receipt must match and belong to this handoff's time window.</summary>
    public void Require(string token, string reportId, int parentProcessId, DateTime parentProcessStartedUtc)
    {
        RestoreParentReadyReceipt receipt = RequireMatchingReceipt(
            token, reportId, parentProcessId, parentProcessStartedUtc);
        DateTime utcNow = clock.UtcNow;
        // Refuses a non-UTC clock reading, a clock earlier than the receipt's creation, and a
        // receipt older than MaximumReceiptAge; an age of exactly the maximum still passes because
        // the test is strictly greater.
        if (utcNow.Kind != DateTimeKind.Utc ||
            utcNow < receipt.CreatedUtc ||
            utcNow - receipt.CreatedUtc > MaximumReceiptAge)
        {
            throw new SecurityException("The restore parent-ready receipt is stale.");
        }
    }

    /// <summary>Recovery run: the durable receipt must match; its age is not bounded.</summary>
    public void RequirePersistent(string token, string reportId, int parentProcessId, DateTime parentProcessStartedUtc)
    {
        RequireMatchingReceipt(token, reportId, parentProcessId, parentProcessStartedUtc);
    }

    public void Write(RestoreHandoffResult result)
    {
        string error = ValidateResult(result);
        if (error != null)
        {
            throw new ArgumentException(error, "result");
        }
        ResultFile(result.Token).Save(result, "result");
    }

    public RestoreHandoffJournal LoadOrCreate(RestoreHandoffManifest manifest)
    {
        RequireManifest(manifest);
        // A journal built by this factory starts with both roots pending and is stamped with the
        // current clock.
        RestoreHandoffJournal journal = JournalFile(manifest.Token).LoadOrCreate(delegate
        {
            return new RestoreHandoffJournal
            {
                SchemaVersion = RestoreHandoffJournal.CurrentSchemaVersion,
                Token = manifest.Token,
                ReportId = manifest.ReportId,
                RuntimeRootCompleted = false,
                InstallRootCompleted = false,
                UpdatedUtc = clock.UtcNow
            };
        });
        // A loaded journal is checked too, so a file whose contents name another token or report
        // is refused rather than reused.
        RequireJournalFor(journal, manifest.Token, manifest.ReportId);
        return journal;
    }

    public RestoreHandoffJournal LoadExisting(RestoreHandoffManifest manifest)
    {
        RequireManifest(manifest);
        RestoreHandoffJournal journal;
        // Unlike LoadOrCreate, a missing or null journal is an error here.
        if (!JournalFile(manifest.Token).TryLoad(out journal) || journal == null)
        {
            throw new SecurityException("The restore handoff journal is missing.");
        }
        RequireJournalFor(journal, manifest.Token, manifest.ReportId);
        return journal;
    }

    public bool IsCompleted(RestoreHandoffJournal journal, string path)
    {
        if (journal == null)
        {
            throw new ArgumentNullException("journal");
        }
        // Any path that is not the runtime root counts as the install root; IsRuntimeRoot throws
        // for a path that is neither.
        return IsRuntimeRoot(path) ? journal.RuntimeRootCompleted : journal.InstallRootCompleted;
    }

    public RestoreHandoffJournal MarkCompleted(RestoreHandoffJournal journal, string path, DateTime completedUtc)
    {
        if (journal == null)
        {
            throw new ArgumentNullException("journal");
        }
        if (completedUtc.Kind != DateTimeKind.Utc || completedUtc.Ticks <= 0)
        {
            throw new ArgumentException("A UTC completion time is required.", "completedUtc");
        }
        // Resolved before the update so an unknown path throws without touching the journal file.
        bool runtimeRoot = IsRuntimeRoot(path);
        return JournalFile(journal.Token).Update(delegate(RestoreHandoffJournal current)
        {
            RequireJournalFor(current, journal.Token, journal.ReportId);
            // The caller's copy must still agree with both stored flags; if another writer marked
            // a root in between, the update is refused rather than merged.
            if (current.RuntimeRootCompleted != journal.RuntimeRootCompleted ||
                current.InstallRootCompleted != journal.InstallRootCompleted)
            {
                throw new SecurityException("The restore handoff journal changed concurrently.");
            }
            // Flags only turn on: marking the runtime root sets RuntimeRootCompleted and keeps the
            // stored InstallRootCompleted, and marking the install root does the reverse.
            return new RestoreHandoffJournal
            {
                SchemaVersion = RestoreHandoffJournal.CurrentSchemaVersion,
                Token = current.Token,
                ReportId = current.ReportId,
                RuntimeRootCompleted = current.RuntimeRootCompleted || runtimeRoot,
                InstallRootCompleted = current.InstallRootCompleted || !runtimeRoot,
                UpdatedUtc = completedUtc
            };
        });
    }

    private RestoreParentReadyReceipt RequireMatchingReceipt(
        string token,
        string reportId,
        int parentProcessId,
        DateTime parentProcessStartedUtc)
    {
        RestoreParentReadyReceipt receipt;
        if (!ReceiptFile(token).TryLoad(out receipt) || receipt == null)
        {
            throw new SecurityException("The restore parent-ready receipt is missing.");
        }
        // Ordinal string comparisons plus the exact process ID and start time tie the receipt to
        // one parent process instance, so a reused process ID with a different start time does not
        // match.
        if (!string.Equals(receipt.Token, token, StringComparison.Ordinal) ||
            !string.Equals(receipt.ReportId, reportId, StringComparison.Ordinal) ||
            receipt.ParentProcessId != parentProcessId ||
            receipt.ParentProcessStartedUtc != parentProcessStartedUtc)
        {
            throw new SecurityException("The restore parent-ready receipt does not match the handoff.");
        }
        return receipt;
    }

    private static void RequireManifest(RestoreHandoffManifest manifest)
    {
        if (manifest == null)
        {
            throw new ArgumentNullException("manifest");
        }
        // Token and report ID are checked before any file name is built from the token.
        if (!RestoreHandoffToken.IsValid(manifest.Token) || !AuthoritativeRestoreHandoff.IsReportId(manifest.ReportId))
        {
            throw new SecurityException("The restore handoff manifest identity is invalid.");
        }
    }

    private static void RequireJournalFor(RestoreHandoffJournal journal, string token, string reportId)
    {
        if (journal == null ||
            !string.Equals(journal.Token, token, StringComparison.Ordinal) ||
            !string.Equals(journal.ReportId, reportId, StringComparison.Ordinal))
        {
            throw new SecurityException("The restore handoff journal belongs to another handoff.");
        }
    }

    // Throws for any path but the runtime and install roots.
    private static bool IsRuntimeRoot(string path)
    {
        return AuthoritativeRestoreHandoff.RestoreRootTarget(path) == "runtime-root";
    }

    private SecureAtomicStateFile<RestoreParentReadyReceipt> ReceiptFile(string token)
    {
        // Each state file is built anew per call, so no file object or lock outlives a single
        // operation of this store.
        return new SecureAtomicStateFile<RestoreParentReadyReceipt>(
            reportsRoot, FileName("full-restore-parent-ready-", token), "full-restore-parent-ready.",
            secureDirectory, new JsonRestoreParentReadySerializer(), committer, ValidateReceipt, mutexTimeout);
    }

    private SecureAtomicStateFile<RestoreHandoffResult> ResultFile(string token)
    {
        return new SecureAtomicStateFile<RestoreHandoffResult>(
            reportsRoot, FileName("full-restore-handoff-result-", token), "full-restore-handoff-result.",
            secureDirectory, new JsonRestoreHandoffResultSerializer(), committer, ValidateResult, mutexTimeout);
    }

    private SecureAtomicStateFile<RestoreHandoffJournal> JournalFile(string token)
    {
        return new SecureAtomicStateFile<RestoreHandoffJournal>(
            reportsRoot, FileName("full-restore-handoff-journal-", token), "full-restore-handoff-journal.",
            secureDirectory, new JsonRestoreHandoffJournalSerializer(), committer, ValidateJournal, mutexTimeout);
    }

    private static string FileName(string prefix, string token)
    {
        // Validated before it becomes part of a file name, so only a token accepted by
        // RestoreHandoffToken.IsValid reaches the path.
        if (!RestoreHandoffToken.IsValid(token))
        {
            throw new SecurityException("The restore handoff token is invalid.");
        }
        return prefix + token + ".json";
    }

    private static string ValidateReceipt(RestoreParentReadyReceipt receipt)
    {
        if (receipt == null ||
            receipt.SchemaVersion != RestoreParentReadyReceipt.CurrentSchemaVersion ||
            !RestoreHandoffToken.IsValid(receipt.Token) ||
            !AuthoritativeRestoreHandoff.IsReportId(receipt.ReportId) ||
            receipt.ParentProcessId <= 0 ||
            !IsUtc(receipt.CreatedUtc) ||
            !IsUtc(receipt.ParentProcessStartedUtc))
        {
            return "Restore parent-ready receipt is invalid.";
        }
        return null;
    }

    private static string ValidateResult(RestoreHandoffResult result)
    {
        if (result == null ||
            result.SchemaVersion != RestoreHandoffResult.CurrentSchemaVersion ||
            !RestoreHandoffToken.IsValid(result.Token) ||
            (result.ReportId != null && !AuthoritativeRestoreHandoff.IsReportId(result.ReportId)) ||
            !IsUtc(result.CompletedUtc) ||
            !Enum.IsDefined(typeof(RestoreHandoffResultOutcome), result.Outcome))
        {
            return "Restore handoff result is invalid.";
        }
        return null;
    }

    private static string ValidateJournal(RestoreHandoffJournal journal)
    {
        if (journal == null ||
            journal.SchemaVersion != RestoreHandoffJournal.CurrentSchemaVersion ||
            !RestoreHandoffToken.IsValid(journal.Token) ||
            !AuthoritativeRestoreHandoff.IsReportId(journal.ReportId) ||
            !IsUtc(journal.UpdatedUtc))
        {
            return "Restore handoff journal is invalid.";
        }
        return null;
    }

    private static bool IsUtc(DateTime value)
    {
        // Requiring positive ticks refuses a zero DateTime even when its Kind is UTC.
        return value.Kind == DateTimeKind.Utc && value.Ticks > 0;
    }
}
