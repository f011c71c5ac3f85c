/*
 * Installs, starts, stops, removes and health-checks the ElneNiaBacnet Windows service, and vets
 * the install directory and the BACstac port setup it relies on. Install checks the directory and
 * SID, refuses a service registered at another executable path, stops any running instance,
 * authorizes the SID, registers the service as LocalSystem if absent, records the directory and
 * versions under SOFTWARE\elneNia\BACnet, then starts it. Verify is then used to poll the
 * service's named pipe until it reports Ready with matching protocol versions.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Collections;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using System.Security.Cryptography;
namespace ElneNia.Bacnet.Service {
public static class SupportInstaller {
 public static bool Registered() {
  // Matches the exact service name across all installed services, disposing each controller as it
  // goes.
  bool found=false; foreach(ServiceController sc in ServiceController.GetServices()) using(sc) if(sc.ServiceName=="ElneNiaBacnet") found=true; return found; }
 /// <summary>
 /// Issues Stop only when the service is neither stopped nor already stopping. WaitForStatus throws
 /// if it has not stopped within 30 seconds.
 /// </summary>
 public static void Stop() { if(!Registered()) return; using(ServiceController sc=new ServiceController("ElneNiaBacnet")){ if(sc.Status!=ServiceControllerStatus.Stopped){ if(sc.Status!=ServiceControllerStatus.StopPending) sc.Stop(); sc.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(30)); } } }
 /// <summary>
 /// freshMachineBinding is taken before anything changes, so the new-machine lease setup runs only
 /// when neither the service nor machine configuration existed, not on a repair. ImagePath is
 /// unquoted and normalized before comparison. A failed service install is rolled back and the
 /// error rethrown.
 /// </summary>
 public static void Install(string sid) { InstallationSecurity.ValidateDirectory(AppDomain.CurrentDomain.BaseDirectory); bool freshMachineBinding=!Registered() && !MachineConfiguration.Exists(); MachineConfiguration.ValidateSid(sid); if(Registered()) using(RegistryKey k=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\ElneNiaBacnet")) if(!String.Equals(Path.GetFullPath(Convert.ToString(k.GetValue("ImagePath")).Trim('"')),Assembly.GetExecutingAssembly().Location,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Existing BACnet service uses another location. Repair from its registered installation."); Stop(); MachineConfiguration.Authorize(sid); if(freshMachineBinding) RemoteLeaseGuard.InitializeNewMachine(); if(!Registered()) using(ServiceProcessInstaller pi=new ServiceProcessInstaller { Account=ServiceAccount.LocalSystem }) using(ServiceInstaller si=new ServiceInstaller { ServiceName="ElneNiaBacnet", DisplayName="elneNia BACnet Support", Description="Owns the local elneNia BACnet adapter. No building is connected at startup.", StartType=ServiceStartMode.Automatic }) { pi.Context=new System.Configuration.Install.InstallContext(null,new[]{"/assemblypath="+Assembly.GetExecutingAssembly().Location}); pi.Installers.Add(si); var cfg=new Hashtable(); try { pi.Install(cfg); pi.Commit(cfg); } catch { pi.Rollback(cfg); throw; } } using(RegistryKey k=Registry.LocalMachine.CreateSubKey(@"SOFTWARE\elneNia\BACnet")) { k.SetValue("InstallDirectory",AppDomain.CurrentDomain.BaseDirectory); k.SetValue("ProtocolVersion",Protocol.Version); k.SetValue("Version",Protocol.ProductVersion); } using(ServiceController sc=new ServiceController("ElneNiaBacnet")){ sc.Start(); sc.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(30)); } }
  /// <summary>
  /// Passing false to DeleteSubKeyTree makes a missing settings key harmless, so Uninstall can be
  /// repeated.
  /// </summary>
  public static void Uninstall() { Stop(); if(Registered()) using(ServiceInstaller si=new ServiceInstaller { ServiceName="ElneNiaBacnet" }){ si.Context=new System.Configuration.Install.InstallContext(null,new string[0]); si.Uninstall(null); } Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\elneNia\BACnet",false); }
 /// <summary>
 /// Polls the service for up to 45 seconds. Connection and read failures are retried every 250 ms.
 /// An InvalidOperationException, including a NeedsRepair reply, ends the wait at once; the
 /// ObjectDisposedException of an attempt whose budget ran out is retried.
 /// </summary>
 public static void Verify() {
  DateTime deadline=DateTime.UtcNow.AddSeconds(45);
  while(DateTime.UtcNow<deadline) {
   try {
    // Each attempt gets a 2-second budget. When it expires, the token disposes the pipe, which
    // aborts a blocked write or read.
    using(var pipe=new NamedPipeClientStream(".","elneNia.BACnet.v1",PipeDirection.InOut,PipeOptions.Asynchronous,System.Security.Principal.TokenImpersonationLevel.Impersonation)) using(var cts=new CancellationTokenSource(2000)) using(cts.Token.Register(()=>pipe.Dispose())) {
     pipe.Connect(1000); Protocol.WriteAsync(pipe,new Request{ProtocolVersion=Protocol.Version,Command="GetStatus"},cts.Token).GetAwaiter().GetResult();
     var s=Protocol.ReadAsync<Status>(pipe,cts.Token).GetAwaiter().GetResult();
     // All five version fields must match. A Ready reply with any mismatch falls through and is
     // retried until the deadline.
     if(s.State==SupportState.Ready && s.ProtocolVersion==Protocol.Version && s.SessionProtocol==1 && s.LocalClientProtocol==Protocol.LocalClientProtocol && s.ProfileProtocol == Protocol.ProfileProtocol) return;
     if(s.State==SupportState.NeedsRepair) throw new InvalidOperationException(s.Detail);
    }
   } catch(ObjectDisposedException) { } catch(InvalidOperationException) { throw; } catch(Exception) { }
   Thread.Sleep(250);
  }
  // Reached when no attempt succeeded within 45 seconds.
  throw new System.TimeoutException("BACnet service did not become ready.");
 }
}
public static class InstallationSecurity {
 /// <summary>
 /// Accepts LocalSystem, the built-in Administrators group and one fixed NT SERVICE SID.
 /// </summary>
 private static bool Trusted(string sid) { return sid=="S-1-5-18" || sid=="S-1-5-32-544" || sid=="S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"; }
 public static void ValidateDirectory(string directory) {
  string full=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar), trusted=null;
  // Requires the directory to be a Program Files root or lie under one. The appended backslash
  // keeps a sibling such as "Program Files Extra" from matching.
  foreach(string pf in new[]{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}) if(!String.IsNullOrEmpty(pf) && (String.Equals(full,pf,StringComparison.OrdinalIgnoreCase) || full.StartsWith(pf.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase))) trusted=pf.TrimEnd('\\');
  if(trusted==null) throw new InvalidOperationException("BACnet service must be installed in protected Program Files, independently of a portable Router's location.");
  // Walks from the install directory up to and including the matched root. Each level must have no
  // reparse point and a trusted owner, and must have no non-inherit-only Allow rule granting an
  // untrusted principal write, delete, permission or ownership rights, or either of two raw
  // generic-right bits. Reaching the root returns successfully.
  for(DirectoryInfo d=new DirectoryInfo(full); d!=null; d=d.Parent){ if((d.Attributes&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("BACnet service path cannot contain junctions/symbolic links."); DirectorySecurity security=d.GetAccessControl(); var owner=(SecurityIdentifier)security.GetOwner(typeof(SecurityIdentifier)); if(!Trusted(owner.Value)) throw new InvalidOperationException("BACnet installation directory must have an administrative owner."); foreach(FileSystemAccessRule rule in security.GetAccessRules(true,true,typeof(SecurityIdentifier))) if(rule.AccessControlType==AccessControlType.Allow && (rule.PropagationFlags&PropagationFlags.InheritOnly)==0 && !Trusted(((SecurityIdentifier)rule.IdentityReference).Value)) { uint rights=(uint)rule.FileSystemRights, dangerous=(uint)(FileSystemRights.Write|FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership)|0x10000000u|0x40000000u; if((rights&dangerous)!=0) throw new InvalidOperationException("BACnet service path is writable by non-administrative principals. Repair installation permissions first."); } if(String.Equals(d.FullName,trusted,StringComparison.OrdinalIgnoreCase)) return; }
  // Reached only if the parent chain ends without any level's full name equalling the matched
  // root.
  throw new InvalidOperationException("Cannot verify BACnet service installation ancestry.");
 }
}
public static class BacstacConfiguration {
 /// <summary>
 /// Considers only Port_Table entries whose Nic equals AdapterOwner.Identity and whose Connected
 /// value is 1. Each such entry needs Dnet in 1..65534 and a Bip subkey on UDP 47808 with BBMD and
 /// Foreign_Device off. A missing UDP_Port counts as 47808. The IP must be empty or equal hostIp. A
 /// second matching entry throws, and no match throws the setup message. For example, one port with
 /// Dnet 5 returns 5, while Dnet 0 throws.
 /// </summary>
 public static ushort Read(string hostIp) { ushort? found=null; using(RegistryKey root=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\BACstac\Parameters\Nl\Port_Table")) { if(root!=null) foreach(string name in root.GetSubKeyNames()) using(RegistryKey k=root.OpenSubKey(name)) { Guid nic; if(!Guid.TryParse(Convert.ToString(k.GetValue("Nic")),out nic) || nic!=AdapterOwner.Identity) continue; if(Convert.ToInt32(k.GetValue("Connected",0))!=1) continue; int dnet=Convert.ToInt32(k.GetValue("Dnet",0)); using(RegistryKey bip=k.OpenSubKey(@"Bip")) { if(dnet<=0 || dnet>=65535) throw new InvalidOperationException("Configure an explicit local network number (1..65534) for elneNia BACnet in BACstac. It will be checked against the building before routing starts."); if(bip==null || Convert.ToInt32(bip.GetValue("UDP_Port",47808))!=47808 || Convert.ToInt32(bip.GetValue("Bbmd",0))!=0 || Convert.ToInt32(bip.GetValue("Foreign_Device",0))!=0) throw new InvalidOperationException("Configure elneNia BACnet as normal BACnet/IP, UDP 47808, with BBMD and Foreign Device off in BACstac."); string ip=Convert.ToString(bip.GetValue("IP","")); if(ip!="" && ip!=hostIp) throw new InvalidOperationException("BACstac's elneNia BACnet IP differs from the installed adapter IP "+hostIp+"."); } if(found!=null) throw new InvalidOperationException("Multiple active BACstac ports use the elneNia BACnet adapter. Configure exactly one local BACnet/IP port before connecting."); found=(ushort)dnet; } } if(found!=null) return found.Value; throw new InvalidOperationException("One-time BACstac setup required: select the installed elneNia BACnet adapter ("+hostIp+"), normal BACnet/IP, UDP 47808, and an explicit local BACnet network number. elneNia will check it for site conflicts; it does not edit BACstac."); }
}
}
