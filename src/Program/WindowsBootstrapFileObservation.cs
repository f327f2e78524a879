/*
 * Holds what was observed about a service executable: whether it exists, its version, its path and
 * binary evidence, and optionally its SHA-256 hash. All values are set once in the constructor
 * because the setters are private. A null FileSha256 means the hash was not supplied.
 */
namespace UsbReadOnlyGuard
{
    internal sealed class WindowsBootstrapFileObservation
    {
        /// <summary>
        /// Chains to the full constructor and passes a null hash.
        /// </summary>
        internal WindowsBootstrapFileObservation(
            bool fileExists,
            string fileVersion,
            ServicePathEvidence pathEvidence,
            ServiceBinaryEvidence binaryEvidence)
            : this(fileExists, fileVersion, pathEvidence, binaryEvidence, null)
        {
        }

        internal WindowsBootstrapFileObservation(
            bool fileExists,
            string fileVersion,
            ServicePathEvidence pathEvidence,
            ServiceBinaryEvidence binaryEvidence,
            string fileSha256)
        {
            FileExists = fileExists;
            FileVersion = fileVersion;
            PathEvidence = pathEvidence;
            BinaryEvidence = binaryEvidence;
            FileSha256 = fileSha256;
        }

        internal bool FileExists { get; private set; }
        internal string FileVersion { get; private set; }
        internal ServicePathEvidence PathEvidence { get; private set; }
        internal ServiceBinaryEvidence BinaryEvidence { get; private set; }
        internal string FileSha256 { get; private set; }
    }
}
