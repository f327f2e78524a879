/*
 * Turns service lifecycle results from an IWindowsServiceManager into display snapshots for a
 * service management view, and supplies the production startup maintenance operations and a
 * startup error-code lookup. Each controller action calls the manager and passes its status
 * through Map. Any exception other than out-of-memory or stack-overflow becomes a failure snapshot
 * that disables install and uninstall and flags recovery. Scan results copy their service array on
 * the way in and on the way out, so holders share the snapshot objects but not the array itself.
 */
using System;
using System.Security.Cryptography;
using System.Security;
using System.ServiceProcess;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Wraps each manager call so callers get a snapshot instead of an exception; only the two
    /// exception types IsCritical names propagate.
    /// </summary>
    internal sealed class ServiceManagementController
    {
        private readonly IWindowsServiceManager manager;

        internal ServiceManagementController(IWindowsServiceManager manager)
        {
            if (manager == null)
            {
                throw new ArgumentNullException("manager");
            }

            this.manager = manager;
        }

        /// <summary>
        /// A null status from the manager also yields the generic read-failure snapshot, through
        /// Map's null check.
        /// </summary>
        internal ServiceManagementSnapshot Inspect()
        {
            try
            {
                return Map(manager.Inspect());
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                {
                    throw;
                }

                return Failure();
            }
        }

        /// <summary>
        /// The expected configuration version goes to the manager unchanged; any ordinary exception
        /// becomes a failure snapshot whose status text reports the uninstall as unfinished.
        /// </summary>
        internal ServiceManagementSnapshot Uninstall(long expectedConfigurationVersion)
        {
            try
            {
                return Map(manager.Uninstall(expectedConfigurationVersion));
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                {
                    throw;
                }

                return Failure("服务卸载未完成");
            }
        }

        internal ServiceManagementSnapshot Install(string sourceExecutable)
        {
            try
            {
                return Map(manager.Install(sourceExecutable));
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                {
                    throw;
                }

                return Failure("服务安装未完成");
            }
        }

        /// <summary>
        /// Installs only when needed. An installed service that is not owned, or that is owned
        /// without needing recovery, is reported as it is; a missing service, or an owned one that
        /// needs recovery, goes to Install. Example: Installed=true, Owned=true,
        /// RecoveryRequired=true gives (!true || !true) = false, so Install runs.
        /// </summary>
        internal ServiceManagementSnapshot EnsureInstalled(string sourceExecutable)
        {
            try
            {
                ServiceLifecycleStatus status = manager.Inspect();
                // This check returns before the install decision, so a null inspection never leads
                // to an install.
                if (status == null)
                {
                    return Failure();
                }

                if (status.Installed && (!status.Owned || !status.RecoveryRequired))
                {
                    return Map(status);
                }

                return Map(manager.Install(sourceExecutable));
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                {
                    throw;
                }

                return Failure("服务自动安装未完成");
            }
        }

        /// <summary>
        /// Three cases decide the snapshot: not installed, installed but not owned, and installed
        /// and owned. Only the owned case enables uninstall, and only the not-installed case
        /// without pending recovery enables install.
        /// </summary>
        private static ServiceManagementSnapshot Map(ServiceLifecycleStatus status)
        {
            if (status == null)
            {
                return Failure();
            }

            if (!status.Installed)
            {
                return new ServiceManagementSnapshot
                {
                    Name = WindowsServiceManager.CanonicalDisplayName,
                    StatusText = status.RecoveryRequired ? "需要恢复" : "未安装",
                    InstallationText = "未安装",
                    RunningText = "未运行",
                    VersionText = "—",
                    IdentityText = status.RecoveryRequired ? "需要恢复" : "无已安装服务",
                    CanUninstall = false,
                    CanInstall = !status.RecoveryRequired,
                    RequiresRecovery = status.RecoveryRequired
                };
            }

            // An installed service whose ownership is not confirmed is locked: both actions are
            // disabled and recovery is flagged, even when the status itself did not ask for
            // recovery.
            if (!status.Owned)
            {
                return new ServiceManagementSnapshot
                {
                    Name = WindowsServiceManager.CanonicalDisplayName,
                    StatusText = "身份无法验证，禁止操作",
                    InstallationText = "已安装",
                    RunningText = "未知",
                    VersionText = "未知",
                    IdentityText = "身份无法验证，禁止操作",
                    CanUninstall = false,
                    CanInstall = false,
                    RequiresRecovery = true
                };
            }

            // In StatusText the recovery text takes priority over the running state, while
            // RunningText still shows the real running state; a blank version is shown as unknown.
            return new ServiceManagementSnapshot
            {
                Name = WindowsServiceManager.CanonicalDisplayName,
                StatusText = status.RecoveryRequired ? "需要恢复" : status.Running ? "运行中" : "已停止",
                InstallationText = "已安装",
                RunningText = status.Running ? "运行中" : "已停止",
                VersionText = string.IsNullOrWhiteSpace(status.InstalledVersion) ? "未知" : status.InstalledVersion,
                IdentityText = "身份已验证",
                CanUninstall = true,
                CanInstall = false,
                RequiresRecovery = status.RecoveryRequired
            };
        }

        private static ServiceManagementSnapshot Failure()
        {
            return Failure("状态读取失败");
        }

        /// <summary>
        /// Every failure snapshot disables both actions and sets RequiresRecovery, so a failed read
        /// or action never leaves an action enabled.
        /// </summary>
        private static ServiceManagementSnapshot Failure(string statusText)
        {
            return new ServiceManagementSnapshot
            {
                Name = WindowsServiceManager.CanonicalDisplayName,
                StatusText = statusText,
                InstallationText = "未知",
                RunningText = "未知",
                VersionText = "未知",
                IdentityText = "无法验证",
                CanUninstall = false,
                CanInstall = false,
                RequiresRecovery = true
            };
        }

        /// <summary>
        /// Only these two types are rethrown; the callers above convert every other exception into
        /// a failure snapshot.
        /// </summary>
        private static bool IsCritical(Exception exception)
        {
            return exception is OutOfMemoryException || exception is StackOverflowException;
        }
    }

    internal static class StartupDataErrorCode
    {
        /// <summary>
        /// Checks the migration exception type first and the intent store exception second; any
        /// other exception, and a null one, maps to the fixed migration code.
        /// </summary>
        internal static string FromException(Exception exception)
        {
            LicenseStateLocationMigrationException migration = exception as LicenseStateLocationMigrationException;
            if (migration != null) return migration.ErrorCode;
            ProtectionIntentStoreException intentException = exception as ProtectionIntentStoreException;
            if (intentException != null) return intentException.ErrorCode;
            return "TALRANO-LICENSE-LOCATION-MIGRATION";
        }
    }

    internal sealed class StartupMaintenanceServiceSnapshot
    {
        internal string ServiceName { get; set; }
        internal string DisplayName { get; set; }
        internal bool Exists { get; set; }
        internal bool MarkedForDeletion { get; set; }
        internal ServiceDisposition Disposition { get; set; }
        internal ServiceDiscoveryState State { get; set; }
        internal int ProcessId { get; set; }
        internal string ExecutablePath { get; set; }
        internal string FileVersion { get; set; }
        internal string FileSha256 { get; set; }
        internal ServicePathEvidence PathEvidence { get; set; }
        internal ServiceBinaryEvidence BinaryEvidence { get; set; }
        internal string ChineseReason { get; set; }
        internal string TechnicalReason { get; set; }
        internal string Error { get; set; }
    }

    /// <summary>
    /// The constructor copies the incoming array and the Services getter returns a fresh copy, so
    /// callers cannot replace entries in the stored array; a null input becomes an empty array.
    /// Only the array is copied, and the snapshot objects are shared.
    /// </summary>
    internal sealed class StartupMaintenanceScanResult
    {
        private readonly StartupMaintenanceServiceSnapshot[] services;

        internal StartupMaintenanceScanResult(
            DateTime scannedUtc,
            StartupMaintenanceServiceSnapshot[] services)
        {
            ScannedUtc = scannedUtc;
            this.services = services == null
                ? new StartupMaintenanceServiceSnapshot[0]
                : (StartupMaintenanceServiceSnapshot[])services.Clone();
        }

        internal DateTime ScannedUtc { get; private set; }
        internal StartupMaintenanceServiceSnapshot[] Services { get { return (StartupMaintenanceServiceSnapshot[])services.Clone(); } }
    }

    /// <summary>
    /// Binds the common application data path once and forwards each operation, together with the
    /// running executable's path where needed, to the coordinator or to migration startup.
    /// </summary>
    internal sealed class ProductionStartupMaintenanceOperations : IStartupMaintenanceOperations
    {
        private readonly string commonApplicationData;

        internal ProductionStartupMaintenanceOperations(string commonApplicationData)
        {
            // A null, empty or whitespace path is rejected here, so no operation ever runs without
            // it.
            if (string.IsNullOrWhiteSpace(commonApplicationData))
            {
                throw new ArgumentException(
                    "Common application data path is required.",
                    "commonApplicationData");
            }

            this.commonApplicationData = commonApplicationData;
        }

        public StartupMaintenanceScanResult ScanEnvironment()
        {
            return WindowsRuntimeStateKnownServiceStopCoordinator.ScanProduction(
                commonApplicationData,
                System.Windows.Forms.Application.ExecutablePath);
        }

        public void StopVerifiedServices()
        {
            WindowsRuntimeStateKnownServiceStopCoordinator.StopVerifiedServicesProduction(
                commonApplicationData,
                System.Windows.Forms.Application.ExecutablePath);
        }

        public RuntimeStateMigrationResult RunMigration()
        {
            return RuntimeStateMigrationStartup.RunGui(commonApplicationData);
        }
    }
}
