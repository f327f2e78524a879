namespace UsbReadOnlyGuard
{
    // SCM dwStartType numbers; Unknown stands for a service that is absent.
    public enum ServiceStartMode
    {
        Unknown = -1,
        Boot = 0,
        System = 1,
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }
}
