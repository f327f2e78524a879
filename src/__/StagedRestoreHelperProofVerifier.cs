using System;
using System.IO;
using System.Security;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Verifies that the helper named by a restore manifest is still the exact
    /// staged product file in its secure token directory.
    /// </summary>
    internal sealed class StagedRestoreHelperProofVerifier : IRestoreHelperProofVerifier
    {
        private readonly IInstalledServiceFileBackend files;
        private readonly string stagingRoot;

        internal StagedRestoreHelperProofVerifier(IInstalledServiceFileBackend files, string commonApplicationData)
        {
            if (files == null)
            { throw new ArgumentNullException("files"); }
            this.files = files;
            stagingRoot = Path.GetFullPath(ProductIdentity.GetHandoffStagingRoot(commonApplicationData));
        }

        public void Verify(RestoreHandoffManifest manifest)
        {
            if (manifest == null)
            { throw new ArgumentNullException("manifest"); }
            if (!RestoreHandoffToken.IsValid(manifest.Token) ||
                !SamePath(manifest.TokenDirectory, Path.Combine(stagingRoot, manifest.Token)) ||
                !SamePath(manifest.HelperPath, Path.Combine(manifest.TokenDirectory, RestoreHelperStager.HelperFileName)))
            { throw new SecurityException("The restore helper is not at its staged location."); }

            var directory = files.Observe(manifest.TokenDirectory);
            if (directory == null || !directory.Exists || !directory.IsDirectory ||
                directory.IsReparsePoint || !directory.HasRequiredSecurity ||
                !SamePath(directory.FinalPath, manifest.TokenDirectory) ||
                !directory.Identity.Equals(new ServiceFileIdentity(
                    manifest.TokenDirectoryVolumeIdentity, manifest.TokenDirectoryFileIdentity)))
            { throw new SecurityException("The restore helper staging directory proof is invalid."); }

            var helper = files.Observe(manifest.HelperPath);
            if (helper == null || !helper.Exists || helper.IsDirectory ||
                helper.IsReparsePoint || helper.NumberOfLinks != 1 ||
                !helper.HasRequiredSecurity || !helper.IsX64 ||
                !SamePath(helper.FinalPath, manifest.HelperPath) ||
                !helper.Identity.Equals(new ServiceFileIdentity(
                    manifest.HelperVolumeIdentity, manifest.HelperFileIdentity)) ||
                !string.Equals(helper.VolumeIdentity, manifest.HelperVolumeIdentity, StringComparison.Ordinal) ||
                helper.Length != manifest.HelperLength ||
                !string.Equals(helper.Sha256, manifest.HelperSha256, StringComparison.Ordinal) ||
                !string.Equals(helper.ProductName, ProductIdentity.ProductName, StringComparison.Ordinal) ||
                !string.Equals(helper.ProductVersion, manifest.HelperProductVersion, StringComparison.Ordinal))
            { throw new SecurityException("The restore helper file proof is invalid."); }
        }

        private static bool SamePath(string left, string right)
        {
            return left != null && right != null && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
}
