/*
 * Code-behind for the main window of a tool that works with accessories over RS-232, by USB or
 * Bluetooth serial port. A tree of root, connection type, product group and device nodes is kept
 * in step with the accessories that configInfo reports. Selecting or right-clicking a node decides
 * which menu, toolbar and context commands are enabled; context items carry the node's text in
 * their Tag. The device workers open the port held in the static Main.currentDevice, exchange
 * commands, and set statusBarTimerStop to end the status-bar blink. Each then always requests a
 * tree refresh and re-enables controls through shared background workers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using rs232;
using accyUtils;
using apsUtils;
using System.Diagnostics;
using Microsoft.Win32;

namespace Accessory.Programming.Software
{
    public partial class Main : Window
    {
        #region EVENT HANDLERS
        /// <summary>
        /// Relabels the expander so its header offers to hide the panel, then sizes the navigation
        /// column. As in the other handlers, an error is written to debug output and shown in a
        /// message box instead of being thrown.
        /// </summary>
        private void expanderExpanded(object sender, RoutedEventArgs e)
        {
            try
            {
                sideExpander.Header = "Hide Navigation Panel";
                // The navigation column is set to a quarter star width when the panel opens.
                mainGrd.ColumnDefinitions[0].Width = new System.Windows.GridLength(0.25, GridUnitType.Star);
            }
            catch (Exception ex)
            {
                // The message and stack trace go to debug output. The box is raised through the
                // dispatcher so this pattern works from any thread, and Invoke blocks the caller
                // until the box is dismissed.
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error); }));
            }
        }

        /// <summary>
        /// Blinks the timer's Tag text in green: the text shows when the counter is even and is
        /// cleared when it is odd. For example, a counter of 4 shows the text and 5 clears it. Once
        /// statusBarTimerStop is set, the next tick stops the timer and leaves the label empty; the
        /// device workers below set it when their operation ends.
        /// </summary>
        private void statusBarTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (statusBarTimerStop)
                {
                    ((DispatcherTimer)sender).Stop();
                    // The counter still advances after the stop, so a timer started again may
                    // begin on either phase of the blink.
                    UpdateStatusBar("", null);
                }
                else
                {
                    if (sbCounter % 2 == 0)
                    {
                        // The Tag is cast to string, so whoever starts the timer must store the
                        // message text there.
                        UpdateStatusBar((string)((DispatcherTimer)sender).Tag, Brushes.Green);
                    }
                    else
                    {
                        UpdateStatusBar("", null);
                    }
                }

                // Wrapping at int.MaxValue keeps the increment from overflowing. The largest
                // stored value is int.MaxValue - 1, which is even; adding 1 gives int.MaxValue,
                // and its remainder is 0. Both values are even, so at the wrap the text stays
                // shown for two ticks.
                sbCounter = (sbCounter + 1) % int.MaxValue;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error); }));
            }
        }

        /// <summary>
        /// Builds the context menu for the node under the pointer. The hit-tested element is walked
        /// up to its TreeViewItem, and that item is selected first. SelectedItem, and the selection
        /// handler below, then reflect the clicked node rather than the one selected before.
        /// </summary>
        private void treeView_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only right presses rebuild the menu; any other button leaves it as it was.
                if (e.ChangedButton != MouseButton.Right)
                    return;

                TreeView tv = sender as TreeView;
                Point p = e.GetPosition(tv);
                // InputHitTest returns the visual element under the point, usually something
                // inside the item's template rather than the TreeViewItem itself.
                DependencyObject dep = tv.InputHitTest(p) as DependencyObject;
                TreeViewItem tvItem = GetDependencyObjectFromVisualTree(dep, typeof(TreeViewItem)) as TreeViewItem;

                // A click on empty space in the tree finds no item, and the menu keeps its
                // previous contents.
                if (tvItem == null)
                    return;

                tvItem.IsSelected = true;
                // Root and type nodes match neither cast and fall through to the branch that hides
                // the menu.
                DeviceNode dn = tv.SelectedItem as DeviceNode;
                GroupNode gn = tv.SelectedItem as GroupNode;

                mainContextMenu.Visibility = Visibility.Visible;
                // The menu is rebuilt on every right click. The same menu item objects are reused;
                // only which of them are in the menu changes.
                mainContextMenu.Items.Clear();

                if (gn != null)
                {
                    // The group's commands depend on the type node above it, compared by its
                    // display text: USB groups get upgrade-all and Bluetooth groups get audio.
                    if (gn.Parent.Text == "USB")
                    {
                        // The Tag carries the node's display text, which is how the click handler
                        // knows which group or device the command is for.
                        miUpgradeAll.Tag = gn.Text;
                        mainContextMenu.Items.Add(miUpgradeAll);
                    }
                    else if (gn.Parent.Text == "BLUETOOTH")
                    {
                        miAudio.Tag = gn.Text;
                        mainContextMenu.Items.Add(miAudio);
                    }
                }
                else if (dn != null)
                {
                    // A device node gets all six per-device commands, each tagged with the same
                    // device text.
                    miUpgrade.Tag = dn.Text;
                    miRetrieveLog.Tag = dn.Text;
                    miIdentify.Tag = dn.Text;
                    miInformation.Tag = dn.Text;
                    miConfiguration.Tag = dn.Text;
                    miAudio.Tag = dn.Text;
                    mainContextMenu.Items.Add(miUpgrade);
                    mainContextMenu.Items.Add(miRetrieveLog);
                    mainContextMenu.Items.Add(miIdentify);
                    mainContextMenu.Items.Add(miInformation);
                    mainContextMenu.Items.Add(miConfiguration);
                    mainContextMenu.Items.Add(miAudio);
                }
                else
                {
                    mainContextMenu.Visibility = Visibility.Hidden;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error); }));
            }
        }

        /// <summary>
        /// Enables menu and toolbar commands to match the selected node. The handler reads mainTrv
        /// rather than the sender, so it always follows the main tree's selection.
        /// </summary>
        private void treeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {
                TreeView tv = mainTrv;
                RootNode rn = tv.SelectedItem as RootNode;
                TypeNode tn = tv.SelectedItem as TypeNode;
                GroupNode gn = tv.SelectedItem as GroupNode;
                DeviceNode dn = tv.SelectedItem as DeviceNode;

                // Root and type nodes have no commands of their own, so everything is switched
                // off.
                if (rn != null || tn != null)
                {
                    ResetMenuToolBar();
                }
                else if (gn != null)
                {
                    // A group starts from a cleared state, then only the command for its
                    // connection type is enabled: upgrade for USB groups, audio for Bluetooth
                    // groups.
                    ResetMenuToolBar();

                    if (gn.Parent.Text == "USB")
                    {
                        upgradeMen.IsEnabled = true;
                        tbUpgradeBtn.IsEnabled = true;
                    }
                    else if (gn.Parent.Text == "BLUETOOTH")
                    {
                        audioMen.IsEnabled = true;
                        tbAudioBtn.IsEnabled = true;
                    }
                }
                else if (dn != null)
                {
                    // For a device node nothing is reset first. The six device commands are
                    // enabled, and the write command and its button keep whatever state they had.
                    upgradeMen.IsEnabled = true;
                    retrieveLogMen.IsEnabled = true;
                    configurationMen.IsEnabled = true;
                    identifyMen.IsEnabled = true;
                    informationMen.IsEnabled = true;
                    audioMen.IsEnabled = true;

                    tbUpgradeBtn.IsEnabled = true;
                    tbRetrieveLogBtn.IsEnabled = true;
                    tbConfigurationBtn.IsEnabled = true;
                    tbIdentifyBtn.IsEnabled = true;
                    tbInformationBtn.IsEnabled = true;
                    tbAudioBtn.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error); }));
            }
        }

        /// <summary>
        /// Does no work itself: the argument is passed straight through as the result, and the tree
        /// is rebuilt in the completion handler.
        /// </summary>
        private void updateTreeView_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = e.Argument;
        }

        /// <summary>
        /// Reconciles the tree with the accessories configInfo currently reports, in three passes.
        /// First, device nodes whose text or port no longer matches are taken out. Second, each
        /// reported RS-232 accessory is matched, reattached or given a new node. Third, product
        /// groups left without devices are hidden. The edits sit between BeginInit and EndInit.
        /// </summary>
        private void updateTreeView_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // The green searching label shows for the length of the rebuild and is cleared
                // once the dispatcher call returns.
                UpdateStatusBar("SEARCHING FOR DEVICES", Brushes.Green);
                // When a BackgroundWorker is started from a thread without a WPF synchronization
                // context, as the device workers below do, its completion event runs on a pool
                // thread. All tree edits are therefore made through Dispatcher.Invoke.
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                 {
                     mainTrv.BeginInit();
                     try
                     {
                         // With no root node in the tree there is nothing to attach to, so the
                         // whole reconcile is skipped.
                         if (mainTrv.Items.Count > 0)
                         {
                             string portName = null;
                             ItemCollection ic = mainTrv.Items;
                             RootNode root = null;
                             TypeNode tn = null;
                             GroupNode gn = null;
                             DeviceNode dn = null;
                             string trvText = "";
                             // Maps a port name to a device node taken out in the first pass, so
                             // the second pass can reuse that node instead of creating a new one.
                             Dictionary<string, DeviceNode> existingPorts = new Dictionary<string, DeviceNode>();

                             //find any products that need to be hooked up to a group
                             DeviceInfo.ParseConfiguration();

                             // First pass: every device under every group, type and root node is
                             // checked.
                             foreach (RootNode r in ic)
                             {
                                 root = r;
                                 ObservableCollection<TypeNode> rootIC = root.Types;
                                 foreach (TypeNode t in rootIC)
                                 {
                                     tn = t;
                                     ObservableCollection<GroupNode> tnIC = tn.Groups;
                                     foreach (GroupNode g in tnIC)
                                     {
                                         gn = g;
                                         ObservableCollection<DeviceNode> gnIC = gn.Devices;
                                         // A copy is walked, because stale devices are removed from
                                         // the group below.
                                         foreach (DeviceNode d in new List<DeviceNode>(gnIC))
                                         {
                                             dn = d;

                                             // Rebuilds the text this device would carry now. For
                                             // USB that is the port, the bullet constant and the
                                             // product name. For Bluetooth it is the address, a
                                             // comma, the port, the bullet and the product name,
                                             // plus a bullet and the friendly name when one is
                                             // set.
                                             if (tn.Text == AppConstants.COM_USB)
                                             {
                                                 portName = dn.PortName;
                                                 trvText = portName + AppConstants.BULLET + dn.Product.productName;
                                             }
                                             else if (tn.Text == AppConstants.COM_BLUETOOTH)
                                             {
                                                 portName = dn.PortName;
                                                 trvText = dn.Address + "," + portName + AppConstants.BULLET + dn.Product.productName;

                                                 if (dn.ServiceRecord.FriendlyName != "")
                                                 {
                                                     trvText += AppConstants.BULLET + dn.ServiceRecord.FriendlyName;
                                                 }
                                             }

                                             // A device whose stored text no longer matches its
                                             // current port, address, product and friendly name, or
                                             // that is no longer among the accessories found present
                                             // now, is taken out of its group. It is kept by port name
                                             // so it can be reattached under its new text; of two stale
                                             // devices on the same port, the later one is kept.
                                             if (dn.Text != trvText || !dn.Product.dAccy.Exists(a => a.RS232Info.PortName == portName && a.RS232Info.Type == tn.Text))
                                             {
                                                 // Example: a node stored on COM5 whose accessory is
                                                 // now reported on COM7 fails the Exists check and is
                                                 // removed here under COM5. In the second pass
                                                 // nothing matches COM7, so a new node is created and
                                                 // the COM5 node stays out of the tree. If instead
                                                 // only the friendly name changed, the port still
                                                 // matches, and the node is renamed and reattached.
                                                 existingPorts[portName] = dn;

                                                 gn.Devices.Remove(dn);
                                             }
                                         }
                                     }
                                 }
                             }

                             DeviceNode deviceNode = null;

                             // Every accessory present is reattached, added or shown again.
                             {
                                 // Second pass: each product's dAccy lists the accessories found
                                 // for it, and only those reached over RS-232 get tree nodes.
                                 foreach (ProductInfo product in configInfo)
                                 {
                                     foreach (DiscoveredAccessory da in product.dAccy)
                                     {
                                         trvText = "";

                                         if (da.RS232 == true)
                                         {
                                             if (da.RS232Info.Type == AppConstants.COM_USB)
                                             {
                                                 portName = da.RS232Info.PortName;
                                                 trvText = portName + AppConstants.BULLET + product.productName;
                                             }
                                             else if (da.RS232Info.Type == AppConstants.COM_BLUETOOTH)
                                             {
                                                 portName = da.RS232Info.PortName;
                                                 trvText = da.RS232Info.BluetoothInfo.Address + "," + portName + AppConstants.BULLET + product.productName;

                                                 if (da.RS232Info.BluetoothInfo.FriendlyName != "")
                                                 {
                                                     trvText += AppConstants.BULLET + da.RS232Info.BluetoothInfo.FriendlyName;
                                                 }
                                             }

                                             // Searches the whole tree for this exact text; a hit
                                             // means the node is already correct and only its
                                             // visibility needs restoring.
                                             deviceNode = FindDevice(ic, trvText);

                                             if (deviceNode == null) //add product node
                                             {
                                                 // A node removed in the first pass from the same
                                                 // port is reused. It takes the new text and is
                                                 // placed under the group found from its own stored
                                                 // type and its own product's ProductID, not from the
                                                 // accessory's current product.
                                                 if (existingPorts.ContainsKey(portName)) //add existing product to this group
                                                 {
                                                     existingPorts[portName].Text = trvText;
                                                     GroupNode insertNode = GetProductNode(FindDeviceType(ic, existingPorts[portName].Type), existingPorts[portName].Product.ProductID);
                                                     existingPorts[portName].Parent = insertNode;
                                                     insertNode.Devices.Add(existingPorts[portName]);
                                                     // Showing and expanding the group reverses the
                                                     // hiding that the third pass of an earlier rebuild
                                                     // may have applied.
                                                     insertNode.IsVisible = true;
                                                     insertNode.IsExpanded = true;
                                                 }
                                                 else //no existing product nodes, create new
                                                 {
                                                     // A new node needs an existing group for this
                                                     // product under its connection type; when none
                                                     // exists, the accessory is skipped and gets no node.
                                                     gn = GetProductNode(FindDeviceType(ic, da.RS232Info.Type), product.ProductID);

                                                     if (gn == null)
                                                     {
                                                         continue;
                                                     }

                                                     NodeType nodeType = null;

                                                     if (da.RS232Info.Type == AppConstants.COM_USB)
                                                     {
                                                         nodeType = NodeType.USB;
                                                     }
                                                     else if (da.RS232Info.Type == AppConstants.COM_BLUETOOTH)
                                                     {
                                                         nodeType = NodeType.BLUETOOTH;
                                                     }

                                                     // The node is created from its text, type, product,
                                                     // port and the accessory's Bluetooth record, and its
                                                     // Parent is set before it joins the group.
                                                     DeviceNode newDevice = new DeviceNode(trvText, nodeType, product, portName, da.RS232Info.BluetoothInfo);

                                                     newDevice.Parent = gn;
                                                     gn.Devices.Add(newDevice);
                                                     gn.IsVisible = true;
                                                     gn.IsExpanded = true;
                                                 }

                                                 // Reached only when a node was reattached or
                                                 // created, that is, when no node with this text
                                                 // existed yet. enableAppMenuItem receives the
                                                 // matching connection-type constant.
                                                 if (da.RS232Info.Type == AppConstants.COM_USB)
                                                 {
                                                     enableAppMenuItem(AppConstants.COM_USB);
                                                 }
                                                 else if (da.RS232Info.Type == AppConstants.COM_BLUETOOTH)
                                                 {
                                                     enableAppMenuItem(AppConstants.COM_BLUETOOTH);
                                                 }
                                             }
                                             else
                                             {
                                                 // An existing node is shown again along with its
                                                 // type and root ancestors. The casts expect the
                                                 // chain device, group, type node, root node; a
                                                 // different chain throws, and the outer catch
                                                 // reports it.
                                                 deviceNode.IsVisible = true;
                                                 TypeNode parentNode = deviceNode.Parent.Parent as TypeNode;
                                                 parentNode.IsVisible = true;
                                                 RootNode anyRoot = parentNode.Parent as RootNode;
                                                 anyRoot.IsVisible = true;

                                                 GroupNode productNode = deviceNode.Parent as GroupNode;
                                                 if (productNode != null)
                                                 {
                                                     productNode.IsVisible = true;
                                                     productNode.IsExpanded = true;
                                                 }
                                             }
                                         }
                                     }
                                 }
                             }

                             //hide any USB/Bluetooth product nodes with no children
                             foreach (RootNode r in ic)
                             {
                                 root = r;
                                 ObservableCollection<TypeNode> rootIC = root.Types;
                                 foreach (TypeNode typ in rootIC)
                                 {
                                     tn = typ;
                                     ObservableCollection<GroupNode> tnIC2 = tn.Groups;

                                     // Product groups are hidden, not removed, when their Devices
                                     // list is empty, so GetProductNode still finds them for an
                                     // accessory plugged in later. Discovered Bluetooth devices
                                     // (BtAddress set) hold no DeviceNode and stay shown.
                                     for (int i = tnIC2.Count - 1; i >= 0; i--)
                                     {
                                         gn = tnIC2[i];

                                         if (gn.Devices.Count == 0 && gn.BtAddress == null)
                                         {
                                             gn.IsVisible = false;
                                         }
                                     }
                                 }
                             }
                         }
                     }
                     finally
                     {
                         // Ended even when an edit throws, so the tree is not left in initialization.
                         mainTrv.EndInit();
                     }
                 }));
                // Runs after Invoke has returned, so the label is cleared only once every tree
                // edit is done.
                UpdateStatusBar("", null);
            }
            catch (Exception ex)
            {
                // Errors are matched on their message text: the Bluetooth stack error gets a plain
                // instruction for the user, and anything else gets the generic internal-error box.
                if (ex.Message.Contains("No supported Bluetooth protocol stack found"))
                {
                    apsUtils.CustomMessageBox.Show("Bluetooth is disabled or unsupported on this PC." + Environment.NewLine + "Please enable Bluetooth and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                    Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error); }));
                }
            }
        }

        /// <summary>
        /// Locks the navigation tab and Bluetooth discovery, and switches off every device command,
        /// while an operation runs.
        /// </summary>
        private void disableControls_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    leftTabCtrl.IsEnabled = false;
                    discoverBTMen.IsEnabled = false;
                    ResetMenuToolBar();
                }));
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error); }));
            }
        }

        /// <summary>
        /// Unlocks the navigation tab and Bluetooth discovery. Device commands are reset, not
        /// restored, so the user reselects a node to get them back. The close command is enabled
        /// only while a right-hand tab is open.
        /// </summary>
        private void enableControls_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {
                    leftTabCtrl.IsEnabled = true;
                    discoverBTMen.IsEnabled = true;
                    ResetMenuToolBar();

                    if (rightTabOpen())
                    {
                        closeMen.IsEnabled = true;
                    }
                    else
                    {
                        closeMen.IsEnabled = false;
                    }
                }));
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error); }));
            }
        }

        /// <summary>
        /// Only enables the close command. The element is set directly, without the dispatcher, so
        /// this works only when the event is raised on the UI thread; otherwise WPF throws and the
        /// catch reports it.
        /// </summary>
        private void enableClose_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                closeMen.IsEnabled = true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error); }));
            }
        }

        /// <summary>
        /// Closing happens in the completion event, and any failure from closeMain is reported in a
        /// box instead of being thrown.
        /// </summary>
        private void close_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                closeMain();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error); }));
            }
        }

        /// <summary>
        /// Runs on a worker thread with the DeviceNode as argument. It opens the device's port at
        /// 115200 baud, 8 data bits, no parity and one stop bit, and may switch the device into
        /// test mode. It then sends the identify command with the product's LED list and
        /// disconnects. The outer finally refreshes the tree and re-enables controls on every exit.
        /// </summary>
        private void deviceIdentifyWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                try
                {
                    DeviceNode dn = (DeviceNode)e.Argument;

                    // configInfo is looked up by the device's ProductID. A first LED entry of
                    // "N/A" makes the method report the feature as unsupported and return without
                    // opening the port.
                    if (configInfo[dn.Product.ProductID].leds[0] == "N/A")
                    {
                        // Set before the box appears, so the blink ends while the user reads the
                        // message.
                        statusBarTimerStop = true;
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                        {
                            apsUtils.CustomMessageBox.Show(MainHandler.WPFHandler, "This feature is not supported for this device.", "APS", MessageBoxButton.OK, MessageBoxImage.Information);
                        }));
                        UpdateTreeView();
                        EnableControls();
                        return;
                    }

                    bool isConnected = false;
                    // Main.currentDevice is static and passed by ref, so the connect call may
                    // replace it; every later call here works on that same shared device.
                    isConnected = AccyUtils.ConnectRS232(ref Main.currentDevice, dn.PortName, 115200, 8, Parity.None, StopBits.One);

                    if (isConnected)
                    {
                        if (configInfo[dn.Product.ProductID].sendFactoryTest)
                        {
                            // Products flagged sendFactoryTest are put into test mode first, and
                            // the thread then waits one second before the identify command is
                            // sent.
                            AccyUtils.EnterAtmelTestMode(Main.currentDevice);
                            System.Threading.Thread.Sleep(1000);
                        }

                        AccyUtils.IdentifyDevice(ref Main.currentDevice, configInfo[dn.Product.ProductID].leds);
                        AccyUtils.DisconnectRS232(ref Main.currentDevice);
                    }
                    else
                    {
                        // Dialogs go through the dispatcher because this method runs off the UI
                        // thread, and Invoke waits until the user closes the box.
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                        {
                            apsUtils.CustomMessageBox.Show(MainHandler.WPFHandler, "Unable to connect to device.  Please reconnect USB cable and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        }));
                    }

                    statusBarTimerStop = true;
                }
                catch (Exception ex)
                {
                    statusBarTimerStop = true;
                    // The port is released, so a later connect to it does not fail.
                    AccyUtils.DisconnectRS232(ref Main.currentDevice);
                    Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error); }));
                }
            }
            finally
            {
                // Runs on every exit from the method, including the early return and the catch, so
                // each identify attempt ends with a tree refresh request and controls re-enabled.
                UpdateTreeView();
                EnableControls();
            }
        }

        /// <summary>
        /// Reads version data from a device and shows it in an InformationDialog. ReadUSBData is
        /// subscribed to the device's data event, and each request clears the shared deviceInfo
        /// field and then polls it. The version may gain a firmware build checksum and, for
        /// voice-prompt products, a language list read after the serial port is closed. The finally
        /// always refreshes the tree and re-enables controls.
        /// </summary>
        private void deviceInformationWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                try
                {
                    DeviceNode dn = (DeviceNode)e.Argument;
                    bool isConnected = false;

                    isConnected = AccyUtils.ConnectRS232(ref Main.currentDevice, dn.PortName, 115200, 8, Parity.None, StopBits.One);

                    if (isConnected)
                    {
                        // Kept in a local so the same delegate instance can be removed on each
                        // exit path below.
                        SerialDataReceivedEventHandler onDataReceived_Append = new SerialDataReceivedEventHandler(ReadUSBData);
                        currentDevice.dataReceivedEvent += onDataReceived_Append;

                        if (configInfo[dn.Product.ProductID].sendFactoryTest)
                        {
                            AccyUtils.EnterAtmelTestMode(Main.currentDevice);
                            System.Threading.Thread.Sleep(1000);
                        }

                        // Cleared before the request, so data left from an earlier read is not
                        // mistaken for this reply.
                        deviceInfo = null;
                        AccyUtils.GetDeviceInfo(Main.currentDevice);

                        // Polls up to 200 times at 10 ms, about two seconds in all, and stops as
                        // soon as deviceInfo is set.
                        for (int i = 0; i < 200; i++)
                        {
                            if (deviceInfo != null)
                                break;

                            System.Threading.Thread.Sleep(10);
                        }

                        // No reply came in time. The user is told, the handler is removed and the
                        // port is closed before returning, and the finally still runs.
                        if (deviceInfo == null)
                        {
                            statusBarTimerStop = true;
                            this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                            {
                                apsUtils.CustomMessageBox.Show(MainHandler.WPFHandler, "No information available for this device", "APS", MessageBoxButton.OK, MessageBoxImage.Information);
                            }));

                            if (currentDevice != null)
                            {
                                currentDevice.dataReceivedEvent -= onDataReceived_Append;
                                AccyUtils.DisconnectRS232(ref Main.currentDevice);
                            }

                            return;
                        }

                        //Version
                        string version = AccyUtils.ByteArrayToString(deviceInfo).Split("_".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[0];

                        // The version is the reply text before its first underscore, with empty
                        // pieces dropped: "2.1_7" gives "2.1", and "_2.1" also gives "2.1". Text
                        // made only of underscores splits into no pieces, so indexing [0] throws
                        // and the catch reports it. Products with multipleVersions also request a
                        // checksum with their csCommand, using the same clear-and-poll wait.
                        if (configInfo[dn.Product.ProductID].multipleVersions)
                        {
                            string checksum = String.Empty;
                            deviceInfo = null;
                            AccyUtils.GetDeviceFWChecksum(Main.currentDevice, configInfo[dn.Product.ProductID].csCommand);

                            for (int i = 0; i < 200; i++)
                            {
                                if (deviceInfo != null)
                                    break;

                                System.Threading.Thread.Sleep(10);
                            }

                            // A missing or empty checksum leaves the version unchanged, so a
                            // timeout on this second request is not reported to the user.
                            if (deviceInfo != null)
                            {
                                checksum = AccyUtils.ByteArrayToHexString(deviceInfo);

                                if (checksum != String.Empty)
                                {
                                    version += " (Build: " + checksum + ")";
                                }
                            }
                        }

                        //Language
                        List<string> csrVersion = null;

                        // Language data needs a different device mode. The mode command is sent,
                        // then after half a second the data handler is removed and the serial port
                        // closed. The mode check and the language read below happen after the port
                        // is released.
                        if (configInfo[dn.Product.ProductID].voicePrompts)
                        {
                            AccyUtils.EnterCSRMode(Main.currentDevice);
                            System.Threading.Thread.Sleep(500);
                            currentDevice.dataReceivedEvent -= onDataReceived_Append;
                            AccyUtils.DisconnectRS232(ref Main.currentDevice);

                            // Checks every 500 ms for up to 20000 ms, 40 checks in all. elapsed
                            // reaches 20000 only when no check succeeded; a success on the last
                            // check breaks with elapsed at 19500.
                            long elapsed = 0;
                            for (elapsed = 0; elapsed < 20000; elapsed += 500)
                            {
                                if (AccyUtils.IsDeviceInCSRMode())
                                    break;

                                System.Threading.Thread.Sleep(500);
                            }

                            if (elapsed == 20000) //cannot enter CSR mode
                            {
                                this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                                {
                                    apsUtils.CustomMessageBox.Show(MainHandler.WPFHandler, "Unable to retrieve language information.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                                }));
                            }
                            else
                            {
                                // GetLanguageInfo is given the install directory, a 10000 timeout
                                // value and the prompt-language dictionary; a null or empty result
                                // leaves the version as it is.
                                csrVersion = AccyUtils.GetLanguageInfo(Main.currentDevice, AppConstants.DEFAULT_INSTALL_DIR, 10000, AppConstants.VP_LANGUAGES_DICT);
                                System.Threading.Thread.Sleep(1000);

                                // Languages are appended comma-separated in parentheses; for
                                // example, a list of English and French adds " (English, French)"
                                // to the version.
                                if (csrVersion != null && csrVersion.Count > 0)
                                {
                                    version += " (";

                                    for (int i = 0; i < csrVersion.Count; i++)
                                    {
                                        version += csrVersion[i];

                                        if (i < csrVersion.Count - 1)
                                        {
                                            version += ", ";
                                        }
                                    }

                                    version += ")";
                                }

                                // The mode is exited only on the path where it was reached; the
                                // timeout path shows its error and skips this call.
                                AccyUtils.ExitCSRMode(AppConstants.DEFAULT_INSTALL_DIR, 10000);
                            }
                        }

                        // The blink stops before the dialog opens. ShowDialog runs inside Invoke,
                        // so this worker waits for the user to close the dialog before it releases
                        // the port.
                        statusBarTimerStop = true;
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                        {
                            InformationDialog info = new InformationDialog(version);
                            info.ShowDialog();
                        }));

                        // The handler is removed and the port closed only while a device object is
                        // still held.
                        if (currentDevice != null)
                        {
                            currentDevice.dataReceivedEvent -= onDataReceived_Append;
                            AccyUtils.DisconnectRS232(ref Main.currentDevice);
                        }
                    }
                    else
                    {
                        statusBarTimerStop = true;
                        this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                        {
                            apsUtils.CustomMessageBox.Show(MainHandler.WPFHandler, "Unable to connect to device.  Please reconnect USB cable and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                        }));
                    }
                }
                catch (Exception ex)
                {
                    statusBarTimerStop = true;
                    // The data handler and the port are released, as on the normal exit.
                    if (currentDevice != null)
                    {
                        // A new delegate for ReadUSBData compares equal to the one added earlier,
                        // since it has the same target and method, so this removes the original
                        // subscription.
                        currentDevice.dataReceivedEvent -= new SerialDataReceivedEventHandler(ReadUSBData);
                        AccyUtils.DisconnectRS232(ref Main.currentDevice);
                    }
                    Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                    this.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error); }));
                }
            }
            finally
            {
                UpdateTreeView();
                EnableControls();
            }
        }
        #endregion

        #region METHODS
        /// <summary>
        /// Returns the first group under the type node whose ProductID matches, or null when none
        /// does. A null typeNode makes the loop throw; that is reported in a box and null is
        /// returned.
        /// </summary>
        private GroupNode GetProductNode(TypeNode typeNode, int productID)
        {
            try
            {
                foreach (GroupNode child in typeNode.Groups)
                {
                    if (child.ProductID == productID)
                    {
                        return child;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error); }));
            }

            return null;
        }

        /// <summary>
        /// Starts the shared tree-refresh worker. If it is already running, RunWorkerAsync throws
        /// InvalidOperationException with the busy message. That case is only written to debug
        /// output, so overlapping refresh requests are dropped, not queued.
        /// </summary>
        public static void UpdateTreeView()
        {
            try
            {
                updateTreeviewWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                if (!ex.Message.Contains("This BackgroundWorker is currently busy and cannot run multiple tasks concurrently"))
                {
                    apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Locks the same controls as disableControls_RunWorkerCompleted, but directly through the
        /// dispatcher instead of through a worker.
        /// </summary>
        public void DisableControls()
        {
            try
            {
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => 
                {
                    leftTabCtrl.IsEnabled = false;
                    discoverBTMen.IsEnabled = false;
                    ResetMenuToolBar(); 
                }));
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                if (!ex.Message.Contains("This BackgroundWorker is currently busy and cannot run multiple tasks concurrently"))
                {
                    apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Starts the shared enable worker. Being static, it can be called from the device workers;
        /// a request made while the worker is busy is dropped, as in UpdateTreeView.
        /// </summary>
        public static void EnableControls()
        {
            try
            {
                enableControlsWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                if (!ex.Message.Contains("This BackgroundWorker is currently busy and cannot run multiple tasks concurrently"))
                {
                    apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Starts the worker that enables the close command; a request while it is still running is
        /// dropped silently.
        /// </summary>
        public static void EnableClose()
        {
            try
            {
                enableCloseWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                if (!ex.Message.Contains("This BackgroundWorker is currently busy and cannot run multiple tasks concurrently"))
                {
                    apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Starts the close worker; a second request while it runs is dropped rather than raising
        /// an error box.
        /// </summary>
        public static void CloseAll()
        {
            try
            {
                closeWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                if (!ex.Message.Contains("This BackgroundWorker is currently busy and cannot run multiple tasks concurrently"))
                {
                    apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Disables all seven menu commands and their seven toolbar buttons, including write, which
        /// none of the selection handlers here enables again.
        /// </summary>
        private void ResetMenuToolBar()
        {
            try
            {
                upgradeMen.IsEnabled = false;
                retrieveLogMen.IsEnabled = false;
                identifyMen.IsEnabled = false;
                informationMen.IsEnabled = false;
                configurationMen.IsEnabled = false;
                audioMen.IsEnabled = false;
                writeMen.IsEnabled = false;

                tbUpgradeBtn.IsEnabled = false;
                tbRetrieveLogBtn.IsEnabled = false;
                tbIdentifyBtn.IsEnabled = false;
                tbInformationBtn.IsEnabled = false;
                tbConfigurationBtn.IsEnabled = false;
                tbAudioBtn.IsEnabled = false;
                tbWriteBtn.IsEnabled = false;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error); }));
            }
        }

        /// <summary>
        /// Sets the label text and colour through the dispatcher so worker threads can call it. The
        /// blank calls pass null, which leaves the label with no foreground brush.
        /// </summary>
        private void UpdateStatusBar(string text, SolidColorBrush color)
        {
            try
            {
                Dispatcher.Invoke(DispatcherPriority.Background,
                new Action(() =>
                {
                    statusLbl.Foreground = color;
                    statusLbl.Content = text;
                }));
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error); }));
            }
        }

        /// <summary>
        /// Tears down every right-hand tab. Tab content is matched by the short name of its type
        /// and then cast. Audio and Configuration pages get Cleanup, and a Configuration page also
        /// empties configNode's Devices. Afterwards every tab is removed and the close command
        /// disabled.
        /// </summary>
        public void CleanUpRightPanel()
        {
            try
            {
                TabControl rightTabCtrl = FindName("rightTabCtrl") as TabControl;
                Audio audio;
                Configuration config;

                // Each tab is cast to CloseableTabItem; a tab of another type throws, and the tabs
                // stay open apart from pages already cleaned up.
                foreach (CloseableTabItem item in rightTabCtrl.Items)
                {
                    if (item.Content.GetType().Name == "Audio")
                    {
                        audio = (Audio)(item.Content);
                        audio.Cleanup();
                    }
                    else if (item.Content.GetType().Name == "Configuration")
                    {
                        config = (Configuration)(item.Content);
                        config.Cleanup();

                        // Removing from the last index down keeps the remaining indexes valid
                        // while the loop runs.
                        for (int i = configNode.Devices.Count - 1; i >= 0; i--)
                        {
                            configNode.Devices.RemoveAt(i);
                        }
                    }
                }

                rightTabCtrl.Items.Clear();
                closeMen.IsEnabled = false;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error); }));
            }
        }

        /// <summary>
        /// Shows the about dialog modally; the call returns when the dialog closes, and any error
        /// is shown in a box.
        /// </summary>
        public static void aboutMain()
        {
            try
            {
                AboutDialog ad = new AboutDialog();
                ad.ShowDialog();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        public static void helpMain()
        {
            try
            {
                // The path is the application base directory followed by help\APS.chm; the base
                // directory is the folder the application was started from.
                HelpProvider.HelpFileName = AppDomain.CurrentDomain.BaseDirectory + "help\\APS.chm";
                // The help file opens at its table of contents, with no parent control.
                System.Windows.Forms.Help.ShowHelp(null, HelpProvider.HelpFileName, System.Windows.Forms.HelpNavigator.TableOfContents);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion
    }
}
