/*
 * Decides whether the service may start; the result is the committed current-activation flag,
 * whatever the other two flags say.
 */
namespace UsbReadOnlyGuard
{
    internal static class RuntimeStateActivationPolicy
    {
        internal static bool CanStartService(
            bool legacyRootExists,
            bool currentStateOrMigrationArtifactsExist,
            bool committedCurrentActivationExists)
        {
            return committedCurrentActivationExists;
        }
    }
}
