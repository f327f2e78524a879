/*
 * Reads, creates, starts, stops and deletes Windows services through ServiceControlNativeMethods.
 * Read returns a ServiceRecord, or null if the service is missing. Start, Stop and Delete take a
 * record the caller obtained earlier: OpenExact reopens the service by name, re-reads it and
 * throws SecurityException if the registration no longer matches. Start and Stop then poll the
 * status every 250 ms until the target state is reached, and throw if another state appears or the
 * transition timeout passes. Each call opens and disposes its own manager and service handles, so
 * the only state the instance holds is the timeout.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

namespace UsbReadOnlyGuard
{
    // IServiceControlBackend over the advapi32 Service Control Manager. Every mutation re-reads the SCM record
    // through the handle it acts on and refuses to act when it differs from the record the caller verified.
    internal sealed class WindowsServiceControlBackend : IServiceControlBackend
    {
        /// <summary>
        /// The default time limit for Start and Stop to reach their target state. PollInterval is
        /// the wait between status reads.
        /// </summary>
        private static readonly TimeSpan DefaultTransitionTimeout = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
        private readonly TimeSpan transitionTimeout;

        internal WindowsServiceControlBackend()
            : this(DefaultTransitionTimeout)
        {
        }

        internal WindowsServiceControlBackend(TimeSpan transitionTimeout)
        {
            // The timeout must be positive; there is no setting for an infinite wait.
            if (transitionTimeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("transitionTimeout");
            }
            this.transitionTimeout = transitionTimeout;
        }

        /// <summary>
        /// Returns null when no service has this name; otherwise returns a snapshot of its
        /// configuration and status.
        /// </summary>
        public ServiceRecord Read(string serviceName)
        {
            RequireName(serviceName);
            // Connect and query rights are enough to read the configuration and status.
            using (ServiceControlNativeMethods.SafeServiceHandle manager =
                ServiceControlNativeMethods.OpenManager(ServiceControlNativeMethods.ScManagerConnect))
            using (ServiceControlNativeMethods.SafeServiceHandle service =
                ServiceControlNativeMethods.TryOpenService(
                    manager,
                    serviceName,
                    ServiceControlNativeMethods.ServiceQueryConfig | ServiceControlNativeMethods.ServiceQueryStatus))
            {
                return service == null ? null : ReadRecord(service, serviceName);
            }
        }

        public void Create(ServiceDefinition definition)
        {
            if (definition == null)
            {
                throw new ArgumentNullException("definition");
            }
            RequireName(definition.ServiceName);
            // Accepts only the one shape this class creates: non-blank display name and binary
            // path, automatic start, and the LocalSystem account. Anything else throws
            // SecurityException before the SCM is contacted.
            if (string.IsNullOrWhiteSpace(definition.DisplayName) ||
                string.IsNullOrWhiteSpace(definition.BinaryPath) ||
                !definition.AutomaticStart ||
                !string.Equals(definition.AccountName, WindowsServiceManager.LocalSystemAccount, StringComparison.Ordinal))
            {
                throw new SecurityException("Only an automatic LocalSystem own-process service can be created.");
            }

            // Passing a null account and password creates the service under LocalSystem, which
            // matches the check above. The returned handle has query rights only and is closed
            // right after the create succeeds.
            using (ServiceControlNativeMethods.SafeServiceHandle manager =
                ServiceControlNativeMethods.OpenManager(
                    ServiceControlNativeMethods.ScManagerConnect | ServiceControlNativeMethods.ScManagerCreateService))
            using (ServiceControlNativeMethods.SafeServiceHandle service =
                ServiceControlNativeMethods.CreateService(
                    manager,
                    definition.ServiceName,
                    definition.DisplayName,
                    ServiceControlNativeMethods.ServiceQueryConfig | ServiceControlNativeMethods.ServiceQueryStatus,
                    ServiceControlNativeMethods.ServiceWin32OwnProcess,
                    ServiceControlNativeMethods.ServiceAutoStart,
                    ServiceControlNativeMethods.ServiceErrorNormal,
                    definition.BinaryPath,
                    null,
                    IntPtr.Zero,
                    null,
                    null,
                    null))
            {
                // A failed create, for example because the name exists or is pending deletion,
                // throws through Failure.
                if (service == null || service.IsInvalid)
                {
                    throw ServiceControlNativeMethods.Failure(Marshal.GetLastWin32Error());
                }
            }
        }

        /// <summary>
        /// Starts the service only if it still matches the caller's record, then blocks until it is
        /// Running. A service that is already running is treated as started.
        /// </summary>
        public void Start(ServiceRecord expected)
        {
            RequireExpected(expected);
            using (ServiceControlNativeMethods.SafeServiceHandle manager =
                ServiceControlNativeMethods.OpenManager(ServiceControlNativeMethods.ScManagerConnect))
            using (ServiceControlNativeMethods.SafeServiceHandle service =
                OpenExact(manager, expected, ServiceControlNativeMethods.ServiceStart))
            {
                // The service is started with no arguments.
                if (!ServiceControlNativeMethods.StartService(service, 0, null))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != ServiceControlNativeMethods.ErrorServiceAlreadyRunning)
                    {
                        throw new Win32Exception(error);
                    }
                }
                // Only StartPending is allowed while waiting; for example, a service that exits
                // during start reads Stopped and throws with its exit code.
                WaitForState(service, ServiceRunState.Running, ServiceRunState.StartPending);
            }
        }

        /// <summary>
        /// Stops the service only if it still matches the caller's record, then blocks until it is
        /// Stopped.
        /// </summary>
        public void Stop(ServiceRecord expected)
        {
            RequireExpected(expected);
            using (ServiceControlNativeMethods.SafeServiceHandle manager =
                ServiceControlNativeMethods.OpenManager(ServiceControlNativeMethods.ScManagerConnect))
            using (ServiceControlNativeMethods.SafeServiceHandle service =
                OpenExact(manager, expected, ServiceControlNativeMethods.ServiceStop))
            {
                ServiceControlNativeMethods.ServiceStatus status;
                if (!ServiceControlNativeMethods.ControlService(
                    service,
                    ServiceControlNativeMethods.ServiceControlStop,
                    out status))
                {
                    int error = Marshal.GetLastWin32Error();
                    // ERROR_SERVICE_NOT_ACTIVE means the service was already stopped, so the wait
                    // below returns on its first read.
                    if (error != ServiceControlNativeMethods.ErrorServiceNotActive)
                    {
                        throw new Win32Exception(error);
                    }
                }
                // Polls until Stopped, accepting only StopPending in between.
                WaitForState(service, ServiceRunState.Stopped, ServiceRunState.StopPending);
            }
        }

        /// <summary>
        /// Checks the capability against the caller's record and again against a fresh read through
        /// the delete handle. The service is deleted only when it is stopped and has no process.
        /// </summary>
        public void Delete(ServiceRecord expected, ServiceDeletionCapability capability)
        {
            RequireExpected(expected);
            if (capability == null)
            {
                throw new SecurityException("A service deletion capability is required.");
            }
            // The capability is checked before any handle is opened, so a missing or refused
            // capability never reaches the SCM.
            capability.Demand(expected);
            using (ServiceControlNativeMethods.SafeServiceHandle manager =
                ServiceControlNativeMethods.OpenManager(ServiceControlNativeMethods.ScManagerConnect))
            using (ServiceControlNativeMethods.SafeServiceHandle service =
                OpenExact(manager, expected, ServiceControlNativeMethods.Delete))
            {
                // OpenExact has already compared the registration; this re-read provides the
                // current state and process id checked below.
                ServiceRecord fresh = ReadRecord(service, expected.ServiceName);
                capability.Demand(fresh);
                // A Stopped state with a non-zero process id is also refused, so both must show
                // the service is down.
                if (fresh.State != ServiceRunState.Stopped || fresh.ProcessId != 0)
                {
                    throw new SecurityException("Only a stopped service can be deleted.");
                }
                if (!ServiceControlNativeMethods.DeleteService(service))
                {
                    // A service already marked for deletion surfaces as
                    // WindowsServiceMarkedForDeletionException.
                    throw ServiceControlNativeMethods.Failure(Marshal.GetLastWin32Error());
                }
            }
        }

        // Opens with the query rights the re-read needs plus the action's own access right.
        private static ServiceControlNativeMethods.SafeServiceHandle OpenExact(
            ServiceControlNativeMethods.SafeServiceHandle manager,
            ServiceRecord expected,
            uint actionAccess)
        {
            ServiceControlNativeMethods.SafeServiceHandle service = ServiceControlNativeMethods.TryOpenService(
                manager,
                expected.ServiceName,
                ServiceControlNativeMethods.ServiceQueryConfig | ServiceControlNativeMethods.ServiceQueryStatus |
                actionAccess);
            // A missing service is a SecurityException here, unlike Read, which returns null for
            // it.
            if (service == null)
            {
                throw new SecurityException("The expected service no longer exists.");
            }
            try
            {
                // The record is read through the same handle the action will use, so the check and
                // the action address the same open service.
                ServiceRecord fresh = ReadRecord(service, expected.ServiceName);
                if (!SameRegistration(expected, fresh))
                {
                    throw new SecurityException("The service registration changed before the operation.");
                }
                return service;
            }
            catch
            {
                // The handle is disposed if the read or the comparison fails; on success the
                // caller owns it and must dispose it.
                service.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Combines configuration and status read through one handle into a ServiceRecord. The name
        /// is the one requested, not one read back from the SCM.
        /// </summary>
        private static ServiceRecord ReadRecord(
            ServiceControlNativeMethods.SafeServiceHandle service,
            string serviceName)
        {
            ServiceControlNativeMethods.ServiceConfiguration config = ServiceControlNativeMethods.ReadConfig(service);
            ServiceControlNativeMethods.ServiceStatusProcess status =
                ServiceControlNativeMethods.ReadStatus(service);
            // AutomaticStart is true only for SERVICE_AUTO_START (2); demand-start and disabled
            // services read false.
            return new ServiceRecord
            {
                ServiceName = serviceName,
                DisplayName = config.DisplayName,
                BinaryPath = config.BinaryPathName,
                AccountName = config.ServiceStartName,
                AutomaticStart = config.StartType == ServiceControlNativeMethods.ServiceAutoStart,
                ServiceType = config.ServiceType,
                StartType = config.StartType,
                ErrorControl = config.ErrorControl,
                ProcessId = status.ProcessId,
                State = ToRunState(status.CurrentState)
            };
        }

        /// <summary>
        /// Polls the status until it reaches target. The pending state is the only other state
        /// allowed while waiting.
        /// </summary>
        private void WaitForState(
            ServiceControlNativeMethods.SafeServiceHandle service,
            ServiceRunState target,
            ServiceRunState pending)
        {
            // The deadline is measured on the UTC clock from the first call, e.g. now plus 60 s by
            // default. The status is read before the deadline is checked, so at least one read
            // always happens.
            DateTime deadline = DateTime.UtcNow + transitionTimeout;
            while (true)
            {
                ServiceControlNativeMethods.ServiceStatusProcess status =
                    ServiceControlNativeMethods.ReadStatus(service);
                ServiceRunState state = ToRunState(status.CurrentState);
                if (state == target)
                {
                    return;
                }
                // Any state other than target and pending ends the wait, e.g. Stopped while
                // waiting for Running throws with the service's Win32 exit code.
                if (state != pending)
                {
                    throw new InvalidOperationException(
                        "The service entered state " + state + " while waiting for " + target +
                        " (exit code " + status.Win32ExitCode + ").");
                }
                // The deadline is checked after the state tests, so a status that reaches target
                // on the last read still succeeds.
                if (DateTime.UtcNow >= deadline)
                {
                    throw new TimeoutException("The service did not reach state " + target + " in time.");
                }
                // 250 ms between reads; with the 60 s default that allows about 240 reads.
                Thread.Sleep(PollInterval);
            }
        }

        /// <summary>
        /// Maps a raw dwCurrentState to the enum, e.g. 4 becomes Running and an unlisted value such
        /// as 9 becomes Unknown.
        /// </summary>
        private static ServiceRunState ToRunState(uint value)
        {
            ServiceRunState state = (ServiceRunState)value;
            return Enum.IsDefined(typeof(ServiceRunState), state) ? state : ServiceRunState.Unknown;
        }

        /// <summary>
        /// Every configuration field must match. The name is compared case-insensitively and the
        /// other strings ordinally. Process ids count only when both sides have one: expected 0
        /// against actual 1234 passes, but 1200 against 1234 fails. A null actual record never
        /// matches.
        /// </summary>
        private static bool SameRegistration(ServiceRecord expected, ServiceRecord actual)
        {
            return actual != null &&
                string.Equals(expected.ServiceName, actual.ServiceName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(expected.DisplayName, actual.DisplayName, StringComparison.Ordinal) &&
                string.Equals(expected.BinaryPath, actual.BinaryPath, StringComparison.Ordinal) &&
                string.Equals(expected.AccountName, actual.AccountName, StringComparison.Ordinal) &&
                expected.ServiceType == actual.ServiceType &&
                expected.StartType == actual.StartType &&
                expected.ErrorControl == actual.ErrorControl &&
                (expected.ProcessId == 0 || actual.ProcessId == 0 || expected.ProcessId == actual.ProcessId);
        }

        private static void RequireExpected(ServiceRecord expected)
        {
            if (expected == null)
            {
                throw new ArgumentNullException("expected");
            }
            RequireName(expected.ServiceName);
        }

        /// <summary>
        /// Rejects blank names, names with leading or trailing whitespace, and names containing '/'
        /// or '\'; for example " Guard" fails because Trim changes it.
        /// </summary>
        private static void RequireName(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName) ||
                !string.Equals(serviceName, serviceName.Trim(), StringComparison.Ordinal) ||
                serviceName.IndexOfAny(new[] { '/', '\\' }) >= 0)
            {
                throw new ArgumentException("A service name is required.", "serviceName");
            }
        }
    }
}
