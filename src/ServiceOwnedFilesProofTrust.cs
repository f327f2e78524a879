namespace UsbReadOnlyGuard
{
    internal enum ServiceOwnedFilesProofTrust
    {
        /// <summary>
        /// Untrusted is zero, so a default value never claims a verified proof.
        /// </summary>
        Untrusted = 0,
        VerifiedHandleBound = 1
    }
}
