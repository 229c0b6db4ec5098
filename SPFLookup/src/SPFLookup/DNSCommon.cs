/*
 * Holds the shared DNS constants and helpers for SPF lookups: numeric codes for record types and
 * classes, the standard port, a process-wide rolling transaction ID, a per-thread count of
 * external lookups, the choice of resolvers and a prefix test on addresses. Every new or refreshed
 * message header takes its ID from GetNextTxId, so all headers in the process share one sequence.
 * GetDefaultDNSServers picks resolvers in a fixed order of preference: the registry setting, then
 * the adapters' IPv4 DNS servers, then the built-in public resolvers. CheckRange compares two
 * addresses over their first prefixLength bits and sends IPv4 pairs to a 32-bit mask test.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

namespace SPFLookup
{
    public static class DNSCommon
    {
        /// <summary>
        /// Numeric record type codes as DNS uses them on the wire; indexing with an unlisted
        /// mnemonic throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<string, UInt16> DNSTypeDef = new Dictionary<string, ushort>()
        {
            { "TXT", 16 },
            { "A", 1 },
            { "AAAA", 28 },
            { "MX", 15 }
        };

        public static readonly Dictionary<string, UInt16> DNSClassDef = new Dictionary<string, ushort>()
        {
            { "IN", 1 },
            { "CS", 2 },
            { "CH", 3 },
            { "HS", 4 }
        };

        /// <summary>
        /// Only GetNextTxId changes this value, so it only ever holds 0 to 65535.
        /// </summary>
        private static Int64 _TxID = 0;
        private static readonly object _TxIDLock = new object();   // the check, the update and the read of _TxID go as one step
        public static Int64 MaxExternalDNS
        {
            get
            {
                return 10;
            }
        }

        /// <summary>
        /// [ThreadStatic] gives each thread its own copy starting at 0, so lookups on different
        /// threads count separately; nothing in this class resets it.
        /// </summary>
        [ThreadStatic]
        public static Int64 ExternalLookupCount = 0;

        /// <summary>
        /// Yields the cycle 1, 2, …, 65535, 0, 1, …: from 65534 it increments and returns 65535,
        /// and the next call sees 65535, resets to 0 and returns 0.
        /// </summary>
        public static UInt16 GetNextTxId
        {
            get
            {
                lock (_TxIDLock)
                {
                    if (_TxID == ushort.MaxValue)
                    {
                        Interlocked.Exchange(ref _TxID, 0);
                    }
                    else
                    {
                        Interlocked.Increment(ref _TxID);
                    }
                    return ((ushort)_TxID);
                }
            }
        }

        
        public static int DNSStandardPort
        {
            get
            {
                return 53;
            }
        }

        public static string[] OpenDNSIPs
        {
            get
            {
                return new string[] { "208.67.220.220", "208.67.222.222" };
            }
        }
      
        /// <summary>
        /// A set is returned, so one address and port reported by several adapters appears once;
        /// the set's enumeration order is not the order of preference.
        /// </summary>
        public static HashSet<IPEndPoint> GetDefaultDNSServers()
        {
            HashSet<IPEndPoint> Results = new HashSet<IPEndPoint>();

            // The servers named in SPFDNSServers ("address" or "address:port", separated by ';') come before the adapters'.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(SPFResolver.AntiSpamRegKey, RegistryKeyPermissionCheck.ReadSubTree);
            if (key != null)
            {
                // A missing value reads as the empty default and yields no entries; two entries
                // with only the second ending in ":5353" give the first on port 53 and the second
                // on port 5353.
                string servers = key.GetValue("SPFDNSServers", "").ToString();
                key.Close();
                foreach (string entry in servers.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = entry.Trim().Split(':');
                    // IPAddress.Parse and Int32.Parse throw FormatException on a malformed entry,
                    // and the exception leaves this method, so one bad entry fails the whole call
                    // instead of being skipped.
                    Results.Add(new IPEndPoint(IPAddress.Parse(parts[0]), parts.Length > 1 ? Int32.Parse(parts[1]) : DNSStandardPort));
                }
                // When the registry gives any server, those servers replace the adapters' servers
                // rather than being merged with them.
                if (Results.Count > 0)
                {
                    return Results;
                }
            }

            NetworkInterface[] Infs = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface Adapter in Infs)
            {
                // Adapters that are down or have DNS disabled are skipped, and only IPv4 server
                // addresses are taken.
                if (Adapter.OperationalStatus.Equals(OperationalStatus.Up))
                {
                    IPInterfaceProperties ipProps = Adapter.GetIPProperties();

                    if (ipProps.IsDnsEnabled || ipProps.IsDynamicDnsEnabled)
                    {

                        IPAddressCollection dnsServers = ipProps.DnsAddresses;

                        foreach (IPAddress Dns in dnsServers)
                        {
                            if (Dns.AddressFamily == AddressFamily.InterNetwork)
                            {
                                Results.Add(new IPEndPoint(Dns, DNSStandardPort));
                            }
                        }
                    }
                }
            }

            if (Results.Count == 0)
            {
                // find no system DNS servers - node is probably disconnected
                // use the OpenDNS public resolvers instead
                string[] openDnsIPs = OpenDNSIPs;
                foreach (string s in openDnsIPs)
                {
                    Results.Add(new IPEndPoint(IPAddress.Parse(s), DNSStandardPort));
                }
            }

            return Results;
        }

        /// <summary>
        /// Both addresses must be of the same family: two IPv4 addresses use the 32-bit test, one
        /// IPv4 with anything else gives false, and any other pair is compared byte by byte.
        /// </summary>
        public static Boolean CheckRange(IPAddress IPSrc, IPAddress IPDest, Int32 prefixLength)
        {
            // Check Type First All types should be of same Length else return false;
            if ((IPSrc.AddressFamily == AddressFamily.InterNetwork) && (IPDest.AddressFamily == AddressFamily.InterNetwork))
            {
                // IPv4 
                return CheckRangeIPv4(IPSrc, IPDest, prefixLength);
            }
            else if ((IPSrc.AddressFamily == AddressFamily.InterNetwork) || (IPDest.AddressFamily == AddressFamily.InterNetwork))
            {
                return false;
            }
            else
            {
                // IPv6
                byte[] address = IPSrc.GetAddressBytes();
                byte[] networkAddress = IPDest.GetAddressBytes();
                if (address.Length != networkAddress.Length)
                    return false;

                // Whole bytes are compared first: prefixLength 52 checks 6 full bytes (48 bits)
                // and leaves 4 bits for a partial byte. Prefix 0 matches any pair; a prefix above
                // 8 times the address length runs past the array and throws
                // IndexOutOfRangeException.
                int lengthCounter = 0;
                int numberOfBits = prefixLength;
                while (numberOfBits >= 8)
                {
                    if (address[lengthCounter] != networkAddress[lengthCounter])
                        return false;

                    lengthCounter += 1;
                    numberOfBits -= 8;
                }

                if (numberOfBits > 0)
                {
                    // Keeps the top numberOfBits bits of the byte: for 4, 255 >> 4 is 15 and the
                    // low byte of its complement is 0xF0.
                    byte subnetMask = (byte)~(255 >> numberOfBits);
                    if ((address[lengthCounter] & subnetMask) != (networkAddress[lengthCounter] & subnetMask))
                        return false;
                }

                return true;
            }
        }
        private static Boolean CheckRangeIPv4(IPAddress IPSrc, IPAddress IPDest, Int32 prefixLength)
        {
            // The BitConverter returns the bytes in network order.
            Int32 address = BitConverter.ToInt32(IPSrc.GetAddressBytes(), 0);
            Int32 networkAddress = BitConverter.ToInt32(IPDest.GetAddressBytes(), 0);

            // The mask is built in host order with the top prefixLength bits set, then swapped to
            // network order to line up with the address bytes; /24 gives 0xFFFFFF00 before the
            // swap. Prefix 0 is handled separately because C# masks an int shift count to 5 bits,
            // so -1 << 32 equals -1, a full mask; the expected range is 0 to 32.
            Int32 subnetMask = prefixLength == 0 ? 0 : IPAddress.HostToNetworkOrder(-1 << (32 - prefixLength));

            // bitwise AND of both addresses with the subnet mask gives their networks;
            // the IP belongs to the subnet when they are equal
            return ((address & subnetMask) == (networkAddress & subnetMask));

        }
    }
}
