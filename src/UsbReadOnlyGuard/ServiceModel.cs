/*
 * Holds fixed identity data for the product and its services and derives the product's directory
 * layout. PhysicalDiskPathValidator accepts only a fixed device prefix followed by digits.
 * ProductIdentity keeps the current, previous and legacy service identities plus tables of
 * accepted file versions and SHA-256 digests, and answers membership checks by ordinal comparison;
 * its getters return array clones. Runtime and Preserved paths sit under a folder named by
 * InternalPrefix in the machine-wide application data folder, and the install root uses the same
 * folder name under Program Files.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;

namespace UsbReadOnlyGuard
{
    static class PhysicalDiskPathValidator
    {
        private const string Prefix = "\\\\.\\PhysicalDrive";

        /// <summary>
        /// The prefix match ignores case, and the length test requires at least one character after
        /// it. For example \\.\physicaldrive12 passes, while \\.\PhysicalDrive, \\.\PhysicalDrive1a
        /// and \\.\PhysicalDrive-1 fail.
        /// </summary>
        internal static bool IsValid(string devicePath)
        {
            if (string.IsNullOrEmpty(devicePath)
                || devicePath.Length <= Prefix.Length
                || !devicePath.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Compares raw char ranges, so only ASCII digits pass; other Unicode digits that
            // char.IsDigit would accept are rejected.
            for (int index = Prefix.Length; index < devicePath.Length; index++)
            {
                char value = devicePath[index];
                if (value < '0' || value > '9')
                {
                    return false;
                }
            }

            return true;
        }
    }

    sealed class KnownServiceIdentity
    {
        /// <summary>
        /// Each name must be non-blank. Because ProductIdentity builds its entries in static
        /// initializers, a blank value there would fail on the first use of ProductIdentity with a
        /// TypeInitializationException.
        /// </summary>
        internal KnownServiceIdentity(
            string serviceName, string displayName, string executableName,
            bool isLegacy)
        {
            ServiceName = RequireValue(serviceName, "serviceName");
            DisplayName = RequireValue(displayName, "displayName");
            ExecutableName = RequireValue(executableName, "executableName");
            IsLegacy = isLegacy;
        }

        internal string ServiceName { get; private set; }
        internal string DisplayName { get; private set; }
        internal string ExecutableName { get; private set; }
        internal bool IsLegacy { get; private set; }

        private static string RequireValue(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException(
                    "A known service identity value is required.", parameterName);
            }

            return value;
        }
    }

    sealed class KnownLegacyBinaryIdentity
    {
        internal KnownLegacyBinaryIdentity(string fileVersion, string sha256)
        {
            Version version;
            if (!Version.TryParse(fileVersion, out version)
                || !string.Equals(
                    version.ToString(), fileVersion, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "A canonical legacy file version is required.", "fileVersion");
            }
            if (!IsLowerSha256(sha256))
            {
                throw new ArgumentException(
                    "A lowercase SHA-256 digest is required.", "sha256");
            }

            FileVersion = fileVersion;
            Sha256 = sha256;
        }

        internal string FileVersion { get; private set; }
        internal string Sha256 { get; private set; }

        /// <summary>
        /// Requires exactly 64 characters from 0-9 and a-f; uppercase digests are rejected rather
        /// than folded, which is what lets the lookups below use plain ordinal equality.
        /// </summary>
        private static bool IsLowerSha256(string value)
        {
            if (value == null || value.Length != 64)
            {
                return false;
            }
            foreach (char character in value)
            {
                bool isHex = (character >= '0' && character <= '9')
                    || (character >= 'a' && character <= 'f');
                if (!isHex)
                {
                    return false;
                }
            }
            return true;
        }
    }

    static class ProductIdentity
    {
        internal const string ProductName = "数据取证USB只读保护器";
        internal const string PreviousProductName = "新智USB 只读保护器";
        internal const string DisplayVersion = "0.9.29 Beta";
        internal const string FileVersion = "0.9.29.0";
        internal const string InternalPrefix = "TALRANO_TalveDex_USBRO_";
        internal const string ServiceArgument = "--service";
        internal const string FullRestoreHandoffArgument =
            "--complete-restore-handoff";
        internal const string FullRestoreRecoveryArgument =
            "--complete-restore-recovery";
        internal const string FullRestoreBarrierMutexName =
            "Global\\SelmeVan.UsbReadOnlyGuard.FullRestoreBarrier.v1";

        internal static readonly KnownServiceIdentity CurrentService =
            new KnownServiceIdentity(
                "TALRANO_TalveDex_USBRO_Service",
                "数据取证USB只读保护服务",
                "数据取证USB只读保护器.exe",
                false);
        /// <summary>
        /// Same service name as CurrentService but different display and executable names; it is
        /// matched only through IsAcceptedCurrentServiceExecutableName and
        /// IsPreviousCurrentServiceRecord.
        /// </summary>
        internal static readonly KnownServiceIdentity PreviousCurrentService =
            new KnownServiceIdentity(
                "TALRANO_TalveDex_USBRO_Service",
                "新智USB 只读保护服务",
                "新智USB 只读保护器.exe",
                false);
        internal static readonly KnownServiceIdentity LegacyService =
            new KnownServiceIdentity(
                "UsbReadOnlyGuardService",
                "USB 只读保护服务",
                "USB只读保护器.exe",
                true);
        /// <summary>
        /// A version-only list read by IsKnownLegacyServiceFileVersion. IsKnownLegacyServiceBinary
        /// instead requires version and digest to match one entry of the table below.
        /// </summary>
        private static readonly string[] KnownLegacyServiceFileVersions =
            new string[] { "0.1.0.0" };
        /// <summary>
        /// Several entries share one version, so a version match alone does not pick a digest; each
        /// pair is tested as a unit.
        /// </summary>
        private static readonly KnownLegacyBinaryIdentity[]
            KnownLegacyServiceBinaryIdentities =
                new KnownLegacyBinaryIdentity[]
                {
                    new KnownLegacyBinaryIdentity(
                        "0.1.0.0",
                        "7df613a661bc81e1794a55526ccacdf2900343b4902a63c10e1f4a9f6c4e82f8"),
                    new KnownLegacyBinaryIdentity(
                        "0.1.0.0",
                        "1d2afcfaa5e2f7db1d53380bf8d867255acc1b3d009e01de01ed0e7d4262c981"),
                    new KnownLegacyBinaryIdentity(
                        "0.1.0.0",
                        "d5c79454824077f740c23f53d8632b3ade6b03b1542e312243b3aba101319449")
                };
        private static readonly KnownLegacyBinaryIdentity[]
            KnownPublishedCurrentServiceBinaryIdentities =
                new KnownLegacyBinaryIdentity[]
                {
                    new KnownLegacyBinaryIdentity("0.9.2.0",
                        "64123d2d142a73960068f46d2a0308b00706fc493c7c29c1db595851013c0201"),
                    new KnownLegacyBinaryIdentity("0.9.3.0",
                        "591c21e22ce278508f924acb5cfd5eab04bb54a5a4d65a5b4a35be966b1dead8"),
                    new KnownLegacyBinaryIdentity("0.9.4.0",
                        "3768db704ea7c5d533d467a1e0cb429765d1070edcd88fc939944a7b36e6986f"),
                    new KnownLegacyBinaryIdentity("0.9.5.0",
                        "f4b758fb25c25c3958c7202e65a82f61f5828df182b35b8a2b84545c5141844a"),
                    new KnownLegacyBinaryIdentity("0.9.6.0",
                        "c71acf8600c054d1ad176247f166acdc0f40b1ae638e14777f9706da1f0ea4e9"),
                    new KnownLegacyBinaryIdentity("0.9.7.0",
                        "72f61cf041bb176da38dbd3b2142fe48d0452c84984f362d3fccdb7c50adc201"),
                    new KnownLegacyBinaryIdentity("0.9.8.0",
                        "ec6bcfb5557dbb49fa3848e1b04ccfbcecde2044e6c4ad18efd3972a43b48747"),
                    new KnownLegacyBinaryIdentity("0.9.9.0",
                        "9073fbc692dcc1ea88608610c955630f0e2cf2968a727668a2563ea6c8a0b47b"),
                    new KnownLegacyBinaryIdentity("0.9.10.0",
                        "464dbcda9e5c869eebf3cc4cf82dba21723b970ad2fb9f66f03e8efdbf7ab06c"),
                    new KnownLegacyBinaryIdentity("0.9.11.0",
                        "01a6cfd8368006ca9bd855544d0a93303d89dad394b634f0bcd4db1496f41f64"),
                    new KnownLegacyBinaryIdentity("0.9.12.0",
                        "99b6211971eb722a4d39b6a7431616be1f187a8f00fa39911bfb6f384548f363"),
                    new KnownLegacyBinaryIdentity("0.9.13.0",
                        "74c85e0f41bef6d48791d079513ad532d5b1fa21532ccd07578480fbf1943a74"),
                    new KnownLegacyBinaryIdentity("0.9.14.0",
                        "729c50357fcea4aac8c62918f76277064ee8bd42739de0e2048a876f250ef94b"),
                    new KnownLegacyBinaryIdentity("0.9.15.0",
                        "50d281f8cf3de517a35831a6e318ad50b96f6d6a22d748af710d822e1e117016"),
                    new KnownLegacyBinaryIdentity("0.9.16.0",
                        "d7e1cf39666d711ad78de62ba7581035566e89d1ee429af36c1338cea27812cb"),
                    new KnownLegacyBinaryIdentity("0.9.17.0",
                        "ef9968ca46ca93a293e269b6d5f7255ff0fb1be6e2f9f78a75dbc3a12bf1fcf2"),
                    new KnownLegacyBinaryIdentity("0.9.18.0",
                        "b037f9585df37e392d6ddba2095fe60d94b2bb473baef85e6446527973814494"),
                    new KnownLegacyBinaryIdentity("0.9.19.0",
                        "98d5e8dbcc0061446595c230c45c7c9677628bb7928498c0c3d5e37558556bc3"),
                    new KnownLegacyBinaryIdentity("0.9.20.0",
                        "b9c64ddeeb8ad1d1bd8695fac9005ffa13a7372e5a5c930790dfde82641c34b3"),
                    new KnownLegacyBinaryIdentity("0.9.21.0",
                        "c52dda8dd83ee337a6d033c5b25fc26acc7cf470e53fa82a6f11a3e7717ec735"),
                    new KnownLegacyBinaryIdentity("0.9.22.0",
                        "a0bcc61285898a51c787a25f3e1d3f9981c9c27c48bc4d753ec1dfdbaab23f6c"),
                    new KnownLegacyBinaryIdentity("0.9.23.0",
                        "df15113be78657926661bbfd96f09640077c3584ef0f7cbb38f51b77aa564e3a"),
                    new KnownLegacyBinaryIdentity("0.9.24.0",
                        "9d75b4306d1af7f2cedf26f31f84295f5e3bdcfb4b2be1cdd4ab37ce5a414e14"),
                    new KnownLegacyBinaryIdentity("0.9.25.0",
                        "71ed906d128afeb4b700a89fa5c7fc681d0764b9f12727453a3344c9b79c26c7"),
                    new KnownLegacyBinaryIdentity("0.9.26.0",
                        "fe1aa1448a7c1d24c10e2e2b385caa6d448b9dd3a7bc26e495799a3078dbf09d"),
                    new KnownLegacyBinaryIdentity("0.9.27.0",
                        "b39508025ac84417e774fe2e40e2c65954347856b4f78894556a049f6ac36768")
                };
        /// <summary>
        /// PreviousCurrentService is not included, so IsKnownServiceName and GetKnownServices cover
        /// only the current and legacy entries. The previous entry's service name still matches
        /// through CurrentService, since the two names are equal.
        /// </summary>
        private static readonly KnownServiceIdentity[] KnownServices =
            new KnownServiceIdentity[] { CurrentService, LegacyService };

        /// <summary>
        /// Each property reads the machine folder on every access and hands it to the matching Get
        /// method, which takes the base folder as a parameter so the same layout can be derived for
        /// any root.
        /// </summary>
        internal static string RuntimeRoot
        {
            get { return GetRuntimeRoot(CommonApplicationData()); }
        }

        internal static string InstallRoot
        {
            get
            {
                return GetInstallRoot(Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFiles));
            }
        }

        internal static string PreservedRoot
        {
            get { return GetPreservedRoot(CommonApplicationData()); }
        }

        internal static string LicenseRoot
        {
            get { return GetLicenseRoot(CommonApplicationData()); }
        }

        internal static string AuditRoot
        {
            get { return GetAuditRoot(CommonApplicationData()); }
        }

        internal static string ReportsRoot
        {
            get { return GetReportsRoot(CommonApplicationData()); }
        }

        internal static string MaintenanceLog
        {
            get { return GetMaintenanceLog(CommonApplicationData()); }
        }

        /// <summary>
        /// Ignores case when comparing; a null name matches nothing and returns false rather than
        /// throwing.
        /// </summary>
        internal static bool IsKnownServiceName(string serviceName)
        {
            foreach (KnownServiceIdentity identity in KnownServices)
            {
                if (string.Equals(identity.ServiceName, serviceName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        internal static string GetRuntimeRoot(string commonApplicationData)
        {
            return Path.Combine(
                GetProductDataRoot(commonApplicationData), "Runtime");
        }

        /// <summary>
        /// A blank input throws ArgumentException; otherwise GetFullPath makes a relative input
        /// absolute against the current directory before InternalPrefix is appended.
        /// </summary>
        internal static string GetInstallRoot(string programFiles)
        {
            if (string.IsNullOrWhiteSpace(programFiles))
            {
                throw new ArgumentException(
                    "Program files path is required.", "programFiles");
            }
            return Path.Combine(Path.GetFullPath(programFiles), InternalPrefix);
        }

        internal static string GetPreservedRoot(string commonApplicationData)
        {
            return Path.Combine(
                GetProductDataRoot(commonApplicationData), "Preserved");
        }

        /// <summary>
        /// License, Audit, Reports, HandoffStaging and maintenance.jsonl all sit under Preserved,
        /// apart from Runtime. For example, with C:\ProgramData the license root is C:\ProgramData,
        /// then InternalPrefix, then Preserved\License.
        /// </summary>
        internal static string GetLicenseRoot(string commonApplicationData)
        {
            return Path.Combine(
                GetPreservedRoot(commonApplicationData), "License");
        }

        internal static string GetAuditRoot(string commonApplicationData)
        {
            return Path.Combine(GetPreservedRoot(commonApplicationData), "Audit");
        }

        internal static string GetReportsRoot(string commonApplicationData)
        {
            return Path.Combine(
                GetPreservedRoot(commonApplicationData), "Reports");
        }

        internal static string GetHandoffStagingRoot(string commonApplicationData)
        {
            return Path.Combine(
                GetPreservedRoot(commonApplicationData), "HandoffStaging");
        }

        internal static string GetMaintenanceLog(string commonApplicationData)
        {
            return Path.Combine(
                GetPreservedRoot(commonApplicationData), "maintenance.jsonl");
        }

        /// <summary>
        /// A shallow clone: callers may reorder or overwrite the returned array without touching
        /// the table, but the elements are the shared identity objects, whose setters are private.
        /// </summary>
        internal static KnownServiceIdentity[] GetKnownServices()
        {
            return (KnownServiceIdentity[])KnownServices.Clone();
        }

        /// <summary>
        /// Case-sensitive ordinal match against the current or previous product name; the
        /// executable check below ignores case instead.
        /// </summary>
        internal static bool IsAcceptedCurrentProductName(string value)
        {
            return string.Equals(value, ProductName, StringComparison.Ordinal)
                || string.Equals(
                    value, PreviousProductName, StringComparison.Ordinal);
        }

        internal static bool IsAcceptedCurrentServiceExecutableName(string value)
        {
            return string.Equals(
                    value, CurrentService.ExecutableName,
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    value, PreviousCurrentService.ExecutableName,
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches on display name and the file-name part of the normalized executable path, not on
        /// service name, because the service name is identical to CurrentService's and cannot tell
        /// the two apart.
        /// </summary>
        internal static bool IsPreviousCurrentServiceRecord(
            ServiceDiscoveryRecord record)
        {
            return record != null
                && string.Equals(
                    record.DisplayName,
                    PreviousCurrentService.DisplayName,
                    StringComparison.Ordinal)
                && string.Equals(
                    Path.GetFileName(record.NormalizedExecutablePath),
                    PreviousCurrentService.ExecutableName,
                    StringComparison.OrdinalIgnoreCase);
        }

        internal static string[] GetKnownLegacyServiceFileVersions()
        {
            return (string[])KnownLegacyServiceFileVersions.Clone();
        }

        /// <summary>
        /// Consults only the version list; IsKnownLegacyServiceBinary is the check that also
        /// requires the digest.
        /// </summary>
        internal static bool IsKnownLegacyServiceFileVersion(string fileVersion)
        {
            foreach (string version in KnownLegacyServiceFileVersions)
            {
                if (string.Equals(version, fileVersion, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        internal static KnownLegacyBinaryIdentity[]
            GetKnownLegacyServiceBinaryIdentities()
        {
            return (KnownLegacyBinaryIdentity[])
                KnownLegacyServiceBinaryIdentities.Clone();
        }

        internal static bool IsKnownLegacyServiceBinary(
            string fileVersion, string sha256)
        {
            foreach (KnownLegacyBinaryIdentity identity
                in KnownLegacyServiceBinaryIdentities)
            {
                if (string.Equals(
                        identity.FileVersion, fileVersion,
                        StringComparison.Ordinal)
                    && string.Equals(
                        identity.Sha256, sha256, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        internal static KnownLegacyBinaryIdentity[]
            GetKnownPublishedCurrentServiceBinaryIdentities()
        {
            return (KnownLegacyBinaryIdentity[])
                KnownPublishedCurrentServiceBinaryIdentities.Clone();
        }

        /// <summary>
        /// Version and digest must both match the same entry, so a listed digest paired with a
        /// different listed version is rejected.
        /// </summary>
        internal static bool IsKnownPublishedCurrentServiceBinary(
            string fileVersion, string sha256)
        {
            foreach (KnownLegacyBinaryIdentity identity
                in KnownPublishedCurrentServiceBinaryIdentities)
            {
                if (string.Equals(
                        identity.FileVersion, fileVersion,
                        StringComparison.Ordinal)
                    && string.Equals(
                        identity.Sha256, sha256,
                        StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A version-only test over the published table: true for any listed version, whatever the
        /// file's digest.
        /// </summary>
        internal static bool IsKnownPublishedCurrentServiceFileVersion(
            string fileVersion)
        {
            foreach (KnownLegacyBinaryIdentity identity
                in KnownPublishedCurrentServiceBinaryIdentities)
            {
                if (string.Equals(
                    identity.FileVersion, fileVersion,
                    StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shared base for the Runtime and Preserved paths: blank input throws ArgumentException,
        /// and GetFullPath makes the result absolute before InternalPrefix is appended.
        /// </summary>
        private static string GetProductDataRoot(string commonApplicationData)
        {
            if (string.IsNullOrWhiteSpace(commonApplicationData))
            {
                throw new ArgumentException(
                    "Common application data path is required.",
                    "commonApplicationData");
            }
            return Path.Combine(
                Path.GetFullPath(commonApplicationData), InternalPrefix);
        }

        private static string CommonApplicationData()
        {
            return Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData);
        }
    }
}
