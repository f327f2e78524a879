/*
 * Adapts the strict JSON helper to the state-document serializer interface for migration
 * manifests, so reads reject missing, malformed or trailing-data documents rather than returning
 * partial values.
 */
namespace UsbReadOnlyGuard
{
    internal sealed class RuntimeStateMigrationManifestSerializer :
        IStateDocumentSerializer<RuntimeStateMigrationManifest>
    {
        public void Write(System.IO.Stream stream, RuntimeStateMigrationManifest value)
        {
            StrictDataContractJson.Write(stream, value);
        }

        public RuntimeStateMigrationManifest Read(System.IO.Stream stream)
        {
            return StrictDataContractJson.Read<RuntimeStateMigrationManifest>(
                stream,
                "运行状态迁移清单缺失。");
        }
    }
}
