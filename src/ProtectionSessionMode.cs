namespace UsbReadOnlyGuard
{
    internal enum ProtectionSessionMode
    {
        /// <summary>
        /// Paired names share one value, so Off equals Inactive, Protecting Active and Recovery
        /// RecoveryRequired.
        /// </summary>
        Inactive = 0,
        Off = Inactive,
        Active = 1,
        Protecting = Active,
        RecoveryRequired = 2,
        Recovery = RecoveryRequired
    }
}
