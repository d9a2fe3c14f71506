using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using InTheHand.Net;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// A product group in the device tree: the accessories of one product under a connection
    /// type node, a discovered Bluetooth device, or the device shown in the Configuration panel.
    /// </summary>
    public class GroupNode : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private ObservableCollection<DeviceNode> _devices = new ObservableCollection<DeviceNode>();
        private string text;
        private string iconPath;
        private bool isExpanded = true;
        private bool isVisible = true;

        public ObservableCollection<DeviceNode> Devices
        {
            get { return _devices; }
        }

        public string Text
        {
            get { return text; }
            set { text = value; OnPropertyChanged("Text"); }
        }

        public string IconPath
        {
            get { return iconPath; }
            set { iconPath = value; OnPropertyChanged("IconPath"); }
        }

        public bool IsExpanded
        {
            get { return isExpanded; }
            set { isExpanded = value; OnPropertyChanged("IsExpanded"); }
        }

        public bool IsVisible
        {
            get { return isVisible; }
            set { isVisible = value; OnPropertyChanged("IsVisible"); }
        }

        /// <summary>
        /// Index of the product in Main.configInfo.
        /// </summary>
        public int ProductID { get; set; }

        /// <summary>
        /// The upgrade packages found for this product.
        /// </summary>
        public List<PackageInfo> UpakList { get; set; }

        public TypeNode Parent { get; set; }

        public BluetoothAddress BtAddress { get; set; }

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
