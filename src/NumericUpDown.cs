using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// The part NumericUpDown and HexUpDown share: a text box with an up and a down button, and a
    /// whole-number value kept within Minimum..Maximum. The buttons step the value; a number typed
    /// in the box sets it (while typing when it is in range, and clamped when the box loses focus
    /// or Enter is pressed). PropertyChanged is raised with "Value" whenever the value changes.
    /// </summary>
    public abstract class UpDownBase : UserControl, INotifyPropertyChanged
    {
        #region local variables
        private readonly TextBox valueTbx = new TextBox();
        /// <summary>The value, a whole number between the lowest and highest allowed.</summary>
        private decimal current;
        /// <summary>True while the box is being written from the value, so the text is not read back.</summary>
        private bool showingValue;
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #region constructor
        protected UpDownBase(decimal min, decimal max)
        {
            Minimum = min;
            Maximum = max;

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            valueTbx.VerticalContentAlignment = VerticalAlignment.Center;
            valueTbx.Padding = new Thickness(0);
            valueTbx.TextChanged += valueTbx_TextChanged;
            valueTbx.LostKeyboardFocus += valueTbx_LostKeyboardFocus;
            valueTbx.KeyDown += valueTbx_KeyDown;
            Grid.SetRowSpan(valueTbx, 2);
            grid.Children.Add(valueTbx);

            RepeatButton upBtn = CreateButton("M 0,4 L 4,0 L 8,4 Z");
            upBtn.Click += upBtn_Click;
            Grid.SetColumn(upBtn, 1);
            grid.Children.Add(upBtn);

            RepeatButton downBtn = CreateButton("M 0,0 L 8,0 L 4,4 Z");
            downBtn.Click += downBtn_Click;
            Grid.SetColumn(downBtn, 1);
            Grid.SetRow(downBtn, 1);
            grid.Children.Add(downBtn);

            Content = grid;

            // Starts at the allowed value nearest 0.
            current = Clamp(0);
            ShowValue();
        }
        #endregion

        #region properties
        /// <summary>Lowest value allowed.</summary>
        public decimal Minimum { get; private set; }

        /// <summary>Highest value allowed.</summary>
        public decimal Maximum { get; private set; }

        /// <summary>The value as a decimal, for the derived controls' Value.</summary>
        protected decimal CurrentValue
        {
            get { return current; }
        }
        #endregion

        #region derived control parts
        /// <summary>Lowest value the derived control's Value type holds.</summary>
        protected abstract decimal TypeMinimum { get; }

        /// <summary>Highest value the derived control's Value type holds.</summary>
        protected abstract decimal TypeMaximum { get; }

        /// <summary>What the buttons add or take away.</summary>
        protected abstract decimal Step { get; }

        /// <summary>The value as the box shows it.</summary>
        protected abstract string Format(decimal value);

        /// <summary>Reads a typed value; false when the text is not a number of the control's form.</summary>
        protected abstract bool TryParse(string text, out decimal value);
        #endregion

        #region value
        /// <summary>
        /// Sets the value, brought within Minimum..Maximum (and the Value type's range), shows it in
        /// the box, and raises PropertyChanged("Value") when it changed.
        /// </summary>
        protected void SetValue(decimal value)
        {
            Change(Clamp(value));
            ShowValue();
        }

        private void Change(decimal value)
        {
            if (value == current)
            {
                return;
            }

            current = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("Value"));
            }
        }

        private decimal Clamp(decimal value)
        {
            decimal lowest = Math.Max(TypeMinimum, Math.Ceiling(Minimum));
            decimal highest = Math.Min(TypeMaximum, Math.Floor(Maximum));

            if (value > highest)
            {
                value = highest;
            }
            if (value < lowest)
            {
                value = lowest;
            }
            return value;
        }

        private void ShowValue()
        {
            showingValue = true;
            valueTbx.Text = Format(current);
            showingValue = false;
        }

        /// <summary>
        /// Takes the typed text: a number sets the value (clamped), anything else is replaced by the
        /// value shown before.
        /// </summary>
        private void CommitText()
        {
            decimal typed;
            if (TryParse(valueTbx.Text, out typed))
            {
                SetValue(typed);
            }
            else
            {
                ShowValue();
            }
        }
        #endregion

        #region event handlers
        /// <summary>
        /// A typed number within the range becomes the value at once, so a write started without
        /// leaving the box sends it; the text is left as typed.
        /// </summary>
        private void valueTbx_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (showingValue)
                {
                    return;
                }

                decimal typed;
                if (TryParse(valueTbx.Text, out typed) && typed == Clamp(typed))
                {
                    Change(typed);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void valueTbx_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            try
            {
                CommitText();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void valueTbx_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter)
                {
                    CommitText();
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void upBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SetValue(current + Step);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void downBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SetValue(current - Step);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                apsUtils.CustomMessageBox.Show("Error " + AppConstants.INTERNAL_ERROR_ID + ": " + ex.Message, AppConstants.APP_TITLE, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region helpers
        /// <summary>A small repeat button showing an arrow drawn from the given path data.</summary>
        private static RepeatButton CreateButton(string arrowPath)
        {
            Path arrow = new Path();
            arrow.Data = Geometry.Parse(arrowPath);
            arrow.Fill = Brushes.Black;
            arrow.HorizontalAlignment = HorizontalAlignment.Center;
            arrow.VerticalAlignment = VerticalAlignment.Center;

            RepeatButton button = new RepeatButton();
            button.Content = arrow;
            button.Padding = new Thickness(0);
            button.Focusable = false;
            return button;
        }
        #endregion
    }

    /// <summary>
    /// A decimal number box with up/down buttons (the codeplug's "NumericUpDown" fields).
    /// </summary>
    public class NumericUpDown : UpDownBase
    {
        #region constructor
        public NumericUpDown(decimal min, decimal max)
            : base(min, max)
        {
        }
        #endregion

        #region properties
        /// <summary>What the up and down buttons add or take away.</summary>
        public int Increment { get; set; } = 1;

        /// <summary>The value, kept within Minimum..Maximum.</summary>
        public int Value
        {
            get { return (int)CurrentValue; }
            set { SetValue(value); }
        }
        #endregion

        #region UpDownBase parts
        protected override decimal TypeMinimum
        {
            get { return Int32.MinValue; }
        }

        protected override decimal TypeMaximum
        {
            get { return Int32.MaxValue; }
        }

        protected override decimal Step
        {
            get { return Increment; }
        }

        protected override string Format(decimal value)
        {
            return value.ToString("0", CultureInfo.CurrentCulture);
        }

        protected override bool TryParse(string text, out decimal value)
        {
            return Decimal.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value);
        }
        #endregion
    }
}
