/*
 * Reads display information from Windows. GetMonitorNames walks the display adapters through the
 * user32 EnumDisplayDevices call and follows each adapter to its first monitor. It then looks up
 * that monitor's EDID bytes in the registry to build a name of the form adapter-name colon
 * monitor-text. The other two methods match a device name against
 * System.Windows.Forms.Screen.AllScreens: one returns the matching Screen and the other only
 * reports whether a match exists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Linq;
using System.Text;

namespace Utilities
{
    public static class DisplayDeviceHelper
    {
        #region DLL Definitions

        /// <summary>
        /// These are bit values marked with Flags, so StateFlags can hold several at once and must
        /// be tested bitwise.
        /// </summary>
        [Flags()]
        public enum DisplayDeviceStateFlags : int
        {
            /// <summary>The device is part of the desktop.</summary>
            AttachedToDesktop = 0x1,
            MultiDriver = 0x2,
            /// <summary>The device is the primary desktop device.</summary>
            PrimaryDevice = 0x4,
            /// <summary>Represents a pseudo device used to mirror application drawing for remoting or other purposes.</summary>
            MirroringDriver = 0x8,
            /// <summary>The device is VGA compatible.</summary>
            VGACompatible = 0x10,
            /// <summary>The device is removable; it cannot be the primary display.</summary>
            Removable = 0x20,
            /// <summary>The device has more display modes than its output devices support.</summary>
            ModesPruned = 0x8000000,
            Remote = 0x4000000,
            Disconnect = 0x2000000
        }

        /// <summary>
        /// The struct is laid out sequentially with fixed-length in-line strings, so its marshalled
        /// size matches the native structure. cb must hold that size before each call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct DISPLAY_DEVICE
        {
            [MarshalAs(UnmanagedType.U4)]
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;
            [MarshalAs(UnmanagedType.U4)]
            public DisplayDeviceStateFlags StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        /// <summary>
        /// The call returns false once iDevNum passes the last device. Passing an adapter name
        /// instead of null enumerates the monitors attached to that adapter.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);
        #endregion

        public static String[] GetMonitorNames()
        {
            var monitorNames = new List<string>();
            // Any exception ends the whole enumeration and returns the names gathered so far. This
            // includes a registry failure or an EDID array shorter than the offsets read below.
            try
            {
                var d = new DISPLAY_DEVICE();
                // cb is set once, because the same struct is reused for both the adapter query and
                // the monitor query.
                d.cb = Marshal.SizeOf(d);
                for (uint id = 0; EnumDisplayDevices(null, id, ref d, 0); id++)
                {
                    // Leading backslashes and dots are stripped and a colon is appended, so
                    // \\.\DISPLAY1 gives DISPLAY1:.
                    string name = d.DeviceName.TrimStart(new char[] { '\\', '.' }) + ":";
                    // This overwrites d with monitor 0 of this adapter only. Further monitors on
                    // the same adapter are not listed. The next loop iteration refills d for the
                    // next adapter.
                    EnumDisplayDevices(d.DeviceName, 0, ref d, 0);
                    string[] idParts = d.DeviceID.Split('\\');
                    // Split always returns at least one part, so idParts[0] is safe to read before
                    // the length check. The MONITOR test ignores case.
                    if (idParts[0].ToUpper() != "MONITOR" || idParts.Length < 2)
                        continue;

                    // idParts[1] is the monitor's hardware ID. A monitor with a short ID or a missing key
                    // is skipped, and the enumeration goes on with the next one.
                    RegistryKey subKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\DISPLAY\\" + idParts[1]);
                    if (subKey == null)
                        continue;
                    // Only the first instance that has Device Parameters and an EDID value is
                    // used. The break at the end of the loop body stops there even when none of
                    // the four blocks match.
                    string[] instances = subKey.GetSubKeyNames();
                    foreach (string instance in instances)
                    {
                        RegistryKey parametersKey = subKey.OpenSubKey(instance + "\\Device Parameters");
                        if (parametersKey == null)
                            continue;
                        byte[] edid = (byte[])parametersKey.GetValue("EDID");
                        // The key is closed before the null check, so it is released on both
                        // paths.
                        parametersKey.Close();
                        if (edid == null)
                            continue;

                        // This checks the four 18-byte blocks at offsets 54, 72, 90 and 108
                        // against a fixed 4-byte value. On a match it appends the 13 bytes that
                        // follow a 5-byte header, decoded with the default code page and with
                        // trailing whitespace trimmed.
                        for (int j = 0; j < 4; j++)
                        {
                            if (BitConverter.ToUInt32(edid, 54 + j * 18) == 0xFC000000)
                            {
                                name += Encoding.Default.GetString(edid, 54 + j * 18 + 5, 13).TrimEnd();
                                break;
                            }
                        }
                        break;
                    }
                    subKey.Close();
                    // The name is added whether or not a block matched, so a monitor without a
                    // match still appears as the bare prefix, for example DISPLAY1:.
                    monitorNames.Add(name);
                }
            }
            catch (Exception)
            {
            }
            return monitorNames.ToArray();
        }
        /// <summary>
        /// The comparison is an exact, case-sensitive match on Screen.DeviceName and the first
        /// match wins. screenInfo is null whenever the method returns false.
        /// </summary>
        public static Boolean FindScreenInformation(String screenDeviceName, out System.Windows.Forms.Screen screenInfo)
        {
            System.Windows.Forms.Screen[] screens = System.Windows.Forms.Screen.AllScreens;
            screenInfo = null;
            foreach (System.Windows.Forms.Screen screen in screens)
            {
                if (screen.DeviceName == screenDeviceName)
                {
                    screenInfo = screen;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same matching as FindScreenInformation but does not hand back the Screen.
        /// </summary>
        public static Boolean IsMonitorExist(String screenDeviceName)
        {
            System.Windows.Forms.Screen[] screens = System.Windows.Forms.Screen.AllScreens;            
            foreach (System.Windows.Forms.Screen screen in screens)
            {
                if (screen.DeviceName == screenDeviceName)
                {                    
                    return true;
                }
            }
            return false;
        }
    }
}
