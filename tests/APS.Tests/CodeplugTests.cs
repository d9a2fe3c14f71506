/*
 * Tests packing and unpacking a codeplug against a small dictionary of elements for two products
 * that share the same indexes. Each test rebuilds the static codeplug.cpDict and cpItemsCount with
 * reset, packs or builds a reply, zeroes the values with setAll, unpacks, and then checks which
 * elements got their values back. Reading values through the product-suffixed tags shows whether
 * the other product was left untouched.
 */
using System;
using System.Collections.Generic;

using Xunit;

using accyUtils;
using accycp;
using Accessory.Programming.Software;

namespace APS.Tests
{
    /// <summary>
    /// codeplug pack/unpack. codeplug is static, so every test lives in this one class
    /// (xunit runs the tests of a class one after another) and resets it first.
    /// </summary>
    public class CodeplugTests
    {
        #region setup
        private const byte P0 = 0, P1 = 1;
        private const ushort ALL_PRODUCTS = 254;

        /// <summary>
        /// The product is appended to the tag, so "VOLUME" becomes "VOLUME_0" or "VOLUME_1";
        /// without the suffix, Dictionary.Add would throw on the repeated tag.
        /// </summary>
        private static Element add(ushort product, ushort index, string tag, string type, uint value)
        {
            Element e = new Element { index = index, product = product, type = type, tag = tag + "_" + product, edit = true };
            e.value = new decimal[] { value };
            codeplug.cpDict.Add(e.tag, e);
            return e;
        }

        /// <summary>Two products with the same indexes, counted as CreateCodeplugFields counts them.</summary>
        private static void reset()
        {
            codeplug.cpDict = new Dictionary<string, Element>();
            codeplug.cpItemsCount = new byte[2];
            add(P0, 1, "VOLUME", "NumericUpDown", 7);
            add(P0, 2, "MASK", "HexNumericUpDown", 0xFFFFFFFE);
            add(P0, 3, "ENABLE", "CheckBox", 1);
            add(P1, 1, "VOLUME", "NumericUpDown", 3);
            add(P1, 2, "MASK", "HexNumericUpDown", 0x12);
            // Product 0 has three elements, so its count is 3 + 2 = 5; product 1 has two, so its
            // count is 4.
            codeplug.cpItemsCount[P0] = 3 + 2;
            codeplug.cpItemsCount[P1] = 2 + 2;
        }

        private static void setAll(decimal v)
        {
            foreach (Element e in codeplug.cpDict.Values)
            {
                e.value[0] = v;
            }
        }

        private static decimal value(string tag) => codeplug.cpDict[tag].value[0];
        #endregion

        [Fact]
        public void AcmpVer0_PackedValuesUnpackForTheProduct_OtherProductUntouched()
        {
            reset();
            // The buffer gets five bytes per counted item, 5 × 5 = 25, and the test checks that
            // length after packCodeplugData takes the buffer by ref.
            byte[] cp = new byte[codeplug.cpItemsCount[P0] * 5];
            codeplug.packCodeplugData(P0, ref cp);
            Assert.Equal(5 * 5, cp.Length);

            // Zeroing everything means only the unpack can restore a value, so product 1's zeros
            // show that it was not touched.
            setAll(0);
            codeplug.unpackCodeplugData(P0, cp);

            Assert.Equal(7m, value("VOLUME_0"));
            Assert.Equal((decimal)0xFFFFFFFE, value("MASK_0"));
            Assert.Equal(1m, value("ENABLE_0"));
            Assert.Equal(0m, value("VOLUME_1"));
            Assert.Equal(0m, value("MASK_1"));
        }

        [Fact]
        public void PerElement_WriteMainPayloadUnpacks_OtherProductUntouched()
        {
            reset();
            // As writeMain builds it: [0x85][index u16][len u16][u32 value]
            byte[] data = new byte[4];
            AccyUtils.writeUInt32(data, 0, 0xDEADBEEF);
            byte[] req = new byte[5 + data.Length];
            AccyUtils.writeByte(req, 0, 0x85);
            AccyUtils.writeUInt16(req, 1, codeplug.cpDict["MASK_0"].index);
            AccyUtils.writeUInt16(req, 3, (ushort)data.Length);
            AccyUtils.copyByteArr(req, 5, data, 0, data.Length);

            // The reply drops the leading 0x85 byte, so unpackCodeplugData_Ver1 starts at the
            // index.
            byte[] reply = new byte[req.Length - 1];
            Array.Copy(req, 1, reply, 0, reply.Length);
            codeplug.unpackCodeplugData_Ver1(P0, reply);

            Assert.Equal((decimal)0xDEADBEEF, value("MASK_0"));
            Assert.Equal(7m, value("VOLUME_0"));
            Assert.Equal((decimal)0x12, value("MASK_1"));
        }

        [Fact]
        public void AllProductsElement_PackedAndUnpackedForAProduct()
        {
            reset();
            // An element stored under product 254 is packed for product 1 as well, so the count
            // grows from 4 to 5 and the buffer stays 25 bytes.
            add(ALL_PRODUCTS, 9, "SHARED", "NumericUpDown", 42);
            codeplug.cpItemsCount[P1]++;

            byte[] cp = new byte[codeplug.cpItemsCount[P1] * 5];
            codeplug.packCodeplugData(P1, ref cp);
            Assert.Equal(5 * 5, cp.Length);

            setAll(0);
            codeplug.unpackCodeplugData(P1, cp);

            Assert.Equal(42m, value("SHARED_254"));
            Assert.Equal(3m, value("VOLUME_1"));
            Assert.Equal(0m, value("VOLUME_0"));
        }

        [Fact]
        public void ShortReply_DoesNotThrow_AndLeavesValues()
        {
            reset();
            // None of these buffers holds a whole record, and VOLUME_0 must still be 7 afterwards.
            codeplug.unpackCodeplugData(P0, new byte[] { 1, 9, 9 });
            codeplug.unpackCodeplugData_Ver1(P0, new byte[] { 1, 0, 4, 0, 9 });
            codeplug.unpackCodeplugData_Ver1(P0, new byte[] { 1 });
            codeplug.unpackCodeplugData(P0, new byte[0]);

            Assert.Equal(7m, value("VOLUME_0"));
        }
    }
}
