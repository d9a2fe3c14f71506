/*
 * A WPF panel that upgrades the firmware of every device listed in GroupListBox, one device after
 * another, using the package the user picks. Assigning ProductNode raises a refresh that fills
 * fwVersionCbo from Main.upakList. Start then runs upgradeProcess off the UI thread; it checks the
 * package files and takes each device through up to three phases (Atmel, DSP, CSR), as the
 * product's Main.configInfo entry enables them. The worker and the serial receive handlers share
 * fields: ReadUSBData and ProcessUSBData parse device replies and set transferComplete or
 * deviceInfo, which the worker polls against fixed timeouts. Two timers advance the progress bars
 * and blink the status bar until overallUpgraded is set, and each result is written to its
 * DeviceNode and to testlog.txt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Threading;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Timers;
using accyUtils;
using apsUtils;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// Interaction logic for Upgrade.xaml
    /// </summary>
    public partial class Upgrade : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Status bar text block supplied by the host. UpdateStatusBar writes to it, and setting
        /// ProductNode runs the refresh, which writes to it at once, so it has to be assigned
        /// before ProductNode.
        /// </summary>
        public TextBlock sbControl;
        /// <summary>
        /// Product whose ProductID is the key into Main.upakList and Main.configInfo everywhere in
        /// this class. The worker reads its UpakList and config flags for the whole run.
        /// </summary>
        private GroupNode productNode;
        private string groupName;
        /// <summary>
        /// Only the refresh reads this list, for the hardware-revision check against its first
        /// entry; the upgrade loop walks GroupListBox.Items instead.
        /// </summary>
        private List<DeviceNode> devicelist;
        /// <summary>
        /// Static, so one value is shared by every Upgrade instance and can be read through
        /// getOverallUpgradeStatus without an instance. Start sets it true; it returns to false
        /// when the run ends, when a pre-check fails, or when a timer sees overallUpgraded.
        /// </summary>
        private static bool overallUpgrading = false;
        /// <summary>
        /// Becomes true when the run finishes, when a pre-check fails, or when no package can be
        /// listed. Both timers stop themselves once they see it. The refresh sets it back to false
        /// when packages are listed, so a new run's timers do not stop at once.
        /// </summary>
        private bool overallUpgraded = false;
        /// <summary>
        /// Set by cancelBtn_Click. The worker checks it only at the top of each device, so the
        /// device in progress is finished first. Nothing in this class sets it back to false.
        /// </summary>
        private bool cancelRemaining = false;
        /// <summary>
        /// Handshake between the serial receive path and the worker. The worker clears it, sends a
        /// request, then polls it in 100 ms or 1 s steps. ProcessUSBData sets it on a valid 0xC1
        /// reply, or on an 0xFD reply whose second data byte is in its accepted set.
        /// </summary>
        private bool transferComplete = false;
        /// <summary>
        /// Expected duration in milliseconds of all enabled phases for the current device.
        /// upgradeTimer_Elapsed divides by it, and it is recomputed for each device just after that
        /// device's timer starts.
        /// </summary>
        private double totalUpgradeTime = 0;
        /// <summary>
        /// Milliseconds of progress the worker has credited to the current device. At each phase
        /// milestone the worker adds that step's budget and copies the sum to device.TimeElapsed.
        /// This moves the bar to where the step is planned to end, however long the step really
        /// took.
        /// </summary>
        private ulong totalTimeElapsed = 0;
        /// <summary>
        /// The open serial connection to the device being upgraded. The worker and ResetConnection
        /// both replace it by ref through AccyUtils.ConnectRS232 and DisconnectRS232. ReadUSBData
        /// is attached to its dataReceivedEvent while replies are awaited.
        /// </summary>
        private rs232.rs232Device upgradeDevice = null;
        /// <summary>
        /// Tick count for the blinking status bar: even values show the warning and odd values
        /// clear it.
        /// </summary>
        private int sbCounter = 0;
        /// <summary>
        /// Payload of the last device reply. ProcessUSBData writes it and the worker polls it. A
        /// 0x86 reply stores its info bytes, a 0xC1 reply stores one byte, and message types 0x01
        /// to 0x13 except 0x0A clear it. The worker nulls it before each request, so a non-null
        /// value means a fresh reply.
        /// </summary>
        private byte[] deviceInfo = null;
        /// <summary>
        /// The bytes of a frame that had not all arrived when the last DataReceived event was
        /// parsed. ReadUSBData puts them ahead of the next event's bytes.
        /// </summary>
        private byte[] rxPending = new byte[0];

        /// <summary>
        /// startBtn_Click calls upgradeProcess through this delegate's BeginInvoke. The long
        /// upgrade loop then runs off the UI thread and the click handler returns at once.
        /// </summary>
        private delegate void OneArgDelegate(string str);

        /// <summary>
        /// Default constructor.
        /// </summary>
        public Upgrade()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns the flag whether process of upgrading all devices are complete or not.
        /// </summary>
        /// <returns>true/false</returns>
        public static bool getOverallUpgradeStatus()
        {
            // Reads the static flag, so it reports whether any Upgrade instance has a run in
            // progress.
            return overallUpgrading;
        }

        /// <summary>
        /// Gets and sets the product node that includes product name and device list based on the corresponding device node selected by the user.
        /// </summary>
        public GroupNode ProductNode
        {
            get
            {
                return this.productNode;
            }
            set
            {
                productNode = value;
                // OnPropertyChanged clicks refreshBtn for this name, so assigning a product
                // reloads the package list at once. DeviceList should already be set, because the
                // refresh reads DeviceList[0] for the hardware-revision filter.
                this.OnPropertyChanged("ProductNode");
            }
        }

        /// <summary>
        /// Gets and sets the group name.
        /// </summary>
        public string GroupName
        {
            get
            {
                return this.groupName;
            }
            set
            {
                this.groupName = value;
                OnPropertyChanged("GroupName");
            }
        }

        /// <summary>
        /// Gets and sets the devices list.
        /// </summary>
        public List<DeviceNode> DeviceList
        {
            get
            {
                return this.devicelist;
            }
            set
            {
                this.devicelist = value;
                // Unlike ProductNode, changing the device list raises only the notification and
                // does not refresh the packages.
                OnPropertyChanged("DeviceList");
            }
        }

        /// <summary>
        /// Sets or removes the property having been changed event handler.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Invokes the event handler.
        /// </summary>
        /// <param name="propertyName">The name of the property that has been changed.</param>
        protected void OnPropertyChanged(string propertyName)
        {
            // Raises PropertyChanged for the given name. For ProductNode it also raises a routed
            // Click on refreshBtn, which runs refreshBtn_Click synchronously on the calling thread
            // before the setter returns.
            try
            {
                // The event is copied to a local so that the delegate cannot become null between
                // the check and the call.
                System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
                }
                if (propertyName == "ProductNode")
                {
                    refreshBtn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                }
            }
            catch (Exception ex)
            {
                // An exception thrown by a listener or by the raised click is shown with its stack
                // trace, and the property setter still completes.
                MessageBox.Show(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" +
                Environment.NewLine + ex.StackTrace);
                return;
            }
        }

        /// <summary>
        /// Reads the data coming in the serial port.
        /// </summary>
        /// <param name="sender">The object triggering the function.</param>
        /// <param name="ea">Holds info about the event.</param>
        private void ReadUSBData(object sender, EventArgs ea)
        {
            // Reads the bytes buffered at the moment of the event, after the bytes of an unfinished
            // frame that an earlier event left in rxPending, and parses them as one chunk.
            try
            {
                int count = 0;
                byte[] rxData = null;

                // BytesToRead is read only once. Bytes that arrive after that stay in the port and
                // are read by the next DataReceived event.
                if ((count = ((System.IO.Ports.SerialPort)sender).BytesToRead) > 0)
                {
                    rxData = new byte[rxPending.Length + count];
                    // Pending bytes go first, so a frame split across two events is rebuilt in
                    // order. For example, 6 pending bytes plus 8 new ones give a 14-byte buffer
                    // with the new bytes starting at index 6.
                    Array.Copy(rxPending, rxData, rxPending.Length);
                    ((System.IO.Ports.SerialPort)sender).Read(rxData, rxPending.Length, count);
                    // Cleared before parsing, because ProcessUSBData refills it only when the end
                    // of this buffer holds an incomplete frame. If it were left as is, the same
                    // bytes would be put in front of the next event's data again.
                    rxPending = new byte[0];

                    if (rxData != null)
                    {
                        ProcessUSBData(rxData);
                    }
                }
            }
            catch (Exception ex)
            {
                // The handler can be raised off the UI thread, so the error dialog is marshalled
                // through the Dispatcher.
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
            }
        }

        /// <summary>
        /// Processes the acceptable acmp response.
        /// </summary>
        /// <param name="rxBuffer">The buffer containing the response packet data.</param>
        private void ProcessUSBData(byte[] rxBuffer)
        {
            // Scans the buffer for frames that start with 0xF8 or 0xFB. An F8 00 frame has an
            // 8-byte header (opcode, message type, subtype, source ID, data length), then the
            // data, then a 2-byte CRC. Such a frame is checked and then dispatched on its message
            // type. Other bytes are dropped one at a time, and a frame cut off at the end of the
            // buffer is saved in rxPending for the next event.
            byte rxMsgType = 0, rxMsgSubType = 0, rxByte = 0;
            ushort rxSrcId = 0, rxDataLen = 0, Chksum = 0xFFFF, rxChksum = 0;
            int pos = 0, bufferLen;
            UInt16 Opco = 0;

            try
            {
                rxMsgType = 0;
                rxMsgSubType = 0;
                rxByte = 0;
                rxSrcId = 0;
                rxDataLen = 0;
                Chksum = 0xFFFF;
                rxChksum = 0;

                pos = 0;
                bufferLen = rxBuffer.Length;
                // bufferLen counts the bytes not yet consumed. The read helpers take pos and
                // bufferLen by ref, and the loop relies on them moving forward. It ends when every
                // byte is used or when a partial frame breaks out.
                while (bufferLen > 0)
                {
                    // A return of 0 from the peek counts as success. Only 0xF8 or 0xFB can begin a
                    // frame; any other byte goes to the else branch and is discarded.
                    if ((AccyUtils.buffer_peek_u8(rxBuffer, ref pos, ref bufferLen, ref rxByte) == 0) && ((rxByte == 0xF8) || (rxByte == 0xFB)))
                    {
                        // A frame whose bytes have not all arrived yet is kept for the next event:
                        // the 8-byte header (data length at 6-7), the data and the 2-byte checksum.
                        if ((bufferLen < 8) || ((rxBuffer[pos + 1] == 0x00) && (bufferLen < 10 + ((rxBuffer[pos + 6] << 8) | rxBuffer[pos + 7]))))
                        {
                            // Trace: the buffer F8 00 00 00 00 01 00 04 AA BB has bufferLen 10 and
                            // data length 0x0004, and 10 < 10 + 4, so all 10 bytes are kept. The
                            // next event appends its bytes and the frame is then parsed whole. A
                            // 0xFB start, or 0xF8 not followed by 0x00, needs only 8 bytes to pass
                            // this test.
                            rxPending = new byte[bufferLen];
                            Array.Copy(rxBuffer, pos, rxPending, 0, bufferLen);
                            break;
                        }

                        //APACHE handshake
                        AccyUtils.buffer_read_u16(rxBuffer, ref pos, ref bufferLen, ref Opco);
                        
                        //Peek at OPCO
                        if (Opco == 0xF800)
                        {
                            // Reached only for opcode 0xF800. Any other opcode has just its two
                            // bytes consumed, and scanning resumes after them.
                            AccyUtils.buffer_read_u8(rxBuffer, ref pos, ref bufferLen, ref rxMsgType);
                            AccyUtils.buffer_read_u8(rxBuffer, ref pos, ref bufferLen, ref rxMsgSubType);
                            
                            //These bytes are defined as port in ACMP, but APACHE defines them as the source ID
                            AccyUtils.buffer_read_u16(rxBuffer, ref pos, ref bufferLen, ref rxSrcId);

                            //Navigate to the DataLen position for APACHE
                            AccyUtils.buffer_read_u16(rxBuffer, ref pos, ref bufferLen, ref rxDataLen);

                            // Sized for the 8 header bytes, the data and the 2 checksum bytes, so
                            // the data starts at index 8; bChksum[8], the first data byte, is the
                            // reply code used below. For a data length of 4 the array holds 14
                            // bytes.
                            byte[] bChksum = new byte[10 + rxDataLen];

                            //swap byte order - this is done because the AccyUtils checksum command operates in little-endian
                            //where the serial data is read in big-endian
                            AccyUtils.writeUInt16(bChksum, 0, Opco);
                            AccyUtils.writeByte(bChksum, 2, rxMsgType);
                            AccyUtils.writeByte(bChksum, 3, rxMsgSubType);
                            AccyUtils.writeUInt16(bChksum, 4, rxSrcId);
                            AccyUtils.writeUInt16(bChksum, 6, rxDataLen);

                            //now pass the data to the checksum function
                            for (int i = 0; i < rxDataLen; i++)
                            {
                                // Each data byte is copied to index i + 8, just after the header.
                                AccyUtils.buffer_read_u8(rxBuffer, ref pos, ref bufferLen, ref rxByte);
                                AccyUtils.writeByte(bChksum, i+8, rxByte);
                            }

                            //Now read the last 2 bytes to get the checksum sent by the package
                            Chksum = 0xFFFF;
                            AccyUtils.buffer_read_u16(rxBuffer, ref pos, ref bufferLen, ref rxChksum);

                            // The received CRC is stored after the data but left out of the
                            // calculation, which covers only the first dataLen + 8 bytes.
                            AccyUtils.writeUInt16(bChksum, rxDataLen + 8, rxChksum);

                            //calculate the checksum over the header and data bytes of the packet
                            //and compare to the checksum written in the message
                            Chksum = AccyUtils.CalculateCRC(bChksum, rxDataLen + 8, Chksum);
                                                       
                            //Validate checksum
                            if (Chksum == rxChksum)
                            {
                                //do something with the valid packet
                                switch (rxMsgType)
                                {
                                    // Message type 0x00 carries its reply code in the first data
                                    // byte. A frame whose CRC does not match has no effect at all;
                                    // its bytes are already consumed and scanning goes on.
                                    case 0x00: //ACMP response message type
                                        {
                                            switch (bChksum[8])
                                            {
                                                // 0x81 replies are accepted and ignored.
                                                case 0x81:
                                                    {
                                                        break;
                                                    }
                                                case 0x86:
                                                    {
                                                        // The info length is data byte 6 (bChksum[14]), and
                                                        // the info bytes start at data byte 7. The worker
                                                        // turns this array into hex and looks it up in the
                                                        // package's Atmel checksums.
                                                        deviceInfo = new byte[bChksum[14]];
                                                        Array.Copy(bChksum, 15, deviceInfo, 0, (int)bChksum[14]);
                                                        break;
                                                    }
                                                case 0xC1:
                                                    {
                                                        //update message transfer wait flag
                                                        transferComplete = true;

                                                        // Copies header byte 2, the message type, which is
                                                        // 0x00 in this branch, so deviceInfo becomes a
                                                        // one-byte array. The CSR-mode wait in
                                                        // upgradeProcess checks only whether deviceInfo is
                                                        // non-null.
                                                        deviceInfo = new byte[1];
                                                        Array.Copy(bChksum, 2, deviceInfo, 0, 1);

                                                        break;
                                                    }
                                                case 0xFD:
                                                    {
                                                        // bChksum[9] is the second data byte. The six listed
                                                        // values release the waiting worker. Any other
                                                        // value, such as 0x01, leaves transferComplete
                                                        // false, so the worker's wait runs to its timeout.
                                                        if (bChksum[9] == 0x00 || bChksum[9] == 0x02 || bChksum[9] == 0x03 || bChksum[9] == 0x04 || bChksum[9] == 0x05 || bChksum[9] == 0x06)
                                                        {
                                                            //update message transfer wait flag
                                                            transferComplete = true;
                                                        }
                                                        break;
                                                    }
                                            }
                                            break;
                                        } //end ACMP response handler
                                    case 0x01:
                                    case 0x02:
                                    case 0x03:
                                    case 0x04:
                                    case 0x05:
                                    case 0x06:
                                    case 0x07:
                                    case 0x08:
                                    case 0x09:
                                    case 0x0B:
                                    case 0x0C:
                                    case 0x0D:
                                    case 0x0E:
                                    case 0x0F:
                                    case 0x10:
                                    case 0x11:
                                    case 0x12:
                                    case 0x13:
                                        // Message types 0x01 to 0x13, except 0x0A, clear
                                        // deviceInfo. Type 0x0A and types above 0x13 change
                                        // nothing.
                                        deviceInfo = null;
                                        break;
                                }
                            }
                        }
                    }
                    else
                    {
                        //clear the errored byte from the buffer
                        AccyUtils.buffer_read_u8(rxBuffer, ref pos, ref bufferLen, ref rxByte);
                        // Dropping one byte and rescanning lets the parser find the next frame
                        // start after noise or a truncated frame.
                        continue;
                    }

                }
            }
            catch (Exception ex)
            {
                // A disconnected-device error is dropped silently. It is matched by its message
                // text, so an exception worded differently still shows the dialog.
                if (ex.Message.Trim() != "The device is not connected.")
                {
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                    {
                        CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }));
                }
            }
        }

        /// <summary>
        /// Event handler for when the refresh button is clicked by the user.
        /// </summary>
        /// <param name="sender">The object triggering the event.</param>
        /// <param name="e">Holds info about the routed event.</param>
        private void refreshBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Runs whenever ProductNode is assigned as well as on a user click. It rebuilds
                // the package list from Main, filters it into fwVersionCbo, and puts startBtn into
                // either Start or Close mode. startBtn_Click later acts on that label.
                if (productNode.UpakList != null)
                {
                    productNode.UpakList.Clear();
                }

                UpdateStatusBar("SEARCHING FOR UPGRADE PACKAGES", Brushes.Green);
                Main.SearchUpgradePackages();
                UpdateStatusBar("", null);

                // Rebinds UpakList to what the search placed in Main.upakList for this ProductID.
                // The worker later looks up the chosen name in this list.
                productNode.UpakList = Main.upakList[productNode.ProductID];

                fwVersionCbo.Items.Clear();

                if (productNode.UpakList != null && productNode.UpakList.Count > 0)
                {
                    foreach (PackageInfo pi in productNode.UpakList)
                    {
                        // When the product's config has hwRev set, a package is listed only if
                        // Main.getHardwareRevision gives the same value for its version as for the
                        // first device's version. With DeviceList null nothing is listed, and the
                        // branch below reports that no packages were found.
                        if (Main.configInfo[productNode.ProductID].hwRev)
                        {
                            if (this.DeviceList != null && Main.getHardwareRevision(DeviceList[0].Version) == Main.getHardwareRevision(pi.version))
                            {
                                fwVersionCbo.Items.Add(pi.upakName);
                            }
                        }
                        else
                        {
                            fwVersionCbo.Items.Add(pi.upakName);
                        }
                    }
                    // The first listed package is preselected, and overallUpgraded is cleared so
                    // that a new run's timers do not stop on their first tick.
                    if (fwVersionCbo.Items.Count > 0)
                    {
                        fwVersionCbo.SelectedIndex = 0;
                        fwVersionCbo.IsEnabled = true;
                        startBtn.Content = "Start";
                        startBtn.ToolTip = "Start upgrading device firmware";
                        overallUpgraded = false;
                    }
                    else
                    {
                        // Packages exist but none passed the hardware filter. The placeholder is
                        // shown, the control switches to Close mode, overallUpgraded is set and
                        // Main.EnableClose is called.
                        fwVersionCbo.Items.Add("No upgrade packages found");
                        fwVersionCbo.SelectedIndex = 0;
                        fwVersionCbo.IsEnabled = false;
                        startBtn.Content = "Close";
                        startBtn.ToolTip = "Close the current window";
                        cancelBtn.IsEnabled = false;
                        overallUpgraded = true;
                        Main.EnableClose();
                    }
                }
                else
                {
                    if (!fwVersionCbo.Items.Contains("No upgrade packages found"))
                    {
                        fwVersionCbo.Items.Add("No upgrade packages found");
                        fwVersionCbo.SelectedIndex = 0;
                    }
                    // With no package list at all, the same Close mode is set as when every
                    // package is filtered out.
                    fwVersionCbo.IsEnabled = false;
                    startBtn.Content = "Close";
                    startBtn.ToolTip = "Close the current window";
                    cancelBtn.IsEnabled = false;
                    overallUpgraded = true;
                    Main.EnableClose();
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
            }
        }

        /// <summary>
        /// Event handler for when the start upgrade button is clicked by the user.
        /// </summary>
        /// <param name="sender">The object triggering the event.</param>
        /// <param name="e">Holds info about the routed event.</param>
        private void startBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's label works as the mode switch. The refresh and the worker set it
                // to Start or Close, and this handler compares the text exactly.
                if (((Button)sender).Content.ToString() == "Start")
                {
                    startBtn.IsEnabled = false;
                    fwVersionCbo.IsEnabled = false;
                    refreshBtn.IsEnabled = false;
                    // Cancel is offered only when more than one device is listed, because it takes
                    // effect only between devices.
                    if (GroupListBox.Items.Count > 1)
                    {
                        cancelBtn.IsEnabled = true;
                    }
                    overallUpgrading = true;
                    OneArgDelegate process = new OneArgDelegate(upgradeProcess);
                    // The combo's current text is passed as the firmware name, and upgradeProcess
                    // matches it against upakName.
                    process.BeginInvoke(fwVersionCbo.SelectedItem.ToString(), null, null);
                }
                else
                {
                    // In Close mode the button closes everything through Main.CloseAll.
                    Main.CloseAll();
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
            }
        }

        /// <summary>
        /// Event handler for when the cancel remaining upgrade button is clicked by the user.
        /// </summary>
        /// <param name="sender">The object triggering the event.</param>
        /// <param name="e">Holds info about the routed event.</param>
        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MessageBoxResult msgResult = MessageBoxResult.None;
                // Answering Yes lets the device in progress finish; the loop in upgradeProcess
                // then stops before the next device.
                msgResult = CustomMessageBox.Show(Main.MainHandler.WPFHandler, "A device is currently being upgraded.\nAre you sure you want to finish upgrading the current device \nand then cancel upgrading of the remaining devices?", "APS", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (msgResult == MessageBoxResult.Yes)
                {
                    cancelRemaining = true;
                    // Cancel is one-way: once confirmed, the button is disabled and the flag stays
                    // set.
                    cancelBtn.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
            }
        }

        /// <summary>
        /// Event handler for when the upgrade timer elapses.
        /// </summary>
        /// <param name="sender">The object triggering the event.</param>
        /// <param name="e">Holds info about the elapsed time event.</param>
        private void upgradeTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Fires every 500 ms on a timer thread. Every listed device's TimeElapsed grows by
                // the interval, but only the device marked as upgrading gets a new progress value
                // and the busy icon.
                foreach (DeviceNode device in GroupListBox.Items)
                {
                    device.TimeElapsed += (ulong)((System.Timers.Timer)sender).Interval;
                    if (device.IsDeviceUpgrading)
                    {
                        // Progress is elapsed time over budget, in percent. Example: an Atmel-only
                        // product with atmelUpgradeTime 30000 has a budget of 20000 + 30000 +
                        // 40000 = 90000 ms, so 45000 ms gives 50. The worker also overwrites
                        // TimeElapsed at milestones, so the bar moves in jumps.
                        device.ProgressValue = (double)device.TimeElapsed / totalUpgradeTime * 100.0;
                        device.ImagePath = "Images\\Hourglass.png";
                        device.StatusMessage = "The device is currently upgrading.  Please DO NOT interrupt or the device will become inoperable.";
                    }
                }

                // Set only when a run ends. The timer then stops itself, clears the static busy
                // flag and asks Main to refresh its tree.
                if (overallUpgraded)
                {
                    ((System.Timers.Timer)sender).Stop();
                    overallUpgrading = false;
                    Main.UpdateTreeView();
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
            }
        }

        /// <summary>
        /// Event handler for when the status bar timer elapses.
        /// </summary>
        /// <param name="sender">The object triggering the event.</param>
        /// <param name="e">Holds info about the elapsed time event.</param>
        private void statusBarTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Started with each device, but the worker never stops it, so it keeps blinking
                // across all devices until overallUpgraded ends the run.
                if (overallUpgraded)
                {
                    ((System.Timers.Timer)sender).Stop();
                    overallUpgrading = false;
                    UpdateStatusBar("", null);
                }
                else
                {
                    // Flips once a second: the warning shows on even ticks and is blanked on odd
                    // ticks.
                    if (sbCounter % 2 == 0)
                    {
                        UpdateStatusBar("UPGRADING DEVICE...DO NOT CONNECT OR DISCONNECT ANY USB CABLES!!!", Brushes.Green);
                    }
                    else
                    {
                        UpdateStatusBar("", null);
                    }

                    // The modulo resets the counter before it can overflow. At int.MaxValue - 1
                    // the increment gives int.MaxValue and the remainder is 0, so parity flips on
                    // every tick except across that reset.
                    sbCounter = ++sbCounter % int.MaxValue;
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
            }
        }

        /// <summary>
        /// Event handler for when the CSR driver timer elapses.
        /// </summary>
        /// <param name="sender">The object triggering the event.</param>
        private static void csrDriverTimer_Elapsed(object sender)
        {
            try
            {
                // Polls every 250 ms while a CSR attempt runs, looking for the wizard window by
                // its exact title. The method is static and gets its timer through sender, so it
                // uses no instance state.
                IntPtr windowsHandle = AccyUtils.FindWindow(null, "BlueCore Device Firmware Upgrade Wizard");
                if (windowsHandle != IntPtr.Zero)
                {
                    List<IntPtr> childrenList = AccyUtils.GetAllChildrenWindowHandles(windowsHandle, 100);
                    string text = string.Empty;
                    for (int i = 0; i < childrenList.Count; i++)
                    {
                        text = AccyUtils.GetControlText(childrenList[i]);
                        // Reads each child control's text until one holds the no-modules message.
                        // This timer then stops and every process named DFUWizard is killed; the
                        // CSR retry loop restarts the timer on its next attempt.
                        if (text.Contains("No USB BlueCore modules could be found connected to your computer"))
                        {
                            ((System.Timers.Timer)sender).Stop();
                            Process[] processes = Process.GetProcessesByName("DFUWizard");
                            foreach (Process process in processes)
                            {
                                process.Kill();
                            }
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Event handler for when the CSR manual reset timer elapses.
        /// </summary>
        /// <param name="sender">The object triggering the event.</param>
        /// <param name="device">Holds info about the current device.</param>
        private static void csrManualResetTimer_Elapsed(object sender, DeviceNode device)
        {
            try
            {
                // Looks two levels down: the first child of the wizard window, then that child's
                // last child, whose text is checked for the return-to-run-time message. The worker
                // starts this timer only for products with csrManualReset.
                IntPtr windowsHandle = AccyUtils.FindWindow(null, "BlueCore Device Firmware Upgrade Wizard");
                if (windowsHandle != IntPtr.Zero)
                {
                    List<IntPtr> childrenList = AccyUtils.GetAllChildrenWindowHandles(windowsHandle, 100);
                    string text = string.Empty;
                    if (childrenList != null)
                    {
                        if (childrenList.Count > 0)
                        {
                            List<IntPtr> insideChildrenList = AccyUtils.GetAllChildrenWindowHandles(childrenList[0], 100);
                            if (insideChildrenList != null)
                            {
                                if (insideChildrenList.Count > 0)
                                {
                                    text = AccyUtils.GetControlText(insideChildrenList[insideChildrenList.Count - 1]);
                                    if (text.Contains("Attempting to return to run-time mode."))
                                    {
                                        ((System.Timers.Timer)sender).Stop();
                                        // Setting IsDeviceUpgraded here lets the check after the
                                        // CSR retry loop pass even if the device never shows up in
                                        // CDC mode. The wizard processes are then ended.
                                        device.IsDeviceUpgraded = true;
                                        Process[] processes = Process.GetProcessesByName("DFUWizard");
                                        foreach (Process process in processes)
                                        {
                                            process.Kill();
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
                CustomMessageBox.Show("Error 1015: " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Launches the upgrade process on a different thread.
        /// </summary>
        /// <param name="fwVersion">The firmware version that the user selected.</param>
        public void upgradeProcess(string fwVersion)
        {
            // Runs on a worker thread. Before touching any device it checks, in order, that a
            // device is listed, that Atmel Flip's batchisp.exe is present, and that each package
            // file the product's config needs exists with the expected MD5 (hex files must also be
            // valid for external-tool Atmel products). Any failure shows a dialog, marks the first
            // device, switches the UI to Close mode and returns.
            DeviceNode selectedDevice = null;
            if (GroupListBox.Items.Count > 0)
            {
                // The first listed device receives only the error details from the pre-checks
                // below; the upgrade loop itself walks all devices.
                selectedDevice = GroupListBox.Items[0] as DeviceNode;
            }
            else
            {
                // Every UI change in this method goes through Dispatcher.Invoke, because the
                // method runs off the UI thread.
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    CustomMessageBox.Show(Main.MainHandler.WPFHandler, "The selected device is not valid or no longer connected.\nPlease disconnect and reconnect the USB cable, \nselect the device to upgrade, and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Hand);
                    startBtn.Content = "Close";
                    startBtn.ToolTip = "Close the current window";
                    startBtn.IsEnabled = true;
                    cancelBtn.IsEnabled = false;
                    overallUpgraded = true;
                    overallUpgrading = false;
                    Main.EnableClose();
                }));
                return;
            }

            RegistryKey key = null;
            // Takes the first FLIP_PATHS entry that opens under HKLM; key stays null only when
            // none of them opens.
            foreach (string path in AppConstants.FLIP_PATHS)
            {
                key = Registry.LocalMachine.OpenSubKey(path);
                if (key != null)
                {
                    break;
                }
            }
            
            if (key == null)
            {
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Atmel Flip is not installed. \nPlease rerun the installation to install Atmel Flip and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Hand);
                    selectedDevice.ErrorNumber = 1000;
                    selectedDevice.ImagePath = "Images\\Error.png";
                    selectedDevice.StatusMessage = "Error #" + selectedDevice.ErrorNumber.ToString() + Environment.NewLine + "Atmel Flip is not installed. \nPlease rerun the installation to install Atmel Flip and try again.";
                    startBtn.Content = "Close";
                    startBtn.ToolTip = "Close the current window";
                    startBtn.IsEnabled = true;
                    cancelBtn.IsEnabled = false;
                    overallUpgraded = true;
                    overallUpgrading = false;
                    Main.EnableClose();
                }));
            }
            else 
            {
                // Checked for every product, whether or not it uses the external Atmel tool, so a
                // missing Flip install blocks all upgrades.
                string batchispPath = (string)key.GetValue("Path") + "\\bin\\batchisp.exe";
                key.Close();
                if (!File.Exists(batchispPath))
                {
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                    {
                        CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Atmel Flip is not installed. \nPlease rerun the installation to install Atmel Flip and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Hand);
                        selectedDevice.ErrorNumber = 1000;
                        selectedDevice.ImagePath = "Images\\Error.png";
                        selectedDevice.StatusMessage = "Error #" + selectedDevice.ErrorNumber.ToString() + Environment.NewLine + "Atmel Flip is not installed. \nPlease rerun the installation to install Atmel Flip and try again.";
                        startBtn.Content = "Close";
                        startBtn.ToolTip = "Close the current window";
                        startBtn.IsEnabled = true;
                        cancelBtn.IsEnabled = false;
                        overallUpgraded = true;
                        overallUpgrading = false;
                        Main.EnableClose();
                    }));
                    return;
                }

                // Changes the process-wide current directory, so relative paths anywhere in the
                // application resolve against the install directory from here on.
                Environment.CurrentDirectory = AppConstants.DEFAULT_INSTALL_DIR;
                PackageInfo selectedPackage = null;
                // Matches the chosen combo text against upakName; the first match wins.
                foreach (PackageInfo upPak in productNode.UpakList)
                {
                    if (fwVersion == upPak.upakName)
                    {
                        selectedPackage = upPak;
                        break;
                    }
                }

                if (Main.configInfo[productNode.ProductID].atmel && (selectedPackage.atmelInfo.Length > 0))
                {
                    int count = 0;
                    for (; count < selectedPackage.atmelInfo.Length; count++)
                    {
                        string upgradeFile = AppConstants.DEFAULT_UPGRADE_DIR + "\\" + fwVersion + "\\" + selectedPackage.atmelInfo[count].atmelFWName;

                        // A file fails if it is missing or if its MD5 from
                        // Main.RetrieveMD5HashFromFile differs from atmelFileChecksum. The first
                        // failing file stops everything with error 1002.
                        if (!File.Exists(upgradeFile) || Main.RetrieveMD5HashFromFile(upgradeFile) != selectedPackage.atmelInfo[count].atmelFileChecksum)
                        {
                            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                            {
                                CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Selected upgrade package contains invalid files!!!\nPlease reinstall the upgrade package, restart the application, and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Hand);
                                selectedDevice.ErrorNumber = 1002;
                                selectedDevice.StatusMessage = "Error #" + selectedDevice.ErrorNumber.ToString() + Environment.NewLine + "Selected upgrade package was not found!!!\nPlease reinstall the upgrade package, restart the application, and try again.";
                                startBtn.Content = "Close";
                                startBtn.ToolTip = "Close the current window";
                                startBtn.IsEnabled = true;
                                cancelBtn.IsEnabled = false;
                                overallUpgraded = true;
                                overallUpgrading = false;
                                Main.EnableClose();
                            }));
                            return;
                        }
                    }
                }

                if (Main.configInfo[productNode.ProductID].atmel && Main.configInfo[productNode.ProductID].atmelExtTool)
                {
                    int count = 0;
                    //Atmel must have an output file and MS firmware must exist
                    for (; count < selectedPackage.atmelInfo.Length; count++)
                    {
                        string upgradeFile = AppConstants.DEFAULT_UPGRADE_DIR + "\\" + fwVersion + "\\" + selectedPackage.atmelInfo[count].atmelFWName;
                        // Only products that flash through the external tool need each Atmel file
                        // to pass AccyUtils.HexFileIsValid.
                        if (!AccyUtils.HexFileIsValid(upgradeFile))
                        {
                            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                            {
                                CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Firmware file is either corrupted or in the wrong format!!!\nPlease reinstall the upgrade package, restart the application, and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Hand);
                                selectedDevice.ErrorNumber = 1004;
                                selectedDevice.StatusMessage = "Error #" + selectedDevice.ErrorNumber.ToString() + Environment.NewLine + "Firmware file is either corrupted or in the wrong format!!!\nPlease reinstall the upgrade package, restart the application, and try again.";
                                startBtn.Content = "Close";
                                startBtn.ToolTip = "Close the current window";
                                startBtn.IsEnabled = true;
                                cancelBtn.IsEnabled = false;
                                overallUpgraded = true;
                                overallUpgrading = false;
                                Main.EnableClose();
                            }));
                            return;
                        }
                    }
                }

                if (Main.configInfo[productNode.ProductID].csr && (selectedPackage.csrFWName != null))
                {
                    string upgradeFile = AppConstants.DEFAULT_UPGRADE_DIR + "\\" + fwVersion + "\\" + selectedPackage.csrFWName;
                    // The CSR and DSP files are checked the same way as the Atmel ones. Each is
                    // checked only when the config enables that phase and the package names a
                    // file.
                    if ((!File.Exists(upgradeFile)) || (Main.RetrieveMD5HashFromFile(upgradeFile) != selectedPackage.csrChecksum))
                    {
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Selected upgrade package contains invalid files!!!\nPlease reinstall the upgrade package, restart the application, and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Hand);
                            selectedDevice.ErrorNumber = 1002;
                            selectedDevice.StatusMessage = "Error #" + selectedDevice.ErrorNumber.ToString() + Environment.NewLine + "Selected upgrade package was not found!!!\nPlease reinstall the upgrade package, restart the application, and try again.";
                            startBtn.Content = "Close";
                            startBtn.ToolTip = "Close the current window";
                            startBtn.IsEnabled = true;
                            cancelBtn.IsEnabled = false;
                            overallUpgraded = true;
                            overallUpgrading = false;
                            Main.EnableClose();
                        }));
                        return;
                    }
                }

                if (Main.configInfo[productNode.ProductID].dsp && (selectedPackage.dspFWName != null))
                {
                    string upgradeFile = AppConstants.DEFAULT_UPGRADE_DIR + "\\" + fwVersion + "\\" + selectedPackage.dspFWName;
                    if ((!File.Exists(upgradeFile)) || (Main.RetrieveMD5HashFromFile(upgradeFile) != selectedPackage.dspChecksum))
                    {
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                        {
                            CustomMessageBox.Show(Main.MainHandler.WPFHandler, "Selected upgrade package contains invalid files!!!\nPlease reinstall the upgrade package, restart the application, and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Hand);
                            selectedDevice.ErrorNumber = 1002;
                            selectedDevice.StatusMessage = "Error #" + selectedDevice.ErrorNumber.ToString() + Environment.NewLine + "Selected upgrade package was not found!!!\nPlease reinstall the upgrade package, restart the application, and try again.";
                            startBtn.Content = "Close";
                            startBtn.ToolTip = "Close the current window";
                            startBtn.IsEnabled = true;
                            cancelBtn.IsEnabled = false;
                            overallUpgraded = true;
                            overallUpgrading = false;
                            Main.EnableClose();
                        }));
                        return;
                    }
                }

                // Progress timer: every 500 ms upgradeTimer_Elapsed moves the bars forward. Each
                // device starts it on entry and stops it on success or failure.
                System.Timers.Timer upgradeTimer = new System.Timers.Timer();
                upgradeTimer.Interval = 500;
                upgradeTimer.Elapsed += new System.Timers.ElapsedEventHandler(upgradeTimer_Elapsed);

                // Status bar blink timer, one tick per second.
                System.Timers.Timer statusBarTimer = new System.Timers.Timer();
                statusBarTimer.Interval = 1000;
                statusBarTimer.Elapsed += new System.Timers.ElapsedEventHandler(statusBarTimer_Elapsed);

                // The two CSR watch timers get their handlers only during the CSR phase; 250 ms is
                // how often they look for the wizard window.
                System.Timers.Timer csrDriverTimer = new System.Timers.Timer();
                csrDriverTimer.Interval = 250;

                System.Timers.Timer csrManualResetTimer = new System.Timers.Timer();
                csrManualResetTimer.Interval = 250;

                upgradeDevice = null;
                string upgradeFileName = string.Empty;
                int timeKeeper = 0;
                int attempts = 0;
                FileStream fis = null;
                // The log is recreated on each run, so entries from earlier runs are overwritten.
                // Every entry is flushed as soon as it is written.
                FileInfo logFileInfo = new FileInfo(AppConstants.DEFAULT_INSTALL_DIR + "\\testlog.txt");
                StreamWriter w = logFileInfo.CreateText();
                // This loop makes a single pass (j is only 0), so each device is processed once;
                // only the logged iteration number depends on it.
                for (int j = 0; j < 1; j++)
                {
                    w.WriteLine("Iteration: " + j.ToString() + Environment.NewLine);
                    w.Flush();
                    foreach (DeviceNode device in GroupListBox.Items)
                    {
                        try
                        {
                            // Both flags are reset so the progress timer and the final checks
                            // start clean for this device.
                            device.IsDeviceUpgrading = false;
                            device.IsDeviceUpgraded = false;

                            // Checked before each device, so cancelling stops the remaining
                            // devices but never the one already running.
                            if (cancelRemaining)
                            {
                                break;
                            }

                            Dictionary<string, string> devicesDict = new Dictionary<string, string>();

                            // Snapshot of the supported USB devices before flashing. After an
                            // external-tool Atmel upgrade it is compared with a fresh list, to
                            // find the device if it comes back on a new port.
                            AccyUtils.GetUSBDevicesList(Main.supDevicesDict, ref devicesDict);

                            System.Threading.Thread.Sleep(1000);

                            // The device must start out in Atmel CDC mode on its recorded port;
                            // otherwise it gets error 1008 and is skipped.
                            if (AccyUtils.IsDeviceInAtmelCDCMode(Main.supDevicesDict, device.PortName))
                            {
                                upgradeDevice = null;
                                bool portConnected = false;
                                bool upgraded = false;
                                totalTimeElapsed = 0;
                                device.TimeElapsed = 0;
                                upgradeTimer.Start();
                                statusBarTimer.Start();
                                device.IsDeviceUpgrading = true;

                                // The budget adds fixed waits around each enabled phase's
                                // configured flash time: 20 s to enter DFU or CSR mode (5 s for
                                // the DSP), then 40 s to come back in CDC mode. Example:
                                // atmelUpgradeTime 30000 and csrUpgradeTime 60000 give 90000 +
                                // 120000 = 210000 ms.
                                totalUpgradeTime = 0;
                                if (Main.configInfo[productNode.ProductID].atmel)
                                {
                                    totalUpgradeTime += (20000L + Main.configInfo[productNode.ProductID].atmelUpgradeTime + 40000L);
                                }
                                if (Main.configInfo[productNode.ProductID].csr)
                                {
                                    totalUpgradeTime += (20000L + Main.configInfo[productNode.ProductID].csrUpgradeTime + 40000L);
                                }
                                if (Main.configInfo[productNode.ProductID].dsp)
                                {
                                    totalUpgradeTime += (5000L + Main.configInfo[productNode.ProductID].dspUpgradeTime + 40000L);
                                }

                                if (Main.configInfo[productNode.ProductID].atmel)
                                {
                                    upgradeDevice = null;
                                    // 115200 baud, 8 data bits, no parity, one stop bit. Every
                                    // connection in this method and in ResetConnection uses the
                                    // same settings.
                                    portConnected = AccyUtils.ConnectRS232(ref upgradeDevice, device.PortName, 115200, 8, System.IO.Ports.Parity.None, System.IO.Ports.StopBits.One);
                                    //must wait here until port is connected or until a certain timeout occurs for serial port to be ready
                                    System.Threading.Thread.Sleep(2000);
                                    if (portConnected)
                                    {
                                        // From here on, ProcessUSBData receives this port's
                                        // replies and sets deviceInfo and transferComplete for the
                                        // waits below.
                                        upgradeDevice.dataReceivedEvent += new System.IO.Ports.SerialDataReceivedEventHandler(ReadUSBData);
                                        if (Main.configInfo[productNode.ProductID].sendFactoryTest)
                                        {
                                            AccyUtils.EnterAtmelTestMode(upgradeDevice);
                                            //must wait here until connect is complete or until a certain timeout occurs
                                            System.Threading.Thread.Sleep(2000);
                                        }

                                        upgradeFileName = string.Empty;
                                        // get the checksum for the file corresponding to the device to upgrade
                                        // otherwise if multiple versions are included, then we must select the correct one to upgrade
                                        if (Main.configInfo[productNode.ProductID].multipleVersions)
                                        {
                                            // Cleared first so that only a reply to this checksum
                                            // request can end the wait. The loop polls 200 times,
                                            // 10 ms apart, about 2 s in all.
                                            deviceInfo = null;
                                            AccyUtils.GetDeviceFWChecksum(upgradeDevice, Main.configInfo[productNode.ProductID].csCommand);
                                            for (int limit = 0; limit < 200; limit++)
                                            {
                                                if (deviceInfo != null)
                                                {
                                                    break;
                                                }
                                                System.Threading.Thread.Sleep(10);
                                            }
                                            // No reply: the device gets error 1016, the handler is
                                            // detached, the port is closed, and the loop moves on
                                            // to the next device.
                                            if (deviceInfo == null)
                                            {
                                                upgradeTimer.Stop();
                                                device.IsDeviceUpgrading = false;
                                                device.ImagePath = "Images\\Error.png";
                                                device.ErrorNumber = 1016;
                                                device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nThe upgrade package is not supported for this device.\nPlease obtain a new upgrade package for this device and try again.";
                                                w.WriteLine("Unable to determine the checksum " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                                w.Flush();
                                                if (upgradeDevice != null)
                                                {
                                                    upgradeDevice.dataReceivedEvent -= new System.IO.Ports.SerialDataReceivedEventHandler(ReadUSBData);
                                                    AccyUtils.DisconnectRS232(ref upgradeDevice);
                                                    System.Threading.Thread.Sleep(1000);
                                                }
                                                continue;
                                            }
                                           
                                            for (int cs = 0; cs < selectedPackage.atmelInfo.Length; cs++)
                                            {
                                                // The device's reply is turned into a hex string and
                                                // looked up inside each package entry's
                                                // atmelFWChecksum. The first entry that contains it
                                                // picks the firmware file; if none does, the device
                                                // gets error 1016.
                                                if (selectedPackage.atmelInfo[cs].atmelFWChecksum.Contains(AccyUtils.ByteArrayToHexString(deviceInfo)))
                                                {
                                                    upgradeFileName = AppConstants.DEFAULT_UPGRADE_DIR + "\\" + fwVersion + "\\" + selectedPackage.atmelInfo[cs].atmelFWName;
                                                    break;
                                                }
                                            }

                                            if (upgradeFileName == string.Empty)
                                            {
                                                upgradeTimer.Stop();
                                                device.IsDeviceUpgrading = false;
                                                device.ImagePath = "Images\\Error.png";
                                                device.ErrorNumber = 1016;
                                                device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nThe upgrade package is not supported for this device.\nPlease obtain a new upgrade package for this device and try again.";
                                                w.WriteLine("Unable to determine the checksum " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                                w.Flush();
                                                if (upgradeDevice != null)
                                                {
                                                    upgradeDevice.dataReceivedEvent -= new System.IO.Ports.SerialDataReceivedEventHandler(ReadUSBData);
                                                    AccyUtils.DisconnectRS232(ref upgradeDevice);
                                                    System.Threading.Thread.Sleep(1000);
                                                }
                                                continue;
                                            }
                                        }
                                        else // otherwise just use the Atmel firmware included, since one must be included at least
                                        {
                                            // Without multiple versions, the first Atmel entry is
                                            // always used.
                                            upgradeFileName = AppConstants.DEFAULT_UPGRADE_DIR + "\\" + fwVersion + "\\" + selectedPackage.atmelInfo[0].atmelFWName;
                                        }

                                        //use this to upgrade the firmware if we are using Atmel FLIP
                                        if (Main.configInfo[productNode.ProductID].atmelExtTool)
                                        {
                                            // External-tool path: the device is told to enter DFU
                                            // mode and the port is released. The device must then
                                            // appear in Atmel DFU mode within 20 s, checked once a
                                            // second.
                                            AccyUtils.EnterAtmelDFUMode(upgradeDevice);
                                            //remove event handler so serial port object can be reused
                                            upgradeDevice.dataReceivedEvent -= new System.IO.Ports.SerialDataReceivedEventHandler(ReadUSBData);
                                            System.Threading.Thread.Sleep(500);
                                            AccyUtils.DisconnectRS232(ref upgradeDevice);
                                            //must wait here until connect is complete or until a certain timeout occurs
                                            for (timeKeeper = 0; timeKeeper < 20000; timeKeeper+=1000)
                                            {
                                                if (AccyUtils.IsDeviceInAtmelDFUMode())
                                                {
                                                    w.WriteLine("Device entered Atmel DFU mode successfully: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                                    w.Flush();
                                                    break;
                                                }
                                                System.Threading.Thread.Sleep(1000);
                                            }
                                            // we failed to enter Atmel DFU mode so report the error and kill the upgrade
                                            if (!AccyUtils.IsDeviceInAtmelDFUMode() || (timeKeeper == 20000))
                                            {
                                                upgradeTimer.Stop();
                                                device.IsDeviceUpgrading = false;
                                                device.ImagePath = "Images\\Error.png";
                                                device.ErrorNumber = 1011;
                                                device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                                w.WriteLine("Unable to enter Atmel DFU: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                                w.Flush();
                                                continue;
                                            }

                                            // Credits the 20 s DFU budget at once, so the bar
                                            // jumps to the end of that step however quickly DFU
                                            // mode was reached.
                                            totalTimeElapsed += 20000;
                                            device.TimeElapsed = totalTimeElapsed;

                                            //launch driver configured to perform upgrade
                                            attempts = 0;
                                            while (attempts < 5)
                                            {
                                                // Up to 5 flashes with AccyUtils.UpgradeAtmel.
                                                // memSize comes from the device's own product entry,
                                                // while the other settings come from productNode.
                                                upgraded = AccyUtils.UpgradeAtmel(upgradeFileName, Main.configInfo[device.Product.ProductID].memSize, Main.configInfo[productNode.ProductID].atmelUpgradeTime);
                                                //must wait here this amount of time to allow the driver to connect and initialize
                                                System.Threading.Thread.Sleep(2000);

                                                if (upgraded)
                                                {
                                                    totalTimeElapsed += (ulong)Main.configInfo[productNode.ProductID].atmelUpgradeTime;
                                                    device.TimeElapsed = totalTimeElapsed;

                                                    // With atmelManualReset the flash alone counts as
                                                    // success. Otherwise the device must come back in
                                                    // CDC mode on the same port within 40 s.
                                                    if (Main.configInfo[productNode.ProductID].atmelManualReset)
                                                    {
                                                        device.IsDeviceUpgraded = true;
                                                    }
                                                    else
                                                    {
                                                        //wait for the reset of the device
                                                        for (timeKeeper = 0; timeKeeper < 40000; timeKeeper += 1000)
                                                        {
                                                            if (AccyUtils.IsDeviceInAtmelCDCMode(Main.supDevicesDict, device.PortName))
                                                            {
                                                                device.IsDeviceUpgraded = true;
                                                                w.WriteLine("Atmel successfully upgraded: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine + Environment.NewLine);
                                                                w.Flush();
                                                                break;
                                                            }
                                                            System.Threading.Thread.Sleep(1000);
                                                        }
                                                    }

                                                    totalTimeElapsed += 40000;
                                                    device.TimeElapsed = totalTimeElapsed;

                                                    //device was upgraded so break out of the loop
                                                    if (device.IsDeviceUpgraded)
                                                    {
                                                        break;
                                                    }

                                                    //check for the case where the device disappears and reappears under a new port name
                                                    if (timeKeeper == 40000)
                                                    {
                                                        // Runs when the 40 s wait ran out. The device still
                                                        // counts as upgraded if exactly one new entry
                                                        // appears in the fresh device list.
                                                        // Main.deviceNumDict then moves the device's text
                                                        // from the old port key to the new one.
                                                        Dictionary<string, string> devicesDict_after = new Dictionary<string, string>();
                                                        AccyUtils.GetUSBDevicesList(Main.supDevicesDict, ref devicesDict_after);
                                                        List<string> newDevices = new List<string>();

                                                        //compare the before and after dictionaries to obtain and add the new reappearing device to it so it can be detected and closed if necessary
                                                        CompareDevicesBeforeAndAfter(devicesDict, devicesDict_after, ref newDevices);
                                                        if (newDevices.Count == 1)
                                                        {
                                                            if (Main.deviceNumDict.ContainsKey(device.PortName))
                                                            {
                                                                Main.deviceNumDict.Remove(device.PortName);
                                                            }

                                                            if (!Main.deviceNumDict.ContainsKey(newDevices[0]))
                                                            {
                                                                Main.deviceNumDict.Add(newDevices[0], device.Text);
                                                            }

                                                            device.IsDeviceUpgraded = true;
                                                            w.WriteLine("Atmel successfully upgraded: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine + Environment.NewLine);
                                                            w.Flush();
                                                        }
                                                    }
                                                    // After a flash that UpgradeAtmel reported as
                                                    // successful, the loop ends either way. A device
                                                    // that never came back is not retried; it fails the
                                                    // check after the loop with 1013.
                                                    break;
                                                }
                                                //This is just in case the "batchisp" exe stays hanging
                                                //we don't want this error to hang around for any longer or interfere with the upgrade process
                                                Process[] toKill = Process.GetProcessesByName("batchisp");
                                                foreach (Process p in toKill)
                                                {
                                                    p.Kill();
                                                }

                                                // A failed flash is retried only while the device is
                                                // still in DFU mode. After a 5 s pause the credited
                                                // time drops back to the 20 s mark, so the bar
                                                // restarts at the end of the DFU step. If DFU mode
                                                // is gone, the loop ends and the device fails.
                                                if (AccyUtils.IsDeviceInAtmelDFUMode())
                                                {
                                                    System.Threading.Thread.Sleep(5000);

                                                    totalTimeElapsed = 20000;
                                                    device.TimeElapsed = totalTimeElapsed;

                                                    attempts++;
                                                    w.WriteLine("Atmel upgrade failed. Retry #" + attempts.ToString() + ": " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                                    w.Flush();
                                                }
                                                else
                                                {
                                                    break;
                                                }
                                            }

                                            // attempts reaches 5 only through retries, and not being
                                            // upgraded covers every other exit. Either way the
                                            // device is failed with 1013.
                                            if (attempts == 5 || (!device.IsDeviceUpgraded))
                                            {
                                                //This is just in case the Atmel Driver exe stays hanging
                                                //we don't want this error to hang around for any longer or interfere with the upgrade process
                                                Process[] toKill = Process.GetProcessesByName("batchisp");
                                                foreach (Process p in toKill)
                                                {
                                                    p.Kill();
                                                }

                                                upgradeTimer.Stop();
                                                device.IsDeviceUpgrading = false;
                                                device.ImagePath = "Images\\Error.png";
                                                device.ErrorNumber = 1013;
                                                device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.If the device is not recognized by the APS, then it's unrecoverable and in need of repair.";
                                                w.WriteLine("Atmel upgrade failed. Max retries attempted. Device is not upgradable: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                                w.Flush();
                                                continue;
                                            }
                                        }
                                        else //otherwise we can upgrade with our own firmware upgrader
                                        {
                                            // In-app path: the firmware is streamed over the
                                            // serial port with ACMP requests. Each of up to 5
                                            // attempts enters DFU mode, sends a start-block
                                            // request, streams 4096-byte blocks each confirmed by
                                            // a checksum request, and sends an end request. Every
                                            // step waits for ProcessUSBData to set
                                            // transferComplete. A timeout uses up one attempt and,
                                            // while attempts remain, a ResetConnection before the
                                            // retry.
                                            attempts = 0;
                                            bool sendReset = false;
                                            fis = null;
                                            int timeout = 0;
                                            bool reset = false;

                                            while (attempts < 5)
                                            {
                                                sendReset = false;
                                                transferComplete = false;
                                                // Here the wait does not watch for a mode change. It
                                                // ends when the device's reply sets
                                                // transferComplete, polled once a second for up to
                                                // 20 s.
                                                AccyUtils.EnterAtmelDFUMode(upgradeDevice);

                                                // wait until the device reports that it entered Atmel DFU mode
                                                for (timeKeeper = 0; timeKeeper < 20000; timeKeeper += 1000)
                                                {
                                                    if (transferComplete)
                                                    {
                                                        w.WriteLine("Device entered Atmel DFU mode successfully: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                                        w.Flush();
                                                        break;
                                                    }
                                                    System.Threading.Thread.Sleep(1000);
                                                }

                                                // timeKeeper equals 20000 only when the wait ran its
                                                // full length without a break.
                                                if (timeKeeper == 20000)
                                                {
                                                    sendReset = true;

                                                    attempts++;
                                                    if (attempts < 5)
                                                    {
                                                        // If ResetConnection cannot reconnect, the loop ends
                                                        // with sendReset still true and the device fails
                                                        // with 1013.
                                                        reset = ResetConnection(device.PortName);
                                                        if (!reset)
                                                        {
                                                            break;
                                                        }

                                                        continue;
                                                    }
                                                    else
                                                    {
                                                        break;
                                                    }
                                                }
                                                else
                                                {
                                                    totalTimeElapsed = 20000;
                                                    device.TimeElapsed = totalTimeElapsed;
                                                }

                                                uint offset = 0;
                                                byte[] msgHeader = new byte[8];

                                                // Start-block request: bytes fd 03, then the 32-bit
                                                // offset at index 2 and the 16-bit length at index
                                                // 6. 0x1000 is 4096, the block size used below.
                                                AccyUtils.writeByte(msgHeader, 0, 0xfd);
                                                AccyUtils.writeByte(msgHeader, 1, 0x03);
                                                AccyUtils.writeUInt32(msgHeader, 2, offset);
                                                AccyUtils.writeUInt16(msgHeader, 6, 0x1000);

                                                // ConstructACMPRequest is given 9 bytes beyond the
                                                // header, so an 8-byte header makes a 17-byte
                                                // message.
                                                byte[] msg = new byte[9 + msgHeader.Length];
                                                AccyUtils.ConstructACMPRequest(msg, 0x0, 0x0, 0x0, msgHeader);

                                                transferComplete = false;
                                                upgradeDevice.writeData(msg);

                                                // Up to 50 polls, 100 ms apart, 5 s in all. After
                                                // the loop, timeout is 5000 only when no reply came.
                                                for (timeout = 0; timeout < 5000; timeout += 100)
                                                {
                                                    if (transferComplete)
                                                    {
                                                        transferComplete = false;
                                                        break;
                                                    }
                                                    System.Threading.Thread.Sleep(100);
                                                }

                                                if (timeout == 5000)
                                                {
                                                    sendReset = true;

                                                    attempts++;
                                                    if (attempts < 5)
                                                    {
                                                        reset = ResetConnection(device.PortName);
                                                        if (!reset)
                                                        {
                                                            break;
                                                        }

                                                        continue;
                                                    }
                                                    else
                                                    {
                                                        break;
                                                    }
                                                }

                                                // The raw firmware bytes are written to the port in
                                                // 128-byte reads, with a 5 ms pause after each. A
                                                // copy of each read is kept in useBuffer for the
                                                // block checksum.
                                                fis = new FileStream(upgradeFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                                                byte[] fileBuffer = new byte[128];
                                                AccyUtils.BytesBuilder useBuffer = new AccyUtils.BytesBuilder();
                                                long fileLen = fis.Length;
                                                long cumlLen = 0;
                                                ushort len = 0, curLen = 0, Checksum = 0;
                                                byte perc = 0;

                                                while ((len = (ushort)fis.Read(fileBuffer, 0, fileBuffer.Length)) != 0)
                                                {
                                                    byte[] temp = new byte[len];
                                                    Array.Copy(fileBuffer, temp, len);
                                                    upgradeDevice.writeData(temp);
                                                    curLen += len;
                                                    cumlLen += len;

                                                    useBuffer.Add(temp);

                                                    // A block closes after 4096 bytes or once the file
                                                    // has been read to its end. Example: a
                                                    // 10000-byte file gives blocks of 4096, 4096 and
                                                    // 1808 bytes at offsets 0, 4096 and 8192. The last
                                                    // block ends with a 16-byte read because 1808 = 14 ×
                                                    // 128 + 16.
                                                    if (curLen == 4096 || cumlLen == fileLen)
                                                    {
                                                        // Within an attempt Checksum is not reset between
                                                        // blocks. Each call is seeded with the previous
                                                        // block's result, starting from 0 at the start of
                                                        // the file.
                                                        Checksum = AccyUtils.CalculateCRC(useBuffer.GetBytes(), curLen, Checksum);

                                                        msgHeader = new byte[4];
                                                        // Block checksum request: fd 04 followed by the
                                                        // 16-bit checksum.
                                                        AccyUtils.writeByte(msgHeader, 0, 0xfd);
                                                        AccyUtils.writeByte(msgHeader, 1, 0x04);
                                                        AccyUtils.writeUInt16(msgHeader, 2, Checksum);

                                                        msg = new byte[9 + msgHeader.Length];
                                                        AccyUtils.ConstructACMPRequest(msg, 0x0, 0x0, 0x0, msgHeader);

                                                        transferComplete = false;
                                                        upgradeDevice.writeData(msg);

                                                        for (timeout = 0; timeout < 5000; timeout += 100)
                                                        {
                                                            if (transferComplete)
                                                            {
                                                                transferComplete = false;
                                                                // Only an acknowledged block moves offset forward
                                                                // and empties useBuffer; offset then points at the
                                                                // first byte of the next block.
                                                                offset += curLen;
                                                                curLen = 0;
                                                                useBuffer.Clear();
                                                                break;
                                                            }
                                                            System.Threading.Thread.Sleep(100);
                                                        }

                                                        if (timeout == 5000)
                                                        {
                                                            // A checksum timeout closes the port and marks the
                                                            // attempt for retry; ResetConnection reopens it
                                                            // after the read loop ends.
                                                            AccyUtils.DisconnectRS232(ref upgradeDevice);
                                                            sendReset = true;
                                                            break;
                                                        }

                                                        if (cumlLen < fileLen)
                                                        {
                                                            msgHeader = new byte[8];

                                                            AccyUtils.writeByte(msgHeader, 0, 0xfd);
                                                            AccyUtils.writeByte(msgHeader, 1, 0x03);
                                                            AccyUtils.writeUInt32(msgHeader, 2, offset);

                                                            // The next start request asks for a full 4096 bytes
                                                            // or for what remains. For the 10000-byte example,
                                                            // 5904 bytes remain after the first block, which
                                                            // gives 0x1000, and 1808 remain after the second,
                                                            // which gives 1808.
                                                            if ((fileLen - cumlLen) >= 4096)
                                                            {
                                                                AccyUtils.writeUInt16(msgHeader, 6, 0x1000);
                                                            }
                                                            else
                                                            {
                                                                AccyUtils.writeUInt16(msgHeader, 6, (ushort)(fileLen - cumlLen));
                                                            }

                                                            msg = new byte[9 + msgHeader.Length];
                                                            AccyUtils.ConstructACMPRequest(msg, 0x0, 0x0, 0x0, msgHeader);

                                                            transferComplete = false;
                                                            upgradeDevice.writeData(msg);

                                                            for (timeout = 0; timeout < 5000; timeout += 100)
                                                            {
                                                                if (transferComplete)
                                                                {
                                                                    transferComplete = false;
                                                                    break;
                                                                }
                                                                System.Threading.Thread.Sleep(100);
                                                            }

                                                            if (timeout == 5000)
                                                            {
                                                                sendReset = true;
                                                                break;
                                                            }
                                                        }
                                                    }

                                                    perc = (byte)(((double)cumlLen / (double)fileLen) * 100);
                                                    System.Threading.Thread.Sleep(5);
                                                }

                                                // The file is closed before any retry, so the next
                                                // attempt reopens it and streams again from offset
                                                // 0.
                                                fis.Close();

                                                // A failure inside the block loop is handled here,
                                                // with the same retry-or-give-up rule as the two
                                                // waits above.
                                                if (sendReset)
                                                {
                                                    attempts++;
                                                    if (attempts < 5)
                                                    {
                                                        reset = ResetConnection(device.PortName);
                                                        if (!reset)
                                                        {
                                                            break;
                                                        }

                                                        continue;
                                                    }
                                                    else
                                                    {
                                                        break;
                                                    }
                                                }

                                                // End request: fd 02 with no further data, sent once
                                                // the whole file has been acknowledged.
                                                msgHeader = new byte[2];
                                                AccyUtils.writeByte(msgHeader, 0, 0xfd);
                                                AccyUtils.writeByte(msgHeader, 1, 0x02);

                                                msg = new byte[9 + msgHeader.Length];
                                                AccyUtils.ConstructACMPRequest(msg, 0x0, 0x0, 0x0, msgHeader);

                                                transferComplete = false;
                                                upgradeDevice.writeData(msg);

                                                for (timeout = 0; timeout < 5000; timeout += 100)
                                                {
                                                    if (transferComplete)
                                                    {
                                                        transferComplete = false;
                                                        break;
                                                    }
                                                    System.Threading.Thread.Sleep(100);
                                                }

                                                if (timeout == 5000)
                                                {
                                                    sendReset = true;

                                                    attempts++;
                                                    if (attempts < 5)
                                                    {
                                                        reset = ResetConnection(device.PortName);
                                                        if (!reset)
                                                        {
                                                            break;
                                                        }

                                                        continue;
                                                    }
                                                    else
                                                    {
                                                        break;
                                                    }
                                                }

                                                // Reached only when every step was acknowledged;
                                                // this is the one exit from the loop that leaves
                                                // sendReset false.
                                                break;
                                            }

                                            // Credits the flash time whether or not the attempt
                                            // succeeded.
                                            totalTimeElapsed += (ulong)Main.configInfo[productNode.ProductID].atmelUpgradeTime;
                                            device.TimeElapsed = totalTimeElapsed;

                                            // sendReset is still true here only after a failure:
                                            // the open file, if any, is closed and the device gets
                                            // 1013.
                                            if (sendReset)
                                            {
                                                if (fis != null)
                                                {
                                                    fis.Close();
                                                }
                                                upgradeTimer.Stop();
                                                device.IsDeviceUpgrading = false;
                                                device.ImagePath = "Images\\Error.png";
                                                device.ErrorNumber = 1013;
                                                device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                                continue;
                                            }

                                            // The port is closed so the device can restart; the
                                            // next two waits follow that restart.
                                            AccyUtils.DisconnectRS232(ref upgradeDevice);

                                            // Main.currentDeviceReset is cleared here and then
                                            // polled every 100 ms for up to 20 s. The code moves
                                            // on to the CDC check whether or not it became true.
                                            Main.currentDeviceReset = false;
                                            for (timeKeeper = 0; timeKeeper < 20000; timeKeeper += 100)
                                            {
                                                if (Main.currentDeviceReset)
                                                {
                                                    break;
                                                }
                                                System.Threading.Thread.Sleep(100);
                                            }

                                            // The device must come back in CDC mode on the same
                                            // port within 40 s, checked once a second, or it fails
                                            // with 1013.
                                            for (timeKeeper = 0; timeKeeper < 40000; timeKeeper += 1000)
                                            {
                                                if (AccyUtils.IsDeviceInAtmelCDCMode(Main.supDevicesDict, device.PortName))
                                                {
                                                    device.IsDeviceUpgraded = true;
                                                    w.WriteLine("Atmel successfully upgraded: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine + Environment.NewLine);
                                                    w.Flush();
                                                    break;
                                                }
                                                System.Threading.Thread.Sleep(1000);
                                            }

                                            totalTimeElapsed += 40000;
                                            device.TimeElapsed = totalTimeElapsed;

                                            if (timeKeeper == 40000)
                                            {
                                                upgradeTimer.Stop();
                                                device.IsDeviceUpgrading = false;
                                                device.ImagePath = "Images\\Error.png";
                                                device.ErrorNumber = 1013;
                                                device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                                w.WriteLine("Atmel failed to upgrade: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                                w.Flush();
                                                continue;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The port could not be opened for the Atmel phase: error
                                        // 1006.
                                        upgradeTimer.Stop();
                                        device.IsDeviceUpgrading = false;
                                        device.ImagePath = "Images\\Error.png";
                                        device.ErrorNumber = 1006;
                                        device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                        w.WriteLine("Unable to connect for Atmel upgrade: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                        w.Flush();
                                        continue;
                                    }
                                }

                                // Keeps the bar at the credited total before the next phase; for
                                // products without an Atmel phase this is still 0.
                                device.TimeElapsed = totalTimeElapsed;

                                //DSP Upgrade
                                if (Main.configInfo[productNode.ProductID].dsp)
                                {
                                    // DSP phase: the same block protocol as the in-app Atmel path,
                                    // but with no retries. Each timeout fails the device with 1019
                                    // and moves on to the next one.
                                    portConnected = AccyUtils.ConnectRS232(ref upgradeDevice, device.PortName, 115200, 8, System.IO.Ports.Parity.None, System.IO.Ports.StopBits.One);
                                    //must wait here until port is connected or until a certain timeout occurs for serial port to be ready
                                    System.Threading.Thread.Sleep(2000);
                                    if (portConnected)
                                    {
                                        upgradeDevice.dataReceivedEvent += new System.IO.Ports.SerialDataReceivedEventHandler(ReadUSBData);
                                        upgradeFileName = AppConstants.DEFAULT_UPGRADE_DIR + "\\" + fwVersion + "\\" + selectedPackage.dspFWName;

                                        if (upgradeFileName == string.Empty)
                                        {
                                            upgradeTimer.Stop();
                                            device.IsDeviceUpgrading = false;
                                            device.ImagePath = "Images\\Error.png";
                                            device.ErrorNumber = 1016;
                                            device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nThe upgrade package is not supported for this device.\nPlease obtain a new upgrade package for this device and try again.";
                                            w.WriteLine("Unable to determine the checksum " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                            w.Flush();
                                            if (upgradeDevice != null)
                                            {
                                                upgradeDevice.dataReceivedEvent -= new System.IO.Ports.SerialDataReceivedEventHandler(ReadUSBData);
                                                AccyUtils.DisconnectRS232(ref upgradeDevice);
                                                System.Threading.Thread.Sleep(1000);
                                            }
                                            return;
                                        }

                                        transferComplete = false;
                                        // Entry into DSP DFU mode is confirmed by a reply that
                                        // sets transferComplete, polled once a second for up to 5
                                        // s; without one the device gets error 1018.
                                        AccyUtils.EnterDspDFUMode(upgradeDevice);
                                        //must wait here until connect is complete or until a certain timeout occurs
                                        for (timeKeeper = 0; timeKeeper < 5000; timeKeeper += 1000)
                                        {
                                            if (transferComplete)
                                            {
                                                w.WriteLine("Device entered DSP DFU mode successfully: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                                w.Flush();
                                                break;
                                            }
                                            System.Threading.Thread.Sleep(1000);
                                        }
                                        // we failed to enter DSP DFU mode so report the error and kill the upgrade
                                        if (timeKeeper == 5000)
                                        {
                                            upgradeTimer.Stop();
                                            device.IsDeviceUpgrading = false;
                                            device.ImagePath = "Images\\Error.png";
                                            device.ErrorNumber = 1018;
                                            device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                            w.WriteLine("Unable to enter DSP DFU: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                            w.Flush();
                                            upgradeDevice.dataReceivedEvent -= new System.IO.Ports.SerialDataReceivedEventHandler(ReadUSBData);
                                            AccyUtils.DisconnectRS232(ref upgradeDevice);
                                            continue;
                                        }

                                        // Credits the 5 s DSP entry budget.
                                        totalTimeElapsed += 5000;
                                        device.TimeElapsed = totalTimeElapsed;

                                        int timeout = 0;
                                        uint offset = 0;
                                        byte[] msgHeader = new byte[8];

                                        AccyUtils.writeByte(msgHeader, 0, 0xfd);
                                        AccyUtils.writeByte(msgHeader, 1, 0x03);
                                        AccyUtils.writeUInt32(msgHeader, 2, offset);
                                        AccyUtils.writeUInt16(msgHeader, 6, 0x1000);

                                        byte[] msg = new byte[9 + msgHeader.Length];
                                        // Only this first start-block request passes 0x04 as the
                                        // first ConstructACMPRequest argument; the later DSP
                                        // requests pass 0x0, as the Atmel path does.
                                        AccyUtils.ConstructACMPRequest(msg, 0x04, 0x0, 0x0, msgHeader);

                                        transferComplete = false;
                                        upgradeDevice.writeData(msg);

                                        for (timeout = 0; timeout < 5000; timeout += 100)
                                        {
                                            if (transferComplete)
                                            {
                                                transferComplete = false;
                                                break;
                                            }
                                            System.Threading.Thread.Sleep(100);
                                        }

                                        if (timeout == 5000)
                                        {
                                            upgradeTimer.Stop();
                                            device.IsDeviceUpgrading = false;
                                            device.ImagePath = "Images\\Error.png";
                                            device.ErrorNumber = 1019;
                                            device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                            w.WriteLine("DSP failed to upgrade: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                            w.Flush();
                                            upgradeDevice.dataReceivedEvent -= new System.IO.Ports.SerialDataReceivedEventHandler(ReadUSBData);
                                            AccyUtils.DisconnectRS232(ref upgradeDevice);
                                            continue;
                                        }

                                        fis = new FileStream(upgradeFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                                        byte[] fileBuffer = new byte[128];
                                        AccyUtils.BytesBuilder useBuffer = new AccyUtils.BytesBuilder();
                                        uint fileLength = (uint)fis.Length;
                                        uint cumlLength = 0;
                                        ushort len, curLen, Checksum;
                                        len = 0;
                                        curLen = 0;
                                        Checksum = 0;
                                        byte perc = 0;
                                        Stopwatch stopwatch = new Stopwatch();
                                        // err records a timeout inside the block loop, for which
                                        // error 1019 has already been reported. After the file is
                                        // closed, the port is released and the next device begins.
                                        bool err = false;

                                        while ((len = (ushort)fis.Read(fileBuffer, 0, fileBuffer.Length)) != 0)
                                        {
                                            stopwatch.Start();

                                            byte[] temp = new byte[len];
                                            Array.Copy(fileBuffer, 0, temp, 0, len);
                                            upgradeDevice.writeData(temp);
                                            curLen += len;
                                            cumlLength += len;

                                            useBuffer.Add(temp);

                                            if (curLen == 4096 || cumlLength == fileLength)
                                            {
                                                // As in the Atmel path, the checksum runs on across
                                                // blocks, each call seeded with the previous result.
                                                Checksum = AccyUtils.CalculateCRC(useBuffer.GetBytes(), curLen, Checksum);

                                                msgHeader = new byte[4];
                                                AccyUtils.writeByte(msgHeader, 0, 0xfd);
                                                AccyUtils.writeByte(msgHeader, 1, 0x04);
                                                AccyUtils.writeUInt16(msgHeader, 2, Checksum);

                                                msg = new byte[9 + msgHeader.Length];
                                                AccyUtils.ConstructACMPRequest(msg, 0x0, 0x0, 0x0, msgHeader);

                                                transferComplete = false;
                                                upgradeDevice.writeData(msg);

                                                for (timeout = 0; timeout < 5000; timeout += 100)
                                                {
                                                    if (transferComplete)
                                                    {
                                                        transferComplete = false;
                                                        offset += curLen;
                                                        curLen = 0;
                                                        useBuffer.Clear();
                                                        break;
                                                    }
                                                    System.Threading.Thread.Sleep(100);
                                                }

                                                if (timeout == 5000)
                                                {
                                                    err = true;
                                                    fis.Close();
                                                    upgradeTimer.Stop();
                                                    device.IsDeviceUpgrading = false;
                                                    device.ImagePath = "Images\\Error.png";
                                                    device.ErrorNumber = 1019;
                                                    device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                                    w.WriteLine("DSP failed to upgrade: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                                    w.Flush();
                                                    break;
                                                }

                                                // The remaining-length rule is the same as in the
                                                // Atmel path: 4096 while at least that much is left,
                                                // otherwise the remainder.
                                                if (cumlLength < fileLength)
                                                {
                                                    msgHeader = new byte[8];

                                                    AccyUtils.writeByte(msgHeader, 0, 0xfd);
                                                    AccyUtils.writeByte(msgHeader, 1, 0x03);
                                                    AccyUtils.writeUInt32(msgHeader, 2, offset);

                                                    if ((fileLength - cumlLength) >= 4096)
                                                    {
                                                        AccyUtils.writeUInt16(msgHeader, 6, 0x1000);
                                                    }
                                                    else
                                                    {
                                                        AccyUtils.writeUInt16(msgHeader, 6, (ushort)(fileLength - cumlLength));
                                                    }

                                                    msg = new byte[9 + msgHeader.Length];
                                                    AccyUtils.ConstructACMPRequest(msg, 0x0, 0x0, 0x0, msgHeader);

                                                    transferComplete = false;
                                                    upgradeDevice.writeData(msg);

                                                    for (timeout = 0; timeout < 5000; timeout += 100)
                                                    {
                                                        if (transferComplete)
                                                        {
                                                            transferComplete = false;
                                                            break;
                                                        }
                                                        System.Threading.Thread.Sleep(100);
                                                    }

                                                    if (timeout == 5000)
                                                    {
                                                        err = true;
                                                        upgradeTimer.Stop();
                                                        device.IsDeviceUpgrading = false;
                                                        device.ImagePath = "Images\\Error.png";
                                                        device.ErrorNumber = 1019;
                                                        device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                                        w.WriteLine("DSP failed to upgrade: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                                        w.Flush();
                                                        break;
                                                    }
                                                }
                                            }

                                            perc = (byte)(((double)cumlLength / (double)fileLength) * 100);
                                            System.Threading.Thread.Sleep(5);
                                        }

                                        fis.Close();

                                        if (err)
                                        {
                                            upgradeDevice.dataReceivedEvent -= new System.IO.Ports.SerialDataReceivedEventHandler(ReadUSBData);
                                            AccyUtils.DisconnectRS232(ref upgradeDevice);
                                            continue;
                                        }

                                        // End request fd 02, sent once every block is
                                        // acknowledged.
                                        msgHeader = new byte[2];
                                        AccyUtils.writeByte(msgHeader, 0, 0xfd);
                                        AccyUtils.writeByte(msgHeader, 1, 0x02);

                                        msg = new byte[9 + msgHeader.Length];
                                        AccyUtils.ConstructACMPRequest(msg, 0x0, 0x0, 0x0, msgHeader);

                                        transferComplete = false;
                                        upgradeDevice.writeData(msg);

                                        for (timeout = 0; timeout < 5000; timeout += 100)
                                        {
                                            if (transferComplete)
                                            {
                                                transferComplete = false;
                                                break;
                                            }
                                            System.Threading.Thread.Sleep(100);
                                        }

                                        if (timeout == 5000)
                                        {
                                            upgradeTimer.Stop();
                                            device.IsDeviceUpgrading = false;
                                            device.ImagePath = "Images\\Error.png";
                                            device.ErrorNumber = 1019;
                                            device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                            w.WriteLine("DSP failed to upgrade: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                            w.Flush();
                                            upgradeDevice.dataReceivedEvent -= new System.IO.Ports.SerialDataReceivedEventHandler(ReadUSBData);
                                            AccyUtils.DisconnectRS232(ref upgradeDevice);
                                            continue;
                                        }
                                        // Credits the DSP flash time, then follows the same
                                        // restart sequence as the Atmel path: close the port, wait
                                        // up to 20 s for Main.currentDeviceReset, then up to 40 s
                                        // for CDC mode on the same port.
                                        totalTimeElapsed += (ulong)Main.configInfo[productNode.ProductID].dspUpgradeTime;
                                        device.TimeElapsed = totalTimeElapsed;

                                        AccyUtils.DisconnectRS232(ref upgradeDevice);

                                        Main.currentDeviceReset = false;
                                        for (timeKeeper = 0; timeKeeper < 20000; timeKeeper += 100)
                                        {
                                            if (Main.currentDeviceReset)
                                            {
                                                break;
                                            }
                                            System.Threading.Thread.Sleep(100);
                                        }

                                        for (timeKeeper = 0; timeKeeper < 40000; timeKeeper += 1000)
                                        {
                                            if (AccyUtils.IsDeviceInAtmelCDCMode(Main.supDevicesDict, device.PortName))
                                            {
                                                device.IsDeviceUpgraded = true;
                                                w.WriteLine("DSP successfully upgraded: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine + Environment.NewLine);
                                                w.Flush();
                                                break;
                                            }
                                            System.Threading.Thread.Sleep(1000);
                                        }

                                        totalTimeElapsed += 40000;
                                        device.TimeElapsed = totalTimeElapsed;

                                        // A device that did not come back within 40 s fails with
                                        // 1019.
                                        if (timeKeeper == 40000)
                                        {
                                            upgradeTimer.Stop();
                                            device.IsDeviceUpgrading = false;
                                            device.ImagePath = "Images\\Error.png";
                                            device.ErrorNumber = 1019;
                                            device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                            w.WriteLine("DSP failed to upgrade: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                            w.Flush();
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        // A connection failure in the DSP phase also uses error
                                        // 1006.
                                        upgradeTimer.Stop();
                                        device.IsDeviceUpgrading = false;
                                        device.ImagePath = "Images\\Error.png";
                                        device.ErrorNumber = 1006;
                                        device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                        w.WriteLine("Unable to connect for Atmel upgrade: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                        w.Flush();
                                        continue;
                                    }
                                }

                                //CSR Upgrade
                                if (Main.configInfo[productNode.ProductID].csr)
                                {
                                    // Cleared because an earlier phase may already have set it, so
                                    // the check after the CSR retry loop reads only what this
                                    // phase sets.
                                    device.IsDeviceUpgraded = false;
                                    portConnected = AccyUtils.ConnectRS232(ref upgradeDevice, device.PortName, 115200, 8, System.IO.Ports.Parity.None, System.IO.Ports.StopBits.One);
                                    //must wait here until port is connected or until a certain timeout occurs for serial port to be ready
                                    System.Threading.Thread.Sleep(2000);
                                    if (portConnected && upgradeDevice != null)
                                    {         
                                        w.WriteLine("Device Connected: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                        w.Flush();
                                        upgradeDevice.dataReceivedEvent += new System.IO.Ports.SerialDataReceivedEventHandler(ReadUSBData);
                                        attempts = 0;
                                        deviceInfo = null;
                                        // Up to 5 requests to enter CSR mode, 2 s apart, until a
                                        // reply leaves deviceInfo non-null. The code goes on to
                                        // the mode check below even if no reply arrived.
                                        while (attempts < 5)
                                        {
                                            AccyUtils.EnterCSRMode(upgradeDevice);
                                            System.Threading.Thread.Sleep(2000);

                                            if (deviceInfo != null)
                                            {
                                                break;
                                            }

                                            attempts++;
                                        }

                                        //remove event handler so serial port object can be reused
                                        upgradeDevice.dataReceivedEvent -= new System.IO.Ports.SerialDataReceivedEventHandler(ReadUSBData);
                                        // The port is released so the device can switch modes. The
                                        // phase then waits up to 20 s for
                                        // AccyUtils.IsDeviceInCSRMode, or fails with 1007.
                                        AccyUtils.DisconnectRS232(ref upgradeDevice);

                                        //must wait here until connect is complete or until a certain timeout occurs
                                        for (timeKeeper = 0; timeKeeper < 20000; timeKeeper += 1000)
                                        {
                                            if (AccyUtils.IsDeviceInCSRMode())
                                            {
                                                w.WriteLine("Device entered CSR mode successfully: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                                w.Flush();
                                                break;
                                            }
                                            System.Threading.Thread.Sleep(1000);
                                        }

                                        // The 20 s is credited before the timeout test, so it is
                                        // added even when the device then fails.
                                        totalTimeElapsed += 20000;
                                        device.TimeElapsed = totalTimeElapsed;

                                        if (timeKeeper == 20000)
                                        {
                                            upgradeTimer.Stop();
                                            device.IsDeviceUpgrading = false;
                                            device.ImagePath = "Images\\Error.png";
                                            device.ErrorNumber = 1007;
                                            device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                            w.WriteLine("Unable to enter CSR mode: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                            w.Flush();
                                            continue;
                                        }

                                        attempts = 0;
                                        upgradeFileName = AppConstants.DEFAULT_UPGRADE_DIR + "\\" + fwVersion + "\\" + selectedPackage.csrFWName;
                                        // The handlers are attached once for the CSR phase and kept,
                                        // so the same instances are removed after it.
                                        ElapsedEventHandler csrDriverHandler = (object sender, ElapsedEventArgs args) => csrDriverTimer_Elapsed(sender);
                                        ElapsedEventHandler csrManualResetHandler = (object sender, ElapsedEventArgs args) => csrManualResetTimer_Elapsed(sender, device);
                                        csrDriverTimer.Elapsed += csrDriverHandler;
                                        csrManualResetTimer.Elapsed += csrManualResetHandler;
                                        // Up to 5 runs of AccyUtils.UpgradeCSR. The watch timers
                                        // are restarted for each run, because their handlers stop
                                        // them once they act.
                                        while (attempts < 5)
                                        {
                                            csrDriverTimer.Start();
                                            if (Main.configInfo[productNode.ProductID].csrManualReset)
                                            {
                                                csrManualResetTimer.Start();
                                            }
                                            upgraded = AccyUtils.UpgradeCSR(AppConstants.DEFAULT_INSTALL_DIR, upgradeFileName, Main.configInfo[productNode.ProductID].csrUpgradeTime);
                                            // After a run that UpgradeCSR reports as successful,
                                            // the device must come back in CDC mode on its port
                                            // within 40 s. A true IsDeviceUpgraded, set by that
                                            // check or by the manual-reset watcher, ends the
                                            // retries.
                                            if (upgraded)
                                            {                                                    
                                                totalTimeElapsed += (ulong)Main.configInfo[productNode.ProductID].csrUpgradeTime;
                                                device.TimeElapsed = totalTimeElapsed;

                                                for (timeKeeper = 0; timeKeeper < 40000; timeKeeper += 1000)
                                                {
                                                    if (AccyUtils.IsDeviceInAtmelCDCMode(Main.supDevicesDict, device.PortName))
                                                    {
                                                        device.IsDeviceUpgraded = true;
                                                        break;
                                                    }
                                                    System.Threading.Thread.Sleep(1000);
                                                }

                                                totalTimeElapsed += 40000;
                                                device.TimeElapsed = totalTimeElapsed;

                                                if (device.IsDeviceUpgraded)
                                                {
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                //This is just in case the "DFU Wizard" exe stays hanging
                                                //we don't want this error to hang around for any longer or interfere with the upgrade process
                                                Process[] toKill = Process.GetProcessesByName("DFUWizard");
                                                foreach (Process p in toKill)
                                                {
                                                    p.Kill();
                                                }
                                            }

                                            // A failed run is retried only while the device is
                                            // still in CSR mode; otherwise the loop ends and the
                                            // check below decides. Each retry adds 20000 +
                                            // atmelUpgradeTime + 40000 + 20000 ms to the credited
                                            // time; with atmelUpgradeTime 30000 that is 110000 ms.
                                            if (AccyUtils.IsDeviceInCSRMode())
                                            {
                                                totalTimeElapsed += 20000ul + (ulong)Main.configInfo[productNode.ProductID].atmelUpgradeTime + 40000ul + 20000ul;
                                                device.TimeElapsed = totalTimeElapsed;

                                                attempts++;
                                                w.WriteLine("CSR upgrade failed. Retry #" + attempts.ToString() + ": " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                                w.Flush();
                                            }
                                            else
                                            {
                                                break;
                                            }
                                        }

                                        // Both timers are stopped and their handlers removed after
                                        // the CSR phase so they do not keep polling for the wizard
                                        // during the next device.
                                        if (csrDriverTimer.Enabled)
                                        {
                                            //This is just in case the "CSR Upgrade" exe stays hanging
                                            //we don't want these timers to hang around for any longer or interfere with the upgrade process
                                            csrDriverTimer.Stop();
                                        }
                                        csrDriverTimer.Elapsed -= csrDriverHandler;
                                        if (csrManualResetTimer.Enabled)
                                        {
                                            //This is just in case the "CSR Upgrade" exe stays hanging
                                            //we don't want these timers to hang around for any longer or interfere with the upgrade process
                                            csrManualResetTimer.Stop();
                                        }
                                        csrManualResetTimer.Elapsed -= csrManualResetHandler;
                                        if ((attempts == 5) || (!device.IsDeviceUpgraded))
                                        {
                                            // never got back to CDC mode or went through all upgrade attempts
                                            //This is just in case the "DFU Wizard" exe stays hanging
                                            //we don't want this error to hang around for any longer or interfere with the upgrade process
                                            Process[] toKill = Process.GetProcessesByName("DFUWizard");
                                            foreach (Process p in toKill)
                                            {
                                                p.Kill();
                                            }

                                            upgradeTimer.Stop();
                                            device.IsDeviceUpgrading = false;
                                            device.ImagePath = "Images\\Error.png";
                                            device.ErrorNumber = 1012;
                                            device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                            w.WriteLine("CSR upgrade failed and did not return to CDC mode or max retries attempted: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                            w.Flush();
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        // The port could not be opened for the CSR phase: error
                                        // 1005.
                                        upgradeTimer.Stop();
                                        device.IsDeviceUpgrading = false;
                                        device.ImagePath = "Images\\Error.png";
                                        device.ErrorNumber = 1005;
                                        device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                        w.WriteLine("Unable to connect for CSR upgrade: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                        w.Flush();
                                        continue;
                                    }
                                }

                                // Reached only when every enabled phase has passed; the device is
                                // shown as complete at 100 percent.
                                upgradeTimer.Stop();
                                device.IsDeviceUpgrading = false;
                                device.IsDeviceUpgraded = true;
                                device.ProgressValue = 100;
                                device.ImagePath = "Images\\CheckMark.png";
                                // IsDeviceUpgraded was set just above, so the reset note depends
                                // only on the product's csrManualReset flag.
                                if (Main.configInfo[productNode.ProductID].csrManualReset && device.IsDeviceUpgraded)
                                {
                                    device.StatusMessage = "The device has been upgraded successfully." + Environment.NewLine + "Disconnect and reconnect the USB cable to reset the device";
                                }
                                else
                                {
                                    device.StatusMessage = "The device has been upgraded successfully.";
                                }
                            }
                            else
                            {
                                // Not in CDC mode at the start: error 1008. The device is skipped
                                // without opening its port.
                                upgradeTimer.Stop();
                                device.ImagePath = "Images\\Error.png";
                                device.ErrorNumber = 1008;
                                device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                                w.WriteLine("Device is not in CDC mode initially: " + DateTime.Now.ToString("hh:mm:ss_MMddyyyy") + Environment.NewLine);
                                w.Flush();
                                continue;
                            }
                        }
                        catch (Exception)
                        {
                            // An exception during this device fails only this device, with
                            // INTERNAL_ERROR_ID, and the loop continues with the next one. fis may
                            // still refer to a stream from an earlier step or device.
                            if (fis != null)
                            {
                                fis.Close();
                            }
                            upgradeTimer.Stop();
                            device.ImagePath = "Images\\Error.png";
                            device.ErrorNumber = AppConstants.INTERNAL_ERROR_ID;
                            device.StatusMessage = "Error #" + device.ErrorNumber.ToString() + Environment.NewLine + "The device failed to upgrade!!!\nPlease disconnect and reconnect the USB cable for this device and try again.";
                            continue;
                        }
                    }
                }
                // The log is closed once all devices are done.
                w.Close();

                // Final UI state: Close mode, overallUpgraded set so that both timers stop on
                // their next tick, and the static busy flag cleared.
                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    startBtn.Content = "Close";
                    startBtn.ToolTip = "Close the current window";
                    startBtn.IsEnabled = true;
                    cancelBtn.IsEnabled = false;
                    overallUpgraded = true;
                    overallUpgrading = false;
                    Main.EnableClose();
                }));
            }
        }

        /// <summary>
        /// Resets the USB connection.
        /// </summary>
        /// <param name="portName">The port name for the device being upgraded.</param>
        /// <returns>True/False(Success/Error).</returns>
        private bool ResetConnection(string portName)
        {
            // Waits 15 s, then tries up to 10 times, 2 s apart, to reopen the port; each try first
            // closes whatever upgradeDevice holds. On success it reattaches ReadUSBData and sends
            // EnterAtmelTestMode, as the first connection does when sendFactoryTest is set. Giving
            // up takes 15 + 10 × 2 = 35 s plus connect time.
            try
            {
                bool connected = false;

                Thread.Sleep(15000);
                int count = 10;
                for (int i = 0; i < count; i++)
                {
                    AccyUtils.DisconnectRS232(ref upgradeDevice);
                    connected = AccyUtils.ConnectRS232(ref upgradeDevice, portName, 115200, 8, System.IO.Ports.Parity.None, System.IO.Ports.StopBits.One);

                    if (connected)
                    {
                        upgradeDevice.dataReceivedEvent += new System.IO.Ports.SerialDataReceivedEventHandler(ReadUSBData);
                        AccyUtils.EnterAtmelTestMode(upgradeDevice);

                        break;
                    }

                    Thread.Sleep(2000);
                }

                return connected;
            }
            catch (Exception)
            {
                // Any exception counts as a failed reset, which makes the caller end its retry
                // loop.
                return false;
            }
        }

        /// <summary>
        /// Updates the status bar message.
        /// </summary>
        /// <param name="text">The text to be displayed in the status bar.</param>
        /// <param name="color">The color of the text to be displayed in the status bar.</param>
        private void UpdateStatusBar(string text, SolidColorBrush color)
        {
            // Marshals the update to the UI thread, so the worker and timer threads can call it. A
            // null color keeps the current foreground.
            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                if (color != null)
                {
                    sbControl.Foreground = color;
                }                
                sbControl.Text = text;
            }));
        }

        /// <summary>
        /// This method is used to detect the new devices connected after the reboot.
        /// </summary>
        /// <param name="beforeDict">Contains the device comPort and versionNunber before the Reboot</param>
        /// <param name="afterDict">Contains the device comPort and versionNunber after the Reboot</param>
        /// <param name="newDevices">Contains the device comPorts and version Numbers after the Reboot</param>
        private void CompareDevicesBeforeAndAfter(Dictionary<string, string> beforeDict, Dictionary<string, string> afterDict, ref List<string> newDevices)
        {
            // Adds nothing if either dictionary is null or the device count went down. Otherwise
            // it adds each key of afterDict that beforeDict lacks. Example: before {COM3, COM4}
            // and after {COM4, COM7} give [COM7]; the caller accepts the result only when it holds
            // exactly one entry.
            if (beforeDict == null || afterDict == null || afterDict.Count < beforeDict.Count)
            {
                return;
            }

            foreach (KeyValuePair<string, string> d in afterDict)
            {
                if (!beforeDict.ContainsKey(d.Key))
                {
                    newDevices.Add(d.Key);
                }
            }
        }
            
    }
}
