/*
 * Carries requests and responses over a local named pipe. Every message is a 4-byte little-endian
 * length followed by 1 to 1,048,576 payload bytes. On the service side, ServeOne creates one pipe
 * instance, reads exactly one request frame, checks the caller, dispatches to the handler and
 * writes one response frame. On the client side, Send connects, verifies the server process before
 * sending anything, writes the request and reads a single response, which
 * NamedPipeServiceRuntimeControl then checks against its request. Headers and payload buffers are
 * zeroed in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Threading;

namespace UsbReadOnlyGuard
{
    internal static class ServicePipeFraming
    {
        /// <summary>
        /// This overload does no timing: reads block until data or end of stream arrives. After the
        /// frame, the stream must end.
        /// </summary>
        internal static byte[] ReadSingleFrame(Stream stream)
        {
            return ReadSingleFrameCore(
                stream,
                null,
                CancellationToken.None,
                true);
        }

        /// <summary>
        /// A single stopwatch covers every read in the frame, so the whole header, payload and end
        /// check share one timeout budget.
        /// </summary>
        internal static byte[] ReadSingleFrame(
            Stream stream,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            RequireTimeout(timeout);
            cancellationToken.ThrowIfCancellationRequested();
            return ReadSingleFrameCore(stream, timeout, cancellationToken, true);
        }

        /// <summary>
        /// The end-of-stream check is skipped because the pipe must stay open for the reply.
        /// Instead, PeekNamedPipe with no buffer only reports counts, and any bytes still available
        /// or left in the current message mean the client sent more than one frame.
        /// </summary>
        internal static byte[] ReadPipeFrame(
            NamedPipeServerStream stream,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            byte[] frame = ReadSingleFrameCore(
                stream,
                timeout,
                cancellationToken,
                false);
            uint available;
            uint unreadMessageBytes;
            if (!NativeMethods.PeekNamedPipe(
                    stream.SafePipeHandle,
                    IntPtr.Zero,
                    0u,
                    IntPtr.Zero,
                    out available,
                    out unreadMessageBytes))
            {
                // The payload is zeroed before throwing because the caller never receives it on
                // this path.
                Array.Clear(frame, 0, frame.Length);
                throw new IOException("Could not inspect the named-pipe frame.");
            }
            if (available != 0u || unreadMessageBytes != 0u)
            {
                Array.Clear(frame, 0, frame.Length);
                throw new InvalidDataException("More than one request was sent.");
            }
            return frame;
        }

        internal static void WriteFrame(Stream stream, byte[] payload)
        {
            ValidateWrite(stream, payload);
            byte[] header = Header(payload.Length);
            try
            {
                stream.Write(header, 0, header.Length);
                stream.Write(payload, 0, payload.Length);
                stream.Flush();
            }
            finally
            {
                Array.Clear(header, 0, header.Length);
            }
        }

        /// <summary>
        /// The header and payload writes share one deadline. For example, with a 5 s timeout and a
        /// header write that took 1 s, the payload write gets about 4 s. The final Flush is not
        /// timed.
        /// </summary>
        internal static void WriteFrame(
            Stream stream,
            byte[] payload,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            ValidateWrite(stream, payload);
            RequireTimeout(timeout);
            cancellationToken.ThrowIfCancellationRequested();
            Stopwatch operation = Stopwatch.StartNew();
            byte[] header = Header(payload.Length);
            try
            {
                TimedStreamIo.Write(
                    stream,
                    header,
                    0,
                    header.Length,
                    Remaining(timeout, operation),
                    cancellationToken);
                TimedStreamIo.Write(
                    stream,
                    payload,
                    0,
                    payload.Length,
                    Remaining(timeout, operation),
                    cancellationToken);
                stream.Flush();
            }
            finally
            {
                Array.Clear(header, 0, header.Length);
            }
        }

        private static byte[] ReadSingleFrameCore(
            Stream stream,
            TimeSpan? timeout,
            CancellationToken cancellationToken,
            bool requireEndOfStream)
        {
            if (stream == null || !stream.CanRead)
                throw new ArgumentException("A readable stream is required.", "stream");
            Stopwatch operation = timeout.HasValue
                ? Stopwatch.StartNew()
                : null;
            // The header buffer is allocated here so the finally block can zero it on every exit
            // path.
            byte[] header = new byte[4];
            byte[] payload = null;
            try
            {
                ReadExactly(
                    stream,
                    header,
                    0,
                    header.Length,
                    timeout,
                    operation,
                    cancellationToken);
                // The header is decoded as little-endian. For example, bytes 00 01 00 00 give 256.
                // A set top bit in the fourth byte gives a negative int, which the range check
                // rejects.
                int length = header[0] | (header[1] << 8) |
                    (header[2] << 16) | (header[3] << 24);
                if (length <= 0 || length > 1048576)
                    throw new InvalidDataException("Named-pipe frame length is invalid.");
                payload = new byte[length];
                ReadExactly(
                    stream,
                    payload,
                    0,
                    payload.Length,
                    timeout,
                    operation,
                    cancellationToken);
                // A further one-byte read must return 0, meaning the peer ended the stream. In
                // timed mode this read also draws on the remaining budget, so the peer must close
                // within the timeout.
                if (requireEndOfStream)
                {
                    byte[] extra = new byte[1];
                    try
                    {
                        if (Read(
                                stream,
                                extra,
                                0,
                                1,
                                timeout,
                                operation,
                                cancellationToken) != 0)
                        {
                            throw new InvalidDataException("Named-pipe frame has trailing bytes.");
                        }
                    }
                    finally { Array.Clear(extra, 0, extra.Length); }
                }
                // Ownership passes to the caller: payload is set to null so the finally block does
                // not zero the returned buffer. On any exception, a partially filled payload is
                // zeroed instead.
                byte[] result = payload;
                payload = null;
                return result;
            }
            finally
            {
                Array.Clear(header, 0, header.Length);
                if (payload != null) Array.Clear(payload, 0, payload.Length);
            }
        }

        /// <summary>
        /// Keeps reading until count bytes have arrived. A zero-byte read before that means the
        /// stream ended mid-frame.
        /// </summary>
        private static void ReadExactly(
            Stream stream,
            byte[] buffer,
            int offset,
            int count,
            TimeSpan? timeout,
            Stopwatch deadline,
            CancellationToken cancellationToken)
        {
            int total = 0;
            while (total < count)
            {
                int read = Read(
                    stream,
                    buffer,
                    offset + total,
                    count - total,
                    timeout,
                    deadline,
                    cancellationToken);
                if (read == 0)
                    throw new InvalidDataException("Named-pipe frame ended prematurely.");
                total += read;
            }
        }

        private static int Read(
            Stream stream,
            byte[] buffer,
            int offset,
            int count,
            TimeSpan? timeout,
            Stopwatch deadline,
            CancellationToken cancellationToken)
        {
            // Without a timeout, the stream's own blocking Read is used. With one, each read gets
            // only what is left of the shared budget.
            if (!timeout.HasValue) return stream.Read(buffer, offset, count);
            return TimedStreamIo.Read(
                stream,
                buffer,
                offset,
                count,
                Remaining(timeout.Value, deadline),
                cancellationToken);
        }

        /// <summary>
        /// For example, a 10 s timeout with 7.5 s elapsed leaves 2.5 s. At or past the deadline
        /// this throws, so a slow sequence of reads fails between reads even if each single read
        /// was quick.
        /// </summary>
        private static TimeSpan Remaining(TimeSpan timeout, Stopwatch elapsed)
        {
            TimeSpan left = timeout - elapsed.Elapsed;
            if (left <= TimeSpan.Zero)
                throw new TimeoutException("Named-pipe operation timed out.");
            return left;
        }

        private static void ValidateWrite(Stream stream, byte[] payload)
        {
            if (stream == null || !stream.CanWrite)
                throw new ArgumentException("A writable stream is required.", "stream");
            // Empty payloads are refused here, just as the reader rejects a zero length, so writer
            // and reader accept the same range.
            if (payload == null || payload.Length == 0 ||
                payload.Length > 1048576)
                throw new InvalidDataException("Named-pipe payload length is invalid.");
        }

        private static void RequireTimeout(TimeSpan timeout)
        {
            // The allowed range is greater than zero and at most one minute.
            // NamedPipeServiceRuntimeControl checks the same bounds.
            if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(1))
                throw new ArgumentOutOfRangeException("timeout");
        }

        /// <summary>
        /// Encodes the length as little-endian, the inverse of the decode in ReadSingleFrameCore.
        /// For example, 300 becomes 2C 01 00 00.
        /// </summary>
        private static byte[] Header(int value)
        {
            return new byte[]
            {
                (byte)value,
                (byte)(value >> 8),
                (byte)(value >> 16),
                (byte)(value >> 24)
            };
        }
    }

    internal sealed class NamedPipeServiceChannel : IServicePipeRequestServer
    {
        private readonly ServiceCommandHandler handler;
        private readonly IServicePipeClientAuthorizer authorizer;
        private readonly IServicePipeServerFactory serverFactory;

        /// <summary>
        /// This default wiring accepts local administrators and LocalSystem as callers and uses the
        /// default pipe server factory.
        /// </summary>
        internal NamedPipeServiceChannel(ServiceCommandHandler handler)
            : this(handler, new WindowsLocalAdministratorPipeClientAuthorizer())
        {
        }

        internal NamedPipeServiceChannel(
            ServiceCommandHandler handler,
            IServicePipeClientAuthorizer authorizer)
            : this(handler, authorizer, new SecureServicePipeServerFactory())
        {
        }

        internal NamedPipeServiceChannel(
            ServiceCommandHandler handler,
            IServicePipeClientAuthorizer authorizer,
            IServicePipeServerFactory serverFactory)
        {
            if (handler == null) throw new ArgumentNullException("handler");
            if (authorizer == null) throw new ArgumentNullException("authorizer");
            if (serverFactory == null) throw new ArgumentNullException("serverFactory");
            this.handler = handler;
            this.authorizer = authorizer;
            this.serverFactory = serverFactory;
        }

        /// <summary>
        /// Handles exactly one client per call, so the caller must loop to keep serving. The order
        /// is: wait for a connection, read the frame, authorize, deserialize, handle, then reply.
        /// </summary>
        public void ServeOne(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (NamedPipeServerStream pipe = serverFactory.Create())
            {
                TimedPipeIo.WaitForConnection(
                    pipe,
                    ServicePipeContract.DefaultTimeout,
                    cancellationToken);
                byte[] requestPayload = null;
                byte[] responsePayload = null;
                try
                {
                    ServiceCommandResponse response;
                    try
                    {
                        requestPayload = ServicePipeFraming.ReadPipeFrame(
                            pipe,
                            ServicePipeContract.DefaultTimeout,
                            cancellationToken);
                        // Windows lets a pipe server impersonate its client only after reading
                        // data from the pipe, so authorization follows ReadPipeFrame. This
                        // exception is not caught below, so it leaves ServeOne without writing any
                        // response.
                        if (!authorizer.IsAuthorized(pipe))
                        {
                            throw new UnauthorizedAccessException(
                                "Named-pipe client is not authorized.");
                        }
                        ServiceCommandRequest request =
                            ServiceProtocolJson.DeserializeRequest(requestPayload);
                        response = handler.Handle(request, true);
                    }
                    // These two are expected rejections of hostile or malformed
                    // callers.
                    catch (InvalidDataException)
                    {
                        // A malformed frame or JSON gets a protocol-error reply instead of an
                        // exception. Timeouts, cancellation, and the IOException from a failed
                        // peek still propagate, and no reply is sent for them.
                        response = ServiceCommandHandler.InvalidProtocolResponse();
                    }
                    catch (SerializationException)
                    {
                        response = ServiceCommandHandler.InvalidProtocolResponse();
                    }
                    responsePayload = ServiceProtocolJson.SerializeResponse(response);
                    ServicePipeFraming.WriteFrame(
                        pipe,
                        responsePayload,
                        ServicePipeContract.DefaultTimeout,
                        cancellationToken);
                }
                finally
                {
                    // Both buffers are zeroed whether the exchange succeeded or failed.
                    if (requestPayload != null) Array.Clear(requestPayload, 0, requestPayload.Length);
                    if (responsePayload != null) Array.Clear(responsePayload, 0, responsePayload.Length);
                }
            }
        }
    }

    internal sealed class NamedPipeServiceClient : IServiceCommandClient
    {
        private readonly IServicePipeServerAuthorizer authorizer;
        private readonly string pipeName;

        /// <summary>
        /// Uses the fixed default pipe name and an authorizer that checks the server against the
        /// freshly captured service identity.
        /// </summary>
        internal NamedPipeServiceClient(
            IFreshServiceIdentityProvider identityProvider)
            : this(
                new WindowsServicePipeServerAuthorizer(identityProvider),
                "TALRANO_TalveDex_USBRO_ServicePipe.v1")
        {
        }

        internal NamedPipeServiceClient(IServicePipeServerAuthorizer authorizer)
            : this(authorizer, "TALRANO_TalveDex_USBRO_ServicePipe.v1")
        {
        }

        internal NamedPipeServiceClient(
            IServicePipeServerAuthorizer authorizer,
            string pipeName)
        {
            if (authorizer == null) throw new ArgumentNullException("authorizer");
            if (string.IsNullOrEmpty(pipeName))
                throw new ArgumentException("Pipe name is required.", "pipeName");
            this.authorizer = authorizer;
            this.pipeName = pipeName;
        }

        /// <summary>
        /// The request is serialized before connecting, and the server is verified before a single
        /// request byte is written. Connect, WriteFrame and ReadSingleFrame each receive the full
        /// timeout, so the total wait can exceed it.
        /// </summary>
        public ServiceCommandResponse Send(
            ServiceCommandRequest request,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            byte[] requestPayload = ServiceProtocolJson.SerializeRequest(request);
            byte[] responsePayload = null;
            try
            {
                // The Identification level lets the service read the caller's identity for its
                // administrator check without acting on the caller's behalf.
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(
                           ".",
                           pipeName,
                           PipeDirection.InOut,
                           PipeOptions.Asynchronous,
                           TokenImpersonationLevel.Identification))
                {
                    TimedPipeIo.Connect(pipe, timeout, cancellationToken);
                    bool serverIsTrusted;
                    // Exceptions from the authorizer are wrapped as UnauthorizedAccessException
                    // with the original as the inner exception. Fatal exceptions are rethrown as
                    // they are.
                    try { serverIsTrusted = authorizer.IsAuthorized(pipe); }
                    catch (Exception failure)
                    {
                        if (failure is OutOfMemoryException ||
                            failure is StackOverflowException ||
                            failure is ThreadAbortException)
                        {
                            throw;
                        }
                        throw new UnauthorizedAccessException(
                            "The service pipe server could not be authenticated. " +
                            failure.GetType().FullName + ": " + failure.Message,
                            failure);
                    }
                    if (!serverIsTrusted)
                    {
                        IServicePipeServerAuthorizationDiagnostics diagnostics =
                            authorizer as IServicePipeServerAuthorizationDiagnostics;
                        // The authorizer's last reason is appended when it exposes diagnostics, so
                        // the exception explains which identity check failed.
                        string failureReason = diagnostics == null ? null : diagnostics.LastFailureReason;
                        throw new UnauthorizedAccessException(
                            "The service pipe server is not trusted." +
                            (string.IsNullOrEmpty(failureReason)
                                ? string.Empty
                                : " Details: " + failureReason));
                    }
                    ServicePipeFraming.WriteFrame(pipe, requestPayload, timeout, cancellationToken);
                    // The end-of-stream check succeeds because ServeOne disposes its pipe right
                    // after writing the response.
                    responsePayload = ServicePipeFraming.ReadSingleFrame(
                        pipe,
                        timeout,
                        cancellationToken);
                    return ServiceProtocolJson.DeserializeResponse(responsePayload);
                }
            }
            finally
            {
                Array.Clear(requestPayload, 0, requestPayload.Length);
                if (responsePayload != null) Array.Clear(responsePayload, 0, responsePayload.Length);
            }
        }
    }

    /// <summary>
    /// Named-pipe adapter for the already-running guard service.
    /// It can preflight an update or uninstall, but cannot request service
    /// startup or shutdown.
    /// </summary>
    internal sealed class NamedPipeServiceRuntimeControl : IServiceRuntimeControl
    {
        private readonly IServiceCommandClient client;
        private readonly string productVersion;
        private readonly TimeSpan timeout;

        /// <summary>
        /// This default wiring uses the pipe client with server verification and the shared default
        /// timeout.
        /// </summary>
        internal NamedPipeServiceRuntimeControl(
            IFreshServiceIdentityProvider identityProvider,
            string productVersion)
            : this(
                new NamedPipeServiceClient(identityProvider),
                productVersion,
                ServicePipeContract.DefaultTimeout)
        {
        }

        internal NamedPipeServiceRuntimeControl(
            IServiceCommandClient client,
            string productVersion,
            TimeSpan timeout)
        {
            if (client == null) throw new ArgumentNullException("client");
            // The product version is checked once here and then sent unchanged in every request.
            if (!ServiceCommandValidator.IsSafeText(productVersion, 128, false))
            {
                throw new ArgumentException(
                    "Product version is invalid.",
                    "productVersion");
            }
            // The timeout must be greater than zero and at most one minute, the same bounds that
            // framing enforces.
            if (timeout <= TimeSpan.Zero ||
                timeout > TimeSpan.FromMinutes(1))
            {
                throw new ArgumentOutOfRangeException("timeout");
            }
            this.client = client;
            this.productVersion = productVersion;
            this.timeout = timeout;
        }

        public DevicePolicyStatus Inspect()
        {
            // Ping carries no expected configuration version.
            return Send(ServiceCommandKind.Ping, null);
        }

        public DevicePolicyStatus PrepareUpdate(long expectedConfigurationVersion)
        {
            return Send(
                ServiceCommandKind.PrepareUpdate,
                expectedConfigurationVersion);
        }

        public DevicePolicyStatus PrepareUninstall(long expectedConfigurationVersion)
        {
            return Send(
                ServiceCommandKind.PrepareUninstall,
                expectedConfigurationVersion);
        }

        /// <summary>
        /// Each request gets a fresh GUID in hyphenated D format as its RequestId. No cancellation
        /// token is passed, so only the timeout bounds the call.
        /// </summary>
        private DevicePolicyStatus Send(
            ServiceCommandKind command,
            long? expectedConfigurationVersion)
        {
            ServiceCommandRequest request = new ServiceCommandRequest
            {
                ProtocolVersion = 1,
                ProductVersion = productVersion,
                RequestId = Guid.NewGuid().ToString("D"),
                Command = command
            };
            if (expectedConfigurationVersion.HasValue)
            {
                // A negative version is rejected before any pipe I/O takes place. For Ping, the
                // field is left unset.
                if (expectedConfigurationVersion.Value < 0L)
                {
                    throw new ArgumentOutOfRangeException(
                        "expectedConfigurationVersion");
                }
                request.ExpectedConfigurationVersion =
                    expectedConfigurationVersion.Value;
            }
            ServiceCommandResponse response = client.Send(
                request,
                timeout,
                CancellationToken.None);
            // A response is accepted only if it has protocol version 1, echoes this request's ID,
            // reports success with a status and no error, and its status passes wire validation.
            // Anything else, including a well-formed error reply, raises IOException instead of
            // being returned.
            if (response == null ||
                response.ProtocolVersion != 1 ||
                !string.Equals(
                    response.RequestId,
                    request.RequestId,
                    StringComparison.Ordinal) ||
                !response.Success ||
                response.Status == null ||
                response.Error != null ||
                response.Status.GetWireValidationError() != null)
            {
                throw new IOException(
                    "The service lifecycle response was not authenticated.");
            }
            return response.Status;
        }
    }
}
