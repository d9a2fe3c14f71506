using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using rs232;
using Accessory.Programming.Software;

namespace accyUtils
{
    /// <summary>
    /// The accessory helpers: serial connection, ACMP framing and CRC, byte and hex helpers, the
    /// device requests, and the Windows parts (window and device-notification P/Invoke, registry,
    /// USB device lists, the external upgrade tools).
    /// </summary>
    /// <remarks>
    /// ACMP request on the wire: F8 00 | msgType | msgSubType | ver | payload length (u16 BE) | payload | CRC (u16 BE).
    /// The CRC is CalculateCRC seeded 0xFFFF over the header rebuilt the way the reply parsers rebuild
    /// theirs (the u16 fields written little-endian by writeUInt16), then the payload.
    /// </remarks>
    public static class AccyUtils
    {
        #region Types
        /// <summary>
        /// Device test commands.
        /// </summary>
        public class TestCommands
        {
            /// <summary>Access levels of EnableAccessUSB.</summary>
            public enum Access_Types
            {
                FACTORY
            }
        }

        /// <summary>
        /// How the audio panel reaches the device.
        /// </summary>
        public enum ConnectionType
        {
            USB,
            BLUETOOTH
        }

        /// <summary>
        /// Collects byte arrays into one (one firmware block for its CRC).
        /// </summary>
        public class BytesBuilder
        {
            private readonly List<byte> bytes = new List<byte>();

            /// <summary>Appends the bytes.</summary>
            public void Add(byte[] data)
            {
                bytes.AddRange(data);
            }

            /// <summary>All the bytes added since the last Clear.</summary>
            public byte[] GetBytes()
            {
                return bytes.ToArray();
            }

            /// <summary>Empties the builder.</summary>
            public void Clear()
            {
                bytes.Clear();
            }
        }

        /// <summary>
        /// Device-change notification P/Invoke (WM_DEVICECHANGE for the HID interface class).
        /// </summary>
        public static class Win32
        {
            public const int WM_DEVICECHANGE = 0x0219;
            public const int DBT_DEVICEARRIVAL = 0x8000;
            public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
            public const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;
            public const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;

            /// <summary>The HID device interface class.</summary>
            public static readonly Guid GUID_DEVINTERFACE_HID = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

            /// <summary>DEV_BROADCAST_HDR.</summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct DEVICE_BROADCAST_HEADER
            {
                public int dbch_size;
                public int dbch_devicetype;
                public int dbch_reserved;
            }

            /// <summary>DEV_BROADCAST_DEVICEINTERFACE as the filter handed to RegisterDeviceNotification.</summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct DEVICE_BROADCAST_DEVICEINTERFACE
            {
                public int dbcc_size;
                public int dbcc_devicetype;
                public int dbcc_reserved;
                public Guid dbcc_classguid;
                public short dbcc_name;
            }

            /// <summary>DEV_BROADCAST_DEVICEINTERFACE_W as received, with the device interface path.</summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct DEVICE_BROADCAST_DEVICEINTERFACE2
            {
                public int dbcc_size;
                public int dbcc_devicetype;
                public int dbcc_reserved;
                public Guid dbcc_classguid;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
                public char[] dbcc_name;
            }

            [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, int flags);

            /// <summary>The error code of the last failed Win32 call made here (RegisterDeviceNotification).</summary>
            public static int GetLastError()
            {
                return Marshal.GetLastWin32Error();
            }
        }
        #endregion

        #region Constants
        private const byte ACMP_START = 0xF8;
        private const ushort ACMP_START_SEQUENCE = 0xF800;
        private const int ACMP_HEADER_LENGTH = 7;

        /// <summary>Message ids the reply parsers name.</summary>
        private const byte DEVICE_INFO_MSG_ID = 0xC2;
        private const byte FW_CHECKSUM_MSG_ID = 0x86;
        private const byte RETRIEVE_LOG_MSG_ID = 0x8B;
        private const byte MODE_ENTRY_MSG_ID = 0xC1;

        private const string USB_ENUM_KEY = "SYSTEM\\CurrentControlSet\\Enum";
        private const string DRIVER_SEARCHING_KEY = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\DriverSearching";
        private const string ATMEL_DFU_DEVICE_ID = "VID_03EB&PID_2FF6";
        private const string CSR_DEVICE_ID = "VID_0A12";
        #endregion

        #region Serial Connection
        /// <summary>
        /// Opens the port on dev, creating dev when it is null. An open dev is closed first and then
        /// reopened, so the handlers attached to it stay attached.
        /// </summary>
        /// <returns>True when the port is open.</returns>
        public static bool ConnectRS232(ref rs232Device dev, string port, int baud = 115200, int bits = 8, Parity parity = Parity.None, StopBits stop = StopBits.One)
        {
            if (dev == null)
            {
                dev = new rs232Device();
            }

            return dev.openPort(port, baud, bits, parity, stop);
        }

        /// <summary>
        /// Closes the port of dev (null is accepted) and leaves dev null.
        /// </summary>
        public static void DisconnectRS232(ref rs232Device dev)
        {
            if (dev != null)
            {
                dev.closePort();
            }

            dev = null;
        }
        #endregion

        #region Buffer Read / Write
        /// <summary>
        /// The byte at pos, without consuming it.
        /// </summary>
        /// <returns>0 when a byte is there, -1 when the buffer is exhausted.</returns>
        public static int buffer_peek_u8(byte[] buf, ref int pos, ref int len, ref byte v)
        {
            if (buf == null || len < 1 || pos < 0 || pos >= buf.Length)
            {
                return -1;
            }

            v = buf[pos];
            return 0;
        }

        /// <summary>
        /// Consumes the byte at pos.
        /// </summary>
        /// <returns>0 when a byte was read, -1 when the buffer is exhausted; len is then 0, so the
        /// parsers' read loops end.</returns>
        public static int buffer_read_u8(byte[] buf, ref int pos, ref int len, ref byte v)
        {
            if (buffer_peek_u8(buf, ref pos, ref len, ref v) != 0)
            {
                len = 0;
                return -1;
            }

            pos++;
            len--;
            return 0;
        }

        /// <summary>
        /// Consumes a big-endian 16-bit value at pos (F8 00 reads as 0xF800).
        /// </summary>
        /// <returns>0 when both bytes were there, -1 otherwise; what was left is then used up (len
        /// 0), so a frame cut short ends the parsers' read loops.</returns>
        public static int buffer_read_u16(byte[] buf, ref int pos, ref int len, ref ushort v)
        {
            if (buf == null || len < 2 || pos < 0 || pos + 1 >= buf.Length)
            {
                len = 0;
                return -1;
            }

            v = (ushort)((buf[pos] << 8) | buf[pos + 1]);
            pos += 2;
            len -= 2;
            return 0;
        }

        /// <summary>Writes one byte at offset.</summary>
        public static void writeByte(byte[] buf, int offset, byte v)
        {
            buf[offset] = v;
        }

        /// <summary>Writes a 16-bit value at offset, little-endian.</summary>
        public static void writeUInt16(byte[] buf, int offset, ushort v)
        {
            buf[offset] = (byte)v;
            buf[offset + 1] = (byte)(v >> 8);
        }

        /// <summary>Writes a 32-bit value at offset, little-endian.</summary>
        public static void writeUInt32(byte[] buf, int offset, uint v)
        {
            buf[offset] = (byte)v;
            buf[offset + 1] = (byte)(v >> 8);
            buf[offset + 2] = (byte)(v >> 16);
            buf[offset + 3] = (byte)(v >> 24);
        }

        /// <summary>Copies len bytes of src from srcOffset into dst at dstOffset.</summary>
        public static void copyByteArr(byte[] dst, int dstOffset, byte[] src, int srcOffset, int len)
        {
            Array.Copy(src, srcOffset, dst, dstOffset, len);
        }
        #endregion

        #region CRC / ACMP Frame
        /// <summary>
        /// CRC-16/CCITT (polynomial 0x1021, MSB first, no reflection, no final xor) of the first len
        /// bytes of buf, starting from seed. Feeding blocks one after another, each seeded with the
        /// previous result, gives the CRC of the whole.
        /// </summary>
        public static ushort CalculateCRC(byte[] buf, int len, ushort seed)
        {
            ushort crc = seed;

            for (int i = 0; i < len; i++)
            {
                crc ^= (ushort)(buf[i] << 8);

                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 0x8000) != 0)
                    {
                        crc = (ushort)((crc << 1) ^ 0x1021);
                    }
                    else
                    {
                        crc = (ushort)(crc << 1);
                    }
                }
            }

            return crc;
        }

        /// <summary>
        /// Puts the ACMP frame around payload into pkt (pkt.Length is 9 + payload.Length):
        /// F8 00 | msgType | msgSubType | ver | payload length (BE) | payload | CRC (BE).
        /// </summary>
        public static void ConstructACMPRequest(byte[] pkt, byte msgType, byte msgSubType, byte ver, byte[] payload)
        {
            ushort len = (ushort)payload.Length;

            // The header as the reply parsers rebuild it for the CRC.
            byte[] crcData = new byte[ACMP_HEADER_LENGTH + len];
            writeUInt16(crcData, 0, ACMP_START_SEQUENCE);
            writeByte(crcData, 2, msgType);
            writeByte(crcData, 3, msgSubType);
            writeByte(crcData, 4, ver);
            writeUInt16(crcData, 5, len);
            copyByteArr(crcData, ACMP_HEADER_LENGTH, payload, 0, len);
            ushort crc = CalculateCRC(crcData, crcData.Length, 0xFFFF);

            pkt[0] = ACMP_START;
            pkt[1] = 0x00;
            pkt[2] = msgType;
            pkt[3] = msgSubType;
            pkt[4] = ver;
            pkt[5] = (byte)(len >> 8);
            pkt[6] = (byte)len;
            copyByteArr(pkt, ACMP_HEADER_LENGTH, payload, 0, len);
            pkt[ACMP_HEADER_LENGTH + len] = (byte)(crc >> 8);
            pkt[ACMP_HEADER_LENGTH + len + 1] = (byte)crc;
        }
        #endregion

        #region Hex / Text
        /// <summary>Uppercase hex without separators; "" for null.</summary>
        public static string ByteArrayToHexString(byte[] data)
        {
            if (data == null)
            {
                return String.Empty;
            }

            return BitConverter.ToString(data).Replace("-", String.Empty);
        }

        /// <summary>The bytes of a hex string ("0A1B" -> 0A 1B); null when s is null, of odd length or not hex.</summary>
        public static byte[] HexStringToByteArray(string s)
        {
            if (s == null || (s.Length % 2) != 0)
            {
                return null;
            }

            byte[] data = new byte[s.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                if (!byte.TryParse(s.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out data[i]))
                {
                    return null;
                }
            }

            return data;
        }

        /// <summary>The ASCII text of the bytes; "" for null.</summary>
        public static string ByteArrayToString(byte[] data)
        {
            if (data == null)
            {
                return String.Empty;
            }

            return Encoding.ASCII.GetString(data);
        }

        /// <summary>"0011AABBCCDD" -> "00:11:AA:BB:CC:DD".</summary>
        public static string MacWithColons(string mac)
        {
            if (mac == null)
            {
                return String.Empty;
            }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < mac.Length; i += 2)
            {
                if (i > 0)
                {
                    sb.Append(':');
                }
                sb.Append(mac.Substring(i, Math.Min(2, mac.Length - i)));
            }

            return sb.ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Whether the file is a well-formed Intel HEX file: every record is ':' followed by hex
        /// byte pairs, its byte count matches its length, its checksum is right, and an end-of-file
        /// record (type 01) is present. False for a missing file.
        /// </summary>
        public static bool HexFileIsValid(string file)
        {
            try
            {
                if (!File.Exists(file))
                {
                    return false;
                }

                bool endOfFile = false;

                foreach (string rawLine in File.ReadAllLines(file))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0)
                    {
                        continue;
                    }

                    if (line[0] != ':')
                    {
                        return false;
                    }

                    byte[] record = HexStringToByteArray(line.Substring(1));
                    // count, address (2), type, data, checksum
                    if (record == null || record.Length < 5 || record.Length != record[0] + 5)
                    {
                        return false;
                    }

                    byte sum = 0;
                    foreach (byte b in record)
                    {
                        sum += b;
                    }
                    if (sum != 0)
                    {
                        return false;
                    }

                    if (record[3] == 0x01)
                    {
                        endOfFile = true;
                    }
                }

                return endOfFile;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                return false;
            }
        }
        #endregion

        #region Device Requests
        /// <summary>
        /// Frames payload as an ACMP request (type 0, sub-type 0, version 0) and writes it.
        /// </summary>
        private static void SendRequest(rs232Device dev, byte[] payload)
        {
            try
            {
                byte[] pkt = new byte[9 + payload.Length];
                ConstructACMPRequest(pkt, 0x00, 0x00, 0x00, payload);
                dev.writeData(pkt);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        private const byte FACTORY_TEST_MODE_MSG_ID = 0xC0;

        /// <summary>
        /// Puts the device in factory test mode.
        /// </summary>
        public static void EnterAtmelTestMode(rs232Device dev)
        {
            SendRequest(dev, new byte[] { FACTORY_TEST_MODE_MSG_ID });
        }

        private const byte ENABLE_ACCESS_MSG_ID = 0x80;

        /// <summary>
        /// Unlocks the given access level: the id, the level, then the password in ASCII.
        /// </summary>
        public static void EnableAccessUSB(rs232Device dev, TestCommands.Access_Types access, string password)
        {
            byte[] pw = Encoding.ASCII.GetBytes(password ?? String.Empty);
            byte[] payload = new byte[2 + pw.Length];
            writeByte(payload, 0, ENABLE_ACCESS_MSG_ID);
            writeByte(payload, 1, (byte)access);
            copyByteArr(payload, 2, pw, 0, pw.Length);

            SendRequest(dev, payload);
        }

        private const byte IDENTIFY_LED_MSG_ID = 0xC3;
        private const int IDENTIFY_LED_DELAY_MS = 500;

        /// <summary>
        /// Blinks the product's LEDs one after another: one request per LED, carrying the LED's
        /// own number from the product's list (config.xml's "1;2;3;4").
        /// </summary>
        public static void IdentifyDevice(ref rs232Device dev, string[] leds)
        {
            for (int i = 0; i < leds.Length; i++)
            {
                SendRequest(dev, new byte[] { IDENTIFY_LED_MSG_ID, byte.Parse(leds[i].Trim()) });
                System.Threading.Thread.Sleep(IDENTIFY_LED_DELAY_MS);
            }
        }

        /// <summary>
        /// Asks for the device information (answered with 0xC2).
        /// </summary>
        public static void GetDeviceInfo(rs232Device dev)
        {
            SendRequest(dev, new byte[] { DEVICE_INFO_MSG_ID });
        }

        /// <summary>
        /// Asks for the firmware checksum (answered with 0x86). csCommand is the product's request
        /// payload in hex, bytes optionally separated by ';' ("86" or "86;01"); empty means 0x86 alone.
        /// </summary>
        public static void GetDeviceFWChecksum(rs232Device dev, string csCommand)
        {
            List<byte> payload = new List<byte>();

            foreach (string part in (csCommand ?? String.Empty).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                byte[] bytes = HexStringToByteArray(part.Trim());
                if (bytes == null)
                {
                    Debug.WriteLine("Invalid checksum command: " + csCommand);
                    return;
                }
                payload.AddRange(bytes);
            }

            if (payload.Count == 0)
            {
                payload.Add(FW_CHECKSUM_MSG_ID);
            }

            SendRequest(dev, payload.ToArray());
        }

        /// <summary>
        /// Asks for the device log (answered with 0x8B chunks).
        /// </summary>
        public static void RetrieveDeviceLog(rs232Device dev)
        {
            SendRequest(dev, new byte[] { RETRIEVE_LOG_MSG_ID });
        }

        /// <summary>
        /// Writes a codeplug write request (already a full ACMP request, answered with 0x85).
        /// </summary>
        public static void WriteAtmelCodeplug(rs232Device dev, byte[] req)
        {
            try
            {
                dev.writeData(req);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        private const byte ACCESSORY_MODE = 0x01;

        /// <summary>
        /// Switches the device to accessory mode; it leaves its port and comes back.
        /// </summary>
        public static void EnterAccessoryMode(rs232Device dev)
        {
            SendRequest(dev, new byte[] { MODE_ENTRY_MSG_ID, ACCESSORY_MODE });
        }

        private const byte ATMEL_DFU_MODE = 0x02;

        /// <summary>
        /// Switches the device to its Atmel bootloader (USB DFU); answered with 0xC1.
        /// </summary>
        public static void EnterAtmelDFUMode(rs232Device dev)
        {
            SendRequest(dev, new byte[] { MODE_ENTRY_MSG_ID, ATMEL_DFU_MODE });
        }

        private const byte DSP_DFU_MODE = 0x03;

        /// <summary>
        /// Readies the device to take a DSP image over the serial link; answered with 0xC1.
        /// </summary>
        public static void EnterDspDFUMode(rs232Device dev)
        {
            SendRequest(dev, new byte[] { MODE_ENTRY_MSG_ID, DSP_DFU_MODE });
        }

        private const byte CSR_MODE = 0x04;

        /// <summary>
        /// Hands the USB link to the Bluetooth (CSR) chip; answered with 0xC1.
        /// </summary>
        public static void EnterCSRMode(rs232Device dev)
        {
            SendRequest(dev, new byte[] { MODE_ENTRY_MSG_ID, CSR_MODE });
        }
        #endregion

        #region Windows: Window P/Invoke
        private const int WM_GETTEXT = 0x000D;
        private const int WM_GETTEXTLENGTH = 0x000E;

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, StringBuilder lParam);

        /// <summary>
        /// The child windows of parent, all levels, in the order EnumChildWindows gives them; at
        /// most max of them.
        /// </summary>
        public static List<IntPtr> GetAllChildrenWindowHandles(IntPtr parent, int max)
        {
            List<IntPtr> children = new List<IntPtr>();

            EnumChildWindows(parent, (hWnd, lParam) =>
            {
                children.Add(hWnd);
                return children.Count < max;
            }, IntPtr.Zero);

            return children;
        }

        /// <summary>
        /// The text of a window or control, also of another process (WM_GETTEXT).
        /// </summary>
        public static string GetControlText(IntPtr hWnd)
        {
            int length = SendMessage(hWnd, WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero).ToInt32();
            if (length <= 0)
            {
                return String.Empty;
            }

            StringBuilder sb = new StringBuilder(length + 1);
            SendMessage(hWnd, WM_GETTEXT, (IntPtr)sb.Capacity, sb);
            return sb.ToString();
        }
        #endregion

        #region Windows: Registry
        /// <summary>
        /// Tells Windows to use the installed drivers instead of searching Windows Update for the
        /// accessory's modes (SearchOrderConfig = 0). Needs administrator rights; without them
        /// nothing changes.
        /// </summary>
        public static void SetDriverSearchingOrderInRegistry()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DRIVER_SEARCHING_KEY, true))
                {
                    if (key != null)
                    {
                        key.SetValue("SearchOrderConfig", 0, RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// The "REV_xxxx" part of a device instance's HardwareID (HKLM\SYSTEM\CurrentControlSet\Enum\USB,
        /// or \HID for a HID interface, \vidPid\instance); "" when it is not there.
        /// </summary>
        public static string GetUSBRevisionIDFromRegistry(string vidPid, string instance)
        {
            try
            {
                foreach (string enumerator in new string[] { "USB", "HID" })
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(USB_ENUM_KEY + "\\" + enumerator + "\\" + vidPid + "\\" + instance))
                    {
                        string[] hardwareIds = (key == null) ? null : key.GetValue("HardwareID") as string[];
                        if (hardwareIds == null)
                        {
                            continue;
                        }

                        foreach (string id in hardwareIds)
                        {
                            Match m = Regex.Match(id, "REV_[0-9A-F]{4}", RegexOptions.IgnoreCase);
                            if (m.Success)
                            {
                                return m.Value.ToUpperInvariant();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }

            return String.Empty;
        }
        #endregion

        #region Windows: USB Devices
        /// <summary>
        /// Adds to devices (port name -> supported-device key "VID_xxxx&amp;PID_yyyy&amp;REV_zzzz") every
        /// supported USB serial device whose port is present now.
        /// </summary>
        public static void GetUSBDevicesList(Dictionary<string, byte> supDevices, ref Dictionary<string, string> devices)
        {
            if (devices == null)
            {
                devices = new Dictionary<string, string>();
            }

            try
            {
                List<string> presentPorts = new List<string>(SerialPort.GetPortNames());

                using (RegistryKey usbKey = Registry.LocalMachine.OpenSubKey(USB_ENUM_KEY + "\\USB"))
                {
                    if (usbKey == null)
                    {
                        return;
                    }

                    string[] deviceKeys = usbKey.GetSubKeyNames();

                    foreach (string supKey in supDevices.Keys)
                    {
                        string[] parts = supKey.ToUpperInvariant().Split('&');
                        if (parts.Length < 3)
                        {
                            continue;
                        }
                        string vidPid = parts[0] + "&" + parts[1];

                        // VID&PID itself, or VID&PID&MI_xx for an interface of a composite device.
                        foreach (string deviceKey in deviceKeys)
                        {
                            if (!deviceKey.StartsWith(vidPid, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            using (RegistryKey devKey = usbKey.OpenSubKey(deviceKey))
                            {
                                if (devKey == null)
                                {
                                    continue;
                                }

                                foreach (string instance in devKey.GetSubKeyNames())
                                {
                                    if (GetUSBRevisionIDFromRegistry(deviceKey, instance) != parts[2])
                                    {
                                        continue;
                                    }

                                    using (RegistryKey paramKey = devKey.OpenSubKey(instance + "\\Device Parameters"))
                                    {
                                        string portName = (paramKey == null) ? null : paramKey.GetValue("PortName") as string;
                                        if (portName != null && presentPorts.Contains(portName) && !devices.ContainsKey(portName))
                                        {
                                            devices.Add(portName, supKey);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Whether a supported device is present on port (its normal CDC port).
        /// </summary>
        public static bool IsDeviceInAtmelCDCMode(Dictionary<string, byte> supDevices, string port)
        {
            Dictionary<string, string> devices = new Dictionary<string, string>();
            GetUSBDevicesList(supDevices, ref devices);
            return devices.ContainsKey(port);
        }

        private const int CR_SUCCESS = 0;
        private const int CM_GETIDLIST_FILTER_ENUMERATOR = 0x00000001;
        private const int CM_GETIDLIST_FILTER_PRESENT = 0x00000100;

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, EntryPoint = "CM_Get_Device_ID_List_SizeW")]
        private static extern int CM_Get_Device_ID_List_Size(out int length, string filter, int flags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, EntryPoint = "CM_Get_Device_ID_ListW")]
        private static extern int CM_Get_Device_ID_List(string filter, [Out] char[] buffer, int bufferLength, int flags);

        /// <summary>
        /// Whether a present USB device's instance id contains deviceId ("VID_xxxx&amp;PID_yyyy").
        /// </summary>
        private static bool IsUSBDevicePresent(string deviceId)
        {
            try
            {
                const int flags = CM_GETIDLIST_FILTER_ENUMERATOR | CM_GETIDLIST_FILTER_PRESENT;
                int length;

                if (CM_Get_Device_ID_List_Size(out length, "USB", flags) != CR_SUCCESS || length <= 0)
                {
                    return false;
                }

                char[] buffer = new char[length];
                if (CM_Get_Device_ID_List("USB", buffer, length, flags) != CR_SUCCESS)
                {
                    return false;
                }

                // A list of ids separated by NULs, e.g. USB\VID_03EB&PID_2FF6\1234.
                foreach (string id in new string(buffer).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (id.ToUpperInvariant().Contains(deviceId))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Whether the Atmel bootloader (USB DFU, VID_03EB&amp;PID_2FF6) is present.
        /// </summary>
        public static bool IsDeviceInAtmelDFUMode()
        {
            return IsUSBDevicePresent(ATMEL_DFU_DEVICE_ID);
        }

        /// <summary>
        /// Whether a CSR Bluetooth chip (VID_0A12) is present on USB, as it is in CSR mode.
        /// </summary>
        public static bool IsDeviceInCSRMode()
        {
            return IsUSBDevicePresent(CSR_DEVICE_ID);
        }
        #endregion

        #region Windows: External Tools
        /// <summary>
        /// Runs exe with args from its folder and waits up to ms for it; a tool still running then is
        /// killed.
        /// </summary>
        /// <returns>True when it exited with code 0 in time.</returns>
        private static bool RunTool(string exe, string args, int ms)
        {
            try
            {
                if (!File.Exists(exe))
                {
                    Debug.WriteLine("Not found: " + exe);
                    return false;
                }

                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                psi.UseShellExecute = false;

                using (Process process = Process.Start(psi))
                {
                    if (!process.WaitForExit(ms))
                    {
                        process.Kill();
                        return false;
                    }

                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Flashes an Intel HEX file into the Atmel bootloader with FLIP's batchisp, found under the
        /// "Path" value of the first AppConstants.FLIP_PATHS key present. memSize is the product's
        /// batchisp device name (its part, e.g. AT32UC3B0256, whose bootloader is 03EB:2FF6). Blocks up to ms.
        /// </summary>
        /// <returns>True when batchisp reported success.</returns>
        public static bool UpgradeAtmel(string file, string memSize, int ms)
        {
            try
            {
                string batchisp = null;

                foreach (string path in AppConstants.FLIP_PATHS)
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                    {
                        if (key != null)
                        {
                            batchisp = (string)key.GetValue("Path") + "\\bin\\batchisp.exe";
                            break;
                        }
                    }
                }

                if (batchisp == null)
                {
                    return false;
                }

                string args = "-device " + memSize + " -hardware usb -operation erase f memory flash blankcheck loadbuffer \"" + file + "\" program verify start reset 0";
                return RunTool(batchisp, args, ms);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                return false;
            }
        }

        private const string CSR_DFU_WIZARD = "DFUWizard.exe";

        /// <summary>
        /// Flashes a CSR image with installDir\DFUWizard.exe (its window is "BlueCore Device Firmware
        /// Upgrade Wizard"). Blocks up to ms.
        /// </summary>
        /// <returns>True when the wizard exited with success.</returns>
        public static bool UpgradeCSR(string installDir, string file, int ms)
        {
            return RunTool(installDir + "\\" + CSR_DFU_WIZARD, "\"" + file + "\"", ms);
        }

        /// <summary>The CSR persistent-store command-line tool shipped in the install folder.</summary>
        private const string CSR_PS_TOOL = "pscli.exe";
        /// <summary>The tool reaches the chip over the first USB CSR device.</summary>
        private const string CSR_PS_TRANSPORT = "-USB 0";
        /// <summary>The persistent-store key where the accessory keeps its voice-prompt language ids, one 16-bit word each.</summary>
        private const string VP_LANGUAGES_PSKEY = "&02B4";

        /// <summary>
        /// The voice-prompt languages of a device in CSR mode: the tool dumps the persistent store,
        /// the language key's words are mapped through names (an unknown id shows as hex). dev is not
        /// used; the chip is reached over USB. Waits up to ms.
        /// </summary>
        public static List<string> GetLanguageInfo(rs232Device dev, string installDir, int ms, Dictionary<int, string> names)
        {
            List<string> languages = new List<string>();
            string dumpFile = Path.Combine(Path.GetTempPath(), "aps_pskeys.psr");

            try
            {
                if (!RunTool(installDir + "\\" + CSR_PS_TOOL, CSR_PS_TRANSPORT + " dump \"" + dumpFile + "\"", ms))
                {
                    return languages;
                }

                // Dump lines look like "&02b4 = 0000 0002".
                foreach (string line in File.ReadAllLines(dumpFile))
                {
                    string[] keyValue = line.Split('=');
                    if (keyValue.Length != 2 || !keyValue[0].Trim().Equals(VP_LANGUAGES_PSKEY, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    foreach (string word in keyValue[1].Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int id = int.Parse(word, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
                        string name;
                        languages.Add(names.TryGetValue(id, out name) ? name : "0x" + id.ToString("X4"));
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
            finally
            {
                try
                {
                    File.Delete(dumpFile);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }
            }

            return languages;
        }

        /// <summary>
        /// Resets the CSR chip with the persistent-store tool, so the accessory returns from CSR mode
        /// to its normal mode. Waits up to ms.
        /// </summary>
        public static void ExitCSRMode(string installDir, int ms)
        {
            RunTool(installDir + "\\" + CSR_PS_TOOL, CSR_PS_TRANSPORT + " reset", ms);
        }
        #endregion
    }
}
