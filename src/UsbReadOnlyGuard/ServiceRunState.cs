/*
 * Service run states with SCM's numeric codes; the backend maps any unlisted value to Unknown (0).
 */
namespace UsbReadOnlyGuard
{
    // SCM dwCurrentState numbers.
    internal enum ServiceRunState
    {
        Unknown = 0,
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }
}
