using System;
using System.Linq;
using System.Security.Principal;
using Microsoft.Win32;

namespace ElneNia.Bacnet.Service
{
    /// <summary>
    /// Machine settings kept in the key the installer writes: the Windows users allowed on the
    /// pipe, the adapter's local BACnet network number and an optional administrator allow-list of
    /// Mesh servers.
    /// </summary>
    public sealed class MachineConfiguration
    {
        private const string KeyPath = @"SOFTWARE\elneNia\BACnet";
        public string[] AuthorizedSids { get; private set; }
        public ushort? LocalNetwork { get; private set; }
        private string[] allowedServers;

        public static bool Exists()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath)) return key != null;
        }

        /// <summary>
        /// Only account SIDs (a domain or machine user, S-1-5-21-...) can own a Router session;
        /// well-known and malformed identities are refused.
        /// </summary>
        public static void ValidateSid(string sid)
        {
            SecurityIdentifier identifier;
            try { identifier = new SecurityIdentifier(sid); }
            catch (Exception error) when (error is ArgumentException || error is FormatException) { throw new ArgumentException("Invalid Windows user SID."); }
            if (!identifier.IsAccountSid()) throw new ArgumentException("The SID must identify a Windows user account.");
        }

        /// <summary>
        /// Adds the user to the authorized list; users already there are kept, so a repair never
        /// removes access from another user.
        /// </summary>
        public static void Authorize(string sid)
        {
            ValidateSid(sid);
            string value = new SecurityIdentifier(sid).Value;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                string[] current = key.GetValue("AuthorizedSids") as string[] ?? new string[0];
                if (Array.IndexOf(current, value) < 0) key.SetValue("AuthorizedSids", current.Concat(new[] { value }).ToArray(), RegistryValueKind.MultiString);
            }
        }

        /// <summary>
        /// A missing key, no authorized user or an invalid saved value throws, which the service
        /// reports as needing repair.
        /// </summary>
        public static MachineConfiguration Load()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath))
            {
                if (key == null) throw new InvalidOperationException("BACnet machine configuration is missing.");
                string[] sids = key.GetValue("AuthorizedSids") as string[];
                if (sids == null || sids.Length == 0) throw new InvalidOperationException("No Windows user is authorized for BACnet support.");
                foreach (string sid in sids) ValidateSid(sid);
                object saved = key.GetValue("LocalNetwork");
                int network = saved == null ? 0 : Convert.ToInt32(saved);
                if (saved != null && (network < 1 || network > 65534)) throw new InvalidOperationException("Saved local BACnet network number is invalid.");
                return new MachineConfiguration
                {
                    AuthorizedSids = sids,
                    LocalNetwork = saved == null ? null : (ushort)network,
                    allowedServers = (key.GetValue("AllowedServers") as string[] ?? new string[0]).Select(Normalize).Where(s => s.Length != 0).ToArray()
                };
            }
        }

        /// <summary>
        /// A saved number is kept. Otherwise BACstac's configured number is used as it is, so
        /// BACstac stays its owner; with neither, a number in 1..65534 is picked and saved.
        /// </summary>
        public void EnsureLocalNetwork(ushort? existing)
        {
            if (LocalNetwork.HasValue) return;
            if (existing.HasValue) { LocalNetwork = existing; return; }
            ushort picked = (ushort)new Random().Next(1, 65535);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
                key.SetValue("LocalNetwork", (int)picked, RegistryValueKind.DWord);
            LocalNetwork = picked;
        }

        /// <summary>
        /// With an administrator's AllowedServers list in the key, only those servers may be
        /// connected; without one, every server that SiteConfiguration.Validate accepted passes.
        /// </summary>
        public void ValidateServer(string server)
        {
            if (allowedServers.Length != 0 && Array.IndexOf(allowedServers, Normalize(server)) < 0)
                throw new InvalidOperationException("This Mesh server is not allowed by the BACnet policy of this PC.");
        }

        // The same normalization as the Router's profile store: trimmed, no trailing slash,
        // lower case.
        private static string Normalize(string server) { return (server ?? "").Trim().TrimEnd('/').ToLowerInvariant(); }
    }
}
