using System;

namespace accycp
{
    /// <summary>
    /// One codeplug field, built from one row of the codeplug resource sheet (Main.CreateCodeplugFields).
    /// The key in codeplug.cpDict is tag, which holds "TAG_product".
    /// </summary>
    public class Element
    {
        #region Sheet columns
        /// <summary>Param_Index: the field's number on the device.</summary>
        public ushort index;
        /// <summary>TAG, with "_" and the product appended.</summary>
        public string tag;
        /// <summary>Param_Type: "ComboBox", "NumericUpDown", "HexNumericUpDown", "CheckBox" or "TextBox".</summary>
        public string type;
        /// <summary>Param_Size and its optional [ArraySize].</summary>
        public byte size, sizeArrLength;
        /// <summary>Q Format.</summary>
        public byte q_format;
        /// <summary>Label shown beside the control.</summary>
        public string label;
        /// <summary>DataType: "Hexadecimal" makes the number columns read as hex.</summary>
        public string datatype;
        /// <summary>Component the field is listed under (a cpComponents name).</summary>
        public string component;
        /// <summary>DESCRIPTION, shown in the help popup; empty when the sheet has none or "N/A".</summary>
        public string description = String.Empty;
        /// <summary>ComboBox Items (texts) and DIALOG.</summary>
        public string[] items, dialog;
        /// <summary>Item Values: the value each ComboBox item stands for.</summary>
        public decimal[] itemValues;
        /// <summary>Default Value, and the current value (value[0] is what the controls show and the write sends).</summary>
        public decimal[] defaultValue, value;
        /// <summary>Minimum, Maximum and Step Value.</summary>
        public decimal minimum, maximum, step;
        /// <summary>Editable and Show Item.</summary>
        public bool edit, show;
        /// <summary>Product the row belongs to (the worksheet's number); 254 for rows shared by every product.</summary>
        public ushort product;
        #endregion

        #region Controls
        /// <summary>The WPF control that edits the value, and the TextBox that holds its label.</summary>
        public object control, controlLbl;
        #endregion
    }
}
