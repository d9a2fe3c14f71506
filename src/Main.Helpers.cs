using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using rs232;
using accyUtils;
using apsUtils;
using accycp;

namespace Accessory.Programming.Software
{
    public partial class Main : Window
    {
        #region Shared State

        /// <summary>
        /// The serial port of the device being worked on.
        /// </summary>
        public static rs232Device currentDevice = null;

        /// <summary>
        /// Set when a supported device is removed while it is being worked on.
        /// </summary>
        public static bool currentDeviceReset = false;

        /// <summary>
        /// USB VID&amp;PID&amp;REV key of each supported device, to its product index.
        /// </summary>
        public static Dictionary<string, byte> supDevicesDict = new Dictionary<string, byte>();

        /// <summary>
        /// Port name to device text, kept when a device comes back on another port.
        /// </summary>
        public static Dictionary<string, string> deviceNumDict = new Dictionary<string, string>();

        private static BackgroundWorker updateTreeviewWorker = new BackgroundWorker();
        private static BackgroundWorker enableControlsWorker = new BackgroundWorker();
        private static BackgroundWorker enableCloseWorker = new BackgroundWorker();
        private static BackgroundWorker closeWorker = new BackgroundWorker();
        private BackgroundWorker disableControlsWorker = new BackgroundWorker();
        private BackgroundWorker deviceIdentifyWorker = new BackgroundWorker();
        private BackgroundWorker deviceInformationWorker = new BackgroundWorker();

        private ObservableCollection<RootNode> _DeviceTypeList = new ObservableCollection<RootNode>();
        private ObservableCollection<GroupNode> _ConfigList = new ObservableCollection<GroupNode>();

        public static readonly RoutedUICommand ExitCmd = new RoutedUICommand("Exit", "ExitCmd", typeof(Main));
        public static readonly RoutedUICommand AboutCmd = new RoutedUICommand("About", "AboutCmd", typeof(Main));

        #endregion

        #region Start

        /// <summary>
        /// Puts the root, the USB type node and one group per product into DeviceTypeList.
        /// </summary>
        private void CreateDeviceTree()
        {
            try
            {
                rootNode.Text = AppConstants.APP_TITLE;
                rootNode.IconPath = "Images\\aps.png";

                TypeNode usbType = new TypeNode();
                usbType.Text = AppConstants.COM_USB;
                usbType.IconPath = "Images\\usb.png";
                usbType.Parent = rootNode;
                rootNode.Types.Add(usbType);

                foreach (ProductInfo product in configInfo)
                {
                    product.Text = product.productName;
                    product.IconPath = "Images\\accy_icon" + product.ProductID.ToString() + ".png";
                    product.Parent = usbType;
                    usbType.Groups.Add(product);
                }

                DeviceTypeList.Add(rootNode);
                // Set here rather than bound, so the first refresh already finds the root in
                // mainTrv.Items.
                mainTrv.ItemsSource = DeviceTypeList;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Registers the handlers of Commands for the close, help, about and exit commands.
        /// </summary>
        private void CreateCommandBindings()
        {
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, Commands.CloseCurrentTabCmdExecute, Commands.NoCheckingCanExecute));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, Commands.HelpCmdExecute, Commands.NoCheckingCanExecute));
            CommandBindings.Add(new CommandBinding(AboutCmd, Commands.AboutCmdExecute, Commands.NoCheckingCanExecute));
            CommandBindings.Add(new CommandBinding(ExitCmd, menExit_Click, Commands.ExitCmdCanExecute));
        }

        /// <summary>
        /// Decrypts every EncryptedData element of the document in place with the given key. A
        /// document without EncryptedData is left as it is.
        /// </summary>
        public static void Decrypt(XmlDocument doc, SymmetricAlgorithm alg)
        {
            XmlNodeList encrypted = doc.GetElementsByTagName("EncryptedData", EncryptedXml.XmlEncNamespaceUrl);

            while (encrypted.Count > 0)
            {
                XmlElement element = (XmlElement)encrypted[0];
                EncryptedData data = new EncryptedData();
                data.LoadXml(element);
                EncryptedXml exml = new EncryptedXml();
                exml.ReplaceData(element, exml.DecryptData(data, alg));
            }
        }

        /// <summary>
        /// The text of a TextBox field: its 16-bit words in hex ("0x1234 0x5678"), the form
        /// writeMain reads back into bytes.
        /// </summary>
        private static string HexWords(decimal[] words)
        {
            return string.Join(" ", Array.ConvertAll(words, w => "0x" + ((uint)w).ToString("X4")));
        }

        #endregion

        #region Tree Lookups

        /// <summary>
        /// Returns the device node with the given text, or null.
        /// </summary>
        private DeviceNode FindDevice(ItemCollection ic, string text)
        {
            foreach (RootNode root in ic)
            {
                foreach (TypeNode type in root.Types)
                {
                    foreach (GroupNode group in type.Groups)
                    {
                        foreach (DeviceNode device in group.Devices)
                        {
                            if (device.Text == text)
                            {
                                return device;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the type node (USB or BLUETOOTH) with the given text, or null.
        /// </summary>
        private TypeNode FindDeviceType(ItemCollection ic, string type)
        {
            foreach (RootNode root in ic)
            {
                foreach (TypeNode typeNode in root.Types)
                {
                    if (typeNode.Text == type)
                    {
                        return typeNode;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Walks up the visual tree from the element to the first ancestor of the given type.
        /// </summary>
        private DependencyObject GetDependencyObjectFromVisualTree(DependencyObject startObject, Type type)
        {
            DependencyObject parent = startObject;

            while (parent != null && !type.IsInstanceOfType(parent))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            return parent;
        }

        /// <summary>
        /// A device of this connection type was found: the actions of the selected node, when it
        /// is of that type, are enabled again after the refresh reset the menus.
        /// </summary>
        private void enableAppMenuItem(string connType)
        {
            try
            {
                DeviceNode dn = mainTrv.SelectedItem as DeviceNode;
                GroupNode gn = mainTrv.SelectedItem as GroupNode;

                if ((dn != null && dn.Type == connType) || (gn != null && gn.Parent != null && gn.Parent.Text == connType))
                {
                    treeView_SelectedItemChanged(mainTrv, null);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error); }));
            }
        }

        #endregion

        #region Device Actions

        /// <summary>
        /// Resets the device's host interface: the device leaves its port and comes back.
        /// </summary>
        private void PerformResetHostInterface(DeviceNode devNode)
        {
            try
            {
                if (AccyUtils.ConnectRS232(ref currentDevice, devNode.PortName))
                {
                    AccyUtils.EnterAccessoryMode(currentDevice);
                    AccyUtils.DisconnectRS232(ref currentDevice);
                }
                else
                {
                    CustomMessageBox.Show(MainHandler.WPFHandler, "Unable to connect to device.  Please reconnect USB cable and try again.", "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void menWrite_Click(object sender, RoutedEventArgs e)
        {
            writeMain();
        }

        private void menDiscoverBT_Click(object sender, RoutedEventArgs e)
        {
            discoverBTMain();
        }

        #endregion

        #region Codeplug Control Handlers

        private void checkBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                CheckBox chk = (CheckBox)sender;

                Element element;
                if (codeplug.cpDict.TryGetValue(chk.Tag.ToString(), out element))
                {
                    element.value[0] = (chk.IsChecked == true) ? 1 : 0;
                }
                else
                {
                    CustomMessageBox.Show(MainHandler.WPFHandler, "Codeplug field not found: " + chk.Tag, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate()
                {
                    CustomMessageBox.Show(MainHandler.WPFHandler, ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        private void hexUpDown_ValueChanged(object sender, EventArgs e)
        {
            try
            {
                HexUpDown hud = (HexUpDown)sender;

                Element element;
                if (codeplug.cpDict.TryGetValue(hud.Tag.ToString(), out element))
                {
                    element.value[0] = hud.Value;
                }
                else
                {
                    CustomMessageBox.Show(MainHandler.WPFHandler, "Codeplug field not found: " + hud.Tag, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate()
                {
                    CustomMessageBox.Show(MainHandler.WPFHandler, ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace, "APS", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        #endregion
    }
}
