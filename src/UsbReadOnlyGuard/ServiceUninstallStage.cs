/*
 * Uninstall checkpoints: stop, SCM delete, then deletion of files, configuration and journal.
 */
namespace UsbReadOnlyGuard
{
    internal enum ServiceUninstallStage
    {
        None = 0,
        StopServiceAttempted = 1,
        DeleteScmAttempted = 2,
        DeleteFilesAttempted = 3,
        DeleteConfigurationAttempted = 4,
        DeleteJournalAttempted = 5
    }
}
