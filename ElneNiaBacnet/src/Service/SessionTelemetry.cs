/*
 * Records per-session reliability telemetry for BACnet traffic that a local client sends or has
 * injected back to it: a bounded event log, additive and maximum counters, and tracking of
 * confirmed-request invokes. Packet classifies each packet and pairs confirmed requests with their
 * acknowledgements to measure latency. Snapshot copies everything together with process and GC
 * figures. One lock guards all shared state, and End writes off pending invokes as abandoned.
 */
using System;
using System.Net;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Diagnostics;
using System.Collections.Generic;
using ElneNia.Bacnet.Core;

namespace ElneNia.Bacnet.Service {
public sealed class SessionTelemetry {
  private readonly object sync = new object();
  private readonly Stopwatch elapsed = Stopwatch.StartNew();
  private readonly Queue<ReliabilityEvent> events = new Queue<ReliabilityEvent>();
  private readonly Dictionary<string, double> metrics = new Dictionary<string, double>();
  private readonly Dictionary<string, double> invokes = new Dictionary<string, double>();
  private readonly Queue<double> latencies = new Queue<double>();
  private string traceId;
  /// <summary>
  /// A trace id must be 32 lowercase hex characters; anything else is replaced by a new Guid in N
  /// format, which has that shape.
  /// </summary>
  public SessionTelemetry(string id) { traceId = ValidId(id) ? id : Guid.NewGuid().ToString("N"); }
  private static bool ValidId(string id) { return id != null && System.Text.RegularExpressions.Regex.IsMatch(id, "^[a-f0-9]{32}$"); }
  /// <summary>
  /// Invalid ids are ignored, so the current trace id stays.
  /// </summary>
  public void Bind(string id) { if (ValidId(id)) lock (sync) traceId = id; }
  /// <summary>
  /// Only the newest 128 events are kept: at 128 entries the oldest is dropped before the new one
  /// is queued.
  /// </summary>
  public void Mark(string stage, string values = null) { lock (sync) { if (events.Count == 128) events.Dequeue(); events.Enqueue(new ReliabilityEvent { Utc = DateTime.UtcNow.ToString("o"), Stage = stage, ElapsedMs = elapsed.Elapsed.TotalMilliseconds, Values = values }); } }
  public void Add(string key, double value = 1) { lock (sync) { double old; metrics.TryGetValue(key, out old); metrics[key] = old + value; } }
  public void Set(string key, double value) { lock (sync) metrics[key] = value; }
  public void Max(string key, double value) { lock (sync) { double old; metrics.TryGetValue(key, out old); metrics[key] = Math.Max(old, value); } }
  /// <summary>
  /// Add takes the same lock again, which Monitor allows because it is reentrant.
  /// </summary>
  public void End() { lock (sync) { Add("invokesAbandonedAtDisconnect", invokes.Count); invokes.Clear(); metrics["outstandingInvokes"] = 0; metrics["maxInvokeAgeMs"] = 0; } }
  /// <summary>
  /// Byte and packet counters are updated before parsing, so malformed packets are still counted.
  /// </summary>
  public void Packet(bool request, IPEndPoint client, byte[] bytes) {
    Add(request ? "localReceived" : "localInjected"); Add(request ? "localReceivedBytes" : "localInjectedBytes", bytes.Length);
    try {
      var b = Bvlc.Parse(bytes);
      // Only original unicast and broadcast NPDUs (BVLC functions 10 and 11) are decoded further.
      if (b.Function != 10 && b.Function != 11) return;
      var n = Npdu.Parse(b.Body);
      if (n.NetworkMessage) return;
      // The high nibble of the first APDU byte is the PDU type: 0 is a confirmed request and 1 is
      // unconfirmed.
      var p = n.Payload; int type = p[0] >> 4;
      // Unconfirmed service 8 is Who-Is and service 0 is I-Am.
      if (type == 1 && p.Length > 1) { if (p[1] == 8) Add(request ? "whoIsRequests" : "whoIsInjected"); if (p[1] == 0) Add("iAmInjected"); return; }
      lock (sync) {
        double now = elapsed.Elapsed.TotalMilliseconds;
        // Invokes older than 60000 ms are removed and counted as expired before each packet is
        // matched.
        foreach (var key in System.Linq.Enumerable.Where(invokes, x => now - x.Value > 60000).Select(x => x.Key).ToArray()) { invokes.Remove(key); Add("invokeExpired60s"); }
        if (request && type == 0 && p.Length > 3) {
          // The service choice sits at byte 3, or at byte 5 when the segmented flag 0x08 adds
          // sequence and window bytes.
          int i = (p[0] & 8) != 0 ? 5 : 3; if (p.Length <= i) return;
          if (p[i] != 12 && p[i] != 14) { Add("otherRequests"); return; }
          // The key joins client port, target network, target address and invoke id (byte 2), so
          // equal invoke ids sent to different devices stay distinct.
          string key = client.Port + "|" + n.DestinationNetwork + "|" + Wire.Hex(n.DestinationAddress) + "|" + p[2];
          Add(p[i] == 12 ? "rpRequests" : p[i] == 14 ? "rpmRequests" : "otherRequests");
          // A repeated key keeps its first start time; new keys are refused once 1024 are tracked.
          if (invokes.ContainsKey(key)) Add("duplicateInvokeRequests");
          else if (invokes.Count < 1024) invokes[key] = now; else Add("invokeTelemetryCapacity");
        } else if (!request && type >= 2 && type != 4 && p.Length > 1) {
          // Responses of type 2 and above, except segment acks, carry the invoke id at byte 1 and
          // are keyed by source, which mirrors the request key.
          string key = client.Port + "|" + n.SourceNetwork + "|" + Wire.Hex(n.SourceAddress) + "|" + p[1];
          double start;
          // A complex ack matches only when more-follows (0x04) is clear, so a segmented reply is
          // timed at its final segment; only the newest 1024 latency samples are kept.
          if (invokes.TryGetValue(key, out start) && (type != 3 || (p[0] & 4) == 0)) { invokes.Remove(key); if (latencies.Count == 1024) latencies.Dequeue(); latencies.Enqueue(now - start); Add("matchedResponses"); Max("invokeLatencyMaxMs", now - start); }
          if (type == 3) Add("complexAckInjected");
        }
        metrics["outstandingInvokes"] = invokes.Count; metrics["maxInvokeAgeMs"] = invokes.Count == 0 ? 0 : now - invokes.Values.Min(); Max("outstandingInvokesHighWater", invokes.Count);
      }
    } catch (InvalidDataException) { Add("telemetryMalformedPackets"); }
  }
  public ReliabilitySnapshot Snapshot() {
    lock (sync) {
      var d = new Dictionary<string, double>(metrics);
      // Outstanding-invoke gauges are recomputed from the live clock, not taken from the last
      // packet.
      d["outstandingInvokes"] = invokes.Count; d["maxInvokeAgeMs"] = invokes.Count == 0 ? 0 : elapsed.Elapsed.TotalMilliseconds - invokes.Values.Min();
      d["elapsedMs"] = elapsed.Elapsed.TotalMilliseconds; d["managedBytes"] = GC.GetTotalMemory(false);
      for (int i = 0; i < 3; i++) d["gcCollections" + i] = GC.CollectionCount(i);
      using (var p = Process.GetCurrentProcess()) { d["cpuMs"] = p.TotalProcessorTime.TotalMilliseconds; d["workingSetBytes"] = p.WorkingSet64; d["privateBytes"] = p.PrivateMemorySize64; d["handles"] = p.HandleCount; d["threads"] = p.Threads.Count; }
      // Percentiles take index ceil(n*p)-1 of the sorted samples: with 20 samples P95 is index 18
      // and P99 is index 19.
      if (latencies.Count != 0) { var values = latencies.OrderBy(x => x).ToArray(); d["responseMeanMs"] = values.Average(); d["responseP95Ms"] = values[(int)Math.Ceiling(values.Length * .95) - 1]; d["responseP99Ms"] = values[(int)Math.Ceiling(values.Length * .99) - 1]; }
      return new ReliabilitySnapshot { TraceId = traceId, Events = events.ToArray(), Metrics = d };
    }
  }
}}
