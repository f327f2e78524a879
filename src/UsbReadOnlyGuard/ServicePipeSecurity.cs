/*
 * Creates the service's named-pipe server through native CreateNamedPipe with an explicit
 * descriptor that grants access only to LocalSystem and the built-in Administrators group, then
 * wraps the native handle in a NamedPipeServerStream.
 */
using System;
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace UsbReadOnlyGuard {
    internal static class ServicePipeSecurity {
        internal static PipeSecurity Create() {
            SecurityIdentifier localSystem = new SecurityIdentifier(
                WellKnownSidType.LocalSystemSid, null);
            SecurityIdentifier administrators = new SecurityIdentifier(
                WellKnownSidType.BuiltinAdministratorsSid, null);
            PipeSecurity security = new PipeSecurity();
            // Data, attribute and permission-read access only; changing permissions or ownership
            // is not granted.
            PipeAccessRights rights =
                PipeAccessRights.ReadData | PipeAccessRights.WriteData |
                PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize;
            // Protection on with inherited rules discarded, so the two rules below are the only
            // entries in the descriptor.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new PipeAccessRule(localSystem, rights, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(administrators, rights, AccessControlType.Allow));
            return security;
        }
    }

    internal sealed class SecureServicePipeServerFactory : IServicePipeServerFactory {
        internal const bool RejectsRemoteClients = true;
        // PIPE_ACCESS_DUPLEX | FILE_FLAG_FIRST_PIPE_INSTANCE | FILE_FLAG_OVERLAPPED
        internal const uint SecureOpenMode = 0x40080003u;
        // PIPE_TYPE_BYTE | PIPE_READMODE_BYTE | PIPE_WAIT | PIPE_REJECT_REMOTE_CLIENTS
        private const uint SecurePipeMode = 0x00000008u;

        public NamedPipeServerStream Create() {
            byte[] descriptor = ServicePipeSecurity.Create().GetSecurityDescriptorBinaryForm();
            // Pinned so the descriptor's address stays fixed while the native call reads it.
            GCHandle descriptorHandle = GCHandle.Alloc(descriptor, GCHandleType.Pinned);
            SafePipeHandle handle = null;
            try {
                NativeMethods.SecurityAttributes attributes = new NativeMethods.SecurityAttributes {
                    Length = Marshal.SizeOf(typeof(NativeMethods.SecurityAttributes)),
                    SecurityDescriptor = descriptorHandle.AddrOfPinnedObject(),
                    InheritHandle = 0
                };
                // A single instance with 4096-byte in and out buffers and the contract's default
                // timeout in milliseconds (30,000).
                handle = NativeMethods.CreateNamedPipe(
                    "\\\\.\\pipe\\" + ServicePipeContract.PipeName,
                    SecureOpenMode,
                    SecurePipeMode,
                    1u,
                    4096u,
                    4096u,
                    (uint)ServicePipeContract.DefaultTimeout.TotalMilliseconds,
                    ref attributes);
                if (handle == null || handle.IsInvalid) {
                    // The error code is read before any disposal so that later calls cannot
                    // overwrite it.
                    int error = Marshal.GetLastWin32Error();
                    if (handle != null) {
                        handle.Dispose();
                    }
                    throw new Win32Exception(error, "Could not create the secure service pipe.");
                }

                // Async is set to match the overlapped flag in the open mode, and the pipe starts
                // unconnected.
                NamedPipeServerStream stream = new NamedPipeServerStream(
                    PipeDirection.InOut, true, false, handle);
                // The stream now owns the handle, so the reference is cleared to keep the finally
                // block from disposing it.
                handle = null;
                return stream;
            } finally {
                if (handle != null) {
                    handle.Dispose();
                }
                // The descriptor copy is wiped and unpinned on both success and failure.
                Array.Clear(descriptor, 0, descriptor.Length);
                descriptorHandle.Free();
            }
        }
    }
}
