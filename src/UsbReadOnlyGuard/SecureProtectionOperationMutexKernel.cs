using System.Security.AccessControl;
using System.Threading;

namespace UsbReadOnlyGuard
{
    // Opens or creates the protection operation mutex with the state-mutex ACL (Administrators and SYSTEM only)
    // and refuses a mutex somebody else created with any other ACL.
    internal sealed class SecureProtectionOperationMutexKernel : IProtectionOperationMutexKernel
    {
        public Mutex Create(string mutexName, out bool createdNew)
        {
            return new Mutex(false, mutexName, out createdNew, SecureStateMutex.CreateRequiredSecurity());
        }

        public void Verify(Mutex mutex)
        {
            if (mutex == null) throw new System.ArgumentNullException("mutex");
            SecureStateMutex.ValidateRequiredSecurity(mutex.GetAccessControl());
        }
    }
}
