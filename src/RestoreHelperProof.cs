using System;

namespace UsbReadOnlyGuard
{
    /// <summary>Identity evidence of one staged restore helper and its token directory.</summary>
    internal sealed class RestoreHelperProof
    {
        internal RestoreHelperProof(
            string token,
            string tokenDirectory,
            ServiceFileIdentity tokenDirectoryIdentity,
            string helperPath,
            string sha256,
            long length,
            string productVersion,
            ServiceFileIdentity helperIdentity,
            string volumeIdentity)
        {
            // Every field is checked before any is assigned, so a proof either holds all nine
            // values or is never created; any gap throws ArgumentException.
            if (!RestoreHandoffToken.IsValid(token) ||
                string.IsNullOrWhiteSpace(tokenDirectory) ||
                tokenDirectoryIdentity.Equals(default(ServiceFileIdentity)) ||
                string.IsNullOrWhiteSpace(helperPath) ||
                !RestoreHandoffToken.IsValid(sha256) ||
                length <= 0 ||
                string.IsNullOrWhiteSpace(productVersion) ||
                helperIdentity.Equals(default(ServiceFileIdentity)) ||
                string.IsNullOrWhiteSpace(volumeIdentity))
            { throw new ArgumentException("A complete restore helper proof is required."); }
            Token = token;
            TokenDirectory = tokenDirectory;
            TokenDirectoryIdentity = tokenDirectoryIdentity;
            HelperPath = helperPath;
            Sha256 = sha256;
            Length = length;
            ProductVersion = productVersion;
            HelperIdentity = helperIdentity;
            VolumeIdentity = volumeIdentity;
        }

        /// <summary>
        /// Setters are private and used only in the constructor, so a proof does not change after
        /// it is built.
        /// </summary>
        internal string Token { get; private set; }
        internal string TokenDirectory { get; private set; }
        internal ServiceFileIdentity TokenDirectoryIdentity { get; private set; }
        internal string HelperPath { get; private set; }
        internal string Sha256 { get; private set; }
        internal long Length { get; private set; }
        internal string ProductVersion { get; private set; }
        internal ServiceFileIdentity HelperIdentity { get; private set; }
        internal string VolumeIdentity { get; private set; }
    }
}
