/*
 * Lets the main form open only when a migration result exists and allows use of the current root.
 */
namespace UsbReadOnlyGuard
{
    internal static class RuntimeStateGuiBootstrapPolicy
    {
        internal static bool CanOpenMainForm(RuntimeStateMigrationResult migration)
        {
            return migration != null && migration.CanUseCurrentRoot;
        }
    }
}
