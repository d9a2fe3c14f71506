using System;
using System.Windows;

namespace apsUtils
{
    /// <summary>
    /// The message box every window of the program shows its messages with.
    /// </summary>
    public static class CustomMessageBox
    {
        #region Show

        /// <summary>
        /// Shows a message box owned by the given window (none when owner is null). A call made off
        /// the owner's UI thread is run on that thread.
        /// </summary>
        public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            if (owner == null)
            {
                return MessageBox.Show(text, caption, button, icon);
            }

            if (!owner.Dispatcher.CheckAccess())
            {
                return owner.Dispatcher.Invoke(new Func<MessageBoxResult>(() => MessageBox.Show(owner, text, caption, button, icon)));
            }

            return MessageBox.Show(owner, text, caption, button, icon);
        }

        /// <summary>
        /// Shows a message box with no owner window.
        /// </summary>
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return Show(null, text, caption, button, icon);
        }

        #endregion
    }
}
