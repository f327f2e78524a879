/*
 * Sends protection-mode, allow-list, recovery, update, uninstall and approval commands to the
 * service through a command client, and returns the policy status the service reports. Every
 * command goes through Send. Send builds a protocol-1 request with a fresh request id and checks
 * it locally. It then waits at most the configured timeout for the reply. A reply counts only if
 * it echoes that request id and carries a valid status. Every command except the status read
 * carries the caller's expected configuration version, which comes from Inspect or an earlier
 * result.
 */
using System;
using System.IO;

namespace UsbReadOnlyGuard
{
    internal sealed class NamedPipeProtectionModeCoordinator : IProtectionModeCoordinator, IDeviceApprovalCoordinator
    {
        private readonly IServiceCommandClient client;
        private readonly string productVersion;
        private readonly TimeSpan timeout;

        /// <summary>
        /// Production path: this wraps the identity provider in a NamedPipeServiceClient and uses
        /// the contract's default timeout, which must pass the range check in the other
        /// constructor.
        /// </summary>
        internal NamedPipeProtectionModeCoordinator(
            IFreshServiceIdentityProvider identityProvider,
            string productVersion)
            : this(
                new NamedPipeServiceClient(identityProvider),
                productVersion,
                ServicePipeContract.DefaultTimeout)
        {
        }

        internal NamedPipeProtectionModeCoordinator(
            IServiceCommandClient client,
            string productVersion,
            TimeSpan timeout)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }
            // The product version is stamped on every request, so a value that fails IsSafeText is
            // rejected here rather than on the first command.
            if (!ServiceCommandValidator.IsSafeText(productVersion, 128, false))
            {
                throw new ArgumentException("Product version is invalid.", "productVersion");
            }
            // The accepted range is above zero and at most one minute: 30 seconds passes, while
            // zero or 90 seconds throws.
            if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(1))
            {
                throw new ArgumentOutOfRangeException("timeout");
            }
            this.client = client;
            this.productVersion = productVersion;
            this.timeout = timeout;
        }

        public DevicePolicyStatus Inspect()
        {
            return Send(ServiceCommandKind.GetStatus, null, null, null);
        }

        public DevicePolicyStatus SwitchMode(ProtectionMode target, long expectedVersion)
        {
            return Send(
                ServiceCommandKind.SwitchMode,
                expectedVersion,
                target,
                null);
        }

        public DevicePolicyStatus AddAllowedDevice(string deviceKey, long expectedVersion)
        {
            return Send(
                ServiceCommandKind.AddAllowedDevice,
                expectedVersion,
                null,
                deviceKey);
        }

        public DevicePolicyStatus RemoveAllowedDevice(string deviceKey, long expectedVersion)
        {
            return Send(
                ServiceCommandKind.RemoveAllowedDevice,
                expectedVersion,
                null,
                deviceKey);
        }

        /// <summary>
        /// This costs two round trips: a GetStatus read, whose ConfigurationVersion becomes the
        /// expected version of the Recover command.
        /// </summary>
        public DevicePolicyStatus Recover()
        {
            DevicePolicyStatus current = Inspect();
            return Recover(current.ConfigurationVersion);
        }

        public DevicePolicyStatus Recover(long expectedVersion)
        {
            return Send(ServiceCommandKind.Recover, expectedVersion, null, null);
        }

        public DevicePolicyStatus PrepareUpdate(long expectedVersion)
        {
            return Send(ServiceCommandKind.PrepareUpdate, expectedVersion, null, null);
        }

        public DevicePolicyStatus PrepareUninstall(long expectedVersion)
        {
            return Send(ServiceCommandKind.PrepareUninstall, expectedVersion, null, null);
        }

        /// <summary>
        /// This throws on every call, so this coordinator serves only the CompleteApproval half of
        /// the approval interface.
        /// </summary>
        public DeviceApprovalState InspectApprovalState()
        {
            throw new NotSupportedException(
                "Approval state is read from the protected local state store.");
        }

        /// <summary>
        /// The approval token travels in the request's DeviceKey field, the same slot the
        /// allow-list commands use for the device key.
        /// </summary>
        public DevicePolicyStatus CompleteApproval(
            string approvalToken,
            long expectedConfigurationVersion)
        {
            return Send(
                ServiceCommandKind.CompleteDeviceApproval,
                expectedConfigurationVersion,
                null,
                approvalToken);
        }

        /// <summary>
        /// A null argument leaves its request field unset. GetStatus sends no expected version,
        /// target or key, and SwitchMode sets only the version and the target.
        /// </summary>
        private DevicePolicyStatus Send(
            ServiceCommandKind command,
            long? expectedVersion,
            ProtectionMode? target,
            string deviceKey)
        {
            var request = new ServiceCommandRequest
            {
                ProtocolVersion = 1,
                ProductVersion = productVersion,
                RequestId = Guid.NewGuid().ToString("D"),
                Command = command
            };
            if (expectedVersion.HasValue)
            {
                request.ExpectedConfigurationVersion = expectedVersion.Value;
            }
            if (target.HasValue)
            {
                request.TargetMode = target.Value;
            }
            if (deviceKey != null)
            {
                request.DeviceKey = deviceKey;
            }
            // Local validation runs before any pipe I/O, so a malformed command fails as
            // ArgumentException without reaching the service.
            if (ServiceCommandValidator.GetError(request) != null)
            {
                throw new ArgumentException("Service command is invalid.");
            }

            ServiceCommandResponse response = client.Send(
                request,
                timeout,
                System.Threading.CancellationToken.None);
            // A missing reply, another protocol version or a different request id, compared
            // ordinally, is treated as unauthenticated whatever else the reply holds.
            if (response == null
                || response.ProtocolVersion != 1
                || !string.Equals(response.RequestId, request.RequestId, StringComparison.Ordinal))
            {
                throw new IOException("The service policy response was not authenticated.");
            }
            // A failed reply must carry an Error. Its user and technical messages are joined with
            // a newline to form the IOException text.
            if (!response.Success)
            {
                if (response.Error == null)
                {
                    throw new IOException(
                        "The service policy response did not contain an authenticated error.");
                }
                throw new IOException(
                    response.Error.UserMessage + Environment.NewLine + response.Error.TechnicalMessage);
            }
            // Even a successful reply is rejected if it lacks a status, also carries an error, or
            // has a status that fails wire validation.
            if (response.Status == null
                || response.Error != null
                || response.Status.GetWireValidationError() != null)
            {
                throw new IOException("The service policy response was not authenticated.");
            }
            return response.Status;
        }
    }
}
