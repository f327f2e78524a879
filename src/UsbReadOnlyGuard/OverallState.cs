/*
 * Five status values; Unprotected, AttentionRequired and Failed are aliases of Off, Warning and
 * Error.
 */
namespace UsbReadOnlyGuard
{
    internal enum OverallState
    {
        Off = 0,
        Unprotected = Off,
        Protected = 1,
        Warning = 2,
        AttentionRequired = Warning,
        Error = 3,
        Failed = Error,
        Busy = 4
    }
}
