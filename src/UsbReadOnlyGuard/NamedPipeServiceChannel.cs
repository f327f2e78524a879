/*
 * Decides whether the process on the other end of a server-side named pipe may issue commands. The
 * client's process ID must be readable and nonzero. While the server impersonates the client, the
 * client's token must be LocalSystem or a member of the built-in Administrators group. Both checks
 * go through a replaceable probe, and any exception counts as a refusal.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;

namespace UsbReadOnlyGuard
{
    internal sealed class WindowsLocalAdministratorPipeClientAuthorizer : IServicePipeClientAuthorizer
    {
        private readonly IServicePipeClientIdentityProbe probe;

        internal WindowsLocalAdministratorPipeClientAuthorizer()
            : this(new WindowsServicePipeClientIdentityProbe())
        {
        }

        /// <summary>
        /// The probe does all the Windows queries, so a test double can stand in for the real pipe
        /// checks.
        /// </summary>
        internal WindowsLocalAdministratorPipeClientAuthorizer(IServicePipeClientIdentityProbe probe)
        {
            if (probe == null) throw new ArgumentNullException("probe");
            this.probe = probe;
        }

        public bool IsAuthorized(NamedPipeServerStream pipe)
        {
            if (pipe == null) return false;
            // Any exception is turned into false, including one thrown by impersonation itself, so
            // callers only ever see a yes or a no.
            try
            {
                uint processId;
                // Because of short-circuit evaluation, impersonation only runs after the process
                // ID query succeeded and returned a nonzero ID.
                return probe.TryGetClientProcessId(pipe, out processId)
                    && processId != 0
                    && probe.IsImpersonatedClientAuthorized(pipe);
            }
            catch { return false; }
        }
    }

    internal sealed class WindowsServicePipeClientIdentityProbe : IServicePipeClientIdentityProbe
    {
        public bool TryGetClientProcessId(NamedPipeServerStream pipe, out uint processId)
        {
            return NativeMethods.GetNamedPipeClientProcessId(
                pipe.SafePipeHandle,
                out processId);
        }

        public bool IsImpersonatedClientAuthorized(NamedPipeServerStream pipe)
        {
            // This value is captured by the delegate. It stays false if the delegate never runs or
            // the impersonated identity has no user SID.
            bool authorized = false;
            pipe.RunAsClient(new PipeStreamImpersonationWorker(delegate
            {
                // GetCurrent(true) reads the thread's impersonation token, which is the pipe
                // client's. It returns null when the thread is not impersonating, and the next
                // line treats that as unauthorized.
                using (WindowsIdentity clientIdentity = WindowsIdentity.GetCurrent(true))
                {
                    if (clientIdentity == null || clientIdentity.User == null) return;
                    SecurityIdentifier localSystem = new SecurityIdentifier(
                        WellKnownSidType.LocalSystemSid,
                        null);
                    // LocalSystem is accepted directly, without a role check, because it is
                    // matched by SID alone.
                    if (clientIdentity.User.Equals(localSystem))
                    {
                        authorized = true;
                        return;
                    }
                    WindowsPrincipal principal = new WindowsPrincipal(clientIdentity);
                    authorized = principal.IsInRole(
                        WindowsBuiltInRole.Administrator);
                }
            }));
            return authorized;
        }
    }
}
