/*
 * Defines the local IPC contract between shell and service, whose pipe and service names are fixed
 * here. It holds the constants, the length-prefixed JSON framing, and the Request and Status
 * shapes that travel in it. Each message is a 4-byte length followed by UTF-8 JSON from
 * JavaScriptSerializer, and ReadAsync and WriteAsync both cap the body at MaxMessageBytes.
 * BoundStatus trims a Status until its JSON fits within that cap. SupportHealth turns the local
 * install and service checks, plus the service's reply, into one Status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ElneNia.Bacnet
{
    public static class Protocol
    {
        /// <summary>
        /// Version is the IPC contract number that Classify checks against each reply;
        /// MeshTransportVersion is a separate number, quoted in the transport mismatch message.
        /// </summary>
        public const int Version = 1;
        public const int MeshTransportVersion = 3;
        public const int LocalClientProtocol = 1;
        public const int ProfileProtocol = 1;
        /// <summary>
        /// A 32 KiB cap on the JSON body only; the 4-byte length prefix is not counted.
        /// </summary>
        public const int MaxMessageBytes = 32 * 1024;
        public const string PipeName = "elneNia.BACnet.v1";
        public const string ServiceName = "ElneNiaBacnet";
        public const string ProductVersion = ReleaseVersion.Product;

        public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken cancel)
        {
            byte[] header = new byte[4];
            await ReadExact(stream, header, cancel).ConfigureAwait(false);
            // The prefix is decoded with BitConverter, so it is in host byte order, the same order
            // WriteAsync produces.
            int byteLength = BitConverter.ToInt32(header, 0);
            // A length under 2 or over 32768 is refused before the body buffer is sized from it.
            if (byteLength < 2 || byteLength > MaxMessageBytes)
                throw new InvalidDataException("Invalid IPC message size");
            byte[] body = new byte[byteLength];
            await ReadExact(stream, body, cancel).ConfigureAwait(false);
            // MaxJsonLength repeats the byte cap, and RecursionLimit 12 limits nesting depth
            // during deserialization.
            var serializer = new JavaScriptSerializer
            {
                MaxJsonLength = MaxMessageBytes,
                RecursionLimit = 12
            };
            // This throwing UTF8Encoding makes invalid UTF-8 raise an exception instead of turning
            // into replacement characters.
            return serializer.Deserialize<T>(new UTF8Encoding(false, true).GetString(body));
        }

        private static async Task ReadExact(Stream stream, byte[] buffer, CancellationToken cancel)
        {
            int offset = 0;
            // A stream read may return fewer bytes than requested, so this loops until the buffer
            // is full; a zero-byte read means the peer closed mid-message and raises
            // EndOfStreamException.
            while (offset < buffer.Length)
            {
                int count = await stream.ReadAsync(buffer, offset, buffer.Length - offset, cancel).ConfigureAwait(false);
                if (count == 0) throw new EndOfStreamException();
                offset += count;
            }
        }

        public static async Task WriteAsync<T>(Stream stream, T value, CancellationToken cancel)
        {
            // The size is checked after UTF-8 encoding, so non-ASCII text counts in bytes, not
            // characters.
            byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
            if (body.Length > MaxMessageBytes)
                throw new InvalidDataException("IPC message too large");
            byte[] header = BitConverter.GetBytes(body.Length);
            // The header goes out before the body, and the flush pushes the whole message out
            // before the method returns.
            await stream.WriteAsync(header, 0, 4, cancel).ConfigureAwait(false);
            await stream.WriteAsync(body, 0, body.Length, cancel).ConfigureAwait(false);
            await stream.FlushAsync(cancel).ConfigureAwait(false);
        }

        // Keep the serialized status within the local IPC message limit.
        // Preserve support state and shed only nonessential evidence; fail
        // if the remaining core still does not fit.
        public static Status BoundStatus(Status value)
        {
            var serializer = new JavaScriptSerializer();
            // The status is re-serialized after every trimming step, so lists shrink only as far
            // as needed. Lists are shed in the order below, and the next one is touched only once
            // the previous one is empty or null. When all are empty and the JSON still exceeds the
            // cap, this throws. The object passed in is modified and returned.
            while (Encoding.UTF8.GetByteCount(serializer.Serialize(value)) > Protocol.MaxMessageBytes)
            {
                // Diagnostics and reliability events keep their later half: from 5 entries, the
                // range starts at 2 and keeps 3, and a single entry is dropped entirely. The other
                // lists keep their first half, so a one-entry list also becomes empty.
                if (value.Diagnostics != null && value.Diagnostics.Length > 0)
                    value.Diagnostics = new List<string>(value.Diagnostics).GetRange(Math.Max(1, value.Diagnostics.Length / 2), value.Diagnostics.Length - Math.Max(1, value.Diagnostics.Length / 2)).ToArray();
                else if (value.NetworkReports != null && value.NetworkReports.Length > 0)
                    value.NetworkReports = new List<string>(value.NetworkReports).GetRange(0, value.NetworkReports.Length / 2).ToArray();
                else if (value.VerifiedPeers != null && value.VerifiedPeers.Length > 0)
                    value.VerifiedPeers = new List<string>(value.VerifiedPeers).GetRange(0, value.VerifiedPeers.Length / 2).ToArray();
                else if (value.Warnings != null && value.Warnings.Length > 0)
                    value.Warnings = new List<string>(value.Warnings).GetRange(0, value.Warnings.Length / 2).ToArray();
                else if (value.NetworkConflicts != null && value.NetworkConflicts.Length > 0)
                    value.NetworkConflicts = new List<BacnetNetworkConflict>(value.NetworkConflicts).GetRange(0, value.NetworkConflicts.Length / 2).ToArray();
                else if (value.Reliability != null && value.Reliability.Events != null && value.Reliability.Events.Length > 0)
                    value.Reliability.Events = new List<ReliabilityEvent>(value.Reliability.Events).GetRange(Math.Max(1, value.Reliability.Events.Length / 2), value.Reliability.Events.Length - Math.Max(1, value.Reliability.Events.Length / 2)).ToArray();
                else throw new InvalidDataException("BACnet status identity exceeds IPC bounds.");
            }
            return value;
        }
    }

    /// <summary>
    /// JavaScriptSerializer maps these property names directly to JSON keys, so renaming one
    /// changes the message format.
    /// </summary>
    public sealed class Request
    {
        public int ProtocolVersion { get; set; }
        public string Command { get; set; }
        public int SessionProtocol { get; set; }
        public SiteConfiguration Site { get; set; }
        public string Ticket { get; set; }
        public string Lease { get; set; }
        public string TraceId { get; set; }
    }

    /// <summary>
    /// This shape is shared by service replies and SupportHealth failures, and its serialized size
    /// is what BoundStatus limits.
    /// </summary>
    public sealed class Status
    {
        public int ProtocolVersion { get; set; }
        public string ServiceVersion { get; set; }
        public SupportState State { get; set; }
        public string Code { get; set; }
        public string Detail { get; set; }
        public string AdapterName { get; set; }
        public string AdapterGuid { get; set; }
        public string AdapterIp { get; set; }
        public bool SiteTransportAvailable { get; set; }
        public string ActiveSiteId { get; set; }
        public int SessionProtocol { get; set; }
        public string SessionState { get; set; }
        public int LocalClientProtocol { get; set; }
        public int ProfileProtocol { get; set; }
        public string SessionCode { get; set; }
        public string SessionDetail { get; set; }
        public string Lease { get; set; }
        public int? LocalNetwork { get; set; }
        public int? SiteNetwork { get; set; }
        public bool TemporarySiteNetwork { get; set; }
        public int[] Routes { get; set; }
        public string[] Diagnostics { get; set; }
        public string[] Warnings { get; set; }
        public string[] NetworkReports { get; set; }
        public string[] VerifiedPeers { get; set; }
        public BacnetNetworkConflict[] NetworkConflicts { get; set; }
        /// <summary>
        /// This count is held apart from the array, so it keeps its value when BoundStatus halves
        /// NetworkConflicts.
        /// </summary>
        public int NetworkConflictCount { get; set; }
        /// <summary>
        /// In ConnectionNotice this value only decides whether a countdown line appears; the
        /// seconds shown come from that method's waitSeconds argument.
        /// </summary>
        public int ReconnectWaitSeconds { get; set; }
        public string OriginalFailureCode { get; set; }
        public string OriginalFailureDetail { get; set; }
        public string OriginalFailureSiteId { get; set; }
        public ReliabilitySnapshot Reliability { get; set; }
    }

    public sealed class BacnetNetworkConflict
    {
        public string IpAddress { get; set; }
        public int Port { get; set; }
        public int ExpectedNetwork { get; set; }
        public int ReportedNetwork { get; set; }
        public int[] DeviceInstances { get; set; }
    }

    public sealed class ReliabilityEvent
    {
        public string Utc { get; set; }
        public string Stage { get; set; }
        public double ElapsedMs { get; set; }
        public string Values { get; set; }
    }

    public sealed class ReliabilitySnapshot
    {
        public string TraceId { get; set; }
        public ReliabilityEvent[] Events { get; set; }
        public Dictionary<string, double> Metrics { get; set; }
    }

    public static class SupportHealth
    {
        /// <summary>
        /// Builds a status with just state, code and detail, stamped with the current IPC and
        /// product versions.
        /// </summary>
        public static Status Failure(SupportState state, string code, string detail)
        {
            return new Status { ProtocolVersion = Protocol.Version, ServiceVersion = Protocol.ProductVersion,
                State = state, Code = code, Detail = detail };
        }

        /// <summary>
        /// The checks run in a fixed order, and the first failure decides the result: a stopped
        /// service with a missing binary reports ServiceBinaryMissing. Only when every check passes
        /// is the service's own reply returned, unchanged.
        /// </summary>
        public static Status Classify(bool registered, bool binary, bool dependency, bool running, Status reply)
        {
            if (!registered) return Failure(SupportState.NotInstalled, "NotInstalled", "BACnet support is not installed.");
            if (!binary) return Failure(SupportState.NeedsRepair, "ServiceBinaryMissing", "BACnet service executable is missing.");
            if (!dependency) return Failure(SupportState.NeedsRepair, "WintunMissing", "Wintun dependency is missing.");
            if (!running) return Failure(SupportState.ServiceStopped, "ServiceStopped", "BACnet service is stopped.");
            if (reply == null) return Failure(SupportState.NeedsRepair, "IpcUnavailable", "BACnet service is not responding.");
            // A reply that uses another IPC version is replaced by a NeedsUpgrade failure instead
            // of being passed through.
            if (reply.ProtocolVersion != Protocol.Version)
                return Failure(SupportState.NeedsUpgrade, "ProtocolMismatch", "BACnet support requires a compatible update.");
            return reply;
        }
    }
}
