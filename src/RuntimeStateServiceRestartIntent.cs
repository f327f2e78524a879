namespace UsbReadOnlyGuard
{
    // Persisted in the service-stop journal; -1 marks an unread value and is undefined.
    internal enum RuntimeStateServiceRestartIntent
    {
        /// <summary>
        /// Zero is unnamed, so a default value never reads as None.
        /// </summary>
        None = 1,
        Start = 2
    }
}
