/*
 * Reads and writes big-endian network bytes for BACnet over IPv4 UDP. TryUdp checks a raw IPv4
 * packet and takes out its addresses, ports and UDP payload. IpUdp does the reverse and wraps a
 * body in a new IPv4/UDP header. Frame puts the four-byte BVLC header (0x81, function, length)
 * before a body, and DescribeApdu turns an APDU's type, service and invoke ID into a log string.
 */
using System;
using System.IO;
using System.Net;

namespace ElneNia.Bacnet.Core
{
    public static class Wire
    {
        /// <summary>
        /// Big-endian, so bytes 0x12, 0x34 read as 0x1234, and the cursor moves on by two.
        /// </summary>
        public static ushort Read16(byte[] b, ref int p) { byte[] a = Take(b, ref p, 2); return (ushort)((a[0] << 8) | a[1]); }
        public static byte[] Take(byte[] b, ref int p, int count)
        {
            // Comparing p with b.Length - count keeps p + count from overflowing; a failed check
            // leaves p as it was.
            if (count < 0 || p < 0 || p > b.Length - count) throw new InvalidDataException("Truncated packet");
            byte[] a = new byte[count]; Buffer.BlockCopy(b, p, a, 0, count); p += count; return a;
        }
        public static byte[] Join(params byte[][] parts) { using (MemoryStream m = new MemoryStream()) { foreach (byte[] p in parts) m.Write(p, 0, p.Length); return m.ToArray(); } }
        public static byte[] U16(int v) { return new[] { (byte)(v >> 8), (byte)v }; }
        public static string Hex(byte[] b) { return b == null ? "-" : BitConverter.ToString(b); }
        /// <summary>
        /// The BVLC length counts its own four header bytes, so the 0xFFDF (65503) body limit gives
        /// a 65507-byte frame, the largest IPv4 UDP payload.
        /// </summary>
        public static byte[] Frame(byte function, byte[] body) { if (body.Length > 0xFFDF) throw new InvalidDataException("Oversize UDP BVLC"); return Join(new byte[] { 0x81, function }, U16(body.Length + 4), body); }
        public static string DescribeApdu(byte[] a)
        {
            if (a.Length == 0) return "APDU=empty";
            int type = a[0] >> 4;
            if (type == 1 && a.Length >= 2) return "unconfirmed-service=" + a[1];
            if (type == 0)
            {
                // A set segmented flag (0x08) adds sequence-number and window-size bytes, which
                // moves the service choice from index 3 to 5.
                int service = (a[0] & 0x08) != 0 ? 5 : 3;
                if (a.Length <= service) return "truncated confirmed APDU";
                return "confirmed-service=" + a[service] + " invoke=" + a[2];
            }
            if ((type == 2 || type == 3 || type == 5) && a.Length >= 3)
            {
                // For types 2, 3 and 5 the invoke ID is at index 1, and a segmented complex ack
                // (type 3) moves the service from index 2 to 4.
                int service = type == 3 && (a[0] & 0x08) != 0 ? 4 : 2;
                return "APDU-type=" + type + " invoke=" + a[1] + (a.Length > service ? " service=" + a[service] : " truncated");
            }
            return "APDU-type=" + type;
        }

        public static bool TryUdp(byte[] packet, out IPEndPoint source, out IPEndPoint destination, out byte[] payload)
        {
            source = destination = null; payload = null;
            // 28 bytes is the smallest header pair: 20 for IPv4 and 8 for UDP.
            if (packet.Length < 28 || (packet[0] >> 4) != 4 || packet[9] != 17) return false;
            int hl = (packet[0] & 0x0F) * 4, total = (packet[2] << 8) | packet[3];
            int fragment = (packet[6] << 8) | packet[7];
            // The 0x3FFF mask covers the fragment offset and the more-fragments bit, so any
            // fragment is rejected.
            if (hl < 20 || total != packet.Length || hl + 8 > total || (fragment & 0x3FFF) != 0) return false;
            // The p += 2 skips the UDP checksum, which is not checked.
            int p = hl; int sp = Read16(packet, ref p), dp = Read16(packet, ref p), udp = Read16(packet, ref p); p += 2;
            if (udp < 8 || hl + udp != total) return false;
            int ip = 12; source = new IPEndPoint(new IPAddress(Take(packet, ref ip, 4)), sp); destination = new IPEndPoint(new IPAddress(Take(packet, ref ip, 4)), dp);
            payload = Take(packet, ref p, udp - 8); return true;
        }
        public static byte[] IpUdp(IPEndPoint source, IPEndPoint destination, byte[] body)
        {
            if (body.Length > 65507) throw new ArgumentException("Oversize IPv4 UDP");
            byte[] p = new byte[28 + body.Length]; p[0] = 0x45; p[8] = 64; p[9] = 17;
            Buffer.BlockCopy(U16(p.Length), 0, p, 2, 2); Buffer.BlockCopy(source.Address.GetAddressBytes(), 0, p, 12, 4); Buffer.BlockCopy(destination.Address.GetAddressBytes(), 0, p, 16, 4);
            Buffer.BlockCopy(U16(source.Port), 0, p, 20, 2); Buffer.BlockCopy(U16(destination.Port), 0, p, 22, 2); Buffer.BlockCopy(U16(body.Length + 8), 0, p, 24, 2);
            Buffer.BlockCopy(body, 0, p, 28, body.Length);
            // The checksum field at offset 10 is still zero while the header words are summed, and
            // the carries fold back into 16 bits.
            uint s = 0; for (int i = 0; i < 20; i += 2) s += (uint)((p[i] << 8) | p[i + 1]);
            while (s > 0xFFFF) s = (s & 0xFFFF) + (s >> 16);
            Buffer.BlockCopy(U16((int)(~s & 0xFFFF)), 0, p, 10, 2); return p;
        }
    }
}
