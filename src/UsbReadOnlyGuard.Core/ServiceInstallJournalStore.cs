/*
 * Keeps the service install journal as one JSON state file, using SecureAtomicStateFile with the
 * same serializer, committer and transaction validator types as ProtectionStateStore, but its own
 * file name and temporary prefix. It uses the shorter SecureAtomicStateFile constructor, without a
 * custom temporary-name factory, leftover-file filter or legacy mutex name. Its four
 * IProtectionStateStore members delegate directly to that file.
 */
using System;
using System.Security.AccessControl;

namespace UsbReadOnlyGuard;

/// <summary>Persists the first-time service install journal as service-private L1 install state.</summary>
internal sealed class ServiceInstallJournalStore : IProtectionStateStore
{
    internal const string CanonicalStateFileName = "service-install-journal.json";

    private const string TemporaryFilePrefix = "service-install-journal.";

    private static readonly TimeSpan DefaultMutexTimeout = TimeSpan.FromSeconds(15);

    private readonly SecureAtomicStateFile<ProtectionTransaction> stateFile;

    internal ServiceInstallJournalStore(string directory, bool secureDirectory)
        : this(directory, secureDirectory, new FileSystemServiceUpdateJournalEvidenceInspector())
    {
    }

    internal ServiceInstallJournalStore(
        string directory,
        bool secureDirectory,
        IServiceUpdateJournalEvidenceInspector journalEvidenceInspector)
    {
        if (journalEvidenceInspector == null)
        {
            throw new ArgumentNullException("journalEvidenceInspector");
        }

        // The validator delegate captures journalEvidenceInspector, the same instance given to the
        // serializer, so both check against one evidence source.
        stateFile = new SecureAtomicStateFile<ProtectionTransaction>(
            directory,
            CanonicalStateFileName,
            TemporaryFilePrefix,
            secureDirectory,
            new JsonProtectionTransactionSerializer(journalEvidenceInspector),
            new FileProtectionJournalCommitter(),
            delegate(ProtectionTransaction transaction)
            {
                return ProtectionTransactionValidator.GetError(
                    transaction,
                    journalEvidenceInspector);
            },
            DefaultMutexTimeout);
    }

    public bool Exists
    {
        get { return stateFile.Exists; }
    }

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
}
