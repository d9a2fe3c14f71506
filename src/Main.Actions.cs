/*
 * These Main window methods turn a selection in the device tree into device actions: firmware
 * upgrade, log retrieval, identify, information, configuration, audio, host-interface reset and
 * the exit prompt. Upgrade, log retrieval, configuration and audio each open their control in a
 * new tab on the right panel and then disable the main controls. Before an upgrade of a product
 * with hardware revisions, every device's version is read over its serial port, and all devices
 * must share one revision character; for a single device the revision can instead be typed into a
 * dialog. Serial exchanges run on the UI dispatcher with sleeps, then poll fields such as
 * deviceInfo and apsInfo.cpRead until a reply is flagged or time runs out. The one open port is
 * held in currentDevice and closed at the end of each use, while statusBarTimerStop signals the
 * end of a wait to the status display.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.IO.Ports;
using System.Security;
using InTheHand.Net.Sockets;
using InTheHand.Net;
using apsUtils;
using accycp;
using rs232;
using accyUtils;
using System.IO;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// Interaction logic for Main.xaml
    /// </summary>
    public partial class Main : Window
    {
        /// <summary>
        /// Shared by the group and single-device upgrade actions. For products whose configuration
        /// sets hwRev, it first reads every device's version and then requires one common hardware
        /// revision before the Upgrade control is built. Products without hwRev go straight to the
        /// tab. When the revision can't be settled, it returns without opening anything. The list
        /// holds the tree's own node objects, so versions written during this method show on those
        /// nodes.
        /// </summary>
        private void upgradeMain(List<DeviceNode> devList)
        {
            try
            {
                if (devList.Count > 0)
                {
                    #region PRODUCT HAS HARDWARE REV
                    // Only the first device's product is looked up, so its hwRev setting applies
                    // to every device in the list.
                    if (configInfo[devList[0].Product.ProductID].hwRev)
                    {
                        storeVersionInfo(devList);

                        #region OBTAIN HARDWARE REV
                        // Fails when any version is missing, is shorter than nine characters, or
                        // carries a different revision character than the first device's.
                        if (!verifyHardwareRevision(devList))
                        {
                            UpdateStatusBar("", null);
                            // With one device the revision can be supplied by hand; with several
                            // there is no single value to ask for, so the upgrade is refused.
                            if (devList.Count == 1)
                            {
                                HardwareRevisionDialog revisionDialog = new HardwareRevisionDialog();
                                revisionDialog.ShowDialog();
                                // An empty or null answer ends the action here, with no tab
                                // opened.
                                if (string.IsNullOrEmpty(revisionDialog.Revision))
                                {
                                    return;
                                }
                                else
                                {
                                    // Builds a version that getHardwareRevision can read: an
                                    // answer of 3 gives R00.30.00, nine characters with the 3 at
                                    // index 4. Only the node's Version string changes.
                                    devList[0].Version = "R00." + revisionDialog.Revision + "0.00";
                                }
                            }
                            else
                            {
                                Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate()
                                {
                                    CustomMessageBox.Show(MainHandler.WPFHandler, "Unable to upgrade all devices!!!" + Environment.NewLine + 
                                            "All devices of the same product must have the same hardware revision for this operation." + Environment.NewLine +
                                            "Please select one device at a time to upgrade.", "APS", MessageBoxButton.OK, MessageBoxImage.Hand);
                                }));
                                return;
                            }
                        }
                        #endregion
                    }
                    #endregion

                    #region PERFORM UPGRADE
                    CleanUpRightPanel();

                    Upgrade upgradeCtrl = new Upgrade();

                    upgradeCtrl.sbControl = this.sbTextRight;
                    upgradeCtrl.DeviceList = devList;
                    // The product comes from the first device, matching the hwRev lookup above.
                    upgradeCtrl.ProductNode = devList[0].Product;
                    upgradeCtrl.GroupName = "Select Upgrade Package:";

                    CloseableTabItem closeableTab = new CloseableTabItem(false);
                    closeableTab.VerticalAlignment = VerticalAlignment.Stretch;
                    closeableTab.HorizontalAlignment = HorizontalAlignment.Stretch;
                    closeableTab.Header = "Upgrade";
                    closeableTab.FontSize = 15;
                    closeableTab.Content = upgradeCtrl;
                    closeableTab.VerticalContentAlignment = VerticalAlignment.Stretch;
                    closeableTab.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                    closeableTab.IsSelected = true;
                    
                    this.rightTabCtrl.Items.Add(closeableTab);
                    // The close menu is enabled after DisableControls runs, so it ends up on
                    // whatever that call turns off, and the new tab can be closed.
                    DisableControls();
                    this.closeMen.IsEnabled = true;
                    #endregion
                }
                else
                {
                    // Reached only with an empty list; a null list throws and ends in the catch
                    // below.
                    Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate()
                    {
                        CustomMessageBox.Show(MainHandler.WPFHandler, "Please select the device you want to upgrade!", "APS", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }));
                }
            }
            catch (Exception ex)
            {
                // Any exception in this method is written to the debug output with its stack trace
                // and then shown as an internal error through the dispatcher.
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate()
                {
                    CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }
        
        /// <summary>
        /// Upgrades every device of a group. It resets each node's progress, image and upgrade
        /// flags so the Upgrade control starts from a clean state, then passes the nodes to
        /// upgradeMain in group order. A null group does nothing; an empty group reaches
        /// upgradeMain, which asks the user to select a device.
        /// </summary>
        private void upgradeGroupMain(GroupNode gn)
        {
            try
            {
                if (gn != null)
                {
                    List<DeviceNode> devList = new List<DeviceNode>();
                    
                    foreach (DeviceNode dn in gn.Devices)
                    {
                        // RE-INITIAL PROGRESS VALUE
                        dn.ProgressValue = 0;
                        dn.ImagePath = null;
                        dn.IsDeviceUpgrading = false;
                        dn.IsDeviceUpgraded = false;

                        // The list holds the group's own node objects, not copies, so the resets
                        // above and any later version updates show in the tree.
                        devList.Add(dn);
                    }

                    upgradeMain(devList);

                }
            }
            catch (Exception ex)
            {
                // Errors here are written to the debug output only.
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);

                Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate()
                {
                }));
            }
        }

        /// <summary>
        /// Single-device form of upgradeGroupMain. It does the same reset of progress, image and
        /// upgrade flags, then calls upgradeMain with a one-element list, where a missing hardware
        /// revision can be entered by hand. A null node does nothing.
        /// </summary>
        private void upgradeDeviceMain(DeviceNode dn)
        {
            try
            {
                if (dn != null)
                {
                    List<DeviceNode> devList = new List<DeviceNode>();

                    // RE-INITIAL PROGRESS VALUE
                    dn.ProgressValue = 0;
                    dn.ImagePath = null;
                    dn.IsDeviceUpgrading = false;
                    dn.IsDeviceUpgraded = false;

                    devList.Add(dn);
                    
                    upgradeMain(devList);

                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);

                Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate()
                {
                }));
            }
        }

        /// <summary>
        /// Reads each device's version over its serial port and stores it in the node's Version for
        /// verifyHardwareRevision to compare. Devices are handled one after another, and each port
        /// is closed before the next one is opened, so currentDevice holds one connection at a
        /// time. A device whose port does not open is skipped and keeps its old Version. So does a
        /// device that gives no reply within the wait.
        /// </summary>
        private void storeVersionInfo(List<DeviceNode> devList)
        {
            try
            {
                UpdateStatusBar("PLEASE WAIT ...", Brushes.Green);

                // Invoke returns only after the delegate has run. At Background priority, queued
                // work of higher priority such as rendering goes first, so the wait text can be
                // drawn before the sleeps below hold the thread.
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate()
                {
                    foreach (DeviceNode dn in devList)
                    {
                        if (AccyUtils.ConnectRS232(ref currentDevice, dn.PortName))
                        {
                            currentDevice.dataReceivedEvent += ReadUSBData;

                            AccyUtils.EnterAccessoryMode(currentDevice);

                            // Fixed pauses of three seconds come before and after the reconnect
                            // loop. Even when the first reconnect succeeds, each device therefore
                            // takes at least 3 + 5 + 3 = 11 seconds before its information
                            // request.
                            System.Threading.Thread.Sleep(3000);

                            Stopwatch sw = new Stopwatch();
                            sw.Start();

                            int i = 0;

                            // Tries to reconnect every five seconds while under 90 seconds have
                            // passed. The loop is entered at about 0, 5, … 85 seconds, so there
                            // are about 18 attempts. If none succeeds, the loop just ends and the
                            // steps below still run.
                            for (i = 0; sw.Elapsed < TimeSpan.FromSeconds(90); i++)
                            {
                                System.Threading.Thread.Sleep(5000);

                                if (AccyUtils.ConnectRS232(ref currentDevice, dn.PortName))
                                {
                                    break;
                                }
                            }
                            sw.Stop();

                            System.Threading.Thread.Sleep(3000);

                            // The version comes from the device's information reply, so the
                            // hardware revision checks compare what each device reports.
                            if (configInfo[dn.Product.ProductID].sendFactoryTest)
                            {
                                AccyUtils.EnterAtmelTestMode(currentDevice);
                                System.Threading.Thread.Sleep(1000);
                            }

                            // Cleared first, so the poll below ends only on data that arrived
                            // after this request.
                            deviceInfo = null;
                            AccyUtils.GetDeviceInfo(currentDevice);

                            // Up to 200 checks 10 ms apart, giving the reply about two seconds to
                            // arrive.
                            for (i = 0; i < 200 && deviceInfo == null; i++)
                            {
                                System.Threading.Thread.Sleep(10);
                            }

                            if (deviceInfo != null)
                            {
                                // Keeps the text before the first underscore, so a reply reading
                                // R00.30.00_A gives R00.30.00. Leading underscores are skipped
                                // because empty pieces are removed. A reply made only of
                                // underscores leaves no pieces, and the indexing then throws into
                                // the catch.
                                dn.Version = AccyUtils.ByteArrayToString(deviceInfo).Split("_".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[0];
                            }

                            // Unhooked for each device, so the next ConnectRS232 call does not add
                            // a second handler to the same object. The port is closed so the
                            // upgrade can open it.
                            currentDevice.dataReceivedEvent -= ReadUSBData;
                            AccyUtils.DisconnectRS232(ref currentDevice);
                        }
                    }

                    // The flag is set here on the normal path and in the catch on the error path,
                    // so the status display is not left waiting either way.
                    statusBarTimerStop = true;
                }));
            }
            catch (Exception ex)
            {
                statusBarTimerStop = true;

                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);

                Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate()
                {
                    CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
            finally
            {
                // Removing a handler that is not attached does nothing, so this is harmless after
                // the in-loop unhook. A port still open after an exception is closed too.
                if (currentDevice != null)
                {
                    currentDevice.dataReceivedEvent -= ReadUSBData;
                    AccyUtils.DisconnectRS232(ref currentDevice);
                }
            }
        }

        /// <summary>
        /// Runs PerformResetHostInterface for one device, using the same wait-text and dispatcher
        /// pattern as storeVersionInfo. It sets statusBarTimerStop whether the reset ends normally
        /// or throws.
        /// </summary>
        private void resetHostInterface(DeviceNode devNode)
        {
            try
            {
                UpdateStatusBar("PLEASE WAIT ...", Brushes.Green);

                Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate()
                {
                    PerformResetHostInterface(devNode);

                    statusBarTimerStop = true;
                }));
            }
            catch (Exception ex)
            {
                statusBarTimerStop = true;

                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);

                Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate()
                {
                }));
            }

        }

        /// <summary>
        /// Returns the hardware revision character of a version string: the single character at
        /// index 4, taken only when the string is at least nine characters long. R00.30.00 gives 3.
        /// A shorter string gives an empty string, and a null one throws inside the try and also
        /// gives an empty string.
        /// </summary>
        public static string getHardwareRevision(string ver)
        {
            try
            {
                if (ver.Length >= 9)
                {
                    return ver.Substring(4, 1);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
            return string.Empty;
        }

        /// <summary>
        /// True only when the list is non-empty and every version is at least nine characters long
        /// with the same revision character as the first device. R00.30.00 and R00.31.00 both give
        /// 3 and pass, while adding R00.40.00 fails. Only index 4 is compared, so other differences
        /// between versions do not matter. A null Version throws, is caught and gives false, which
        /// upgradeMain treats like a mismatch.
        /// </summary>
        private bool verifyHardwareRevision(List<DeviceNode> devList)
        {
            try
            {
                if (devList.Count > 0 && devList[0].Version.Length >= 9)
                {
                    string hv = getHardwareRevision(devList[0].Version);

                    foreach (DeviceNode dn in devList)
                    {
                        if (dn.Version.Length < 9 || getHardwareRevision(dn.Version) != hv)
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Opens a Retrieve Log tab for one device when its product's logSize is above zero;
        /// otherwise it tells the user the feature is unsupported. The node's progress and image
        /// are reset first, so the display from an earlier run does not carry over. A null node
        /// throws on the reset and ends in the catch.
        /// </summary>
        private void retrieveLogMain(DeviceNode devNode)
        {
            try
            {
                List<DeviceNode> devList = new List<DeviceNode>();
                devList.Add(devNode);

                //RE-INITIAL VALUE
                devNode.ProgressValue = 0;
                devNode.ImagePath = null;

                if (devList.Count > 0)
                {
                    #region PERFORM RETRIEVE LOG
                    if (configInfo[devNode.Product.ProductID].logSize > 0)
                    {    
                        CleanUpRightPanel();

                        RetrieveLog rlGrid = new RetrieveLog();
                        rlGrid.GroupName = "File Name:";
                        // The log goes in the default log directory, named from the local time to
                        // the second with an .xml extension. Two retrievals started within the
                        // same second get the same name.
                        rlGrid.LogFileName = AppConstants.DEFAULT_LOG_DIR + "\\" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xml";
                        rlGrid.DeviceList = devList;
                        rlGrid.sbControl = this.sbTextRight;

                        CloseableTabItem closeableTab = new CloseableTabItem(false);
                        closeableTab.VerticalAlignment = VerticalAlignment.Stretch;
                        closeableTab.HorizontalAlignment = HorizontalAlignment.Stretch;
                        closeableTab.Header = "Retrieve Log";
                        closeableTab.FontSize = 15;
                        closeableTab.Content = rlGrid;
                        closeableTab.VerticalContentAlignment = VerticalAlignment.Stretch;
                        closeableTab.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                        closeableTab.IsSelected = true;

                        this.rightTabCtrl.Items.Add(closeableTab);
                        // DisableControls runs before the close menu is enabled, so the new tab
                        // stays closable.
                        DisableControls();
                        this.closeMen.IsEnabled = true;
                    }
                    else
                    {
                        CustomMessageBox.Show("Retrieve Log is not supported for this device.", "APS", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    #endregion
                }
                else
                {
                    CustomMessageBox.Show("Please select the device you want to retrieve log!", "APS", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate()
                {
                }));
            }
        }

        /// <summary>
        /// Starts the identify action for the device selected in the tree. It disables the
        /// controls, starts a one-second status timer carrying the blinking-LED text, and hands the
        /// node to deviceIdentifyWorker so the device work runs off the UI thread. If anything
        /// other than a device is selected, nothing happens.
        /// </summary>
        private void identifyMain()
        {
            try
            {
                DeviceNode dn = this.mainTrv.SelectedItem as DeviceNode;

                if (dn != null)
                {
                    DisableControls();

                    DispatcherTimer statusBarTimer = new DispatcherTimer();
                    statusBarTimer.Tick += statusBarTimer_Tick;
                    statusBarTimer.Interval = new TimeSpan(0, 0, 1);
                    statusBarTimer.Tag = "THE LED ON THE DEVICE IS BLINKING";
                    statusBarTimer.Start();
                    // Clearing the flag after Start is still in time: the timer ticks on this same
                    // UI thread, one second later at the earliest, so no tick can run before this
                    // method returns.
                    statusBarTimerStop = false;

                    // RunWorkerAsync throws if the worker is still busy; that exception is caught
                    // and logged below.
                    deviceIdentifyWorker.RunWorkerAsync(dn);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate()
                {
                }));
            }
        }

        /// <summary>
        /// Same pattern as identifyMain, with the information text and deviceInformationWorker.
        /// </summary>
        private void informationMain()
        {
            try
            {
                DeviceNode dn = this.mainTrv.SelectedItem as DeviceNode;

                if (dn != null)
                {
                    DisableControls();

                    DispatcherTimer statusBarTimer = new DispatcherTimer();
                    statusBarTimer.Tick += statusBarTimer_Tick;
                    statusBarTimer.Interval = new TimeSpan(0, 0, 1);
                    statusBarTimer.Tag = "RETRIEVING DEVICE INFORMATION...PLEASE WAIT";
                    statusBarTimer.Start();
                    statusBarTimerStop = false;
                    // The text is shown at once, because the timer's first tick comes only after
                    // one second.
                    UpdateStatusBar((string)statusBarTimer.Tag, Brushes.Green);

                    deviceInformationWorker.RunWorkerAsync(dn);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate()
                {
                }));
            }
        }

        /// <summary>
        /// Reads the selected device's configuration over its serial port. If the read completes,
        /// it fills the configuration tree in the left panel and opens a Configuration tab with
        /// writing enabled. Completion is signalled through apsInfo.cpRead, which this method
        /// clears and then polls, while replies go to the ReadUSBData handler hooked on
        /// currentDevice. The finally block closes the port on every path if it is still connected,
        /// including the early return for unsupported products.
        /// </summary>
        private void configurationMain()
        {
            try
            {
                DeviceNode dn = null;
                dn = this.mainTrv.SelectedItem as DeviceNode;
                
                // APP INFO
                if (dn != null)
                {
                    // The cast keeps the low eight bits of the product ID, so an ID of 260 becomes
                    // 4.
                    apsInfo.product = (byte) dn.Product.ProductID;
                }

                // VERIFY SETTING OPTIONS
                if (dn != null && !configInfo[dn.Product.ProductID].configuration)
                {
                    CustomMessageBox.Show("Configuration is not supported for this device.", "APS", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                if (dn != null)
                {
                    #region CONNECT TO DEVICE
                    bool connection = false;

                    connection = AccyUtils.ConnectRS232(ref currentDevice, dn.PortName);

                    if (connection)
                    {
                        currentDevice.dataReceivedEvent += ReadUSBData;

                        if (configInfo[dn.Product.ProductID].sendFactoryTest)
                        {
                            AccyUtils.EnterAtmelTestMode(currentDevice);
                            System.Threading.Thread.Sleep(500);
                        }

                        // Cleared before any request is sent, so only a completion from this read
                        // ends the waits below.
                        apsInfo.cpRead = false;
                        
                        // Errors in the exchange are caught here. A failed read then falls through
                        // to the cpRead check and the unable-to-read message instead of the outer
                        // handler.
                        try
                        {
                            AccyUtils.EnableAccessUSB(currentDevice, AccyUtils.TestCommands.Access_Types.FACTORY, "Factory");
                            System.Threading.Thread.Sleep(500);

                            // Protocol version 0 reads the whole configuration with one 0x84
                            // command with no index. Later versions send one indexed 0x84 read for
                            // each editable element of this product and of every product.
                            if(configInfo[apsInfo.product].acmpVer == 0)
                            {
                                // The request body is the single read command byte, so the packet
                                // is sized 9 + 1 = 10 bytes.
                                byte[] cmd = new byte[1];
                                AccyUtils.writeByte(cmd, 0, 0x84);

                                byte[] pkt = new byte[9 + cmd.Length];

                                AccyUtils.ConstructACMPRequest(pkt, 0, 0, 0, cmd);

                                currentDevice.writeData(pkt);

                                // Waits up to 50 × 100 ms, about five seconds, for the read to
                                // complete.
                                for (int i = 0; i < 50; i++)
                                {
                                    System.Threading.Thread.Sleep(100);

                                    if (apsInfo.cpRead)
                                        break;
                                }
                            }
                            else
                            {
                                // Requests go out back to back with no wait between them, and one
                                // five-second wait then covers all of them.
                                foreach (KeyValuePair<string, Element> kvp in codeplug.cpDict)
                                {
                                    Element e = kvp.Value;

                                    if (e.edit && (e.product == apsInfo.product || e.product == ALL_PRODUCTS))
                                    {
                                        byte[] rdcmd = new byte[3];
                                        AccyUtils.writeByte(rdcmd, 0, 0x84);
                                        // Each body is three bytes, the command followed by the
                                        // element's 16-bit index at offset 1, so each packet is 9
                                        // + 3 = 12 bytes.
                                        AccyUtils.writeUInt16(rdcmd, 1, e.index);

                                        byte[] pkt = new byte[9 + rdcmd.Length];

                                        AccyUtils.ConstructACMPRequest(pkt, 0, 0, 1, rdcmd);
                                        currentDevice.writeData(pkt);
                                    }
                                }

                                for (int i = 0; i < 50; i++)
                                {
                                    System.Threading.Thread.Sleep(100);

                                    if (apsInfo.cpRead)
                                        break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                        }

                        if (apsInfo.cpRead)
                        {
                            UpdateCodeplugControls();

                            apsInfo.cpRead = false;
                            CleanUpRightPanel();

                            Configuration configGrid = new Configuration();

                            #region UPDATE TREEVIEW IN LEFT PANEL
                            // Children are removed from the last index down, so each RemoveAt
                            // leaves the indexes still to be removed unchanged.
                            int count = this.configNode.Devices.Count;

                            for (int i = count - 1; i >= 0; i--)
                            {
                                this.configNode.Devices.RemoveAt(i);
                            }

                            // The icon follows the product ID; for example, product 5 uses
                            // Images\accy_icon5.png.
                            this.configNode.IconPath = "Images\\accy_icon" + dn.Product.ProductID.ToString() + ".png";
                            this.configNode.Text = dn.Text;
                            this.configNode.ProductID = dn.Product.ProductID;

                            // Each component entry is a name and an icon number joined by a colon:
                            // Audio:2 gives a child named Audio with the icon Images\cp_icon2.ico.
                            // An entry without a colon has no second piece and throws into the
                            // outer catch before the tab is built.
                            foreach (string s in configInfo[dn.Product.ProductID].cpComponents)
                            {
                                string[] arrName = Regex.Split(s, ":");
                                DeviceNode config = new DeviceNode();
                                config.IconPath = "Images\\cp_icon" + arrName[1] + ".ico";
                                config.Text = arrName[0];

                                this.configNode.Devices.Add(config);
                            }

                            configGrid.codeplugTrv.ItemsSource = this.ConfigList;
                            #endregion

                            CloseableTabItem closeableTab = new CloseableTabItem(false);
                            closeableTab.VerticalAlignment = VerticalAlignment.Stretch;
                            closeableTab.HorizontalAlignment = HorizontalAlignment.Stretch;
                            closeableTab.Header = "Configuration";
                            closeableTab.FontSize = 15;
                            closeableTab.Content = configGrid;
                            closeableTab.VerticalContentAlignment = VerticalAlignment.Stretch;
                            closeableTab.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                            closeableTab.IsSelected = true;

                            this.rightTabCtrl.Items.Add(closeableTab);
                            this.closeMen.IsEnabled = true;
                            // DisableControls runs before the write button and menu are enabled,
                            // so both end up on whatever that call turns off.
                            DisableControls();
                            this.tbWriteBtn.IsEnabled = true;
                            this.writeMen.IsEnabled = true;
                        }
                        else
                        {
                            CustomMessageBox.Show(MainHandler.WPFHandler, "Unable to read the device configuration.  Please reconnect USB cable and try again.",
                                                    "APS", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }
                    else
                    {
                        CustomMessageBox.Show(MainHandler.WPFHandler, "Unable to connect to device.  Please reconnect USB cable and try again.",
                                                    "APS", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);

                Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate()
                {
                }));
            }
            finally
            {
                // The handler is removed before the port closes, and only while currentDevice is
                // still connected.
                if (currentDevice != null && currentDevice.isDeviceConnected())
                {
                    currentDevice.dataReceivedEvent -= ReadUSBData;
                    AccyUtils.DisconnectRS232(ref currentDevice);
                }
            }

        }

        /// <summary>
        /// Opens an Audio tab either for the selected USB device or for a selected group under the
        /// BLUETOOTH node, setting the control's connection type to match. A device node needs the
        /// audio flag in its product configuration, while a Bluetooth group is not checked against
        /// any flag.
        /// </summary>
        private void audioMain()
        {
            try
            {
                DeviceNode deviceNode = this.mainTrv.SelectedItem as DeviceNode;
                GroupNode gn = this.mainTrv.SelectedItem as GroupNode;

                // Nothing happens unless a device or a Bluetooth group is selected.
                if (deviceNode == null && (gn == null || gn.Parent.Text != "BLUETOOTH"))
                    return;

                // CHECK FLAG
                if (deviceNode != null && !configInfo[deviceNode.Product.ProductID].audio)
                {
                    CustomMessageBox.Show("Audio is not supported for this device.", "APS", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                Audio audio = new Audio();
                audio.sbControl = this.sbTextRight;

                // The Bluetooth case is tested first; the early return above ensures that either
                // it or the device case holds.
                if (gn != null && gn.Parent.Text == "BLUETOOTH")
                {
                    audio.ConnectionType = AccyUtils.ConnectionType.BLUETOOTH;
                    audio.BtNode = gn;
                }
                else if (deviceNode != null)
                {
                    audio.ConnectionType = AccyUtils.ConnectionType.USB;
                    audio.UsbNode = deviceNode;
                }

                CloseableTabItem closeableTab = new CloseableTabItem(true);
                closeableTab.VerticalAlignment = VerticalAlignment.Stretch;
                closeableTab.HorizontalAlignment = HorizontalAlignment.Stretch;
                closeableTab.Header = "Audio";
                closeableTab.FontSize = 15;
                closeableTab.Content = audio;
                closeableTab.VerticalContentAlignment = VerticalAlignment.Stretch;
                closeableTab.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                closeableTab.IsSelected = true;

                this.rightTabCtrl.Items.Add(closeableTab);
                DisableControls();
                this.closeMen.IsEnabled = true;

            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);

                Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate()
                {
                }));
            }
        }

        /// <summary>
        /// Asks whether to exit, with a stronger warning while an upgrade or a log retrieval is
        /// running; an upgrade in progress takes precedence in the message. On Yes it removes the
        /// window's message hook, unhooks the Closing handler and shuts the application down. Any
        /// other answer cancels the close when a CancelEventArgs was given.
        /// </summary>
        public void exitMain(System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                MessageBoxResult result = MessageBoxResult.None;

                if (Upgrade.getOverallUpgradeStatus())
                {
                    result = CustomMessageBox.Show(MainHandler.WPFHandler, "The device is currently being upgraded.\n" + 
                                 "Exiting the application will cause the device to be inoperable.\n" +
                                 "Are you sure you want to exit this application?", "APS", MessageBoxButton.YesNo, MessageBoxImage.Question);

                }
                else if (RetrieveLog.getRetrieveLogStatus())
                {
                    result = CustomMessageBox.Show(MainHandler.WPFHandler, "The device log is currently being retrieved.\n" +
                                 "Exiting the application will cause the device to be inoperable.\n" +
                                 "Are you sure you want to exit this application?", "APS", MessageBoxButton.YesNo, MessageBoxImage.Question);
                }
                else
                {
                    result = CustomMessageBox.Show(MainHandler.WPFHandler, "Are you sure you want to exit this application?", "APS", MessageBoxButton.YesNo, MessageBoxImage.Question);
                }


                if (result == MessageBoxResult.Yes)
                {
                    IntPtr handle = new WindowInteropHelper(this).Handle;

                    // The handle is zero when no native window exists yet, and then there is no
                    // hook to remove.
                    if (handle != IntPtr.Zero)
                    {
                        HwndSource source = HwndSource.FromHwnd(handle);
                        source.RemoveHook(WndProc);
                    }

                    // The question is answered: the close that Shutdown starts does not ask again.
                    Closing -= window_Closing;
                    Application.Current.Shutdown();
                }
                else
                {
                    // With a null e there is no close to cancel, so declining simply leaves the
                    // application running.
                    if (e != null)
                    {
                        e.Cancel = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate()
                {
                }));
            }
        }
    }
}
