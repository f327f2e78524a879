namespace UsbReadOnlyGuard
{
    // One observation of a runtime-state directory: its volume-GUID path
    // identity and, when it exists, its file-system object identity.
    internal sealed class RuntimeStateDirectoryObservation
    {
        /// <summary>
        /// Values are stored exactly as given, with no null checks or path normalization here.
        /// </summary>
        internal RuntimeStateDirectoryObservation(
            string requestedPath,
            string directoryIdentity,
            string objectIdentity,
            bool exists,
            bool isReparsePoint)
        {
            RequestedPath = requestedPath;
            DirectoryIdentity = directoryIdentity;
            ObjectIdentity = objectIdentity;
            Exists = exists;
            IsReparsePoint = isReparsePoint;
        }

        internal string RequestedPath { get; private set; }
        internal string DirectoryIdentity { get; private set; }
        internal string ObjectIdentity { get; private set; }
        internal bool Exists { get; private set; }
        internal bool IsReparsePoint { get; private set; }
    }
}
