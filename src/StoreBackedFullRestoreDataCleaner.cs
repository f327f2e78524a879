/*
 * Clears full-restore data by handing each deletion to the store that owns it. Policy
 * configuration goes to the device policy store, and transaction state goes first to the
 * protection state store and then to the install journal store.
 */
using System;

namespace UsbReadOnlyGuard
{
    /// <summary>Deletes the product's device policy configuration and transaction state through their own stores.</summary>
    internal sealed class StoreBackedFullRestoreDataCleaner : IFullRestoreDataCleaner
    {
        private readonly IDevicePolicyStore devicePolicies;
        private readonly IProtectionStateStore protectionState;
        private readonly IProtectionStateStore installJournal;

        internal StoreBackedFullRestoreDataCleaner(IDevicePolicyStore devicePolicies, IProtectionStateStore protectionState, IProtectionStateStore installJournal)
        {
            if (devicePolicies == null) throw new ArgumentNullException("devicePolicies");
            if (protectionState == null) throw new ArgumentNullException("protectionState");
            if (installJournal == null) throw new ArgumentNullException("installJournal");
            this.devicePolicies = devicePolicies;
            this.protectionState = protectionState;
            this.installJournal = installJournal;
        }

        public void DeletePolicyConfiguration()
        {
            devicePolicies.Delete();
        }

        public void DeleteTransactionState()
        {
            // Protection state is deleted first; if that Delete throws, the install journal is
            // left in place.
            protectionState.Delete();
            installJournal.Delete();
        }
    }
}
