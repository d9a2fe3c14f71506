using System;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Runtime.InteropServices;

using Xunit;

using accyUtils;

namespace APS.Tests
{
    /// <summary>
    /// AccyUtils framing, CRC, buffer reads, hex helpers and the Intel HEX check.
    /// </summary>
    public class AccyUtilsTests
    {
        #region ACMP frame / CRC
        [Fact]
        public void Request_FramesItsPayload_WithTheCrcOfItsOwnHeaderAndPayload()
        {
            // The opening DSP transfer request of Upgrade.upgradeProcess.
            byte msgType = 0x04, msgSubType = 0x00, ver = 0x00;
            byte[] payload = { 0xFD, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x10 };
            byte[] pkt = new byte[9 + payload.Length];
            AccyUtils.ConstructACMPRequest(pkt, msgType, msgSubType, ver, payload);

            // Read the request back big-endian and rebuild its own 7-byte header (start, type,
            // sub-type, ver, length) and payload with the write helpers: the bytes its CRC is taken over.
            int pos = 0, len = pkt.Length;
            ushort start = 0, n = 0, crc = 0;
            byte ra = 0, rb = 0, rver = 0, data = 0;
            Assert.Equal(0, AccyUtils.buffer_read_u16(pkt, ref pos, ref len, ref start));
            AccyUtils.buffer_read_u8(pkt, ref pos, ref len, ref ra);
            AccyUtils.buffer_read_u8(pkt, ref pos, ref len, ref rb);
            AccyUtils.buffer_read_u8(pkt, ref pos, ref len, ref rver);
            AccyUtils.buffer_read_u16(pkt, ref pos, ref len, ref n);

            byte[] rebuilt = new byte[7 + n];
            AccyUtils.writeUInt16(rebuilt, 0, start);
            AccyUtils.writeByte(rebuilt, 2, ra);
            AccyUtils.writeByte(rebuilt, 3, rb);
            AccyUtils.writeByte(rebuilt, 4, rver);
            AccyUtils.writeUInt16(rebuilt, 5, n);
            for (int i = 0; i < n; i++)
            {
                AccyUtils.buffer_read_u8(pkt, ref pos, ref len, ref data);
                AccyUtils.writeByte(rebuilt, 7 + i, data);
            }
            Assert.Equal(0, AccyUtils.buffer_read_u16(pkt, ref pos, ref len, ref crc));

            Assert.Equal(0xF800, start);
            Assert.Equal(new byte[] { msgType, msgSubType, ver }, new byte[] { ra, rb, rver });
            Assert.Equal(payload.Length, n);
            Assert.Equal(0, len);
            Assert.Equal(crc, AccyUtils.CalculateCRC(rebuilt, rebuilt.Length, 0xFFFF));

            // The CRC covers the payload: a changed payload byte no longer matches.
            rebuilt[7] ^= 0x01;
            Assert.NotEqual(crc, AccyUtils.CalculateCRC(rebuilt, rebuilt.Length, 0xFFFF));
        }

        [Fact]
        public void Crc_ChainedOverBlocks_EqualsOnePass()
        {
            // Upgrade sends the image in blocks of 0x1000 bytes and chains the CRC over them.
            int blockSize = 0x1000;
            byte[] image = new byte[10000];
            new Random(7).NextBytes(image);

            ushort chained = 0xFFFF;
            for (int offset = 0; offset < image.Length; offset += blockSize)
            {
                byte[] block = new byte[Math.Min(blockSize, image.Length - offset)];
                Array.Copy(image, offset, block, 0, block.Length);
                chained = AccyUtils.CalculateCRC(block, block.Length, chained);
            }

            Assert.Equal(AccyUtils.CalculateCRC(image, image.Length, 0xFFFF), chained);
        }
        #endregion

        #region Buffer reads
        [Fact]
        public void Reads_AreBigEndian_AndFailPastTheEnd_WithoutThrowing()
        {
            byte[] buf = { 0xF8, 0x00, 0xC2, 0xF8 };
            int pos = 0, len = buf.Length;
            ushort u16 = 0;
            byte u8 = 0;

            Assert.Equal(0, AccyUtils.buffer_read_u16(buf, ref pos, ref len, ref u16));
            Assert.Equal(0xF800, u16);
            Assert.Equal(0, AccyUtils.buffer_peek_u8(buf, ref pos, ref len, ref u8));
            Assert.Equal(0, AccyUtils.buffer_read_u8(buf, ref pos, ref len, ref u8));
            Assert.Equal(0xC2, u8);

            // A lone start byte left: too short for a u16, which uses it up, so a parser loop
            // running while len > 0 ends instead of peeking the same byte again.
            Assert.Equal(0, AccyUtils.buffer_peek_u8(buf, ref pos, ref len, ref u8));
            Assert.NotEqual(0, AccyUtils.buffer_read_u16(buf, ref pos, ref len, ref u16));
            Assert.Equal(0, len);
            Assert.NotEqual(0, AccyUtils.buffer_peek_u8(buf, ref pos, ref len, ref u8));
            Assert.NotEqual(0, AccyUtils.buffer_read_u8(buf, ref pos, ref len, ref u8));

            // A length that claims more than the buffer holds fails at the buffer's end.
            pos = 0;
            len = buf.Length + 10;
            Assert.Equal(0, AccyUtils.buffer_read_u16(buf, ref pos, ref len, ref u16));
            Assert.Equal(0, AccyUtils.buffer_read_u16(buf, ref pos, ref len, ref u16));
            Assert.NotEqual(0, AccyUtils.buffer_peek_u8(buf, ref pos, ref len, ref u8));
            Assert.NotEqual(0, AccyUtils.buffer_read_u8(buf, ref pos, ref len, ref u8));
            Assert.Equal(0, len);
        }
        #endregion

        #region Hex strings
        [Fact]
        public void HexString_RoundTrips()
        {
            Assert.Equal("0A1BFF", AccyUtils.ByteArrayToHexString(AccyUtils.HexStringToByteArray("0A1BFF")));
        }

        [Fact]
        public void HexString_OfNullIsEmpty_AndBadTextGivesNull()
        {
            Assert.Equal("", AccyUtils.ByteArrayToHexString(null));
            Assert.Equal(new byte[] { 0x0A, 0x1B }, AccyUtils.HexStringToByteArray("0a1b"));
            Assert.Null(AccyUtils.HexStringToByteArray("ABC"));
            Assert.Null(AccyUtils.HexStringToByteArray("0G"));
        }
        #endregion

        #region Requests
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int read(int fd, byte[] buf, int count);
        [DllImport("libc")] private static extern int close(int fd);

        [Fact]
        public void Identify_SendsEachLedsOwnNumber()
        {
            // A pseudo-terminal stands for the accessory's serial port: the device's port is
            // opened on its slave side (without DTR, which a pseudo-terminal refuses), and the
            // test reads the requests from the master side.
            const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;
            int master = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
            Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
            rs232.rs232Device dev = new rs232.rs232Device();
            try
            {
                SerialPort port = (SerialPort)typeof(rs232.rs232Device).GetField("port", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dev);
                port.PortName = Marshal.PtrToStringAnsi(ptsname(master));
                port.Open();
                AccyUtils.IdentifyDevice(ref dev, "3;7".Split(';'));

                byte[] sent = new byte[64];
                int n = read(master, sent, sent.Length);
                Assert.Equal(2 * 11, n);
                // Each request: F8 00 | type | sub-type | ver | length (2) | C3 LED | CRC.
                Assert.Equal(new byte[] { 0xC3, 3 }, new byte[] { sent[7], sent[8] });
                Assert.Equal(new byte[] { 0xC3, 7 }, new byte[] { sent[18], sent[19] });
            }
            finally
            {
                AccyUtils.DisconnectRS232(ref dev);
                close(master);
            }
        }
        #endregion

        #region Intel HEX
        [Theory]
        [InlineData(":0400000001020304F2\n:00000001FF\n", true)]
        [InlineData(":0400000001020304F3\n:00000001FF\n", false)]   // checksum off by one
        [InlineData("0400000001020304F2\n:00000001FF\n", false)]    // no ':'
        [InlineData(":0500000001020304F2\n:00000001FF\n", false)]   // byte count says 5, record has 4
        [InlineData(":0400000001020304F2\n", false)]                // no end-of-file record
        public void HexFile_IsCheckedRecordByRecord(string content, bool valid)
        {
            string file = Path.Combine(Path.GetTempPath(), "aps_test_" + Guid.NewGuid().ToString("N") + ".hex");
            try
            {
                File.WriteAllText(file, content);
                Assert.Equal(valid, AccyUtils.HexFileIsValid(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void HexFile_Missing_IsNotValid()
        {
            Assert.False(AccyUtils.HexFileIsValid(Path.Combine(Path.GetTempPath(), "aps_no_such_" + Guid.NewGuid().ToString("N") + ".hex")));
        }
        #endregion
    }
}
