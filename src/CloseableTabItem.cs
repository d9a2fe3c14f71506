using System.Windows;
using System.Windows.Controls;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// A tab of the right panel. When closeable, its header shows the text with a small close
    /// button, whose click raises the bubbling CloseTab event with this tab as the source.
    /// </summary>
    public class CloseableTabItem : TabItem
    {
        #region Close event

        public static readonly RoutedEvent CloseTabEvent = EventManager.RegisterRoutedEvent(
            "CloseTab", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CloseableTabItem));

        public event RoutedEventHandler CloseTab
        {
            add { AddHandler(CloseTabEvent, value); }
            remove { RemoveHandler(CloseTabEvent, value); }
        }

        #endregion

        private readonly bool closeable;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="closeable">Whether the header gets a close button.</param>
        public CloseableTabItem(bool closeable)
        {
            this.closeable = closeable;
        }

        /// <summary>
        /// Callers set the header as text; a closeable tab wraps that text with the close button.
        /// </summary>
        protected override void OnHeaderChanged(object oldHeader, object newHeader)
        {
            base.OnHeaderChanged(oldHeader, newHeader);

            string text = newHeader as string;
            if (!closeable || text == null)
            {
                return;
            }

            Button closeBtn = new Button();
            closeBtn.Content = "x";
            closeBtn.FontSize = 10;
            closeBtn.Padding = new Thickness(3, 0, 3, 0);
            closeBtn.Margin = new Thickness(5, 0, 0, 0);
            closeBtn.VerticalAlignment = VerticalAlignment.Center;
            closeBtn.ToolTip = "Close";
            closeBtn.Click += delegate(object sender, RoutedEventArgs e)
            {
                e.Handled = true;
                RaiseEvent(new RoutedEventArgs(CloseTabEvent, this));
            };

            StackPanel panel = new StackPanel();
            panel.Orientation = Orientation.Horizontal;
            panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(closeBtn);

            // The panel is not a string, so this second change leaves it as it is.
            Header = panel;
        }
    }
}
