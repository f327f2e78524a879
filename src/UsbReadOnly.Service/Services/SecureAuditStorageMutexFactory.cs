/*
 * Creates named mutexes for audit storage with the required access rules supplied at creation. It
 * then reads back the mutex's actual security and validates it, because a mutex that already
 * exists under that name is opened rather than created with these rules. The Instance singleton is
 * the only instance. If validation throws, the handle is disposed before rethrowing, so no
 * half-checked mutex escapes.
 */
using System.IO;
using System.Management;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace UsbReadOnlyGuard
{
    internal sealed class SecureAuditStorageMutexFactory : IAuditStorageMutexFactory
    {
        internal static readonly SecureAuditStorageMutexFactory Instance =
            new SecureAuditStorageMutexFactory();

        private SecureAuditStorageMutexFactory()
        {
        }

        public Mutex Create(string name)
        {
            bool created;
            Mutex mutex = new Mutex(false, name, out created,
                SecureStateMutex.CreateRequiredSecurity());
            try
            {
                SecureStateMutex.ValidateRequiredSecurity(mutex.GetAccessControl());
                return mutex;
            }
            catch
            {
                mutex.Dispose();
                throw;
            }
        }
    }
}
