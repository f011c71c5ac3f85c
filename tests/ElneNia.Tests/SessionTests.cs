/*
 * Runs a whole site session end to end for both connection modes: it authorizes through
 * MeshCentralServer against standIn.Server to get a ticket, opens an ActiveBacnetSession over a
 * MeshBacnetTransport, and drives it by calling Tick until it is ready. It then injects a client
 * Who-Is broadcast as a raw IPv4/UDP packet and waits for an I-Am to come out through the local
 * callback. Each mode must settle on site network 2001 as a non-temporary number, and Dispose must
 * get the remote release acknowledged.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ElneNia.Bacnet;
using ElneNia.Bacnet.Core;
using ElneNia.Bacnet.Service;
using MeshCentralRouter;
using Xunit;

namespace ElneNia.Tests
{
    /// <summary>
    /// A site session as the service joins it, minus the Windows firewall rule: authorized through
    /// the stand-in, carried by a real MeshBacnetTransport to its simulated site.
    /// </summary>
    public sealed class SessionTests : IDisposable
    {
        /// <summary>
        /// Client and Broadcast share the 10.254.47 addresses; Broadcast is the destination the
        /// session's local broadcasts must carry.
        /// </summary>
        private static readonly IPEndPoint Client = new IPEndPoint(IPAddress.Parse("10.254.47.1"), 47808);
        private static readonly IPEndPoint Broadcast = new IPEndPoint(IPAddress.Parse("10.254.47.3"), 47808);
        private readonly StandIn standIn = new StandIn();

        public void Dispose() { standIn.Dispose(); }

        [Theory]
        [InlineData("bbmd", "192.168.10.5", 0)]
        [InlineData("direct", "192.168.10.50", 24)]
        public async Task SessionReachesTheSiteAndRoutesWhoIsToIAm(string mode, string endpoint, int prefix)
        {
            // Validate runs before use so the session gets the normalized site; the profile id is
            // random per run.
            var site = new SiteConfiguration { Server = standIn.Server, BuildingId = "mesh/north-plant", MeshNodeId = "node/north-gw", ProfileId = Guid.NewGuid().ToString("N"),
                Enabled = true, BbmdIp = endpoint, ConnectionMode = mode, SubnetPrefixLength = prefix };
            site.Validate();
            string ticket;
            // The mesh connection is needed only for the grant; its ticket outlives it and is what
            // the session uses.
            using (var mesh = new MeshCentralServer())
            {
                await mesh.ConnectAsync(standIn.Server, "tech", "bacnet-demo");
                var grant = await mesh.AuthorizeBacnetAsync(site, false, Guid.NewGuid().ToString("N"));
                Assert.Equal("Supported", grant.code);
                ticket = grant.ticket;
            }
            var local = new ConcurrentQueue<byte[]>();
            // 100 is the local network number, and packets for the client side are pushed into the
            // local queue.
            var session = new ActiveBacnetSession("S-1-5-21-1-2-3-1001", site, ticket, 100, Client.Address.ToString(), local.Enqueue,
                new MeshBacnetTransport(site, ticket), null, null);
            // The session must reach Ready or Faulted; on fault the assert message carries its
            // code and detail.
            Tick(session, () => session.State == "Ready" || session.State == "Faulted");
            Assert.True(session.State == "Ready", session.Code + ": " + session.Detail);
            Assert.Equal((ushort)2001, session.Router.SiteNetwork);
            Assert.False(session.Router.TemporarySiteNetwork);

            // A Who-Is from the client, wrapped as a raw IPv4/UDP packet addressed to Broadcast.
            session.Tick(Wire.IpUdp(Client, Broadcast, Wire.Frame(11, new byte[] { 1, 0, 0x10, 0x08 })));
            byte[] iAm = null;
            // Ticking continues until an I-Am appears among the queued local packets.
            Tick(session, () => (iAm = local.FirstOrDefault(IsIAm)) != null);
            IPEndPoint source, destination; byte[] payload;
            Assert.True(Wire.TryUdp(iAm, out source, out destination, out payload));
            Assert.Equal(Broadcast, destination);
            var npdu = Npdu.Parse(Bvlc.Parse(payload).Body);
            Assert.Equal((ushort)2001, npdu.SourceNetwork);
            Assert.Equal(new IPEndPoint(IPAddress.Parse("192.168.10.21"), 47808), BacnetRouter.Endpoint(npdu.SourceAddress));

            // RemoteReleaseAfter at or before now shows Dispose got the remote close acknowledged
            // rather than left to a wait.
            session.Dispose();
            Assert.True(session.RemoteReleaseAfter <= DateTime.UtcNow, "remote close was not acknowledged");
        }

        /// <summary>
        /// True only for a valid UDP packet holding a function 11 BVLC whose application payload
        /// starts 0x10, 0x00; the second byte tells it apart from the Who-Is sent with 0x10, 0x08.
        /// </summary>
        private static bool IsIAm(byte[] packet)
        {
            IPEndPoint source, destination; byte[] payload;
            if (!Wire.TryUdp(packet, out source, out destination, out payload)) return false;
            var bvlc = Bvlc.Parse(payload);
            if (bvlc.Function != 11) return false;
            var npdu = Npdu.Parse(bvlc.Body);
            return !npdu.NetworkMessage && npdu.Payload[0] == 0x10 && npdu.Payload[1] == 0;
        }

        /// <summary>
        /// Polls every 50 ms for up to 25 seconds, calling Tick(null) to advance the session with
        /// no inbound packet; on timeout the exception carries state, detail and all diagnostics.
        /// </summary>
        private static void Tick(ActiveBacnetSession session, Func<bool> done)
        {
            for (var end = DateTime.UtcNow.AddSeconds(25); !done(); Thread.Sleep(50))
            {
                if (DateTime.UtcNow > end) throw new TimeoutException(session.State + " " + session.Detail + "\n" + string.Join("\n", session.Diagnostics));
                session.Tick(null);
            }
        }
    }
}
