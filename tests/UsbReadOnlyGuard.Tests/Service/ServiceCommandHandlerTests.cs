/*
 * Exercises ServiceCommandHandler through SvcHarness, where the GUI-side pipe clients reach the
 * handler over a serialize-then-deserialize loopback instead of a pipe. The theory sends each
 * command kind through its client. It checks the returned status's wire shape and the call string
 * the fake coordinator SvcCore recorded. The other tests show two things: bytes or requests that
 * fail protocol rules stop before the coordinator, and multi-line exception text reaches the
 * client only in a form its validator accepts.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class ServiceCommandHandlerTests
    {
        /// <summary>
        /// Sixty-four repeated characters give a device key of the length spelled out in the
        /// InlineData call strings and used by SvcCore for its own sample device.
        /// </summary>
        private static readonly string Key = new string('a', 64);

        // Every command kind, sent by the GUI's own pipe clients, crosses ServiceProtocolJson
        // both ways and reaches the coordinator the composition wires in.
        [Theory]
        [InlineData("Ping", "Inspect")]
        [InlineData("GetStatus", "Inspect")]
        [InlineData("SwitchMode", "SwitchMode AllReadOnly 0")]
        [InlineData("AddAllowedDevice", "Add " + "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa" + " 3")]
        [InlineData("RemoveAllowedDevice", "Remove " + "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa" + " 3")]
        [InlineData("Recover", "Recover 0")]
        [InlineData("PrepareUpdate", "PrepareUpdate 0")]
        [InlineData("PrepareUninstall", "PrepareUninstall 0")]
        [InlineData("BeginPause", "Inspect")]
        [InlineData("EndPause", "SwitchMode AllReadOnly 1")]
        [InlineData("ReloadIntent", "Inspect")]
        [InlineData("CompleteDeviceApproval", null)]
        public void EachCommandKindIsAnsweredOverTheJsonRoundTrip(string command, string expectedCall)
        {
            // The InlineData name is parsed to the enum so the switch can pick the client call;
            // BeginPause, EndPause and ReloadIntent have no case of their own and all go through
            // the pause lease in default.
            ServiceCommandKind kind = (ServiceCommandKind)Enum.Parse(typeof(ServiceCommandKind), command);
            using (SvcHarness service = new SvcHarness())
            {
                NamedPipeProtectionModeCoordinator mode = service.ModeClient();
                NamedPipeServiceRuntimeControl runtime = service.RuntimeClient();
                // Stays null for BeginPause and ReloadIntent, which skips the status checks after
                // the switch while still checking their expected call.
                DevicePolicyStatus status = null;
                switch (kind)
                {
                    case ServiceCommandKind.Ping:
                        status = runtime.Inspect();
                        // A liveness read carries no configuration version.
                        Assert.DoesNotContain("ExpectedConfigurationVersion", service.Client.LastRequestJson);
                        break;
                    case ServiceCommandKind.GetStatus: status = mode.Inspect(); break;
                    // Version 0 is a fresh configuration: EmitDefaultValue=false must not drop it.
                    case ServiceCommandKind.SwitchMode: status = mode.SwitchMode(ProtectionMode.AllReadOnly, 0); break;
                    case ServiceCommandKind.AddAllowedDevice: status = mode.AddAllowedDevice(Key, 3); break;
                    case ServiceCommandKind.RemoveAllowedDevice: status = mode.RemoveAllowedDevice(Key, 3); break;
                    case ServiceCommandKind.Recover: status = mode.Recover(0); break;
                    // Through the device-control decorator to the lifecycle coordinator.
                    case ServiceCommandKind.PrepareUpdate: status = runtime.PrepareUpdate(0); break;
                    case ServiceCommandKind.PrepareUninstall: status = runtime.PrepareUninstall(0); break;
                    case ServiceCommandKind.CompleteDeviceApproval:
                        status = mode.CompleteApproval(Key, 2);
                        Assert.Equal(new[] { "Complete " + Key + " 2" }, service.Approval.Calls);
                        break;
                    default:
                        // The lease is taken through the harness's named-mutex kernel and its
                        // running-service reader, so ServiceWasRunning must come back true.
                        IProtectionPauseServiceLease lease = service.PauseClient().PauseAndDrain("transaction");
                        Assert.True(lease.ServiceWasRunning);
                        // The pause holds ordinary mutations off until EndPause.
                        if (kind == ServiceCommandKind.BeginPause)
                            Assert.Throws<IOException>(() => mode.SwitchMode(ProtectionMode.AllReadOnly, 1));
                        if (kind == ServiceCommandKind.ReloadIntent) lease.NotifyIntentChanged();
                        lease.Dispose();
                        // EndPause is tested by a SwitchMode made after Dispose, the same call
                        // that the BeginPause case expects to throw while the lease is still held.
                        if (kind == ServiceCommandKind.EndPause) status = mode.SwitchMode(ProtectionMode.AllReadOnly, 1);
                        break;
                }
                if (status != null)
                {
                    // Each returned status must pass its own wire validation, still carry a UTC
                    // timestamp after the JSON trip, and contain SvcCore's single device and
                    // single allowlisted entry.
                    Assert.Null(status.GetWireValidationError());
                    Assert.Equal(DateTimeKind.Utc, Assert.Single(status.Devices).CheckedUtc.Kind);
                    Assert.Single(status.AllowedDevices);
                }
                if (expectedCall != null) Assert.Contains(expectedCall, service.Core.Calls);
                // SvcCore records the direct-prefixed entries only when its own PrepareUpdate or
                // PrepareUninstall is called. Their absence shows the prepare commands went
                // through ExecuteLifecycleCommand, which records "PrepareUpdate 0" instead.
                Assert.DoesNotContain("direct PrepareUpdate", service.Core.Calls);
                Assert.DoesNotContain("direct PrepareUninstall", service.Core.Calls);
            }
        }

        [Fact]
        public void MalformedRequestsAreRejectedBeforeTheCoordinator()
        {
            // The three payloads fail in the deserializer with different exception types: the raw
            // bytes as InvalidDataException, a truncated object and an object followed by a second
            // one as SerializationException.
            Assert.Throws<InvalidDataException>(() => ServiceProtocolJson.DeserializeRequest(new byte[] { 0x7b, 0xc3, 0x28, 0x7d }));
            Assert.Throws<SerializationException>(() => ServiceProtocolJson.DeserializeRequest(Encoding.UTF8.GetBytes("{\"ProtocolVersion\":1,")));
            Assert.Throws<SerializationException>(() => ServiceProtocolJson.DeserializeRequest(Encoding.UTF8.GetBytes("{\"ProtocolVersion\":1}{}")));

            using (SvcHarness service = new SvcHarness())
            {
                // Counting the recorded calls first lets the test prove the handler answered
                // without reaching the coordinator at all.
                int before = service.Core.Calls.Count;
                // A SwitchMode without its configuration version.
                string json = "{\"ProtocolVersion\":1,\"ProductVersion\":\"1.2.3.4\",\"RequestId\":\"" +
                    Guid.NewGuid().ToString("D") + "\",\"Command\":2,\"TargetMode\":2}";
                ServiceCommandResponse response = service.Handler.Handle(
                    ServiceProtocolJson.DeserializeRequest(Encoding.UTF8.GetBytes(json)), true);
                // The response takes the same serialize-then-deserialize trip the loopback uses,
                // so the error code is checked as a client would read it.
                response = ServiceProtocolJson.DeserializeResponse(ServiceProtocolJson.SerializeResponse(response));
                Assert.False(response.Success);
                Assert.Equal("USB-PROTOCOL-INVALID", response.Error.Code);
                Assert.Equal(before, service.Core.Calls.Count);
            }
            ServiceCommandResponse invalid = ServiceProtocolJson.DeserializeResponse(
                ServiceProtocolJson.SerializeResponse(ServiceCommandHandler.InvalidProtocolResponse()));
            Assert.False(invalid.Success);
        }

        // Multi-line exception texts (the decorator's capability notice, a failed command)
        // would make the client reject the whole response; the service clamps them.
        [Fact]
        public void ExceptionTextsAreClampedToWhatTheClientAccepts()
        {
            using (SvcHarness service = new SvcHarness())
            {
                // The enforcer failure message contains a line break. The decorator reports it as
                // a notice in status.Errors while the switch still returns a status, and the
                // notice's technical text must pass the validator's text check with a limit of
                // 512.
                service.Enforcer.Failure = new PlatformNotSupportedException("no\r\nDefender");
                DevicePolicyStatus status = service.ModeClient().SwitchMode(ProtectionMode.AllReadOnly, 4);
                ProtectionError notice = Assert.Single(status.Errors);
                Assert.Equal("TALRANO-DEVICE-CONTROL-UNAVAILABLE", notice.Code);
                Assert.True(ServiceCommandValidator.IsSafeText(notice.TechnicalMessage, 512, true));

                // A failure thrown by the coordinator itself surfaces at the client as an
                // IOException whose message carries the fixed service-command-not-completed text.
                service.Core.SwitchFailure = new InvalidOperationException("first\nsecond");
                IOException failure = Assert.Throws<IOException>(() => service.ModeClient().SwitchMode(ProtectionMode.Off, 5));
                Assert.Contains("服务命令未完成", failure.Message);
            }
        }
    }
}
