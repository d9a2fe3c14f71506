using System;
using System.Diagnostics;
using System.IO.Ports;

namespace rs232
{
    /// <summary>
    /// One accessory serial port (the USB CDC port or a Bluetooth serial port). The object outlives
    /// its connections: AccyUtils.ConnectRS232 reopens the same object, so the handlers attached to
    /// dataReceivedEvent stay attached across a reconnect.
    /// </summary>
    public class rs232Device
    {
        #region Private Variables
        private readonly SerialPort port = new SerialPort();
        #endregion

        #region Events
        /// <summary>
        /// The port's DataReceived. Handlers are attached to the SerialPort itself, so the sender
        /// they get is the SerialPort they read from.
        /// </summary>
        public event SerialDataReceivedEventHandler dataReceivedEvent
        {
            add { port.DataReceived += value; }
            remove { port.DataReceived -= value; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Opens the named port with the given settings, closing it first if it is open.
        /// </summary>
        /// <returns>True when the port is open.</returns>
        public bool openPort(string portName, int baudRate, int dataBits, Parity parity, StopBits stopBits)
        {
            try
            {
                closePort();

                port.PortName = portName;
                port.BaudRate = baudRate;
                port.DataBits = dataBits;
                port.Parity = parity;
                port.StopBits = stopBits;
                // CDC accessories only send once the host raises DTR.
                port.DtrEnable = true;
                port.Open();

                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Closes the port if it is open.
        /// </summary>
        public void closePort()
        {
            try
            {
                if (port.IsOpen)
                {
                    port.Close();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Sends raw bytes (an ACMP request or a piece of a firmware image).
        /// </summary>
        /// <exception cref="InvalidOperationException">The port is not open.</exception>
        public void writeData(byte[] data)
        {
            if (!port.IsOpen)
            {
                throw new InvalidOperationException("The device is not connected.");
            }

            port.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Whether the port is open.
        /// </summary>
        public bool isDeviceConnected()
        {
            return port.IsOpen;
        }
        #endregion
    }
}
