/*
 * Cross-checks evidence that the running Windows service is the installation this machine owns,
 * producing a FreshServiceIdentity or throwing SecurityException. Capture first loads the
 * ownership record and validates it against disk. It then reads the canonical service registration
 * and requires exact settings and a running state, and finally verifies the installed binary. A
 * binary that differs from the record is accepted only when the protection journal holds an
 * in-progress service update whose replacement digest and version match it. Non-critical failures
 * of any kind surface as SecurityException, and the result holds copies rather than the objects
 * the collaborators returned.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace UsbReadOnlyGuard
{
    internal sealed class ServiceOwnershipEvidenceProvider : IFreshServiceIdentityProvider
    {
        private readonly IServiceInstallStateStore installState;
        private readonly IServiceControlBackend services;
        private readonly IInstalledServiceFiles files;
        private readonly IProtectionStateStore journal;
        /// <summary>
        /// By default this is the same store as journal; only a distinct store is consulted as a
        /// separate install journal.
        /// </summary>
        private readonly IProtectionStateStore installJournal;
        private readonly IStatePathInspector installStatePathInspector;

        internal ServiceOwnershipEvidenceProvider(IServiceInstallStateStore installState,
            IServiceControlBackend services, IInstalledServiceFiles files, IProtectionStateStore journal)
            : this(installState, services, files, journal, journal, new FileSystemStatePathInspector())
        {
        }

        internal ServiceOwnershipEvidenceProvider(IServiceInstallStateStore installState,
            IServiceControlBackend services, IInstalledServiceFiles files, IProtectionStateStore journal,
            IProtectionStateStore installJournal)
            : this(installState, services, files, journal, installJournal, new FileSystemStatePathInspector())
        {
        }

        internal ServiceOwnershipEvidenceProvider(IServiceInstallStateStore installState,
            IServiceControlBackend services, IInstalledServiceFiles files, IProtectionStateStore journal,
            IProtectionStateStore installJournal, IStatePathInspector installStatePathInspector)
        {
            if (installState == null) throw new ArgumentNullException("installState");
            if (services == null) throw new ArgumentNullException("services");
            if (files == null) throw new ArgumentNullException("files");
            if (journal == null) throw new ArgumentNullException("journal");
            if (installJournal == null) throw new ArgumentNullException("installJournal");
            if (installStatePathInspector == null)
                throw new ArgumentNullException("installStatePathInspector");
            this.installState = installState;
            this.services = services;
            this.files = files;
            this.journal = journal;
            this.installJournal = installJournal;
            this.installStatePathInspector = installStatePathInspector;
        }

        public FreshServiceIdentity Capture()
        {
            try
            {
                if (!installState.Exists)
                    throw Untrusted("The current service ownership record is missing.");
                ServiceInstallState ownership = installState.Load();
                // The full validator is used here, so a reparse point or wrong component type on
                // the recorded path throws at this point.
                string ownershipError = ServiceInstallStateValidator.GetError(
                    ownership, installStatePathInspector);
                if (ownershipError != null)
                    throw Untrusted("The current service ownership record is invalid: " + ownershipError);
                ServiceRecord service = services.Read(UsbProtectionWindowsService.CanonicalServiceName);
                // The registration must match exactly. A stopped service, another account or a
                // changed command line ends capture with a message listing the actual values.
                if (!MatchesOwnedRunningService(service, ownership))
                    throw Untrusted(DescribeServiceMismatch(service, ownership));
                InstalledBinary installed = null;
                SecurityException installedBinaryError = null;
                // The first binary check uses the record alone. A SecurityException from it is
                // kept and attached as the inner cause only if no authorized update explains the
                // mismatch.
                try
                {
                    installed = files.VerifyOwned(ownership, null);
                }
                catch (SecurityException exception)
                {
                    installedBinaryError = exception;
                }
                // When the file matches the recorded digest and version, the identity is returned
                // without reading any journal.
                if (MatchesInstalledFile(installed, ownership, null))
                    return Identity(ownership, service, installed);
                ProtectionTransaction activeUpdate = LoadPermittedUpdateJournal();
                if (activeUpdate == null)
                    throw Untrusted(
                        "The installed service binary does not match the committed ownership record and no authorized service update is active.",
                        installedBinaryError);
                // The file is verified again with the update transaction passed in.
                // MatchesInstalledFile then accepts either the recorded values or the update's
                // replacement values. An exception here reaches the outer handler.
                installed = files.VerifyOwned(ownership, activeUpdate);
                if (!MatchesInstalledFile(installed, ownership, activeUpdate))
                    throw Untrusted("The service-update binary does not match its durable update evidence.");
                return Identity(ownership, service, installed);
            }
            catch (Exception exception)
            {
                // Security failures keep their detailed message, and out-of-memory and stack
                // overflow propagate. Anything else, such as a store I/O error, is replaced by the
                // generic message without an inner exception.
                if (IsCritical(exception) || exception is SecurityException) throw;
                throw Untrusted();
            }
        }

        /// <summary>
        /// Returns null when there is no main journal, or when a distinct install journal shows a
        /// service installation in progress. Returns the transaction only for an UpdateService
        /// operation that carries update details. Every other state throws.
        /// </summary>
        private ProtectionTransaction LoadPermittedUpdateJournal()
        {
            // ReferenceEquals skips the install-journal branch when both constructor arguments are
            // one store, so the same journal is not read under two meanings.
            if (!ReferenceEquals(installJournal, journal) && installJournal.Exists)
            {
                ProtectionTransaction active = installJournal.Load();
                if (active != null &&
                    active.Operation == ProtectionTransitionOperation.InstallService &&
                    active.InstallOperation != null) return null;
                throw Untrusted("The service installation journal has an unexpected state.");
            }
            if (!journal.Exists) return null;
            ProtectionTransaction transaction = journal.Load();
            if (transaction == null)
                throw Untrusted("The USB protection journal could not be loaded while validating an in-progress service update.");
            if (transaction.Operation == ProtectionTransitionOperation.UpdateService &&
                transaction.ServiceUpdate != null)
                return transaction;
            throw Untrusted(
                "The installed service binary changed, but the USB protection journal is not an authorized service update.");
        }

        /// <summary>
        /// Copying detaches the result from the objects the stores and backend returned. All three
        /// inputs are non-null at both call sites, because the preceding match checks reject null.
        /// </summary>
        private static FreshServiceIdentity Identity(ServiceInstallState ownership, ServiceRecord service, InstalledBinary installed)
        {
            return new FreshServiceIdentity
            {
                Ownership = Copy(ownership),
                Service = Copy(service),
                Installed = Copy(installed)
            };
        }

        /// <summary>
        /// Lists each registration field beside the expected binary command so the differing field
        /// can be spotted; null strings print as &lt;null&gt;.
        /// </summary>
        private static string DescribeServiceMismatch(ServiceRecord service,
            ServiceInstallState ownership)
        {
            if (service == null)
                return "The current Windows service registration is missing.";
            return "The current Windows service registration does not match the owned running service. " +
                "Name=" + (service.ServiceName ?? "<null>") +
                "; DisplayName=" + (service.DisplayName ?? "<null>") +
                "; State=" + service.State.ToString() +
                "; ProcessId=" + service.ProcessId.ToString(CultureInfo.InvariantCulture) +
                "; Account=" + (service.AccountName ?? "<null>") +
                "; AutomaticStart=" + service.AutomaticStart.ToString(CultureInfo.InvariantCulture) +
                "; ServiceType=" + service.ServiceType.ToString(CultureInfo.InvariantCulture) +
                "; BinaryPath=" + (service.BinaryPath ?? "<null>") +
                "; ExpectedBinaryPath=" + WindowsServiceManager.BuildBinaryCommand(ownership.InstalledExecutablePath) + ".";
        }

        /// <summary>
        /// Every condition must hold: a running state with a non-zero process id, service type
        /// exactly 0x10, automatic start, the canonical name and display name, and the LocalSystem
        /// account. The binary command must equal the one built from the recorded path, compared
        /// ordinally, so case matters.
        /// </summary>
        private static bool MatchesOwnedRunningService(ServiceRecord service, ServiceInstallState ownership)
        {
            return service != null && service.State == ServiceRunState.Running &&
                service.ProcessId != 0 && service.ServiceType == 0x10 &&
                service.AutomaticStart &&
                string.Equals(service.ServiceName, UsbProtectionWindowsService.CanonicalServiceName,
                    StringComparison.Ordinal) &&
                string.Equals(service.DisplayName, WindowsServiceManager.CanonicalDisplayName,
                    StringComparison.Ordinal) &&
                string.Equals(service.BinaryPath, WindowsServiceManager.BuildBinaryCommand(
                        ownership.InstalledExecutablePath), StringComparison.Ordinal) &&
                string.Equals(service.AccountName, "LocalSystem", StringComparison.Ordinal);
        }

        /// <summary>
        /// The path and x64 flag are checked first. The file is then accepted if its digest and
        /// version match the record, or, when an update is given, that update's replacement values.
        /// With activeUpdate null, only the record counts.
        /// </summary>
        private static bool MatchesInstalledFile(InstalledBinary installed, ServiceInstallState ownership,
            ProtectionTransaction activeUpdate)
        {
            if (installed == null || !installed.IsX64 ||
                !string.Equals(installed.Path, ownership.InstalledExecutablePath, StringComparison.Ordinal))
                return false;
            if (string.Equals(installed.Sha256, ownership.InstalledSha256, StringComparison.Ordinal) &&
                string.Equals(installed.ProductVersion, ownership.ProductVersion, StringComparison.Ordinal))
                return true;
            ServiceUpdateState update = activeUpdate == null ? null : activeUpdate.ServiceUpdate;
            return update != null &&
                string.Equals(installed.Sha256, update.ReplacementSha256, StringComparison.Ordinal) &&
                string.Equals(installed.ProductVersion, update.ReplacementVersion, StringComparison.Ordinal);
        }

        private static ServiceInstallState Copy(ServiceInstallState value)
        {
            return new ServiceInstallState
            {
                SchemaVersion = value.SchemaVersion,
                InstallationId = value.InstallationId,
                ServiceName = value.ServiceName,
                InstalledExecutablePath = value.InstalledExecutablePath,
                InstalledSha256 = value.InstalledSha256,
                ProductVersion = value.ProductVersion,
                InstalledUtc = value.InstalledUtc
            };
        }

        private static ServiceRecord Copy(ServiceRecord value)
        {
            return new ServiceRecord
            {
                ServiceName = value.ServiceName,
                DisplayName = value.DisplayName,
                BinaryPath = value.BinaryPath,
                AccountName = value.AccountName,
                AutomaticStart = value.AutomaticStart,
                ServiceType = value.ServiceType,
                StartType = value.StartType,
                ErrorControl = value.ErrorControl,
                ProcessId = value.ProcessId,
                State = value.State
            };
        }

        private static InstalledBinary Copy(InstalledBinary value)
        {
            return new InstalledBinary
            {
                Path = value.Path,
                Sha256 = value.Sha256,
                ProductVersion = value.ProductVersion,
                IsX64 = value.IsX64
            };
        }

        private static SecurityException Untrusted()
        {
            return new SecurityException("The service identity evidence is not trusted.");
        }

        private static SecurityException Untrusted(string detail)
        {
            return Untrusted(detail, null);
        }

        /// <summary>
        /// Each message starts with the fixed untrusted prefix; a null detail is replaced by a
        /// stock sentence.
        /// </summary>
        private static SecurityException Untrusted(string detail, Exception inner)
        {
            string message = "The service identity evidence is not trusted. " +
                (detail ?? "No additional detail is available.");
            if (inner == null) return new SecurityException(message);
            return new SecurityException(message, inner);
        }

        /// <summary>
        /// These exceptions are rethrown as they are instead of being converted into
        /// SecurityException.
        /// </summary>
        private static bool IsCritical(Exception exception)
        {
            return exception is OutOfMemoryException || exception is StackOverflowException;
        }
    }
}
