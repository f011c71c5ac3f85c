using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ElneNia.Bacnet.Service
{
    /// <summary>
    /// Owns the local Wintun adapter "elneNia BACnet", its IPv4 host address and one packet
    /// session. The adapter is a /30: the host is its first address, the router's peer the next
    /// one and the last the broadcast.
    /// </summary>
    public sealed class AdapterOwner : IDisposable
    {
        /// <summary>
        /// Fixed so the adapter keeps one identity across reinstalls; BACstac's port table names
        /// it as its Nic.
        /// </summary>
        public static readonly Guid Identity = new Guid("251b6a7f-bf27-4bfb-a646-a13e5efc0809");
        private const string AdapterName = "elneNia BACnet";
        private const string Address = "10.254.47.1";
        private const byte PrefixLength = 30;
        // A power of two between Wintun's 128 KiB minimum and 64 MiB maximum ring capacity.
        private const uint RingCapacity = 0x400000;
        private const int ErrorBufferOverflow = 111, ErrorNoMoreItems = 259, ErrorObjectAlreadyExists = 5010;
        private readonly CancellationToken cancel;
        private IntPtr adapter, session;
        private readonly WaitHandle readReady;
        private readonly long luid;
        public string HostIp { get { return Address; } }

        public AdapterOwner(MachineConfiguration configuration, CancellationToken cancel)
        {
            this.cancel = cancel;
            Guid identity = Identity;
            // An adapter left by an earlier run is reused; a new one is created with the fixed
            // identity.
            adapter = WintunOpenAdapter(AdapterName);
            if (adapter == IntPtr.Zero) adapter = WintunCreateAdapter(AdapterName, "elneNia", ref identity);
            if (adapter == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "The elneNia BACnet adapter could not be created.");
            try
            {
                WintunGetAdapterLUID(adapter, out luid);
                int result = WithAddressRow(row => CreateUnicastIpAddressEntry(row));
                if (result != 0 && result != ErrorObjectAlreadyExists) throw new Win32Exception(result, "The elneNia BACnet adapter address could not be assigned.");
                session = WintunStartSession(adapter, RingCapacity);
                if (session == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "The elneNia BACnet adapter session could not start.");
                readReady = new NativeEvent(WintunGetReadWaitEvent(session));
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns one IPv4 packet, or null after at most 100 ms without one, so the caller keeps
        /// ticking its session. Other packets (IPv6 and the like) are released and return null.
        /// </summary>
        public byte[] Receive()
        {
            uint size;
            IntPtr packet = WintunReceivePacket(session, out size);
            if (packet == IntPtr.Zero)
            {
                int error = Marshal.GetLastWin32Error();
                if (error != ErrorNoMoreItems) throw new Win32Exception(error, "The elneNia BACnet adapter stopped receiving.");
                WaitHandle.WaitAny(new[] { readReady, cancel.WaitHandle }, 100);
                return null;
            }
            try
            {
                byte[] copy = new byte[size];
                Marshal.Copy(packet, copy, 0, copy.Length);
                return copy.Length > 0 && (copy[0] >> 4) == 4 ? copy : null;
            }
            finally { WintunReleaseReceivePacket(session, packet); }
        }

        public void Send(byte[] packet)
        {
            IntPtr buffer = WintunAllocateSendPacket(session, (uint)packet.Length);
            if (buffer == IntPtr.Zero)
            {
                // A full ring drops this datagram, as UDP may; any other error (the adapter gone) throws.
                int error = Marshal.GetLastWin32Error();
                if (error == ErrorBufferOverflow) return;
                throw new Win32Exception(error, "The elneNia BACnet adapter could not send.");
            }
            Marshal.Copy(packet, 0, buffer, packet.Length);
            WintunSendPacket(session, buffer);
        }

        /// <summary>
        /// Looking up the host address on the adapter fails once either the adapter or the
        /// address is gone.
        /// </summary>
        public void Validate()
        {
            int result = WithAddressRow(row => GetUnicastIpAddressEntry(row));
            if (result != 0) throw new Win32Exception(result, "The elneNia BACnet adapter or its address is no longer available.");
        }

        public void Dispose()
        {
            if (session != IntPtr.Zero) { WintunEndSession(session); session = IntPtr.Zero; }
            // Closing removes an adapter this run created; BACstac finds it again by identity.
            if (adapter != IntPtr.Zero) { WintunCloseAdapter(adapter); adapter = IntPtr.Zero; }
        }

        /// <summary>
        /// Fills a MIB_UNICASTIPADDRESS_ROW (80 bytes) for the host address: the SOCKADDR_IN at
        /// offset 0, the interface LUID at 32, the prefix length at 60 and the DAD state at 64.
        /// </summary>
        private int WithAddressRow(Func<IntPtr, int> call)
        {
            IntPtr row = Marshal.AllocHGlobal(80);
            try
            {
                InitializeUnicastIpAddressEntry(row);
                Marshal.WriteInt16(row, 0, 2); // AF_INET
                Marshal.Copy(IPAddress.Parse(Address).GetAddressBytes(), 0, row + 4, 4);
                Marshal.WriteInt64(row, 32, luid);
                Marshal.WriteByte(row, 60, PrefixLength);
                Marshal.WriteInt32(row, 64, 4); // IpDadStatePreferred
                return call(row);
            }
            finally { Marshal.FreeHGlobal(row); }
        }

        private sealed class NativeEvent : WaitHandle
        {
            // The event belongs to the Wintun session, which closes it.
            public NativeEvent(IntPtr handle) { SafeWaitHandle = new SafeWaitHandle(handle, false); }
        }

        [DllImport("wintun.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr WintunCreateAdapter(string name, string tunnelType, ref Guid requestedGuid);

        [DllImport("wintun.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr WintunOpenAdapter(string name);

        [DllImport("wintun.dll")]
        private static extern void WintunCloseAdapter(IntPtr adapter);

        [DllImport("wintun.dll")]
        private static extern void WintunGetAdapterLUID(IntPtr adapter, out long luid);

        [DllImport("wintun.dll", SetLastError = true)]
        private static extern IntPtr WintunStartSession(IntPtr adapter, uint capacity);

        [DllImport("wintun.dll")]
        private static extern void WintunEndSession(IntPtr session);

        [DllImport("wintun.dll")]
        private static extern IntPtr WintunGetReadWaitEvent(IntPtr session);

        [DllImport("wintun.dll", SetLastError = true)]
        private static extern IntPtr WintunReceivePacket(IntPtr session, out uint packetSize);

        [DllImport("wintun.dll")]
        private static extern void WintunReleaseReceivePacket(IntPtr session, IntPtr packet);

        [DllImport("wintun.dll", SetLastError = true)]
        private static extern IntPtr WintunAllocateSendPacket(IntPtr session, uint packetSize);

        [DllImport("wintun.dll")]
        private static extern void WintunSendPacket(IntPtr session, IntPtr packet);

        [DllImport("iphlpapi.dll")]
        private static extern void InitializeUnicastIpAddressEntry(IntPtr row);

        [DllImport("iphlpapi.dll")]
        private static extern int CreateUnicastIpAddressEntry(IntPtr row);

        [DllImport("iphlpapi.dll")]
        private static extern int GetUnicastIpAddressEntry(IntPtr row);
    }
}
