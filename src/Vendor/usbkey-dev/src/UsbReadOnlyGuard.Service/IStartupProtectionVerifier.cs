/*
 * Single-method contract that returns a startup protection verification result to its caller.
 */
namespace UsbReadOnlyGuard
{
    internal interface IStartupProtectionVerifier
    {
        StartupProtectionVerification VerifyProtection();
    }
}
