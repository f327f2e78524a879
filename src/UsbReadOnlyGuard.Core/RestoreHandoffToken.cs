namespace UsbReadOnlyGuard;

/// <summary>Restore handoff tokens and helper digests: exactly 64 lower-case hexadecimal characters.</summary>
internal static class RestoreHandoffToken
{
    internal const int Length = 64;

    internal static bool IsValid(string value)
    {
        return DevicePolicyConfigurationValidator.IsLowerHexKey(value);
    }
}
