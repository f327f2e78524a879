/*
 * Inspect returns device policy status; update and uninstall preparation each take an expected
 * configuration version.
 */
namespace UsbReadOnlyGuard
{
    internal interface IServiceRuntimeControl
    {
        DevicePolicyStatus Inspect();
        DevicePolicyStatus PrepareUpdate(long expectedConfigurationVersion);
        DevicePolicyStatus PrepareUninstall(long expectedConfigurationVersion);
    }
}
