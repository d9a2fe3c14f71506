using System;
using System.Collections.Generic;

using accyUtils;
using accycp;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// The codeplug: every field of every product (cpDict, filled by Main.CreateCodeplugFields) and
    /// the conversion of their values to and from the device's codeplug messages
    /// (0x84 read reply, 0x85 write).
    /// </summary>
    public static class codeplug
    {
        #region local variables
        /// <summary>Element.product of the rows shared by every product.</summary>
        private const ushort ALL_PRODUCTS = 254;
        /// <summary>Index byte of the two EEPROM items that close an acmpVer 0 codeplug.</summary>
        private const byte EEPROM_INDEX = 0xFF;
        /// <summary>Bytes of one acmpVer 0 item.</summary>
        private const int ITEM_SIZE = 5;
        /// <summary>Value the device gives a field it does not support.</summary>
        private const uint NOT_SUPPORTED = 0xDEADBEEF;

        /// <summary>Every codeplug field, keyed "TAG_product".</summary>
        public static Dictionary<string, Element> cpDict = new Dictionary<string, Element>();
        /// <summary>Items of each product's acmpVer 0 codeplug: its own rows, the ALL_PRODUCTS rows and the two EEPROM items.</summary>
        public static byte[] cpItemsCount;
        #endregion

        #region acmpVer 0: whole codeplug
        /// <summary>
        /// Packs the values of a product into one acmpVer 0 codeplug (the 0x85 payload after its id).
        /// Layout, 5 bytes an item:
        ///   [0]    index (Element.index as one byte; acmpVer 0 indexes are 0..254, 0xFF is reserved)
        ///   [1..4] value[0] as u32, little-endian (AccyUtils.writeUInt32); 0 for an element with no value.
        /// Items: the product's elements and the ALL_PRODUCTS elements in cpDict order, then the two
        /// EEPROM items: [0xFF][product id u32 LE] and [0xFF][item count u32 LE, the two included].
        /// cp is replaced by a new array when its length is not items * 5.
        /// </summary>
        public static void packCodeplugData(byte product, ref byte[] cp)
        {
            List<Element> items = new List<Element>();
            foreach (Element e in cpDict.Values)
            {
                if (e.product == product || e.product == ALL_PRODUCTS)
                {
                    items.Add(e);
                }
            }

            int count = items.Count + 2;
            if (cp == null || cp.Length != count * ITEM_SIZE)
            {
                cp = new byte[count * ITEM_SIZE];
            }

            int pos = 0;
            foreach (Element e in items)
            {
                AccyUtils.writeByte(cp, pos, (byte)e.index);
                AccyUtils.writeUInt32(cp, pos + 1, (e.value != null && e.value.Length > 0) ? (uint)e.value[0] : 0);
                pos += ITEM_SIZE;
            }

            // The two EEPROM items
            AccyUtils.writeByte(cp, pos, EEPROM_INDEX);
            AccyUtils.writeUInt32(cp, pos + 1, product);
            pos += ITEM_SIZE;
            AccyUtils.writeByte(cp, pos, EEPROM_INDEX);
            AccyUtils.writeUInt32(cp, pos + 1, (uint)count);
        }

        /// <summary>
        /// Unpacks an acmpVer 0 codeplug (the 0x84 reply payload after its id), laid out as packCodeplugData
        /// writes it: each item's u32 goes to value[0] of the element with that index for the product
        /// (its own element, else the ALL_PRODUCTS one). EEPROM items (index 0xFF) and unknown indexes
        /// are skipped; a trailing partial item ends the unpacking.
        /// </summary>
        public static void unpackCodeplugData(byte product, byte[] data)
        {
            if (data == null)
            {
                return;
            }

            for (int pos = 0; pos + ITEM_SIZE <= data.Length; pos += ITEM_SIZE)
            {
                if (data[pos] == EEPROM_INDEX)
                {
                    continue;
                }

                Element e = findElement(product, data[pos]);
                if (e != null)
                {
                    setValue(e, readUIntLE(data, pos + 1, 4));
                }
            }
        }
        #endregion

        #region acmpVer 1 and later: one element a message
        /// <summary>
        /// Unpacks a per-element reply (the 0x84 reply payload after its id), the layout writeMain sends:
        ///   [index u16 LE][len u16 LE][data: len bytes], repeated while bytes remain.
        /// Data of 1..4 bytes is a u32 little-endian and becomes value[0] (0xDEADBEEF: not supported).
        /// A TextBox element's data is its text's bytes (writeMain: HexStringToByteArray of the text):
        /// value gets one entry per 16-bit word, high byte first as the text reads, so the words
        /// written as "0x1234 0x5678" give the same bytes back. Unknown indexes are skipped;
        /// a record longer than the bytes left ends the unpacking.
        /// </summary>
        public static void unpackCodeplugData_Ver1(byte product, byte[] data)
        {
            if (data == null)
            {
                return;
            }

            int pos = 0;
            while (pos + 4 <= data.Length)
            {
                ushort index = (ushort)readUIntLE(data, pos, 2);
                int len = (int)readUIntLE(data, pos + 2, 2);
                pos += 4;
                if (pos + len > data.Length)
                {
                    break;
                }

                Element e = findElement(product, index);
                if (e != null && len > 0)
                {
                    bool notSupported = (len == 4) && (readUIntLE(data, pos, 4) == NOT_SUPPORTED);
                    if (e.type == "TextBox" && !notSupported)
                    {
                        if (len >= 2)
                        {
                            e.value = new decimal[len / 2];
                            for (int i = 0; i < e.value.Length; i++)
                            {
                                e.value[i] = (data[pos + 2 * i] << 8) | data[pos + 2 * i + 1];
                            }
                        }
                    }
                    else if (len <= 4)
                    {
                        setValue(e, readUIntLE(data, pos, len));
                    }
                }
                pos += len;
            }
        }
        #endregion

        #region helpers
        /// <summary>The element with this index for the product: its own, else the ALL_PRODUCTS one; null if none.</summary>
        private static Element findElement(byte product, ushort index)
        {
            Element shared = null;
            foreach (Element e in cpDict.Values)
            {
                if (e.index != index)
                {
                    continue;
                }
                if (e.product == product)
                {
                    return e;
                }
                if (e.product == ALL_PRODUCTS && shared == null)
                {
                    shared = e;
                }
            }
            return shared;
        }

        /// <summary>Sets value[0], creating value when the element has none.</summary>
        private static void setValue(Element e, uint v)
        {
            if (e.value == null || e.value.Length == 0)
            {
                e.value = new decimal[1];
            }
            e.value[0] = v;
        }

        /// <summary>Reads count (1..4) bytes at pos as an unsigned little-endian number.</summary>
        private static uint readUIntLE(byte[] data, int pos, int count)
        {
            uint v = 0;
            for (int i = count - 1; i >= 0; i--)
            {
                v = (v << 8) | data[pos + i];
            }
            return v;
        }
        #endregion
    }

    /// <summary>
    /// State of the current codeplug exchange: the product being read or written, and the flags
    /// Main.ProcessUSBData sets when the 0x84 reply (cpRead) or the 0x85 acknowledgement (cpWrite) arrives.
    /// </summary>
    public static class apsInfo
    {
        public static byte product;
        /// <summary>Set from the serial port's thread and polled by the read and write loops.</summary>
        public static volatile bool cpRead;
        public static volatile bool cpWrite;
    }
}
