/*
 * Pauses the running service for the span of a transaction and returns a lease that ends the
 * pause. PauseAndDrain first reads the service lifecycle status and refuses untrusted or
 * version-mismatched installs. When no service is installed or running, it returns a do-nothing
 * lease. Otherwise it creates a random token, takes a lifetime owner for that token from the
 * kernel, and sends BeginPause carrying the token. The lease lets callers ask the service to
 * reload intent or recheck status, and its Dispose sends EndPause with the same token and then
 * releases the lifetime owner.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace UsbReadOnlyGuard
{
    internal sealed class NamedPipeProtectionPauseServiceCoordinator : IProtectionPauseServiceCoordinator
    {
        private readonly IServiceCommandClient client;
        private readonly IServiceLifecycleStatusReader serviceStatus;
        private readonly IProtectionPauseLifetimeKernel lifetimeKernel;
        private readonly string productVersion;
        private readonly TimeSpan timeout;

        /// <summary>
        /// Production path: real pipe client, default contract timeout and the shared Windows
        /// lifetime kernel. The four-argument overload keeps the caller's client and timeout but
        /// still uses that kernel.
        /// </summary>
        internal NamedPipeProtectionPauseServiceCoordinator(
            IFreshServiceIdentityProvider identityProvider,
            IWindowsServiceManager serviceManager,
            string productVersion)
            : this(
                new NamedPipeServiceClient(identityProvider),
                serviceManager,
                productVersion,
                ServicePipeContract.DefaultTimeout,
                WindowsProtectionPauseLifetimeKernel.Instance)
        {
        }

        internal NamedPipeProtectionPauseServiceCoordinator(
            IServiceCommandClient client,
            IServiceLifecycleStatusReader serviceStatus,
            string productVersion,
            TimeSpan timeout)
            : this(
                client,
                serviceStatus,
                productVersion,
                timeout,
                WindowsProtectionPauseLifetimeKernel.Instance)
        {
        }

        internal NamedPipeProtectionPauseServiceCoordinator(
            IServiceCommandClient client,
            IServiceLifecycleStatusReader serviceStatus,
            string productVersion,
            TimeSpan timeout,
            IProtectionPauseLifetimeKernel lifetimeKernel)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }
            if (serviceStatus == null)
            {
                throw new ArgumentNullException("serviceStatus");
            }
            if (!ServiceCommandValidator.IsSafeText(productVersion, 128, false))
            {
                throw new ArgumentException("Product version is invalid.", "productVersion");
            }
            // The timeout must be above zero and at most one minute: 15 seconds passes, while
            // TimeSpan.Zero throws.
            if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(1))
            {
                throw new ArgumentOutOfRangeException("timeout");
            }
            if (lifetimeKernel == null)
            {
                throw new ArgumentNullException("lifetimeKernel");
            }
            this.client = client;
            this.serviceStatus = serviceStatus;
            this.lifetimeKernel = lifetimeKernel;
            this.productVersion = productVersion;
            this.timeout = timeout;
        }

        public IProtectionPauseServiceLease PauseAndDrain(string transactionId)
        {
            if (string.IsNullOrEmpty(transactionId))
            {
                throw new ArgumentException("Transaction identifier is required.", "transactionId");
            }

            ServiceLifecycleStatus status = serviceStatus.Inspect();
            if (status == null)
            {
                throw new IOException("The service state is unavailable.");
            }
            // Trust rules: installed but not owned is rejected, not installed yet still owned or
            // running is rejected, and a pending recovery is rejected in every case.
            bool untrustedInstall = status.Installed && !status.Owned;
            bool untrustedMissingInstall = !status.Installed
                && (status.Owned || status.Running);
            if (status.RecoveryRequired || untrustedInstall || untrustedMissingInstall)
            {
                throw new IOException("The service state is not trusted.");
            }

            // Reaching here with Installed false means Owned and Running are both false, so there
            // is nothing to pause.
            if (!status.Installed)
            {
                return NoServicePauseLease.Instance;
            }
            // The installed service must report exactly this product version, compared ordinally,
            // before it is paused.
            if (!string.Equals(
                status.InstalledVersion,
                productVersion,
                StringComparison.Ordinal))
            {
                throw new IOException("The service version is not trusted.");
            }
            // A trusted, matching service that is stopped needs no pause, so the shared no-op
            // lease is returned.
            if (!status.Running)
            {
                return NoServicePauseLease.Instance;
            }

            // The lifetime owner for the token exists before BeginPause is sent. If sending or
            // building the lease throws, the catch disposes the owner so it does not outlive a
            // failed pause.
            string token = CreateToken();
            ProtectionPauseLifetimeOwner lifetime = ProtectionPauseLifetimeOwner.Create(
                token,
                lifetimeKernel);
            try
            {
                Send(ServiceCommandKind.BeginPause, token);
                return new NamedPipeProtectionPauseServiceLease(this, token, lifetime);
            }
            catch
            {
                lifetime.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Builds and sends one command, with a non-null token carried in the DeviceKey field. Any
        /// failed or malformed reply, including a service-reported error, becomes the same
        /// IOException, with no service message.
        /// </summary>
        private void Send(ServiceCommandKind command, string token)
        {
            var request = new ServiceCommandRequest
            {
                ProtocolVersion = 1,
                ProductVersion = productVersion,
                RequestId = Guid.NewGuid().ToString("D"),
                Command = command
            };
            if (token != null)
            {
                request.DeviceKey = token;
            }
            ServiceCommandResponse response = client.Send(
                request,
                timeout,
                CancellationToken.None);
            if (response == null
                || response.ProtocolVersion != 1
                || !string.Equals(response.RequestId, request.RequestId, StringComparison.Ordinal)
                || !response.Success
                || response.Status == null
                || response.Error != null
                || response.Status.GetWireValidationError() != null)
            {
                throw new IOException("The service pause response was not authenticated.");
            }
        }

        /// <summary>
        /// ReloadIntent and GetStatus replies are validated like any other and then discarded, so
        /// these helpers either succeed or throw and return no status.
        /// </summary>
        private void SendIntentReload()
        {
            Send(ServiceCommandKind.ReloadIntent, null);
        }

        private void SendStatusRecheck()
        {
            Send(ServiceCommandKind.GetStatus, null);
        }

        /// <summary>
        /// Produces a 64-character lowercase hex token from 32 cryptographically random bytes (byte
        /// 0x0f appends "0f"), then zeroes the raw bytes once they are encoded.
        /// </summary>
        private static string CreateToken()
        {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            var text = new System.Text.StringBuilder(64);
            for (int index = 0; index < bytes.Length; index++)
            {
                text.Append(bytes[index].ToString("x2"));
            }
            Array.Clear(bytes, 0, bytes.Length);
            return text.ToString();
        }

        /// <summary>
        /// Lease for the no-service case: it reports the service as not running, and all its other
        /// members, Dispose included, do nothing, so one shared instance serves every caller.
        /// </summary>
        private sealed class NoServicePauseLease : IProtectionPauseServiceLease
        {
            internal static readonly NoServicePauseLease Instance = new NoServicePauseLease();

            public bool ServiceWasRunning
            {
                get { return false; }
            }

            public void NotifyIntentChanged()
            {
            }

            public void RecheckStatus()
            {
            }

            public void Dispose()
            {
            }
        }

        private sealed class NamedPipeProtectionPauseServiceLease : IProtectionPauseServiceLease
        {
            private readonly NamedPipeProtectionPauseServiceCoordinator owner;
            private readonly string token;
            /// <summary>
            /// Not readonly, so that Dispose can take the owner and null the field, releasing the
            /// owner at most once.
            /// </summary>
            private ProtectionPauseLifetimeOwner lifetime;
            /// <summary>
            /// 0 while the lease is live and 1 after Dispose; it is read and written only through
            /// Interlocked.
            /// </summary>
            private int disposed;

            internal NamedPipeProtectionPauseServiceLease(
                NamedPipeProtectionPauseServiceCoordinator owner,
                string token,
                ProtectionPauseLifetimeOwner lifetime)
            {
                this.owner = owner;
                this.token = token;
                this.lifetime = lifetime;
            }

            public bool ServiceWasRunning
            {
                get { return true; }
            }

            public void NotifyIntentChanged()
            {
                // CompareExchange with equal values is an atomic read of the flag. A disposed
                // lease throws instead of sending commands after EndPause has been attempted.
                if (Interlocked.CompareExchange(ref disposed, 0, 0) != 0)
                {
                    throw new ObjectDisposedException("NamedPipeProtectionPauseServiceLease");
                }
                owner.SendIntentReload();
            }

            public void RecheckStatus()
            {
                if (Interlocked.CompareExchange(ref disposed, 0, 0) != 0)
                {
                    throw new ObjectDisposedException("NamedPipeProtectionPauseServiceLease");
                }
                owner.SendStatusRecheck();
            }

            public void Dispose()
            {
                // Exchange lets only the first Dispose call do the work; later calls return at
                // once.
                if (Interlocked.Exchange(ref disposed, 1) != 0)
                {
                    return;
                }
                Exception endFailure = null;
                try
                {
                    // EndPause is sent before the lifetime owner is released. Its failure is held
                    // rather than thrown, so the release still runs.
                    owner.Send(ServiceCommandKind.EndPause, token);
                }
                catch (Exception exception)
                {
                    endFailure = exception;
                }

                Exception lifetimeFailure = null;
                ProtectionPauseLifetimeOwner ownedLifetime = lifetime;
                lifetime = null;
                if (ownedLifetime != null)
                {
                    try
                    {
                        ownedLifetime.Dispose();
                    }
                    catch (Exception exception)
                    {
                        lifetimeFailure = exception;
                    }
                }
                // If both steps failed, both exceptions are kept inside an AggregateException;
                // otherwise the single failure is rethrown.
                if (endFailure != null && lifetimeFailure != null)
                {
                    throw new IOException(
                        "The service pause end and lifetime release both failed.",
                        new AggregateException(endFailure, lifetimeFailure));
                }
                if (endFailure != null)
                {
                    throw endFailure;
                }
                if (lifetimeFailure != null)
                {
                    throw lifetimeFailure;
                }
            }
        }
    }
}
