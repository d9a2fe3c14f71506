using System.Collections.Generic;
using accyUtils;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// The connection type of a device node.
    /// </summary>
    public class NodeType
    {
        public static readonly NodeType USB = new NodeType(AppConstants.COM_USB);
        public static readonly NodeType BLUETOOTH = new NodeType(AppConstants.COM_BLUETOOTH);

        private readonly string name;

        private NodeType(string name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            return name;
        }
    }

    /// <summary>
    /// The Bluetooth address and friendly name of an accessory.
    /// </summary>
    public class BluetoothInfo
    {
        public string Address;
        public string FriendlyName = "";
    }

    /// <summary>
    /// The serial connection an accessory is reached on.
    /// </summary>
    public class RS232Info
    {
        public string Type;
        public string PortName;
        public BluetoothInfo BluetoothInfo;
    }

    /// <summary>
    /// An accessory found present by DeviceInfo.ParseConfiguration.
    /// </summary>
    public class DiscoveredAccessory
    {
        public bool RS232;
        public RS232Info RS232Info;
    }

    /// <summary>
    /// Finds the accessories connected now.
    /// </summary>
    public static class DeviceInfo
    {
        /// <summary>
        /// Fills each product's dAccy afresh: a serial port whose USB VID&amp;PID&amp;REV key is in
        /// Main.supDevicesDict is that product's accessory on that port.
        /// </summary>
        public static void ParseConfiguration()
        {
            foreach (ProductInfo product in Main.configInfo)
            {
                product.dAccy.Clear();
            }

            Dictionary<string, string> ports = new Dictionary<string, string>();
            AccyUtils.GetUSBDevicesList(Main.supDevicesDict, ref ports);

            foreach (KeyValuePair<string, string> port in ports)
            {
                DiscoveredAccessory da = new DiscoveredAccessory();
                da.RS232 = true;
                da.RS232Info = new RS232Info();
                da.RS232Info.Type = AppConstants.COM_USB;
                da.RS232Info.PortName = port.Key;
                Main.configInfo[Main.supDevicesDict[port.Value]].dAccy.Add(da);
            }
        }
    }
}
