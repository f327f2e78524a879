/*
 * Begins and ends a protection pause identified by a token string.
 */
namespace UsbReadOnlyGuard
{
    internal interface IServiceProtectionPauseControl
    {
        bool BeginProtectionPause(string token);
        bool EndProtectionPause(string token);
    }
}
