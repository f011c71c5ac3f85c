using ElneNia.Bacnet.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Globalization;

namespace ElneNia.Bacnet.Service {
 public sealed class ActiveBacnetSession:IDisposable {
  public readonly string OwnerSid,Lease,SiteId; public readonly BacnetRouter Router; public DateTime RemoteReleaseAfter { get; private set; }
  public DateTime LeaseExpires;
  public readonly SessionTelemetry Telemetry;
  readonly IMeshBacnetTransport transport; readonly Func<DateTime> now;
  readonly BacnetFirewallRule firewall; readonly bool directLan;
  // Establishment must be bounded after the agent's ready event, not only
  // after local elevation: a missing BBMD/FDR result must not trap a widget in
  // connecting (or an idle future one) indefinitely.
  DateTime deadline=DateTime.MaxValue; int remotePort; DateTime lastTick,fdrStarted;
  public string State="MeshConnecting"; public string Code="MeshConnecting"; public string Detail="Connecting to Mesh Agent...";
  public readonly Queue<string>Diagnostics=new Queue<string>();
  DateTime renew=DateTime.MaxValue, localProbe; bool awaitingFdr,registered,disposed;
  public ActiveBacnetSession(string sid,SiteConfiguration site,string ticket,ushort localNetwork,string hostIp,Action<byte[]>local,
                             IMeshBacnetTransport suppliedTransport=null,Func<DateTime>utcNow=null,string traceId=null){
   Telemetry=new SessionTelemetry(traceId);
   Telemetry.Mark("connect_site_received","bbmd="+site.BbmdIp+":"+site.BbmdPort+";localNetwork="+localNetwork);
   now=utcNow??(()=>DateTime.UtcNow);
   deadline=now().AddSeconds(20);
   // The heartbeat must be set before anything below can fail or log, so the lease is valid from
   // construction.
   OwnerSid=sid;SiteId=site.SessionIdentity;
   // The lease is 32 random bytes, Base64-encoded to 44 characters. Owns requires both the owner
   // SID and this value.
   using(var r=System.Security.Cryptography.RandomNumberGenerator.Create()){var b=new byte[32];r.GetBytes(b);Lease=Convert.ToBase64String(b);}
   Heartbeat();
   Router=new BacnetRouter(localNetwork,new IPEndPoint(IPAddress.Parse(hostIp),47808),new IPEndPoint(IPAddress.Parse(site.BbmdIp),site.BbmdPort),now);
   directLan=site.IsDirectLan;
   if(directLan) Router.ConfigureDirectLan((ushort)site.SiteNetworkNumber);
   Router.Log=Log;
   Router.ToLocal=(to,b)=>{Log("LOCAL TX "+to+" "+Bvlc.Parse(b).Describe());Telemetry.Packet(false,to,b);local(Wire.IpUdp(Router.Peer,to,b));};
   // Tests can inject a fake mesh transport without triggering local elevation
   // or leave a BACnet block behind after simulating an unreliable session.
   if(suppliedTransport==null)firewall=new BacnetFirewallRule(hostIp);
   Router.ClientPortAdmitted=port=>firewall?.AdmitPort(port);
   try{transport=suppliedTransport??new MeshBacnetTransport(site,ticket,Telemetry);}
   catch{firewall?.Dispose();throw;}
   Router.ToSite=Send;localProbe=now();
   Log("Session created; selected node "+site.MeshNodeId+"; no stored authentication material.");
  }
  public void Log(string message){
   // Any message that contains "rejected", in any case, is counted as a rejected packet, so the
   // log wording drives this counter.
   if(message.IndexOf("rejected",StringComparison.OrdinalIgnoreCase)>=0)Telemetry.Add("rejectedPackets",1);
   // The log keeps at most 160 entries and each message is cut to 384 characters, so diagnostics
   // stay bounded however long the session runs.
   if(Diagnostics.Count>=160)Diagnostics.Dequeue();
   if(message.Length>384)message=message.Substring(0,384)+"...";
   Diagnostics.Enqueue(now().ToString("HH:mm:ss.fff")+" "+message);
  }
  public void Heartbeat(){LeaseExpires=now().AddSeconds(35);}
  public bool Owns(string sid,string lease)=>OwnerSid==sid&&Lease==lease;
  void Send(IPEndPoint to,byte[]b){Log("SITE TX "+to+" "+Bvlc.Parse(b).Describe());transport.Send(to,b);Telemetry.Add("siteQueued",1);}
  void Register(){
   fdrStarted=now();
   Telemetry.Mark(registered?"fdr_renewal_due":"fdr_initial_due",
     "udpPort="+remotePort+";lateMs="+(registered?Math.Max(0,(now()-renew).TotalMilliseconds):0).ToString("F1",CultureInfo.InvariantCulture));
   // Registration asks the BBMD for a 120-second TTL and arms a 6-second deadline for the reply.
   // If the reply does not come in time, Tick faults with BbmdUnreachable on the first attempt, or
   // RenewalTimeout if the session was already registered.
   awaitingFdr=true;deadline=now().AddSeconds(6);Send(Router.Bbmd,Wire.Frame(5,Wire.U16(120)));}
  void Discover(){
   if(!directLan){
    // Foreign Devices are not offered their own BBMD's broadcast distribution.
    // Ask the BBMD to unicast its Forwarded-NPDUs through the UDP association,
    // and explicitly ask the mesh-side peer for Who-Is Router. A local
    // multicast alone would otherwise remain on the selected mesh node.
    Send(Router.Bbmd,Wire.Frame(6,new byte[0]));
    // The mesh-side peer is asked for Who-Is-Router both with a hop count of 18 and with a hop
    // count of 0.
    Send(Router.Bbmd,Wire.Frame(10,new byte[]{1,0x80,18}));
    Send(Router.Bbmd,Wire.Frame(10,new byte[]{1,0x80,0}));
   }
   Send(Router.Bbmd,Wire.Frame(9,new byte[]{1,0x80,18}));
   // Subnet and global Who-Is catch sites whose remote network is not yet
   // known.
   Send(Router.Bbmd,Wire.Frame(9,new byte[]{1,0x80,0}));
   // The global Who-Is has a hop count of 255 to reach every network.
   Send(Router.Bbmd,Wire.Frame(9,new byte[]{1,0x20,0xFF,0xFF,0,0xFF,16,8}));
  }
  public void Tick(byte[] localPacket){
   if(disposed||State=="Faulted")return;
   var started=System.Diagnostics.Stopwatch.StartNew();string entryState=State;
   if(lastTick!=default(DateTime))Telemetry.Max("tickGapMaxMs",(now()-lastTick).TotalMilliseconds);
   lastTick=now();
   Telemetry.Add("ticks",1);
   try{
    // The lease lasts 35 seconds from the last Heartbeat. A client that stops calling Heartbeat
    // ends the session on its next tick.
    if(now()>=LeaseExpires)throw new SessionFailure("LeaseExpired","Router heartbeat expired; remote BACnet session closed.");
    if(transport.Failure!=null)throw new SessionFailure(transport.FailureCode
        ??(transport.Failure.StartsWith("Endpoint policy")?"EndpointPolicyRejected":"MeshDisconnected"),transport.Failure);
    EndpointFrame inbound;int n=0;
    // At most 64 frames are drained per tick. This keeps the rest of the tick running under a
    // flood, including the deadline, renewal and local traffic checks.
    while(n++<64&&transport.TryReceive(out inbound)){
     if(inbound.Operation==2){
      // The ready frame is valid only once, while MeshConnecting, with a nonzero port and an empty
      // body. A repeat or malformed acknowledgement faults the session instead of changing the
      // remote port.
      if(State!="MeshConnecting"||inbound.Endpoint.Port==0||inbound.Body.Length!=0)throw new IOException("Invalid endpoint capability acknowledgement.");
      Log("Endpoint protocol v3 ready; remote "+(directLan?"LAN listener":"stable ephemeral port")+"="+inbound.Endpoint.Port);
      remotePort=inbound.Endpoint.Port;
      if(directLan){
       // A direct LAN session may only use the authorized BACnet port. Any other listener port
       // from the agent faults the session.
       if(remotePort!=Router.Bbmd.Port)throw new IOException("Direct LAN listener does not match the authorized BACnet port.");
       registered=true;
       if(!Router.SiteNetwork.HasValue){
        State="Discovering";
        Code="Discovering";
        Detail="Discovering the BACnet/IP link number from verified peers...";
        deadline=now().AddSeconds(5);
        Discover();
       }else{
        deadline=DateTime.MaxValue;
        Router.Activate();
        State="Ready";
        Code="Connected";
        Detail="Connected to site LAN. BACnet engineering access active.";
        Discover();
       }
      }else{
       State="BBMDRegistering";
       Code="BBMDRegistering";
       Detail="Registering with BBMD...";
       Register();
      }
     }else{
      // Data before the ready frame means the agent did not reach its endpoint-capable
      // protocol revision. Never guess a module's assigned remote port, and never send
      // a mesh payload to an unsolicited source.
      if(State=="MeshConnecting")throw new IOException("Agent sent data before endpoint capability acknowledgement.");
      if(inbound.Operation==5){
       // Admission evidence is accepted only after the endpoint is active. Its body is capped at
       // 256 bytes before it is decoded and logged.
       if(!registered)throw new IOException("Peer admitted before site endpoint activation.");
       if(inbound.Body.Length>256)throw new IOException("Invalid peer admission evidence.");
       Log("Admission evidence "+inbound.Endpoint+": "+System.Text.Encoding.UTF8.GetString(inbound.Body));
       Router.Admit(inbound.Endpoint);
      }else{
       var p=Bvlc.Parse(inbound.Body);
       Log("SITE RX actual-source="+inbound.Endpoint+" "+p.Describe());Telemetry.Add("siteReceived",1);
       // Results and FDT reads are honored only when they come from the BBMD endpoint itself. The
       // same function codes from any other source fall through to routing, which needs
       // registration first.
       if(p.Function==0&&inbound.Endpoint.Equals(Router.Bbmd)){
        if(awaitingFdr){
         int at=0;int result=Wire.Read16(p.Body,ref at);
         Telemetry.Mark("fdr_result_processed","result="+result+";roundTripMs="
           +(now()-fdrStarted).TotalMilliseconds.ToString("F1",CultureInfo.InvariantCulture)+";udpPort="+remotePort);
         if(result!=0)throw new SessionFailure("FdrRejected","BBMD rejected Foreign Device registration (BVLC result 0x"+result.ToString("X4")+").");
         // Renewal is due 90 seconds after acceptance, which leaves 30 seconds of the 120-second
         // TTL to cover the round trip and late ticks. Registration is renewed only after this
         // reply, and never while awaitingFdr is set.
         awaitingFdr=false;renew=now().AddSeconds(90);Telemetry.Add("fdrAccepted",1);
         Telemetry.Mark("fdr_renewal_scheduled","dueUtc="+renew.ToString("o")+";ttl=120;udpPort="+remotePort);
         if(!registered){registered=true;State="Discovering";Code="Discovering";Detail="Discovering BACnet routes...";deadline=now().AddSeconds(5);Discover();}
         else Log("FDR renewal accepted on the same remote socket; TTL=120.");
        }
       }else if(p.Function==7&&inbound.Endpoint.Equals(Router.Bbmd)){
        // Each entry is 10 bytes: a 4-byte address, a 2-byte port, and 4 more bytes that are
        // skipped. Only the entry that carries this session's remote port is recorded as the
        // router's own site endpoint.
        for(int j=0;j<p.Body.Length;){var ep=new IPEndPoint(new IPAddress(Wire.Take(p.Body,ref j,4)),Wire.Read16(p.Body,ref j));j+=4;if(ep.Port==remotePort)Router.SelfSiteEndpoint=ep;}
       }else if(registered){
        try{Router.Site(inbound.Endpoint,inbound.Body);}
        catch(InvalidDataException ex){Log("Malformed remote BACnet packet rejected: "+ex.Message);}
       }
      }
     }
    }
    // There is one deadline shared by all phases. Its meaning depends on what is pending: the FDR
    // reply (6 s), the mesh ready frame (20 s from construction), or discovery (5 s), after which
    // the site network must have been resolved.
    if(now()>=deadline){
     if(awaitingFdr)throw new SessionFailure(registered?"RenewalTimeout":"BbmdUnreachable",registered?"BBMD FDR renewal timed out; session closed.":"BBMD did not acknowledge Foreign Device registration.");
     if(State=="MeshConnecting")throw new SessionFailure("ConnectionTimeout",BacnetDiagnostics.FailureMessage("ConnectionTimeout"));
     if(State=="Discovering"){
      if(directLan)Router.ResolveDirectLanNetwork();else Router.ResolveBbmdNetwork();if(!Router.SiteNetwork.HasValue)throw new IOException("The configured BBMD did not identify its B/IP network.");
      // Activation is left to the step below in this same tick, so both the direct LAN and the
      // BBMD paths share one Ready transition.
      State="Activating";deadline=DateTime.MaxValue;
     }
    }
    // BACnet Foreign Device registration has a bounded TTL, so it is renewed
    // while the session stays registered.
    if(!directLan&&registered&&!awaitingFdr&&now()>=renew)Register();
    if(localPacket!=null&&Wire.TryUdp(localPacket,out var localSource,out var localTarget,out var bacnetPayload)
      &&localSource.Address.Equals(Router.Client.Address)
      // Some engineering/test stacks emit udp/port=0 from a well-known port before
      // binding an ephemeral one. A destinationless packet cannot be a BACnet/IP
      // BVLC packet: never forward it to the site, but do not permanently reject
      // a valid alternative source representation on the selected loopback path.
      &&localSource.Port!=0&&localTarget.Port==Router.Peer.Port
      &&(localTarget.Address.Equals(Router.Peer.Address)||localTarget.Address.Equals(Router.Broadcast.Address)||localTarget.Address.Equals(IPAddress.Broadcast)))
     try{
      Log("LOCAL RX "+localSource+" -> "+localTarget+" "+Bvlc.Parse(bacnetPayload).Describe());
      Telemetry.Packet(true,localSource,bacnetPayload);
      Router.Local(localSource,bacnetPayload);
     }catch(InvalidDataException ex){Log("Malformed local packet rejected: "+ex.Message);}
    // The Client may be identical to Peer when test endpoints are configured, so
    // assignment of the UDP packet above must not depend on this startup probe.
    if(!Router.LocalIdentityConfirmed&&now()>=localProbe){Router.ToLocal(Router.Client,Wire.Frame(10,new byte[]{1,0x80,18}));localProbe=now().AddSeconds(5);}
    if(State=="Activating"){Router.Activate();State="Ready";Code="Connected";Detail=directLan
      ?"Connected to site LAN. BACnet engineering access active."
      :"Connected. BBMD registered; BACnet engineering access active.";Discover();}
    if(State=="Ready"){
     if(Router.Warnings.Count!=0){
      Code="NetworkConfigurationWarning";
      Detail="Connected with BACnet link-number conflicts. Devices remain discoverable; see Details for their IP and both network numbers.";
     }else if(Router.TemporarySiteNetwork){
      Code="TemporarySiteNetwork";
      Detail="Connected using temporary BACnet/IP network "+Router.SiteNetwork+". No link number was reported. This number is used only for this session; no controller properties were changed. Set a network override in Edit if needed. BACnet engineering access active.";
     }else{
      Code="Connected";
      Detail=directLan
        ?"Connected to site LAN. BACnet engineering access active."
        :"Connected. BBMD registered; BACnet engineering access active.";
     }
    }
    Router.PollDiscovery();
    Telemetry.Set("pendingDiscoveryIAm",Router.PendingDiscoveryCount);
    Telemetry.Max("pendingDiscoveryIAmHighWater",Router.PendingDiscoveryCount);

   }catch(Exception ex){Code=ex is SessionFailure sf?sf.Code:ex.Message.Contains("collision")?"NetworkCollision":"BacnetSessionFailed";Detail=ex.Message;State="Faulted";Log(Code+": "+Detail);Dispose();}
   finally{
    Telemetry.Max("tickWorkMaxMs",started.Elapsed.TotalMilliseconds);
    if(entryState!=State)Telemetry.Mark("state_"+State,"code="+Code);
   }
  }
  // The service deliberately does not know its mesh agent's locator or authentication. A
  // renewal/withdraw session that failed before its data plane opened must not attempt to
  // open and authenticate another agent session merely to clear learned BACnet state.
  public void Dispose(){
   if(disposed)return;disposed=true;Telemetry.Mark("disconnect_started");
   // Unregistering with TTL 0 is best effort and is sent only when registered. A failing transport
   // must not stop the rest of the teardown.
   if(!directLan&&registered){try{Send(Router.Bbmd,Wire.Frame(5,Wire.U16(0)));}catch{}}
   try{Router.Withdraw();}catch{}
   registered=false;awaitingFdr=false;
   // The transport is disposed before its RemotelyClosed flag is read, so the flag reflects the
   // outcome of the close.
   transport.Dispose();
   // If the remote close was not confirmed, a new connection must wait 40 seconds, longer than the
   // 35-second heartbeat lease, for the agent side to release.
   RemoteReleaseAfter=transport.RemotelyClosed?now():now().AddSeconds(40);
   if(firewall!=null){
    try{firewall.Dispose();}
    catch(Exception ex){Log("Session firewall cleanup failed: "+ex.Message);}
   }
   Log((transport.RemotelyClosed?"Remote socket close acknowledged.":"Remote close unconfirmed; next connection must wait for agent lease expiry.")+(directLan?" LAN listener stopped; learned state cleared.":" FDR renewal stopped; learned state cleared."));
   Telemetry.Mark(transport.RemotelyClosed?"disconnect_acknowledged":"disconnect_unconfirmed");
   Telemetry.End();
  }
  sealed class SessionFailure:IOException{public readonly string Code;public SessionFailure(string code,string message):base(message){Code=code;}}
 }
}
