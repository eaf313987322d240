/*
 * Wraps the native WLAN API around one static client handle. ClientHandle opens the handle lazily,
 * and Cleanup closes it and zeroes it, so the next use opens a fresh one. RegisterNotification and
 * SetRadioOn both go through ClientHandle, so either one may be the first call. Each returns true
 * only when its native call returns zero. The registered callback is also kept in a static field,
 * so the delegate stays reachable while native code holds it.
 */
using System;
using System.Runtime.InteropServices;
using IxneFenLib;

namespace ACDeviceLib
{
    /// <summary>
    /// The WLAN client handle (wlanapi), opened on first use and closed by Cleanup.
    /// </summary>
    public class Wlan
    {
        const int clientVersion = 2;
        const int WLAN_NOTIFICATION_SOURCE_NONE = 0;
        const int wlan_intf_opcode_radio_state = 4;
        const int dot11_radio_state_on = 1;

        /// <summary>
        /// Sequential layout lets Marshal.SizeOf report the 12 bytes of the three int fields that
        /// the native call reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WLAN_PHY_RADIO_STATE
        {
            public int dwPhyIndex;
            public int dot11SoftwareRadioState;
            public int dot11HardwareRadioState;
        }

        static IntPtr clientHandle = IntPtr.Zero;
        /// <summary>
        /// Held while native code may call it back.
        /// </summary>
        static Win32.WLAN_NOTIFICATION_CALLBACK notificationCallback;

        [DllImport("wlanapi.dll")]
        static extern int WlanOpenHandle(int clientVersion, IntPtr reserved, out int negotiatedVersion, out IntPtr clientHandle);

        [DllImport("wlanapi.dll")]
        static extern int WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        static extern int WlanRegisterNotification(IntPtr clientHandle, int notifSource, bool ignoreDuplicate, Win32.WLAN_NOTIFICATION_CALLBACK callback,
            IntPtr context, IntPtr reserved, out int prevNotifSource);

        [DllImport("wlanapi.dll")]
        static extern int WlanSetInterface(IntPtr clientHandle, ref Guid interfaceGuid, int opCode, int dataSize, ref WLAN_PHY_RADIO_STATE data, IntPtr reserved);

        static IntPtr ClientHandle
        {
            get
            {
                // A handle is opened only when none is held; the negotiated version is not used
                // afterwards.
                if (IntPtr.Zero == clientHandle)
                {
                    int negotiatedVersion;
                    WlanOpenHandle(clientVersion, IntPtr.Zero, out negotiatedVersion, out clientHandle);
                }
                return clientHandle;
            }
        }

        /// <summary>
        /// A null callback ends the notifications.
        /// </summary>
        internal static bool RegisterNotification(Win32.WLAN_NOTIFICATION_CALLBACK callback, IntPtr context)
        {
            int prevNotifSource;
            // The delegate is stored before registering so the garbage collector cannot collect
            // it. A null callback also drops the one stored earlier.
            notificationCallback = callback;
            // Source NONE together with a null callback unregisters; otherwise only ACM
            // notifications are requested, and duplicates are ignored.
            int notifSource = (null == callback) ? WLAN_NOTIFICATION_SOURCE_NONE : Win32.WLAN_ACM_NOTIFICATION_SOURCE;
            return 0 == WlanRegisterNotification(ClientHandle, notifSource, true, callback, context, IntPtr.Zero, out prevNotifSource);
        }

        internal static bool SetRadioOn(Guid interfaceGuid)
        {
            // Only the software radio state is set; the PHY index and the hardware state stay
            // zero.
            WLAN_PHY_RADIO_STATE radioState = new WLAN_PHY_RADIO_STATE { dot11SoftwareRadioState = dot11_radio_state_on };
            return 0 == WlanSetInterface(ClientHandle, ref interfaceGuid, wlan_intf_opcode_radio_state, Marshal.SizeOf(radioState), ref radioState, IntPtr.Zero);
        }

        public static void Cleanup()
        {
            if (IntPtr.Zero != clientHandle)
            {
                WlanCloseHandle(clientHandle, IntPtr.Zero);
                // Zeroing the field lets ClientHandle reopen on the next call and makes a second
                // Cleanup do nothing.
                clientHandle = IntPtr.Zero;
            }
        }
    }
}
