/*
 * Wraps the Windows IP Helper library to read and change the IPv4 routing table, read and write
 * per-interface IP settings, and list adapters. Native tables come back as a 4-byte count followed
 * by fixed-size rows. The readers first size a buffer, then fill it with a second call, read the
 * count, and step a pointer row by row, copying each row into managed structs before freeing the
 * buffer. The route and interface helpers build a native row in managed code and either copy it to
 * unmanaged memory or pass it by ref. They then return the native result code or throw on it.
 * Route addresses are uint values with the first octet in the lowest byte, the form
 * IPAddressToNumber produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace IxneVio {
    /// <summary>
    /// Holder for the P/Invoke declarations, the marshalling structs they take, and static helpers
    /// that pair each native call with its buffer handling; no state is kept between calls.
    /// </summary>
    internal class iphlpapi {
        /// <summary>
        /// Address-family value written into MIB_IPINTERFACE_ROW.Family; the interface helpers here
        /// set only AF_INET, so they address the IPv4 settings of an interface.
        /// </summary>
        internal const ushort AF_INET = 2;
        internal const ushort AF_INET6 = 23;

        /// <summary>
        /// Values for RouterDiscoveryBehavior; the -1 member is the native sentinel for leaving the
        /// setting as it is when a row is written back.
        /// </summary>
        [ComVisible(false)]
        internal enum NL_ROUTER_DISCOVERY_BEHAVIOR {
            RouterDiscoveryDisabled = 0x00,
            RouterDiscoveryEnabled = 0x01,
            RouterDiscoveryDhcp = 0x02,
            RouterDiscoveryUnchanged = -1
        }

        /// <summary>
        /// Values for LinkLocalAddressBehavior, with the same -1 sentinel as the router-discovery
        /// enum.
        /// </summary>
        [ComVisible(false)]
        internal enum NL_LINK_LOCAL_ADDRESS_BEHAVIOR {
            LinkLocalAlwaysOff = 0x00,
            LinkLocalDelayed = 0x01,
            LinkLocalAlwaysOn = 0x02,
            LinkLocalUnchanged = -1
        }

        /// <summary>
        /// Operational states stored in MIB_IFROW.dwOperStatus; the numbers must match the native
        /// values because the field is marshalled as a plain 4-byte integer.
        /// </summary>
        internal enum INTERNAL_IF_OPER_STATUS {
            IF_OPER_STATUS_NON_OPERATIONAL = 0,
            IF_OPER_STATUS_UNREACHABLE = 1,
            IF_OPER_STATUS_DISCONNECTED = 2,
            IF_OPER_STATUS_CONNECTING = 3,
            IF_OPER_STATUS_CONNECTED = 4,
            IF_OPER_STATUS_OPERATIONAL = 5
        }

        /// <summary>
        /// Managed shape of a per-interface row holding name, hardware address, status and traffic
        /// counters.
        /// </summary>
        [ComVisible(false)]
        internal struct MIB_IFROW {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] internal char[] wszName;
            internal uint dwIndex;
            internal uint dwType;
            internal int dwMtu;
            internal int dwSpeed;
            internal int dwPhysAddrLen;
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)] internal byte[] bPhysAddr;
            internal int dwAdminStatus;
            internal INTERNAL_IF_OPER_STATUS dwOperStatus;
            internal int dwLastChange;
            internal int dwInOctets;
            internal int dwInUcastPkts;
            internal int dwInNUcastPkts;
            internal int dwInDiscards;
            internal int dwInErrors;
            internal int dwInUnknownProtos;
            internal int dwOutOctets;
            internal int dwOutUcastPkts;
            internal int dwOutNUcastPkts;
            internal int dwOutDiscards;
            internal int dwOutErrors;
            internal int dwOutQLen;
            internal int dwDescrLen;
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 256)] internal byte[] bDescr;
        };

        /// <summary>
        /// Two-call pattern: with a zero pointer it writes the needed byte count into pdwSize, and
        /// a second call with a buffer of that size fills it; bOrder true asks for the rows sorted.
        /// </summary>
        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        public static extern int GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);

        /// <summary>
        /// Pointer overload, used by DeleteRoute with a row already copied into unmanaged memory;
        /// the ref overload below is used when the row is built in managed code.
        /// </summary>
        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        public static extern int DeleteIpForwardEntry(IntPtr pRoute);

        /// <summary>
        /// Adds the route described by the row and returns a Win32 error code, zero on success.
        /// </summary>
        [DllImport("Iphlpapi.dll")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern int CreateIpForwardEntry(ref MIB_IPFORWARDROW pRoute);

        [DllImport("Iphlpapi.dll")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern int DeleteIpForwardEntry(ref MIB_IPFORWARDROW pRoute);

        /// <summary>
        /// Sized with the same two-call pattern as GetIpForwardTable; GetAdapters walks the filled
        /// buffer.
        /// </summary>
        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        public static extern int GetInterfaceInfo(IntPtr pIfTable, ref int dwOutBufLen);

        /// <summary>
        /// Gives the index of the interface the system would use to reach dwDestAddr, an address in
        /// the same byte order as the route rows.
        /// </summary>
        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        public static extern int GetBestInterface(uint dwDestAddr, out uint pdwBestIfIndex);

        /// <summary>
        /// One row of GetInterfaceInfo's table: the index and a name such as
        /// "\DEVICE\TCPIP_{GUID}". Rows follow the table's 4-byte count.
        /// </summary>
        [ComVisible(false)]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct IP_ADAPTER_INDEX_MAP {
            /// <summary>
            /// Interface index, the same number route rows hold in dwForwardIfIndex and the
            /// interface helpers take.
            /// </summary>
            internal uint Index;
            /// <summary>
            /// Stored inline as 128 UTF-16 characters, so each row is 4 + 256 = 260 bytes, the step
            /// GetAdapters advances by.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] internal string Name;
        }

        /// <summary>
        /// Works on the buffer in place: the caller fills Family and InterfaceIndex, and the native
        /// side overwrites the rest of the row.
        /// </summary>
        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        private static extern uint GetIpInterfaceEntry(IntPtr pRoute);

        /// <summary>
        /// Writes the row's settable fields back to the interface named by its Family and
        /// InterfaceIndex.
        /// </summary>
        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        private static extern int SetIpInterfaceEntry(IntPtr Row);

        /// <summary>
        /// Fills a row with default values; InitInterface calls it before setting the family and
        /// index.
        /// </summary>
        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        private static extern int InitializeIpInterfaceEntry(IntPtr Row);


        /// <summary>
        /// Explicit offsets mirror the native layout byte for byte, gaps included. Family at 0 is
        /// padded out to 8 so the 8-byte InterfaceLuid is aligned, and ZoneIndices runs 16 x 4
        /// bytes from 80 to 144, where SitePrefixLength begins. Marshal.SizeOf of this struct sizes
        /// every buffer the interface helpers allocate, so a wrong offset shifts every later field.
        /// </summary>
        [ComVisible(false)]
        [StructLayout(LayoutKind.Explicit, Pack = 8, CharSet = CharSet.Auto)]
        internal struct MIB_IPINTERFACE_ROW {
            [MarshalAs(UnmanagedType.U2)] [FieldOffset(0)] internal ushort Family;
            [MarshalAs(UnmanagedType.U8)] [FieldOffset(8)] internal ulong InterfaceLuid;
            [MarshalAs(UnmanagedType.U4)] [FieldOffset(16)] internal uint InterfaceIndex;
            [MarshalAs(UnmanagedType.U4)] [FieldOffset(20)] internal uint MaxReassemblySize;
            [MarshalAs(UnmanagedType.U8)] [FieldOffset(24)] internal ulong InterfaceIdentifier;

            [MarshalAs(UnmanagedType.U4)]
            [FieldOffset(32)]
            internal uint MinRouterAdvertisementInterval;

            [MarshalAs(UnmanagedType.U4)]
            [FieldOffset(36)]
            internal uint MaxRouterAdvertisementInterval;

            [MarshalAs(UnmanagedType.U1)] [FieldOffset(40)] internal byte AdvertisingEnabled;
            [MarshalAs(UnmanagedType.U1)] [FieldOffset(41)] internal byte ForwardingEnabled;
            [MarshalAs(UnmanagedType.U1)] [FieldOffset(42)] internal byte WeakHostSend;
            [MarshalAs(UnmanagedType.U1)] [FieldOffset(43)] internal byte WeakHostReceive;
            [MarshalAs(UnmanagedType.U1)] [FieldOffset(44)] internal byte UseAutomaticMetric;

            [MarshalAs(UnmanagedType.U1)]
            [FieldOffset(45)]
            internal byte UseNeighborUnreachabilityDetection;

            [MarshalAs(UnmanagedType.U1)]
            [FieldOffset(46)]
            internal byte ManagedAddressConfigurationSupported;

            [MarshalAs(UnmanagedType.U1)]
            [FieldOffset(47)]
            internal byte OtherStatefulConfigurationSupported;

            [MarshalAs(UnmanagedType.U1)] [FieldOffset(48)] internal byte AdvertiseDefaultRoute;
            /// <summary>
            /// Marshalled as a 4-byte signed value so the -1 sentinel survives the round trip.
            /// </summary>
            [MarshalAs(UnmanagedType.I4)] [FieldOffset(52)] internal NL_ROUTER_DISCOVERY_BEHAVIOR RouterDiscoveryBehavior;
            [MarshalAs(UnmanagedType.U4)] [FieldOffset(56)] internal uint DadTransmits;
            [MarshalAs(UnmanagedType.U4)] [FieldOffset(60)] internal uint BaseReachableTime;
            [MarshalAs(UnmanagedType.U4)] [FieldOffset(64)] internal uint RetransmitTime;
            [MarshalAs(UnmanagedType.U4)] [FieldOffset(68)] internal uint PathMtuDiscoveryTimeout;

            [MarshalAs(UnmanagedType.I4)]
            [FieldOffset(72)]
            internal NL_LINK_LOCAL_ADDRESS_BEHAVIOR LinkLocalAddressBehavior;

            [MarshalAs(UnmanagedType.I4)]
            [FieldOffset(76)]
            internal uint LinkLocalAddressTimeout;

            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U4, SizeConst = 16)]
            [FieldOffset(80)]
            internal uint[] ZoneIndices;

            [MarshalAs(UnmanagedType.U4)]
            [FieldOffset(144)]
            internal uint SitePrefixLength;

            [MarshalAs(UnmanagedType.U4)] [FieldOffset(148)] internal uint Metric;
            [MarshalAs(UnmanagedType.U4)] [FieldOffset(152)] internal uint NlMtu;
            /// <summary>
            /// The readonly fields are reported by GetIpInterfaceEntry; code here can read them but
            /// not assign them.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)] [FieldOffset(156)] internal readonly byte Connected;
            [MarshalAs(UnmanagedType.U1)] [FieldOffset(157)] internal readonly byte SupportsWakeUpPatterns;

            [MarshalAs(UnmanagedType.U1)]
            [FieldOffset(158)]
            internal readonly byte SupportsNeighborDiscovery;

            [MarshalAs(UnmanagedType.U1)]
            [FieldOffset(159)]
            internal readonly byte SupportsRouterDiscovery;

            [MarshalAs(UnmanagedType.U4)]
            [FieldOffset(160)]
            internal readonly uint ReachableTime;

            [MarshalAs(UnmanagedType.U1)] [FieldOffset(164)] internal readonly byte TransmitOffload;
            [MarshalAs(UnmanagedType.U1)] [FieldOffset(165)] internal readonly byte ReceiveOffload;
            [MarshalAs(UnmanagedType.U1)] [FieldOffset(166)] internal byte DisableDefaultRoutes;
        }


        /// <summary>
        /// Header shape for a table of interface rows: the count followed by a one-element array,
        /// so marshalling it alone reads only the first row.
        /// </summary>
        [ComVisible(false)]
        [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Auto)]
        internal struct MIB_IPINTERFACE_TABLE {
            internal uint NumEntries; 
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.Struct, SizeConst = 1)] internal MIB_IPINTERFACE_ROW[] Table;
        }

        /// <summary>
        /// Result type of ReadIPForwardTable; the marshaller fills Table with one row, and
        /// ReadIPForwardTable replaces it with an array of Size rows.
        /// </summary>
        [ComVisible(false)]
        [StructLayout(LayoutKind.Sequential)]
        public struct IPForwardTable {
            public uint Size;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)] public MIB_IPFORWARDROW[] Table;
        }

        /// <summary>
        /// GetCurrentForwardTable reads only dwNumEntries from this header, then walks the rows
        /// itself.
        /// </summary>
        [ComVisible(false)]
        [StructLayout(LayoutKind.Sequential)]
        internal struct MIB_IPFORWARDTABLE {
            internal readonly uint dwNumEntries;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = UnmanagedType.Struct)]
            internal readonly MIB_IPFORWARDROW[] table;
        }

        /// <summary>
        /// Fourteen 4-byte fields, 56 bytes per row, which is the stride both table readers step
        /// by.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_IPFORWARDROW {
            public uint dwForwardDest;
            public uint dwForwardMask;
            public uint dwForwardPolicy;
            public uint dwForwardNextHop;
            public uint dwForwardIfIndex;
            public uint dwForwardType;
            public uint dwForwardProto;
            public uint dwForwardAge;
            public uint dwForwardNextHopAS;
            public int dwForwardMetric1;
            public int dwForwardMetric2;
            public int dwForwardMetric3;
            public int dwForwardMetric4;
            public int dwForwardMetric5;
        }

        /// <summary>
        /// Expects tablePtr to point at a filled forward table that stays valid for the call. The
        /// count is read first, then rows are copied one at a time starting 4 bytes in; with Size 3
        /// they are read at offsets 4, 60 and 116. The result holds managed copies, so the caller
        /// may free the buffer afterwards.
        /// </summary>
        public static IPForwardTable ReadIPForwardTable(IntPtr tablePtr) {
            var ft = (IPForwardTable) Marshal.PtrToStructure(tablePtr, typeof(IPForwardTable));
            MIB_IPFORWARDROW[] fr = new MIB_IPFORWARDROW[ft.Size];

            // Marshal.SizeOf of the uint count is 4, which skips the header.
            var p = new IntPtr(tablePtr.ToInt64() + Marshal.SizeOf(ft.Size));
            for (var i = 0; i < ft.Size; i++) {
                fr[i] = (MIB_IPFORWARDROW)Marshal.PtrToStructure(p, typeof(MIB_IPFORWARDROW));
                p = new IntPtr(p.ToInt64() + Marshal.SizeOf(typeof(MIB_IPFORWARDROW)));
            }

            ft.Table = fr;
            return ft;
        }

        /// <summary>
        /// Deletes every route whose interface index equals interfaceIndex, working from a fresh
        /// copy of the table.
        /// </summary>
        public static void DeleteRoute(uint interfaceIndex) {
            var size = 0;
            // The first call only reports the buffer size; the second fills the buffer.
            GetIpForwardTable(IntPtr.Zero, ref size, true);
            var pIpForwardTable = Marshal.AllocHGlobal(size);
            GetIpForwardTable(pIpForwardTable, ref size, true);
            var t = ReadIPForwardTable(pIpForwardTable);
            // Freed right after reading because ReadIPForwardTable returns managed copies of the
            // rows.
            Marshal.FreeHGlobal(pIpForwardTable);
            // Matches are gathered first; an interface with no routes leaves the list empty and
            // nothing is deleted.
            var rows = new List<MIB_IPFORWARDROW>();
            for(var i=0;i<t.Table.Length;i++) {
                if (Convert.ToInt32(t.Table[i].dwForwardIfIndex) == interfaceIndex) {
                    rows.Add(t.Table[i]);
                }
            }

            // One unmanaged buffer is reused for every row; StructureToPtr with fDeleteOld false
            // just overwrites it, which works because the row has only value fields.
            var ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MIB_IPFORWARDROW)));
            try {
                foreach (var row in rows) {
                    Marshal.StructureToPtr(row, ptr, false);
                    // Each call's result is discarded and the loop moves on to the next row.
                    DeleteIpForwardEntry(ptr);
                }
            } finally {
                // Freed in finally so the buffer is released even if a marshal call throws.
                Marshal.FreeHGlobal(ptr);
            }
        }

        public static int createIpForwardEntry(uint destIPAddress, uint destMask, uint nextHopIPAddress,
            uint ifIndex, int metric) {
            var forwardRow = new MIB_IPFORWARDROW();
            forwardRow.dwForwardDest = destIPAddress;
            forwardRow.dwForwardMask = destMask;
            forwardRow.dwForwardNextHop = nextHopIPAddress;
            forwardRow.dwForwardIfIndex = ifIndex;
            forwardRow.dwForwardPolicy = 0;
            // Fixed type and protocol codes; deleteIpForwardEntry sets the same ones, so both
            // methods describe rows alike.
            forwardRow.dwForwardType = 4;
            forwardRow.dwForwardProto = 3;
            forwardRow.dwForwardAge = 0;
            forwardRow.dwForwardNextHopAS = 0;
            forwardRow.dwForwardMetric1 = metric;
            forwardRow.dwForwardMetric2 = -1;
            forwardRow.dwForwardMetric3 = -1;
            forwardRow.dwForwardMetric4 = -1;
            forwardRow.dwForwardMetric5 = -1;

            return CreateIpForwardEntry(ref forwardRow);
        }

        /// <summary>
        /// Builds the same row shape as createIpForwardEntry but with every metric -1. Removing a
        /// route made there takes the same destination, mask, next hop and interface index. Returns
        /// the native error code.
        /// </summary>
        public static int deleteIpForwardEntry(uint destIPAddress, uint destMask, uint nextHopIPAddress,
            uint ifIndex) {
            var forwardRow = new MIB_IPFORWARDROW();
            forwardRow.dwForwardDest = destIPAddress;
            forwardRow.dwForwardMask = destMask;
            forwardRow.dwForwardNextHop = nextHopIPAddress;
            forwardRow.dwForwardIfIndex = ifIndex;
            forwardRow.dwForwardPolicy = 0;
            forwardRow.dwForwardType = 4;
            forwardRow.dwForwardProto = 3;
            forwardRow.dwForwardAge = 0;
            forwardRow.dwForwardNextHopAS = 0;
            forwardRow.dwForwardMetric1 = -1;
            forwardRow.dwForwardMetric2 = -1;
            forwardRow.dwForwardMetric3 = -1;
            forwardRow.dwForwardMetric4 = -1;
            forwardRow.dwForwardMetric5 = -1;

            return DeleteIpForwardEntry(ref forwardRow);
        }


        public static uint IPAddressToNumber(string IPaddress) {
            var quads = IPaddress.Split('.');
            var destIPAddress =
                ((uint.Parse(quads[3]) << 24) + (uint.Parse(quads[2]) << 16) + (uint.Parse(quads[1]) << 8) +
                 uint.Parse(quads[0]));
            return destIPAddress;
        }

        /// <summary>
        /// Returns a default-filled row tagged with AF_INET and intfIndex without reading the
        /// interface's current settings; the native call works on a temporary buffer that is freed
        /// before the return.
        /// </summary>
        public static MIB_IPINTERFACE_ROW InitInterface(uint intfIndex) {
            var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<MIB_IPINTERFACE_ROW>());
            InitializeIpInterfaceEntry(ptr);
            var r = Marshal.PtrToStructure<MIB_IPINTERFACE_ROW>(ptr);
            r.Family = AF_INET;
            r.InterfaceIndex = intfIndex;
            Marshal.FreeHGlobal(ptr);
            return r;
        }

        /// <summary>
        /// Reads the IPv4 settings of interface intfIndex: only Family and InterfaceIndex are set
        /// before the call, and on success the whole row is copied back out. The buffer is freed on
        /// both paths. A nonzero result throws ExternalException with the message only, without the
        /// native code that SetInterface passes along.
        /// </summary>
        public static MIB_IPINTERFACE_ROW GetInterface(uint intfIndex) {
            MIB_IPINTERFACE_ROW r = new MIB_IPINTERFACE_ROW();
            r.Family = AF_INET;
            r.InterfaceIndex = intfIndex;
            var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<MIB_IPINTERFACE_ROW>());
            Marshal.StructureToPtr(r, ptr, false);
            var result = GetIpInterfaceEntry(ptr);
            if (result == 0) {
                var retIntfStruc = Marshal.PtrToStructure<MIB_IPINTERFACE_ROW>(ptr);
                Marshal.FreeHGlobal(ptr);
                return retIntfStruc;
            } else {
                Marshal.FreeHGlobal(ptr);
                throw new ExternalException("GetIpInterfaceEntry Failed");
            }
        }

        /// <summary>
        /// The row is usually one read by GetInterface with fields such as Metric changed. The
        /// buffer is freed after the call, and a nonzero result throws ExternalException.
        /// </summary>
        public static void SetInterface(MIB_IPINTERFACE_ROW r) {
            var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<MIB_IPINTERFACE_ROW>());
            Marshal.StructureToPtr(r, ptr, false);
            var result = SetIpInterfaceEntry(ptr);
            Marshal.FreeHGlobal(ptr);
            if (result != 0) {
                throw new ExternalException("SetIpInterfaceEntry Failed", result);
            }
        }

        /// <summary>
        /// Same read as DeleteRoute with ReadIPForwardTable, done with IntPtr arithmetic: row i
        /// starts at buffer + 4 + 56 * i. A zero count gives an empty array, and the buffer is
        /// freed once the rows are copied.
        /// </summary>
        static MIB_IPFORWARDROW[] GetCurrentForwardTable() {
            var buffer = IntPtr.Zero;
            var sizeOfBuffer = 0;
            GetIpForwardTable(buffer, ref sizeOfBuffer, true);
            buffer = Marshal.AllocHGlobal(sizeOfBuffer);
            GetIpForwardTable(buffer, ref sizeOfBuffer, true);
            var table = Marshal.PtrToStructure<MIB_IPFORWARDTABLE>(buffer);
            var rows = new MIB_IPFORWARDROW[table.dwNumEntries];
            var p = buffer + Marshal.SizeOf(table.dwNumEntries);

            for (var i = 0; i < table.dwNumEntries; i++) {
                rows[i] = Marshal.PtrToStructure<MIB_IPFORWARDROW>(p);
                p += Marshal.SizeOf<MIB_IPFORWARDROW>();
            }

            Marshal.FreeHGlobal(buffer);
            return rows;
        }


        /// <summary>
        /// Every adapter the system lists, from GetInterfaceInfo.
        /// </summary>
        public static List<IP_ADAPTER_INDEX_MAP> GetAdapters() {
            var size = 0;
            // Sizing call: only the size it writes is used.
            GetInterfaceInfo(IntPtr.Zero, ref size);
            var buffer = Marshal.AllocHGlobal(size);
            var adapters = new List<IP_ADAPTER_INDEX_MAP>();
            try {
                // If the filling call fails, the list comes back empty instead of throwing.
                if (GetInterfaceInfo(buffer, ref size) == 0) {
                    // The count is read as a 4-byte int and rows follow it; with two adapters they
                    // sit at buffer+4 and buffer+264.
                    var count = Marshal.ReadInt32(buffer);
                    var p = buffer + 4;
                    for (var i = 0; i < count; i++) {
                        adapters.Add(Marshal.PtrToStructure<IP_ADAPTER_INDEX_MAP>(p));
                        p += Marshal.SizeOf<IP_ADAPTER_INDEX_MAP>();
                    }
                }
            } finally {
                Marshal.FreeHGlobal(buffer);
            }
            return adapters;
        }

        /// <summary>
        /// Takes the first route with destination 0 from the sorted table and returns the text of a
        /// v4addr built from its next hop; with several such routes only the first in table order
        /// counts.
        /// </summary>
        public static string GetGatewayFromRouteTable() {
            var gateway = GetCurrentForwardTable()
                .Where(row => row.dwForwardDest == 0)
                .Select(row => new v4addr(row.dwForwardNextHop))
                .FirstOrDefault();
            return gateway.ToString();
        }
    }
}
