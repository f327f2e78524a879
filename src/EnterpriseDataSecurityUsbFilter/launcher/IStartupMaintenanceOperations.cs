/*
 * Startup maintenance steps: scanning the environment, stopping verified services and running
 * runtime state migration.
 */
namespace UsbReadOnlyGuard
{
    internal interface IStartupMaintenanceOperations
    {
        StartupMaintenanceScanResult ScanEnvironment();
        void StopVerifiedServices();
        RuntimeStateMigrationResult RunMigration();
    }
}
