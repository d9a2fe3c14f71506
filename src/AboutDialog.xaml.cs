/*
 * Displays the application title and the executing assembly's version in two text blocks, with the
 * main window as owner; the OK button closes it.
 */
using System.Reflection;
using System.Windows;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// Shows the program's name and version.
    /// </summary>
    public partial class AboutDialog : Window
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AboutDialog()
        {
            InitializeComponent();
            Owner = Main.MainHandler.WPFHandler;
            nameTbk.Text = AppConstants.APP_TITLE;
            versionTbk.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
