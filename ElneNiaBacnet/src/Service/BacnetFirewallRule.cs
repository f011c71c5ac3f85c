/*
 * Keeps one named Windows Firewall rule, through the HNetCfg COM objects, that lets BACnet UDP
 * traffic pass between the host address and the address one above it on one named adapter. The
 * constructor replaces any rule of that name. AdmitPort widens the rule's local port list, tracked
 * in clientPorts. Dispose or the static RemoveStale deletes the rule by name. Each call makes its
 * own policy object and releases it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace ElneNia.Bacnet.Service
{
    public sealed class BacnetFirewallRule : IDisposable
    {
        private const string RuleName = "elneNia BACnet c4e5124b-ca57-47dd-a8bc-8205a538ba40";
        private readonly HashSet<int> clientPorts = new HashSet<int> { 47808 };

        public BacnetFirewallRule(string hostIp)
        {
            byte[] remoteBytes = IPAddress.Parse(hostIp).GetAddressBytes();
            remoteBytes[3]++;
            dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
            try
            {
                rule.Name = RuleName;
                rule.Description = "elneNia active BACnet session, virtual adapter only";
                // 17 is UDP; Profiles 7, Direction 1 and Action 1 make this an inbound allow rule
                // in every profile.
                rule.Protocol = 17;
                rule.LocalPorts = "47808";
                rule.RemotePorts = "47808";
                rule.LocalAddresses = hostIp;
                rule.RemoteAddresses = new IPAddress(remoteBytes).ToString();
                rule.Interfaces = new object[] { "elneNia BACnet" };
                rule.InterfaceTypes = "All";
                rule.Profiles = 7;
                rule.Direction = 1;
                rule.Action = 1;
                rule.EdgeTraversal = false;
                rule.Enabled = true;
                // Removing by name first keeps a rule left from an earlier run from appearing
                // twice.
                policy.Rules.Remove(RuleName);
                policy.Rules.Add(rule);
            }
            finally
            {
                Marshal.FinalReleaseComObject(rule);
                Marshal.FinalReleaseComObject(policy);
            }
        }

        public void AdmitPort(int port)
        {
            // An already admitted port returns at once, so repeats never count toward the limit of
            // 16.
            if (clientPorts.Contains(port))
            {
                return;
            }

            if (port < 1 || port > 65535 || clientPorts.Count >= 16)
            {
                throw new InvalidOperationException(
                    "Invalid or excessive local BACnet client endpoints.");
            }

            dynamic policy = Activator.CreateInstance(
                Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            dynamic rule = null;

            try
            {
                rule = policy.Rules.Item(RuleName);

                // Local ports become the sorted list, e.g. 47808 plus 50000 gives "47808,50000".
                // The set changes only after this succeeds, so a failed COM call leaves it
                // unchanged.
                rule.LocalPorts = string.Join(",",
                    clientPorts.Concat(new[] { port })
                        .OrderBy(p => p));

                clientPorts.Add(port);
            }
            finally
            {
                if (rule != null)
                {
                    Marshal.FinalReleaseComObject(rule);
                }

                Marshal.FinalReleaseComObject(policy);
            }
        }

        public void Dispose()
        {
            RemoveStale();
        }

        /// <summary>
        /// Static, so it needs no instance and can clear a leftover rule before a new one is built.
        /// </summary>
        public static void RemoveStale()
        {
            dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            try { policy.Rules.Remove(RuleName); }
            finally { Marshal.FinalReleaseComObject(policy); }
        }
    }
}
