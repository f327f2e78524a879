/*
 * Wraps the advapi32 Service Control Manager API with P/Invoke declarations, the structs they
 * fill, a SafeHandle that closes SCM handles, and helpers that turn failures into exceptions.
 * Callers open the manager with OpenManager and a service with TryOpenService, then query it
 * through ReadConfig and ReadStatus or act on it through the raw calls. Each returned handle must
 * be disposed. Error codes come from Marshal.GetLastWin32Error, which works because every import
 * sets SetLastError = true. Failure maps ERROR_SERVICE_MARKED_FOR_DELETE to its own exception
 * type.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace UsbReadOnlyGuard
{
    // advapi32 Service Control Manager calls shared by the SCM backend, the service discovery reader and the
    // bootstrap mutation primitives.
    internal static class ServiceControlNativeMethods
    {
        /// <summary>
        /// Manager access rights for OpenSCManager: connect allows opening services, and
        /// create-service allows CreateService.
        /// </summary>
        internal const uint ScManagerConnect = 0x0001;
        internal const uint ScManagerCreateService = 0x0002;
        /// <summary>
        /// Per-service access rights. Callers OR the query rights with the one right the action
        /// needs, e.g. 0x0001 | 0x0004 | 0x0010 = 0x0015 for a start.
        /// </summary>
        internal const uint ServiceQueryConfig = 0x0001;
        internal const uint ServiceChangeConfig = 0x0002;
        internal const uint ServiceQueryStatus = 0x0004;
        internal const uint ServiceStart = 0x0010;
        internal const uint ServiceStop = 0x0020;
        /// <summary>
        /// Standard DELETE access right, which DeleteService requires on the service handle.
        /// </summary>
        internal const uint Delete = 0x00010000;
        /// <summary>
        /// CreateService settings for an own-process, automatically started service with normal
        /// error control. ServiceNoChange is SERVICE_NO_CHANGE, which leaves a ChangeServiceConfig
        /// field as it is.
        /// </summary>
        internal const uint ServiceWin32OwnProcess = 0x00000010;
        internal const uint ServiceAutoStart = 0x00000002;
        internal const uint ServiceErrorNormal = 0x00000001;
        internal const uint ServiceNoChange = 0xFFFFFFFF;
        /// <summary>
        /// Stop control code for ControlService, and the dwCurrentState value of a stopped service.
        /// </summary>
        internal const uint ServiceControlStop = 0x00000001;
        internal const uint ServiceStopped = 0x00000001;
        /// <summary>
        /// SC_STATUS_PROCESS_INFO is the info level that makes QueryServiceStatusEx fill a
        /// SERVICE_STATUS_PROCESS.
        /// </summary>
        internal const int ScStatusProcessInfo = 0;
        /// <summary>
        /// Win32 error codes compared against the last error, so that expected outcomes such as a
        /// missing service or a too-small buffer are handled instead of thrown.
        /// </summary>
        internal const int ErrorInsufficientBuffer = 122;
        internal const int ErrorServiceAlreadyRunning = 1056;
        internal const int ErrorServiceDoesNotExist = 1060;
        internal const int ErrorServiceCannotAcceptControl = 1061;
        internal const int ErrorServiceNotActive = 1062;
        internal const int ErrorServiceMarkedForDelete = 1072;

        /// <summary>
        /// Mirrors QUERY_SERVICE_CONFIGW field by field. The IntPtr members point to strings inside
        /// the same native buffer, so they stay valid only until that buffer is freed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct QueryServiceConfig
        {
            internal uint ServiceType;
            internal uint StartType;
            internal uint ErrorControl;
            internal IntPtr BinaryPathName;
            internal IntPtr LoadOrderGroup;
            internal uint TagId;
            internal IntPtr Dependencies;
            internal IntPtr ServiceStartName;
            internal IntPtr DisplayName;
        }

        /// <summary>
        /// Mirrors SERVICE_STATUS_PROCESS. Marshal.SizeOf of this layout is passed to
        /// QueryServiceStatusEx as the buffer size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct ServiceStatusProcess
        {
            internal uint ServiceType;
            internal uint CurrentState;
            internal uint ControlsAccepted;
            internal uint Win32ExitCode;
            internal uint ServiceSpecificExitCode;
            internal uint CheckPoint;
            internal uint WaitHint;
            internal uint ProcessId;
            internal uint ServiceFlags;
        }

        /// <summary>
        /// Mirrors SERVICE_STATUS, the output of ControlService.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct ServiceStatus
        {
            internal uint ServiceType;
            internal uint CurrentState;
            internal uint ControlsAccepted;
            internal uint Win32ExitCode;
            internal uint ServiceSpecificExitCode;
            internal uint CheckPoint;
            internal uint WaitHint;
        }

        /// <summary>
        /// Managed copy of the configuration fields callers use; each string is null where the
        /// native pointer was null.
        /// </summary>
        internal sealed class ServiceConfiguration
        {
            internal uint ServiceType { get; set; }
            internal uint StartType { get; set; }
            internal uint ErrorControl { get; set; }
            internal string BinaryPathName { get; set; }
            internal string ServiceStartName { get; set; }
            internal string DisplayName { get; set; }
        }

        /// <summary>
        /// Owns an SCM handle; zero and -1 count as invalid. The runtime calls ReleaseHandle, which
        /// uses CloseServiceHandle, at most once. The private constructor is used by the marshaller
        /// when a DllImport returns this type.
        /// </summary>
        internal sealed class SafeServiceHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            private SafeServiceHandle()
                : base(true)
            {
            }

            protected override bool ReleaseHandle()
            {
                return CloseServiceHandle(handle);
            }
        }

        /// <summary>
        /// Null machine and database names select the local machine's active services database.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        internal static extern SafeServiceHandle OpenSCManager(string machineName, string databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        internal static extern SafeServiceHandle OpenService(SafeServiceHandle manager, string serviceName, uint desiredAccess);

        /// <summary>
        /// Returns an invalid handle on failure, so the caller must check IsInvalid and read the
        /// last error before any other native call.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        internal static extern SafeServiceHandle CreateService(
            SafeServiceHandle manager,
            string serviceName,
            string displayName,
            uint desiredAccess,
            uint serviceType,
            uint startType,
            uint errorControl,
            string binaryPathName,
            string loadOrderGroup,
            IntPtr tagId,
            string dependencies,
            string serviceStartName,
            string password);

        /// <summary>
        /// ReadConfig calls this twice: first with no buffer to learn the required size, then with
        /// a buffer of that size.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfigW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool QueryServiceConfigNative(SafeServiceHandle service, IntPtr buffer, int bufferSize, out int bytesNeeded);

        [DllImport("advapi32.dll", EntryPoint = "QueryServiceStatusEx", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool QueryServiceStatusEx(SafeServiceHandle service, int infoLevel, out ServiceStatusProcess buffer, int bufferSize, out int bytesNeeded);

        /// <summary>
        /// Returns false with ERROR_SERVICE_ALREADY_RUNNING when the service is already running;
        /// the backend's Start accepts that case.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool StartService(SafeServiceHandle service, int argumentCount, string[] arguments);

        /// <summary>
        /// Sends a control code. The backend sends only the stop code and ignores the returned
        /// status.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "ControlService", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ControlService(SafeServiceHandle service, uint control, out ServiceStatus status);

        [DllImport("advapi32.dll", EntryPoint = "DeleteService", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DeleteService(SafeServiceHandle service);

        /// <summary>
        /// Null strings and SERVICE_NO_CHANGE values leave every field as it is.
        /// IsMarkedForDeletion relies on this to probe a service without changing it.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ChangeServiceConfig(
            SafeServiceHandle service,
            uint serviceType,
            uint startType,
            uint errorControl,
            string binaryPathName,
            string loadOrderGroup,
            IntPtr tagId,
            string dependencies,
            string serviceStartName,
            string password,
            string displayName);

        /// <summary>
        /// Private, so handles are closed only through SafeServiceHandle.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// Opens the local SCM with the given rights. On failure it throws a Win32Exception with
        /// the last error, so callers never receive an invalid manager handle.
        /// </summary>
        internal static SafeServiceHandle OpenManager(uint desiredAccess)
        {
            SafeServiceHandle manager = OpenSCManager(null, null, desiredAccess);
            if (manager == null || manager.IsInvalid)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return manager;
        }

        // Returns null when the service does not exist.
        internal static SafeServiceHandle TryOpenService(SafeServiceHandle manager, string serviceName, uint desiredAccess)
        {
            SafeServiceHandle service = OpenService(manager, serviceName, desiredAccess);
            if (service != null && !service.IsInvalid)
            {
                return service;
            }
            // The error is captured before the invalid handle is disposed, so no later call can
            // overwrite it.
            int error = Marshal.GetLastWin32Error();
            if (service != null)
            {
                service.Dispose();
            }
            // ERROR_SERVICE_DOES_NOT_EXIST is the only error that yields null.
            if (error == ErrorServiceDoesNotExist)
            {
                return null;
            }
            // Any other error, such as access denied, throws through Failure.
            throw Failure(error);
        }

        // ERROR_SERVICE_MARKED_FOR_DELETE has its own exception; any other SCM error is a Win32Exception.
        internal static Exception Failure(int error)
        {
            if (error == ErrorServiceMarkedForDelete)
            {
                return new WindowsServiceMarkedForDeletionException();
            }
            return new Win32Exception(error);
        }

        /// <summary>
        /// Uses a two-call size probe. The first query, with no buffer, must fail with
        /// ERROR_INSUFFICIENT_BUFFER and report the needed size. If it succeeds instead, nothing
        /// usable came back, so it is treated as an error.
        /// </summary>
        internal static ServiceConfiguration ReadConfig(SafeServiceHandle service)
        {
            int needed;
            if (QueryServiceConfigNative(service, IntPtr.Zero, 0, out needed))
            {
                throw new InvalidOperationException("The service configuration query returned no data.");
            }
            int error = Marshal.GetLastWin32Error();
            // Any other error, or a size of zero or less, throws before any memory is allocated.
            if (error != ErrorInsufficientBuffer || needed <= 0)
            {
                throw new Win32Exception(error);
            }
            // The buffer is unmanaged memory of exactly the reported size.
            IntPtr buffer = Marshal.AllocHGlobal(needed);
            try
            {
                // Reuses the size from the first call. If the configuration grew in between, this
                // call fails and throws instead of reading a partial record.
                if (!QueryServiceConfigNative(service, buffer, needed, out needed))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // PtrToStructure reads only the fixed header; its pointers lead to strings stored
                // later in the same allocation.
                QueryServiceConfig config = (QueryServiceConfig)Marshal.PtrToStructure(
                    buffer,
                    typeof(QueryServiceConfig));
                // The strings are copied into managed memory here, before the finally frees the
                // buffer they point into.
                return new ServiceConfiguration
                {
                    ServiceType = config.ServiceType,
                    StartType = config.StartType,
                    ErrorControl = config.ErrorControl,
                    BinaryPathName = config.BinaryPathName == IntPtr.Zero ? null : Marshal.PtrToStringUni(config.BinaryPathName),
                    ServiceStartName = config.ServiceStartName == IntPtr.Zero ? null : Marshal.PtrToStringUni(config.ServiceStartName),
                    DisplayName = config.DisplayName == IntPtr.Zero ? null : Marshal.PtrToStringUni(config.DisplayName)
                };
            }
            finally
            {
                // Freed on every path, including a failed second query or a marshalling error.
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// A single call is enough because SERVICE_STATUS_PROCESS has a fixed size and needs no
        /// size probe.
        /// </summary>
        internal static ServiceStatusProcess ReadStatus(SafeServiceHandle service)
        {
            ServiceStatusProcess status;
            int needed;
            if (!QueryServiceStatusEx(
                service,
                ScStatusProcessInfo,
                out status,
                Marshal.SizeOf(typeof(ServiceStatusProcess)),
                out needed))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return status;
        }

        // A no-change reconfiguration fails with ERROR_SERVICE_MARKED_FOR_DELETE (1072) once DeleteService was accepted.
        internal static bool IsMarkedForDeletion(SafeServiceHandle serviceWithChangeConfig)
        {
            // The handle needs SERVICE_CHANGE_CONFIG. Success means the service is not pending
            // deletion, and nothing was changed.
            if (ChangeServiceConfig(
                serviceWithChangeConfig,
                ServiceNoChange,
                ServiceNoChange,
                ServiceNoChange,
                null,
                null,
                IntPtr.Zero,
                null,
                null,
                null,
                null))
            {
                return false;
            }
            int error = Marshal.GetLastWin32Error();
            if (error == ErrorServiceMarkedForDelete)
            {
                return true;
            }
            // Any other error, such as access denied, throws, so false is returned only after a
            // confirmed success.
            throw new Win32Exception(error);
        }
    }
}
