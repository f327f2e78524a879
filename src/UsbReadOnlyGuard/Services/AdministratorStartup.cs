/*
 * Detects whether the process holds an administrator token and, if it does not, starts another
 * copy of the same executable through the shell's elevation prompt.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;

namespace UsbReadOnlyGuard
{
    internal static class AdministratorStartup
    {
        internal static bool IsElevated
        {
            get
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity)
                        .IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }

        internal static void RelaunchElevated()
        {
            if (IsElevated)
            {
                return;
            }

            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = Application.ExecutablePath;
            start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Shell execution is required for the runas verb to take effect. The current process
            // keeps running afterwards, so ending it is left to the caller.
            start.UseShellExecute = true;
            start.Verb = "runas";
            Process process = Process.Start(start);
            if (process == null)
            {
                throw new InvalidOperationException("Windows 未能启动管理员权限确认流程。");
            }
        }
    }
}
