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
            // Normalized once so every later SamePath check compares against the same full form.
            stagingRoot = Path.GetFullPath(ProductIdentity.GetHandoffStagingRoot(commonApplicationData));
        }

        /// <summary>
        /// Any mismatch throws SecurityException: first the manifest paths against the layout
        /// derived from the token, then the directory on disk, then the helper file.
        /// </summary>
        public void Verify(RestoreHandoffManifest manifest)
        {
            if (manifest == null)
            { throw new ArgumentNullException("manifest"); }
            // Directory and helper paths are rebuilt from stagingRoot and the token, not taken
            // from the manifest alone.
            if (!RestoreHandoffToken.IsValid(manifest.Token) ||
                !RestoreHelperStager.SamePath(manifest.TokenDirectory, Path.Combine(stagingRoot, manifest.Token)) ||
                !RestoreHelperStager.SamePath(manifest.HelperPath, Path.Combine(manifest.TokenDirectory, RestoreHelperStager.HelperFileName)))
            { throw new SecurityException("The restore helper is not at its staged location."); }

            var directory = files.Observe(manifest.TokenDirectory);
            // The directory must be real, not a reparse point, with required security, and its
            // final path and file identity must match the manifest.
            if (directory == null || !directory.Exists || !directory.IsDirectory ||
                directory.IsReparsePoint || !directory.HasRequiredSecurity ||
                !RestoreHelperStager.SamePath(directory.FinalPath, manifest.TokenDirectory) ||
                !directory.Identity.Equals(new ServiceFileIdentity(
                    manifest.TokenDirectoryVolumeIdentity, manifest.TokenDirectoryFileIdentity)))
            { throw new SecurityException("The restore helper staging directory proof is invalid."); }

            var helper = files.Observe(manifest.HelperPath);
            // Hash and product version are checked first; identity and length are compared against
            // the manifest afterwards.
            RestoreHelperStager.DemandProductFile(helper, manifest.HelperPath, manifest.HelperSha256, manifest.HelperProductVersion);
            if (!helper.Identity.Equals(new ServiceFileIdentity(
                    manifest.HelperVolumeIdentity, manifest.HelperFileIdentity)) ||
                !string.Equals(helper.VolumeIdentity, manifest.HelperVolumeIdentity, StringComparison.Ordinal) ||
                helper.Length != manifest.HelperLength)
            { throw new SecurityException("The restore helper file proof is invalid."); }
        }
    }
}
