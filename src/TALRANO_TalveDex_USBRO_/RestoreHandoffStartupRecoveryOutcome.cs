/*
 * Startup recovery outcomes, with None as the zero default.
 */
namespace UsbReadOnlyGuard
{
    internal enum RestoreHandoffStartupRecoveryOutcome
    {
        None = 0,
        Launched = 1,
        Completed = 2
    }
}
