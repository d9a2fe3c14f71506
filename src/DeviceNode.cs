/*
 * Holds one tree accessory's state for data binding. The six properties backed by private fields
 * store the new value and then call OnPropertyChanged with their own name, so bound views refresh.
 * The auto-properties carry port, product, parent and upgrade data and raise no notification. The
 * full constructor copies its arguments and turns the NodeType into its text.
 */
using System.ComponentModel;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// One connected accessory in the device tree. The Upgrade and Retrieve Log panels bind its
    /// text, image, progress and status message.
    /// </summary>
    public class DeviceNode : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string text;
        private string iconPath;
        private string imagePath;
        private string statusMessage;
        private double progressValue;
        /// <summary>
        /// Nodes start visible; IsVisible is what hides a node.
        /// </summary>
        private bool isVisible = true;

        public DeviceNode()
        {
        }

        public DeviceNode(string text, NodeType nodeType, ProductInfo product, string portName, BluetoothInfo btInfo)
        {
            this.text = text;
            // Type keeps only the NodeType's text, so callers compare it with the AppConstants
            // strings, as Main.enableAppMenuItem does with its connType. A null nodeType leaves
            // Type null.
            Type = (nodeType == null) ? null : nodeType.ToString();
            Product = product;
            PortName = portName;
            ServiceRecord = btInfo;
            // The icon is copied from the product once, here; later changes to product.IconPath do
            // not reach this node. A null product leaves it null.
            iconPath = (product == null) ? null : product.IconPath;
        }

        public string Text
        {
            get { return text; }
            // Every set raises PropertyChanged, even when the value is the same.
            set { text = value; OnPropertyChanged("Text"); }
        }

        public string IconPath
        {
            get { return iconPath; }
            set { iconPath = value; OnPropertyChanged("IconPath"); }
        }

        public string ImagePath
        {
            get { return imagePath; }
            set { imagePath = value; OnPropertyChanged("ImagePath"); }
        }

        public string StatusMessage
        {
            get { return statusMessage; }
            set { statusMessage = value; OnPropertyChanged("StatusMessage"); }
        }

        public double ProgressValue
        {
            get { return progressValue; }
            set { progressValue = value; OnPropertyChanged("ProgressValue"); }
        }

        public bool IsVisible
        {
            get { return isVisible; }
            set { isVisible = value; OnPropertyChanged("IsVisible"); }
        }

        /// <summary>
        /// Changes to these auto-properties raise no PropertyChanged, so a view bound to them does
        /// not update.
        /// </summary>
        public string PortName { get; set; }
        public string Version { get; set; }
        public int ErrorNumber { get; set; }
        public ulong TimeElapsed { get; set; }
        public bool IsDeviceUpgrading { get; set; }
        public bool IsDeviceUpgraded { get; set; }

        /// <summary>
        /// The connection type: AppConstants.COM_USB or AppConstants.COM_BLUETOOTH.
        /// </summary>
        public string Type { get; set; }

        public ProductInfo Product { get; set; }
        /// <summary>
        /// The constructor does not set Parent; it stays null until assigned.
        /// </summary>
        public GroupNode Parent { get; set; }

        /// <summary>
        /// The Bluetooth address and name of an accessory reached over Bluetooth.
        /// </summary>
        public BluetoothInfo ServiceRecord { get; set; }

        public string Address
        {
            // This is null when there is no ServiceRecord, as for a node made with a null btInfo.
            get { return (ServiceRecord == null) ? null : ServiceRecord.Address; }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // Raising the event is skipped when nothing has subscribed.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
