using System;
using System.IO;
using System.Runtime.Serialization;

namespace UsbReadOnlyGuard
{
    // DataContract JSON for the protection journal. Every read is checked structurally (ProtectionTransaction
    // does so while deserializing); with a journal evidence inspector a read is also checked against the live
    // install directory, so a journal whose update paths no longer hold is rejected as corrupt.
    internal sealed class JsonProtectionTransactionSerializer : IProtectionTransactionSerializer
    {
        private readonly IServiceUpdateJournalEvidenceInspector journalEvidenceInspector;

        internal JsonProtectionTransactionSerializer()
        {
        }

        internal JsonProtectionTransactionSerializer(IServiceUpdateJournalEvidenceInspector journalEvidenceInspector)
        {
            if (journalEvidenceInspector == null) throw new ArgumentNullException("journalEvidenceInspector");
            this.journalEvidenceInspector = journalEvidenceInspector;
        }

        public void Write(Stream stream, ProtectionTransaction transaction)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            if (transaction == null) throw new ArgumentNullException("transaction");
            StrictDataContractJson.Write(stream, transaction);
        }

        public ProtectionTransaction Read(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            ProtectionTransaction transaction = StrictDataContractJson.Read<ProtectionTransaction>(
                stream, "Protection transaction document is empty.");
            string error = journalEvidenceInspector == null
                ? ProtectionTransactionValidator.GetStructuralError(transaction)
                : ProtectionTransactionValidator.GetError(transaction, journalEvidenceInspector);
            if (error != null) throw new SerializationException(error);
            return transaction;
        }
    }
}
