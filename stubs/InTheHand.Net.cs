// Stand-in for the 32feet.NET Bluetooth stack (InTheHand.Net), which no package registry here serves.
// It declares only the members this program calls (AccyBluetooth and src/*.cs) and is written from
// those callers. As a stack it reports no radio (BluetoothRadio.PrimaryRadio is null) and finds no
// device (BluetoothClient.DiscoverDevices returns none). Replace it with the real library to use Bluetooth.

using System.Globalization;

namespace InTheHand.Net
{
    /// <summary>
    /// A 48-bit Bluetooth device address, written as 12 hex digits (most significant byte first).
    /// </summary>
    public sealed class BluetoothAddress
    {
        #region local variables
        private readonly ulong address;
        #endregion

        #region format
        /// <summary>
        /// The address as 12 upper-case hex digits, e.g. "0012A1B2C3D4".
        /// </summary>
        public override string ToString()
        {
            return address.ToString("X12", CultureInfo.InvariantCulture);
        }
        #endregion

        #region equality
        public override bool Equals(object obj)
        {
            BluetoothAddress other = obj as BluetoothAddress;
            return other != null && other.address == address;
        }

        public override int GetHashCode()
        {
            return address.GetHashCode();
        }
        #endregion
    }
}

namespace InTheHand.Net.Sockets
{
    /// <summary>
    /// A remote Bluetooth device found by a discovery. Two infos are equal when their addresses are.
    /// </summary>
    public class BluetoothDeviceInfo
    {
        #region properties
        /// <summary>The device's friendly name.</summary>
        public string DeviceName { get; }

        /// <summary>The device's address.</summary>
        public BluetoothAddress DeviceAddress { get; }
        #endregion

        #region equality
        public override bool Equals(object obj)
        {
            BluetoothDeviceInfo other = obj as BluetoothDeviceInfo;
            return other != null && other.DeviceAddress.Equals(DeviceAddress);
        }

        public override int GetHashCode()
        {
            return DeviceAddress.GetHashCode();
        }
        #endregion
    }

    /// <summary>
    /// Discovers remote Bluetooth devices. With no radio in this stand-in, no device is ever found.
    /// </summary>
    public class BluetoothClient
    {
        /// <summary>
        /// Returns the devices found, filtered by the flags: authenticated (paired), remembered,
        /// unknown (not yet known to the PC), discoverableOnly (answering an inquiry now).
        /// This stand-in has no radio, so the list is always empty.
        /// </summary>
        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown, bool discoverableOnly)
        {
            return new BluetoothDeviceInfo[0];
        }
    }
}

namespace InTheHand.Net.Bluetooth
{
    /// <summary>
    /// A local Bluetooth radio. This stand-in knows of none.
    /// </summary>
    public class BluetoothRadio
    {
        private BluetoothRadio()
        {
        }

        /// <summary>
        /// The PC's primary Bluetooth radio; null when there is none, which is always the case here.
        /// </summary>
        public static BluetoothRadio PrimaryRadio
        {
            get { return null; }
        }
    }
}
