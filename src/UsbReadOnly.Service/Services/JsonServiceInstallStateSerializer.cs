/*
 * Adapts the strict JSON data-contract helper to the state-document serializer interface for
 * ServiceInstallState. Read passes the helper a fixed error text naming the case of a document
 * without state.
 */
using System.IO;
using System.Management;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace UsbReadOnlyGuard
{
    internal sealed class JsonServiceInstallStateSerializer :
        IStateDocumentSerializer<ServiceInstallState>
    {
        public void Write(Stream stream, ServiceInstallState state)
        {
            StrictDataContractJson.Write(stream, state);
        }

        public ServiceInstallState Read(Stream stream)
        {
            return StrictDataContractJson.Read<ServiceInstallState>(stream,
                "Service installation document does not contain state.");
        }
    }
}
