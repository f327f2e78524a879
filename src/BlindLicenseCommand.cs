namespace UsbReadOnlyGuard
{
    internal enum BlindLicenseCommand
    {
        None,
        Renew,
        Unlimited
    }
}
