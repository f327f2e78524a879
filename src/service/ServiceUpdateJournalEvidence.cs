/*
 * Describes what was observed about the directory and files behind a service update journal. A
 * file identity pairs a volume serial number with a file index split into high and low 32-bit
 * parts, and it compares and hashes by all three. The observation classes hold existence,
 * attributes, a plausibility flag, identities, a link count and final paths. File observations are
 * gathered by name in one dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace UsbReadOnlyGuard
{
    internal struct ServiceUpdateJournalEvidenceFileIdentity :
        IEquatable<ServiceUpdateJournalEvidenceFileIdentity>
    {
        private readonly uint volumeSerialNumber;
        private readonly uint fileIndexHigh;
        private readonly uint fileIndexLow;

        internal ServiceUpdateJournalEvidenceFileIdentity(
            uint volumeSerialNumber,
            uint fileIndexHigh,
            uint fileIndexLow)
        {
            this.volumeSerialNumber = volumeSerialNumber;
            this.fileIndexHigh = fileIndexHigh;
            this.fileIndexLow = fileIndexLow;
        }

        public bool Equals(
            ServiceUpdateJournalEvidenceFileIdentity other)
        {
            return volumeSerialNumber == other.volumeSerialNumber &&
                   fileIndexHigh == other.fileIndexHigh &&
                   fileIndexLow == other.fileIndexLow;
        }

        public override bool Equals(object value)
        {
            // Returns false for null or for any other type, since the is test fails before the
            // cast is reached.
            return value is ServiceUpdateJournalEvidenceFileIdentity &&
                Equals((ServiceUpdateJournalEvidenceFileIdentity)value);
        }

        /// <summary>
        /// The unchecked block keeps the casts and multiplications from throwing in a checked
        /// context, and each uint is reinterpreted as an int. Example: volume 1, high 0, low 2
        /// gives (397 ^ 0) * 397 ^ 2 = 157609 ^ 2 = 157611.
        /// </summary>
        public override int GetHashCode()
        {
            return unchecked((int)volumeSerialNumber * 397 ^
                (int)fileIndexHigh) * 397 ^
                (int)fileIndexLow;
        }
    }

    internal sealed class ServiceUpdateJournalEvidenceDirectoryObservation
    {
        internal bool Exists { get; set; }
        internal FileAttributes Attributes { get; set; }
        internal bool IsPlausibleForJournal { get; set; }
        internal ServiceUpdateJournalEvidenceFileIdentity Identity { get; set; }
        internal string FinalPath { get; set; }
    }

    internal sealed class ServiceUpdateJournalEvidenceFileObservation
    {
        internal bool Exists { get; set; }
        internal FileAttributes Attributes { get; set; }
        internal bool IsPlausibleForJournal { get; set; }
        internal ServiceUpdateJournalEvidenceFileIdentity Identity { get; set; }
        internal ServiceUpdateJournalEvidenceFileIdentity ParentIdentity { get; set; }
        internal uint NumberOfLinks { get; set; }
        internal string FinalParentPath { get; set; }
    }

    internal sealed class ServiceUpdateJournalEvidenceObservation
    {
        internal ServiceUpdateJournalEvidenceObservation()
        {
            // Keys compare ordinally while ignoring case, so names that differ only in letter case
            // share one entry.
            Files = new Dictionary<string,
                ServiceUpdateJournalEvidenceFileObservation>(
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The constructor does not set this property, so it is null until assigned.
        /// </summary>
        internal ServiceUpdateJournalEvidenceDirectoryObservation Directory {
            get;
            set;
        }

        internal Dictionary<string,
            ServiceUpdateJournalEvidenceFileObservation> Files { get; private set; }
    }
}
