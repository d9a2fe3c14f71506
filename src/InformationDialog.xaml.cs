using System.Windows;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// Shows the text it is given (the device information).
    /// </summary>
    public partial class InformationDialog : Window
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="text">The text shown.</param>
        public InformationDialog(string text)
        {
            InitializeComponent();
            Owner = Main.MainHandler.WPFHandler;
            infoTbk.Text = text;
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
