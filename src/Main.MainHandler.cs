using System.Runtime;
using System.Windows;
using System.Windows.Controls;

using rs232;
using accyUtils;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// Interaction logic for Main.xaml
    /// </summary>
    public partial class Main : Window
    {
        /// <summary>
        /// This is a static class to represent actually Main window instance
        /// </summary>
        public static class MainHandler
        {
            /// <summary>
            /// This is the object that has this main WPF formed 
            /// </summary>
            public static Main WPFHandler;
        }
    }
}
