using System;
using System.Globalization;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// A hexadecimal number box with up/down buttons (the codeplug's "HexNumericUpDown" fields).
    /// The value is shown in upper-case hex digits; typed text is read as hex, with or without a
    /// leading "0x".
    /// </summary>
    public class HexUpDown : UpDownBase
    {
        #region constructor
        public HexUpDown(decimal min, decimal max)
            : base(min, max)
        {
        }
        #endregion

        #region properties
        /// <summary>What the up and down buttons add or take away.</summary>
        public decimal Increment { get; set; } = 1;

        /// <summary>The value, kept within Minimum..Maximum.</summary>
        public uint Value
        {
            get { return (uint)CurrentValue; }
            set { SetValue(value); }
        }
        #endregion

        #region UpDownBase parts
        protected override decimal TypeMinimum
        {
            get { return UInt32.MinValue; }
        }

        protected override decimal TypeMaximum
        {
            get { return UInt32.MaxValue; }
        }

        protected override decimal Step
        {
            get { return Increment; }
        }

        protected override string Format(decimal value)
        {
            return ((uint)value).ToString("X", CultureInfo.InvariantCulture);
        }

        protected override bool TryParse(string text, out decimal value)
        {
            value = 0;
            string digits = text.Trim();
            if (digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                digits = digits.Substring(2);
            }

            ulong parsed;
            if (!UInt64.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out parsed))
            {
                return false;
            }

            value = parsed;
            return true;
        }
        #endregion
    }
}
