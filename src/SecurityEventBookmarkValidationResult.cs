namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Read-only outside the class; instances come only from Valid or Failed.
    /// </summary>
    internal sealed class SecurityEventBookmarkValidationResult
    {
        private SecurityEventBookmarkValidationResult(SecurityEventBookmarkValidationKind kind, int nativeError)
        {
            Kind = kind;
            NativeError = nativeError;
        }

        internal SecurityEventBookmarkValidationKind Kind { get; private set; }
        internal int NativeError { get; private set; }

        /// <summary>
        /// Valid always carries native error 0.
        /// </summary>
        internal static SecurityEventBookmarkValidationResult Valid()
        {
            return new SecurityEventBookmarkValidationResult(SecurityEventBookmarkValidationKind.Valid, 0);
        }

        /// <summary>
        /// Does not check that kind differs from Valid.
        /// </summary>
        internal static SecurityEventBookmarkValidationResult Failed(SecurityEventBookmarkValidationKind kind, int nativeError)
        {
            return new SecurityEventBookmarkValidationResult(kind, nativeError);
        }
    }
}
