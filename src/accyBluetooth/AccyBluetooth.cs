using System.Collections.Generic;

using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace accyBluetooth
{
    /// <summary>
    /// Bluetooth access for the Discover Bluetooth action (Main.discoverBTMain), through the
    /// InTheHand (32feet.NET) API.
    /// </summary>
    public static class AccyBluetooth
    {
        #region local variables
        /// <summary>Most devices one discovery returns.</summary>
        private const int MAX_DEVICES = 255;
        #endregion

        #region public methods
        /// <summary>
        /// True when the PC has a Bluetooth radio (the stack reports a primary radio).
        /// </summary>
        public static bool BluetoothIsEnabled()
        {
            return BluetoothRadio.PrimaryRadio != null;
        }

        /// <summary>
        /// Discovers remote devices through the stack, filtered by the flags. Main.discoverBTMain
        /// calls it twice: (true, true, false, false) for the inquiry, then (false, false, false, true)
        /// for the list it merges in as the paired devices.
        /// </summary>
        /// <param name="authenticated">include paired devices</param>
        /// <param name="remembered">include devices the PC remembers</param>
        /// <param name="unknown">include devices not known to the PC</param>
        /// <param name="discoverableOnly">only devices that are discoverable now</param>
        /// <returns>the devices found; empty when none</returns>
        public static List<BluetoothDeviceInfo> DiscoverDevices(bool authenticated, bool remembered, bool unknown, bool discoverableOnly)
        {
            BluetoothClient client = new BluetoothClient();
            BluetoothDeviceInfo[] found = client.DiscoverDevices(MAX_DEVICES, authenticated, remembered, unknown, discoverableOnly);

            return new List<BluetoothDeviceInfo>(found);
        }
        #endregion
    }
}
