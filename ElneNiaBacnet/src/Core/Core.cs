/*
 * Parses, encodes and describes two BACnet/IP framing layers: the BVLC header carried in UDP, and
 * the NPDU network header inside it. Both Parse methods walk the buffer with a shared offset
 * through Wire helpers. They throw InvalidDataException for any header they do not accept.
 * Bvlc.Describe passes the body of NPDU-carrying functions to Npdu.Parse, so describing such a
 * BVLC message also validates its NPDU.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;

namespace ElneNia.Bacnet.Core
{
    public sealed class Npdu
    {
        public byte Control;
        public ushort? DestinationNetwork;
        public ushort? SourceNetwork;
        public byte[] DestinationAddress;
        public byte[] SourceAddress;
        public byte HopCount;
        public byte[] Payload;
        /// <summary>
        /// Bit 0x80 of the control octet marks a network-layer message, whose first payload octet
        /// is a message type rather than an APDU.
        /// </summary>
        public bool NetworkMessage { get { return (Control & 0x80) != 0; } }

        public static Npdu Parse(byte[] data)
        {
            // Only protocol version 1 is accepted, and a control octet with the reserved bit 0x40
            // or 0x10 set is rejected.
            if (data.Length < 2 || data[0] != 1 || (data[1] & 0x50) != 0)
                throw new InvalidDataException("Unsupported/malformed NPDU header");
            var n = new Npdu { Control = data[1] };
            int o = 2;
            if ((n.Control & 0x20) != 0)
            {
                n.DestinationNetwork = Wire.Read16(data, ref o);
                // The octet after the network number gives the address length, and that many
                // following bytes become the address.
                n.DestinationAddress = Wire.Take(data, ref o, Wire.Take(data, ref o, 1)[0]);
            }
            if ((n.Control & 0x08) != 0)
            {
                n.SourceNetwork = Wire.Read16(data, ref o);
                n.SourceAddress = Wire.Take(data, ref o, Wire.Take(data, ref o, 1)[0]);
                // A source on network 0 or 65535, or with an empty address, is refused.
                if (n.SourceNetwork == 0 || n.SourceNetwork == 65535 || n.SourceAddress.Length == 0)
                    throw new InvalidDataException("Invalid NPDU source address");
            }
            // The hop count octet exists only when a destination network does, and it follows both
            // address blocks.
            if (n.DestinationNetwork.HasValue) n.HopCount = Wire.Take(data, ref o, 1)[0];
            n.Payload = Wire.Take(data, ref o, data.Length - o);
            // Everything after the header is payload, and it must hold at least one octet.
            if (n.Payload.Length == 0) throw new InvalidDataException("Empty NPDU payload");
            return n;
        }

        public byte[] Encode()
        {
            // Bits 0x20 and 0x08 are rebuilt from which network fields have values, so a reused
            // Control cannot disagree with the fields; other bits, such as 0x80, carry over.
            byte control = (byte)(Control & ~0x28);
            if (DestinationNetwork.HasValue) control |= 0x20;
            if (SourceNetwork.HasValue) control |= 0x08;
            var parts = new List<byte[]> { new byte[] { 1, control } };
            if (DestinationNetwork.HasValue)
            {
                parts.Add(Wire.U16(DestinationNetwork.Value));
                // The address length is written as one octet ahead of the address bytes, mirroring
                // Parse.
                parts.Add(new[] { (byte)DestinationAddress.Length });
                parts.Add(DestinationAddress);
            }
            if (SourceNetwork.HasValue)
            {
                parts.Add(Wire.U16(SourceNetwork.Value));
                parts.Add(new[] { (byte)SourceAddress.Length });
                parts.Add(SourceAddress);
            }
            if (DestinationNetwork.HasValue) parts.Add(new[] { HopCount });
            parts.Add(Payload);
            return Wire.Join(parts.ToArray());
        }

        public string Describe()
        {
            // A network message shows only its type octet; any other payload is described by
            // Wire.DescribeApdu.
            return string.Format(
                "DNET={0} DADR={1} SNET={2} SADR={3} hop={4} {5}",
                DestinationNetwork.HasValue ? DestinationNetwork.ToString() : "local",
                Wire.Hex(DestinationAddress),
                SourceNetwork.HasValue ? SourceNetwork.ToString() : "local",
                Wire.Hex(SourceAddress),
                DestinationNetwork.HasValue ? HopCount.ToString() : "-",
                NetworkMessage ? "network-message=" + Payload[0] : Wire.DescribeApdu(Payload));
        }
    }

    public sealed class Bvlc
    {
        public byte Function;
        public IPEndPoint OriginalSource;
        public byte[] Body;

        public static Bvlc Parse(byte[] data)
        {
            int o = 2;
            // The type octet must be 0x81, and the 16-bit length at offset 2 must equal the whole
            // buffer length, so truncated or padded datagrams are rejected.
            if (data.Length < 4 || data[0] != 0x81 || Wire.Read16(data, ref o) != data.Length)
                throw new InvalidDataException("Invalid BVLC type/length");
            var b = new Bvlc { Function = data[1] };
            if (b.Function > 0x0B) throw new InvalidDataException("Unsupported BVLC function");
            // Function 4 (Forwarded-NPDU) carries a 6-octet original source before the NPDU: four
            // address octets, then a 16-bit port.
            if (b.Function == 4)
            {
                var ip = new IPAddress(Wire.Take(data, ref o, 4));
                b.OriginalSource = new IPEndPoint(ip, Wire.Read16(data, ref o));
            }
            b.Body = Wire.Take(data, ref o, data.Length - o);
            // The bodies of Result (0) and Register-Foreign-Device (5) are a single 16-bit value:
            // the result code or the time-to-live.
            if ((b.Function == 0 || b.Function == 5) && b.Body.Length != 2)
                throw new InvalidDataException("Invalid BVLC management length");
            // A foreign-device-table ack is 10 octets per entry, so a 30-octet body passes as
            // three entries and a 25-octet body is rejected.
            if (b.Function == 7 && b.Body.Length % 10 != 0)
                throw new InvalidDataException("Invalid FDT acknowledgement length");
            return b;
        }

        public string Describe()
        {
            var s = "BVLC=0x" + Function.ToString("X2");
            if (OriginalSource != null) s += " original=" + OriginalSource;
            if (Function == 0) { int o = 0; s += " result=0x" + Wire.Read16(Body, ref o).ToString("X4"); }
            if (Function == 5) { int o = 0; s += " ttl=" + Wire.Read16(Body, ref o); }
            // Functions 4, 9, 10 and 11 carry an NPDU, which is parsed here and throws if it is
            // malformed.
            if (Function == 4 || Function == 9 || Function == 10 || Function == 11)
                s += " " + Npdu.Parse(Body).Describe();
            if (Function == 7) s += " fdt-entries=" + (Body.Length / 10);
            return s;
        }
    }
}
