using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

using accyUtils;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// The Audio panel, opened by Main.audioMain for a device over USB (UsbNode) or a discovered
    /// Bluetooth group (BtNode). It shows the connection and the device or group.
    /// </summary>
    public partial class Audio : UserControl
    {
        #region local variables
        /// <summary>The main window's right-hand status text.</summary>
        public TextBlock sbControl;
        /// <summary>How the panel reaches the device.</summary>
        public AccyUtils.ConnectionType ConnectionType;
        /// <summary>The Bluetooth group, when ConnectionType is BLUETOOTH.</summary>
        public GroupNode BtNode;
        /// <summary>The USB device, when ConnectionType is USB.</summary>
        public DeviceNode UsbNode;
        #endregion

        #region constructor
        public Audio()
        {
            InitializeComponent();
        }
        #endregion

        #region public methods
        /// <summary>
        /// Lets go of the nodes and clears the panel's text and the status text it set.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                BtNode = null;
                UsbNode = null;
                connectionTbk.Text = String.Empty;
                if (sbControl != null)
                {
                    sbControl.Text = String.Empty;
                }
                sbControl = null;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region EVENT HANDLERS
        /// <summary>
        /// Shows "USB: device" or "BLUETOOTH: group", here and in the status text.
        /// </summary>
        private void audio_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                string text;
                if (ConnectionType == AccyUtils.ConnectionType.BLUETOOTH && BtNode != null)
                {
                    text = AppConstants.COM_BLUETOOTH + ": " + BtNode.Text;
                }
                else if (ConnectionType == AccyUtils.ConnectionType.USB && UsbNode != null)
                {
                    text = AppConstants.COM_USB + ": " + UsbNode.Text;
                }
                else
                {
                    text = String.Empty;
                }

                connectionTbk.Text = text;
                if (sbControl != null)
                {
                    sbControl.Text = text;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion
    }
}
