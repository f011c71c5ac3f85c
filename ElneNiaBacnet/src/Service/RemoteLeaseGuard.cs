using System;
using Microsoft.Win32;

namespace ElneNia.Bacnet.Service
{
    /// <summary>
    /// Persists the reconnect wait of the last remote session, so it survives a service restart.
    /// A session still marked open when the service starts again died without a confirmed remote
    /// close, so the agent's lease is waited out first.
    /// </summary>
    public sealed class RemoteLeaseGuard
    {
        private const string KeyPath = @"SOFTWARE\elneNia\BACnet\RemoteLease";
        /// <summary>
        /// Matches the wait ActiveBacnetSession sets when a remote close is unconfirmed: longer
        /// than the agent's 35-second heartbeat lease.
        /// </summary>
        private const int AgentLeaseSeconds = 40;
        public DateTime NotBefore { get; private set; }

        /// <summary>
        /// Called only for a fresh machine binding, so nothing can be left of an earlier session.
        /// </summary>
        public static void InitializeNewMachine()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                key.SetValue("NotBeforeUtc", DateTime.MinValue.Ticks, RegistryValueKind.QWord);
                key.SetValue("SessionOpen", 0, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// A missing record throws: without it the service cannot tell whether a session was left
        /// open, so it reports that it needs repair.
        /// </summary>
        public static RemoteLeaseGuard OpenMachine()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath))
            {
                if (key == null || key.GetValue("NotBeforeUtc") == null || key.GetValue("SessionOpen") == null)
                    throw new InvalidOperationException("BACnet remote lease record is missing.");
                var guard = new RemoteLeaseGuard { NotBefore = new DateTime(Convert.ToInt64(key.GetValue("NotBeforeUtc")), DateTimeKind.Utc) };
                // The wait only moves later, so a stored wait beyond the lease is kept.
                DateTime leaseEnd = DateTime.UtcNow.AddSeconds(AgentLeaseSeconds);
                if (Convert.ToInt32(key.GetValue("SessionOpen")) != 0)
                {
                    if (leaseEnd > guard.NotBefore) guard.NotBefore = leaseEnd;
                    // Stored and unmarked, so only the start right after the unclean stop waits.
                    guard.Released(guard.NotBefore);
                }
                return guard;
            }
        }

        /// <summary>
        /// Marked before the session opens, so a crash while it is open is seen on the next start.
        /// </summary>
        public void BeforeOpen()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath)) key.SetValue("SessionOpen", 1, RegistryValueKind.DWord);
        }

        public void Released(DateTime notBefore)
        {
            NotBefore = notBefore;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                key.SetValue("NotBeforeUtc", notBefore.Ticks, RegistryValueKind.QWord);
                key.SetValue("SessionOpen", 0, RegistryValueKind.DWord);
            }
        }
    }
}
