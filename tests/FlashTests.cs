/*
 * Runs BSLComm.FlashFirmware end to end over a pseudo-terminal. BSLComm gets the slave path as its
 * serial port, and a StandInBoard answers on the master fd. Afterwards the test inspects the
 * board's memory for the firmware, the clock and the progress calls. The nested using blocks close
 * BSLComm first, then stop the board, then close the master fd. The error test first runs with no
 * board at all, so nothing ever replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using BurnShotMaxx;
using Stubs;
using Xunit;

namespace BurnShotMaxx.Tests
{
    /// <summary>
    /// A pseudo-terminal: the slave's path is the serial port handed to BSLComm, the master the
    /// side the stand-in board answers on.
    /// </summary>
    class Pty : IDisposable
    {
        public readonly int Master;
        public readonly string SlavePath;

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int close(int fd);

        public Pty()
        {
            Master = posix_openpt(0x102); // O_RDWR | O_NOCTTY
            // grantpt and unlockpt must come before the slave can be opened, which BSLComm does
            // through SlavePath.
            grantpt(Master);
            unlockpt(Master);
            SlavePath = Marshal.PtrToStringAnsi(ptsname(Master));
        }

        public void Dispose()
        {
            close(Master);
        }
    }

    public class FlashTests
    {
        internal static string WriteFirmware(string text)
        {
            // GetTempFileName creates a new empty file each time, and the tests never delete it.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void UpdateFirmwareFlashesSetsClockAndResets()
        {
            byte[] code = new byte[300];
            for (int i = 0; i < code.Length; i++)
                code[i] = (byte)(i * 7);
            // BitConverter.ToString gives hyphen-separated hex such as 00-07-0E, so replacing the
            // hyphens makes a TI-TXT data line. The second block puts 00 44 at 0xfffe.
            string path = WriteFirmware("@4400\n" + BitConverter.ToString(code).Replace('-', ' ') + "\n@FFFE\n00 44\nq\n");

            using (Pty pty = new Pty())
            using (StandInBoard board = new StandInBoard(pty.Master))
            {
                // A programmed board: its own vectors, and a pattern in INFO B.
                for (int i = 0; i < 128; i++)
                    board.Memory[0x1900 + i] = (byte)(0xa0 + i);
                for (int i = 0xffe0; i <= 0xffff; i++)
                    board.Memory[i] = 0x5a;

                FirmwareFile firmware = new FirmwareFile(path);
                Assert.NotEmpty(firmware.DataBlocks);
                List<string> calls = new List<string>();
                using (BSLComm bsl = new BSLComm(pty.SlavePath))
                    bsl.FlashFirmware(firmware, (int progress, int total) => calls.Add(progress + "/" + total));

                // The firmware bytes and the word at 0xfffe must be in the board's memory. The
                // progress callback must run 0/3 to 3/3 and then once more with -1/0.
                Assert.Equal(code, board.Memory.AsSpan(0x4400, code.Length).ToArray());
                Assert.Equal(new byte[] { 0x00, 0x44 }, board.Memory.AsSpan(0xfffe, 2).ToArray());
                Assert.Equal(new[] { "0/3", "1/3", "2/3", "3/3", "-1/0" }, calls);

                byte[] info = board.Memory.AsSpan(0x1900, 128).ToArray();
                // The clock layout read back from INFO B is seconds, minutes and hours in bytes 0
                // to 2 and day and month in bytes 4 and 5. The year is a little-endian word in
                // bytes 6 and 7. It must be within five seconds of now.
                DateTime clock = new DateTime(info[6] | info[7] << 8, info[5], info[4], info[2], info[1], info[0]);
                Assert.InRange((clock - DateTime.Now).TotalSeconds, -5, 5);
                Assert.Equal(0, info[3]);
                // The rest of INFO B must still hold the pattern set up above.
                for (int i = 8; i < 128; i++)
                    Assert.Equal((byte)(0xa0 + i), info[i]);

                Assert.Equal(new byte[] { 0x04, 0xa5 }, board.Memory.AsSpan(0x0120, 2).ToArray());
            }
        }

        [Fact]
        public void FlashErrorsAreReported()
        {
            using (Pty pty = new Pty())
            {
                FirmwareFile firmware = new FirmwareFile(WriteFirmware("@4400\n00 11\nq\n"));
                using (BSLComm bsl = new BSLComm(pty.SlavePath))
                    Assert.Equal("Mass Erase Failed", Assert.Throws<Exception>(() => bsl.FlashFirmware(firmware, null)).Message);
            }

            using (Pty pty = new Pty())
            using (StandInBoard board = new StandInBoard(pty.Master))
            {
                // An address with no bytes yields no data block, so FlashFirmware refuses before
                // flashing.
                FirmwareFile empty = new FirmwareFile(WriteFirmware("@4400\nq\n"));
                Assert.Empty(empty.DataBlocks);
                using (BSLComm bsl = new BSLComm(pty.SlavePath))
                    Assert.Equal("No data to flash", Assert.Throws<Exception>(() => bsl.FlashFirmware(empty, null)).Message);
            }
        }
    }
}
