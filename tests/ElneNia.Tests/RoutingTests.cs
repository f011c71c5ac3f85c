/*
 * Exercises the BACnet/IP routing layer piece by piece: the NPDU and BVLC codecs, the IPv4/UDP
 * wrapper, choosing the site network number, and how a BacnetRouter rewrites traffic between the
 * client and the site. Each test builds a router whose ToSite and ToLocal callbacks only record
 * frames into the site and local lists, so assertions read exactly what would have been sent. Most
 * routing tests first call ReadyBbmdRouter, which teaches the router network 2001 and activates it
 * before clearing the recorded traffic. Malformed input must raise InvalidDataException,
 * ArgumentException or IOException rather than pass through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using ElneNia.Bacnet.Core;
using ElneNia.Bacnet.Service;
using Xunit;

namespace ElneNia.Tests
{
    /// <summary>The packet and routing rules a site session rests on.</summary>
    public sealed class RoutingTests
    {
        /// <summary>
        /// All four endpoints use port 47808; Client is on the local side, while Bbmd, Device and
        /// Other are site addresses used as the BBMD and as two peers.
        /// </summary>
        private static readonly IPEndPoint Client = new IPEndPoint(IPAddress.Parse("10.254.47.1"), 47808);
        private static readonly IPEndPoint Bbmd = new IPEndPoint(IPAddress.Parse("192.168.10.5"), 47808);
        private static readonly IPEndPoint Device = new IPEndPoint(IPAddress.Parse("192.168.10.21"), 47808);
        private static readonly IPEndPoint Other = new IPEndPoint(IPAddress.Parse("192.168.10.22"), 47808);
        /// <summary>
        /// Application payload that is compared byte for byte after encoding, forwarding and
        /// delivery; the tests never look inside it.
        /// </summary>
        private static readonly byte[] IAm = { 0x10, 0x00, 0xC4, 0x02, 0x00, 0x04, 0xB1, 0x22, 0x05, 0xC4, 0x91, 0x03, 0x21, 0x18 };
        /// <summary>
        /// Frames handed to ToSite and ToLocal, each paired with its target endpoint; xUnit builds
        /// a new instance per test, so both lists start empty.
        /// </summary>
        private readonly List<Tuple<IPEndPoint, byte[]>> site = new List<Tuple<IPEndPoint, byte[]>>();
        private readonly List<Tuple<IPEndPoint, byte[]>> local = new List<Tuple<IPEndPoint, byte[]>>();

        /// <summary>
        /// Builds a router for local network 100 and client endpoint Client, talking to the given
        /// BBMD or direct-LAN address, with both output callbacks wired to the recording lists.
        /// </summary>
        private BacnetRouter Router(IPEndPoint bbmd)
        {
            var router = new BacnetRouter(100, Client, bbmd);
            router.ToSite = (to, b) => site.Add(Tuple.Create(to, b));
            router.ToLocal = (to, b) => local.Add(Tuple.Create(to, b));
            return router;
        }

        /// <summary>
        /// Wraps a network-layer message (control 0x80) carrying the given number high byte first,
        /// so 2001 becomes 0x07, 0xD1, in a function 10 BVLC frame.
        /// </summary>
        private static byte[] NetworkNumberIs(ushort network) { return Wire.Frame(10, new byte[] { 1, 0x80, 19, (byte)(network >> 8), (byte)network, 1 }); }

        /// <summary>
        /// Brings a BBMD router to the state the routing tests need: the BBMD reports network 2001,
        /// Activate is called, and the setup traffic is cleared so later asserts see only the
        /// test's own frames.
        /// </summary>
        private BacnetRouter ReadyBbmdRouter()
        {
            var router = Router(Bbmd);
            router.Site(Bbmd, NetworkNumberIs(2001));
            router.Activate();
            site.Clear(); local.Clear();
            return router;
        }

        [Fact]
        public void NpduAndBvlcParseAndEncodeWithinTheirBounds()
        {
            // Only the 0x04 bit is set by hand; the parsed control of 0x2C shows Encode adds 0x20
            // and 0x08 because destination and source fields are present.
            var npdu = new Npdu { Control = 0x04, DestinationNetwork = 2001, DestinationAddress = BacnetRouter.Mac(Device), SourceNetwork = 100, SourceAddress = BacnetRouter.Mac(Client), HopCount = 7, Payload = IAm };
            var parsed = Npdu.Parse(npdu.Encode());
            Assert.Equal(0x2C, parsed.Control);
            Assert.Equal((ushort?)2001, parsed.DestinationNetwork);
            Assert.Equal(Client, BacnetRouter.Endpoint(parsed.SourceAddress));
            Assert.Equal(7, parsed.HopCount);
            Assert.Equal(IAm, parsed.Payload);
            // Each array breaks the NPDU header in a different way, from a wrong first byte to
            // truncated or empty address fields, and every one must raise InvalidDataException
            // rather than yield a partial Npdu.
            var badNpdus = new[] { new byte[] { 2, 0, 0x10 }, new byte[] { 1, 0x40, 0x10 }, new byte[] { 1, 0 }, new byte[] { 1, 0x20, 0xFF, 0xFF, 6, 1 },
                new byte[] { 1, 0x08, 0, 0, 1, 5, 0x10 }, new byte[] { 1, 0x08, 0, 5, 0, 0x10 } };
            foreach (var bad in badNpdus) Assert.Throws<InvalidDataException>(() => Npdu.Parse(bad));
            // A function 4 frame puts the original sender's MAC before the NPDU, and Parse must
            // recover it as OriginalSource.
            var forwarded = Bvlc.Parse(Wire.Frame(4, Wire.Join(BacnetRouter.Mac(Device), new byte[] { 1, 0 }, IAm)));
            Assert.Equal(Device, forwarded.OriginalSource);
            // Refused BVLCs include a declared length of 5 on four bytes, a first byte other than
            // 0x81, and three function and body combinations Parse rejects.
            var badBvlcs = new[] { new byte[] { 0x81, 10, 0, 5 }, Wire.Frame(12, new byte[0]), Wire.Frame(0, new byte[3]), Wire.Frame(7, new byte[9]), new byte[] { 0x82, 10, 0, 4 } };
            foreach (var bad in badBvlcs) Assert.Throws<InvalidDataException>(() => Bvlc.Parse(bad));
            // Frame refuses a 0xFFE0-byte body rather than emit it, and Endpoint refuses a
            // five-byte MAC.
            Assert.Throws<InvalidDataException>(() => Wire.Frame(10, new byte[0xFFE0]));
            Assert.Throws<InvalidDataException>(() => BacnetRouter.Endpoint(new byte[5]));
        }

        [Fact]
        public void IpUdpPacketsRoundTripAndMalformedOnesAreRefused()
        {
            // Wraps three payload bytes behind a 20-byte IPv4 header and an 8-byte UDP header, 31
            // bytes in all, which TryUdp must read back unchanged.
            var packet = Wire.IpUdp(Client, Device, new byte[] { 1, 2, 3 });
            IPEndPoint source, destination; byte[] payload;
            Assert.True(Wire.TryUdp(packet, out source, out destination, out payload));
            Assert.Equal(Client, source); Assert.Equal(Device, destination); Assert.Equal(new byte[] { 1, 2, 3 }, payload);
            // Recomputes the IPv4 header checksum independently: the one's-complement sum of the
            // ten 16-bit words, with carries folded back in, is 0xFFFF only when IpUdp wrote a
            // correct checksum.
            uint sum = 0; for (int i = 0; i < 20; i += 2) sum += (uint)((packet[i] << 8) | packet[i + 1]);
            while (sum > 0xFFFF) sum = (sum & 0xFFFF) + (sum >> 16);
            Assert.Equal(0xFFFFu, sum);
            // Each invalid packet is a modified clone, so packet itself stays intact for the next
            // change.
            Func<Action<byte[]>, byte[]> changed = change => { var copy = (byte[])packet.Clone(); change(copy); return copy; };
            // The changes set the IPv4 protocol byte to 6, set a fragment flag bit, give a nonzero
            // fragment offset, alter the UDP length, add a trailing byte, and cut the packet to 27
            // bytes, short of the 28 header bytes.
            var invalid = new[] { changed(p => p[9] = 6), changed(p => p[6] = 0x20), changed(p => p[7] = 1), changed(p => p[25] = 12), packet.Concat(new byte[1]).ToArray(), packet.Take(27).ToArray() };
            foreach (var bad in invalid) Assert.False(Wire.TryUdp(bad, out source, out destination, out payload));
            // 65508 payload bytes plus 28 header bytes is 65536, one more than an IPv4 total
            // length can hold, so IpUdp throws.
            Assert.Throws<ArgumentException>(() => Wire.IpUdp(Client, Device, new byte[65508]));
        }

        [Fact]
        public void TemporaryDirectLanNetworkAvoidsUsedNumbers()
        {
            var router = Router(new IPEndPoint(IPAddress.Parse("192.168.10.50"), 47808));
            // A configured network of 0 leaves the site number to discovery; Device is admitted
            // and then sends a network message after which Routes maps 101 to Device.
            router.ConfigureDirectLan(0);
            router.Admit(Device);
            router.Site(Device, Wire.Frame(10, new byte[] { 1, 0x80, 1, 0, 101 }));
            router.ResolveDirectLanNetwork();
            // With 100 used as the local network and 101 reached through Device, the chosen number
            // is 102 and it is marked temporary.
            Assert.Equal((ushort?)102, router.SiteNetwork);
            Assert.True(router.TemporarySiteNetwork);
            Assert.Equal(Device, router.Routes[101]);
            // A verified peer reporting another link number stops a temporary session.
            Assert.Throws<IOException>(() => router.Site(Device, NetworkNumberIs(2001)));
        }

        [Fact]
        public void ConflictingVerifiedDirectLanReportsStopDiscovery()
        {
            var router = Router(new IPEndPoint(IPAddress.Parse("192.168.10.50"), 47808));
            router.ConfigureDirectLan(0);
            router.Admit(Device); router.Admit(Other);
            router.Site(Device, NetworkNumberIs(2001));
            router.Site(Other, NetworkNumberIs(2002));
            // Two verified peers reporting 2001 and 2002 give no single answer, so resolution
            // throws and leaves SiteNetwork unset.
            var error = Assert.Throws<IOException>(() => router.ResolveDirectLanNetwork());
            Assert.Contains("conflicting link-number reports", error.Message);
            Assert.Null(router.SiteNetwork);
            // A router built for Bbmd also refuses ConfigureDirectLan(100).
            Assert.Throws<IOException>(() => Router(Bbmd).ConfigureDirectLan(100));
        }

        [Fact]
        public void LocalWhoIsIsWidenedToAllNetworks()
        {
            var router = ReadyBbmdRouter();
            // A function 11 Who-Is from the client, the same frame the session test sends as a
            // local broadcast.
            router.Local(Client, Wire.Frame(11, new byte[] { 1, 0, 0x10, 0x08 }));
            // The filter skips network messages and keeps the one function 9 frame carrying
            // application data.
            var sent = site.Single(s => Bvlc.Parse(s.Item2).Function == 9 && !Npdu.Parse(Bvlc.Parse(s.Item2).Body).NetworkMessage);
            Assert.Equal(Bbmd, sent.Item1);
            var npdu = Npdu.Parse(Bvlc.Parse(sent.Item2).Body);
            // The forwarded copy is widened to every network (65535), given hop count 254, and
            // tagged with local network 100 and the client's MAC as its source.
            Assert.Equal((ushort?)65535, npdu.DestinationNetwork);
            Assert.Equal(254, npdu.HopCount);
            Assert.Equal((ushort?)100, npdu.SourceNetwork);
            Assert.Equal(Client, BacnetRouter.Endpoint(npdu.SourceAddress));
            // Traffic from another address than the client is ignored.
            site.Clear();
            router.Local(new IPEndPoint(IPAddress.Parse("10.254.47.9"), 47808), Wire.Frame(11, new byte[] { 1, 0, 0x10, 0x08 }));
            Assert.Empty(site);
        }

        [Fact]
        public void IAmFromAnUnverifiedForwardedPeerIsHeldUntilAdmitted()
        {
            var router = ReadyBbmdRouter();
            // A forwarded I-Am whose original source is Device arrives through the BBMD before
            // Device has been admitted, so nothing reaches the local side yet.
            router.Site(Bbmd, Wire.Frame(4, Wire.Join(BacnetRouter.Mac(Device), new byte[] { 1, 0 }, IAm)));
            Assert.Empty(local);
            Assert.Equal(1, router.PendingDiscoveryCount);
            // Admitting Device releases the held I-Am to the local broadcast address, with
            // Device's MAC and network 2001 as its source, and empties the pending count.
            router.Admit(Device);
            var delivered = local.Single();
            Assert.Equal(router.Broadcast, delivered.Item1);
            var npdu = Npdu.Parse(Bvlc.Parse(delivered.Item2).Body);
            Assert.Equal((ushort?)2001, npdu.SourceNetwork);
            Assert.Equal(Device, BacnetRouter.Endpoint(npdu.SourceAddress));
            Assert.Equal(IAm, npdu.Payload);
            Assert.Equal(0, router.PendingDiscoveryCount);
        }

        [Fact]
        public void RemoteSourceClaimingTheLocalNetworkStopsRouting()
        {
            var router = ReadyBbmdRouter();
            router.Admit(Device);
            // A site frame that claims 100, the client's local network, as its source network
            // makes Site throw IOException.
            var claim = new Npdu { DestinationNetwork = 65535, DestinationAddress = new byte[0], SourceNetwork = 100, SourceAddress = BacnetRouter.Mac(Other), HopCount = 255, Payload = IAm };
            Assert.Throws<IOException>(() => router.Site(Device, Wire.Frame(10, claim.Encode())));
            // The BBMD reporting 100 as the site network number is refused the same way.
            Assert.Throws<IOException>(() => Router(Bbmd).Site(Bbmd, NetworkNumberIs(100)));
        }

        [Fact]
        public void TelemetryMatchesRepliesToTheirRequests()
        {
            // An invalid trace id is replaced, as the final assert shows with a 32-character
            // lowercase hex id.
            var telemetry = new SessionTelemetry("not a trace id");
            var mac = BacnetRouter.Mac(Device);
            Func<byte[], ushort?, byte[]> request = (apdu, network) => Wire.Frame(10, new Npdu { DestinationNetwork = network, DestinationAddress = mac, HopCount = 255, Payload = apdu }.Encode());
            Func<byte[], byte[]> reply = apdu => Wire.Frame(10, new Npdu { SourceNetwork = 2001, SourceAddress = mac, Payload = apdu }.Encode());
            // Two confirmed requests to Device with invoke ids 7 and 8; only the first counts
            // toward rpRequests.
            telemetry.Packet(true, Client, request(new byte[] { 0x00, 0x05, 7, 12, 0x0C }, 2001));
            telemetry.Packet(true, Client, request(new byte[] { 0x00, 0x05, 8, 14, 0x0C }, 2001));
            // A reply from port 47809 is not from Client, and a reply from Client whose first byte
            // is 0x3C rather than 0x30 does not close invoke 7, so both requests stay outstanding.
            telemetry.Packet(false, new IPEndPoint(Client.Address, 47809), reply(new byte[] { 0x30, 7, 12 }));
            telemetry.Packet(false, Client, reply(new byte[] { 0x3C, 7, 12, 0, 1 }));
            var metrics = telemetry.Snapshot().Metrics;
            Assert.Equal(2, metrics["outstandingInvokes"]);
            // Replies for invoke ids 7 and 8 from Client close both requests, giving two matches
            // and none outstanding.
            telemetry.Packet(false, Client, reply(new byte[] { 0x30, 7, 12 }));
            telemetry.Packet(false, Client, reply(new byte[] { 0x20, 8, 14 }));
            var snapshot = telemetry.Snapshot();
            Assert.Equal(2, snapshot.Metrics["matchedResponses"]);
            Assert.Equal(0, snapshot.Metrics["outstandingInvokes"]);
            Assert.Equal(1, snapshot.Metrics["rpRequests"]);
            Assert.Matches("^[a-f0-9]{32}$", snapshot.TraceId);
        }
    }
}
