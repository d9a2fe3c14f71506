using System.Windows;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// Asks for the device's hardware revision when it cannot be read from the device.
    /// </summary>
    public partial class HardwareRevisionDialog : Window
    {
        /// <summary>
        /// The entered revision (a single character); null when the dialog is cancelled or closed.
        /// </summary>
        public string Revision { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public HardwareRevisionDialog()
        {
            InitializeComponent();
            Owner = Main.MainHandler.WPFHandler;
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            Revision = revisionTbx.Text.Trim();
            DialogResult = true;
        }
    }
}
