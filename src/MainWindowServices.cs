/*
 * Bundles the controllers, services and edition flag that the main window uses into one object
 * whose values are fixed once built. The constructor rejects a null service argument, stores each
 * argument in its matching property, and creates one extra protection action dispatcher wrapped
 * around the given protection controller. Each property has a private setter, and only the
 * constructor assigns them.
 */
using System;

namespace UsbReadOnlyGuard
{
    // The controllers the main window drives; built by MainWindowComposition.
    internal sealed class MainWindowServices
    {
        /// <summary>
        /// The startup self-healing runner and the explicit reactivation runner share one interface
        /// type, so swapping them at the call site compiles without error; they are told apart only
        /// by their position here.
        /// </summary>
        internal MainWindowServices(
            ProtectionController protection,
            IStartupSelfHealingRunner startupSelfHealing,
            IStartupSelfHealingRunner explicitReactivation,
            AutomaticInstallStartupGuard startupGuard,
            IProtectionIntentReader intents,
            RestoreUiController restore,
            DevicePolicyManagementController devicePolicies,
            DeviceApprovalUiController deviceApprovals,
            ServiceManagementController services,
            Func<AuditLogQueryService> auditLogs,
            ApplicationUpdateService updates,
            LicenseController licence,
            IDeviceChangeSource deviceChanges,
            bool isHomeEdition)
        {
            // The checks run in parameter order, so when several arguments are null the exception
            // names the earliest one. The edition flag is a bool, so it has no null check.
            if (protection == null) throw new ArgumentNullException("protection");
            if (startupSelfHealing == null) throw new ArgumentNullException("startupSelfHealing");
            if (explicitReactivation == null) throw new ArgumentNullException("explicitReactivation");
            if (startupGuard == null) throw new ArgumentNullException("startupGuard");
            if (intents == null) throw new ArgumentNullException("intents");
            if (restore == null) throw new ArgumentNullException("restore");
            if (devicePolicies == null) throw new ArgumentNullException("devicePolicies");
            if (deviceApprovals == null) throw new ArgumentNullException("deviceApprovals");
            if (services == null) throw new ArgumentNullException("services");
            if (auditLogs == null) throw new ArgumentNullException("auditLogs");
            if (updates == null) throw new ArgumentNullException("updates");
            if (licence == null) throw new ArgumentNullException("licence");
            if (deviceChanges == null) throw new ArgumentNullException("deviceChanges");
            Protection = protection;
            // The dispatcher is built here from the same protection instance stored above rather
            // than being passed in, so it always acts on Protection.
            ProtectionActions = new DashboardProtectionActionDispatcher(protection);
            StartupSelfHealing = startupSelfHealing;
            ExplicitReactivation = explicitReactivation;
            StartupGuard = startupGuard;
            Intents = intents;
            Restore = restore;
            DevicePolicies = devicePolicies;
            DeviceApprovals = deviceApprovals;
            Services = services;
            // Only the factory delegate is stored and it is not called here, so no audit log query
            // service is obtained during construction; each caller invokes it when needed.
            AuditLogs = auditLogs;
            Updates = updates;
            Licence = licence;
            DeviceChanges = deviceChanges;
            IsHomeEdition = isHomeEdition;
        }

        internal ProtectionController Protection { get; private set; }
        internal DashboardProtectionActionDispatcher ProtectionActions { get; private set; }
        internal IStartupSelfHealingRunner StartupSelfHealing { get; private set; }
        /// <summary>
        /// Same type as StartupSelfHealing; which runner this holds depends only on the constructor
        /// argument it came from.
        /// </summary>
        internal IStartupSelfHealingRunner ExplicitReactivation { get; private set; }
        internal AutomaticInstallStartupGuard StartupGuard { get; private set; }
        internal IProtectionIntentReader Intents { get; private set; }
        internal RestoreUiController Restore { get; private set; }
        internal DevicePolicyManagementController DevicePolicies { get; private set; }
        internal DeviceApprovalUiController DeviceApprovals { get; private set; }
        internal ServiceManagementController Services { get; private set; }
        internal Func<AuditLogQueryService> AuditLogs { get; private set; }
        internal ApplicationUpdateService Updates { get; private set; }
        internal LicenseController Licence { get; private set; }
        internal IDeviceChangeSource DeviceChanges { get; private set; }
        internal bool IsHomeEdition { get; private set; }
    }
}
