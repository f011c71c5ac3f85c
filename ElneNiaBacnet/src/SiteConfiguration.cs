/*
 * Holds one BACnet site profile, checks it and normalizes it. Validate fills in a missing
 * connection mode, lowercases the profile id, rewrites the BBMD address in canonical form and
 * moves Direct LAN profiles to schema 2. It throws ArgumentException with a user-facing message at
 * the first rule that fails. SessionIdentity and EndpointDescription are strings derived from the
 * same fields.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace ElneNia.Bacnet
{
    public sealed class SiteConfiguration
    {
        public int SchemaVersion { get; set; }
        public string Server { get; set; }
        public string BuildingId { get; set; }
        public string ProfileId { get; set; }
        public string SharedProfileId { get; set; }
        public int SharedProfileRevision { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Always Server, then "/", then BuildingId, with "/profile/" and ProfileId added only when
        /// a profile id is set.
        /// </summary>
        public string SessionIdentity { get { return Server + "/" + BuildingId + (string.IsNullOrEmpty(ProfileId) ? "" : "/profile/" + ProfileId); } }
        public string MeshNodeId { get; set; }
        public bool Enabled { get; set; }
        public string BbmdIp { get; set; }
        public int BbmdPort { get; set; }
        public string ConnectionMode { get; set; }
        public int SubnetPrefixLength { get; set; }
        public int SiteNetworkNumber { get; set; }
        public bool IsDirectLan { get { return ConnectionMode == "direct"; } }
        public string EndpointDescription { get { return (IsDirectLan ? "Direct LAN " : "BBMD ") + BbmdIp + (IsDirectLan ? "/" + SubnetPrefixLength : "") + ":" + BbmdPort; } }

        /// <summary>
        /// 47808 is the standard BACnet/IP UDP port.
        /// </summary>
        public SiteConfiguration() { SchemaVersion = 1; BbmdPort = 47808; }

        public void Validate()
        {
            if (ConnectionMode == null) ConnectionMode = "bbmd";
            if (ConnectionMode != "bbmd" && ConnectionMode != "direct") throw new ArgumentException("Unsupported BACnet connection mode.");
            if (SchemaVersion != 1 && SchemaVersion != 2) throw new ArgumentException("Unsupported BACnet configuration version.");
            // The schema is checked before the Direct LAN branch raises it to 2, so a direct
            // profile marked schema 1 is accepted and upgraded, while a schema 2 BBMD profile is
            // refused.
            if (SchemaVersion == 2 && !IsDirectLan) throw new ArgumentException("BACnet configuration version 2 requires Direct LAN mode.");
            Guid profileId;
            // A profile id must be 32 hex digits without dashes (the "N" format) and must not be
            // Guid.Empty; it is then lowercased so that equal ids compare equal as strings.
            if (ProfileId != null && (!Guid.TryParseExact(ProfileId, "N", out profileId) || profileId == Guid.Empty))
                throw new ArgumentException("Invalid BACnet profile identity.");
            if (ProfileId != null) ProfileId = ProfileId.ToLowerInvariant();
            Guid sharedIdentity;
            // The shared id and revision must be set together: either both unset (null and 0), or
            // a valid non-empty id with a revision of at least 1.
            if ((SharedProfileId == null) != (SharedProfileRevision == 0) ||
                (SharedProfileId != null && (!Guid.TryParseExact(SharedProfileId, "N", out sharedIdentity) || sharedIdentity == Guid.Empty || SharedProfileRevision < 1)))
                throw new ArgumentException("Invalid shared BACnet profile identity/revision.");
            if (Name != null && (Name.Length > 120 || Array.Exists(Name.ToCharArray(), char.IsControl)))
                throw new ArgumentException("Profile name must be at most 120 characters, without control characters.");
            Uri uri;
            // Server is parsed as the host, optional port and path of an https URI; user info, a
            // query or a fragment makes it invalid.
            if (string.IsNullOrWhiteSpace(Server) || Server.Length > 512 ||
                !Uri.TryCreate("https://" + Server.TrimEnd('/'), UriKind.Absolute, out uri) ||
                !string.IsNullOrEmpty(uri.UserInfo) || uri.Query.Length != 0 || uri.Fragment.Length != 0)
                throw new ArgumentException("Invalid Mesh server identity.");
            if (string.IsNullOrEmpty(BuildingId) || !BuildingId.StartsWith("mesh/", StringComparison.Ordinal) || BuildingId.Length > 256)
                throw new ArgumentException("Select an authorized building/device group.");
            if (string.IsNullOrEmpty(MeshNodeId) || !MeshNodeId.StartsWith("node/", StringComparison.Ordinal) || MeshNodeId.Length > 256)
                throw new ArgumentException("Select the building's Mesh relay node.");
            IPAddress ip;
            // Only private IPv4 addresses as defined by IsPrivate are accepted; in Direct LAN this
            // is the agent's own host address.
            if (!IPAddress.TryParse(BbmdIp, out ip) || ip.AddressFamily != AddressFamily.InterNetwork || !IsPrivate(ip))
                throw new ArgumentException("Enter the building BBMD's private IPv4 address.");
            if (BbmdPort < 1 || BbmdPort > 65535) throw new ArgumentException("UDP port must be 1..65535.");
            // The address is stored in the form IPAddress prints it, so equivalent spellings end
            // up identical.
            BbmdIp = ip.ToString();
            if (IsDirectLan)
            {
                SchemaVersion = 2;
                // A prefix of 8 to 30 keeps the mask shift between 2 and 24 and leaves at least
                // two host addresses; a network number of 0 is accepted alongside 1 to 65534.
                if (SubnetPrefixLength < 8 || SubnetPrefixLength > 30 || SiteNetworkNumber < 0 || SiteNetworkNumber > 65534)
                    throw new ArgumentException("Direct LAN requires an IPv4 prefix from 8 to 30 and site BACnet network number from 1 to 65534, or 0 for automatic discovery with a temporary session fallback.");
                byte[] b = ip.GetAddressBytes();
                uint raw = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
                uint mask = uint.MaxValue << (32 - SubnetPrefixLength);
                uint network = raw & mask, broadcast = network | ~mask;
                Func<uint, IPAddress> address = n => new IPAddress(new[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n });
                if (raw == network || raw == broadcast || !IsPrivate(address(network)) || !IsPrivate(address(broadcast)))
                    throw new ArgumentException("Select the agent's private LAN host address and its actual subnet prefix.");
            }
            else if (SubnetPrefixLength != 0 || SiteNetworkNumber != 0)
                throw new ArgumentException("Subnet and site network settings require Direct LAN mode.");
        }

        /// <summary>
        /// Matches the private blocks 10/8, 172.16/12 and 192.168/16; an address that is not four
        /// bytes long, such as IPv6, counts as not private.
        /// </summary>
        public static bool IsPrivate(IPAddress ip)
        {
            byte[] b = ip.GetAddressBytes();
            if (b.Length != 4) return false;
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
        }
    }
}
