/*
 * Bridges BACnet/IP traffic between local clients on the adapter's address and a building site
 * reached through a BBMD or directly on a LAN, translating BACnet network numbers and dropping
 * traffic from peers that are not verified. Site datagrams enter through Site and local ones
 * through Local; both rewrite the NPDU network fields and send through the ToSite and ToLocal
 * delegates. Peers become trusted only through Admit. Until then, their link-number reports, route
 * announcements and I-Am replies are kept in bounded 60-second caches and replayed once they
 * become acceptable. The site network comes from the BBMD's own report, ConfigureDirectLan or a
 * Resolve method; Activate then sets Ready and opens forwarding, and Withdraw clears the learned
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace ElneNia.Bacnet.Core
{
    /// <summary>Per-building BACnet/IP network-number translation and source filtering.</summary>
    public sealed class BacnetRouter
    {
        /// <summary>
        /// The adapter's own network number as local clients see it. The constructor rejects 0 and
        /// 65535, and CheckNetwork refuses any remote number equal to it.
        /// </summary>
        public readonly ushort LocalNetwork;
        /// <summary>
        /// Client is the local client's address and first admitted port, and the constructor
        /// derives Peer and Broadcast from it. Bbmd is verified from construction, receives every
        /// site broadcast, and is the only sender whose Forwarded-NPDU frames Site accepts.
        /// </summary>
        public readonly IPEndPoint Client, Peer, Broadcast, Bbmd;
        /// <summary>
        /// Remote networks seen in Direct LAN mode. They are excluded when a temporary site number
        /// is picked, and a temporary site number seen here stops routing.
        /// </summary>
        private readonly HashSet<ushort> observedNetworks = new HashSet<ushort>();
        /// <summary>
        /// Maps a network to its next-hop site endpoint. The site network maps to null, which marks
        /// the directly attached link. LearnRoutes caps the map at 128 entries, and the first
        /// verified announcer of a number keeps it.
        /// </summary>
        public readonly Dictionary<ushort, IPEndPoint> Routes = new Dictionary<ushort, IPEndPoint>();
        /// <summary>
        /// Endpoints kept as "address:port" strings. The BBMD is added at construction; other peers
        /// are added only by Admit, up to 128.
        /// </summary>
        private readonly HashSet<string> verified = new HashSet<string>();
        private readonly HashSet<string> conflicting = new HashSet<string>();
        /// <summary>
        /// Latest Network-Number-Is per origin, whether verified or not, for at most 256 distinct
        /// origins.
        /// </summary>
        private readonly Dictionary<string, ushort> reported = new Dictionary<string, ushort>();
        /// <summary>
        /// The subset of reports that arrived as Forwarded-NPDU from the BBMD; only
        /// ResolveBbmdNetwork reads it.
        /// </summary>
        private readonly Dictionary<string, ushort> forwardedLinkReports = new Dictionary<string, ushort>();
        /// <summary>
        /// Device instances from local-link I-Am messages, for up to 256 origins with at most 8
        /// instances each, reported in NetworkConflicts.
        /// </summary>
        private readonly Dictionary<string, HashSet<int>> identities = new Dictionary<string, HashSet<int>>();
        /// <summary>
        /// Ports on the Client address that count as local clients. The set starts with
        /// Client.Port, and Local throws past 16.
        /// </summary>
        private readonly HashSet<int> clientPorts = new HashSet<int>();
        private readonly Func<DateTime> utcNow;
        /// <summary>
        /// The route probe is paced by nextRouteProbe (earliest next send), routeProbeExpires (end
        /// of the current request window) and routeProbeRequested (a flag that SendRouteProbe
        /// consumes).
        /// </summary>
        private DateTime nextRouteProbe;
        private DateTime routeProbeExpires;
        private bool routeProbeRequested;
        /// <summary>
        /// Networks from an I-Am-Router-To-Network that the BBMD forwarded for an origin not yet
        /// verified, kept until Admit or expiry.
        /// </summary>
        private sealed class RouteObservation { public DateTime Seen; public ushort[] Networks; }
        private readonly Dictionary<string, RouteObservation> pendingRoutes = new Dictionary<string, RouteObservation>();
        /// <summary>
        /// The raw datagram and its sender are kept so that ReplayDiscovery can feed them back
        /// through Site unchanged. Network is the source network at the time the reply was held.
        /// </summary>
        private sealed class DiscoveryReply { public DateTime Seen; public IPEndPoint Sender, Origin; public byte[] Packet; public ushort? Network; }
        private readonly Dictionary<string, DiscoveryReply> pendingDiscovery = new Dictionary<string, DiscoveryReply>();
        public readonly List<string> Warnings = new List<string>();
        /// <summary>
        /// Both delegates default to no-ops, so callers need not assign them. ClientPortAdmitted
        /// fires before the new port is added.
        /// </summary>
        public Action<string> Log = delegate { };
        public Action<int> ClientPortAdmitted = delegate { };
        /// <summary>
        /// Activate sets this and Withdraw clears it. While it is false, no application traffic is
        /// forwarded, no probe is sent and nothing is replayed.
        /// </summary>
        public bool Ready;
        public ushort? SiteNetwork { get; private set; }
        /// <summary>Adapter-private network assigned because no peer reported a trustworthy link number.</summary>
        public bool TemporarySiteNetwork { get; private set; }
        /// <summary>
        /// Site drops datagrams whose origin equals this endpoint. ConfigureDirectLan sets it to
        /// Bbmd.
        /// </summary>
        public IPEndPoint SelfSiteEndpoint;
        /// <summary>
        /// These have no default and must be assigned before Admit, Activate, Local or Site sends
        /// anything.
        /// </summary>
        public Action<IPEndPoint, byte[]> ToSite;
        public Action<IPEndPoint, byte[]> ToLocal;
        public int PendingDiscoveryCount { get { return pendingDiscovery.Count; } }
        public string[] NetworkReports { get { return reported.Select(x => x.Key + " reports " + x.Value).ToArray(); } }
        public string[] VerifiedPeers { get { return verified.ToArray(); } }
        public BacnetNetworkConflict[] NetworkConflicts
        {
            get
            {
                return conflicting.OrderBy(key => key, StringComparer.Ordinal).Select(key =>
                {
                    string[] p = key.Split(':');
                    return new BacnetNetworkConflict { IpAddress = p[0], Port = int.Parse(p[1]), ExpectedNetwork = SiteNetwork.GetValueOrDefault(), ReportedNetwork = reported[key], DeviceInstances = identities.ContainsKey(key) ? identities[key].OrderBy(n => n).ToArray() : new int[0] };
                }).ToArray();
            }
        }
        public bool DirectLan { get; private set; }
        public bool LocalIdentityConfirmed { get; private set; }

        /// <summary>
        /// A value of zero leaves SiteNetwork null for ResolveDirectLanNetwork. Any other value is
        /// validated and installed as the attached link, with a null route. Existing reports are
        /// not reconciled here.
        /// </summary>
        public void ConfigureDirectLan(ushort siteNetwork)
        {
            DirectLan = true;
            SelfSiteEndpoint = Bbmd;
            if (siteNetwork == 0) return; // Auto mode: discover from verified peer traffic.
            CheckNetwork(siteNetwork);
            SiteNetwork = siteNetwork;
            Routes[siteNetwork] = null;
        }

        public void ResolveDirectLanNetwork()
        {
            if (!DirectLan || SiteNetwork.HasValue) return;
            // Reports count only from verified peers, so unverified reports are ignored even when
            // they are the only ones.
            var evidence = reported.Where(pair => verified.Contains(pair.Key)).ToArray();
            ushort[] values = evidence.Select(pair => pair.Value).Distinct().ToArray();
            if (values.Length == 0)
            {
                // No trustworthy report. Pick the next unused number after the
                // local network (avoiding local, observed, reported and route
                // numbers). The controller's databases are unchanged either way;
                // this only keeps routed traffic separate from the adapter
                // network in this session.
                var used = new HashSet<ushort>(observedNetworks);
                used.UnionWith(Routes.Keys);
                used.UnionWith(reported.Values);
                foreach (var p in pendingRoutes.Values) used.UnionWith(p.Networks);
                used.Add(LocalNetwork);
                for (int i = 1; i <= 65534; i++)
                {
                    // Walks upward from LocalNetwork and wraps within 1–65534. For LocalNetwork
                    // 100 the first candidate is 101; for 65534 it is (65534 % 65534) + 1 = 1. At
                    // i = 65534 the walk returns to LocalNetwork itself, which is always in used.
                    ushort candidate = (ushort)(((LocalNetwork - 1 + i) % 65534) + 1);
                    if (used.Contains(candidate)) continue;
                    SiteNetwork = candidate;
                    TemporarySiteNetwork = true;
                    Routes[candidate] = null;
                    Log("No verified link-number report received. Using temporary session network " + candidate + "; saved profile and controller properties unchanged.");
                    return;
                }
                // Reached only when every number from 1 to 65534 is in used.
                throw new IOException("No unused temporary BACnet/IP network number is available. Review the site topology and set a network override in Edit.");
            }
            if (values.Length != 1) throw new IOException("Automatic Direct LAN discovery found conflicting link-number reports: " + string.Join(", ", evidence.Select(pair => pair.Key + " reports " + pair.Value)) + ". Choose the intended BACnet/IP link number in this profile after reviewing the topology; no number was assigned.");
            // A single agreed number still has to pass CheckNetwork, and Reconcile then flags
            // verified or unverified reports that differ from it.
            CheckNetwork(values[0]);
            SiteNetwork = values[0];
            Routes[values[0]] = null;
            ReconcileNetworkReports();
            Log("Direct LAN link number discovered from verified peer evidence: " + values[0]);
        }

        public void ResolveBbmdNetwork()
        {
            if (DirectLan || SiteNetwork.HasValue) return;
            // A forwarded report counts only when its origin is verified and its latest recorded
            // report still equals the forwarded value. A later direct report with another number
            // therefore withdraws the evidence.
            var evidence = forwardedLinkReports.Where(pair => verified.Contains(pair.Key) && reported.ContainsKey(pair.Key) && reported[pair.Key] == pair.Value).ToArray();
            ushort[] values = evidence.Select(pair => pair.Value).Distinct().ToArray();
            if (values.Length == 0) throw new IOException("BBMD registration succeeded, but no verified BACnet/IP link-number report was available from the BBMD or its forwarded peers. Check link-number reporting on the site; no number was assigned.");
            if (values.Length != 1) throw new IOException("BBMD registration succeeded, but verified forwarded peers report conflicting BACnet/IP link numbers: " + string.Join(", ", evidence.Select(pair => pair.Key + " reports " + pair.Value)) + ". Review identification of the same IP link; downstream networks may legitimately differ. No number was assigned.");
            ushort network = values[0];
            CheckNetwork(network);
            // A number that already serves as a downstream route cannot also be the attached link.
            if (Routes.ContainsKey(network)) throw new IOException("BBMD registration succeeded, but reported BACnet/IP link number " + network + " is also advertised as a downstream route. Review the site topology; no number was assigned.");
            SiteNetwork = network; Routes[network] = null;
            ReconcileNetworkReports();
            Log("BBMD link number discovered from independently verified forwarded peers: " + network + "; " + string.Join(", ", evidence.Select(pair => pair.Key)));
        }

        /// <summary>
        /// The clock parameter replaces DateTime.UtcNow for all expiry and pacing checks.
        /// </summary>
        public BacnetRouter(ushort local, IPEndPoint client, IPEndPoint bbmd, Func<DateTime> clock = null)
        {
            utcNow = clock ?? (() => DateTime.UtcNow);
            if (local == 0 || local == 65535) throw new ArgumentException("Invalid local BACnet network number.");
            LocalNetwork = local;
            Client = client;
            Bbmd = bbmd;
            clientPorts.Add(client.Port);
            byte[] logical = client.Address.GetAddressBytes();
            logical[3] = (byte)((logical[3] & 0xFC) + 2);
            Peer = new IPEndPoint(new IPAddress(logical), client.Port);
            logical[3]++;
            Broadcast = new IPEndPoint(new IPAddress(logical), client.Port);
            // The BBMD is verified in advance, so Site accepts its traffic before any Admit.
            verified.Add(bbmd.ToString());
        }

        /// <summary>
        /// A B/IP MAC is the four IPv4 address bytes followed by the two-byte port; Endpoint
        /// reverses it and accepts only exactly six bytes.
        /// </summary>
        public static byte[] Mac(IPEndPoint e) { return Wire.Join(e.Address.GetAddressBytes(), Wire.U16(e.Port)); }
        public static IPEndPoint Endpoint(byte[] b)
        {
            if (b == null || b.Length != 6) throw new InvalidDataException("Invalid B/IP MAC address.");
            int p = 0; return new IPEndPoint(new IPAddress(Wire.Take(b, ref p, 4)), Wire.Read16(b, ref p));
        }
        /// <summary>
        /// The comparison uses IPEndPoint.ToString, so address and port must both match.
        /// </summary>
        public bool Permitted(IPEndPoint ep) { return verified.Contains(ep.ToString()); }

        /// <summary>True if the endpoint is verified and its recorded
        /// link-number report equals the given network.</summary>
        private bool ReportedEndpointNetwork(IPEndPoint endpoint, ushort network)
        {
            ushort reportedNetwork;
            return Permitted(endpoint) && reported.TryGetValue(endpoint.ToString(), out reportedNetwork) && reportedNetwork == network;
        }

        /// <summary>
        /// True when the packet's source network and address name the origin itself and the origin
        /// reported that network as its own link. Such a source network is the origin's own link,
        /// not a routed network, and needs no route.
        /// </summary>
        private bool OwnReportedSource(IPEndPoint endpoint, Npdu n)
        {
            return n.SourceNetwork.HasValue && n.SourceAddress != null && n.SourceAddress.SequenceEqual(Mac(endpoint)) && ReportedEndpointNetwork(endpoint, n.SourceNetwork.Value);
        }

        /// <summary>
        /// Matches a BACnet unconfirmed request (PDU type 1) whose service is I-Am (0) and whose
        /// first value is a context object identifier (0xC4) with object type 8, the device type,
        /// built from the top ten bits of p[3..4].
        /// </summary>
        private static bool IsIAm(Npdu n)
        {
            byte[] p = n.Payload;
            return !n.NetworkMessage && p.Length >= 7 && (p[0] & 0xF0) == 0x10 && p[1] == 0 && p[2] == 0xC4 && ((p[3] << 2) | (p[4] >> 6)) == 8;
        }

        /// <summary>Marks a private endpoint on the BBMD's port as verified,
        /// learns any fresh deferred routes it announced and asks it for its
        /// network number and routes.</summary>
        public void Admit(IPEndPoint ep)
        {
            // Only private addresses on the BBMD's port are admitted, and a 129th verified entry
            // throws rather than grows the set.
            if (!SiteConfiguration.IsPrivate(ep.Address) || ep.Port != Bbmd.Port || verified.Count >= 128) throw new InvalidDataException("Invalid verified BACnet peer.");
            verified.Add(ep.ToString()); Log("Peer verified: " + ep + " (agent correlated object-identifier read)");
            // A report received before verification is checked again now, because
            // ValidateTemporaryLink ignores unverified origins.
            ushort reportedNetwork; if (reported.TryGetValue(ep.ToString(), out reportedNetwork)) ValidateTemporaryLink(ep, reportedNetwork);
            RouteObservation deferred;
            if (pendingRoutes.TryGetValue(ep.ToString(), out deferred))
            {
                pendingRoutes.Remove(ep.ToString());
                // Deferred route announcements are only learned while fresh.
                if (utcNow() - deferred.Seen <= TimeSpan.FromSeconds(60)) LearnRoutes(ep, deferred.Networks);
            }
            // Sends What-Is-Network-Number and Who-Is-Router-To-Network by unicast, so the peer's
            // answers arrive now that Site accepts them.
            ToSite(ep, Wire.Frame(10, new byte[] { 1, 0x80, 18 })); ToSite(ep, Wire.Frame(10, new byte[] { 1, 0x80, 0 }));
            ReplayDiscovery();
        }

        /// <summary>
        /// Throws for the reserved numbers 0 and 65535 and for a collision with the adapter's own
        /// network; the caller's update is then abandoned.
        /// </summary>
        private void CheckNetwork(ushort net)
        {
            if (net == 0 || net == 65535) throw new InvalidDataException("Invalid remote BACnet network number.");
            if (net == LocalNetwork) throw new IOException("BACnet network collision: remote network " + net + " equals the installed elneNia adapter network. Routing stopped; choose a different local network in elneNia support before reconnecting. No building or client configuration was changed.");
        }

        /// <summary>
        /// Applies only while the site number is a temporary pick. Any verified peer reporting a
        /// different link number proves that the pick is wrong, and routing stops.
        /// </summary>
        private void ValidateTemporaryLink(IPEndPoint origin, ushort network)
        {
            if (!TemporarySiteNetwork || !Permitted(origin)) return;
            if (network != SiteNetwork) throw new IOException("Temporary BACnet/IP network " + SiteNetwork + " conflicts with " + origin + " reporting link number " + network + ". Routing stopped. Reconnect to discover the reported number, or review the site and set an override in Edit. No controller properties were changed.");
        }

        /// <summary>
        /// Throws when a temporary site number turns up as a remote network, since traffic could no
        /// longer be told apart.
        /// </summary>
        private void ObserveRemoteNetwork(ushort network)
        {
            if (network == 0 || network == 65535) return;
            observedNetworks.Add(network);
            if (TemporarySiteNetwork && network == SiteNetwork) throw new IOException("Temporary BACnet/IP network " + SiteNetwork + " is also reported as a remote routed network. Routing stopped. Reconnect to select another number, or set an override after reviewing the site. No controller properties were changed.");
        }

        /// <summary>
        /// Builds an I-Am-Router-To-Network. For local clients it lists every route key in
        /// ascending order, the site network included; for the site it lists only the adapter
        /// network.
        /// </summary>
        private byte[] Advertisement(bool local)
        {
            return Wire.Join(new byte[] { 1, 0x80, 1 }, local ? Routes.Keys.OrderBy(n => n).SelectMany(n => Wire.U16(n)).ToArray() : Wire.U16(LocalNetwork));
        }

        /// <summary>
        /// Sends an Original-Broadcast to the derived broadcast address, which reaches the first
        /// client port. Every other admitted client port gets an Original-Unicast copy on the
        /// client address.
        /// </summary>
        private void LocalBroadcast(byte[] npdu)
        {
            ToLocal(Broadcast, Wire.Frame(11, npdu));
            foreach (int port in clientPorts.Where(p => p != Client.Port))
                ToLocal(new IPEndPoint(Client.Address, port), Wire.Frame(10, npdu));
        }

        /// <summary>
        /// Announces Network-Number-Is for the adapter network before the route list. Ready is set
        /// before the advertisements and the replay, because ReplayDiscovery does nothing while it
        /// is false.
        /// </summary>
        public void Activate()
        {
            if (!SiteNetwork.HasValue) throw new IOException("The configured BBMD did not identify its B/IP network.");
            LocalBroadcast(Wire.Join(new byte[] { 1, 0x80, 19 }, Wire.U16(LocalNetwork), new byte[] { 1 }));
            Ready = true;
            LocalBroadcast(Advertisement(true));
            // Also announce the adapter network to the site through the BBMD.
            ToSite(Bbmd, Wire.Frame(9, Advertisement(false)));
            ReplayDiscovery();
        }

        public void Withdraw()
        {
            // Broadcasts Router-Busy-To-Network for every route, the site network included, but
            // only if routing had been announced.
            if (Ready) LocalBroadcast(Wire.Join(new byte[] { 1, 0x80, 4 }, Routes.Keys.SelectMany(n => Wire.U16(n)).ToArray()));
            // DirectLan, SelfSiteEndpoint, LocalIdentityConfirmed and routeProbeExpires survive
            // this reset. The BBMD leaves verified as well, so Site then rejects every sender.
            Ready = false; Routes.Clear(); verified.Clear(); conflicting.Clear(); reported.Clear(); forwardedLinkReports.Clear(); identities.Clear(); pendingRoutes.Clear(); pendingDiscovery.Clear(); observedNetworks.Clear(); routeProbeRequested = false; nextRouteProbe = DateTime.MinValue; clientPorts.Clear(); SiteNetwork = null; TemporarySiteNetwork = false; Warnings.Clear();
        }

        private void ObserveIdentity(IPEndPoint origin, Npdu n)
        {
            var p = n.Payload;
            // Only local-link announcements count: an I-Am with no source network from a private
            // origin on the BBMD's port.
            if (!IsIAm(n) || !SiteConfiguration.IsPrivate(origin.Address) || origin.Port != Bbmd.Port || n.SourceNetwork.HasValue) return;
            string key = origin.ToString();
            HashSet<int> devices;
            if (!identities.TryGetValue(key, out devices))
            {
                if (identities.Count >= 256) return;
                identities[key] = devices = new HashSet<int>();
            }
            // The instance is the low 22 bits of the identifier. For p[3..6] = 02 00 30 39, the
            // type is (2 << 2) | 0 = 8 and the instance is (0 << 16) | (0x30 << 8) | 0x39 = 12345.
            if (devices.Count < 8) devices.Add(((p[4] & 0x3F) << 16) | (p[5] << 8) | p[6]);
        }

        /// <summary>
        /// Compares every report with SiteNetwork, adds or removes conflict entries, and logs each
        /// change once because HashSet.Add and Remove report whether anything changed.
        /// </summary>
        private void ReconcileNetworkReports()
        {
            if (!SiteNetwork.HasValue) return;
            foreach (var pair in reported.ToArray())
            {
                if (pair.Value != SiteNetwork.Value)
                {
                    if (conflicting.Add(pair.Key)) Log("BACnet network conflict: " + pair.Key + " reports " + pair.Value + "; site network is " + SiteNetwork + ". Verified device traffic remains available to the engineering tool.");
                }
                else if (conflicting.Remove(pair.Key))
                {
                    Log("BACnet network conflict corrected: " + pair.Key + " now reports site network " + SiteNetwork + ". Refresh device discovery in the engineering tool.");
                    if (verified.Contains(pair.Key))
                    {
                        string[] p = pair.Key.Split(':'); IPEndPoint ep = new IPEndPoint(IPAddress.Parse(p[0]), int.Parse(p[1]));
                        // A verified peer whose conflict has cleared is asked again with
                        // Who-Is-Router-To-Network, so that its routes are refreshed.
                        ToSite(ep, Wire.Frame(10, new byte[] { 1, 0x80, 0 }));
                    }
                }
            }
            // Warnings are rebuilt from scratch with a fixed prefix and capped at 128 entries.
            // Warnings without that prefix stay.
            Warnings.RemoveAll(s => s.StartsWith("BACnet network configuration warning: ", StringComparison.Ordinal));
            foreach (var conflict in NetworkConflicts.Take(128)) Warnings.Add("BACnet network configuration warning: " + conflict.IpAddress + ":" + conflict.Port + " reports " + conflict.ReportedNetwork + "; " + (DirectLan ? "configured site network" : "BBMD network") + " is " + conflict.ExpectedNetwork + ". Verified discovery and traffic remain available; engineering tool handles the differing link identity.");
        }

        private void LearnRoutes(IPEndPoint origin, IEnumerable<ushort> networks)
        {
            if (!Permitted(origin)) return;
            // In Direct LAN mode every announced network is observed first, so a temporary site
            // number among them throws before any route is added.
            if (DirectLan) foreach (ushort remote in networks) ObserveRemoteNetwork(remote);
            bool added = false;
            // The site network is the directly attached link, never a route.
            foreach (ushort n in networks) if (n != SiteNetwork && !Routes.ContainsKey(n) && Routes.Count < 128) { Routes.Add(n, origin); added = true; Log("Route learned: " + n + " via verified " + origin); }
            // New routes are re-advertised to local clients, and held replies are retried, since
            // they may now pass the route check.
            if (added && Ready) { LocalBroadcast(Advertisement(true)); ReplayDiscovery(); }
        }

        private void RequestRoutes()
        {
            if (!Ready) return;
            // Each request opens a fresh 60-second window; SendRouteProbe applies the 5-second
            // pacing.
            routeProbeRequested = true; routeProbeExpires = utcNow().AddSeconds(60);
            SendRouteProbe();
        }

        /// <summary>Replays held discovery replies and keeps requesting
        /// rate-limited route probes while any remain pending.</summary>
        public void PollDiscovery()
        {
            // The flag is raised again without extending the window. Pending replies therefore
            // keep probing only until 60 seconds after the last RequestRoutes call.
            ReplayDiscovery();
            if (pendingDiscovery.Count > 0) routeProbeRequested = true;
            SendRouteProbe();
        }

        private void SendRouteProbe()
        {
            // With a request at t=0, a probe goes out and the next one is allowed at t=5. A second
            // request at t=2 waits until a call at or after t=5 sends it.
            if (!Ready || !routeProbeRequested || utcNow() < nextRouteProbe) return;
            routeProbeRequested = false;
            // An expired request is dropped without probing.
            if (utcNow() > routeProbeExpires) return;
            nextRouteProbe = utcNow().AddSeconds(5);
            // Ask the site's routers which networks they reach.
            ToSite(Bbmd, Wire.Frame(9, new byte[] { 1, 0x80, 0 }));
            Log("Client discovery requested remote router advertisements.");
        }

        // Holds an I-Am whose origin is not yet verified or routed for up to a
        // minute and requests routes, so it can be replayed once the origin
        // is verified and its source network is routed through it.
        private bool HoldDiscovery(IPEndPoint sender, IPEndPoint origin, byte[] packet, Npdu n)
        {
            // Only I-Am datagrams up to 512 bytes from private origins on the BBMD's port are
            // held, and only while Ready.
            if (!Ready || packet.Length > 512 || !SiteConfiguration.IsPrivate(origin.Address) || origin.Port != Bbmd.Port || !IsIAm(n)) return false;
            // packet[1] is the BVLC function byte of the raw datagram; 0x04 there means
            // Forwarded-NPDU.
            bool forwardedLocal = !n.DestinationNetwork.HasValue && !n.SourceNetwork.HasValue && packet[1] == 0x04 && sender.Equals(Bbmd);
            // Otherwise only a routed announcement addressed to all networks or
            // to the adapter network is held.
            if (!forwardedLocal && (!n.DestinationNetwork.HasValue || n.HopCount <= 1 || (n.DestinationNetwork.Value != 65535 && n.DestinationNetwork.Value != LocalNetwork))) return false;
            // A directed announcement to the adapter network must name an admitted client port.
            if (!forwardedLocal && n.DestinationNetwork.Value != 65535 && n.DestinationAddress.Length != 0 && !KnownClient(n.DestinationAddress)) return false;
            // Stale entries are purged first, so they stop counting against the 256-entry cap.
            foreach (string key in pendingDiscovery.Where(x => utcNow() - x.Value.Seen > TimeSpan.FromSeconds(60)).Select(x => x.Key).ToArray()) pendingDiscovery.Remove(key);
            // The key includes the first seven payload bytes, which carry the
            // device identifier.
            string dedupe = origin + "|" + n.SourceNetwork + "|" + Wire.Hex(n.SourceAddress) + "|" + n.DestinationNetwork + "|" + Wire.Hex(n.DestinationAddress) + "|" + Wire.Hex(n.Payload.Take(7).ToArray());
            // A duplicate counts as held, but its original Seen time is kept, so repeats do not
            // extend the minute.
            if (pendingDiscovery.ContainsKey(dedupe)) return true;
            // Once the cache is full, further replies are not held.
            if (pendingDiscovery.Count >= 256) return false;
            // The datagram is copied, so later changes to the caller's buffer cannot alter the
            // held reply.
            pendingDiscovery.Add(dedupe, new DiscoveryReply { Seen = utcNow(), Sender = sender, Origin = origin, Packet = (byte[])packet.Clone(), Network = n.SourceNetwork });
            RequestRoutes(); return true;
        }

        private void ReplayDiscovery()
        {
            if (!Ready) return;
            // Iterates over a snapshot, because Site can reach LearnRoutes and this method again
            // and change the dictionary during the loop.
            foreach (var entry in pendingDiscovery.ToArray())
            {
                var r = entry.Value;
                if (utcNow() - r.Seen > TimeSpan.FromSeconds(60)) { pendingDiscovery.Remove(entry.Key); continue; }
                if (!Permitted(r.Origin)) continue;
                // A routed reply waits until its source network is routed via
                // its origin, unless the origin reports that network itself.
                IPEndPoint route;
                if (r.Network.HasValue && r.Network.Value != LocalNetwork && !OwnReportedSource(r.Origin, Npdu.Parse(Bvlc.Parse(r.Packet).Body)) && (!Routes.TryGetValue(r.Network.Value, out route) || route == null || !route.Equals(r.Origin))) continue;
                // The entry is removed before the replay, so a re-entrant replay cannot process it
                // twice.
                pendingDiscovery.Remove(entry.Key);
                Site(r.Sender, r.Packet);
            }
        }

        public static bool PermittedTraffic(Npdu n)
        {
            // Only Who-Is-Router-To-Network, I-Am-Router-To-Network, What-Is-Network-Number and
            // Network-Number-Is pass.
            if (n.NetworkMessage) return new byte[] { 0, 1, 18, 19 }.Contains(n.Payload[0]);
            byte[] p = n.Payload;
            // Minimum lengths follow the BACnet PDU types: 0 confirmed request (6 bytes when the
            // segmented bit 0x08 is set), 1 unconfirmed request, 2 simple ack, 3 complex ack (5
            // when segmented), 4 segment ack, 5 error, 6 reject, 7 abort. Types 8–15 are refused.
            switch (p[0] >> 4)
            {
                // Minimum APDU length for each accepted PDU type.
                case 0: return p.Length >= ((p[0] & 8) != 0 ? 6 : 4);
                case 1: return p.Length >= 2;
                case 2: case 5: case 6: case 7: return p.Length >= 3;
                case 3: return p.Length >= ((p[0] & 8) != 0 ? 5 : 3);
                case 4: return p.Length >= 4;
            }
            return false;
        }

        public void Local(byte[] datagram) { Local(Client, datagram); }

        public void Local(IPEndPoint source, byte[] datagram)
        {
            // Local traffic must come from the client address, on any nonzero port.
            if (!source.Address.Equals(Client.Address) || source.Port == 0) return;
            Bvlc frame = Bvlc.Parse(datagram);
            if (frame.Function != 10 && frame.Function != 11) return;
            Npdu n = Npdu.Parse(frame.Body);
            // Local clients sit on the adapter network, so a datagram that already carries a
            // source network is dropped.
            if (n.SourceNetwork.HasValue || !PermittedTraffic(n)) return;
            if (!clientPorts.Contains(source.Port))
            {
                if (clientPorts.Count >= 16) throw new IOException("Too many local BACnet client endpoints; disconnect and reconnect the building.");
                ClientPortAdmitted(source.Port);
                clientPorts.Add(source.Port);
                Log("Local BACnet endpoint admitted: " + source);
            }
            if (n.NetworkMessage)
            {
                if (n.Payload[0] == 19 && n.Payload.Length == 4)
                {
                    // A local client announcing a different adapter number stops the session
                    // instead of being accepted.
                    if (((n.Payload[1] << 8) | n.Payload[2]) != LocalNetwork) throw new IOException("A local BACnet client advertised a different network number from elneNia. Use the elneNia adapter network " + LocalNetwork + " or the client's automatic network setting; no client configuration was changed.");
                    LocalIdentityConfirmed = true;
                    Log("Local BACnet client agrees with adapter network: " + LocalNetwork);
                }
                if (n.Payload[0] == 0 && Ready && (n.Payload.Length == 1 || n.Payload.Length == 3))
                {
                    // A bare Who-Is-Router, or one asking for a routed network, is answered
                    // directly with the full route list, and a site probe is also requested.
                    if (n.Payload.Length == 1 || Routes.ContainsKey((ushort)((n.Payload[1] << 8) | n.Payload[2]))) ToLocal(source, Wire.Frame(10, Advertisement(true)));
                    RequestRoutes();
                }
                // What-Is-Network-Number is answered with the adapter network.
                if (n.Payload[0] == 18) ToLocal(source, Wire.Frame(10, Wire.Join(new byte[] { 1, 0x80, 19 }, Wire.U16(LocalNetwork), new byte[] { 1 })));
                return;
            }
            // Matches an unconfirmed request whose service is 8, which is Who-Is.
            bool whoIs = n.Payload.Length >= 2 && n.Payload[0] == 0x10 && n.Payload[1] == 8;
            // Local Who-Is and unconfirmed broadcasts without a remote target
            // are widened to a global broadcast.
            if (Ready && whoIs)
            {
                RequestRoutes();
                if (!n.DestinationNetwork.HasValue || (n.DestinationNetwork.Value == LocalNetwork && n.DestinationAddress.Length == 0))
                {
                    n.DestinationNetwork = 65535; n.DestinationAddress = new byte[0]; n.HopCount = 255;
                }
            }
            // This widening applies to every unconfirmed request sent as a local broadcast, not
            // only to Who-Is.
            if (Ready && frame.Function == 11 && (n.Payload[0] >> 4) == 1)
            {
                if (!n.DestinationNetwork.HasValue || (n.DestinationNetwork.Value == LocalNetwork && n.DestinationAddress.Length == 0))
                {
                    n.DestinationNetwork = 65535; n.DestinationAddress = new byte[0]; n.HopCount = 255;
                }
            }
            if (!Ready || !PermittedTraffic(n) || !n.DestinationNetwork.HasValue || n.HopCount <= 1) return;
            ushort network = n.DestinationNetwork.Value;
            // A global Who-Is may target a network with no known route; it then goes to the BBMD
            // with its destination kept.
            bool globalWhoIs = whoIs && n.DestinationAddress.Length == 0;
            IPEndPoint target = n.DestinationAddress.Length == 6 ? Endpoint(n.DestinationAddress) : null;
            // A directed target whose own reported link equals the destination network can be
            // reached on the link even without a route.
            bool reportedTarget = target != null && ReportedEndpointNetwork(target, network);
            if (network == 0 || network == LocalNetwork || (network != 65535 && !Routes.ContainsKey(network) && !globalWhoIs && !reportedTarget)) return;
            // The source fields are set so that replies return to this exact client port. A client
            // on port 47809 becomes source address client-IP:47809 on LocalNetwork.
            n.SourceNetwork = LocalNetwork;
            n.SourceAddress = Mac(source);
            n.HopCount--;
            if (network == 65535) { ToSite(Bbmd, Wire.Frame(9, n.Encode())); return; }
            // The site network, or a target that reports this network as its own link, is
            // delivered on the link itself, without network addressing.
            if (network == SiteNetwork || reportedTarget)
            {
                if (n.DestinationAddress.Length == 0)
                {
                    n.DestinationNetwork = null; n.DestinationAddress = null;
                    ToSite(Bbmd, Wire.Frame(9, n.Encode()));
                    return;
                }
                IPEndPoint peer = Endpoint(n.DestinationAddress);
                // Even on the attached link, unicast goes only to verified peers.
                if (!Permitted(peer)) { Log("Destination rejected: unverified BACnet peer " + peer); return; }
                n.DestinationNetwork = null; n.DestinationAddress = null;
                ToSite(peer, Wire.Frame(10, n.Encode()));
                return;
            }
            // A remote broadcast to a routed network is distributed by the BBMD with its
            // destination network kept.
            if (n.DestinationAddress.Length == 0) { ToSite(Bbmd, Wire.Frame(9, n.Encode())); return; }
            // Routed unicast goes to the learned next hop, only if that hop is still verified.
            if (Permitted(Routes[network])) ToSite(Routes[network], Wire.Frame(10, n.Encode()));
        }

        public void Site(IPEndPoint sender, byte[] datagram)
        {
            // The sender must be verified; the BBMD is, from construction.
            if (!verified.Contains(sender.ToString())) return;
            Bvlc frame = Bvlc.Parse(datagram);
            if (frame.Function != 4 && frame.Function != 10 && frame.Function != 11) return;
            // Forwarded-NPDU is trusted only from the BBMD, and its original source becomes the
            // origin used for all later checks.
            if (frame.Function == 4 && !sender.Equals(Bbmd)) return;
            IPEndPoint origin = frame.OriginalSource ?? sender;
            Npdu n = Npdu.Parse(frame.Body);
            // Copies of the adapter's own transmissions returned by the site are discarded.
            if (SelfSiteEndpoint != null && origin.Equals(SelfSiteEndpoint)) return;
            // In Direct LAN mode, routed source networks from verified origins are recorded unless
            // the origin is naming its own link.
            if (DirectLan && Permitted(origin) && n.SourceNetwork.HasValue && !OwnReportedSource(origin, n)) ObserveRemoteNetwork(n.SourceNetwork.Value);
            ObserveIdentity(origin, n);
            if (n.NetworkMessage)
            {
                if (n.Payload[0] == 19 && n.Payload.Length == 4)
                {
                    int offset = 1;
                    ushort network = Wire.Read16(n.Payload, ref offset);
                    CheckNetwork(network);
                    // A routed Network-Number-Is describes a remote link, so it is observed but
                    // never stored as this origin's link identity.
                    if (n.SourceNetwork.HasValue)
                    {
                        CheckNetwork(n.SourceNetwork.Value);
                        if (DirectLan && Permitted(origin)) ObserveRemoteNetwork(network);
                        Log("Routed Network-Number-Is observed; not used as the B/IP link identity: " + network);
                        return;
                    }
                    // Existing origins may update their report, but new origins are ignored once
                    // 256 are recorded.
                    if (!reported.ContainsKey(origin.ToString()) && reported.Count >= 256) return;
                    reported[origin.ToString()] = network;
                    Log("BACnet/IP link-number report: " + origin + " reports " + network + (frame.Function != 4 ? " (direct)" : " (forwarded by " + sender + ")") + "; peer " + (Permitted(origin) ? "verified" : "not yet verified"));
                    if (!DirectLan && frame.Function == 4 && sender.Equals(Bbmd)) forwardedLinkReports[origin.ToString()] = network;
                    ValidateTemporaryLink(origin, network);
                    // Only the BBMD's own report sets the site network, and a later different
                    // report from it stops the session.
                    if (origin.Equals(Bbmd))
                    {
                        if (SiteNetwork.HasValue && SiteNetwork != network) throw new IOException("BBMD changed its BACnet network number during the session.");
                        SiteNetwork = network; Routes[network] = null;
                    }
                    ReconcileNetworkReports();
                }
                // An odd length means the type byte plus whole two-byte network numbers. Each
                // number is validated and duplicates are dropped, up to 128.
                if (n.Payload[0] == 1 && n.Payload.Length % 2 == 1)
                {
                    var networks = new List<ushort>();
                    int offset = 1;
                    while (offset < n.Payload.Length)
                    {
                        ushort network = Wire.Read16(n.Payload, ref offset);
                        CheckNetwork(network);
                        if (networks.Count < 128 && !networks.Contains(network)) networks.Add(network);
                    }
                    if (Permitted(origin)) LearnRoutes(origin, networks);
                    else if (frame.Function == 4 && sender.Equals(Bbmd) && SiteConfiguration.IsPrivate(origin.Address) && origin.Port == Bbmd.Port)
                    {
                        foreach (string key in pendingRoutes.Where(x => utcNow() - x.Value.Seen > TimeSpan.FromSeconds(60)).Select(x => x.Key).ToArray()) pendingRoutes.Remove(key);
                        if (pendingRoutes.ContainsKey(origin.ToString()) || pendingRoutes.Count < 128) pendingRoutes[origin.ToString()] = new RouteObservation { Seen = utcNow(), Networks = networks.ToArray() };
                    }
                }
                // A verified peer asking for all routers, or for the adapter network, is told only
                // the adapter network.
                if (Ready && n.Payload[0] == 0 && Permitted(origin) && (n.Payload.Length == 1 || (n.Payload.Length == 3 && ((n.Payload[1] << 8) | n.Payload[2]) == LocalNetwork)))
                    ToSite(origin, Wire.Frame(10, Advertisement(false)));
                return;
            }
            if (!Ready) return;
            if (!Permitted(origin))
            {
                // Application traffic from unverified origins is dropped, except forwarded I-Am
                // replies, which may be held.
                if (frame.Function == 4 && sender.Equals(Bbmd)) HoldDiscovery(sender, origin, datagram, n);
                return;
            }
            // Local-link traffic gets a destination so that it passes the checks below: broadcasts
            // are addressed globally, and unicasts are addressed to the first client port on the
            // adapter network.
            if (!n.DestinationNetwork.HasValue && ((DirectLan && (frame.Function == 10 || frame.Function == 11)) || (frame.Function == 4 && IsIAm(n))))
            {
                bool broadcast = frame.Function == 11 || frame.Function == 4;
                n.DestinationNetwork = broadcast ? (ushort)65535 : LocalNetwork;
                n.DestinationAddress = broadcast ? new byte[0] : Mac(Client);
                n.HopCount = 255;
            }
            // A source on the adapter network that belongs to a known client is the adapter's own
            // traffic looping back and is dropped. Any other such source means a true collision.
            if (n.SourceNetwork == LocalNetwork)
            {
                if (!KnownClient(n.SourceAddress)) throw new IOException("Remote BACnet source network collides with the local network.");
                return;
            }
            // A routed source is accepted only when its network is routed through this origin;
            // otherwise the datagram is held for a later replay.
            if (n.SourceNetwork.HasValue && !OwnReportedSource(origin, n))
            {
                IPEndPoint route;
                if (!Routes.TryGetValue(n.SourceNetwork.Value, out route) || route == null || !route.Equals(origin))
                {
                    HoldDiscovery(sender, origin, datagram, n);
                    return;
                }
            }
            // Only traffic for all networks or for the adapter network, with hops remaining,
            // reaches local clients.
            if (!n.DestinationNetwork.HasValue || n.HopCount <= 1 || (n.DestinationNetwork.Value != 65535 && n.DestinationNetwork.Value != LocalNetwork)) return;
            bool toAll = n.DestinationNetwork.Value == 65535 || n.DestinationAddress.Length == 0;
            if (!toAll && !KnownClient(n.DestinationAddress)) return;
            IPEndPoint target = toAll ? Broadcast : Endpoint(n.DestinationAddress);
            if (!n.SourceNetwork.HasValue)
            {
                ushort linkNetwork;
                // The origin's reported link number is preferred over SiteNetwork. An origin that
                // reported 5 yields source network 5 with its six-byte MAC, even when the site
                // network differs.
                n.SourceNetwork = reported.TryGetValue(origin.ToString(), out linkNetwork) ? linkNetwork : SiteNetwork;
                n.SourceAddress = Mac(origin);
            }
            n.HopCount--;
            // The adapter-network destination is removed because delivery happens on the local
            // link itself; a global destination is kept.
            if (n.DestinationNetwork.Value == LocalNetwork) { n.DestinationNetwork = null; n.DestinationAddress = null; }
            if (toAll) { LocalBroadcast(n.Encode()); return; }
            ToLocal(target, Wire.Frame(10, n.Encode()));
        }

        /// <summary>
        /// True only for a six-byte MAC on the client address whose port has been admitted.
        /// </summary>
        private bool KnownClient(byte[] mac)
        {
            return mac != null && mac.Length == 6 && Endpoint(mac).Address.Equals(Client.Address) && clientPorts.Contains(Endpoint(mac).Port);
        }
    }
}
