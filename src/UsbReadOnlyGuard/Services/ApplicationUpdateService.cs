/*
 * Fetches the latest release manifest, validates it and reports whether it is newer than the
 * installed build. On request, it saves the installer under a file name built from the display
 * version. Download validates the manifest again itself, so it does not depend on a prior Check.
 */
using System;
using System.IO;
using System.Linq;

namespace UsbReadOnlyGuard
{
    internal sealed class ApplicationUpdateService
    {
        internal static readonly TimeSpan AutomaticCheckInterval = TimeSpan.FromMinutes(10);

        private readonly IApplicationReleaseClient client;
        private readonly string installedFileVersion;

        internal ApplicationUpdateService(IApplicationReleaseClient client, string installedFileVersion)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }

            Version version;
            if (!Version.TryParse(installedFileVersion, out version))
            {
                throw new ArgumentException("Installed file version is invalid.", "installedFileVersion");
            }

            this.client = client;
            this.installedFileVersion = installedFileVersion;
        }

        internal ApplicationUpdateCheckResult Check()
        {
            ApplicationReleaseManifest manifest = ApplicationReleaseManifestValidator.Validate(client.FetchLatest());
            // IsNewer cannot throw here, because Validate has required a canonical version and the
            // constructor has required a parsable installed one.
            bool newer = ApplicationReleaseManifestValidator.IsNewer(
                manifest.FileVersion,
                installedFileVersion);
            return new ApplicationUpdateCheckResult(manifest, newer);
        }
        internal string Download(ApplicationReleaseManifest manifest, string downloadsDirectory)
        {
            ApplicationReleaseManifestValidator.Validate(manifest);
            if (string.IsNullOrWhiteSpace(downloadsDirectory))
            {
                throw new ArgumentException("下载目录不能为空。", "downloadsDirectory");
            }

            // Characters not allowed in file names become '_' and spaces become '-'. For example,
            // display version "2.1 beta/rc" yields "2.1-beta_rc".
            string displayVersion = new string(manifest.DisplayVersion.Select(character =>
                Path.GetInvalidFileNameChars().Contains(character) ? '_' :
                character == ' ' ? '-' : character).ToArray());
            // The directory is created only after validation has passed, and an existing directory
            // is left as it is.
            Directory.CreateDirectory(downloadsDirectory);
            string destination = Path.Combine(
                downloadsDirectory,
                "数据取证USB只读保护器".Replace(" ", string.Empty) + "-" + displayVersion + ".exe");
            client.Download(manifest, destination);
            return destination;
        }
    }
}
