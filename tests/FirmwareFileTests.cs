/*
 * Checks FirmwareFile's TI-TXT parsing and chunking, and BSLCrc, on small files written by
 * FlashTests.WriteFirmware, reading each block back through its address and data keys.
 */
using System.Linq;
using System.Text;
using BurnShotMaxx;
using Xunit;

namespace BurnShotMaxx.Tests
{
    public class FirmwareFileTests
    {
        [Fact]
        public void LoadFileFollowsTiTxtRules()
        {
            // Traced result: the bytes under the bad address @44zz are dropped, the one-digit 1 is
            // skipped, hex is read in either case, CRLF is accepted, and reading stops at Q, so
            // @4600 never appears.
            string path = FlashTests.WriteFirmware("@44zz\n11 22\n@4400\n0a 1 BB cc\n@45AB\r\nDd\nQ\n@4600\nee\nq\n");

            FirmwareFile firmware = new FirmwareFile(path);

            Assert.Equal(new long[] { 0x4400, 0x45ab }, firmware.DataBlocks.Select(b => (long)b["address"]));
            Assert.Equal(new byte[] { 0x0a, 0xbb, 0xcc }, (byte[])firmware.DataBlocks[0]["data"]);
            Assert.Equal(new byte[] { 0xdd }, (byte[])firmware.DataBlocks[1]["data"]);
            // A missing file gives no blocks, and a file with no q line still keeps its last
            // block.
            Assert.Empty(new FirmwareFile(path + ".missing").DataBlocks);
            Assert.Equal(new byte[] { 0xee }, (byte[])new FirmwareFile(FlashTests.WriteFirmware("@4600\nee\n")).DataBlocks[0]["data"]);
        }

        [Fact]
        public void ChunkDataBlocksSplitsAtMaxSize()
        {
            string path = FlashTests.WriteFirmware("@4400\n" + string.Join(" ", Enumerable.Repeat("3c", 500)) + "\nq\n");

            var chunks = new FirmwareFile(path).ChunkDataBlocks(240);

            // 500 bytes in chunks of 240 start at 0x4400, 0x4400+240=0x44f0 and 0x44f0+240=0x45e0,
            // which leaves 500-480=20 bytes.
            Assert.Equal(new long[] { 0x4400, 0x44f0, 0x45e0 }, chunks.Select(c => (long)c["address"]));
            Assert.Equal(new[] { 240, 240, 20 }, chunks.Select(c => ((byte[])c["data"]).Length));
        }

        [Fact]
        public void BslCrcIsCcittFromFfff()
        {
            BSLCrc crc = new BSLCrc(0xffff);
            crc.inputArray(Encoding.ASCII.GetBytes("123456789"));
            // 0x29b1 is the standard check value of CRC-16/CCITT started at 0xffff over the ASCII
            // digits 1 to 9.
            Assert.Equal(0x29, crc.highByte());
            Assert.Equal(0xb1, crc.lowByte());
        }
    }
}
