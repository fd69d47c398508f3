using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace LanmeLio
{
    // Which interface carries egress to a destination — GetBestInterface gives the
    // interface index; this maps that index to a name once and caches it.
    public static class Route
    {
        [DllImport("iphlpapi.dll")]
        static extern int GetBestInterface(uint dest, out uint ifIndex);

        /// <summary>
        /// The map is filled once on first use, so Via returns null for interfaces added later.
        /// </summary>
        static Dictionary<int, string> names;

        static void Load()
        {
            names = new Dictionary<int, string>();
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    IPv4InterfaceProperties p = n.GetIPProperties().GetIPv4Properties();
                    // Lower-casing makes the name test in Via case-insensitive.
                    if (p != null) names[p.Index] = (n.Name + " " + n.Description).ToLowerInvariant();
                }
                catch { }
            }
        }

        /// <summary>Classify the egress interface for an IP literal: "wg" (tunnel),
        /// "direct" (any other interface) or null (unknown).</summary>
        public static string Via(string ip)
        {
            try
            {
                if (names == null) Load();
                IPAddress a;
                if (!IPAddress.TryParse(ip, out a)) return null;
                // On a little-endian machine this keeps the address bytes in network order in
                // memory, which is the layout GetBestInterface expects.
                uint dest = BitConverter.ToUInt32(a.GetAddressBytes(), 0);   // in_addr, network order as-is
                uint idx;
                if (GetBestInterface(dest, out idx) != 0) return null;
                string n;
                if (!names.TryGetValue((int)idx, out n)) return null;
                return IsTunnel(n) ? "wg" : "direct";
            }
            catch { return null; }
        }

        /// <summary>The name test Via uses; Doctor's tunnel step applies it to each interface.</summary>
        public static bool IsTunnel(string n)
        {
            return n.Contains("wireguard") || n.Contains("dorsadex") || n.Contains("wg");
        }
    }
}
