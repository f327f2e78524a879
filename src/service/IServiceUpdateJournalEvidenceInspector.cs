using System.Collections.Generic;

namespace UsbReadOnlyGuard
{
    internal interface IServiceUpdateJournalEvidenceInspector
    {
        // One load-time observation of the install directory and the journal's paths; it proves nothing
        // after it returns (see ProtectionTransactionValidator.ServiceUpdateJournalEvidenceContract).
        ServiceUpdateJournalEvidenceObservation CaptureEphemeralJournalEvidence(
            string expectedDirectory,
            IList<string> paths);
    }
}
