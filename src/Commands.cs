/*
 * Static handlers for WPF command routing: the CanExecute handlers mark their commands as
 * runnable, and the Execute handlers pass the work to static methods on Main, keeping no state
 * here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using rs232;
using accyUtils;

namespace Accessory.Programming.Software
{
    public class Commands
    {

        public static void NoCheckingCanExecute(
            object sender,
            CanExecuteRoutedEventArgs e
        )
        {
            // Set on every query, so any command bound to this handler stays enabled whatever the
            // sender.
            e.CanExecute = true;
        }

        public static void ExitCmdCanExecute(
            object sender,
            CanExecuteRoutedEventArgs e
        )
        {
            // Say yes
            e.CanExecute = true;
        }

        /// <summary>
        /// Closes the right panel through Main.CloseAll, as the Close menu does.
        /// </summary>
        public static void CloseCurrentTabCmdExecute(
            object sender,
            RoutedEventArgs e
        )
        {
            Main.CloseAll();
        }

        public static void HelpCmdExecute(object sender, RoutedEventArgs e)
        {
            // Sender and event arguments are ignored.
            Main.helpMain();
        }

        public static void AboutCmdExecute(object sender, RoutedEventArgs e)
        {
            Main.aboutMain();
        }
    }
}
