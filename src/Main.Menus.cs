/*
 * Carries out the main window's commands from the menu, toolbar and tree context menu, writes
 * edited configuration to a device over a serial link, and keeps the device tree in step with
 * Windows device-change messages. writeMain checks the shown fields, connects at 115200 baud,
 * sends either one packed request or one request per edited element, and leaves each wait to
 * writeCP, which polls the shared apsInfo.cpWrite flag. Incoming bytes reach ReadUSBData on the
 * serial port's event thread, are joined to any bytes held in rxPending and go on to
 * ProcessUSBData. window_SourceInitialized hooks WndProc before window_Loaded registers for HID
 * interface notifications, and OnDeviceChange then refreshes the tree when a supported device
 * arrives or is removed. Most click handlers read the tree selection and pass it on to a matching
 * ...Main method.
 */
#define DEBUG

using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Win32;
using accyUtils;
using apsUtils;
using accycp;

namespace Accessory.Programming.Software
{
    public partial class Main : Window
    {
        /// <summary>
        /// Works in two passes over codeplug.cpDict. The first copies the shown numeric controls
        /// into each element's value and rejects malformed hex text before any port is opened. The
        /// second connects and writes. Success depends only on apsInfo.cpWrite after the last
        /// writeCP call, and the finally block disconnects on every path out of the try, including
        /// the early returns.
        /// </summary>
        private void writeMain()
        {
            try
            {
                // Only a device node counts as a valid selection; a group or type node, or no
                // selection, gives null here.
                DeviceNode devNode = mainTrv.SelectedItem as DeviceNode;
                if (devNode == null)
                {
                    // The panel is closed after the message, and the finally block still runs
                    // before the return takes effect.
                    CustomMessageBox.Show("Selected device is not valid or no longer connected." + Environment.NewLine + "Please reset and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                    closeMain();
                    return;
                }
                // The product ID is cut to one byte. That byte indexes configInfo and
                // codeplug.cpItemsCount and is compared with each element's product field in both
                // passes.
                apsInfo.product = (byte)devNode.Product.ProductID;

                foreach (KeyValuePair<string, Element> kvp in codeplug.cpDict)
                {
                    // An element belongs either to a single product or to every product through
                    // ALL_PRODUCTS; elements for other products are skipped here and in the write
                    // loop.
                    if (kvp.Value.product == apsInfo.product || kvp.Value.product == ALL_PRODUCTS)
                    {
                        if (kvp.Value.show)
                        {
                            if (kvp.Value.type == "NumericUpDown")
                            {
                                NumericUpDown nud = (NumericUpDown)kvp.Value.control;
                                // A value outside the control's range is not copied, so the
                                // element keeps whatever value array it already had.
                                if ((nud.Value >= nud.Minimum) && (nud.Value <= nud.Maximum))
                                {
                                    // Rounds up to the next multiple of step and writes the result
                                    // back into the control. Example: value 7 and step 5 give 7 %
                                    // 5 = 2, so 5 - 2 = 3 is added and the value becomes 10.
                                    if ((nud.Value % kvp.Value.step) != 0)
                                        nud.Value += (int)(kvp.Value.step - (nud.Value % kvp.Value.step));
                                    // A new one-item array replaces the old one, so the later pack
                                    // or per-element write reads the control's value after
                                    // rounding.
                                    kvp.Value.value = new decimal[1];
                                    kvp.Value.value[0] = nud.Value;
                                }
                            }
                            else if (kvp.Value.type == "HexNumericUpDown")
                            {
                                HexUpDown hud = (HexUpDown)kvp.Value.control;
                                // Same range test and round-up as the decimal control, with the
                                // added amount cast to uint for the hex control.
                                if ((hud.Value >= hud.Minimum) && (hud.Value <= hud.Maximum))
                                {
                                    if ((hud.Value % kvp.Value.step) != 0)
                                        hud.Value += (uint)(kvp.Value.step - (hud.Value % kvp.Value.step));
                                    kvp.Value.value = new decimal[1];
                                    kvp.Value.value[0] = hud.Value;
                                }
                            }
                            else if (kvp.Value.type == "TextBox" && kvp.Value.edit && configInfo[apsInfo.product].acmpVer != 0)
                            {
                                // Text sent on its own is checked before any request goes out, so
                                // a bad field leaves the device as it was.
                                string text = System.Text.RegularExpressions.Regex.Replace(((System.Windows.Controls.TextBox)kvp.Value.control).Text.Replace("0x", ""), @"\s+", "");
                                // Example: "0x12 34" loses the prefix and the space to become
                                // "1234", four digits, so it passes. "123" has three digits and
                                // stops the write before anything is sent.
                                if ((text.Length > 0) && ((text.Length % 4) != 0))
                                {
                                    CustomMessageBox.Show("Field: " + kvp.Value.label + " has invalid data!!!", "Test Commander", MessageBoxButton.OK, MessageBoxImage.Error);
                                    return;
                                }
                            }
                        }
                    }
                }

                if (devNode != null)
                {
                    // connect to device.
                    bool foundDevice = false;
                    // Opens the node's port at 115200 baud, 8 data bits, no parity and one stop
                    // bit, and stores the open device in currentDevice through the ref argument.
                    foundDevice = AccyUtils.ConnectRS232(ref currentDevice, devNode.PortName, 115200, 8, System.IO.Ports.Parity.None, System.IO.Ports.StopBits.One);
                    if (foundDevice)
                    {
                        // register ReadData handler
                        currentDevice.dataReceivedEvent += new System.IO.Ports.SerialDataReceivedEventHandler(ReadUSBData);
                        // Products with ACMP version 0 take the whole codeplug in a single
                        // request. Any other version takes one request per edited element, each
                        // tagged with that version.
                        if (configInfo[apsInfo.product].acmpVer == 0)
                        {
                            // pack current codeplug data into a byte array, add common ACMP header, and write to device.
                            byte[] cp = new byte[codeplug.cpItemsCount[apsInfo.product] * 5];
                            codeplug.packCodeplugData(apsInfo.product, ref cp);
                            // One leading byte holds 0x85 ahead of the packed items; the
                            // per-element records below start with the same byte.
                            byte[] acmpData = new byte[1 + cp.Length];
                            AccyUtils.writeByte(acmpData, 0, 0x85);
                            AccyUtils.copyByteArr(acmpData, 1, cp, 0, cp.Length);

                            // The request buffer is 9 bytes longer than its payload, which leaves
                            // room for what ConstructACMPRequest adds. The fourth argument, 0x00
                            // here, is where the other branch passes acmpVer, so it matches this
                            // branch's version.
                            byte[] acmpReq = new byte[9 + acmpData.Length];
                            AccyUtils.ConstructACMPRequest(acmpReq, 0x00, 0x00, 0x00, acmpData);

                            // The whole request is written to debug output as hex before it is
                            // sent.
                            System.Diagnostics.Debug.WriteLine("TX: " + AccyUtils.ByteArrayToHexString(acmpReq));

                            // Cleared so that only an acknowledgement of this request can set it;
                            // writeCP clears it again just before sending.
                            apsInfo.cpWrite = false;
                            // write codeplug to device.
                            writeCP(devNode, acmpReq);
                        }
                        else
                        {
                            // These are declared outside the loop but reassigned for each element
                            // before they are used, so nothing carries over from one element to
                            // the next.
                            byte[] data = null;
                            string hexText = String.Empty;
                            // Elements are sent one request at a time, in dictionary order. Only
                            // elements flagged edit for the current product or for every product
                            // are sent.
                            foreach (KeyValuePair<string, Element> kvp in codeplug.cpDict)
                            {
                                Element element = kvp.Value;
                                // Unlike the first pass, this test ignores show, so hidden
                                // elements flagged edit are sent as well. Hidden text fields are
                                // therefore checked only here, after connecting.
                                if (element.edit && (element.product == apsInfo.product || element.product == ALL_PRODUCTS))
                                {
                                    // The element's tag goes to debug output, which shows how far
                                    // the loop got when a later request fails.
                                    System.Diagnostics.Debug.WriteLine(element.tag);
                                    if (element.type == "TextBox")
                                    {
                                        System.Windows.Controls.TextBox textBox = (System.Windows.Controls.TextBox)element.control;
                                        hexText = textBox.Text.Replace("0x", "");
                                        hexText = System.Text.RegularExpressions.Regex.Replace(hexText, @"\s+", "");
                                        // Non-empty text must be a whole number of 16-bit words,
                                        // which means a multiple of 4 hex digits. Shown fields were
                                        // checked before connecting; on failure the whole write
                                        // stops. Empty text passes this check.
                                        if ((hexText.Length > 0) && ((hexText.Length % 4) != 0))
                                        {
                                            CustomMessageBox.Show("Field: " + element.label + " has invalid data!!!", "Test Commander", MessageBoxButton.OK, MessageBoxImage.Error);
                                            return;
                                        }
                                        data = AccyUtils.HexStringToByteArray(hexText);
                                    }
                                    else
                                    {
                                        // Every element type other than TextBox is sent as four
                                        // bytes that writeUInt32 fills from value[0]. The decimal
                                        // is cast to uint, so a shown numeric control sends its
                                        // rounded whole value.
                                        data = new byte[4];
                                        AccyUtils.writeUInt32(data, 0, (uint)element.value[0]);
                                    }
                                    byte[] cp = null;
                                    if (data != null)
                                    {
                                        // Each record has a 5-byte head followed by the payload:
                                        // the 0x85 byte, the element index as a UInt16 at offset 1
                                        // and the payload length as a UInt16 at offset 3. Example:
                                        // a numeric element gives 4 data bytes, a 9-byte record
                                        // and an 18-byte request.
                                        cp = new byte[5 + data.Length];
                                        AccyUtils.writeByte(cp, 0, 0x85);
                                        AccyUtils.writeUInt16(cp, 1, element.index);
                                        AccyUtils.writeUInt16(cp, 3, (ushort)data.Length);
                                        AccyUtils.copyByteArr(cp, 5, data, 0, data.Length);
                                    }
                                    else
                                    {
                                        // When no data array was produced, the record is the
                                        // 5-byte head alone, with length 0 and no payload.
                                        cp = new byte[5];
                                        AccyUtils.writeByte(cp, 0, 0x85);
                                        AccyUtils.writeUInt16(cp, 1, element.index);
                                        AccyUtils.writeUInt16(cp, 3, 0);
                                    }
                                    // The version comes from configInfo for this product and is
                                    // nonzero in this branch, which tells the device to expect one
                                    // element per request.
                                    byte[] acmpReq = new byte[9 + cp.Length];
                                    AccyUtils.ConstructACMPRequest(acmpReq, 0x00, 0x00, configInfo[apsInfo.product].acmpVer, cp);

                                    // Reset before each element; the write stops at the first
                                    // element that is not acknowledged, so every element decides
                                    // the success message.
                                    apsInfo.cpWrite = false;
                                    writeCP(devNode, acmpReq);
                                    if (!apsInfo.cpWrite)
                                    {
                                        break;
                                    }
                                }
                            }
                        }

                        // True only when every write was acknowledged within writeCP's wait.
                        // Otherwise the user is told, and the finally block does the cleanup.
                        if (apsInfo.cpWrite)
                        {
                            // deregister ReadData handler
                            currentDevice.dataReceivedEvent -= new System.IO.Ports.SerialDataReceivedEventHandler(ReadUSBData);
                            // disconnect
                            AccyUtils.DisconnectRS232(ref currentDevice);
                            // On success the serial handler is removed and the port closed before
                            // the message box opens, so the port is free while the box is shown.
                            CustomMessageBox.Show(MainHandler.WPFHandler, "The configuration was written to the device successfully.", "APS", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            // Reached when a writeCP wait ended without the flag being set. In the
                            // per-element branch this is the element that stopped the loop.
                            CustomMessageBox.Show(MainHandler.WPFHandler, "The device did not acknowledge the configuration.  Please reconnect USB cable and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        // ConnectRS232 returned false, so nothing was sent. The finally block
                        // still checks currentDevice.
                        CustomMessageBox.Show(MainHandler.WPFHandler, "Unable to connect to device.  Please reconnect USB cable and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception oops)
            {
                // Any exception ends the write, including one from packing, from the hex
                // conversion or from a cast of a control. Details go to debug output, and the user
                // sees the message through the dispatcher.
                System.Diagnostics.Debug.WriteLine(oops.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + oops.StackTrace);

                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate()
                {
                    CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + oops.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
            finally // allways executes, regardless if an exception is thrown or not
            {
                // cleanup
                if (currentDevice != null && currentDevice.isDeviceConnected())
                {
                    // Covers the paths that skip the disconnect above: a missing acknowledgement,
                    // the return after a bad hex field and any exception. On success the
                    // disconnect above has already run.
                    currentDevice.dataReceivedEvent -= new System.IO.Ports.SerialDataReceivedEventHandler(ReadUSBData);
                    AccyUtils.DisconnectRS232(ref currentDevice);
                }
            }
        }

        /// <summary>
        /// Sends one request and blocks the calling thread until apsInfo.cpWrite becomes true or
        /// the wait runs out. It does not say which happened, so callers read apsInfo.cpWrite
        /// afterwards. Products whose configInfo entry sets sendFactoryTest are first put into test
        /// mode, with a 500 ms pause before the write.
        /// </summary>
        private void writeCP(DeviceNode devNode, byte[] acmpReq)
        {
            if (Main.configInfo[devNode.Product.ProductID].sendFactoryTest)
            { 
                AccyUtils.EnterAtmelTestMode(currentDevice);
                System.Threading.Thread.Sleep(500);
            }
            // Cleared just before sending so that a flag left set by an earlier request cannot end
            // this wait early.
            apsInfo.cpWrite = false;
            // The flag is never set in this method; this loop only reads it while the serial
            // receive event runs on another thread.
            AccyUtils.WriteAtmelCodeplug(currentDevice, acmpReq);
            System.Diagnostics.Debug.WriteLine("TX: " + AccyUtils.ByteArrayToHexString(acmpReq));

            // 5 second delay.
            for (int index = 0; index < 50; ++index)
            {
                // Polls every 100 ms, up to 50 times. If an acknowledgement sets the flag after
                // 250 ms, the loop ends after the third sleep; with no acknowledgement it returns
                // after the fiftieth.
                System.Threading.Thread.Sleep(100);
                if (apsInfo.cpWrite)
                    break;
            }
        }

        /// <summary>
        /// Asks the user to clear pairings and make the device discoverable. On OK it disables the
        /// discover menu, runs the search on the UI thread and rebuilds the BLUETOOTH branch of the
        /// tree with one group per device found. Cancel changes nothing.
        /// </summary>
        private void discoverBTMain()
        {
        	try {
                MessageBoxResult result = System.Windows.MessageBoxResult.None;
                result = CustomMessageBox.Show("Clear all pairing information on the device. " + Environment.NewLine + "Put the device in Discoverable mode and click OK when ready.", "APS", MessageBoxButton.OKCancel, MessageBoxImage.Information);
                if (result == System.Windows.MessageBoxResult.OK)
                {
                    // The menu stays disabled until the delegate below finishes, which blocks a
                    // second search from starting during this one.
                    discoverBTMen.IsEnabled = false;
                	UpdateStatusBar("DISCOVERING NEW BLUETOOTH DEVICES...", System.Windows.Media.Brushes.Green);
                	// Invoke blocks until the delegate has run on the UI thread. Background
                	// priority lets pending rendering, such as the status text just set, happen
                	// before the search holds the thread.
                	this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, 
            			new Action(delegate {
            		                              			// The list is emptied first so that it holds only
            		                              			// the results of this search.
            		                              			btDeviceList.Clear();
            		                              			
            		                              			// check if Bluetooth is enabled.
            		                              			if (accyBluetooth.AccyBluetooth.BluetoothIsEnabled()) {
            		                              				// The list is replaced by the result of the first
            		                              				// DiscoverDevices call. The second call, with
            		                              				// different flags, gives btPaired, and each of its
            		                              				// devices is appended when Contains does not already
            		                              				// find it in the list.
            		                              				btDeviceList = accyBluetooth.AccyBluetooth.DiscoverDevices(true, true, false, false);
                    
                                                                List<InTheHand.Net.Sockets.BluetoothDeviceInfo> btPaired = accyBluetooth.AccyBluetooth.DiscoverDevices(false, false, false, true);
                                                                foreach (InTheHand.Net.Sockets.BluetoothDeviceInfo btDevice in btPaired)
                                                                {
                                                                    if (!btDeviceList.Contains(btDevice))
                                                                        btDeviceList.Add(btDevice);
                                                                }

                                                                // The tree is rebuilt when the inquiry or the paired
                                                                // list gave at least one device. Otherwise the "no new
                                                                // devices" message is shown.
                                                                if (btDeviceList.Count > 0)
                                                                {
            		                              				    // Create APX tree view menu
            		                              				    TypeNode btType = null;
            		                              				    // The BLUETOOTH type node is looked up by its text
            		                              				    // and created under rootNode only the first time, so
            		                              				    // repeated searches reuse one node.
            		                              				    foreach (TypeNode type in rootNode.Types) {
            		                              					    if (type.Text == "BLUETOOTH") {
            		                              						    btType = type;
            		                              						    break;
            		                              					    }
            		                              				    }
                        
            		                              				    if (btType == null) {
            		                              					    btType = new TypeNode();
            		                              					    btType.Text = "BLUETOOTH";
            		                              					    btType.IconPath = "Images\\bluetooth.png";
            		                              					    btType.Parent = rootNode;
            		                              					    rootNode.Types.Add(btType);
            		                              				    }
                        
            		                              				    // Old groups are removed, so devices from an earlier
            		                              				    // search that were not found this time drop out of
            		                              				    // the tree.
            		                              				    btType.Groups.Clear();
                                                                    for (int index = 0; index < btDeviceList.Count; index++)
                        		                              	    {
                        		                              		    GroupNode btGroup = new GroupNode();	
                        		                              		    btGroup.Parent = btType;
                        		                              		    // Each group shows the device name with its address
                        		                              		    // formatted by MacWithColons in brackets, and keeps
                        		                              		    // the raw address in BtAddress for later use.
                        		                              		    btGroup.Text = btDeviceList[index].DeviceName + " [" + AccyUtils.MacWithColons(btDeviceList[index].DeviceAddress.ToString()) + "]";
                        		                              		    btGroup.IconPath = "Images\\APX_7000.jpg";
                        		                              		    btGroup.BtAddress = btDeviceList[index].DeviceAddress;
                        		                              		    btType.Groups.Add(btGroup);
                        		                              	    }
                                                                }
                                                                else
                                                                {
                                                                    CustomMessageBox.Show("No new Bluetooth devices found.  Try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Information);
                                                                    // The tree is refreshed even when nothing was found.
                                                                    UpdateTreeView();
                                                                }
            		                              			}
            		                              			else
            		                              				CustomMessageBox.Show("Bluetooth is disabled or unsupported on this PC." + Environment.NewLine + "Please enable Bluetooth and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            		                              			
            		                              			// Runs after the found, not-found and
            		                              			// Bluetooth-disabled paths, always inside the
            		                              			// delegate.
            		                              			discoverBTMen.IsEnabled = true;
            		                              			UpdateStatusBar("", null);
            		                              		}));
                }
            }
            catch (Exception oops)
            {
                // Errors here go only to debug output; the dispatcher call shows nothing to the
                // user.
                System.Diagnostics.Debug.WriteLine(oops.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + oops.StackTrace);

                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate()
                {
                    ;
                }));
            }
        }

        /// <summary>
        /// Returns the window to its idle layout: clears the right panel, re-enables the left tabs
        /// and the discover menu, refreshes the tree and toolbar, and disables Close. While an
        /// upgrade or a log retrieval reports itself running, only a warning is shown and nothing
        /// changes.
        /// </summary>
        private void closeMain()
        {
        	try
        	{
	            if (!Upgrade.getOverallUpgradeStatus() && !RetrieveLog.getRetrieveLogStatus())
	            {
		            CleanUpRightPanel();
		            leftTabCtrl.IsEnabled = true;
                    discoverBTMen.IsEnabled = true;
		            UpdateTreeView();
		            ResetMenuToolBar();
		            // Close is disabled last, after ResetMenuToolBar, so the reset cannot turn it
		            // back on.
		            closeMen.IsEnabled = false;
	            }
	            else
	            {
	                CustomMessageBox.Show("Current operation is in progress!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Warning);
	            }
        	}
        	catch (Exception oops)
        	{
        		System.Diagnostics.Debug.WriteLine(oops.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + oops.StackTrace);
				
				this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
			                                                                                              {;}));
        	}
        }

        public bool rightTabOpen()
        {
	        try
	        {
				// Finds the tab control by its XAML name. If the name does not resolve to a
				// TabControl, t is null, the Items access throws and the catch returns false.
				System.Windows.Controls.TabControl t = this.FindName("rightTabCtrl") as System.Windows.Controls.TabControl;
				// True when at least one tab is open; an empty tab control gives false.
				if (t.Items.Count > 0)
					return true;
	        	return false;
	        }
	        catch (Exception oops)
	        {
        		System.Diagnostics.Debug.WriteLine(oops.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + oops.StackTrace);
				
				this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
			                                                                                              {;}));
				return false;
	        }
        }

        /// <summary>
        /// Builds seven context-menu items with fixed headers and attaches a click handler to each.
        /// The upgrade and upgrade-all handlers read the clicked item's Tag and compare it with a
        /// tree node's Text, so whoever shows these items has to set Tag to that text.
        /// </summary>
        public void CreateContextMenuItems()
        {
			try
    		{        	
		        miUpgradeAll = new System.Windows.Controls.MenuItem();
		        miUpgradeAll.Header = "Upgrade All Devices";
		        miUpgradeAll.Click += new RoutedEventHandler(miUpgradeGroup_Click);
		
		        miUpgrade = new System.Windows.Controls.MenuItem();
		        miUpgrade.Header = "Upgrade";
		        miUpgrade.Click += new RoutedEventHandler(miUpgrade_Click);
		        
		        miRetrieveLog = new System.Windows.Controls.MenuItem();
		        miRetrieveLog.Header = "Retrieve Log";
		        miRetrieveLog.Click += new RoutedEventHandler(miRetrieveLog_Click);
		
		        miIdentify = new System.Windows.Controls.MenuItem();
		        miIdentify.Header = "Identify";
		        miIdentify.Click += new RoutedEventHandler(miIdentify_Click);
		
		        miInformation = new System.Windows.Controls.MenuItem();
		        miInformation.Header = "Information";
		        miInformation.Click += new RoutedEventHandler(miInformation_Click);
		
                miConfiguration = new System.Windows.Controls.MenuItem();
                miConfiguration.Header = "Configuration";
                miConfiguration.Click += new RoutedEventHandler(miConfiguration_Click);
                
                miAudio = new System.Windows.Controls.MenuItem();
                miAudio.Header = "Audio";
                miAudio.Click += new RoutedEventHandler(miAudio_Click);
            }
            catch (Exception oops)
        	{
        		System.Diagnostics.Debug.WriteLine(oops.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + oops.StackTrace);
				
				this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
			                                                                                              {;}));
        	}
        }


        /// <summary>
        /// Walks every type, group and device and upgrades the first device whose Text equals the
        /// clicked item's Tag. With duplicate texts the first in tree order wins, and a Tag that
        /// matches no device does nothing.
        /// </summary>
        private void miUpgrade_Click(object sender, RoutedEventArgs e)
        {
        	try 
        	{
		        // A null Tag throws here, and the catch writes it to debug output.
		        string strDevice = ((System.Windows.Controls.MenuItem)(e.Source)).Tag.ToString();
		        foreach (TypeNode type in rootNode.Types)
		        {
		            foreach (GroupNode group in type.Groups)
		            {
		                foreach (DeviceNode device in group.Devices)
		                {
		                    if (device.Text.Equals(strDevice))
		                	{
		                    	upgradeDeviceMain(device);
	                            return;
		                    }
		                }
		            }
		        }
	        }
        	catch (Exception oops)
        	{
        		System.Diagnostics.Debug.WriteLine(oops.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + oops.StackTrace);
				
				this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
			                                                                                              {;}));
        	}
		}
		
		private void miRetrieveLog_Click(object sender, RoutedEventArgs e)
        {
        	try
        	{
        		// Acts only when a device node is selected; a group or type selection does
        		// nothing.
        		DeviceNode devNode = null;
                devNode = mainTrv.SelectedItem as DeviceNode;
                if (devNode != null)
                {
                    retrieveLogMain(devNode);
                }
        	}
        	catch (Exception oops)
        	{
        		System.Diagnostics.Debug.WriteLine(oops.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + oops.StackTrace);
				
				this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
			                                                                                              {;}));
        	}
        }

        private void miIdentify_Click(object sender, RoutedEventArgs e)
        {
	        identifyMain();
        }

        private void miInformation_Click(object sender, RoutedEventArgs e)
        {
	        informationMain();
        }

        private void miConfiguration_Click(object sender, RoutedEventArgs e)
        {
	        try
        	{
                // configurationMain takes no node; the selection check only decides whether it
                // runs.
                DeviceNode devNode = null;
                devNode = mainTrv.SelectedItem as DeviceNode;
                if (devNode != null)
                {
                	configurationMain();
                }
	        }
        	catch (Exception oops)
        	{
        		System.Diagnostics.Debug.WriteLine(oops.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + oops.StackTrace);
				
				this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
			                                                                                              {;}));
        	}
        }
        
        private void miAudio_Click(object sender, RoutedEventArgs e)
        {
	        audioMain();
        }

        /// <summary>
        /// Group counterpart of miUpgrade_Click: the first group, in any type, whose Text equals
        /// the Tag is upgraded as a whole.
        /// </summary>
        private void miUpgradeGroup_Click(object sender, RoutedEventArgs e)
        {
			string strGroup = ((System.Windows.Controls.MenuItem)(e.Source)).Tag.ToString();
	        foreach (TypeNode type in rootNode.Types)
	        {
	            foreach (GroupNode group in type.Groups)
	            {
	                if (group.Text.Equals(strGroup))
	                {
	                	upgradeGroupMain(group);
	                    return;
	                }
	            }
	        }
		}
		
        private void menClose_Click(object sender, RoutedEventArgs e)
        {
	        closeMain();
        }

        private void menUpgrade_Click(object sender, RoutedEventArgs e)
        {
	        try
	        {
	            // A selected group is upgraded as a whole and takes priority. Otherwise a selected
	            // device is upgraded alone, and any other selection does nothing.
	            GroupNode group = mainTrv.SelectedItem as GroupNode;
	            if (group != null)
	            {
	                upgradeGroupMain(group);
	                return;
	            }
	            else
	            {
	                DeviceNode device = mainTrv.SelectedItem as DeviceNode;
	                if (device != null)
	                {
	                    upgradeDeviceMain(device);
	                }
	            }
	        }
        	catch (Exception oops)
        	{
        		System.Diagnostics.Debug.WriteLine(oops.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + oops.StackTrace);
				
				this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
			                                                                                              {;}));
        	}
        }

        private void menRetrieveLog_Click(object sender, RoutedEventArgs e)
        {
	        try
        	{
                // Same selection rule as the context-menu log retrieval: only a device node starts
                // it.
                DeviceNode devNode = null;
                devNode = mainTrv.SelectedItem as DeviceNode;
                if (devNode != null)
                {
                	retrieveLogMain(devNode);
                }
	        }
        	catch (Exception oops)
        	{
        		System.Diagnostics.Debug.WriteLine(oops.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + oops.StackTrace);
				
				this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
			                                                                                              {;}));
        	}
        }

        private void menIdentify_Click(object sender, RoutedEventArgs e)
        {
	        identifyMain();
        }

        private void menInformation_Click(object sender, RoutedEventArgs e)
        {
	        informationMain();
        }

        private void menExit_Click(object sender, RoutedEventArgs e)
        {
	        // The menu exit passes null for the closing arguments; only window_Closing passes real
	        // ones.
	        exitMain(null);
        }

        private void menAbout_Click(object sender, RoutedEventArgs e)
        {
	        aboutMain();
        }

        private void menHelp_Click(object sender, RoutedEventArgs e)
        {
	        helpMain();
        }

        private void tbUpgradeBtn_Click(object sender, RoutedEventArgs e)
        {
	        try
	        {
	            // Same rule as the Upgrade menu: group first, then device.
	            GroupNode group = mainTrv.SelectedItem as GroupNode;
	            if (group != null)
	            {
	                upgradeGroupMain(group);
	                return;
	            }
	            else
	            {
	                DeviceNode device = mainTrv.SelectedItem as DeviceNode;
	                if (device != null)
	                {
	                    upgradeDeviceMain(device);
	                }
	            }
	        }
        	catch (Exception oops)
        	{
        		System.Diagnostics.Debug.WriteLine(oops.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + oops.StackTrace);
				
				this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
			                                                                                              {;}));
        	}
        }

        private void tbRetLogBtn_Click(object sender, RoutedEventArgs e)
        {
	        try
        	{
                // Only a selected device node starts log retrieval from the toolbar.
                DeviceNode devNode = null;
                devNode = mainTrv.SelectedItem as DeviceNode;
                if (devNode != null)
                {
                	retrieveLogMain(devNode);
                }
	        }
        	catch (Exception oops)
        	{
        		System.Diagnostics.Debug.WriteLine(oops.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + oops.StackTrace);
				
				this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
			                                                                                              {;}));
        	}
        }

        private void tbIdentifyBtn_Click(object sender, RoutedEventArgs e)
        {
	        identifyMain();
        }

        private void tbInformationBtn_Click(object sender, RoutedEventArgs e)
        {
	        informationMain();
        }

        private void tbAboutBtn_Click(object sender, RoutedEventArgs e)
        {
	        aboutMain();
        }

        private void tbHelpBtn_Click(object sender, RoutedEventArgs e)
        {
	        helpMain();
        }

        private void tbExitBtn_Click(object sender, RoutedEventArgs e)
        {
	        // Like the Exit menu, the toolbar button passes null because no closing event is
	        // involved.
	        exitMain(null);
        }

        /// <summary>
        /// SourceInitialized is the first point where the window has an HWND, so the WndProc hook
        /// is added here. WPF raises it before Loaded, so the hook is in place before window_Loaded
        /// registers for notifications.
        /// </summary>
        private void window_SourceInitialized(object sender, EventArgs e)
        {
	        try
	        {
		        System.IntPtr handle = (new System.Windows.Interop.WindowInteropHelper(this)).Handle;
		        // The hook sees every message sent to this window; WndProc picks out
		        // WM_DEVICECHANGE.
		        System.Windows.Interop.HwndSource.FromHwnd(handle).AddHook(new System.Windows.Interop.HwndSourceHook(WndProc));
	        }
        	catch (Exception oops)
        	{
        		System.Diagnostics.Debug.WriteLine(oops.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + oops.StackTrace);
				
				this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
			                                                                                              {;}));
        	}
        }

        private void window_Loaded(object sender, RoutedEventArgs e)
        {
            // Registration needs the window handle, which exists by the time Loaded fires.
            RegisterDeviceNotification();
        }

        private void window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
	        try
	        {
	        	// The closing arguments go to exitMain, so closing the window runs the same code
	        	// as the Exit menu and toolbar.
	        	exitMain(e);
	        }
        	catch (Exception oops)
        	{
        		System.Diagnostics.Debug.WriteLine(oops.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + oops.StackTrace);
				
				this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
			                                                                                              {;}));
        	}
        }

        /// <summary>
        /// Asks Windows to send WM_DEVICECHANGE to this window for HID device interfaces, using a
        /// DEV_BROADCAST_DEVICEINTERFACE filter copied into unmanaged memory. If the returned
        /// handle is zero, registration failed and the Win32 error code is shown as the message.
        /// </summary>
        private void RegisterDeviceNotification()
        {
            try
            {
                AccyUtils.Win32.DEVICE_BROADCAST_DEVICEINTERFACE devBroadcastDevInterface = new AccyUtils.Win32.DEVICE_BROADCAST_DEVICEINTERFACE();
                int size = System.Runtime.InteropServices.Marshal.SizeOf(devBroadcastDevInterface);

                // Set the total size of the structure to return.
                devBroadcastDevInterface.dbcc_size = size;

                // Set the structure type as device interface.
                devBroadcastDevInterface.dbcc_devicetype = AccyUtils.Win32.DBT_DEVTYP_DEVICEINTERFACE;

                // Reserved.
                devBroadcastDevInterface.dbcc_reserved = 0;

                // Set the GUID 
                devBroadcastDevInterface.dbcc_classguid = AccyUtils.Win32.GUID_DEVINTERFACE_HID;

                // Name - can be ignored when setting the GUID.
                devBroadcastDevInterface.dbcc_name = 0;

                // Allocate some memory for the buffer used to the send to Windows. 
                IntPtr devBroadcastDevInterfaceBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);

                // Copy the data from our structure to unmanaged memory.
                System.Runtime.InteropServices.Marshal.StructureToPtr(devBroadcastDevInterface, devBroadcastDevInterfaceBuffer, true);

                // The handle comes from the same window WndProc was hooked into, so the
                // notifications reach that hook.
                IntPtr hwnd = (new System.Windows.Interop.WindowInteropHelper(this)).Handle;
                IntPtr devNotificationHandle = AccyUtils.Win32.RegisterDeviceNotification(hwnd, devBroadcastDevInterfaceBuffer, AccyUtils.Win32.DEVICE_NOTIFY_WINDOW_HANDLE);
                // Windows keeps its own copy of the filter, so the buffer is freed at once.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(devBroadcastDevInterfaceBuffer);
                // A failure is reported but not retried.
                if (devNotificationHandle == IntPtr.Zero)
                {
	                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
                        new Action(delegate() {
                            CustomMessageBox.Show(AccyUtils.Win32.GetLastError().ToString(), "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    ));
                }
            }
            catch (Exception oops)
			{
				System.Diagnostics.Debug.WriteLine(oops.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + oops.StackTrace);
				
				this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
			                                                                                              {;}));
			}
		}

		/// <summary>
		/// Message hook: only WM_DEVICECHANGE is handled and marked handled. Every other message
		/// passes on with handled left as received, and the return value is always zero.
		/// </summary>
		private IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			try
			{
			    switch (msg)
			    {
			    	case AccyUtils.Win32.WM_DEVICECHANGE:
			    		OnDeviceChange(ref msg, wParam, lParam);
				        handled = true;
			      		break;
		    	}
		    }
			catch (Exception oops)
			{
				System.Diagnostics.Debug.WriteLine(oops.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + oops.StackTrace);

				this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
			                                                                                              {;}));
			}
		
		    return IntPtr.Zero;
		}

		/// <summary>
		/// On arrival or complete removal of a device interface, decides from the interface path
		/// whether the device is supported. If it is, the tree and toolbar are refreshed, and a
		/// removal also disconnects currentDevice and sets currentDeviceReset.
		/// </summary>
		private void OnDeviceChange(ref int msg, IntPtr WParam, IntPtr LParam)
        {
            try
            {
                // WParam carries the event code; codes other than arrival and removal-complete,
                // such as removal queries, are ignored.
                int id = (int)WParam;

                if ((id == AccyUtils.Win32.DBT_DEVICEARRIVAL) || (id == AccyUtils.Win32.DBT_DEVICEREMOVECOMPLETE))
                {
                    AccyUtils.Win32.DEVICE_BROADCAST_HEADER hdr = (AccyUtils.Win32.DEVICE_BROADCAST_HEADER)System.Runtime.InteropServices.Marshal.PtrToStructure(LParam, typeof(AccyUtils.Win32.DEVICE_BROADCAST_HEADER));

                    int size = System.Runtime.InteropServices.Marshal.ReadInt32(LParam, 0);
                    // Offset 4 holds dbcc_devicetype, which follows the 4-byte size field in every
                    // broadcast header. Only device-interface broadcasts are read further.
                    int devicetype = System.Runtime.InteropServices.Marshal.ReadInt32(LParam, 4);

                    string name = "";

                    if (devicetype == AccyUtils.Win32.DBT_DEVTYP_DEVICEINTERFACE)
                    {
                        AccyUtils.Win32.DEVICE_BROADCAST_DEVICEINTERFACE2 devBroadcastDevInterface = (AccyUtils.Win32.DEVICE_BROADCAST_DEVICEINTERFACE2)System.Runtime.InteropServices.Marshal.PtrToStructure(LParam, typeof(AccyUtils.Win32.DEVICE_BROADCAST_DEVICEINTERFACE2));

                        // The name is upper-cased, so the matches below work on the upper-case
                        // form.
                        name = new string(devBroadcastDevInterface.dbcc_name).ToUpper();

                        // Example: a path of the form \\?\HID#VID_AAAA&PID_BBBB#INSTANCE#{GUID}
                        // splits into four parts, with VID_AAAA&PID_BBBB at index 1 and INSTANCE
                        // at index 2. A path with fewer than three parts throws at the next line,
                        // and the catch handles it.
                        string[] usbDeviceProperties = name.Split("#".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                        string revID = AccyUtils.GetUSBRevisionIDFromRegistry(usbDeviceProperties[1], usbDeviceProperties[2]);
                        // A supported device is keyed by the VID/PID part, then "&", then the
                        // revision ID read from the registry. The second test accepts one fixed ID
                        // string in the name without any registry match.
                        if (supDevicesDict.ContainsKey((usbDeviceProperties[1] + "&" + revID)) || name.Contains("VID_03EB&PID_2FF6"))
                        {
                            if (id == AccyUtils.Win32.DBT_DEVICEREMOVECOMPLETE)
                            {
                                currentDeviceReset = true;
                                // The flag and disconnect follow the removal of any supported
                                // device, not only the one in currentDevice.
                                AccyUtils.DisconnectRS232(ref currentDevice);
                            }

                            if (!Upgrade.getOverallUpgradeStatus())
                            {
                                // While an upgrade runs, the tree and toolbar are left unchanged.
                                UpdateTreeView();
                                ResetMenuToolBar();
                            }
                        }
                    }
                }
            }
            catch (Exception oops)
            {
                // This one exception, matched by its exact message text after trimming, is dropped
                // without any output; every other exception goes to debug output.
                if (oops.Message.Trim() == "This BackgroundWorker is currently busy and cannot run multiple tasks concurrently.")
                {
                    ;
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine(oops.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + oops.StackTrace);
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate()
                    {

                        ;
                    }));
                }
            }
        }
        
        /// <summary>
        /// Serial data handler attached in writeMain; SerialPort raises it on a worker thread, not
        /// the UI thread. After a 20 ms pause it reads every byte waiting, puts them after the
        /// bytes held in rxPending and passes the whole buffer to ProcessUSBData.
        /// </summary>
        private void ReadUSBData(object sender, EventArgs ea)
        {
            try
            {
                int buffLen = 0;
                byte[] rxBuff = null;
                // The pause lets more of a reply arrive before BytesToRead is sampled.
                System.Threading.Thread.Sleep(20);
                if ((buffLen = ((System.IO.Ports.SerialPort)sender).BytesToRead) > 0)
                {
                    // The bytes of a frame that a former event left unfinished come first.
                    rxBuff = new byte[rxPending.Length + buffLen];
                    // Example: 3 pending bytes and 10 waiting give a 13-byte buffer, with the
                    // pending bytes at 0 to 2 and the new read starting at offset 3.
                    Array.Copy(rxPending, rxBuff, rxPending.Length);
                    ((System.IO.Ports.SerialPort)sender).Read(rxBuff, rxPending.Length, buffLen);
                    // rxPending is emptied before processing, so any bytes kept for the next event
                    // must be stored during or after ProcessUSBData.
                    rxPending = new byte[0];
                    if (rxBuff != null)
                    {
                        System.Diagnostics.Debug.WriteLine("RX: " + AccyUtils.ByteArrayToHexString(rxBuff));
                        // Frames are handled here on the serial event thread, the same thread
                        // whose work ends writeCP's wait when it sets apsInfo.cpWrite.
                        ProcessUSBData(rxBuff);
                        rxBuff = null;
                    }
                }
            }
            catch (Exception oops)
            {
                System.Diagnostics.Debug.WriteLine(oops.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + oops.StackTrace);

                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate()
                {
                    ;
                }));
            }
        }
    }
}
