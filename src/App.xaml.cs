using System.Windows;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// The application; its StartupUri creates the Main window and shows it.
    /// </summary>
    public partial class App : Application
    {
    }
}
