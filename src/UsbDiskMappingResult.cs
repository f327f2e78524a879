using System;
using System.Collections.Generic;

namespace UsbReadOnlyGuard
{
    // The mapped USB disks and the evidence string two enumerations must agree on.
    internal sealed class UsbDiskMappingResult
    {
        internal UsbDiskMappingResult(IList<UsbDisk> disks, string stabilityEvidence)
        {
            if (disks == null) throw new ArgumentNullException("disks");
            if (stabilityEvidence == null) throw new ArgumentNullException("stabilityEvidence");
            Disks = disks;
            StabilityEvidence = stabilityEvidence;
        }

        internal IList<UsbDisk> Disks { get; private set; }
        internal string StabilityEvidence { get; private set; }
    }
}
