/*
 * Marker interface for the serializer of protection transaction documents.
 */
namespace UsbReadOnlyGuard
{
    internal interface IProtectionTransactionSerializer : IStateDocumentSerializer<ProtectionTransaction>
    {
    }
}
