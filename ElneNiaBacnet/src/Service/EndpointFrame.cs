/*
 * Frames one operation for one IPv4 endpoint as an eight-byte ASCII tag, an operation byte, the
 * address and port, a 16-bit body length and the body, and parses such frames back with strict
 * checks.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Security.Principal;
using ElneNia.Bacnet.Core;
namespace ElneNia.Bacnet.Service {
public sealed class EndpointFrame {
 public byte Operation; public IPEndPoint Endpoint; public byte[] Body; public DateTime ReceivedUtc;
 public static byte[] Encode(byte op,IPEndPoint ep,byte[] body) { return Wire.Join(new byte[][]{Encoding.ASCII.GetBytes("BMSBAC03"),new[]{op},BacnetRouter.Mac(ep),Wire.U16(body.Length),body}); }
 /// <summary>
 /// The 17-byte minimum is the bare header (8 tag, 1 operation, 4 address, 2 port, 2 length), so
 /// the 8209 maximum allows a body of at most 8192 bytes. The declared length must equal the bytes
 /// left exactly. ReceivedUtc is left unset here.
 /// </summary>
 public static EndpointFrame Decode(byte[] b) { if(b.Length<17 || b.Length>8209 || Encoding.ASCII.GetString(b,0,8)!="BMSBAC03") throw new InvalidDataException("Endpoint transport version/framing mismatch."); int p=9; var ep=new IPEndPoint(new IPAddress(Wire.Take(b,ref p,4)),Wire.Read16(b,ref p)); int n=Wire.Read16(b,ref p); if(n!=b.Length-p)throw new InvalidDataException("Endpoint envelope length mismatch."); if(b[8]!=2 && b[8]!=3 && b[8]!=4 && b[8]!=5 && b[8]!=7) throw new InvalidDataException("Endpoint mode operation rejected."); return new EndpointFrame{Operation=b[8],Endpoint=ep,Body=Wire.Take(b,ref p,n)}; }
}
}
