namespace UsbReadOnlyGuard
{
    // Present states carry the SCM dwCurrentState numbers (SERVICE_STOPPED = 1 ... SERVICE_PAUSED = 7).
    public enum ServiceDiscoveryState
    {
        Missing = 0,
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }
}
