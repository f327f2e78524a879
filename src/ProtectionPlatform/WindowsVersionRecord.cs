/*
 * Carries the Windows edition, description, major version, build number and installation type as
 * read-only values. Null strings become empty, and the shorter constructors leave the version
 * numbers at 0 and the installation type empty.
 */
namespace UsbReadOnlyGuard
{
    internal sealed class WindowsVersionRecord
    {
        internal WindowsVersionRecord(
            string edition,
            string description)
            : this(edition, description, 0, 0, string.Empty)
        {
        }

        internal WindowsVersionRecord(
            string edition,
            string description,
            int majorVersion,
            int buildNumber)
            : this(edition, description, majorVersion, buildNumber, string.Empty)
        {
        }

        /// <summary>
        /// The other two constructors delegate here, so this is the only place where null strings
        /// are normalized.
        /// </summary>
        internal WindowsVersionRecord(
            string edition,
            string description,
            int majorVersion,
            int buildNumber,
            string installationType)
        {
            Edition = edition ?? string.Empty;
            Description = description ?? string.Empty;
            MajorVersion = majorVersion;
            BuildNumber = buildNumber;
            InstallationType = installationType ?? string.Empty;
        }

        public string Edition { get; private set; }
        public string Description { get; private set; }
        public int MajorVersion { get; private set; }
        public int BuildNumber { get; private set; }
        public string InstallationType { get; private set; }
    }
}
