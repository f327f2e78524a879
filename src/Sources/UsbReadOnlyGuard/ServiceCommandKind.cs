namespace UsbReadOnlyGuard
{
    // Ping is the liveness read the client sends without a configuration version;
    // the validator exempts None and the worker's IsRead lists Unknown: one value.
    internal enum ServiceCommandKind
    {
        Ping = 0,
        None = Ping,
        Unknown = Ping,
        GetStatus = 1,
        SwitchMode = 2,
        AddAllowedDevice = 3,
        RemoveAllowedDevice = 4,
        Recover = 5,
        PrepareUpdate = 6,
        PrepareUninstall = 7,
        BeginPause = 8,
        EndPause = 9,
        ReloadIntent = 10,
        CompleteDeviceApproval = 11
    }
}
