/*
 * A Windows service that owns a BACnet adapter on one worker task and answers status and session
 * commands from local clients over a named pipe. OnStart loads machine configuration and the
 * remote lease guard, then starts the adapter loop and four pipe listeners. Each pipe request is
 * identified by impersonating the client, checked against the administrator role or the authorized
 * SIDs, and passed to Handle, which creates, heartbeats or stops the single ActiveBacnetSession.
 * Status, the active session, the adapter owner, remembered failures and the reconnect hold-off
 * are all guarded by one lock, which the adapter loop also takes when it feeds received messages
 * into the session.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.Bacnet.Service
{
    public sealed class ServiceHost : ServiceBase
    {
        /// <summary>
        /// Guards every mutable field below, which is shared by the adapter task, the four pipe
        /// loops and the service control callbacks.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Open server instances, kept so that OnStop can dispose them and break pending connection
        /// waits and reads.
        /// </summary>
        private readonly List<NamedPipeServerStream> pipes = new List<NamedPipeServerStream>();
        private CancellationTokenSource stop;
        private Task worker;
        private MachineConfiguration config;
        private AdapterOwner adapterOwner;
        /// <summary>
        /// Stays in Error until the adapter loop calls SetReady. Handle refuses ConnectSite unless
        /// State is Ready.
        /// </summary>
        private Status status = SupportHealth.Failure(SupportState.Error, "Starting", "BACnet service is starting.");
        /// <summary>
        /// At most one session exists at a time, bound to one owner SID and lease.
        /// </summary>
        private ActiveBacnetSession active;
        /// <summary>
        /// Snapshot of the last stopped session's telemetry, returned only to that session's owner
        /// SID while no session is active.
        /// </summary>
        private ReliabilitySnapshot lastReliability;
        private string lastReliabilityOwner;
        /// <summary>
        /// Details of the last faulted session, shown only to its owner and cleared by the next
        /// successful ConnectSite.
        /// </summary>
        private string lastFailureOwner;
        private string lastFailureCode, lastFailureDetail, lastFailureSite;
        /// <summary>
        /// UTC time before which ConnectSite is refused with ReleasePending. It is reported to the
        /// lease guard whenever it changes.
        /// </summary>
        private DateTime connectNotBefore = DateTime.MinValue;
        private RemoteLeaseGuard remoteLease;

        public ServiceHost()
        {
            ServiceName = "ElneNiaBacnet";
            CanStop = true; AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            // Directory validation and firewall cleanup run before configuration is loaded, and
            // their failures propagate unchanged.
            InstallationSecurity.ValidateDirectory(AppDomain.CurrentDomain.BaseDirectory);
            BacnetFirewallRule.RemoveStale();
            stop = new CancellationTokenSource();
            try
            {
                config = MachineConfiguration.Load();
                remoteLease = RemoteLeaseGuard.OpenMachine();
                // Seeds the hold-off from the lease guard, so ConnectSite is refused until that
                // time even right after a start.
                connectNotBefore = remoteLease.NotBefore;
            }
            catch { status = SupportHealth.Failure(SupportState.NeedsRepair, "MachineConfiguration", "BACnet machine configuration requires repair."); throw; }
            // Only this task is kept, so OnStop can wait for it. The listeners end through the
            // token and pipe disposal.
            worker = Task.Run(() => OwnAdapter(stop.Token));
            // Four listeners match the four instances allowed by the pipe constructor in Serve.
            for (int i = 0; i < 4; i++) Task.Run(() => Serve(stop.Token));
        }

        /// <summary>
        /// Opens the adapter and settles the local network number before publishing the adapter. It
        /// then loops: it receives messages, ticks the active session, and revalidates every 5
        /// seconds. Any exception, including one from Validate, ends the loop and leaves the status
        /// at NeedsRepair with the error message as detail.
        /// </summary>
        private void OwnAdapter(CancellationToken cancel)
        {
            try
            {
                using (var adapter = new AdapterOwner(config, cancel))
                {
                    if (!config.LocalNetwork.HasValue)
                    {
                        ushort? existing = null;
                        // Reading an existing value is best effort; on failure null is passed and
                        // EnsureLocalNetwork decides.
                        try { existing = BacstacConfiguration.Read(adapter.HostIp); } catch { }
                        config.EnsureLocalNetwork(existing);
                    }
                    // The adapter is published only after LocalNetwork has a value, because
                    // ConnectSite reads config.LocalNetwork.Value once adapterOwner is set.
                    lock (sync) adapterOwner = adapter;
                    SetReady(adapter);
                    var nextValidation = DateTime.UtcNow.AddSeconds(5);
                    try
                    {
                        while (!cancel.IsCancellationRequested)
                        {
                            var message = adapter.Receive();
                            // Ticking under the lock keeps Handle from replacing or disposing the
                            // session mid-tick.
                            lock (sync) if (active != null) active.Tick(message);
                            if (DateTime.UtcNow >= nextValidation)
                            {
                                // SetReady rewrites the whole status each cycle. A Validate
                                // failure skips it and leaves the loop.
                                adapter.Validate(); SetReady(adapter); nextValidation = DateTime.UtcNow.AddSeconds(5);
                            }
                        }
                    }
                    finally
                    {
                        // This runs inside the using block, so the session is stopped and its
                        // release time recorded while the adapter is still open.
                        lock (sync) { StopActive(); adapterOwner = null; }
                    }
                }
            }
            catch (Exception error)
            {
                lock (sync) status = SupportHealth.Failure(SupportState.NeedsRepair, "AdapterUnavailable", error.Message);
            }
        }

        /// <summary>
        /// Builds a fresh Status. Handle copies its adapter fields and State into every reply.
        /// </summary>
        private void SetReady(AdapterOwner adapter)
        {
            lock (sync) status = new Status
            {
                ProtocolVersion = Protocol.Version, ServiceVersion = Protocol.ProductVersion, State = SupportState.Ready, Code = "AdapterReady",
                Detail = "Adapter ready for BACnet/IP clients. elneNia owns the local network number; it is checked against each building.", AdapterName = "elneNia BACnet", AdapterGuid = AdapterOwner.Identity.ToString(),
                AdapterIp = adapter.HostIp, SiteTransportAvailable = true,
                SessionProtocol = 1, LocalClientProtocol = Protocol.LocalClientProtocol, ProfileProtocol = Protocol.ProfileProtocol,
                LocalNetwork = config.LocalNetwork
            };
        }

        /// <summary>
        /// Runs entirely under the lock. It validates and applies one command, maps any exception
        /// to a code and detail, then builds a reply. A caller that does not own the session gets a
        /// reduced reply.
        /// </summary>
        private Status Handle(Request request, string sid)
        {
            string code = null, detail = null, lease = null;
            lock (sync)
            {
                // A session that has faulted since the last request has its failure and release
                // time recorded first. This repeats on every request while it stays faulted, but
                // connectNotBefore only ever rises here.
                if (active != null && active.State == "Faulted") RememberFailure();
                if (active != null && active.State == "Faulted") RecordRemoteRelease();
                try
                {
                    // Unknown commands return before any session state is read or changed.
                    if (request.Command != "ConnectSite" && request.Command != "Disconnect" && request.Command != "Heartbeat" &&
                        request.Command != "GetStatus" && request.Command != "GetCapabilities")
                        return SupportHealth.Failure(SupportState.Error, "UnsupportedCommand", "This BACnet command is not available.");
                    if (request.Command == "ConnectSite" || request.Command == "Disconnect" || request.Command == "Heartbeat")
                    {
                        if (request.SessionProtocol != 1) throw new InvalidOperationException("Unsupported BACnet session protocol; update Router/support.");
                        // The first hold-off check comes before validation, so a waiting client
                        // gets RemoteReleasePending rather than another error.
                        if (request.Command == "ConnectSite" && DateTime.UtcNow < connectNotBefore)
                            throw new ReleasePending((int)Math.Ceiling((connectNotBefore - DateTime.UtcNow).TotalSeconds));
                        // A faulted session is disposed directly, not through StopActive, so
                        // lastReliability is not taken from it. Its failure was already remembered
                        // above.
                        if (request.Command == "ConnectSite" && active != null && active.State == "Faulted") { active.Dispose(); active = null; }
                        // Ownership binds SID and lease for Disconnect and Heartbeat too. A
                        // faulted session owned by another user was already dropped for
                        // ConnectSite.
                        if (active != null && !active.Owns(sid, request.Lease))
                            throw new UnauthorizedAccessException("This session belongs to a different Router lease. Close it there or wait for lease expiry.");
                        if (request.Command == "ConnectSite")
                        {
                            if (status.State != SupportState.Ready || adapterOwner == null) throw new InvalidOperationException("BACnet adapter is not ready.");
                            if (request.Site == null) throw new ArgumentException("Select a configured building.");
                            request.Site.Validate();
                            if (!request.Site.Enabled) throw new ArgumentException("BACnet is disabled for this building.");
                            config.ValidateServer(request.Site.Server);
                            var adapterNetwork = config.LocalNetwork.Value;
                            // For example, a direct-LAN site numbered 5 on an adapter numbered 5
                            // is rejected.
                            if (request.Site.IsDirectLan && request.Site.SiteNetworkNumber == adapterNetwork)
                                throw new ArgumentException("The site BACnet network number must differ from the local elneNia adapter network.");
                            // The ticket must be exactly 64 lowercase hexadecimal characters.
                            if (request.Ticket == null || !Regex.IsMatch(request.Ticket, "^[a-f0-9]{64}$"))
                                throw new ArgumentException("Fresh authorized Mesh ticket required.");
                            // Stopping the previous session can push connectNotBefore forward, so
                            // the hold-off is checked a second time afterwards.
                            StopActive();
                            if (DateTime.UtcNow < connectNotBefore)
                                throw new ReleasePending((int)Math.Ceiling((connectNotBefore - DateTime.UtcNow).TotalSeconds));
                            if (remoteLease != null) remoteLease.BeforeOpen();
                            try { active = new ActiveBacnetSession(sid, request.Site, request.Ticket, adapterNetwork, adapterOwner.HostIp, adapterOwner.Send, null, null, request.TraceId); }
                            catch
                            {
                                // A failed open imposes a 40-second hold-off and reports it to the
                                // lease guard. The rethrow becomes ConnectRejected below, with
                                // ReconnectWaitSeconds near 40.
                                connectNotBefore = DateTime.UtcNow.AddSeconds(40);
                                if (remoteLease != null) remoteLease.Released(connectNotBefore);
                                throw;
                            }
                            // The lease appears only in the reply to the successful ConnectSite.
                            lastFailureOwner = null; lastFailureCode = null; lastFailureDetail = null; lastFailureSite = null; lease = active.Lease;
                        }
                        else if (request.Command == "Disconnect") StopActive();
                        else if (active != null && active.State != "Faulted") active.Heartbeat();
                    }
                    else if (request.Command != "GetStatus" && request.Command != "GetCapabilities")
                    { code = "UnsupportedCommand"; detail = "This BACnet command is not available."; }
                }
                catch (Exception error)
                {
                    // ReleasePending maps to RemoteReleasePending and access denial to
                    // SessionAccessDenied; every other failure maps to ConnectRejected.
                    code = error is ReleasePending ? Code.RemoteReleasePending : error is UnauthorizedAccessException ? "SessionAccessDenied" : "ConnectRejected";
                    detail = error.Message;
                }
                var remoteReleasePending = DateTime.UtcNow < connectNotBefore;
                // For example, 2.3 seconds remaining rounds up to 3, and a past time clamps to 0.
                var reconnectWait = Math.Max(0, (int)Math.Ceiling((connectNotBefore - DateTime.UtcNow).TotalSeconds));
                var reconnectMessage = BacnetDiagnostics.ReconnectMessage(reconnectWait, false);
                // Another user's session is hidden: no site, lease, routes, diagnostics or failure
                // details are returned.
                if (active != null && active.OwnerSid != sid)
                {
                    // Another user's faulted session is reported as Disconnected or Disconnecting,
                    // not InUse.
                    var inUse = active.State != "Faulted";
                    return new Status { ProtocolVersion = status.ProtocolVersion, ServiceVersion = status.ServiceVersion,
                        State = status.State, Code = code ?? status.Code, Detail = detail ?? status.Detail,
                        AdapterName = status.AdapterName, AdapterGuid = status.AdapterGuid, AdapterIp = status.AdapterIp, LocalNetwork = status.LocalNetwork,
                        SessionProtocol = 1, LocalClientProtocol = Protocol.LocalClientProtocol, ProfileProtocol = Protocol.ProfileProtocol,
                        ReconnectWaitSeconds = reconnectWait,
                        SiteTransportAvailable = !inUse && !remoteReleasePending && status.SiteTransportAvailable, SessionState = inUse ? "InUse" : (remoteReleasePending ? "Disconnecting" : "Disconnected"),
                        SessionCode = code ?? (inUse ? "OwnedByAnotherUser" : "Disconnected"),
                        SessionDetail = detail ?? (inUse ? "Another Windows user's Router owns the BACnet session. Disconnect there or wait for its lease to expire." : (remoteReleasePending ? reconnectMessage : "No remote site connected."))
                    };
                }
                // This reply goes to the owner, or to any caller when no session exists.
                // Reliability is live, or else the last stopped snapshot if this SID owned it.
                return new Status
                {
                    ProtocolVersion = status.ProtocolVersion, ServiceVersion = status.ServiceVersion,
                    State = status.State, Code = code ?? status.Code, Detail = detail ?? status.Detail,
                    AdapterName = status.AdapterName, AdapterGuid = status.AdapterGuid, AdapterIp = status.AdapterIp,
                    SiteTransportAvailable = !remoteReleasePending && status.SiteTransportAvailable, SessionProtocol = 1, LocalClientProtocol = Protocol.LocalClientProtocol, ProfileProtocol = Protocol.ProfileProtocol,
                    ActiveSiteId = active == null || active.State == "Faulted" ? null : active.SiteId, Lease = lease,
                    SessionState = active == null ? (remoteReleasePending ? "Disconnecting" : "Disconnected") : active.State, SessionCode = code ?? (active == null ? (remoteReleasePending ? Code.RemoteReleasePending : "Disconnected") : active.Code),
                    SessionDetail = detail ?? (active == null ? (remoteReleasePending ? reconnectMessage : "No remote site connected.") : active.Detail),
                    LocalNetwork = active == null ? status.LocalNetwork : active.Router.LocalNetwork,
                    SiteNetwork = active == null ? null : active.Router.SiteNetwork,
                    ReconnectWaitSeconds = reconnectWait,
                    OriginalFailureCode = lastFailureOwner == sid ? lastFailureCode : null, OriginalFailureDetail = lastFailureOwner == sid ? lastFailureDetail : null, OriginalFailureSiteId = lastFailureOwner == sid ? lastFailureSite : null,
                    TemporarySiteNetwork = active != null && active.Router.TemporarySiteNetwork, Routes = active == null ? new int[0] : active.Router.Routes.Keys.Select(n => (int)n).ToArray(),
                    Diagnostics = active == null ? new string[0] : active.Diagnostics.ToArray(), Warnings = active == null ? new string[0] : active.Router.Warnings.ToArray(),
                    NetworkReports = active == null ? new string[0] : active.Router.NetworkReports,
                    VerifiedPeers = active == null ? new string[0] : active.Router.VerifiedPeers,
                    NetworkConflicts = active == null ? new BacnetNetworkConflict[0] : active.Router.NetworkConflicts,
                    NetworkConflictCount = active == null ? 0 : active.Router.NetworkConflicts.Length,
                    Reliability = active != null ? active.Telemetry.Snapshot() : (lastReliabilityOwner == sid ? lastReliability : null)
                };
            }
        }

        /// <summary>
        /// The caller must hold the lock. The failure is recorded before disposal, the snapshot is
        /// taken after disposal, and the release time is read before the field is cleared.
        /// </summary>
        private void StopActive()
        {
            if (active == null) return;
            RememberFailure();
            active.Dispose();
            lastReliability = active.Telemetry.Snapshot(); lastReliabilityOwner = active.OwnerSid;
            RecordRemoteRelease(); active = null;
        }
        /// <summary>
        /// Requires a non-null session. It only raises the hold-off, but always reports the current
        /// value to the lease guard.
        /// </summary>
        private void RecordRemoteRelease()
        {
            if (active.RemoteReleaseAfter > connectNotBefore) connectNotBefore = active.RemoteReleaseAfter;
            if (remoteLease != null) remoteLease.Released(connectNotBefore);
        }
        private void RememberFailure()
        {
            // Only faulted sessions overwrite the remembered failure.
            if (active == null || active.State != "Faulted") return;
            lastFailureOwner = active.OwnerSid; lastFailureCode = active.Code; lastFailureDetail = active.Detail; lastFailureSite = active.SiteId;
        }

        /// <summary>
        /// Inherited rules are discarded, and network logons are denied. LocalSystem gets full
        /// control, and Administrators and each configured SID get read/write. The rules are
        /// rebuilt for every instance from the current AuthorizedSids.
        /// </summary>
        private PipeSecurity Security()
        {
            var security = new PipeSecurity();
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            foreach (var sid in config.AuthorizedSids) security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            return security;
        }

        /// <summary>
        /// Each pass creates and registers a new pipe instance, waits for a client, and serves one
        /// request under a 5-second budget.
        /// </summary>
        private async Task Serve(CancellationToken cancel)
        {
            while (!cancel.IsCancellationRequested)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    pipe = new NamedPipeServerStream("elneNia.BACnet.v1", PipeDirection.InOut, 4, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, Security());
                    lock (sync) pipes.Add(pipe);
                    await pipe.WaitForConnectionAsync(cancel).ConfigureAwait(false);
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                    {
                        timeout.CancelAfter(5000);
                        // When the budget expires, the pipe is disposed, which aborts a blocked
                        // read or write.
                        using (timeout.Token.Register(() => { try { pipe.Dispose(); } catch { } }))
                        {
                        Request request;
                        Status response;
                        request = await Protocol.ReadAsync<Request>(pipe, timeout.Token).ConfigureAwait(false);
                        string sid = null; bool admin = false;
                        // Impersonation is used only to read the client's SID and Administrators
                        // membership.
                        pipe.RunAsClient(new PipeStreamImpersonationWorker(() =>
                        {
                            using (var identity = WindowsIdentity.GetCurrent()) { sid = identity.User.Value; admin = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); }
                        }));
                        // Callers that are neither admins nor listed SIDs are dropped without a
                        // reply.
                        if (!admin && Array.IndexOf(config.AuthorizedSids, sid) < 0) throw new UnauthorizedAccessException();
                        // CancelAfter restarts the timer, so connect and disconnect get 8 seconds
                        // counted from here.
                        if (request != null && (request.Command == "ConnectSite" || request.Command == "Disconnect")) timeout.CancelAfter(8000);
                        // A null request or a version mismatch is answered with NeedsUpgrade
                        // without reaching Handle.
                        if (request == null || request.ProtocolVersion != Protocol.Version) response = SupportHealth.Failure(SupportState.NeedsUpgrade, Code.ProtocolMismatch, "Incompatible BACnet IPC protocol.");
                        else response = Handle(request, sid);
                        await Protocol.WriteAsync(pipe, Protocol.BoundStatus(response), timeout.Token).ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception) { if (!cancel.IsCancellationRequested) await Task.Delay(100).ConfigureAwait(false); }
                finally
                {
                    if (pipe != null)
                    {
                        // The pipe is unregistered before disposal. OnStop may already have
                        // disposed it.
                        lock (sync) pipes.Remove(pipe);
                        pipe.Dispose();
                    }
                }
            }
        }

        protected override void OnStop()
        {
            // Cancellation ends the adapter loop and the listeners, and disposing the pipes breaks
            // any pending waits.
            stop.Cancel();
            lock (sync) foreach (var pipe in pipes) pipe.Dispose();
            // Waits up to 20 seconds for the adapter loop to stop its session and release the
            // adapter.
            if (worker != null && !worker.Wait(20000)) throw new System.TimeoutException("BACnet adapter owner did not stop.");
        }

        private static class Code { public const string ProtocolMismatch = "ProtocolMismatch"; public const string RemoteReleasePending = "RemoteReleasePending"; }

        /// <summary>
        /// Named release wait that does not look like a stale Router or network failure.
        /// </summary>
        private sealed class ReleasePending : InvalidOperationException
        {
            /// <summary>
            /// The message is the same reconnect text that the status reply shows for the remaining
            /// seconds.
            /// </summary>
            public ReleasePending(int seconds) : base(BacnetDiagnostics.ReconnectMessage(seconds, false)) { }
        }
    }
}
