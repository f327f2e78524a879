/*
 * A single bool-returning call to reload the protection intent.
 */
namespace UsbReadOnlyGuard
{
    internal interface IServiceProtectionIntentReloadControl
    {
        bool ReloadProtectionIntent();
    }
}
