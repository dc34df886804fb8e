/*
 * Reports on the first connected wireless interface through the Native Wifi API. GetWifiStatus
 * opens a client handle and walks the interface list. On the first connected entry it passes the
 * handle and GUID to QueryConnectedWifi, which decodes connection attributes and calls
 * DetermineBand for a channel query. Each native buffer is freed in its own finally block, and the
 * handle is closed only after the nested queries return. A failure before a connected interface is
 * found gives IsConnected false; a failure after gives IsConnected true with the placeholder SSID
 * "Connected".
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using ITMultiTool.Models;

namespace ITMultiTool.Services
{
    /// <summary>
    /// Reads the current wireless-network state from the Native Wifi API (wlanapi.dll)
    /// via P/Invoke: SSID, signal strength (0-100), link speed, band heuristic.
    /// </summary>
    public partial class WifiService : IWifiService
    {
        /// <summary>
        /// Client version requested from WlanOpenHandle; the negotiated version it returns is
        /// discarded.
        /// </summary>
        private const int WLAN_API_VERSION_2_0 = 2;
        private const int WLAN_INTERFACE_STATE_CONNECTED = 1;
        /// <summary>
        /// Query opcodes for WlanQueryInterface: the first returns a WLAN_CONNECTION_ATTRIBUTES
        /// buffer, and the second returns a buffer whose first 32 bits are read as the channel
        /// number.
        /// </summary>
        private const int WLAN_INTF_OPCODE_CURRENT_CONNECTION = 7;
        private const int WLAN_INTF_OPCODE_CHANNEL_NUMBER = 8;

        /// <summary>
        /// LibraryImport generates the marshalling code at build time, which is why the class is
        /// partial; each call returns 0 on success, and the callers check that.
        /// </summary>
        [LibraryImport("wlanapi.dll")]
        private static partial int WlanOpenHandle(uint dwClientVersion, IntPtr pReserved, out uint pdwNegotiatedVersion, out IntPtr phClientHandle);

        [LibraryImport("wlanapi.dll")]
        private static partial int WlanEnumInterfaces(IntPtr hClientHandle, IntPtr pReserved, out IntPtr ppInterfaceList);

        [LibraryImport("wlanapi.dll")]
        private static partial int WlanQueryInterface(IntPtr hClientHandle, in Guid pInterfaceGuid, int OpCode, IntPtr pReserved, out uint pdwDataSize, out IntPtr ppData, out int pWlanOpcodeValueType);

        [LibraryImport("wlanapi.dll")]
        private static partial int WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

        /// <summary>
        /// Releases buffers returned by WlanEnumInterfaces and WlanQueryInterface; each pointer
        /// here is freed exactly once in a finally block.
        /// </summary>
        [LibraryImport("wlanapi.dll")]
        private static partial void WlanFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Field order and sizes must match the native entry exactly, because Marshal.SizeOf of
        /// this struct is used as the stride through the list. With a 16-byte Guid, 256 UTF-16
        /// chars (512 bytes) and a 4-byte int, the size is 532.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WLAN_INTERFACE_INFO
        {
            public Guid InterfaceGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strInterfaceDescription;
            public int isState;
        }

        /// <summary>
        /// Only the leading fields up to the association attributes are declared, and
        /// PtrToStructure reads just these from the returned buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WLAN_CONNECTION_ATTRIBUTES
        {
            public int isState;
            public int wlanConnectionMode;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strProfileName;
            public WLAN_ASSOCIATION_ATTRIBUTES wlanAssociationAttributes;
        }

        /// <summary>
        /// Needs no CharSet because it has no strings; the BSSID is stored inline as 6 bytes.
        /// </summary>
        private struct WLAN_ASSOCIATION_ATTRIBUTES
        {
            public DOT11_SSID dot11Ssid;
            public int dot11BssType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] dot11Bssid;
            public int dot11PhyType;
            public uint uDot11PhyIndex;
            public uint wlanSignalQuality;
            public uint ulRxRate;
            public uint ulTxRate;
        }

        /// <summary>
        /// Fixed 32-byte SSID buffer; uSSIDLength says how many of those bytes are used.
        /// </summary>
        private struct DOT11_SSID
        {
            public uint uSSIDLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] ucSSID;
        }

        public WifiStatus GetWifiStatus()
        {
            IntPtr clientHandle = IntPtr.Zero;
            IntPtr interfaceListPtr = IntPtr.Zero;

            try
            {
                int openResult = WlanOpenHandle(WLAN_API_VERSION_2_0, IntPtr.Zero, out _, out clientHandle);
                if (openResult != 0 || clientHandle == IntPtr.Zero)
                {
                    return new WifiStatus { IsConnected = false };
                }

                int enumResult = WlanEnumInterfaces(clientHandle, IntPtr.Zero, out interfaceListPtr);
                if (enumResult != 0 || interfaceListPtr == IntPtr.Zero)
                {
                    return new WifiStatus { IsConnected = false };
                }

                // The list starts with its item count as a 32-bit integer; zero means there are no
                // wireless interfaces.
                int count = Marshal.ReadInt32(interfaceListPtr, 0);
                if (count == 0)
                {
                    return new WifiStatus { IsConnected = false };
                }

                int structSize = Marshal.SizeOf<WLAN_INTERFACE_INFO>();
                for (int i = 0; i < count; i++)
                {
                    // Skips the 8-byte list header, so entry 0 is at offset 8 and entry 1 is at 8
                    // + 532 = 540.
                    IntPtr interfaceAddr = IntPtr.Add(interfaceListPtr, 8 + i * structSize);
                    var info = Marshal.PtrToStructure<WLAN_INTERFACE_INFO>(interfaceAddr);

                    if (info.isState == WLAN_INTERFACE_STATE_CONNECTED)
                    {
                        // Returning from inside try still runs the finally, which closes the
                        // handle only after QueryConnectedWifi has finished using it.
                        return QueryConnectedWifi(clientHandle, info.InterfaceGuid);
                    }
                }

                return new WifiStatus { IsConnected = false };
            }
            catch
            {
                return new WifiStatus { IsConnected = false };
            }
            finally
            {
                // The interface list is freed before the client handle is closed.
                if (interfaceListPtr != IntPtr.Zero) WlanFreeMemory(interfaceListPtr);
                if (clientHandle != IntPtr.Zero) WlanCloseHandle(clientHandle, IntPtr.Zero);
            }
        }

        private static WifiStatus QueryConnectedWifi(IntPtr clientHandle, Guid guid)
        {
            IntPtr dataPtr = IntPtr.Zero;
            try
            {
                int res = WlanQueryInterface(clientHandle, in guid, WLAN_INTF_OPCODE_CURRENT_CONNECTION, IntPtr.Zero, out uint dataSize, out dataPtr, out _);
                if (res != 0 || dataPtr == IntPtr.Zero)
                {
                    // The interface is known to be connected, so a failed attribute query still
                    // reports connected, with a placeholder SSID.
                    return new WifiStatus { IsConnected = true, Ssid = "Connected" };
                }

                var attrs = Marshal.PtrToStructure<WLAN_CONNECTION_ATTRIBUTES>(dataPtr);
                var assoc = attrs.wlanAssociationAttributes;

                string ssid;
                // A zero SSID length is reported with the location-access message instead of an
                // empty name.
                if (assoc.dot11Ssid.uSSIDLength == 0)
                {
                    ssid = "Unknown (Windows location access is off)";
                }
                else
                {
                    // Capping at 32 keeps Array.Copy within the 32-byte buffer; a length of 7
                    // copies 7 bytes and decodes them as UTF-8.
                    int len = (int)Math.Min(assoc.dot11Ssid.uSSIDLength, 32u);
                    byte[] ssidBytes = new byte[len];
                    Array.Copy(assoc.dot11Ssid.ucSSID, ssidBytes, len);
                    ssid = Encoding.UTF8.GetString(ssidBytes);
                }

                // Clamped so callers always get 0 to 100; a raw 130 becomes 100.
                int signal = (int)Math.Clamp(assoc.wlanSignalQuality, 0u, 100u);

                string link = "Unknown";
                // Uses the faster of receive and transmit: 866700 gives 866.7, shown as "867
                // Mbps", and 1201000 gives 1201, shown as "1.2 Gbps". A zero rate leaves
                // "Unknown".
                uint speedKbps = Math.Max(assoc.ulRxRate, assoc.ulTxRate);
                if (speedKbps > 0)
                {
                    double mbps = speedKbps / 1000.0;
                    link = mbps >= 1000.0
                        ? $"{mbps / 1000.0:F1} Gbps"
                        : $"{mbps:F0} Mbps";
                }

                string band = DetermineBand(clientHandle, guid, assoc.dot11PhyType);

                return new WifiStatus
                {
                    IsConnected = true,
                    Ssid = ssid,
                    SignalPercent = signal,
                    Band = band,
                    LinkSpeed = link,
                };
            }
            catch
            {
                return new WifiStatus { IsConnected = true, Ssid = "Connected" };
            }
            finally
            {
                if (dataPtr != IntPtr.Zero) WlanFreeMemory(dataPtr);
            }
        }

        /// <summary>
        /// Maps the channel to a band: 6 gives 2.4 GHz, 36 gives 5 GHz, and 181 gives 6 GHz.
        /// Channels 0, 15-31 and 178-179, a failed query, or an exception fall through to the
        /// PHY-type guess.
        /// </summary>
        private static string DetermineBand(IntPtr clientHandle, Guid guid, int phyType)
        {
            IntPtr chanPtr = IntPtr.Zero;
            try
            {
                int res = WlanQueryInterface(clientHandle, in guid, WLAN_INTF_OPCODE_CHANNEL_NUMBER, IntPtr.Zero, out _, out chanPtr, out _);
                if (res == 0 && chanPtr != IntPtr.Zero)
                {
                    int channel = Marshal.ReadInt32(chanPtr);
                    if (channel >= 1 && channel <= 14) return "2.4 GHz";
                    if (channel >= 32 && channel <= 177) return "5 GHz";
                    if (channel >= 180) return "6 GHz";
                }
            }
            catch { }
            finally
            {
                if (chanPtr != IntPtr.Zero) WlanFreeMemory(chanPtr);
            }

            // Only the PHY codes listed here get a label; any other code returns "Unknown".
            return phyType switch
            {
                8 => "5 GHz (802.11ac)",
                10 => "6 GHz / 5 GHz (802.11ax)",
                4 => "5 GHz (802.11a)",
                6 => "2.4 GHz (802.11g)",
                7 => "2.4 GHz / 5 GHz (802.11n)",
                _ => "Unknown"
            };
        }
    }
}
