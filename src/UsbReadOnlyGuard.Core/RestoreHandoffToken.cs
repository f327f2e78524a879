namespace UsbReadOnlyGuard;

/// <summary>Restore handoff tokens and helper digests: exactly 64 lower-case hexadecimal characters.</summary>
internal static class RestoreHandoffToken
{
    internal const int Length = 64;

    internal static bool IsValid(string value)
    {
        if (value == null || value.Length != Length)
        {
            return false;
        }
        foreach (char character in value)
        {
            if ((character < '0' || character > '9') && (character < 'a' || character > 'f'))
            {
                return false;
            }
        }
        return true;
    }
}
