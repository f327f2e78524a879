/*
 * Checks that a failed runtime-state migration keeps the main form from opening. It also checks
 * that the startup maintenance form, built straight from that failed result, writes the stage,
 * reason, advice and a diagnostic code into its log box and reports no successful migration. The
 * test finds the log box by its accessible name, walking the form's controls recursively. The
 * operations handed to the form all throw, so what the log shows has to come from the migration
 * result it was given.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class StartupMaintenanceFormTests
    {
        private sealed class IdleOperations : IStartupMaintenanceOperations
        {
            public StartupMaintenanceScanResult ScanEnvironment() { throw new InvalidOperationException(); }
            public void StopVerifiedServices() { throw new InvalidOperationException(); }
            public RuntimeStateMigrationResult RunMigration() { throw new InvalidOperationException(); }
        }

        /// <summary>
        /// Depth-first search where the first match in Controls order wins; if nothing matches it
        /// returns null, and reading Text in the test then throws NullReferenceException.
        /// </summary>
        private static TextBox FindLog(Control root)
        {
            foreach (Control child in root.Controls)
            {
                TextBox box = child as TextBox;
                if (box != null && box.AccessibleName == "完整启动维护诊断信息") return box;
                TextBox nested = FindLog(child);
                if (nested != null) return nested;
            }
            return null;
        }

        [Fact]
        public void AFailedMigrationOpensTheMaintenanceWindowWithItsDiagnostic()
        {
            RuntimeStateMigrationResult failed = new RuntimeStateMigrationResult(
                RuntimeStateMigrationStatus.Failed,
                new RuntimeStateMigrationDiagnostic("安全迁移", @"C:\ProgramData\UsbReadOnlyGuard",
                    "后台服务仍在运行。", string.Empty, "停止服务后重试。"));
            Assert.False(RuntimeStateGuiBootstrapPolicy.CanOpenMainForm(failed));

            using (StartupMaintenanceForm form = new StartupMaintenanceForm(new IdleOperations(), failed))
            {
                string log = FindLog(form).Text;
                Assert.Contains("首次启动检查：Failed", log);
                Assert.Contains("阶段：安全迁移", log);
                Assert.Contains("原因：后台服务仍在运行。", log);
                Assert.Contains("建议：停止服务后重试。", log);
                // This code is not among the values passed to the diagnostic above, so it is
                // supplied by the form or the diagnostic type.
                Assert.Contains("诊断编号：USB-STATE-MIGRATION", log);
                Assert.Null(form.SuccessfulMigration);
            }
        }
    }
}
