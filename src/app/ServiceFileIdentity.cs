/*
 * Describes a file on disk so it can be compared later. A value-type identity pairs a volume
 * string with a file string and compares them ordinally. A mutable record holds a file's observed
 * attributes, hash and version-resource strings, and can be copied field by field. A small source
 * also produces fresh GUIDs as 32 hex digits with no hyphens.
 */
using System;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Two identities are equal only when both strings match exactly by ordinal, case-sensitive
    /// comparison. A default instance holds two nulls and equals another default instance, because
    /// string.Equals treats two nulls as equal.
    /// </summary>
    internal struct ServiceFileIdentity : IEquatable<ServiceFileIdentity>
    {
        private readonly string volume;
        private readonly string file;

        internal ServiceFileIdentity(string volume, string file)
        {
            this.volume = volume;
            this.file = file;
        }

        internal string Volume { get { return volume; } }
        internal string File { get { return file; } }

        public bool Equals(ServiceFileIdentity other)
        {
            return string.Equals(volume, other.volume, StringComparison.Ordinal) && string.Equals(file, other.file, StringComparison.Ordinal);
        }

        public override bool Equals(object value)
        {
            return value is ServiceFileIdentity && Equals((ServiceFileIdentity)value);
        }

        public override int GetHashCode()
        {
            // Null parts hash as 0, so default instances hash alike, consistent with Equals.
            // Multiplying the volume hash by 397 before the XOR keeps pairs with swapped volume
            // and file values from routinely colliding.
            return (volume == null ? 0 : volume.GetHashCode()) * 397 ^ (file == null ? 0 : file.GetHashCode());
        }
    }

    internal sealed class ServiceFileObservation
    {
        internal bool Exists { get; set; }
        internal bool IsDirectory { get; set; }
        internal bool IsReparsePoint { get; set; }
        internal uint NumberOfLinks { get; set; }
        internal long Length { get; set; }
        internal string FinalPath { get; set; }
        internal string ParentFinalPath { get; set; }
        internal ServiceFileIdentity Identity { get; set; }
        internal ServiceFileIdentity ParentIdentity { get; set; }
        internal string VolumeIdentity { get; set; }
        internal bool HasRequiredSecurity { get; set; }
        internal string Sha256 { get; set; }
        internal string ProductName { get; set; }
        internal string ProductVersion { get; set; }
        internal string CompanyName { get; set; }
        internal string OriginalFilename { get; set; }
        internal string FileDescription { get; set; }
        internal string InternalName { get; set; }
        internal bool IsX64 { get; set; }

        /// <summary>
        /// Copies every property. The strings are immutable and the two identities are structs, so
        /// the copy shares no mutable state with the original.
        /// </summary>
        internal ServiceFileObservation Clone()
        {
            return new ServiceFileObservation
            {
                Exists = Exists,
                IsDirectory = IsDirectory,
                IsReparsePoint = IsReparsePoint,
                NumberOfLinks = NumberOfLinks,
                Length = Length,
                FinalPath = FinalPath,
                ParentFinalPath = ParentFinalPath,
                Identity = Identity,
                ParentIdentity = ParentIdentity,
                VolumeIdentity = VolumeIdentity,
                HasRequiredSecurity = HasRequiredSecurity,
                Sha256 = Sha256,
                ProductName = ProductName,
                ProductVersion = ProductVersion,
                CompanyName = CompanyName,
                OriginalFilename = OriginalFilename,
                FileDescription = FileDescription,
                InternalName = InternalName,
                IsX64 = IsX64
            };
        }
    }

    internal sealed class ServiceGuidSource : IServiceGuidSource
    {
        public string NewGuidN()
        {
            // The "N" format yields 32 lowercase hex digits without hyphens or braces.
            return Guid.NewGuid().ToString("N");
        }
    }
}
