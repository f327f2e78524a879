/*
 * Guards known-service operations with three checks in order. First, the product identity
 * constants must be consistent. Second, the current process image must be the configured
 * executable. Third, the caller must be an elevated administrator. The executable path is
 * normalized once in the constructor and compared case-insensitively with the running image on
 * every call. The first two failures throw SecurityException and the elevation failure throws
 * UnauthorizedAccessException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;

namespace UsbReadOnlyGuard
{
    // Checked before every observation or mutation of the known services: the
    // product's service identities are coherent, the caller is the running
    // program, and it holds the elevated administrator token the SCM needs.
    internal sealed class WindowsRuntimeStateServiceIdentityPreflight : IRuntimeStateServiceIdentityPreflight
    {
        private readonly string executablePath;
        private readonly IAdministrativeIdentity identity;

        internal WindowsRuntimeStateServiceIdentityPreflight(string executablePath)
            : this(executablePath, new WindowsAdministrativeIdentity())
        {
        }

        internal WindowsRuntimeStateServiceIdentityPreflight(string executablePath, IAdministrativeIdentity identity)
        {
            // Only rooted paths are accepted, so GetFullPath below cannot resolve the value
            // against the working directory.
            if (string.IsNullOrWhiteSpace(executablePath) || !Path.IsPathRooted(executablePath))
            {
                throw new ArgumentException("A rooted executable path is required.", "executablePath");
            }
            if (identity == null)
            {
                throw new ArgumentNullException("identity");
            }
            this.executablePath = Path.GetFullPath(executablePath);
            this.identity = identity;
        }

        public void VerifyCoherentIdentity()
        {
            KnownServiceIdentity current = ProductIdentity.CurrentService;
            KnownServiceIdentity legacy = ProductIdentity.LegacyService;
            // Coherent means both identities exist, only the legacy one is flagged legacy, their
            // names differ ignoring case, and the previous current service name equals the current
            // name exactly, case included.
            if (current == null || legacy == null || current.IsLegacy || !legacy.IsLegacy ||
                string.Equals(current.ServiceName, legacy.ServiceName, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(ProductIdentity.PreviousCurrentService.ServiceName, current.ServiceName, StringComparison.Ordinal))
            {
                throw new SecurityException("已知后台服务身份不一致，迁移已拒绝。");
            }

            string runningImage;
            using (Process process = Process.GetCurrentProcess())
            {
                runningImage = process.MainModule.FileName;
            }
            // Both sides go through GetFullPath, so differences of relative segments or letter
            // case alone do not cause a rejection.
            if (!string.Equals(Path.GetFullPath(runningImage), executablePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new SecurityException("迁移请求不是由当前运行的程序发起，已拒绝。");
            }
            if (!identity.IsElevatedAdministrator)
            {
                throw new UnauthorizedAccessException("需要以管理员身份运行，才能停止后台服务并迁移运行状态。");
            }
        }
    }
}
