/*
 * Drives a WPF control that pulls a stored log from a device over a serial port and saves it as an
 * XML file of hex lines. Pressing Start opens the port for the first device in GroupListBox,
 * subscribes ReadUSBData, sends the log request and starts two timers. ReadUSBData joins bytes
 * across serial events, and ProcessUSBData copies each CRC-checked log chunk into logData. The 500
 * ms retLogTimer watches the logRetrieved flag to either write the file or give up on a timeout,
 * while a 1 s timer blinks a status warning until that same flag is set. RootNode and TypeNode are
 * bindable tree nodes whose setters raise PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Threading;
using System.Xml;
using System.Text;
using System.IO;


using WinFormMsgBox = System.Windows.Forms.MessageBox;
using System.IO.Ports;
using System.Timers;
using rs232;
using accyUtils;
using Accessory.Programming;
using apsUtils;

namespace Accessory.Programming.Software
{
	/// <summary>
	/// Interaction logic for RetrieveLog.xaml
	/// </summary>
	public partial class RetrieveLog : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
	{
#region local variables
        /// <summary>
        /// Raised through OnPropertyChanged by the GroupName, LogFileName and DeviceList setters so
        /// bindings refresh.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Static, so getRetrieveLogStatus can read it without an instance; it becomes true on a
		/// successful connect and false when the log is saved, the retrieval times out or the
		/// status timer sees logRetrieved.
		/// </summary>
		private static bool logRetrieving = false;
        private rs232Device rs232Device = null;
        /// <summary>
        /// Sized from the product's configured logSize when Start connects; ProcessUSBData fills it
        /// in order, and its length sets both the progress ratio and the timeout.
        /// </summary>
        private byte[] logData;
        /// <summary>
        /// Count of log bytes copied into logData so far, which is also the offset where the next
        /// chunk is written.
        /// </summary>
        private int logDataCounter = 0;
        /// <summary>
        /// Completion flag shared by the serial handler and both timers; each timer stops on the
        /// tick that finds it true. Failure paths set it too, so the run ends either way.
        /// </summary>
        private bool logRetrieved = false;
        private byte[] rxPending = new byte[0];  //the bytes of a frame that a former read left unfinished
        /// <summary>
        /// Public so the host can hand in the text block that UpdateStatusBar writes; it must be
        /// set before the status timer first fires.
        /// </summary>
        public TextBlock sbControl;
        /// <summary>
        /// Even values show the warning and odd values clear it, so the text blinks with one state
        /// per second.
        /// </summary>
        private int sbCounter = 0;
        string groupName;
        private string logFileName;
        /// <summary>
        /// Starts as an empty list, so the getter returns null only if a caller assigns null.
        /// </summary>
        private List<DeviceNode> devicelist = null;
#endregion

#region constructor/destructor
        public RetrieveLog()
		{
			// Required to initialize variables
			devicelist = new List<DeviceNode>();
            this.InitializeComponent();

            // Makes sure the folder the save dialog opens in exists.
            if (!Directory.Exists(AppConstants.DEFAULT_LOG_DIR))
            {//does the directory already exist?
                Directory.CreateDirectory(AppConstants.DEFAULT_LOG_DIR);
            }

		}
#endregion

#region public accessors
		/// <summary>
		/// returns whether or not the device log is being retrieved
		/// </summary>
		/// <returns>log retrieving status</returns>
		public static bool getRetrieveLogStatus()
		{
			return logRetrieving;
		}
        public string GroupName
        {
            get
            {
                return groupName;
            }
            set
            {
                groupName = value;
                OnPropertyChanged("GroupName");
            }
        }
        public string LogFileName
        {
            get
            {
                return logFileName;
            }
            set
            {
                logFileName = value;
                OnPropertyChanged("LogFileName");
            }
        }
		public List<DeviceNode> DeviceList
		{
			get
			{
				return devicelist;
			}
			set
			{
				devicelist = value;
				
				OnPropertyChanged("DeviceList");
			}
		}
		#endregion

#region Protected Methods
        /// <summary>
        /// Exceptions thrown by subscribers are caught here and shown in a message box instead of
        /// reaching the setter that raised the event.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            try
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }
#endregion

#region private methods
        /// <summary>
        /// Two-state handler keyed on the button caption: "Start" begins retrieval from the first
        /// item in GroupListBox, and any other caption (every finish path sets "Close") releases
        /// the port and then calls Main.CloseAll.
        /// </summary>
        private void startBtn_Click(object sender, RoutedEventArgs e)
        {
			DeviceNode device = null;

            try
            {
				if (((Button)sender).Content.ToString() == "Start")
				{
					// Only the first listed device is used; an empty list ends the run at once
					// with the button turned into Close.
					if (GroupListBox.Items.Count > 0)
					{
						device = (GroupListBox.Items[0] as DeviceNode);
					}
					else
					{
						this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate() { CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Selected device is not valid or no longer connected.\nPlease disconnect and reconnect the USB cable, \nselect the device to upgrade, and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
							if (device != null)
							{
								device.ErrorNumber = 1001;
								device.ImagePath = "Images\\Error.png";
								device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "Selected device is not valid or no longer connected.\nPlease disconnect and reconnect the USB cable, \nselect the device to upgrade, and try again.";
							}
							this.startBtn.Content = "Close";
							this.startBtn.ToolTip = "Close the current window";
							this.startBtn.IsEnabled = true;
							// Marks the run as finished even though nothing was started;
							// logRetrieving is never set on this path.
							this.logRetrieved = true;
							Main.EnableClose();
						}));
						return;
					}

					
					// Both buttons stay disabled during the run; the finish paths re-enable only
					// startBtn, as Close.
					this.browseBtn.IsEnabled = false;
					this.startBtn.IsEnabled = false;

					rs232Device = null;
					bool success = false;

					device.TimeElapsed = 0;

					// Opens the device's port at 115200 baud, 8 data bits, no parity and one stop
					// bit; rs232Device goes by ref so the helper can hand back the opened device.
					success = AccyUtils.ConnectRS232(ref rs232Device, device.PortName, 115200, 8, Parity.None, StopBits.One);

					if (success == true)
					{
						logRetrieving = true;

						logData = new byte[Main.configInfo[device.Product.ProductID].logSize];
						// The handler is attached before the request is sent, so the first reply
						// bytes reach ReadUSBData.
						rs232Device.dataReceivedEvent += new SerialDataReceivedEventHandler(this.ReadUSBData);
						// Reset so a new run writes from the start of logData.
						logDataCounter = 0;

                        // For products flagged in the config, the test-mode command is sent and
                        // this thread waits 2 s before the log request goes out.
                        if (Main.configInfo[device.Product.ProductID].sendFactoryTest)
                        {
                            AccyUtils.EnterAtmelTestMode(rs232Device);

                            Thread.Sleep(2000);
                        }
                        AccyUtils.RetrieveDeviceLog(rs232Device);

						// Both timers are locals; each stops itself through its sender argument,
						// so no field keeps a reference to them.
						System.Timers.Timer retLogTimer = new System.Timers.Timer();
						retLogTimer.Interval = 500;
						retLogTimer.Elapsed += new ElapsedEventHandler(retLogTimer_Elapsed);
						device.TimeElapsed = 0;
						retLogTimer.Start();

						System.Timers.Timer statusBarTimer = new System.Timers.Timer();
						statusBarTimer.Interval = 1000;
						statusBarTimer.Elapsed += new ElapsedEventHandler(statusBarTimer_Elapsed);
						statusBarTimer.Start();
					}
					else
					{
						// A failed connection ends the run at once: the device row shows error
						// 1015, the button becomes Close and the flags are set so nothing waits on
						// a transfer.
						CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Unable to connect to device.  Please reconnect USB cable and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);


						device.ImagePath = "Images\\Error.png";
						device.ErrorNumber = 1015;
						device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to retrieve log!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
						this.startBtn.Content = "Close";
						this.startBtn.ToolTip = "Close the current window";
						this.startBtn.IsEnabled = true;

						logRetrieving = false;
						this.logRetrieved = true;
						Main.EnableClose();
					}
				}
				else
				{
					// Null when Start never connected, or when retLogTimer has already
					// disconnected after a finished transfer.
					if (rs232Device != null)
					{
						// A new delegate for the same method and target compares equal, so this
						// removes the handler that Start added.
						rs232Device.dataReceivedEvent -= new SerialDataReceivedEventHandler(this.ReadUSBData);
						AccyUtils.DisconnectRS232(ref rs232Device);

						GC.Collect();
					}

					Main.CloseAll();
				}
            }
            catch (Exception ex)
            {
                // Errors go to the debug output and are shown as error 1015 through the
                // Dispatcher.
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate() { CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error); }));
            }
        }

        /// <summary>
        /// Runs every 500 ms on a timer thread. When logRetrieved is true it marks success,
        /// disconnects and writes the XML file; otherwise it updates progress and counts time
        /// toward the timeout.
        /// </summary>
        private void retLogTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
			DeviceNode device = GroupListBox.Items[0] as DeviceNode;

            // Set true by ProcessUSBData once logData is exactly full; the timer is stopped before
            // the finishing work starts.
            if (logRetrieved == true)
            {
                ((System.Timers.Timer)sender).Stop();

				device.ProgressValue = 100;
				device.ImagePath = "Images\\CheckMark.png";
				device.StatusMessage = "The device log has been retrieved successfully.";
				// Detached before disconnecting so no further reads are parsed into logData.
				rs232Device.dataReceivedEvent -= new SerialDataReceivedEventHandler(this.ReadUSBData);
				AccyUtils.DisconnectRS232(ref rs232Device);

                XmlTextWriter writer = null;

                try
                {
                    // Writes to the path chosen through browseBtn; a failure is reported, and the
                    // button still becomes Close below.
                    writer = new XmlTextWriter(LogFileName, System.Text.Encoding.UTF8);
                    writer.Formatting = Formatting.Indented;

                    writer.WriteStartDocument();
                    writer.WriteStartElement("DeviceLog");

                    writer.WriteStartElement("LogData");
						writer.WriteString(Environment.NewLine);

                        // The log is written as 6-byte hex lines, the last one shorter when
                        // logData.Length is not a multiple of 6, so 6004 bytes gives 1000 lines
                        // and a line of 4.
                        for (int i = 0; i < logData.Length; i += 6)
                        {
                            byte[] rxData = new byte[Math.Min(6, logData.Length - i)];
                            Array.Copy(logData, i, rxData, 0, rxData.Length);

							writer.WriteString(AccyUtils.ByteArrayToHexString(rxData) + Environment.NewLine);
                        }
                    writer.WriteEndElement();

                    writer.WriteEndElement();

                    writer.Close();
                }
                catch (Exception ex)
                {
                    if (writer != null)
                        writer.Close();

                    Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate() { CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error); }));
                }

                
				// UI changes go through the Dispatcher because this handler runs on a timer
				// thread.
				this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { this.startBtn.Content = "Close";
																			this.startBtn.ToolTip = "Close the current window";
																			this.startBtn.IsEnabled = true;
																			Main.EnableClose(); }));
                logRetrieving = false;
            }
            else
            {
                // Progress is the filled fraction of logData; for example, 3000 of 6000 bytes
                // gives 50.
                if (logDataCounter < logData.Length)
                {
					device.ProgressValue = ((double)(logDataCounter) / (logData.Length)) * 100;
                }

				device.ImagePath = "Images\\Hourglass.png";
				device.StatusMessage = "The device log is currently being retrieved.  Please DO NOT interrupt or the device will become inoperable.";

				// if the device is not communicating, then show the error message box and abort current operation
				if (device.TimeElapsed >= (ulong)(logData.Length * 10.5))
                {
                    ((System.Timers.Timer)sender).Stop();

					// The timeout allows 10.5 ms per log byte. A 6000-byte log gets 63000 ms,
					// which TimeElapsed reaches after 126 ticks of 500, so the check trips on the
					// next tick.
					device.ImagePath = "Images\\Error.png";
					device.ErrorNumber = 1014;
					device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to retrieve log!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";


					this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { this.startBtn.Content = "Close";
																				this.startBtn.ToolTip = "Close the current window";
																				this.startBtn.IsEnabled = true;
																				Main.EnableClose(); }));
                    // Setting both flags lets the status timer also stop and clear its text.
                    logRetrieving = false;
                    this.logRetrieved = true;

                    return;
                }
				// Time is added after the check, so the first tick compares against 0.
				device.TimeElapsed += (ulong)(((System.Timers.Timer)sender).Interval);
			}
        }
        /// <summary>
        /// Runs every second on a timer thread and blinks the warning until logRetrieved is true;
        /// then it clears the status bar, drops logRetrieving and stops.
        /// </summary>
        private void statusBarTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if(logRetrieved == true)
                {
                    ((System.Timers.Timer)sender).Stop();

					logRetrieving = false;

					UpdateStatusBar("", null);
                }
                else
                {
                    if(sbCounter % 2 == 0)
                    {
						UpdateStatusBar("RETRIEVING LOG...DO NOT CONNECT OR DISCONNECT ANY USB CABLES!!!", Brushes.Green);
                    }
                    else
                    {
						UpdateStatusBar("", null);
                    }
                    // The modulus wraps the counter to 0 before it can overflow, which keeps the
                    // even/odd alternation going.
                    sbCounter = (sbCounter + 1) % int.MaxValue;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate() { CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error); }));
            }
        }

        /// <summary>
        /// Serial data handler that places any bytes held from the last event in front of what is
        /// waiting now and hands the whole buffer to ProcessUSBData, which may put an unfinished
        /// frame back into rxPending.
        /// </summary>
        private void ReadUSBData(Object sender, EventArgs ea)
        {
            try
            {
                // declare local variables
                int rxBytes = 0;
                byte[] rxBuffer = null;

                // BytesToRead is sampled once, so only the bytes present at that moment are read
                // in this event, after those of a frame that a former event left unfinished.
                if ((rxBytes = ((SerialPort)sender).BytesToRead) > 0)
                {
                    rxBuffer = new byte[rxPending.Length + rxBytes];
                    Array.Copy(rxPending, rxBuffer, rxPending.Length);

                    ((SerialPort)sender).Read(rxBuffer, rxPending.Length, rxBytes);
                    // Cleared before parsing, so only a frame that ProcessUSBData finds incomplete
                    // in this buffer is carried over.
                    rxPending = new byte[0];

                    if (rxBuffer != null)
                    {
                        Debug.WriteLine("RX: " + AccyUtils.ByteArrayToHexString(rxBuffer));
                        ProcessUSBData(rxBuffer);
                    }

                }
            }
            catch (Exception ex)
            {
                // An exception with this exact message is ignored silently; any other is reported
                // as error 1015.
                if (ex.Message.Trim() == "The device is not connected.")
                {
                }
                else
                {
                    Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate() { CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error); }));
                }
            }
        }

        /// <summary>
        /// Walks the buffer frame by frame. It skips bytes until a 0xF8 or 0xFB start byte, holds
        /// back a frame that has not fully arrived, and copies a log chunk into logData from each
        /// 0xF800 frame whose CRC matches.
        /// </summary>
        private void ProcessUSBData(byte[] rxBuffer)
        {
            // declare local variables
            byte rxByte = 0;
            byte cmdType = 0;
            byte cmdID = 0;
            ushort startSequence = 0;
            ushort packetLength = 0;
            ushort crcValue = 0xFFFF;
            ushort rxCRC = 0;
            int buffer_offset = 0;
            int buffer_length = 0;

            try
            {
                buffer_length = rxBuffer.Length;

                while (buffer_length > 0)
                {
                    // Each frame's CRC calculation starts again from 0xFFFF.
                    crcValue = 0xFFFF;

                    if (AccyUtils.buffer_peek_u8(rxBuffer, ref buffer_offset, ref buffer_length, ref rxByte) == 0 && (rxByte == 0xF8 || rxByte == 0xFB))
                    {
                        // A frame whose bytes have not all arrived yet is kept for the next event:
                        // the 8-byte header (payload length at 6-7), the payload and the 2-byte CRC.
                        if (buffer_length < 8 || (rxBuffer[buffer_offset + 1] == 0x00 && buffer_length < 10 + ((rxBuffer[buffer_offset + 6] << 8) | rxBuffer[buffer_offset + 7])))
                        {
                            // For example, 12 bytes that begin F8 00 and carry length bytes 00 04
                            // need 10 + 4 = 14, so all 12 go to rxPending and parsing stops until
                            // the next event.
                            rxPending = new byte[buffer_length];
                            Array.Copy(rxBuffer, buffer_offset, rxPending, 0, buffer_length);
                            break;
                        }

                        // A start sequence other than 0xF800, including one beginning 0xFB, falls
                        // to the default case; only its two start bytes are consumed and the scan
                        // goes on from there.
                        AccyUtils.buffer_read_u16(rxBuffer, ref buffer_offset, ref buffer_length, ref startSequence);

                        switch (startSequence)
                        {
                            case 0xF800:
                                {
                                    // The header after the start sequence holds the command type,
                                    // the command ID, a 16-bit header CRC field and the payload
                                    // length.
                                    AccyUtils.buffer_read_u8(rxBuffer, ref buffer_offset, ref buffer_length, ref cmdType);
                                    AccyUtils.buffer_read_u8(rxBuffer, ref buffer_offset, ref buffer_length, ref cmdID);
                                    AccyUtils.buffer_read_u16(rxBuffer, ref buffer_offset, ref buffer_length, ref rxCRC);
                                    AccyUtils.buffer_read_u16(rxBuffer, ref buffer_offset, ref buffer_length, ref packetLength);

                                    // The frame is rebuilt as 8 header bytes, then the payload,
                                    // then the 2-byte trailing CRC, so the CRC is computed over
                                    // the same bytes in the same layout.
                                    byte[] packet = new byte[10 + packetLength];

                                    AccyUtils.writeUInt16(packet, 0, startSequence);
                                    AccyUtils.writeByte(packet, 2, cmdType);
                                    AccyUtils.writeByte(packet, 3, cmdID);
                                    AccyUtils.writeUInt16(packet, 4, rxCRC);
                                    AccyUtils.writeUInt16(packet, 6, packetLength);

                                    for (int i = 0; i < packetLength; i++)
                                    {
                                        AccyUtils.buffer_read_u8(rxBuffer, ref buffer_offset, ref buffer_length, ref rxByte);
                                        AccyUtils.writeByte(packet, i + 8, rxByte);
                                    }

                                    // rxCRC is reused here: it now holds the trailing CRC, and
                                    // that is the value the calculated CRC is compared with.
                                    AccyUtils.buffer_read_u16(rxBuffer, ref buffer_offset, ref buffer_length, ref rxCRC);
                                    AccyUtils.writeUInt16(packet, packetLength + 8, rxCRC);

                                    // Covers the header and payload, packetLength + 8 bytes, but
                                    // not the trailing CRC itself.
                                    crcValue = AccyUtils.CalculateCRC(packet, (packetLength + 8), crcValue);

                                    // A frame whose CRC does not match is dropped and nothing is
                                    // recorded.
                                    if (crcValue == rxCRC)
                                    {
                                        switch (cmdType)
                                        {
                                            case 0:
                                                // In a type 0 frame, payload byte 0 (0x8B) marks a
                                                // log chunk, payload byte 1 gives the chunk's byte
                                                // count, and the data starts at packet offset 10.
                                                if(packet[8] == 0x8B)//retrieve log
                                                { 
                                                    Array.Copy(packet, 10, logData, logDataCounter, packet[9]);
                                                    logDataCounter += packet[9];

                                                    // Completion needs an exact match; the timer thread
                                                    // sees the flag on its next tick.
                                                    if(logDataCounter == logData.Length)
                                                    {
                                                        logRetrieved = true;
                                                    }
                                                }
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                    else
                                    {
                                    }
                                }

                                break;
                            default:
                                break;
                        }
                    }
                    else //throw out the bad byte
                    {
                        // One byte is discarded at a time, so parsing can lock back on at the next
                        // start byte.
                        AccyUtils.buffer_read_u8(rxBuffer, ref buffer_offset, ref buffer_length, ref rxByte);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Trim() == "The device is not connected.")
                {
                }
                else
                {
                    Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate() { CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error); }));
                }
            }
        }

        /// <summary>
        /// Lets the user pick the XML output file; the name is stored only when the dialog returns
        /// true, so cancelling keeps the previous LogFileName.
        /// </summary>
        private void browseBtn_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveLogFileDialog = new SaveFileDialog();

            saveLogFileDialog.InitialDirectory = AppConstants.DEFAULT_LOG_DIR;
            saveLogFileDialog.FileName = this.LogFileName;
            saveLogFileDialog.DefaultExt = ".xml";
            saveLogFileDialog.Filter = "XML documents (.xml)|*.xml";


            if (saveLogFileDialog.ShowDialog() == true)
            {
                this.LogFileName = saveLogFileDialog.FileName;
            }
        }

        /// <summary>
        /// updates the status bar with a bit of text and sets the color, if sent in
        /// </summary>
        /// <param name="text">text to update the sbControl</param>
        /// <param name="color">color to set the text, if null is sent in, the color will be unchanged</param>
        private void UpdateStatusBar(string text, SolidColorBrush color)
        {
			// Invoke blocks the calling timer thread until the UI thread has updated sbControl.
			this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate() 
																{
																	if (color != null)
																	{
																		sbControl.Foreground = color;
																	}
																	sbControl.Text = text;
																}));
        }
        #endregion
    }

	/// <summary>
	/// Root of a bindable tree: it holds a lazily created TypeNode collection plus a label, an icon
	/// path and visible/expanded flags, and its setters raise PropertyChanged for bindings.
	/// </summary>
	public class RootNode : System.ComponentModel.INotifyPropertyChanged
	{
        public event PropertyChangedEventHandler PropertyChanged;

		private ObservableCollection<TypeNode> _types;
		private string text;
		private string iconPath;

		public ObservableCollection<TypeNode> Types
		{
			get
			{
				// Created on first read, so the getter never returns null and no setter is needed.
				if(_types == null)
					_types = new ObservableCollection<TypeNode>();

				return _types;
			}
		}

		public string Text
		{
			get
			{
				return text;
			}
			set
			{
				// Text and IconPath raise the event only when the value actually changes, while
				// IsVisible and IsExpanded raise it on every assignment.
				if(this.text != value)
				{
					text = value;
					OnPropertyChanged("Text");
				}
			}
		}

		public string IconPath
		{
			get
			{
				return iconPath;
			}
			set
			{
				if(this.iconPath != value)
				{
					iconPath = value;
					OnPropertyChanged("IconPath");
				}
			}
		}

		/// <summary>
		/// Nodes start visible and expanded.
		/// </summary>
		private bool isVisible = true;
		private bool isExpanded = true;

		public bool IsVisible
		{
			get { return isVisible; }
			set { isVisible = value; OnPropertyChanged("IsVisible"); }
		}

		public bool IsExpanded
		{
			get { return isExpanded; }
			set { isExpanded = value; OnPropertyChanged("IsExpanded"); }
		}

		protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
	}

	/// <summary>
	/// Second tree level, built the same way as RootNode but with a GroupNode collection and a
	/// settable Parent reference.
	/// </summary>
	public class TypeNode : System.ComponentModel.INotifyPropertyChanged
	{
        public event PropertyChangedEventHandler PropertyChanged;

        private ObservableCollection<GroupNode> _groups;
		private string text;
		private string iconPath;

		public ObservableCollection<GroupNode> Groups
		{
			get
			{
				if(_groups == null)
					_groups = new ObservableCollection<GroupNode>();

				return _groups;
			}
		}

		public string Text
		{
			get
			{
				return text;
			}
			set
			{
				if(this.text != value)
				{
					text = value;
					OnPropertyChanged("Text");
				}
			}
		}

		public string IconPath
		{
			get
			{
				return iconPath;
			}
			set
			{
				if(this.iconPath != value)
				{
					iconPath = value;
					OnPropertyChanged("IconPath");
				}
			}
		}

		private bool isVisible = true;
		private bool isExpanded = true;

		public bool IsVisible
		{
			get { return isVisible; }
			set { isVisible = value; OnPropertyChanged("IsVisible"); }
		}

		public bool IsExpanded
		{
			get { return isExpanded; }
			set { isExpanded = value; OnPropertyChanged("IsExpanded"); }
		}

		public RootNode Parent { get; set; }

		protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
	}
}
