/*
 * Builds a one-time view of network state for display. Read first turns the Wi-Fi status from
 * WifiManager into a summary line, then walks the system's interfaces to list physical wired
 * adapters and summarise Ethernet. Because the fields are filled in that order, a connected Wi-Fi
 * network claims PrimaryNetwork and Connected before any wired adapter is considered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace XPNetwork {
    internal sealed class NetworkSnapshot {
        public bool Connected;
        public string PrimaryNetwork="Unknown network";
        public string WifiText="Not connected";
        public string EthernetText="Not connected";
        public WifiStatus Wifi=new WifiStatus();
        public readonly List<WiredAdapterInfo> WiredAdapters=new List<WiredAdapterInfo>();
        public static NetworkSnapshot Read() {
            var result=new NetworkSnapshot(); result.Wifi=WifiManager.Read();
            var connectedWifi=result.Wifi.Networks.FirstOrDefault(delegate(WifiNetworkInfo x) { return x.Connected; });
            // The checks run in priority order: an error wins over a missing adapter, which wins
            // over a radio that is off; only then does a connected network, or else the count of
            // listed networks, decide the text.
            if(!String.IsNullOrEmpty(result.Wifi.Error)) result.WifiText="Wi-Fi status unavailable";
            else if(!result.Wifi.AdapterPresent) result.WifiText="No wireless adapter detected";
            else if(!result.Wifi.RadioOn) result.WifiText="Wi-Fi is turned off";
            else if(connectedWifi!=null) { result.WifiText="Connected: "+connectedWifi.Name; result.PrimaryNetwork=connectedWifi.Name; result.Connected=true; }
            else result.WifiText="Not connected  |  "+result.Wifi.Networks.Count+" available";
            foreach(var nic in NetworkInterface.GetAllNetworkInterfaces()) {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                bool wired=nic.NetworkInterfaceType==NetworkInterfaceType.Ethernet || nic.NetworkInterfaceType==NetworkInterfaceType.GigabitEthernet || nic.NetworkInterfaceType==NetworkInterfaceType.FastEthernetFx || nic.NetworkInterfaceType==NetworkInterfaceType.FastEthernetT;
                if(!wired || IsVirtualAdapter(nic)) continue;
                bool active=nic.OperationalStatus==OperationalStatus.Up; string ip=GetIPv4(nic);
                string speed=nic.Speed>0 ? FormatSpeed(nic.Speed) : "Unknown speed";
                result.WiredAdapters.Add(new WiredAdapterInfo { Name=nic.Name, Connected=active, Speed=speed, Address=ip });
                // Each active adapter overwrites EthernetText, so with two up the last one
                // enumerated is shown; PrimaryNetwork takes the first active adapter only when
                // Wi-Fi has not already set Connected.
                if(active) { result.EthernetText="Connected: "+nic.Name+"  |  "+speed+"  |  IPv4: "+ip; if(!result.Connected){ result.PrimaryNetwork=nic.Name; result.Connected=true; } }
            }
            // When wired adapters were found but none is up, for example two, the text becomes
            // "Disconnected  |  2 adapter(s)"; with no wired adapter at all the default text
            // stays.
            if(result.WiredAdapters.Count>0 && result.EthernetText=="Not connected") result.EthernetText="Disconnected  |  "+result.WiredAdapters.Count+" adapter(s)";
            return result;
        }
        private static bool IsVirtualAdapter(NetworkInterface nic) {
            // Name and description are joined and lowercased before substring matching, so a
            // description containing "Hyper-V" matches the marker "hyper-v".
            string text=(nic.Name+" "+nic.Description).ToLowerInvariant();
            string[] markers={"vmware","virtual","hyper-v","vethernet","virtualbox","tap-","wintun","npcap","loopback"};
            return markers.Any(delegate(string marker) { return text.Contains(marker); });
        }
        private static string GetIPv4(NetworkInterface nic) {
            try {
                // Takes the first IPv4 unicast address; "None" means the adapter has no IPv4
                // address, and "Unavailable" means reading its properties threw.
                var address=nic.GetIPProperties().UnicastAddresses.FirstOrDefault(delegate(UnicastIPAddressInformation x) { return x.Address.AddressFamily==AddressFamily.InterNetwork; });
                return address==null ? "None" : address.Address.ToString();
            } catch { return "Unavailable"; }
        }
        private static string FormatSpeed(long bits) {
            // Values below one billion bits per second show as megabits, e.g. 100000000 gives "100
            // Mbps"; from there they show as gigabits, e.g. 2500000000 gives "2.5 Gbps".
            if(bits < 1000000000L) return (bits/1000000.0).ToString("0.#") + " Mbps";
            return (bits/1000000000.0).ToString("0.#") + " Gbps";
        }
    }
}
