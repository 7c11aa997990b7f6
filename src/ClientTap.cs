using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace IxneVio
{
    /// <summary>
    /// Connects this PC to the cloud network: the TAP-Windows adapter (tap0901) in TUN mode, the
    /// routes through the IP helper API, and the tunnel to the server that carries the adapter's
    /// packets. connectAction reports 0, or -1 (no adapter), -2 (system error), -3 (adapter setup
    /// failed), -4 (handshake or parameters refused), 10016 (no server reachable).
    /// </summary>
    public class ClientTap
    {
        public delegate void MessageEventHandler(int code);

        private const uint TAP_IOCTL_SET_MEDIA_STATUS = 0x220018;
        private const uint TAP_IOCTL_CONFIG_DHCP_MASQ = 0x22001C;
        private const uint TAP_IOCTL_CONFIG_DHCP_SET_OPT = 0x220024;
        private const uint TAP_IOCTL_CONFIG_TUN = 0x220028;
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_ATTRIBUTE_SYSTEM = 0x4;
        private const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        private const int ERROR_IO_PENDING = 997;
        private const uint DHCP_LEASE_SECONDS = 31536000;
        private const int BUFFER = 1600;

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileW")]
        private static extern IntPtr CreateFile(String name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr device, uint code, byte[] input, int inputSize, byte[] output, int outputSize, out int returned, IntPtr overlapped);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool ReadFile(IntPtr file, IntPtr buffer, int size, out int read, IntPtr overlapped);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool WriteFile(IntPtr file, IntPtr buffer, int size, out int written, IntPtr overlapped);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool GetOverlappedResult(IntPtr file, IntPtr overlapped, out int transferred, bool wait);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateEventW")]
        private static extern IntPtr CreateEvent(IntPtr security, bool manualReset, bool initialState, String name);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        public VpnStream vpnStream;

        private MessageEventHandler messageCallback;
        private String server;
        private String relayServer;
        private List<String> servers = new List<String>();
        private String routes = "";
        private String disableRoutes = "";
        private String excludeRoutes = "";
        private String username;
        private String session;
        private UInt64 sessionId;
        private String ip;
        private String gateway;
        private String cidr;
        private String dns;
        private String key;
        private String nonce;
        private String algorithm;

        private IntPtr tap = IntPtr.Zero;
        private uint tapIndex;
        private String defaultGateway;
        private readonly object routeLock = new object();
        private readonly List<uint[]> serverRoutes = new List<uint[]>();
        private readonly List<uint[]> addedRoutes = new List<uint[]>();
        private volatile bool stopping;

        public void setMessageCallback(MessageEventHandler callback)
        {
            messageCallback = callback;
        }

        /// <summary>
        /// Starts a new server list with the server to connect to.
        /// </summary>
        public void setServer(String server)
        {
            this.server = server;
            this.relayServer = null;
            this.servers = new List<String> { server };
        }

        public void addServer(String server)
        {
            servers.Add(server);
        }

        /// <summary>
        /// The relay is tried when the server can't be reached.
        /// </summary>
        public void setRelayServer(String relay)
        {
            relayServer = relay;
            servers.Add(relay);
        }

        /// <summary>
        /// Comma-separated CIDR lists: routes go through the tunnel, droutes are withdrawn from
        /// the adapter. rkey and dkey only name the lists on the server.
        /// </summary>
        public void setRoutes(String routes, String rkey, String droutes, String dkey)
        {
            this.routes = routes;
            this.disableRoutes = droutes;
        }

        /// <summary>
        /// Routes kept on the original gateway; null for none.
        /// </summary>
        public void addExcludeRoutes(String routes)
        {
            excludeRoutes = routes ?? "";
        }

        public void initConnection(String username, String session, UInt64 sessionId, String ip, String gateway, String cidr, String dns, String key, String nonce, String algorithm)
        {
            this.username = username;
            this.session = session;
            this.sessionId = sessionId;
            this.ip = ip;
            this.gateway = gateway;
            this.cidr = cidr;
            this.dns = dns;
            this.key = key;
            this.nonce = nonce;
            this.algorithm = algorithm;
        }

        /// <summary>
        /// Connects on a worker thread and hands the result to callback on the caller's (UI)
        /// thread. A failure leaves no route or open device behind.
        /// </summary>
        public void connectAction(Action<int> callback)
        {
            SynchronizationContext ui = SynchronizationContext.Current;
            startThread(() =>
            {
                int ret = connectWork();
                if (ui != null)
                {
                    ui.Post(state => callback(ret), null);
                }
                else
                {
                    callback(ret);
                }
            });
        }

        private int connectWork()
        {
            byte[] keyBytes;
            byte[] nonceBytes;
            uint address, gatewayAddress, mask;
            try
            {
                keyBytes = Encoding.ASCII.GetBytes(key);
                nonceBytes = hex(nonce);
                address = iphlpapi.IPAddressToNumber(ip);
                gatewayAddress = iphlpapi.IPAddressToNumber(gateway);
                mask = prefixMask(int.Parse(cidr));
            }
            catch (Exception)
            {
                return -4;
            }
            if (algorithm != "chacha20" || keyBytes.Length != 32 || nonceBytes.Length != 12)
            {
                return -4;
            }
            stopping = false;
            VpnStream stream = null;
            try
            {
                if (!openAdapter())
                {
                    return -1;
                }
                try
                {
                    setupAdapter(address, mask, gatewayAddress);
                }
                catch (ExternalException)
                {
                    closeAdapter();
                    return -3;
                }
                stream = VpnStream.Connect(server) ?? VpnStream.Connect(relayServer);
                if (stream == null)
                {
                    closeAdapter();
                    return 10016;
                }
                if (!stream.Handshake(sessionId, session, username, keyBytes, nonceBytes))
                {
                    stream.Close();
                    closeAdapter();
                    return -4;
                }
                addRoutes(gatewayAddress);
                vpnStream = stream;
                startThread(() => tunnelToAdapter(stream));
                startThread(() => adapterToTunnel(stream));
                return 0;
            }
            catch (Exception)
            {
                removeRoutes();
                if (stream != null)
                {
                    stream.Close();
                }
                vpnStream = null;
                closeAdapter();
                return -2;
            }
        }

        private static void startThread(ThreadStart work)
        {
            Thread thread = new Thread(work);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// The TAP adapter is the listed adapter whose \\.\Global\{GUID}.tap device opens.
        /// </summary>
        private bool openAdapter()
        {
            foreach (iphlpapi.IP_ADAPTER_INDEX_MAP adapter in iphlpapi.GetAdapters())
            {
                int brace = adapter.Name.IndexOf('{');
                if (brace < 0)
                {
                    continue;
                }
                IntPtr handle = CreateFile(@"\\.\Global\" + adapter.Name.Substring(brace) + ".tap", GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, FILE_ATTRIBUTE_SYSTEM | FILE_FLAG_OVERLAPPED, IntPtr.Zero);
                if (handle != IntPtr.Zero && handle != new IntPtr(-1))
                {
                    tap = handle;
                    tapIndex = adapter.Index;
                    return true;
                }
            }
            return false;
        }

        private void setupAdapter(uint address, uint mask, uint gatewayAddress)
        {
            ioctl(TAP_IOCTL_SET_MEDIA_STATUS, words(1));
            ioctl(TAP_IOCTL_CONFIG_TUN, words(address, address & mask, mask));
            ioctl(TAP_IOCTL_CONFIG_DHCP_MASQ, words(address, mask, gatewayAddress, DHCP_LEASE_SECONDS));
            List<uint> servers = split(dns).Select(iphlpapi.IPAddressToNumber).ToList();
            if (servers.Count > 0)
            {
                byte[] option = new byte[2 + 4 * servers.Count];
                option[0] = 6;
                option[1] = (byte)(4 * servers.Count);
                Buffer.BlockCopy(words(servers.ToArray()), 0, option, 2, 4 * servers.Count);
                ioctl(TAP_IOCTL_CONFIG_DHCP_SET_OPT, option);
            }
            iphlpapi.MIB_IPINTERFACE_ROW row = iphlpapi.GetInterface(tapIndex);
            row.UseAutomaticMetric = 0;
            row.Metric = 1;
            row.SitePrefixLength = 0;
            iphlpapi.SetInterface(row);
        }

        private void ioctl(uint code, byte[] input)
        {
            int returned;
            byte[] output = new byte[input.Length];
            if (!DeviceIoControl(tap, code, input, input.Length, output, output.Length, out returned, IntPtr.Zero))
            {
                throw new ExternalException("DeviceIoControl failed", Marshal.GetLastWin32Error());
            }
        }

        private static byte[] words(params uint[] values)
        {
            byte[] bytes = new byte[4 * values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                BitConverter.GetBytes(values[i]).CopyTo(bytes, 4 * i);
            }
            return bytes;
        }

        private void closeAdapter()
        {
            if (tap != IntPtr.Zero)
            {
                int returned;
                byte[] off = words(0);
                DeviceIoControl(tap, TAP_IOCTL_SET_MEDIA_STATUS, off, off.Length, off, off.Length, out returned, IntPtr.Zero);
                CloseHandle(tap);
                tap = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Server host routes and exclude routes through the original default gateway, the
        /// network's routes through the tunnel gateway on the adapter; droutes withdrawn.
        /// </summary>
        private void addRoutes(uint gatewayAddress)
        {
            lock (routeLock)
            {
                defaultGateway = iphlpapi.GetGatewayFromRouteTable();
                uint original = iphlpapi.IPAddressToNumber(defaultGateway);
                uint index;
                iphlpapi.GetBestInterface(original, out index);
                foreach (String host in servers)
                {
                    addRoute(serverRoutes, hostAddress(host), 0xFFFFFFFF, original, index);
                }
                foreach (String route in split(excludeRoutes))
                {
                    addRoute(addedRoutes, route, original, index);
                }
                foreach (String route in split(routes))
                {
                    addRoute(addedRoutes, route, gatewayAddress, tapIndex);
                }
                foreach (String route in split(disableRoutes))
                {
                    uint[] r = cidrRoute(route);
                    iphlpapi.deleteIpForwardEntry(r[0], r[1], gatewayAddress, tapIndex);
                }
            }
        }

        private static void addRoute(List<uint[]> added, String cidr, uint nextHop, uint ifIndex)
        {
            uint[] r = cidrRoute(cidr);
            addRoute(added, r[0], r[1], nextHop, ifIndex);
        }

        /// <summary>
        /// Only a route that this call created is kept for removal, so one that was there before
        /// stays.
        /// </summary>
        private static void addRoute(List<uint[]> added, uint dest, uint mask, uint nextHop, uint ifIndex)
        {
            if (iphlpapi.createIpForwardEntry(dest, mask, nextHop, ifIndex, (int)iphlpapi.GetInterface(ifIndex).Metric) == 0)
            {
                added.Add(new uint[] { dest, mask, nextHop, ifIndex });
            }
        }

        /// <summary>
        /// "10.8.0.0/16" as destination and mask; an address alone is a host route.
        /// </summary>
        private static uint[] cidrRoute(String cidr)
        {
            String[] parts = cidr.Split('/');
            uint mask = prefixMask(parts.Length > 1 ? int.Parse(parts[1]) : 32);
            return new uint[] { iphlpapi.IPAddressToNumber(parts[0]) & mask, mask };
        }

        private void removeRoutes()
        {
            lock (routeLock)
            {
                foreach (uint[] r in serverRoutes.Concat(addedRoutes))
                {
                    iphlpapi.deleteIpForwardEntry(r[0], r[1], r[2], r[3]);
                }
                serverRoutes.Clear();
                addedRoutes.Clear();
            }
        }

        /// <summary>
        /// A network-order mask for a prefix length.
        /// </summary>
        private static uint prefixMask(int prefix)
        {
            uint hostOrder = prefix <= 0 ? 0 : 0xFFFFFFFF << (32 - prefix);
            return (uint)IPAddress.HostToNetworkOrder((int)hostOrder);
        }

        private static uint hostAddress(String server)
        {
            String host = server.Substring(0, server.LastIndexOf(':'));
            IPAddress address = Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            return BitConverter.ToUInt32(address.GetAddressBytes(), 0);
        }

        private static IEnumerable<String> split(String list)
        {
            return (list ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);
        }

        private static byte[] hex(String text)
        {
            byte[] bytes = new byte[text.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(text.Substring(2 * i, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// Server frames: data goes to the adapter, event codes to the message callback.
        /// </summary>
        private void tunnelToAdapter(VpnStream stream)
        {
            carry((overlapped, buffer) =>
            {
                byte[] payload;
                byte type = stream.Receive(out payload);
                if (type == VpnStream.DATA && payload.Length <= BUFFER)
                {
                    Marshal.Copy(payload, 0, buffer, payload.Length);
                    int written;
                    return WriteFile(tap, buffer, payload.Length, out written, overlapped) || completed(overlapped, out written);
                }
                if (type == VpnStream.EVENT && payload.Length == 4 && messageCallback != null)
                {
                    messageCallback((payload[0] << 24) | (payload[1] << 16) | (payload[2] << 8) | payload[3]);
                }
                return true;
            });
        }

        private void adapterToTunnel(VpnStream stream)
        {
            carry((overlapped, buffer) =>
            {
                int read;
                if (stopping || !(ReadFile(tap, buffer, BUFFER, out read, overlapped) || completed(overlapped, out read)))
                {
                    return false;
                }
                byte[] packet = new byte[read];
                Marshal.Copy(buffer, packet, 0, read);
                stream.SendData(packet);
                return true;
            });
        }

        /// <summary>
        /// Repeats step with its own overlapped structure and packet buffer until it returns
        /// false or the tunnel closes.
        /// </summary>
        private static void carry(Func<IntPtr, IntPtr, bool> step)
        {
            IntPtr overlapped = newOverlapped();
            IntPtr buffer = Marshal.AllocHGlobal(BUFFER);
            try
            {
                while (step(overlapped, buffer))
                {
                }
            }
            catch (System.IO.IOException)
            {
            }
            finally
            {
                freeOverlapped(overlapped);
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Waits for an overlapped read or write that is still pending.
        /// </summary>
        private bool completed(IntPtr overlapped, out int transferred)
        {
            transferred = 0;
            return Marshal.GetLastWin32Error() == ERROR_IO_PENDING && GetOverlappedResult(tap, overlapped, out transferred, true);
        }

        private static IntPtr newOverlapped()
        {
            int size = Marshal.SizeOf(typeof(NativeOverlapped));
            IntPtr overlapped = Marshal.AllocHGlobal(size);
            NativeOverlapped o = new NativeOverlapped();
            o.EventHandle = CreateEvent(IntPtr.Zero, true, false, null);
            Marshal.StructureToPtr(o, overlapped, false);
            return overlapped;
        }

        private static void freeOverlapped(IntPtr overlapped)
        {
            CloseHandle(Marshal.PtrToStructure<NativeOverlapped>(overlapped).EventHandle);
            Marshal.FreeHGlobal(overlapped);
        }

        /// <summary>
        /// Whether the system reports the adapter connected.
        /// </summary>
        public bool checkNetworkOK()
        {
            try
            {
                return iphlpapi.GetInterface(tapIndex).Connected != 0;
            }
            catch (ExternalException)
            {
                return false;
            }
        }

        public bool CheckStream()
        {
            VpnStream stream = vpnStream;
            return stream != null && stream.IsOpen;
        }

        /// <summary>
        /// Moves the server routes to the current default gateway; nothing while no tunnel is up.
        /// </summary>
        public void resetServerRoutes()
        {
            lock (routeLock)
            {
                if (vpnStream == null)
                {
                    return;
                }
                String current = iphlpapi.GetGatewayFromRouteTable();
                if (current == defaultGateway)
                {
                    return;
                }
                uint original = iphlpapi.IPAddressToNumber(current);
                uint index;
                iphlpapi.GetBestInterface(original, out index);
                List<uint[]> moved = new List<uint[]>();
                foreach (uint[] r in serverRoutes)
                {
                    iphlpapi.deleteIpForwardEntry(r[0], r[1], r[2], r[3]);
                    addRoute(moved, r[0], r[1], original, index);
                }
                serverRoutes.Clear();
                serverRoutes.AddRange(moved);
                defaultGateway = current;
            }
        }

        /// <summary>
        /// Closes the tunnel and the adapter, which ends both packet threads, and removes the
        /// routes that connect added.
        /// </summary>
        public void disconnectAction()
        {
            stopping = true;
            VpnStream stream = vpnStream;
            vpnStream = null;
            if (stream != null)
            {
                stream.Close();
            }
            removeRoutes();
            closeAdapter();
        }
    }
}
