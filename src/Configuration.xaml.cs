using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

using accycp;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// The Configuration panel: the device and its codeplug components on the left (codeplugTrv);
    /// on the right, the label and control of each shown element of the selected component for
    /// the device's product (apsInfo.product) and of the rows shared by every product.
    /// The labels and controls belong to the elements of codeplug.cpDict (built once by
    /// Main.CreateCodeplugFields), so the panel only lends them a place and gives them back in Cleanup.
    /// </summary>
    public partial class Configuration : UserControl
    {
        #region local variables
        /// <summary>Element.product of the rows shared by every product.</summary>
        private const ushort ALL_PRODUCTS = 254;
        #endregion

        #region constructor
        public Configuration()
        {
            InitializeComponent();
        }
        #endregion

        #region public methods
        /// <summary>
        /// Gives back the element controls (a control can have only one parent, and a later
        /// Configuration panel shows them again) and lets go of the tree's items.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                ReleaseRows();
                codeplugTrv.ItemsSource = null;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region EVENT HANDLERS
        /// <summary>
        /// A component (DeviceNode) shows its rows; the device itself (GroupNode) shows none.
        /// </summary>
        private void codeplugTrv_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {
                ReleaseRows();

                DeviceNode component = e.NewValue as DeviceNode;
                if (component != null)
                {
                    ShowComponent(component.Text);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region rows
        /// <summary>
        /// Adds one row (label, control) for each shown element of the component that belongs to
        /// the product being configured or to every product, in codeplug.cpDict order.
        /// </summary>
        private void ShowComponent(string component)
        {
            int row = 0;
            foreach (KeyValuePair<string, Element> kvp in codeplug.cpDict)
            {
                Element element = kvp.Value;
                if (element.component != component || !element.show)
                {
                    continue;
                }
                if (element.product != apsInfo.product && element.product != ALL_PRODUCTS)
                {
                    continue;
                }

                elementsGrd.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                AddCell(element.controlLbl as UIElement, row, 0);
                AddCell(element.control as UIElement, row, 1);
                row++;
            }
        }

        private void AddCell(UIElement control, int row, int column)
        {
            if (control == null)
            {
                return;
            }

            Grid.SetRow(control, row);
            Grid.SetColumn(control, column);
            elementsGrd.Children.Add(control);
        }

        /// <summary>
        /// Removes the shown rows, which frees their controls for another parent.
        /// </summary>
        private void ReleaseRows()
        {
            elementsGrd.Children.Clear();
            elementsGrd.RowDefinitions.Clear();
        }
        #endregion
    }
}
