/*
 * Wraps the Native Wifi API in three operations. Each one goes through WithInterface, which opens
 * a client handle, finds the first wireless interface, runs the operation and closes the handle in
 * a finally block. Read builds a WifiStatus by reading the native radio-state and network-list
 * buffers at fixed byte offsets and merging duplicate SSIDs. SetRadio and Connect each pass one
 * marshalled struct. A non-zero API return code becomes a message naming the call plus the Win32
 * error text, and no exception is thrown for it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace XPNetwork
{
    /// <summary>
    /// One available-network entry as ReadNetwork decodes it; Name is the SSID and ProfileName the
    /// stored profile name.
    /// </summary>
    internal sealed class WifiNetworkInfo
    {
        public string Name;
        public string ProfileName;
        public bool Connected;
        public bool HasProfile;
    }

    /// <summary>
    /// Error null with AdapterPresent false means no wireless interface was found. If a later call
    /// fails, the fields keep whatever was read before the failure.
    /// </summary>
    internal sealed class WifiStatus
    {
        public string Error;
        public bool AdapterPresent;
        public bool RadioOn;
        public readonly List<WifiNetworkInfo> Networks = new List<WifiNetworkInfo>();
    }

    /// <summary>
    /// Reads and changes the first wireless interface through the Native Wifi API (wlanapi.dll).
    /// SetRadio and Connect return an error message, or null on success.
    /// </summary>
    internal static class WifiManager
    {
        private const int RadioStateOpcode = 4;
        private const int RadioOn = 1;
        private const int RadioOff = 2;
        private const int ConnectedFlag = 1;
        private const int HasProfileFlag = 2;
        /// <summary>
        /// Byte size of one WLAN_AVAILABLE_NETWORK entry. It is the stride between list entries and
        /// also locates dwFlags 8 bytes before each entry's end.
        /// </summary>
        private const int NetworkSize = 628;

        [DllImport("wlanapi.dll")]
        private static extern int WlanOpenHandle(int clientVersion, IntPtr reserved, out int negotiatedVersion, out IntPtr clientHandle);

        [DllImport("wlanapi.dll")]
        private static extern int WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        private static extern void WlanFreeMemory(IntPtr memory);

        [DllImport("wlanapi.dll")]
        private static extern int WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList);

        [DllImport("wlanapi.dll")]
        private static extern int WlanQueryInterface(IntPtr clientHandle, ref Guid interfaceGuid, int opcode, IntPtr reserved,
            out int dataSize, out IntPtr data, IntPtr opcodeValueType);

        [DllImport("wlanapi.dll")]
        private static extern int WlanSetInterface(IntPtr clientHandle, ref Guid interfaceGuid, int opcode, int dataSize,
            ref PhyRadioState data, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        private static extern int WlanGetAvailableNetworkList(IntPtr clientHandle, ref Guid interfaceGuid, int flags,
            IntPtr reserved, out IntPtr networkList);

        [DllImport("wlanapi.dll")]
        private static extern int WlanConnect(IntPtr clientHandle, ref Guid interfaceGuid, ref ConnectionParameters parameters,
            IntPtr reserved);

        /// <summary>
        /// Mirrors WLAN_PHY_RADIO_STATE: three 4-byte fields, 12 bytes in all. That is also the
        /// stride Read uses when walking the per-PHY entries.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PhyRadioState
        {
            public int PhyIndex;
            public int SoftwareState;
            public int HardwareState;
        }

        /// <summary>
        /// Mirrors WLAN_CONNECTION_PARAMETERS. The default ConnectionMode of 0 is profile mode,
        /// which connects by profile name, with Ssid and DesiredBssidList left null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ConnectionParameters
        {
            public int ConnectionMode;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Profile;
            public IntPtr Ssid;
            public IntPtr DesiredBssidList;
            public int BssType;
            public int Flags;
        }

        public static WifiStatus Read()
        {
            WifiStatus status = new WifiStatus();
            // The delegate writes into the captured status, so partial results remain even when it
            // returns an error string.
            status.Error = WithInterface(delegate(IntPtr client, Guid adapter)
            {
                status.AdapterPresent = true;
                IntPtr data;
                int size;
                int code = WlanQueryInterface(client, ref adapter, RadioStateOpcode, IntPtr.Zero, out size, out data, IntPtr.Zero);
                if (code != 0)
                {
                    return Failure("WlanQueryInterface", code);
                }
                // WLAN_RADIO_STATE: a count of PHYs, then index, software and hardware state of each.
                for (int phy = 0; phy < Marshal.ReadInt32(data); phy++)
                {
                    // Entries follow a 4-byte PHY count at 12 bytes each. For PHY 1, the offset is
                    // 16, the software state is at 20 and the hardware state at 24.
                    int offset = 4 + phy * 12;
                    // With |=, RadioOn becomes true if any PHY has both states on. If every PHY
                    // has either state off, it stays false.
                    status.RadioOn |= Marshal.ReadInt32(data, offset + 4) == RadioOn && Marshal.ReadInt32(data, offset + 8) == RadioOn;
                }
                WlanFreeMemory(data);
                code = WlanGetAvailableNetworkList(client, ref adapter, 0, IntPtr.Zero, out data);
                if (code != 0)
                {
                    return Failure("WlanGetAvailableNetworkList", code);
                }
                // The list header is an 8-byte count and index, followed by entries of NetworkSize
                // bytes; entry 2 starts at byte 8 + 2 × 628 = 1264.
                for (int i = 0; i < Marshal.ReadInt32(data); i++)
                {
                    WifiNetworkInfo network = ReadNetwork(new IntPtr(data.ToInt64() + 8 + i * NetworkSize));
                    // Duplicates are matched by exact, case-sensitive comparison of the decoded
                    // SSID.
                    int seen = status.Networks.FindIndex(delegate(WifiNetworkInfo x) { return x.Name == network.Name; });
                    // Windows lists a network once per profile and once without one; the entry
                    // that is connected, or else has a profile, stands for its SSID.
                    if (seen < 0)
                    {
                        status.Networks.Add(network);
                    }
                    else if (network.Connected || (network.HasProfile && !status.Networks[seen].HasProfile && !status.Networks[seen].Connected))
                    {
                        // A connected entry always replaces the stored one. A profile entry
                        // replaces it only if the stored entry has neither flag. So "Cafe" without
                        // a profile followed by "Cafe" with one keeps the second; between two
                        // profile entries, the first one stays.
                        status.Networks[seen] = network;
                    }
                }
                WlanFreeMemory(data);
                return null;
            });
            return status;
        }

        public static string SetRadio(bool on)
        {
            return WithInterface(delegate(IntPtr client, Guid adapter)
            {
                // Only the software radio state can be set; the hardware state is left at 0.
                PhyRadioState state = new PhyRadioState();
                // PhyIndex stays 0, so the request addresses the first PHY.
                state.SoftwareState = on ? RadioOn : RadioOff;
                // Marshal.SizeOf gives the 12-byte size of the struct.
                int code = WlanSetInterface(client, ref adapter, RadioStateOpcode, Marshal.SizeOf(state), ref state, IntPtr.Zero);
                return code == 0 ? null : Failure("WlanSetInterface", code);
            });
        }

        public static string Connect(string profileName)
        {
            return WithInterface(delegate(IntPtr client, Guid adapter)
            {
                ConnectionParameters parameters = new ConnectionParameters();
                // This is the profile's name, not the SSID; WifiNetworkInfo.ProfileName supplies
                // it.
                parameters.Profile = profileName;
                // 1 is dot11_BSS_type_infrastructure.
                parameters.BssType = 1;
                int code = WlanConnect(client, ref adapter, ref parameters, IntPtr.Zero);
                return code == 0 ? null : Failure("WlanConnect", code);
            });
        }

        private static WifiNetworkInfo ReadNetwork(IntPtr entry)
        {
            // WLAN_AVAILABLE_NETWORK: profile name (256 WCHARs), DOT11_SSID (length, 32 bytes),
            // ..., and dwFlags 8 bytes before its end.
            int ssidLength = Math.Min(32, Marshal.ReadInt32(entry, 512));
            // The profile name takes 256 two-byte characters (512 bytes), so the SSID length is at
            // 512 and its bytes at 516. The length is capped at the 32-byte SSID field.
            byte[] ssid = new byte[ssidLength];
            Marshal.Copy(new IntPtr(entry.ToInt64() + 516), ssid, 0, ssidLength);
            int flags = Marshal.ReadInt32(entry, NetworkSize - 8);
            WifiNetworkInfo network = new WifiNetworkInfo();
            // The SSID is raw bytes; bytes that are not valid UTF-8 decode to U+FFFD replacement
            // characters.
            network.Name = System.Text.Encoding.UTF8.GetString(ssid);
            // Reads the profile name from the entry's start up to its first null character.
            network.ProfileName = Marshal.PtrToStringUni(entry);
            network.Connected = (flags & ConnectedFlag) != 0;
            network.HasProfile = (flags & HasProfileFlag) != 0;
            return network;
        }

        /// <summary>
        /// Opens a client handle and runs the action on the first wireless interface; returns the
        /// action's error, an API error, or null. With no interface the action does not run.
        /// </summary>
        private static string WithInterface(Func<IntPtr, Guid, string> action)
        {
            IntPtr client;
            int version;
            // Asks for client version 2 of the API.
            int code = WlanOpenHandle(2, IntPtr.Zero, out version, out client);
            if (code != 0)
            {
                return Failure("WlanOpenHandle", code);
            }
            try
            {
                IntPtr list;
                code = WlanEnumInterfaces(client, IntPtr.Zero, out list);
                if (code != 0)
                {
                    return Failure("WlanEnumInterfaces", code);
                }
                // WLAN_INTERFACE_INFO_LIST: count, index, then entries that start with their GUID.
                bool present = Marshal.ReadInt32(list) > 0;
                // Only the first interface's GUID is used; any others are ignored. Reading it into
                // a Guid value lets the list be freed before the action runs.
                Guid adapter = present ? (Guid)Marshal.PtrToStructure(new IntPtr(list.ToInt64() + 8), typeof(Guid)) : Guid.Empty;
                WlanFreeMemory(list);
                // With zero interfaces the action is skipped and null is returned. Read then
                // reports no error with AdapterPresent false.
                return present ? action(client, adapter) : null;
            }
            finally
            {
                // Runs on every path, including an exception thrown by the action.
                WlanCloseHandle(client, IntPtr.Zero);
            }
        }

        private static string Failure(string call, int code)
        {
            // Win32Exception looks up the system message text for the code, for example
            // "WlanConnect failed: " followed by that text.
            return call + " failed: " + new Win32Exception(code).Message;
        }
    }
}
