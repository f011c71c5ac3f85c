/*
 * Checks the service's persistent and wire-level rules: machine settings under the HKLM
 * SOFTWARE\elneNia\BACnet key, the lease guard that delays reopening after an unclean stop,
 * length-prefixed IPC messages and status bounding, support health classification, site
 * validation, failure-code mapping and endpoint framing. The registry tests depend on the
 * constructor and Dispose wiping the machine key, so every test starts with nothing stored.
 * Several tests write registry values directly to reach states the API does not produce, such as a
 * missing LocalNetwork or a server allow list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ElneNia.Bacnet;
using ElneNia.Bacnet.Service;
using Microsoft.Win32;
using Xunit;

namespace ElneNia.Tests
{
    /// <summary>The service's machine settings, lease record, IPC framing and the rules they rest on.</summary>
    public sealed class ServiceTests : IDisposable
    {
        /// <summary>
        /// An account SID in the S-1-5-21 form, which ValidateSid accepts unlike the system and
        /// built-in group SIDs refused below.
        /// </summary>
        private const string User = "S-1-5-21-1004336348-1177238915-682003330-1001";

        /// <summary>
        /// Clearing machine state both before and after each test keeps registry contents from
        /// leaking between tests or staying on the machine that runs them.
        /// </summary>
        public ServiceTests() { Registries.CleanMachine(); }
        public void Dispose() { Registries.CleanMachine(); }

        [Fact]
        public void MachineConfigurationAuthorizesLoadsAndKeepsItsLocalNetwork()
        {
            Assert.False(MachineConfiguration.Exists());
            Assert.Throws<InvalidOperationException>(() => MachineConfiguration.Load());
            // LocalSystem (S-1-5-18), the Administrators group (S-1-5-32-544), non-SID text and
            // null are all refused.
            foreach (var bad in new[] { "S-1-5-18", "S-1-5-32-544", "not a sid", null })
                Assert.Throws<ArgumentException>(() => MachineConfiguration.ValidateSid(bad));
            MachineConfiguration.Authorize(User);
            // Authorizing the same SID twice stores it once, and the list keeps insertion order,
            // as the Load below shows.
            MachineConfiguration.Authorize(User);
            MachineConfiguration.Authorize("S-1-5-21-1004336348-1177238915-682003330-1002");
            Assert.True(MachineConfiguration.Exists());
            var config = MachineConfiguration.Load();
            Assert.Equal(new[] { User, "S-1-5-21-1004336348-1177238915-682003330-1002" }, config.AuthorizedSids);
            Assert.Null(config.LocalNetwork);
            // With no stored number, EnsureLocalNetwork(null) picks one in 1..65534 and persists
            // it.
            config.EnsureLocalNetwork(null);
            ushort picked = config.LocalNetwork.Value;
            Assert.InRange(picked, 1, 65534);
            var reloaded = MachineConfiguration.Load();
            // A stored number wins: passing 4242 after reloading leaves the picked value.
            reloaded.EnsureLocalNetwork(4242);
            Assert.Equal(picked, reloaded.LocalNetwork);
            // With the value deleted, EnsureLocalNetwork(4242) adopts 4242 on that object, yet a
            // fresh Load still reads null, so that path does not write the registry.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\elneNia\BACnet")) key.DeleteValue("LocalNetwork");
            var bacstac = MachineConfiguration.Load();
            bacstac.EnsureLocalNetwork(4242);
            Assert.Equal((ushort)4242, bacstac.LocalNetwork);
            Assert.Null(MachineConfiguration.Load().LocalNetwork);
        }

        [Fact]
        public void ServerAllowListRestrictsOnlyWhenSet()
        {
            MachineConfiguration.Authorize(User);
            // Without an AllowedServers value any server passes.
            MachineConfiguration.Load().ValidateServer("any.example:443");
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\elneNia\BACnet"))
                key.SetValue("AllowedServers", new[] { "Mesh.Example.com/" }, RegistryValueKind.MultiString);
            var config = MachineConfiguration.Load();
            // The entry "Mesh.Example.com/" matches "mesh.example.com", so the comparison ignores
            // case and the trailing slash, while unlisted servers throw.
            config.ValidateServer("mesh.example.com");
            Assert.Throws<InvalidOperationException>(() => config.ValidateServer("any.example:443"));
        }

        [Fact]
        public void AnUncleanStopMakesTheNextOpenWaitOutTheAgentLease()
        {
            // OpenMachine needs the lease key that InitializeNewMachine creates.
            Assert.Throws<InvalidOperationException>(() => RemoteLeaseGuard.OpenMachine());
            RemoteLeaseGuard.InitializeNewMachine();
            var guard = RemoteLeaseGuard.OpenMachine();
            Assert.True(guard.NotBefore < DateTime.UtcNow);
            // BeforeOpen records an open session; opening again without Released is read as an
            // unclean stop and moves NotBefore about 40 seconds ahead.
            guard.BeforeOpen();
            var afterCrash = RemoteLeaseGuard.OpenMachine();
            Assert.InRange((afterCrash.NotBefore - DateTime.UtcNow).TotalSeconds, 38, 40);
            // Only the start right after the unclean stop waits: the wait is stored and the mark cleared.
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\elneNia\BACnet\RemoteLease"))
                Assert.Equal(0, Convert.ToInt32(key.GetValue("SessionOpen")));
            // The reopen stored that time, so another OpenMachine returns the same NotBefore
            // rather than adding a further wait.
            Assert.Equal(afterCrash.NotBefore, RemoteLeaseGuard.OpenMachine().NotBefore);
            var wait = DateTime.UtcNow.AddSeconds(90);
            // Released stores the given time as the next NotBefore.
            afterCrash.Released(wait);
            Assert.Equal(wait, RemoteLeaseGuard.OpenMachine().NotBefore);
        }

        [Fact]
        public async Task IpcMessagesRoundTripAndBadPrefixesAreRefused()
        {
            var stream = new MemoryStream();
            // The request holds a non-ASCII character, so the round trip shows text encoding
            // survives framing.
            await Protocol.WriteAsync(stream, new Request { ProtocolVersion = 1, Command = "GetStatus", Lease = "é" }, CancellationToken.None);
            stream.Position = 0;
            var request = await Protocol.ReadAsync<Request>(stream, CancellationToken.None);
            Assert.Equal("GetStatus", request.Command);
            Assert.Equal("é", request.Lease);
            // Each stream starts with a four-byte length from BitConverter; a declared size of 1
            // and one just over MaxMessageBytes are both refused.
            foreach (int size in new[] { 1, Protocol.MaxMessageBytes + 1 })
                await Assert.ThrowsAsync<InvalidDataException>(() => Protocol.ReadAsync<Request>(new MemoryStream(BitConverter.GetBytes(size).Concat(new byte[8]).ToArray()), CancellationToken.None));
            // A length of 10 followed by only 3 bytes ends the stream early.
            await Assert.ThrowsAsync<EndOfStreamException>(() => Protocol.ReadAsync<Request>(new MemoryStream(BitConverter.GetBytes(10).Concat(new byte[3]).ToArray()), CancellationToken.None));
            // A string of MaxMessageBytes characters is over the limit once written as a message,
            // so WriteAsync refuses it.
            await Assert.ThrowsAsync<InvalidDataException>(() => Protocol.WriteAsync(new MemoryStream(), new string('x', Protocol.MaxMessageBytes), CancellationToken.None));
        }

        [Fact]
        public void BoundStatusShedsEvidenceInOrderAndKeepsTheCore()
        {
            // Each entry starts with its index and adds 200 characters, so 200 diagnostics alone
            // come to about 40,000 characters.
            Func<int, string[]> many = n => Enumerable.Range(0, n).Select(i => i + new string('d', 200)).ToArray();
            var status = new Status { State = SupportState.Ready, Code = "AdapterReady", Diagnostics = many(200), NetworkReports = many(40), Warnings = many(10) };
            // BoundStatus trims to fit MaxMessageBytes: network reports and warnings are kept
            // whole, and diagnostics are dropped from the front, so entry 199 stays last.
            var bounded = Protocol.BoundStatus(status);
            Assert.True(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(bounded).Length <= Protocol.MaxMessageBytes);
            Assert.Equal(40, bounded.NetworkReports.Length);
            Assert.Equal(10, bounded.Warnings.Length);
            Assert.StartsWith("199", bounded.Diagnostics.Last());
            Assert.Equal(SupportState.Ready, bounded.State);
            // A Detail that alone fills the limit cannot be shed, so bounding throws.
            Assert.Throws<InvalidDataException>(() => Protocol.BoundStatus(new Status { Detail = new string('x', Protocol.MaxMessageBytes) }));
        }

        [Fact]
        public void SupportHealthReportsTheFirstUnmetRequirement()
        {
            var reply = new Status { ProtocolVersion = 1, State = SupportState.Ready };
            // The first false flag in order decides the code; with nothing installed the answer is
            // NotInstalled even though the reply is null.
            Assert.Equal("NotInstalled", SupportHealth.Classify(false, false, false, false, null).Code);
            Assert.Equal("ServiceBinaryMissing", SupportHealth.Classify(true, false, false, true, reply).Code);
            Assert.Equal("WintunMissing", SupportHealth.Classify(true, true, false, true, reply).Code);
            Assert.Equal(SupportState.ServiceStopped, SupportHealth.Classify(true, true, true, false, reply).State);
            // All four flags true but no reply means IPC is unavailable; a reply with protocol
            // version 2 needs an upgrade.
            Assert.Equal("IpcUnavailable", SupportHealth.Classify(true, true, true, true, null).Code);
            Assert.Equal(SupportState.NeedsUpgrade, SupportHealth.Classify(true, true, true, true, new Status { ProtocolVersion = 2 }).State);
            // When every check passes, the service's own reply object is returned unchanged.
            Assert.Same(reply, SupportHealth.Classify(true, true, true, true, reply));
        }

        /// <summary>
        /// Builds a valid BBMD-mode site whose server, IP and profile id are in forms Validate
        /// normalizes; change lets a test break one field.
        /// </summary>
        private static SiteConfiguration Site(Action<SiteConfiguration> change = null)
        {
            var site = new SiteConfiguration { Server = "mesh.example.com/", BuildingId = "mesh/a", MeshNodeId = "node/b", BbmdIp = "192.168.001.5",
                ProfileId = "0123456789ABCDEF0123456789ABCDEF" };
            change?.Invoke(site);
            return site;
        }

        [Fact]
        public void SiteConfigurationNormalizesAndRefusesInvalidSites()
        {
            var site = Site();
            // Validate fills the default mode "bbmd", strips leading zeros from the IP octets, and
            // lowercases the profile id.
            site.Validate();
            Assert.Equal("bbmd", site.ConnectionMode);
            Assert.Equal("192.168.1.5", site.BbmdIp);
            Assert.Equal("0123456789abcdef0123456789abcdef", site.ProfileId);
            // Direct LAN with a /24 prefix raises SchemaVersion to 2 and describes the endpoint
            // with its prefix and port 47808.
            var lan = Site(s => { s.ConnectionMode = "direct"; s.SubnetPrefixLength = 24; });
            lan.Validate();
            Assert.Equal(2, lan.SchemaVersion);
            Assert.Equal("Direct LAN 192.168.1.5/24:47808", lan.EndpointDescription);
            // Each change breaks one rule, such as an unknown mode, a schema version set by hand
            // on a BBMD site, an empty profile GUID, a line break in the name, user info or a
            // query in the server, a public IP, a zero port, or a direct-LAN /31, a network
            // address, or a /8 around 172.16.0.5.
            var invalid = new Action<SiteConfiguration>[]
            {
                s => s.ConnectionMode = "vpn", s => s.SchemaVersion = 2, s => s.ProfileId = Guid.Empty.ToString("N"),
                s => s.SharedProfileId = Guid.NewGuid().ToString("N"), s => s.Name = "a\nb", s => s.Server = "user@mesh.example.com",
                s => s.Server = "mesh.example.com?x=1", s => s.BuildingId = "group/a", s => s.MeshNodeId = null, s => s.BbmdIp = "8.8.8.8",
                s => s.BbmdPort = 0, s => s.SiteNetworkNumber = 5,
                s => { s.ConnectionMode = "direct"; s.SubnetPrefixLength = 31; },
                s => { s.ConnectionMode = "direct"; s.SubnetPrefixLength = 24; s.BbmdIp = "192.168.1.0"; },
                s => { s.ConnectionMode = "direct"; s.SubnetPrefixLength = 8; s.BbmdIp = "172.16.0.5"; },
            };
            foreach (var change in invalid) Assert.Throws<ArgumentException>(() => Site(change).Validate());
        }

        [Fact]
        public void FailureCodesMapToUserSafeCategories()
        {
            // Unknown or null agent text falls back to AgentSetupFailed, so raw agent text is not
            // passed on as a code.
            Assert.Equal("AgentSetupFailed", BacnetDiagnostics.FailureCode(null));
            Assert.Equal("AgentSetupFailed", BacnetDiagnostics.FailureCode("raw agent text"));
            Assert.Equal("AgentAuthorizationFailed", BacnetDiagnostics.FailureCode("Http403"));
            Assert.Equal("ConnectionTimeout", BacnetDiagnostics.FailureCode("PairingTimeout"));
            // 401 and 403 share one user message.
            Assert.Equal(BacnetDiagnostics.FailureMessage("Http401"), BacnetDiagnostics.FailureMessage("Http403"));
            Assert.Equal("AgentBusy", MeshBacnetTransport.EndpointFailureCode(Encoding.ASCII.GetBytes("Busy")));
            // Endpoint replies other than Busy, including a 65-byte body, map to
            // EndpointPolicyRejected.
            Assert.Equal("EndpointPolicyRejected", MeshBacnetTransport.EndpointFailureCode(Encoding.ASCII.GetBytes("AgentCoreNotReady")));
            Assert.Equal("EndpointPolicyRejected", MeshBacnetTransport.EndpointFailureCode(new byte[65]));
            Assert.StartsWith("Endpoint policy rejected", MeshBacnetTransport.EndpointError(Encoding.ASCII.GetBytes("?")));
            var error = new Dictionary<string, object> { { "bacnet", 3 }, { "traceid", "t" }, { "error", "Busy" } };
            // ServerFailureCode reads the error only when the trace id matches; a different trace
            // id, or true as the third argument, throws UnauthorizedAccessException.
            Assert.Equal("AgentBusy", MeshBacnetTransport.ServerFailureCode(error, "t", false));
            Assert.Throws<UnauthorizedAccessException>(() => MeshBacnetTransport.ServerFailureCode(error, "other", false));
            Assert.Throws<UnauthorizedAccessException>(() => MeshBacnetTransport.ServerFailureCode(error, "t", true));
            // Exceptions map by kind: an AuthenticationException inside an IOException is a TLS
            // failure, cancellation a timeout, and any other IOException a lost mesh connection.
            Assert.Equal("TlsFailure", MeshBacnetTransport.ExceptionCode(new IOException("x", new System.Security.Authentication.AuthenticationException())));
            Assert.Equal("ConnectionTimeout", MeshBacnetTransport.ExceptionCode(new OperationCanceledException()));
            Assert.Equal("MeshDisconnected", MeshBacnetTransport.ExceptionCode(new IOException()));
        }

        [Fact]
        public void ConnectionNoticeSeparatesFailureFromReconnectWait()
        {
            // No status gives an empty notice.
            Assert.Equal("", BacnetDiagnostics.ConnectionNotice(null, null, 0));
            var waiting = new Status { State = SupportState.Ready, SessionState = "Disconnecting", OriginalFailureDetail = "BBMD did not acknowledge Foreign Device registration." };
            // While disconnecting, the notice states the original failure and then
            // ReconnectMessage(12, false); the second argument is not shown when
            // OriginalFailureDetail is set, and newlines are normalized to CRLF so the compare
            // holds on any platform.
            Assert.Equal("Connection failed: BBMD did not acknowledge Foreign Device registration.\r\n" + BacnetDiagnostics.ReconnectMessage(12, false),
                BacnetDiagnostics.ConnectionNotice(waiting, "ignored", 12).Replace(Environment.NewLine, "\r\n"));
            // A faulted session whose detail is the direct-LAN no-report message is summarized as
            // a missing network number, followed by a prompt to retry.
            var free = new Status { State = SupportState.Ready, SiteTransportAvailable = true, SessionState = "Faulted",
                SessionDetail = "Automatic Direct LAN discovery found no independently verified BACnet/IP link-number report. More." };
            Assert.StartsWith("Connection failed: BACnet/IP network number not found.", BacnetDiagnostics.ConnectionNotice(free, null, 0));
            Assert.EndsWith("Click Connect to retry when ready.", BacnetDiagnostics.ConnectionNotice(free, null, 0));
        }

        [Fact]
        public void EndpointFramesDecodeWithinTheirLimits()
        {
            var endpoint = new IPEndPoint(IPAddress.Parse("192.168.10.21"), 47808);
            // An 8192-byte body is the largest that decodes, with operation and endpoint intact.
            var frame = EndpointFrame.Decode(EndpointFrame.Encode(3, endpoint, new byte[8192]));
            Assert.Equal(3, frame.Operation);
            Assert.Equal(endpoint, frame.Endpoint);
            Assert.Equal(8192, frame.Body.Length);
            // Refused frames: a body one byte over, operation 6, a frame cut to 17 bytes, a
            // different eight-byte marker in front, and 16 zero bytes.
            var invalid = new[]
            {
                EndpointFrame.Encode(3, endpoint, new byte[8193]), EndpointFrame.Encode(6, endpoint, new byte[0]), EndpointFrame.Encode(3, endpoint, new byte[1]).Take(17).ToArray(),
                Encoding.ASCII.GetBytes("BMSBAC02").Concat(EndpointFrame.Encode(3, endpoint, new byte[0]).Skip(8)).ToArray(), new byte[16]
            };
            foreach (var bytes in invalid) Assert.Throws<InvalidDataException>(() => EndpointFrame.Decode(bytes));
        }
    }
}
