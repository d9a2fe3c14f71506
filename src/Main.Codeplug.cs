/*
 * Parses framed USB replies from the accessory, and builds and maintains the codeplug editor: one
 * WPF label and control per field defined in an encrypted resource spreadsheet.
 * CreateCodeplugFields must run first. It decrypts the resource file, turns every spreadsheet row
 * into an Element, gives shown rows their controls and registers each Element in codeplug.cpDict
 * under its product-suffixed tag. ProcessUSBData checks each frame's CRC and hands codeplug read
 * replies to the codeplug unpackers. UpdateCodeplugControls copies the Element values into the
 * controls. Going the other way, the control handlers find their Element through the control's Tag
 * and write the edited value back into value[0].
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Globalization;
using System.Diagnostics;
using System.ComponentModel;
using System.Resources;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Windows.Threading;

using System.Security.Cryptography;

using rs232;
using accyUtils;

using apsUtils;

using accycp;


namespace Accessory.Programming.Software
{
    public partial class Main
    {
    #region MAIN WINDOW FUNCTIONS
    #region Data Event Processing
    /// <summary>
    /// Walks the received buffer byte by byte looking for a 0xF8 or 0xFB start byte. A frame is a
    /// 2-byte msgType, sender, receiver, 2-byte port, 2-byte data count, the data and a 2-byte CRC.
    /// Only msgType 0xF800 is decoded. Frames of any other type have just their 2 type bytes
    /// consumed, and the bytes after them are scanned again as possible start bytes. Bytes that are
    /// not a start byte are read and dropped one at a time, so the parser resynchronises after
    /// noise or a bad frame.
    /// </summary>
    private void ProcessUSBData(byte[] message)
    {
        // Scratch fields for one frame; they are reused on every pass of the while loop and
        // overwritten before each frame is decoded.
        byte data = 0,
            senderId = 0,
            rcvrId = 0;

        // nCRC_Calc holds the running CRC and is reset to the 0xffff seed for each frame; nCRC_Rx
        // is the CRC carried in the frame, which the calculated one must equal.
        ushort msgType = 0,
            portId = 0,
            nDataBytes = 0,
            nCRC_Calc = 0xffff,
            nCRC_Rx = 0;


        // iInPtr is the read position and iMsgLen the number of unread bytes; both go by ref into
        // every AccyUtils buffer helper, and the while loop ends only when iMsgLen is no longer
        // positive or a partial frame breaks out.
        int iInPtr = 0,
            iMsgLen = message.Length;

        try
        {
            // Several frames can arrive in one buffer, so decoding repeats until every byte has
            // been used.
            while (iMsgLen > 0)
            {
                nCRC_Calc = 0xffff;  //each frame's CRC starts from the seed

                //Start sequence ???
                if (AccyUtils.buffer_peek_u8(message, ref iInPtr, ref iMsgLen, ref data) == 0 && (data == 0xF8 || data == 0xFB))
                {
                        // A frame whose bytes have not all arrived yet is kept for the next read:
                        // the 8-byte header (nDataBytes at 6-7), the data and the 2-byte CRC.
                        if (iMsgLen < 8 || (message[iInPtr + 1] == 0x00 && iMsgLen < 10 + ((message[iInPtr + 6] << 8) | message[iInPtr + 7])))
                        {
                            // Example: byte 1 is 0x00 and bytes 6-7 are 0x00 0x05, so the frame
                            // needs 10 + 5 = 15 bytes; with only 12 left, those 12 bytes are
                            // copied to rxPending and parsing of this buffer stops.
                            rxPending = new byte[iMsgLen];
                            Array.Copy(message, iInPtr, rxPending, 0, iMsgLen);
                            // Leaves the while loop, not just the switch, so no later bytes are
                            // looked at in this call.
                            break;
                        }

                        // The start byte peeked above is the high byte of msgType, so this read
                        // begins at that same byte; 0xF800 needs the next byte to be 0x00.
                        AccyUtils.buffer_read_u16(message, ref iInPtr, ref iMsgLen, ref msgType);
                        switch (msgType)
                        {
                            // A full frame: sender, receiver, port and data count are read in wire
                            // order before the data.
                            case 0xF800:  //MSC_DATA
                                {
                                    // These four reads use the same offsets (2, 3, 4 and 6) that
                                    // the completeness check and the rebuilt msgIn array assume.
                                    AccyUtils.buffer_read_u8(message, ref iInPtr, ref iMsgLen, ref senderId);
                                    AccyUtils.buffer_read_u8(message, ref iInPtr, ref iMsgLen, ref rcvrId);
                                    AccyUtils.buffer_read_u16(message, ref iInPtr, ref iMsgLen, ref portId);
                                    // nDataBytes comes from the frame itself and sizes msgIn; it
                                    // is the same count the completeness check used.
                                    AccyUtils.buffer_read_u16(message, ref iInPtr, ref iMsgLen, ref nDataBytes);

                                    //Payload
                                    byte[] msgIn = new byte[8 + 2 + nDataBytes];  //8 -> msgType + senderId + rcvrId + portId + nDataBytes //2 -> CRC
                                    // msgIn rebuilds the frame in one contiguous array so the CRC
                                    // can be computed over it. Example: nDataBytes 3 gives a
                                    // 13-byte array with the header at 0-7, data at 8-10 and the
                                    // CRC at 11-12.
                                    AccyUtils.writeUInt16(msgIn, 0, msgType);  //start sequence
                                    AccyUtils.writeByte(msgIn, 2, senderId);  //sender ID
                                    AccyUtils.writeByte(msgIn, 3, rcvrId);  //receiver ID
                                    AccyUtils.writeUInt16(msgIn, 4, portId);  //port ID
                                    AccyUtils.writeUInt16(msgIn, 6, nDataBytes);  //num of data bytes

                                    // Copies the data bytes one at a time into msgIn from index 8,
                                    // advancing the read position past the data.
                                    for (int i = 0; i < nDataBytes; i++)
                                    {
                                        AccyUtils.buffer_read_u8(message, ref iInPtr, ref iMsgLen, ref data);
                                        AccyUtils.writeByte(msgIn, i + 8, data);
                                    }

                                    // The received CRC is placed after the data but is left out of
                                    // the CRC calculation range below.
                                    AccyUtils.buffer_read_u16(message, ref iInPtr, ref iMsgLen, ref nCRC_Rx);  //CRC
                                    AccyUtils.writeUInt16(msgIn, nDataBytes + 8, nCRC_Rx);


                                    // The CRC covers exactly the 8 header bytes and the data,
                                    // nDataBytes + 8 bytes in all, starting from the 0xffff seed.
                                    nCRC_Calc = AccyUtils.CalculateCRC(msgIn, nDataBytes + 8, nCRC_Calc);
                                    // On a mismatch only a debug line is written; the frame's
                                    // bytes are already consumed, so scanning resumes after it and
                                    // nothing is stored.
                                    if (nCRC_Calc == nCRC_Rx)
                                    {
                                        //senderID 0 - PC, 1 - PT
                                        switch (senderId)
                                        {
                                            // msgIn[8], the first data byte, selects the reply
                                            // type; each case reads its own fields at fixed
                                            // offsets inside msgIn.
                                            case 0:  //This is where we process messages to the computer
                                                switch (msgIn[8])  //messageid
                                                {
                                                    // Replies 0x81, 0x82 and 0x83 are accepted and
                                                    // ignored here.
                                                    case 0x81: // ACC_PID_PROG_WRITE_CPLAB_MSG_ID
                                                        break;
                                                    case 0xC2: // ACC_PID_PROG_READ_DEV_INFO_MSG_ID
                                                        // msgIn[9] is the length and the info bytes start at
                                                        // index 10; for example msgIn[9] = 4 copies
                                                        // msgIn[10..13] into a new 4-byte deviceInfo.
                                                        deviceInfo = new byte[msgIn[9]];
                                                        Array.Copy(msgIn, 10, deviceInfo, 0, msgIn[9]);
                                                        break;
                                                    case 0x86: // firmware checksum, laid out as Upgrade's parser reads it
                                                        // Here the length sits at index 14 and the bytes
                                                        // start at 15, so for example msgIn[14] = 6 copies
                                                        // msgIn[15..20].
                                                        deviceInfo = new byte[msgIn[14]];
                                                        Array.Copy(msgIn, 15, deviceInfo, 0, msgIn[14]);
                                                        break;
                                                    case 0x84: // ACC_PID_PROG_READ_CPLAB_MSG_ID

                                                        // Length minus 11 drops the 8 header bytes, the
                                                        // message id byte and the 2 CRC bytes. Example:
                                                        // nDataBytes 20 gives a 30-byte msgIn and a 19-byte
                                                        // cpData copied from msgIn[9..27].
                                                        byte[] cpData = new byte[msgIn.Length - 11];  //sets array to -> data only only
                                                        Array.Copy(msgIn, 9, cpData, 0, msgIn.Length - 11);  //copies to cpData ready to unpack

                                                        // The unpack layout depends on the selected
                                                        // product's acmpVer: 0 uses the original layout, any
                                                        // other value uses the Ver1 layout.
                                                        if (configInfo[apsInfo.product].acmpVer == 0)
                                                        {
                                                            codeplug.unpackCodeplugData(apsInfo.product, cpData); // Unpack the data
                                                        }
                                                        else
                                                        {
                                                            codeplug.unpackCodeplugData_Ver1(apsInfo.product, cpData); // Unpack the data
                                                        }

                                                        // Set only after the unpack returns; an exception
                                                        // inside the unpack jumps to the catch and leaves
                                                        // the flag unchanged.
                                                        apsInfo.cpRead = true;

                                                        break;
                                                    case 0x85:
                                                        // Reply 0x85 only raises the cpWrite flag; its data
                                                        // is not read.
                                                        apsInfo.cpWrite = true;
                                                        break;
                                                    case 0x82: //ACC_PID_PROG_READ_BATLUT_MSG_ID
                                                        break;
                                                    case 0x83: // ACC_PID_PROG_WRITE_BATLUT_MSG_ID
                                                        break;
                                                    default:
                                                        break;
                                                }
                                                break;
                                            // Senders 1 to 9 and 11 to 19 clear deviceInfo. Sender
                                            // 10 and any other value fall through the switch and
                                            // leave it unchanged.
                                            case 1:
                                            case 2:
                                            case 3:
                                            case 4:
                                            case 5:
                                            case 6:
                                            case 7:
                                            case 8:
                                            case 9:
                                            case 11:
                                            case 12:
                                            case 13:
                                            case 14:
                                            case 15:
                                            case 16:
                                            case 17:
                                            case 18:
                                            case 19:
                                                deviceInfo = null;
                                                break;
                                        }
                                    }
                                    else
                                        System.Diagnostics.Debug.WriteLine(" Invalid CRC!!!");

                                    break;
                                }
                            default:
                                break;
                        }
                }
                else
                {
                    AccyUtils.buffer_read_u8(message, ref iInPtr, ref iMsgLen, ref data);
                }

            } // while
        }
        catch (Exception ex)
        {
            // Any exception while decoding ends the parsing of this buffer; the bytes that follow
            // it are not processed.
            System.Diagnostics.Debug.WriteLine(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);

            // async message dialog as blocking the RX event
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate()
            {
                // Invoke runs the dialog on the window's dispatcher thread at Background priority,
                // because this handler can be called from the receive path.
                System.Windows.Forms.MessageBox.Show(ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace, "APS - Error Message", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }));
        }
    }
    #endregion

    #region Codeplug Implementation
    // ***********************************************************************
    #region Load codeplug definitions
    // ***********************************************************************
    private void CreateCodeplugFields()
    {
        // Builds every codeplug field from the encrypted resource file. The file is loaded,
        // decrypted in memory and saved to a temp file. That file is then read as Excel XML: each
        // Worksheet is one product and each Row below its header row is one field. Every field row
        // with a tag becomes an Element in codeplug.cpDict and is counted in cpItemsCount, and
        // shown rows also get a label and a control.
        try
        {
            // Without the resource file the method returns at once, so cpDict stays empty and no
            // controls are built.
            if ( false == File.Exists( AppConstants.DEFAULT_RESOURCE_FILE ) )
            {
                CustomMessageBox.Show(
                    MainHandler.WPFHandler,
                    "File: " + AppConstants.DEFAULT_RESOURCE_FILE + " does not exist!!!" + Environment.NewLine + "Configuration tool will be disabled.",
                    "APS",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error );
                return;
            }
            
            // Decrypt ...
            XmlDocument doc = new XmlDocument();
		    doc.PreserveWhitespace = true;  //If this is not here the forms will NOT show in correct order! 
            // With no resolver, external DTDs or entities referenced by the file are not fetched
            // during Load.
            doc.XmlResolver = null;

            doc.Load( AppConstants.DEFAULT_RESOURCE_FILE );
            // RijndaelManaged defaults to a 128-bit block and a 256-bit key, so the calls below
            // take 16 IV bytes and then 32 key bytes.
            RijndaelManaged aes = new RijndaelManaged();
            // These password and salt bytes feed PasswordDeriveBytes; any change to the strings or
            // to their encoding yields a different key and IV, and the resource file will no
            // longer decrypt.
            byte[] bytesVector = Encoding.UTF8.GetBytes( "PASSWORD_PLACEHOLDER" );
            byte[] bytesSalt = Encoding.UTF8.GetBytes( "SALT_PLACEHOLDER" );
            PasswordDeriveBytes pdb = new PasswordDeriveBytes( bytesVector, bytesSalt );

            // PasswordDeriveBytes returns successive bytes of one derived stream, so the IV must
            // be taken before the key; swapping these two lines changes both values.
            aes.IV = pdb.GetBytes( aes.BlockSize / 8 );
            aes.Key = pdb.GetBytes( aes.KeySize / 8 );

            // The decrypted XML is written here so that XmlTextReader can stream it.
            string filePath = System.IO.Path.GetTempPath() + "resource_temp.xml";
            XmlTextReader reader = null;
            try
            {
                // Decrypt is given the loaded document and the configured cipher, and the document
                // is then saved in its decrypted form.
                Decrypt( doc, aes );

                doc.Save( filePath );

                //Read file now into codeplug fields ...
                reader = new XmlTextReader( filePath );
                reader.XmlResolver = null;
                // With whitespace nodes dropped, the single Read after a Data element lands
                // directly on its Text node.
                reader.WhitespaceHandling = WhitespaceHandling.None;
                // Set from each Worksheet's ss:Name split on '='; element [0] must parse as the
                // product number, for example a name of the form "2=..." gives product 2.
                string[] product_att = null;

                // cell is the 1-based column of the current Cell and tells which Element field the
                // next Data text fills.
                int cell = 0;
                Element cpElement = null;  //New Excel row

                // Only Worksheet elements start work; every node outside a worksheet is read and
                // skipped.
                while ( reader.Read() )
                {
                    switch ( reader.NodeType )
                    {
                        case XmlNodeType.Element:
                        {
                            // Each worksheet is read fully by the inner loops before control comes
                            // back to the outer loop.
                            if ( reader.Name == "Worksheet" )
                            {
                                //New worksheet products tab
                                product_att = reader.GetAttribute( "ss:Name" ).Split( "=".ToCharArray(), StringSplitOptions.RemoveEmptyEntries );
                                //Move past the header ...
                                while ( reader.Read() )
                                {
                                    // The first Row of a worksheet is the column header row and is
                                    // skipped up to its end tag.
                                    if ( reader.NodeType == XmlNodeType.EndElement && reader.Name == "Row" )
                                        break;
                                }

                                // Reads the field rows until the worksheet's end tag; each row's
                                // end tag completes one Element.
                                while ( reader.Read() )
                                {
                                    if ( reader.NodeType == XmlNodeType.EndElement && reader.Name == "Worksheet" )
                                    {
                                        break;
                                    }
                                    if ( reader.NodeType == XmlNodeType.Element && reader.Name == "Row" )
                                    {
                                        // Resetting cell at each Row lets the counting below
                                        // restart from column 1.
                                        cell = 0;  //This is to deal with empty cells in the excel file ...
                                        // A fresh Element for every row, so no values carry over
                                        // from the previous row.
                                        cpElement = new Element();  //New excel line
                                    }
                                    if ( reader.NodeType == XmlNodeType.Element && reader.Name == "Cell" )  //column in Excel file
                                    {
                                        // Excel omits empty cells and marks the next one with
                                        // ss:Index. Example: cells 1 and 2, then a Cell with
                                        // ss:Index="5", then one without gives columns 1, 2, 5 and
                                        // 6.
                                        if ( null != reader.GetAttribute( "ss:Index" )  )
                                        {
                                            cell = Convert.ToInt16( reader.GetAttribute( "ss:Index" ) );
                                        }
                                        else
                                        {
                                            cell++;
                                        }
                                    }
                                    if ( reader.NodeType == XmlNodeType.Element && reader.Name == "Data" )
                                    {
                                        // Moves from the Data element to its text; an empty Data
                                        // element has no Text node, so nothing is stored for that
                                        // column.
                                        reader.Read();

                                        if ( reader.NodeType == XmlNodeType.Text && reader.HasValue == true )
                                        {
                                            // Columns map to Element fields by number. DataType
                                            // (column 7) must come before columns 9, 10, 11 and
                                            // 13, because their parsing checks for "Hexadecimal".
                                            switch ( cell )
                                            {
                                                case 1:  //Param_Index
                                                    cpElement.index = Convert.ToUInt16( reader.Value );
                                                    break;

                                                case 2:  //TAG
                                                    cpElement.tag = reader.Value.Trim();
                                                    break;

                                                case 3:  //Param_Type
                                                    cpElement.type = reader.Value.Trim();
                                                    break;

                                                case 4:  //Param_Size[ArraySize]
                                                    // Splits on '[' and ']'. Example: "8[4]" gives size
                                                    // 8 and sizeArrLength 4, while plain "8" gives size
                                                    // 8 and leaves sizeArrLength unset.
                                                    string[] size = reader.Value.Trim().Split( "[]".ToCharArray(), StringSplitOptions.RemoveEmptyEntries );
                                                    cpElement.size = Convert.ToByte( size[0] );
                                                    if ( size.Length > 1 )
                                                        cpElement.sizeArrLength = Convert.ToByte( size[1] );
                                                    break;

                                                case 5:  //Q Format
                                                    cpElement.q_format = Convert.ToByte( reader.Value );
                                                    break;

                                                case 6:  //Label
                                                    cpElement.label = reader.Value.Trim();
                                                    break;

                                                case 7:  //DataType
                                                    cpElement.datatype = reader.Value.Trim();
                                                    break;

                                                case 8:  //ComboBox Items
                                                    // Display strings for a combo box, separated by ';';
                                                    // their order must match the Item Values column.
                                                    cpElement.items = reader.Value.Split( ";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries );
                                                    break;

                                                case 9:  //Item Values
                                                    {
                                                        // Each ';'-separated value becomes a decimal, read
                                                        // as hex when the datatype is Hexadecimal. Example:
                                                        // "1F;20" gives 31 and 32, while "10;20" in decimal
                                                        // gives 10 and 20.
                                                        string[] itemValues = reader.Value.Split( ";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries );
                                                        decimal[] _itemValues = new decimal[itemValues.Length];
                                                        for ( int i = 0; i < _itemValues.Length; i++ )
                                                        {
                                                            if ( cpElement.datatype == "Hexadecimal" )
                                                                _itemValues[i] = (decimal)UInt32.Parse( itemValues[i], System.Globalization.NumberStyles.AllowHexSpecifier );
                                                            else
                                                                _itemValues[i] = (decimal)UInt32.Parse( itemValues[i], System.Globalization.NumberStyles.Integer );
                                                        }
                                                        cpElement.itemValues = _itemValues;
                                                        break;
                                                    }

                                                // The minimum is read as hex or decimal to match the
                                                // datatype; in both cases it must fit in a UInt32.
                                                case 10:  //Minimum Value
                                                    if ( cpElement.datatype == "Hexadecimal" )
                                                        cpElement.minimum = (decimal)UInt32.Parse( reader.Value, System.Globalization.NumberStyles.AllowHexSpecifier );
                                                    else
                                                        cpElement.minimum = (decimal)Convert.ToUInt32( reader.Value );
                                                    break;

                                                // The maximum is read the same way as the minimum;
                                                // both bound the up-down controls and the range
                                                // check in UpdateCodeplugControls.
                                                case 11:  //Maximum Value
                                                    if ( cpElement.datatype == "Hexadecimal" )
                                                        cpElement.maximum = (decimal)UInt32.Parse( reader.Value, System.Globalization.NumberStyles.AllowHexSpecifier );
                                                    else
                                                        cpElement.maximum = (decimal)Convert.ToUInt32( reader.Value );
                                                    break;

                                                case 12:  //Step Value
                                                    // Read as a UInt32, so the step is always a whole
                                                    // number.
                                                    cpElement.step = (decimal)Convert.ToUInt32( reader.Value );
                                                    break;

                                                case 13:  //Default Value
                                                {
                                                    // A ';'-separated list gives one default per array
                                                    // item; value is created with the same length and
                                                    // starts as a copy of the defaults. Example: "0;0;0"
                                                    // gives three zeros in both arrays.
                                                    string[] values = reader.Value.Trim().Split( ";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries );
                                                    cpElement.defaultValue = new decimal[values.Length];
                                                    cpElement.value = new decimal[values.Length];

                                                    for ( int i = 0; i < values.Length; i++ )
                                                    {
                                                        //Have got to set the datatype first before calling this
                                                        if ( cpElement.datatype == "Hexadecimal" )
                                                            cpElement.defaultValue[i] = (decimal)UInt32.Parse( values[i], System.Globalization.NumberStyles.AllowHexSpecifier );
                                                        else
                                                            cpElement.defaultValue[i] = Convert.ToDecimal( values[i] );

                                                        // value starts as a copy of the defaults until a
                                                        // read from the device replaces it.
                                                        cpElement.value[i] = cpElement.defaultValue[i];
                                                    }
                                                    break;
                                                }

                                                case 14:  //Component
                                                    cpElement.component = reader.Value.Trim();
                                                    break;

                                                case 15:  //Editable
                                                    // 0 clears the flag; any other number sets it.
                                                    if ( Convert.ToByte( reader.Value ) == 0 ) cpElement.edit = false;
                                                    else cpElement.edit = true;
                                                    break;

                                                case 16:  //Show Item
                                                    if ( Convert.ToByte( reader.Value ) == 0 ) cpElement.show = false;
                                                    else cpElement.show = true;
                                                    break;

                                                case 17:  //DESCRIPTION
                                                    cpElement.description = reader.Value.Trim();
                                                    // "N/A" becomes empty, so tbx_MouseEnter shows no
                                                    // help popup for this field.
                                                    if ( cpElement.description == "N/A" ) cpElement.description = String.Empty;
                                                    break;

                                                case 18:  //DIALOG
                                                    // Dialog entries are ';'-separated strings kept on
                                                    // the Element.
                                                    cpElement.dialog = reader.Value.Split( ";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries );
                                                    string[] text_split = System.Text.RegularExpressions.Regex.Split( cpElement.description, "\n" );
                                                    break;

                                                default:
                                                    // A column number outside 1-18, including 0, shows
                                                    // this message; the rest of the row is still read
                                                    // and the row is still added.
                                                    CustomMessageBox.Show( MainHandler.WPFHandler, "Problem loading resource file!!!", "APS", MessageBoxButton.OK, MessageBoxImage.Error );
                                                    break;
                                            }
                                        }
                                    }
                                    // Rows that never set a TAG are skipped at their end tag and
                                    // are neither added nor counted.
                                    if ( reader.NodeType == XmlNodeType.EndElement && reader.Name == "Row" && cpElement.tag != null )  //End of element -> create it
                                    {
                                        // The product comes from the worksheet name, and the tag
                                        // gets it as a suffix so the same tag can exist for
                                        // several products. Example: tag "VOL" on product 2
                                        // becomes "VOL_2".
                                        cpElement.product = Convert.ToUInt16( product_att[0] );
                                        cpElement.tag = cpElement.tag.Trim() + "_" + cpElement.product.ToString();

                                        // Hidden rows get no label or control but are still stored
                                        // and counted; a type other than the five handled here
                                        // gets a label only and no control.
                                        if ( cpElement.show )
                                        {
                                            // Labels
                                            AddLabel( cpElement );

                                            if ( cpElement.type == "ComboBox" )
                                            {
                                                AddComboBox( cpElement );
                                            }
                                            else if ( cpElement.type == "NumericUpDown" )
                                            {
                                                AddNumericUpDown( cpElement );
                                            }
                                            else if ( cpElement.type == "HexNumericUpDown" )
                                            {
                                                AddHexUpDown( cpElement );
                                            }
                                            else if ( cpElement.type == "CheckBox" )
                                            {
                                                AddCheckBox( cpElement );
                                            }
                                            else if ( cpElement.type == "TextBox" )
                                            {
                                                AddTextBox( cpElement );
                                            }
                                        }

                                        // Dictionary.Add throws on a repeated tag; the inner catch
                                        // then reports it, and the rest of the file is not loaded.
                                        codeplug.cpDict.Add( cpElement.tag.Trim(), cpElement );

                                        // A row for ALL_PRODUCTS is counted once in each of the
                                        // MAX_PRODUCTS entries of cpItemsCount.
                                        if ( cpElement.product == ALL_PRODUCTS )
                                        {
                                            //Change to MAX_PRODUCTS - as apply to all so add one to each product!!!
                                            for ( int i = 0; i < MAX_PRODUCTS; i++ )
                                                codeplug.cpItemsCount[i]++;
                                        }
                                        else
                                        {
                                            // The product number is used as an index, so it must
                                            // be below the length of cpItemsCount.
                                            codeplug.cpItemsCount[cpElement.product]++;
                                        }
                                    }
                                }
                            }
                            break; // XmlNodeType.Element
                        }
                        case XmlNodeType.Text:
                        case XmlNodeType.Comment:
                        case XmlNodeType.EndElement:
                            break;
                        case XmlNodeType.Attribute:
                            break;
                    }
                }

                //Add in the EEPROM read items ...
                for ( int i = 0; i < MAX_PRODUCTS; i++ )
                {
                    // Two more items are counted for every product once all worksheets have been
                    // read.
                    codeplug.cpItemsCount[i] += 2;
                }
            }
            catch ( Exception ex )
            {
                // Errors from decrypting, saving or parsing end the load at the failing row;
                // fields added before it remain in cpDict.
                System.Diagnostics.Debug.WriteLine( ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace );

                // async message dialog as blocking the RX event
                this.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
                {
                    CustomMessageBox.Show( MainHandler.WPFHandler, ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace, "APS", MessageBoxButton.OK, MessageBoxImage.Error );
                } ) );
            }
            finally
            {
                // The decrypted copy is closed and deleted on every path.
                if ( reader != null )
                {
                    // The reader is closed before the delete, since an open reader keeps the temp
                    // file in use.
                    reader.Close();
                }
                File.Delete( filePath );
            }
        }
        catch ( Exception ex )
        {
            // Catches failures outside the inner block, such as loading the file, setting up the
            // cipher or deleting the temp file.
            System.Diagnostics.Debug.WriteLine( ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace );

            // async message dialog as blocking the RX event
            this.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
            {
                CustomMessageBox.Show( MainHandler.WPFHandler, ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace, "APS", MessageBoxButton.OK, MessageBoxImage.Error );
            } ) );
        }
    }
    #endregion

    #region Update Controls
    // ***********************************************************************
    public void UpdateCodeplugControls()
    {
        // Copies each Element's value into its control for the selected product and for
        // ALL_PRODUCTS fields. A value[0] of 0xDEADBEEF is the code's "not supported" marker: the
        // label turns red, the control is disabled and it shows the default. Valid values give a
        // black label and an enabled control. Only value[0] is checked, except for TextBox fields,
        // which show the whole array.
        try
        {
            string label = "";
            TextBox textbox = null;
            foreach ( KeyValuePair<string, Element> element in codeplug.cpDict )
            {
                // Fields of other products are skipped and their controls are left as they are.
                if ( element.Value.product == apsInfo.product || element.Value.product == ALL_PRODUCTS )
                {
                    // Hidden fields have no control, so they are skipped before any cast.
                    if ( element.Value.show == true )
                    {
                        label = element.Value.label;

                        if ( element.Value.type == "ComboBox" )
                        {
                            ComboBox box = (ComboBox)element.Value.control;
                            textbox = (TextBox)element.Value.controlLbl;

                            // For a marker value, the item whose value equals defaultValue[0] is
                            // selected and the combo is locked.
                            if ( element.Value.value[0] == 0xDEADBEEF )
                            {
                                //not supported
                                for ( int i = 0; i < element.Value.itemValues.Length; i++ )
                                {
                                    if ( element.Value.itemValues[i] == element.Value.defaultValue[0] )
                                    {
                                        textbox.Foreground = Brushes.Red;
                                        box.IsEnabled = false;
                                        box.SelectedIndex = i;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // Selects the item whose itemValues entry equals value[0]. If no
                                // entry matches, the selection, enabled state and label colour all
                                // stay as they were.
                                for ( int i = 0; i < element.Value.itemValues.Length; i++ )
                                {
                                    if ( element.Value.itemValues[i] == element.Value.value[0] )
                                    {
                                        textbox.Foreground = Brushes.Black;
                                        box.IsEnabled = true;
                                        box.SelectedIndex = i;
                                        break;
                                    }
                                }
                            }
                        }
                        else if ( element.Value.type == "NumericUpDown" )
                        {
                            NumericUpDown numUpDown = (NumericUpDown)element.Value.control;
                            textbox = (TextBox)element.Value.controlLbl;

                            // The marker is checked before the range check, because it would
                            // normally lie outside the field's range.
                            if ( element.Value.value[0] == 0xDEADBEEF )
                            {
                                //not supported
                                textbox.Foreground = Brushes.Red;
                                numUpDown.IsEnabled = false;
                                numUpDown.Value = (int)element.Value.defaultValue[0];
                            }
                            else if ( element.Value.value[0] < element.Value.minimum || element.Value.value[0] > element.Value.maximum )
                            {
                                textbox.Foreground = Brushes.Red;
                                numUpDown.IsEnabled = false;
                                numUpDown.Value = (int)element.Value.defaultValue[0];
                            }
                            else
                            {
                                textbox.Foreground = Brushes.Black;
                                numUpDown.IsEnabled = true;
                                // The cast to int drops any fraction of the decimal value.
                                numUpDown.Value = (int)element.Value.value[0];
                            }
                        }
                        else if ( element.Value.type == "HexNumericUpDown" )
                        {
                            HexUpDown numUpDown = (HexUpDown)element.Value.control;
                            textbox = (TextBox)element.Value.controlLbl;

                            // Same three cases as NumericUpDown, but the value is cast to UInt32
                            // for HexUpDown.
                            if ( element.Value.value[0] == 0xDEADBEEF )
                            {
                                //not supported
                                textbox.Foreground = Brushes.Red;
                                numUpDown.IsEnabled = false;
                                numUpDown.Value = (UInt32)element.Value.defaultValue[0];
                            }
                            else if ( element.Value.value[0] < element.Value.minimum || element.Value.value[0] > element.Value.maximum )
                            {
                                textbox.Foreground = Brushes.Red;
                                numUpDown.IsEnabled = false;
                                numUpDown.Value = (UInt32)element.Value.defaultValue[0];
                            }
                            else
                            {
                                textbox.Foreground = Brushes.Black;
                                numUpDown.IsEnabled = true;
                                numUpDown.Value = (UInt32)element.Value.value[0];
                            }
                        }
                        else if ( element.Value.type == "CheckBox" )
                        {
                            CheckBox box = (CheckBox)element.Value.control;
                            textbox = (TextBox)element.Value.controlLbl;

                            // 0 clears the box and 1 ticks it. The marker disables it unticked,
                            // and any other value leaves the check box unchanged.
                            if ( element.Value.value[0] == 0x00 )
                            {
                                textbox.Foreground = Brushes.Black;
                                box.IsEnabled = true;
                                box.IsChecked = false;
                            }
                            else if ( element.Value.value[0] == 0x01 )
                            {
                                textbox.Foreground = Brushes.Black;
                                box.IsEnabled = true;
                                box.IsChecked = true;
                            }
                            else if ( element.Value.value[0] == 0xDEADBEEF )
                            {
                                //not supported
                                textbox.Foreground = Brushes.Red;
                                box.IsEnabled = false;
                                box.IsChecked = false;
                            }
                        }
                        else if ( element.Value.type == "TextBox" )
                        {
                            TextBox box = (TextBox)element.Value.control;
                            textbox = (TextBox)element.Value.controlLbl;

                            // HexWords formats the whole array, default or value, into the text
                            // shown.
                            if ( element.Value.value[0] == 0xDEADBEEF )
                            {
                                //not supported
                                textbox.Foreground = Brushes.Red;
                                box.IsEnabled = false;
                                box.Text = HexWords( element.Value.defaultValue );
                            }
                            else
                            {
                                textbox.Foreground = Brushes.Black;
                                box.IsEnabled = true;
                                box.Text = HexWords( element.Value.value );
                            }
                        }
                    }
                }
            }
        }
        catch ( Exception ex )
        {
            System.Diagnostics.Debug.WriteLine( ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace );

            // async message dialog as blocking the RX event
            this.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
            {
                CustomMessageBox.Show( MainHandler.WPFHandler, ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace, "APS", MessageBoxButton.OK, MessageBoxImage.Error );
            } ) );
        }
    }
    #endregion

    #region Add control items
    // ***********************************************************************
    private void AddLabel( Element cpElement ) //Codeplug Element settings label
    {
        // Uses a read-only, borderless TextBox as the field's label. Its Tag carries the field's
        // dictionary key, so the mouse-over handlers can find the description.
        try
        {
            TextBox lbl = new TextBox();
            // The same product-suffixed key under which the Element is stored in cpDict.
            lbl.Tag = cpElement.tag;
            lbl.Background = Brushes.White;
            lbl.IsReadOnly = true;
            
            lbl.Text = cpElement.label;
            lbl.Width = 350;
            lbl.Height = 30;
            lbl.HorizontalAlignment = HorizontalAlignment.Right;
            lbl.VerticalContentAlignment = VerticalAlignment.Center;
            lbl.FontSize = 11;
            lbl.TextAlignment = TextAlignment.Right;
            
            // Remove the border ...
            Thickness newThickness = new Thickness();
            // All four sides are set to zero so the read-only TextBox looks like plain label text.
            newThickness.Bottom = 0;
            newThickness.Left = 0;
            newThickness.Right = 0;
            newThickness.Top = 0;
            lbl.BorderThickness = newThickness;

            // Add mouse over events ...
            lbl.MouseEnter += new MouseEventHandler( tbx_MouseEnter );
            // Leaving the label closes the help popup opened on entry.
            lbl.MouseLeave += new MouseEventHandler( tbx_MouseLeave );

            // UpdateCodeplugControls recolours this label through controlLbl.
            cpElement.controlLbl = lbl;
        }
        catch ( Exception ex )
        {
            System.Diagnostics.Debug.WriteLine( ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace );

            // async message dialog as blocking the RX event
            this.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
            {
                CustomMessageBox.Show( MainHandler.WPFHandler, ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace, "APS", MessageBoxButton.OK, MessageBoxImage.Error );
            } ) );
        }
    }

    private void AddTextBox( Element cpElement ) //Codeplug Element settings textbox
    {
        // Builds a fixed-size read-only TextBox showing the field's value array as hex words;
        // UpdateCodeplugControls later refreshes its text from the read value.
        try
        {
            TextBox tbx = new TextBox();
            tbx.IsReadOnly = true;
            tbx.Background = Brushes.White;
            // The text is set from the initial values, which at this point are the defaults.
            tbx.Text = HexWords( cpElement.value );
            tbx.Width = 150;
            tbx.Height = 20;
            tbx.FontSize = 11;
            tbx.HorizontalAlignment = HorizontalAlignment.Left;
            tbx.HorizontalContentAlignment = HorizontalAlignment.Left;
            tbx.VerticalContentAlignment = VerticalAlignment.Center;
            
            cpElement.control = tbx;

            if ( cpElement.edit == true )
            {
                tbx.IsReadOnly = true; //Prevent updating ...
            }
        }
        catch ( Exception ex )
        {
            System.Diagnostics.Debug.WriteLine( ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace );

            // async message dialog as blocking the RX event
            this.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
            {
                CustomMessageBox.Show( MainHandler.WPFHandler, ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace, "APS", MessageBoxButton.OK, MessageBoxImage.Error );
            } ) );
        }
    }

    private void AddComboBox( Element cpElement ) //Codeplug Element settings comboxbox
    {
        // Fills a ComboBox with the display items and preselects the item whose value equals the
        // first default. Its Tag is the field key used by comboBox_SelectedIndexChanged. Items and
        // itemValues are matched by position.
        try
        {
            ComboBox combo = new ComboBox();
            for ( int i = 0; i < cpElement.items.Length; i++ )
            {
                combo.Items.Add( cpElement.items[i] );
            }

            combo.Tag = cpElement.tag;
            combo.Width = 200;
            combo.Height = 22;
            combo.FontSize = 11;
            combo.Background = Brushes.White;
            combo.HorizontalAlignment = HorizontalAlignment.Left;
            
            for ( int i = 0; i < cpElement.itemValues.Length; i++ )
            {
                // Only defaultValue[0] is compared; with no match the combo starts with no
                // selection.
                if ( cpElement.itemValues[i] == cpElement.defaultValue[0] ) //Initial default item ...
                {
                    combo.SelectedIndex = i;
                    break;
                }
            }

            // Subscribing after the initial SelectedIndex is set keeps that first selection from
            // being written back through the handler.
            combo.SelectionChanged += new SelectionChangedEventHandler( comboBox_SelectedIndexChanged );

            cpElement.control = combo;

            if ( cpElement.edit == true )
            {
                // When edit is true the combo is disabled.
                combo.IsEnabled = false; //Prevent updating ...
            }
        }
        catch ( Exception ex )
        {
            System.Diagnostics.Debug.WriteLine( ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace );

            // async message dialog as blocking the RX event
            this.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
            {
                CustomMessageBox.Show( MainHandler.WPFHandler, ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace, "APS", MessageBoxButton.OK, MessageBoxImage.Error );
            } ) );
        }
    }

    private void AddNumericUpDown( Element cpElement ) //Codeplug Element settings numericupdown
    {
        // Creates a NumericUpDown bounded by the field's minimum and maximum. Its value is set
        // later by UpdateCodeplugControls, and changes reach the Element through
        // numericUpDown_ValueChanged. This method does not check the edit flag.
        try
        {
            NumericUpDown num = new NumericUpDown( cpElement.minimum, cpElement.maximum );
            num.Tag = cpElement.tag;
            // step comes from a UInt32, so casting it to int keeps its value for steps up to
            // int.MaxValue.
            num.Increment = (int)cpElement.step;
            num.HorizontalAlignment = HorizontalAlignment.Left;
            num.Background = Brushes.White;
            num.Width = 90;
            num.Height = 20;

            // Changes arrive through PropertyChanged, so the handler runs for each property change
            // the control reports.
            num.PropertyChanged += new PropertyChangedEventHandler( numericUpDown_ValueChanged );

            cpElement.control = num;
        }
        catch ( Exception ex )
        {
            System.Diagnostics.Debug.WriteLine( ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace );

            // async message dialog as blocking the RX event
            this.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
            {
                CustomMessageBox.Show( MainHandler.WPFHandler, ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace, "APS", MessageBoxButton.OK, MessageBoxImage.Error );
            } ) );
        }
    }

    private void AddHexUpDown( Element cpElement ) //Codeplug Element settings 
    {
        // Same as the decimal up-down, but for hex fields; Increment takes the decimal step as it
        // is, with no cast.
        try
        {
            HexUpDown num = new HexUpDown( cpElement.minimum, cpElement.maximum );
            num.Tag = cpElement.tag;
            num.Increment = cpElement.step;

            num.HorizontalAlignment = HorizontalAlignment.Left;
            num.Background = Brushes.White;
            num.Width = 100;
            num.Height = 20;

            num.PropertyChanged += new PropertyChangedEventHandler( hexUpDown_ValueChanged );

            cpElement.control = num;
        }
        catch ( Exception ex )
        {
            System.Diagnostics.Debug.WriteLine( ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace );

            // async message dialog as blocking the RX event
            this.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
            {
                CustomMessageBox.Show( MainHandler.WPFHandler, ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace, "APS", MessageBoxButton.OK, MessageBoxImage.Error );
            } ) );
        }
    }

    private void AddCheckBox( Element cpElement ) //Codeplug Element settings checkbox
    {
        // Creates a CheckBox whose checked and unchecked events both go to one handler. When edit
        // is true the box is disabled.
        try
        {
            CheckBox chk = new CheckBox();
            chk.Tag = cpElement.tag;
            chk.HorizontalAlignment = HorizontalAlignment.Left;
            chk.VerticalAlignment = VerticalAlignment.Center;
            chk.Background = Brushes.White;

            chk.Checked += new RoutedEventHandler( checkBox_CheckedChanged );
            // Both directions are routed to one handler so that ticking and unticking both reach
            // the Element.
            chk.Unchecked += new RoutedEventHandler( checkBox_CheckedChanged );

            cpElement.control = chk;

            if ( cpElement.edit == true )
            {
                chk.IsEnabled = false; //Prevent updating ...
            }
        }
        catch ( Exception ex )
        {
            System.Diagnostics.Debug.WriteLine( ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace );

            // async message dialog as blocking the RX event
            this.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
            {
                CustomMessageBox.Show( MainHandler.WPFHandler, ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace, "APS", MessageBoxButton.OK, MessageBoxImage.Error );
            } ) );
        }
    }
    #endregion

    #region Mouse over events for Element description
    private void tbx_MouseEnter( object sender, MouseEventArgs e )
    {
        // Finds the hovered label's Element by its Tag and shows its description in the help
        // popup. Fields with an empty description, such as those set from "N/A", show nothing.
        try
        {
            Element lookup;

            TextBox textBox = (TextBox)sender;
            // On a miss TryGetValue leaves lookup null, and the null check below skips the popup.
            codeplug.cpDict.TryGetValue( textBox.Tag.ToString(), out lookup );
            if ( null != lookup )
            {
                if ( lookup.description != String.Empty )
                {
                    configHelpPopup.Width = 400;
                    configHelpText.Text = lookup.description;
                    configHelpPopup.IsOpen = true;
                }
            }
        }
        catch ( Exception ex )
        {
            System.Diagnostics.Debug.WriteLine( ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace );

            // async message dialog as blocking the RX event
            this.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
            {
                CustomMessageBox.Show( MainHandler.WPFHandler, ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace, "APS", MessageBoxButton.OK, MessageBoxImage.Error );
            } ) );
        }
    }

    private void tbx_MouseLeave( object sender, MouseEventArgs e )
    {
        // Closes the help popup whenever the pointer leaves a label, whether or not it was opened.
        try
        {
            configHelpPopup.IsOpen = false;
        }
        catch ( Exception ex )
        {
            System.Diagnostics.Debug.WriteLine( ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace );

            // async message dialog as blocking the RX event
            this.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
            {
                CustomMessageBox.Show( MainHandler.WPFHandler, ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace, "APS", MessageBoxButton.OK, MessageBoxImage.Error );
            } ) );
        }
    }
    #endregion

    #region Control data handlers
    // ***********************************************************************
    private void comboBox_SelectedIndexChanged( object sender, EventArgs e )
    {
        // Writes the selected item's numeric value into value[0] of the Element keyed by the
        // combo's Tag. For example, selecting index 2 with itemValues 10, 20, 30 stores 30. A
        // SelectedIndex of -1 throws on the index, and the catch then shows the error.
        try
        {
            ComboBox cb = (ComboBox)sender;

            Element tmp;
            if ( codeplug.cpDict.TryGetValue( cb.Tag.ToString(), out tmp ) )
                tmp.value[0] = tmp.itemValues[cb.SelectedIndex];
            else
                CustomMessageBox.Show( MainHandler.WPFHandler, "Codeplug field not found: " + cb.Tag, "APS", MessageBoxButton.OK, MessageBoxImage.Error );
        }
        catch ( Exception ex )
        {
            System.Diagnostics.Debug.WriteLine( ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace );

            // async message dialog as blocking the RX event
            this.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
            {
                CustomMessageBox.Show( MainHandler.WPFHandler, ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace, "APS", MessageBoxButton.OK, MessageBoxImage.Error );
            } ) );
        }
    }

    private void numericUpDown_ValueChanged( object sender, EventArgs e )
    {
        // Stores the up-down's current Value, converted to decimal, in value[0] of the Element
        // found through the control's Tag; a Tag that is not in cpDict shows an error instead.
        try
        {
            NumericUpDown num = (NumericUpDown)sender;

            Element tmp;
            if ( codeplug.cpDict.TryGetValue( num.Tag.ToString(), out tmp ) )
                tmp.value[0] = (decimal)num.Value;
            else
                CustomMessageBox.Show( MainHandler.WPFHandler, "Codeplug field not found: " + num.Tag, "APS", MessageBoxButton.OK, MessageBoxImage.Error );
        }
        catch ( Exception ex )
        {
            System.Diagnostics.Debug.WriteLine( ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace );

            // async message dialog as blocking the RX event
            this.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Background, new Action( delegate()
            {
                CustomMessageBox.Show( MainHandler.WPFHandler, ex.Message + Environment.NewLine + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace, "APS", MessageBoxButton.OK, MessageBoxImage.Error );
            } ) );
        }
    }
    #endregion
    #endregion
    #endregion
    }
}
