/*
 * Carries BACnet endpoint frames over a WebSocket to the server's bmsbacnet.ashx handler, after
 * first checking that the server's binding matches the requested site configuration. A receive
 * task walks a fixed handshake: server binding text, then a "c" or "cr" pairing text, then a
 * readiness frame. After that it queues decoded binary frames, which callers drain with
 * TryReceive. Send and the heartbeat timer push encoded frames into a send queue, and a separate
 * write task sends them one at a time. Failure state is shared by all three paths. The first
 * recorded failure wins, and most sends are refused after it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using System.Net;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.Bacnet.Service {
  /// <summary>
  /// Incoming and outgoing queues are both capped at 256 entries. Passing either cap raises
  /// IOException rather than blocking.
  /// </summary>
  public sealed class MeshBacnetTransport : IMeshBacnetTransport, IDisposable {
    /// <summary>
    /// One pending outgoing frame. Kind selects the telemetry labels, and after a failure it
    /// decides whether the write loop still sends the frame. Only "close" frames survive that
    /// check.
    /// </summary>
    private sealed class Queued {
      public byte[] Bytes;
      public string Kind;
      public DateTime Enqueued = DateTime.UtcNow;
    }
    private readonly WebSocket socket;
    private readonly CancellationTokenSource stop = new CancellationTokenSource();
    private readonly ConcurrentQueue<EndpointFrame> incoming = new ConcurrentQueue<EndpointFrame>();
    private readonly ConcurrentQueue<Queued> outgoing = new ConcurrentQueue<Queued>();
    private readonly SessionTelemetry telemetry;
    private readonly System.Threading.Timer heartbeat;
    /// <summary>
    /// Stage is the current handshake step. It is copied into disconnect messages and telemetry so
    /// a failure says where it happened.
    /// </summary>
    private string stage = "websocket_connecting";
    /// <summary>
    /// Released once per Enqueue, so the write loop wakes once for each queued frame.
    /// </summary>
    private readonly SemaphoreSlim outgoingReady = new SemaphoreSlim(0);
    /// <summary>
    /// Set when the remote side acknowledges a close. Dispose waits on it for up to 2 seconds.
    /// </summary>
    private readonly ManualResetEventSlim closedAck = new ManualResetEventSlim(false);
    private readonly object failureSync = new object();
    /// <summary>
    /// These flags are written by the receive task and read by the timer, Send and Dispose threads,
    /// hence volatile.
    /// </summary>
    private volatile bool agentReady, remotelyClosed, paired, awaitingFailureClose;
    public bool RemotelyClosed { get { return remotelyClosed; } }
    public bool Bound { get; private set; }
    private int disposed;
    private volatile string failure;
    private string failureCode;
    public string Failure { get { return failure; } }
    public string FailureCode { get { return failureCode; } }
    /// <summary>
    /// Only the first failure is kept. Later calls return without changing the code or the detail.
    /// </summary>
    private void Fail(string code, string detail) { lock (failureSync) { if (failure != null) return; failureCode = code; failure = detail; } }
    /// <summary>
    /// Creates a fresh ClientWebSocket, which the receive task connects itself.
    /// </summary>
    public MeshBacnetTransport(SiteConfiguration site, string ticket, SessionTelemetry measurements = null)
      : this(site, ticket, measurements, new ClientWebSocket(), false) {
    }
    /// <summary>
    /// Takes a socket that is already open, so the receive task skips ConnectAsync and the
    /// Authorization header.
    /// </summary>
    internal MeshBacnetTransport(SiteConfiguration site, string ticket, WebSocket connectedSocket,
      SessionTelemetry measurements = null) : this(site, ticket, measurements, connectedSocket, true) {
    }
    private MeshBacnetTransport(SiteConfiguration site, string ticket, SessionTelemetry measurements,
      WebSocket connection, bool connected) {
      this.socket = connection; telemetry = measurements ?? new SessionTelemetry(null);
      // The credential must be exactly 64 lowercase hex characters. This is checked before the
      // timer or any task starts, so a rejected value leaves nothing running.
      if (ticket == null || ticket.Length != 64 || !Regex.IsMatch(ticket, "^[a-f0-9]{64}$"))
        throw new ArgumentException("A fresh authorized Mesh BACnet ticket is required.");
      // Fires every 10 seconds, starting 10 seconds after construction. It queues a heartbeat
      // control frame only while the agent is ready, the transport is not disposed and no failure
      // is recorded.
      heartbeat = new System.Threading.Timer(delegate(object _) {
        if (!agentReady || Volatile.Read(ref disposed) != 0 || failure != null) return;
        try { QueueControl(8); }
        catch { Fail("TransportQueueFailed", "Endpoint heartbeat send queue failed."); }
      }, null, 10000, 10000);
      // Both loops start immediately and run until stop is cancelled or they hit an error.
      Task.Run(() => Receive(site, ticket, connected));
      Task.Run(() => Write());
    }
    /// <summary>
    /// Records a failure reported by the server or the agent. If the session was already bound and
    /// paired, and the code is not AgentBusy, the receive loop keeps reading for 2 more seconds so
    /// a close acknowledgement can still arrive. After those 2 seconds stop is cancelled.
    /// </summary>
    private void EndpointFailed(string code, string detail) {
      lock (failureSync) {
        // An AgentBusy arriving after an earlier failure clears the wait for a close
        // acknowledgement.
        if (failure != null) { if (code == "AgentBusy") awaitingFailureClose = false; return; }
        awaitingFailureClose = Bound && paired && code != "AgentBusy";
        if (awaitingFailureClose) stop.CancelAfter(2000);
        failureCode = code; failure = detail;
      }
    }
    private async Task Receive(SiteConfiguration site, string ticket, bool connected) {
      try {
        Uri uri = new Uri("wss://" + site.Server.TrimEnd('/') + "/bmsbacnet.ashx");
        // A connect that does not finish within 15 seconds is cancelled. ExceptionCode then
        // reports it as ConnectionTimeout.
        if (!connected) {
          ClientWebSocket clientSocket = (ClientWebSocket)socket;
          clientSocket.Options.SetRequestHeader("Authorization", "BmsBacnet client " + ticket);
          telemetry.Mark("websocket_connecting");
          using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token)) {
            deadline.CancelAfter(15000);
            await clientSocket.ConnectAsync(uri, deadline.Token).ConfigureAwait(false);
          }
        }
        stage = "waiting_server_binding";
        telemetry.Mark("websocket_open");
        // The full buffer counts as oversize. For example, messages of up to 8209 bytes are
        // accepted, and one of 8210 bytes throws.
        byte[] buffer = new byte[8210];
        string boundTrace = null;
        while (!stop.IsCancellationRequested) {
          int length = 0; WebSocketReceiveResult r;
          do {
            r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), stop.Token).ConfigureAwait(false);
            if (r.MessageType == WebSocketMessageType.Close) throw new IOException("Endpoint-aware Mesh tunnel disconnected during " + stage + ".");
            length += r.Count; if (length >= buffer.Length) throw new InvalidDataException("Oversize endpoint transport message.");
          } while (!r.EndOfMessage);
          if (r.MessageType == WebSocketMessageType.Text) {
            string control = Encoding.UTF8.GetString(buffer, 0, length);
            // Pairing is accepted only once, only after binding, and only before any failure.
            if (control == "c" || control == "cr") {
              if (!Bound || paired || failure != null) throw new IOException("Invalid server-authorized pairing state.");
              paired = true; stage = "waiting_agent_ready"; telemetry.Mark("relay_paired");
              continue;
            }
            Dictionary<string, object> message = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(control);
            // Error replies are handled first, so they are honoured even after binding.
            if (message.ContainsKey("error")) {
              string code = ServerFailureCode(message, boundTrace, agentReady);
              EndpointFailed(code, BacnetDiagnostics.FailureMessage(code));
              // Keeps reading until the close acknowledgement arrives or the 2-second cancel
              // fires. Without awaitingFailureClose the loop exits and the finally block aborts
              // the socket.
              if (awaitingFailureClose) continue;
              return;
            }
            // The binding message is accepted once. Any later text frame other than pairing or an
            // error ends the session.
            if (Bound) throw new IOException("Unexpected endpoint transport text frame.");
            if (Convert.ToInt32(message["bacnet"]) != Protocol.MeshTransportVersion ||
                Convert.ToString(message["nodeid"]) != site.MeshNodeId ||
                Convert.ToString(message["meshid"]) != site.BuildingId ||
                Convert.ToString(message["bbmd"]) != site.BbmdIp ||
                Convert.ToInt32(message["port"]) != site.BbmdPort)
              throw new UnauthorizedAccessException("Mesh delegated site binding differs from the requested building.");
            // Missing mode, prefix and network default to "bbmd", 0 and 0. The site values must
            // then match those defaults, with a null ConnectionMode treated as "bbmd".
            string mode = message.ContainsKey("mode") ? Convert.ToString(message["mode"]) : "bbmd";
            int prefix = message.ContainsKey("prefix") ? Convert.ToInt32(message["prefix"]) : 0;
            int network = message.ContainsKey("network") ? Convert.ToInt32(message["network"]) : 0;
            if (mode != (site.ConnectionMode ?? "bbmd") || prefix != site.SubnetPrefixLength ||
                network != site.SiteNetworkNumber)
              throw new UnauthorizedAccessException("Mesh delegated LAN configuration differs from the requested profile.");
            object serverTrace;
            // The trace id is kept so ServerFailureCode can match later error replies against it.
            if (message.TryGetValue("traceid", out serverTrace)) { boundTrace = Convert.ToString(serverTrace); telemetry.Bind(boundTrace); }
            Bound = true; stage = "waiting_relay_pair";
            telemetry.Mark("server_binding_received");
            continue;
          }
          // Binary frames before both binding and pairing are rejected.
          if (!Bound || !paired) throw new IOException("Unnegotiated BACnet endpoint transport.");
          byte[] bytes = new byte[length]; Buffer.BlockCopy(buffer, 0, bytes, 0, length);
          if (incoming.Count >= 256) throw new IOException("Endpoint receive queue overflow; session closed.");
          EndpointFrame frame = EndpointFrame.Decode(bytes);
          frame.ReceivedUtc = DateTime.UtcNow;
          telemetry.Add("meshReceived"); telemetry.Add("meshReceivedBytes", bytes.Length);
          // Failure and close envelopes must use address Any and port 0. They are handled before
          // the after-failure check, so they still get through once a failure is recorded.
          if (frame.Operation == 4) {
            if (frame.Endpoint.Port != 0 || !frame.Endpoint.Address.Equals(IPAddress.Any)) throw new IOException("Invalid endpoint failure envelope.");
            EndpointFailed(EndpointFailureCode(frame.Body), EndpointError(frame.Body));
            if (awaitingFailureClose) continue;
            return;
          }
          if (frame.Operation == 7) {
            if (frame.Body.Length != 0 || frame.Endpoint.Port != 0 || !frame.Endpoint.Address.Equals(IPAddress.Any))
              throw new IOException("Invalid endpoint close acknowledgement.");
            remotelyClosed = true; telemetry.Mark("remote_close_ack"); closedAck.Set();
            // After Dispose has started, an acknowledgement is expected, so no failure is
            // recorded.
            if (Volatile.Read(ref disposed) == 0) Fail("RemoteLeaseExpired", "Remote endpoint lease expired or endpoint closed.");
            return;
          }
          // After any failure, only failure and close envelopes are allowed.
          if (failure != null) throw new IOException("Unexpected endpoint traffic after failure.");
          // Readiness must carry address Any and a nonzero port, and may arrive only once. The
          // frame is still queued for the caller below.
          if (frame.Operation == 2) {
            if (agentReady || frame.Body.Length != 0 || frame.Endpoint.Port == 0 || !frame.Endpoint.Address.Equals(IPAddress.Any))
              throw new IOException("Invalid endpoint readiness envelope.");
            agentReady = true; stage = "active";
            telemetry.Mark("agent_ready_received", "udpPort=" + frame.Endpoint.Port);
          }
          if (frame.Operation == 3 && frame.Body.Length == 6 && frame.Body[1] == 0)
            telemetry.Mark("bvlc_result_received", "queueDepth=" + incoming.Count);
          // Every accepted frame, including readiness, is queued here. The high-water mark is
          // tracked from this point.
          incoming.Enqueue(frame); telemetry.Max("receiveQueueHighWater", incoming.Count); telemetry.Set("receiveQueue", incoming.Count);
        }
      } catch (Exception e) {
        // Errors after stop is cancelled come from Dispose or the failure-close timeout, so they
        // are not recorded.
        if (!stop.IsCancellationRequested) {
          // The 15-second connect timeout surfaces as OperationCanceledException while stop is not
          // cancelled, which maps to ConnectionTimeout. Other WebSocket errors get a message that
          // names the stage.
          string code = ExceptionCode(e);
          Fail(code, code == "TlsFailure" || code == "ConnectionTimeout" ? BacnetDiagnostics.FailureMessage(code) :
            e is WebSocketException ? "BACnet tunnel disconnected during " + stage + ". Check agent and network availability, then retry." : e.Message);
          telemetry.Mark("transport_failure", "stage=" + stage + ";type=" + e.GetType().Name + ";code=" + FailureCode);
        }
      } finally { socket.Abort(); }
    }
    /// <summary>
    /// Never blocks. It returns false when the queue is empty, and otherwise records how long the
    /// frame waited since it arrived.
    /// </summary>
    public bool TryReceive(out EndpointFrame frame) {
      bool ok = incoming.TryDequeue(out frame); telemetry.Set("receiveQueue", incoming.Count);
      if (ok) {
        double wait = (DateTime.UtcNow - frame.ReceivedUtc).TotalMilliseconds;
        telemetry.Max("receiveQueueWaitMaxMs", wait);
        if (frame.Operation == 3 && frame.Body.Length == 6 && frame.Body[1] == 0)
          telemetry.Mark("bvlc_result_dequeued", "queueMs=" + wait.ToString("F1", System.Globalization.CultureInfo.InvariantCulture));
      }
      return ok;
    }
    /// <summary>
    /// Policy rejections get their own text. Every other code takes its message from
    /// BacnetDiagnostics.
    /// </summary>
    public static string EndpointError(byte[] body) {
      string code = EndpointFailureCode(body);
      return code == "EndpointPolicyRejected" ? "Endpoint policy rejected the destination or BACnet operation; session closed." : BacnetDiagnostics.FailureMessage(code);
    }
    /// <summary>
    /// Bodies longer than 64 bytes, and any text not in the list, map to EndpointPolicyRejected.
    /// Listed names pass through BacnetDiagnostics.FailureCode.
    /// </summary>
    public static string EndpointFailureCode(byte[] body) {
      string code = body.Length > 64 ? "" : Encoding.ASCII.GetString(body);
      switch (code) {
        case "Busy": case "AgentBusy": case "Unsupported": case "VersionMismatch":
        case "ConnectionTimeout": case "TlsIdentityRejected": case "LanInterfaceMissing":
        case "TlsFailure": case "Http401": case "Http403": case "HttpOrTlsError":
        case "BindingOrEndpointError": case "LanPortUnavailable": case "LanSubnetChanged":
        case "LanInterfaceAmbiguous": case "LanInterfacesUnavailable":
          return BacnetDiagnostics.FailureCode(code);
        default: return "EndpointPolicyRejected";
      }
    }
    /// <summary>
    /// An error reply is accepted only before readiness, only once a trace was bound, and only if
    /// the message repeats that trace and the protocol version. Its error must be a string of at
    /// most 64 characters. Anything else throws, which ends the receive loop as a failure.
    /// </summary>
    public static string ServerFailureCode(Dictionary<string, object> message, string trace, bool ready) {
      object protocol; object messageTrace; object error;
      if (ready || string.IsNullOrEmpty(trace) || !message.TryGetValue("bacnet", out protocol) || Convert.ToInt32(protocol) != Protocol.MeshTransportVersion ||
          !message.TryGetValue("traceid", out messageTrace) || Convert.ToString(messageTrace) != trace ||
          !message.TryGetValue("error", out error) || !(error is string) || ((string)error).Length > 64)
        throw new UnauthorizedAccessException("Invalid or uncorrelated agent failure response.");
      return BacnetDiagnostics.FailureCode((string)error);
    }
    /// <summary>
    /// Walks the whole InnerException chain, so TLS problems wrapped inside a WebSocketException
    /// are still reported as TlsFailure.
    /// </summary>
    public static string ExceptionCode(Exception error) {
      for (Exception current = error; current != null; current = current.InnerException) {
        WebException web = current as WebException;
        if (current is AuthenticationException || (web != null && (web.Status == WebExceptionStatus.TrustFailure || web.Status == WebExceptionStatus.SecureChannelFailure)))
          return "TlsFailure";
      }
      // Only the outermost exception is checked for cancellation.
      return error is OperationCanceledException ? "ConnectionTimeout" : "MeshDisconnected";
    }
    private async Task Write() {
      try {
        while (!stop.IsCancellationRequested) {
          await outgoingReady.WaitAsync(stop.Token).ConfigureAwait(false);
          Queued item; if (!outgoing.TryDequeue(out item)) continue;
          // Once a failure is recorded, queued application, fdr and heartbeat frames are dropped
          // without being sent.
          if (failure != null && item.Kind != "close") continue;
          byte[] b = item.Bytes; double queued = (DateTime.UtcNow - item.Enqueued).TotalMilliseconds;
          telemetry.Set("sendQueue", outgoing.Count); telemetry.Max("sendQueueWaitMaxMs", queued);
          if (item.Kind != "application") telemetry.Mark(item.Kind + "_send_start", "queueMs=" + queued.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + ";depth=" + outgoing.Count);
          Stopwatch started = Stopwatch.StartNew();
          // Each send has 2 seconds to finish. Running out of time gives TransportSendTimeout, and
          // other send errors give MeshDisconnected.
          using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token)) {
            deadline.CancelAfter(2000);
            await socket.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Binary, true, deadline.Token).ConfigureAwait(false);
          }
          telemetry.Add("meshSent"); telemetry.Add("meshSentBytes", b.Length);
          telemetry.Max("meshSendMaxMs", started.Elapsed.TotalMilliseconds);
          if (item.Kind != "application") telemetry.Mark(item.Kind + "_send_complete", "sendMs=" + started.Elapsed.TotalMilliseconds.ToString("F1", System.Globalization.CultureInfo.InvariantCulture));
        }
      } catch (Exception e) {
        if (!stop.IsCancellationRequested) {
          Fail(e is OperationCanceledException ? "TransportSendTimeout" : "MeshDisconnected", "BACnet transport send failed or timed out. Check agent and network availability, then retry.");
          telemetry.Mark("mesh_send_failed", "type=" + e.GetType().Name);
        }
        socket.Abort();
      }
    }
    /// <summary>
    /// Throws once the transport is disposed, stopped or failed, so callers see IOException instead
    /// of silent loss.
    /// </summary>
    public void Send(IPEndPoint destination, byte[] payload) {
      if (Volatile.Read(ref disposed) != 0 || stop.IsCancellationRequested || failure != null) throw new IOException("Mesh endpoint transport is closed.");
      if (outgoing.Count >= 256) throw new IOException("Mesh endpoint send queue overflow; session closed.");
      // A 6-byte payload whose second byte is 5 is labelled "fdr" for telemetry. Everything else
      // is "application", which is not marked per frame.
      Enqueue(EndpointFrame.Encode(3, destination, payload), payload.Length == 6 && payload[1] == 5 ? "fdr" : "application");
    }
    private void Enqueue(byte[] bytes, string kind) {
      outgoing.Enqueue(new Queued { Bytes = bytes, Kind = kind }); telemetry.Set("sendQueue", outgoing.Count);
      telemetry.Max("sendQueueHighWater", outgoing.Count);
      if (kind != "application") telemetry.Mark(kind + "_queued", "depth=" + outgoing.Count);
      outgoingReady.Release();
    }
    private void QueueControl(byte operation) {
      if (outgoing.Count >= 256) throw new IOException("Endpoint control queue overflow.");
      // Always addressed to Any:0 with an empty body. Every operation other than 8 is labelled
      // "close".
      Enqueue(EndpointFrame.Encode(operation, new IPEndPoint(IPAddress.Any, 0), new byte[0]), operation == 8 ? "heartbeat" : "close");
    }
    /// <summary>
    /// The Interlocked exchange makes later calls return at once.
    /// </summary>
    public void Dispose() {
      if (Interlocked.Exchange(ref disposed, 1) != 0) return;
      heartbeat.Dispose();
      // The send queue is cleared first, so the close frame is not held behind pending traffic.
      // After a failure no close frame is queued, and Dispose only waits for the acknowledgement.
      if (!remotelyClosed && !stop.IsCancellationRequested && (awaitingFailureClose || (agentReady && failure == null))) {
        Queued ignored; while (outgoing.TryDequeue(out ignored)) { }
        // Waits up to 2 seconds for the receive loop to set closedAck. Errors here are ignored so
        // Dispose always reaches the cancel.
        try { if (agentReady && failure == null) QueueControl(6); closedAck.Wait(2000); } catch { }
      }
      // Cancelling stop ends both loops and stops their errors from being recorded as failures.
      stop.Cancel(); socket.Abort();
    }
  }
}
