/*
 * Path evidence levels; CanonicalRegularFile is an alias of Canonical.
 */
namespace UsbReadOnlyGuard
{
    public enum ServicePathEvidence
    {
        Uncertain = 0,
        Canonical = 1,
        CanonicalRegularFile = Canonical,
        CanonicalMissing = 2
    }
}
