/*
 * Routes the process, by its parsed command-line arguments, into the interactive GUI, the Windows
 * service host or one of two full-restore helpers, and turns each path's outcome into an exit
 * code. Every path rethrows exceptions that StartupExceptionPolicy calls critical. It converts
 * every other exception into a sanitized message and a nonzero code. The GUI path passes its gates
 * in a fixed order: elevation, pending restore-handoff recovery, runtime-state migration and
 * licence-location preparation, then a licence check before the main form opens. Migration and
 * licence-location failures go through a maintenance dialog, and only an OK result there lets
 * startup continue or retry.
 */
using System;
using System.ServiceProcess;
using System.Windows.Forms;

namespace UsbReadOnlyGuard
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms dialogs and the message boxes used below need a single-threaded apartment
        /// on the main thread.
        /// </summary>
        [STAThread]
        internal static int Main(string[] args)
        {
            // Exit codes used in this class: 0 means success or handed off, 1 a GUI failure, 2 a
            // helper failure or an unknown mode, and 3 a service composition failure.
            switch (ProgramArgumentRouter.Parse(args))
            {
                case ProgramLaunchMode.Gui:
                    return RunGui();
                case ProgramLaunchMode.Service:
                    return RunService();
                case ProgramLaunchMode.FullRestoreHandoff:
                    // Both helpers get the full argument array; the code string is used only as
                    // the prefix of the console message when the helper fails.
                    return RunHelper("TALRANO-FULL-RESTORE-HANDOFF", () => RestoreHandoffProgram.Run(args));
                case ProgramLaunchMode.FullRestoreRecovery:
                    return RunHelper("TALRANO-FULL-RESTORE-RECOVERY", () => RunRecovery(args));
                default:
                    return 2;
            }
        }

        private static string CommonApplicationData()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        private static int RunService()
        {
            UsbProtectionServiceWorker worker;
            // The readiness check and the composition share one try, so a failure in either is
            // recorded and yields 3 before the service dispatcher is entered.
            try
            {
                RuntimeStateServiceActivationGuard.RequireReady(CommonApplicationData());
                worker = UsbProtectionServiceComposition.Create();
            }
            catch (Exception exception)
            {
                if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                ServiceStartupFailureRecord record = new ServiceStartupFailureRecorder(new DiagnosticReportStore())
                    .Record("USB-SERVICE-START", "compose-service", "service-composition", exception);
                // The report path is added only when the failure report was actually written.
                Console.Error.WriteLine(record.Diagnostic.ErrorCode + ": " + DiagnosticReportSanitizer.Sanitize(exception.Message)
                    + (record.ReportWritten ? " (" + record.ReportPath + ")" : string.Empty));
                return 3;
            }
            // ServiceBase.Run blocks until the service stops; exceptions from it are not caught
            // here.
            ServiceBase.Run(new UsbProtectionWindowsService(worker));
            return 0;
        }

        private static int RunRecovery(string[] args)
        {
            RestoreHandoffRecoveryArguments arguments;
            // Bad arguments or an unmatched token throw SecurityException, which RunHelper turns
            // into exit code 2 unless the policy calls it critical.
            if (!RestoreHandoffRecoveryArguments.TryParse(args, out arguments))
                throw new System.Security.SecurityException("The restore recovery arguments are invalid.");
            RestoreHandoffProductionComposition composition = RestoreHandoffProductionComposition.Create(CommonApplicationData());
            RestoreHandoffRecoveryCandidate candidate = composition.Discovery.Find(arguments.Token);
            if (candidate == null)
                throw new System.Security.SecurityException("No retained restore handoff matches the recovery token.");
            return composition.Handoff.RunRecovered(candidate);
        }

        private static int RunHelper(string errorCode, Func<int> helper)
        {
            try
            {
                return helper();
            }
            catch (Exception exception)
            {
                if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                Console.Error.WriteLine(errorCode + ": " + DiagnosticReportSanitizer.Sanitize(exception.Message));
                return 2;
            }
        }

        private static int RunGui()
        {
            // Visual styles and the text rendering default have to be set before any window,
            // including the error box below, is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                return RunGuiCore(CommonApplicationData());
            }
            catch (Exception exception)
            {
                if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                // Unlike the helpers, the GUI shows the full sanitized exception text, stack trace
                // included.
                MessageBox.Show(
                    "程序未能启动：" + Environment.NewLine + DiagnosticReportSanitizer.Sanitize(exception.ToString()),
                    ProductIdentity.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        private static int RunGuiCore(string commonApplicationData)
        {
            // A non-elevated instance only relaunches itself elevated and exits with 0. If the
            // relaunch fails, the maintenance dialog is shown and 1 is returned whatever the
            // dialog's result.
            if (!AdministratorStartup.IsElevated)
            {
                try
                {
                    AdministratorStartup.RelaunchElevated();
                    return 0;
                }
                catch (Exception exception)
                {
                    if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                    ShowMaintenance(commonApplicationData, Failure("administrator", exception), "USB-ADMINISTRATOR-REQUIRED");
                    return 1;
                }
            }

            try
            {
                // When a retained restore handoff is launched, this instance exits with 0 and does
                // not open the main form; any other outcome falls through to migration.
                if (RestoreHandoffProductionComposition.Create(commonApplicationData).StartupRecovery.TryLaunch(null)
                    == RestoreHandoffStartupRecoveryOutcome.Launched)
                {
                    return 0;
                }
            }
            catch (Exception exception)
            {
                if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                // A recovery failure ends startup here: only an error box with the code is shown,
                // with no maintenance dialog.
                ProtectionError error = ProtectionError.FromException(
                    "TALRANO-FULL-RESTORE-RECOVERY", "restore-recovery", "restore-handoff",
                    "完全恢复交接未能安全恢复。", false, exception);
                MessageBox.Show(
                    ChineseProtectionText.DetailFor(error) + Environment.NewLine + Environment.NewLine + error.Code,
                    ProductIdentity.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            RuntimeStateMigrationResult migration;
            try
            {
                migration = RuntimeStateMigrationStartup.RunGui(commonApplicationData);
            }
            catch (Exception exception)
            {
                if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                // A thrown migration failure becomes a Failed result, so it passes through the
                // same policy and dialog as a reported failure.
                migration = Failure("runtime-state-migration", exception);
            }
            // The dialog appears only when the policy refuses the migration result; OK continues
            // and any other close exits with 1.
            if (!RuntimeStateGuiBootstrapPolicy.CanOpenMainForm(migration)
                && !ShowMaintenance(commonApplicationData, migration, "USB-STATE-MIGRATION"))
            {
                return 1;
            }

            LicenseStateLocationMigration licenceLocation = new LicenseStateLocationMigration(
                RuntimeStatePaths.GetCurrentRoot(commonApplicationData),
                ProductIdentity.GetLicenseRoot(commonApplicationData),
                true,
                new DpapiLicenseDataProtector(),
                new FileAtomicStateCommitter());
            // Prepare is retried after each OK in the maintenance dialog. The loop ends only on
            // success, a critical exception or a non-OK close.
            while (true)
            {
                try
                {
                    licenceLocation.Prepare();
                    break;
                }
                catch (Exception exception)
                {
                    if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                    if (!ShowMaintenance(commonApplicationData, Failure("license-location-migration", exception),
                        StartupDataErrorCode.FromException(exception)))
                    {
                        return 1;
                    }
                }
            }

            // The licence store uses the same licence root that was given to the location
            // migration, and the snapshot is taken once before the form opens.
            LicenseController licence = new LicenseController(
                new LicenseStateStore(ProductIdentity.GetLicenseRoot(commonApplicationData), true),
                new SystemClock());
            LicenseSnapshot snapshot = licence.Check();
            Application.Run(new MainForm(
                MainWindowComposition.Create(commonApplicationData, licenceLocation, licence),
                snapshot));
            return 0;
        }

        private static bool ShowMaintenance(string commonApplicationData, RuntimeStateMigrationResult failure, string code)
        {
            // The form is disposed on return; true means the dialog closed with OK.
            using (StartupMaintenanceForm form = new StartupMaintenanceForm(
                new ProductionStartupMaintenanceOperations(commonApplicationData), failure, code))
            {
                return form.ShowDialog() == DialogResult.OK;
            }
        }

        private static RuntimeStateMigrationResult Failure(string stage, Exception exception)
        {
            // Wraps a startup-check exception as a Failed migration result tagged with the stage
            // name, with a fixed message prefix and hint text, so the maintenance form can show
            // it.
            return new RuntimeStateMigrationResult(
                RuntimeStateMigrationStatus.Failed,
                RuntimeStateMigrationDiagnostic.FromException(
                    stage, "startup", "启动检查未能完成：" + exception.Message, exception,
                    "请在启动维护窗口中按诊断逐项处理后重试。"));
        }
    }
}
