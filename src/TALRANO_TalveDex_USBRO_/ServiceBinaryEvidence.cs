/*
 * Binary evidence levels; Missing, KnownCurrent and KnownLegacy are aliases sharing another
 * member's number.
 */
namespace UsbReadOnlyGuard
{
    public enum ServiceBinaryEvidence
    {
        Uncertain = 0,
        NotChecked = 1,
        Missing = NotChecked,
        Untrusted = 2,
        VerifiedCurrent = 3,
        KnownCurrent = VerifiedCurrent,
        VerifiedLegacy = 4,
        KnownLegacy = VerifiedLegacy
    }
}
