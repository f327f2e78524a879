/*
 * Stores one protection transaction as a JSON state file by wrapping SecureAtomicStateFile;
 * Exists, Load, Save and Delete delegate to it directly. Every constructor funnels into the last
 * one. The earlier constructors supply defaults for the serializer, committer, temporary-name
 * factory, mutex timeout and journal evidence inspector. The last one wires in a validator
 * delegate, a filter for leftover temporary files and a mutex name derived from the directory.
 * Temporary files are named with the prefix protection-state., a random 32-digit lowercase hex
 * token, then .tmp. Other names with that prefix and suffix are classed as older leftovers.
 */
namespace UsbReadOnlyGuard;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Persists the service operation transaction with crash-safe, mutex-protected atomic replacement.
/// </summary>
internal sealed class ProtectionStateStore : IProtectionStateStore
{
    /// <summary>
    /// Default wait for the directory mutex, used by the two constructors that take no timeout.
    /// </summary>
    private static readonly TimeSpan DefaultMutexTimeout = TimeSpan.FromSeconds(15);
    internal const string CanonicalStateFileName = "protection-state.json";
    private const string LegacyTemporaryFileName = "protection-state.tmp";
    private const string TemporaryFilePrefix = "protection-state.";
    private const string TemporaryFileSuffix = ".tmp";
    private readonly SecureAtomicStateFile<ProtectionTransaction> stateFile;

    internal ProtectionStateStore(string directory, bool secureDirectory)
        : this(directory, secureDirectory,
            new JsonProtectionTransactionSerializer(), new FileProtectionJournalCommitter(),
            CreateUniqueTemporaryFileName, DefaultMutexTimeout)
    {
    }

    internal ProtectionStateStore(
        string directory,
        bool secureDirectory,
        IServiceUpdateJournalEvidenceInspector journalEvidenceInspector)
        : this(
            directory,
            secureDirectory,
            new JsonProtectionTransactionSerializer(journalEvidenceInspector),
            new FileProtectionJournalCommitter(),
            CreateUniqueTemporaryFileName,
            DefaultMutexTimeout,
            journalEvidenceInspector)
    {
    }

    internal ProtectionStateStore(
        string directory,
        bool secureDirectory,
        IProtectionTransactionSerializer serializer,
        IProtectionJournalCommitter committer,
        Func<string> temporaryFileNameFactory,
        TimeSpan mutexTimeout)
        : this(
            directory,
            secureDirectory,
            serializer,
            committer,
            temporaryFileNameFactory,
            mutexTimeout,
            new FileSystemServiceUpdateJournalEvidenceInspector())
    {
    }

    internal ProtectionStateStore(
        string directory,
        bool secureDirectory,
        IProtectionTransactionSerializer serializer,
        IProtectionJournalCommitter committer,
        Func<string> temporaryFileNameFactory,
        TimeSpan mutexTimeout,
        IServiceUpdateJournalEvidenceInspector journalEvidenceInspector)
    {
        // Only the name factory and the inspector are null-checked here; the other arguments pass
        // straight to SecureAtomicStateFile.
        if (temporaryFileNameFactory == null)
        {
            throw new ArgumentNullException("temporaryFileNameFactory");
        }
        if (journalEvidenceInspector == null)
        {
            throw new ArgumentNullException("journalEvidenceInspector");
        }
        stateFile = new SecureAtomicStateFile<ProtectionTransaction>(
            directory,
            CanonicalStateFileName,
            TemporaryFilePrefix,
            secureDirectory,
            serializer,
            committer,
            delegate(ProtectionTransaction transaction)
            {
                // The delegate captures journalEvidenceInspector, so validation uses the same
                // inspector that was passed to this constructor.
                return ProtectionTransactionValidator.GetError(transaction, journalEvidenceInspector);
            },
            mutexTimeout,
            temporaryFileNameFactory,
            IsLegacyCleanupTemporaryFileName,
            new FileSystemStatePathInspector(),
            true,
            GetValidatedLegacyMutexName(directory));
    }

    public bool Exists { get { return stateFile.Exists; } }

    public ProtectionTransaction Load()
    {
        return stateFile.Load();
    }

    public void Save(ProtectionTransaction transaction)
    {
        stateFile.Save(transaction, "transaction");
    }

    public void Delete()
    {
        stateFile.Delete();
    }

    /// <summary>
    /// Returns the canonical system-wide mutex name for a transaction state directory.
    /// </summary>
    internal static string GetMutexName(string directory)
    {
        if (directory == null)
        {
            throw new ArgumentNullException("directory");
        }
        // Normalizes so that different spellings of one directory share a mutex: full path,
        // trailing separators removed, upper-cased invariantly. For example, C:\Data\ and c:\data
        // both become C:\DATA.
        string normalized = Path.GetFullPath(directory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();
        byte[] hash;
        using (SHA256 sha = SHA256.Create())
        {
            // The SHA-256 digest gives a fixed-length name whatever the path length: 64 lowercase
            // hex characters after the Global\ prefix. That prefix places the mutex in the
            // machine-wide namespace shared across sessions.
            hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
        }
        StringBuilder builder = new StringBuilder(@"Global\UsbReadOnlyGuard.State.");
        foreach (byte value in hash)
        {
            builder.Append(value.ToString("x2"));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Returns the service-independent stable mutex name derived from the directory.
    /// </summary>
    internal static string GetStableMutexName(string directory)
    {
        return SecureAtomicStateFile<ProtectionTransaction>.GetDirectoryMutexName(directory);
    }

    internal static DirectorySecurity CreateSecureDirectorySecurity()
    {
        return SecureStateDirectory.CreateRequiredSecurity();
    }

    private static string GetValidatedLegacyMutexName(string directory)
    {
        // Called with its result discarded; any exception it throws aborts construction before the
        // legacy mutex name is built.
        SecureAtomicStateFile<ProtectionTransaction>.GetStableDirectoryIdentity(directory);
        return GetMutexName(directory);
    }

    private static string CreateUniqueTemporaryFileName()
    {
        // Produces names such as protection-state.<32 lowercase hex digits>.tmp.
        // IsControlledTemporaryFileName accepts these, so the cleanup filter skips them.
        return TemporaryFilePrefix + Guid.NewGuid().ToString("N") + TemporaryFileSuffix;
    }

    private static bool IsLegacyCleanupTemporaryFileName(string fileName)
    {
        // Selects temporary files left by older naming: any name with the prefix and suffix,
        // compared case-insensitively, that is not an exact current-format name.
        if (IsControlledTemporaryFileName(fileName))
        {
            return false;
        }
        // The fixed legacy name needs its own test. protection-state.tmp is 20 characters, with
        // the dot shared by prefix and suffix, so it fails the general rule requiring more than 17
        // + 4 = 21.
        if (string.Equals(fileName, LegacyTemporaryFileName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return !string.IsNullOrEmpty(fileName)
            && fileName.StartsWith(TemporaryFilePrefix, StringComparison.OrdinalIgnoreCase)
            && fileName.EndsWith(TemporaryFileSuffix, StringComparison.OrdinalIgnoreCase)
            && fileName.Length > TemporaryFilePrefix.Length + TemporaryFileSuffix.Length;
    }

    private static bool IsControlledTemporaryFileName(string fileName)
    {
        if (string.IsNullOrEmpty(fileName)
            || !fileName.StartsWith(TemporaryFilePrefix, StringComparison.Ordinal)
            || !fileName.EndsWith(TemporaryFileSuffix, StringComparison.Ordinal))
        {
            return false;
        }
        // Accepts only names built exactly like CreateUniqueTemporaryFileName's: prefix and suffix
        // with exact case, and a token of exactly 32 characters.
        int tokenLength = fileName.Length - TemporaryFilePrefix.Length - TemporaryFileSuffix.Length;
        if (tokenLength != 32)
        {
            return false;
        }
        string token = fileName.Substring(TemporaryFilePrefix.Length, tokenLength);
        Guid value;
        // The round-trip check rejects tokens that parse but are not lowercase N format, such as
        // 32 uppercase hex digits. Such a name is then classed as a leftover for cleanup.
        return Guid.TryParseExact(token, "N", out value)
            && string.Equals(token, value.ToString("N"), StringComparison.Ordinal);
    }
}
