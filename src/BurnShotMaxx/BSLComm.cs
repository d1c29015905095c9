/*
 * Drives a device's serial bootloader over a COM port. The constructor opens the port and toggles
 * DTR and RTS to enter the bootloader, and FlashFirmware then runs the whole programming sequence.
 * Every command goes through BSL_SendPacket, which frames the bytes and returns the single
 * acknowledge byte. Most commands then call BSL_ReceivePacket to read a framed reply whose second
 * byte is the status. Writes take their data from FirmwareFile objects cut into chunks by
 * ChunkDataBlocks, so SetClock and SendBOR reuse the same write path with blocks built in memory,
 * and all methods share one SerialPort whose baud rate SwitchBaudrate changes mid-session.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

namespace BurnShotMaxx
{
    /// <summary>
    /// Owns the serial port from construction until Dispose; every method blocks the calling thread
    /// on serial reads, writes and Thread.Sleep, so FlashFirmware holds the caller for several
    /// seconds.
    /// </summary>
    class BSLComm: IDisposable
    {
        /// <summary>
        /// Largest number of data bytes per write packet; with the command byte and three address
        /// bytes a write payload is at most 244 bytes, and ChunkDataBlocks splits longer blocks at
        /// this size.
        /// </summary>
        private const int MAX_CHUNK_SIZE = 240;

        #region Device Specific Constants

        /// <summary>
        /// Start addresses of four 128-byte information segments; only INFOB_START is used, by
        /// SetClock for its read-erase-write of the clock bytes.
        /// </summary>
        const long INFOA_START = 0x1980;
        const long INFOB_START = 0x1900;
        const long INFOC_START = 0x1880;
        const long INFOD_START = 0x1800;

        /// <summary>
        /// Size of one information segment; SetClock requires a dump of exactly this many bytes
        /// before it erases anything.
        /// </summary>
        const int INFO_BYTES = 128;

        #endregion

        #region BSL Protocol

        /// <summary>
        /// First byte of every frame in both directions; BSL_ReceivePacket rejects a reply that
        /// does not start with it.
        /// </summary>
        const int BSL_HEADER = 0x80;
        // BSL Settings
        const int RX_DATA_BLOCK = 0x10;
        /// <summary>
        /// Command codes go in the first payload byte of each request; the BAUD430 values below are
        /// the argument byte for CHANGE_BAUD_RATE, chosen from the port speed in SwitchBaudrate.
        /// </summary>
        const int RX_PASSWORD = 0x11;
        const int ERASE_SEGMENT = 0x12;
        const int TOGGLE_INFO = 0x13;
        const int ERASE_BLOCK = 0x14;
        const int MASS_ERASE = 0x15;
        const int CRC_CHECK = 0x16;
        const int LOAD_PC = 0x17;
        const int TX_DATA_BLOCK = 0x18;
        const int TX_BSL_VERSION = 0x19;
        const int TX_BUFFER_SIZE = 0x1A;
        const int RX_DATA_BLOCK_FAST = 0x1B;
        const int CHANGE_BAUD_RATE = 0x52;
        const int BAUD430_4800 = 0x01;
        const int BAUD430_9600 = 0x02;
        const int BAUD430_19200 = 0x03;
        const int BAUD430_38400 = 0x04;
        const int BAUD430_57600 = 0x05;
        const int BAUD430_115200 = 0x06;
        // BSL Responses
        const int BSL_DATA_REPLY = 0x3a;
        /// <summary>
        /// First byte of a received payload: DumpSegment checks for the data reply, while the other
        /// commands read the status from the byte after it.
        /// </summary>
        const int BSL_MESSAGE_REPLY = 0x3b;
        /// <summary>
        /// The device sends a single byte right after each request frame, and BSL_SendPacket
        /// returns it; callers treat only this value as acceptance.
        /// </summary>
        const int FLASH_ACK = 0x00;

        /// <summary>
        /// Status values found at index 1 of a message reply; only SUCCESSFUL_OPERATION is tested,
        /// and any other value makes the command fail.
        /// </summary>
        const int SUCCESSFUL_OPERATION = 0x00;
        const int NO_EXCEPTIONS = 0x00;
        const int FLASH_WRITE_CHECK_FAILED = 0x01;
        const int FLASH_FAIL_BIT_SET = 0x02;
        const int VOLTAGE_CHANGE_DURING_PROGRAM = 0x03;
        const int BSL_LOCKED = 0x04;
        const int BSL_PASSWORD_ERROR = 0x05;
        const int BYTE_WRITE_FORBIDDEN = 0x06;
        const int UNKNOWN_COMMAND = 0x07;
        const int LENGTH_TOO_BIG_FOR_BUFFER = 0x08;
        const int HEADER_INCORRECT = 0x51;
        const int CHECKSUM_INCORRECT = 0x52;
        const int PACKET_SIZE_ZERO = 0x53;
        const int PACKET_SIZE_TOO_BIG = 0x54;
        const int UNKNOWN_ERROR = 0x55;
        /// <summary>
        /// Returned locally by BSL_SendPacket and BSL_ReceivePacket when a read times out or a
        /// reply fails its header or CRC check.
        /// </summary>
        const int TIMEOUT_ERROR = 0xee;
        const int UNKNOWN_BAUD_RATE = 0x56;

        #endregion

        /// <summary>
        /// The one port shared by every command; set to null by Dispose.
        /// </summary>
        SerialPort _serial = null;

        /// <summary>
        /// The port is opened here, so construction throws the SerialPort exception if it cannot be
        /// opened; on success the device has already been put through the bootloader entry
        /// sequence.
        /// </summary>
        public BSLComm(String port)
        {
            InitSerialPort(port);
        }

        public void Dispose()
        {
            CloseSerialPort();
        }

        private void InitSerialPort(String port)
        {
            // The bootloader link starts at 9600 baud, 8 data bits, even parity and one stop bit;
            // FlashFirmware raises the rate later with SwitchBaudrate.
            _serial = new SerialPort(port, 9600, Parity.Even, 8, StopBits.One);

            _serial.Handshake = Handshake.None;

            // One-second limits bound each read and write; a read that runs out of time is turned
            // into TIMEOUT_ERROR by the send and receive helpers.
            _serial.ReadTimeout = 1000;
            _serial.WriteTimeout = 1000;

            _serial.Open();
            // Disable app logic on serial lines to put device into a known state
            // Assert RST and TST for ~ 250ms
            InvokeBSL();
        }

        /// <summary>
        /// Entry sequence on the two control lines: both held low for 250 ms, TEST pulsed twice
        /// while RST stays low, RST released while TEST is high, then TEST dropped. The final waits
        /// give the device time before both buffers are cleared of anything picked up while the
        /// lines were moving.
        /// </summary>
        private void InvokeBSL()
        {
            // Hold in BSL
            SetRSTpin(0);
            SetTESTpin(0);
            Thread.Sleep(250);
            SetRSTpin(0);
            SetTESTpin(0);
            Thread.Sleep(10);
            SetTESTpin(1);
            Thread.Sleep(10);
            SetTESTpin(0);
            Thread.Sleep(10);
            SetTESTpin(1);
            Thread.Sleep(10);
            SetRSTpin(1);
            Thread.Sleep(10);
            SetTESTpin(0);  // Could be left high?
            Thread.Sleep(20);
            Thread.Sleep(250);
            _serial.DiscardInBuffer();
            _serial.DiscardOutBuffer();
        }

        /// <summary>
        /// DTR carries the reset line and RTS the test line, both inverted: level 0 sets DtrEnable
        /// or RtsEnable to true, level 1 clears it.
        /// </summary>
        private void SetRSTpin(int level)
        {
            _serial.DtrEnable = (level == 0);
        }

        private void SetTESTpin(int level)
        {
           _serial.RtsEnable = (level == 0);
        }

        /// <summary>
        /// Setting _serial to null means a second call skips Close.
        /// </summary>
        private void CloseSerialPort()
        {
            if (_serial != null)
                _serial.Close();

            _serial = null;
        }

        public delegate void progressCallback(int current, int total);

        /// <summary>
        /// Runs a fixed order: switch to 115200 baud, mass erase, password, acknowledged writes of
        /// every chunk, then after fixed delays the clock write and the two-byte BOR write. Any
        /// failed step throws and stops the sequence. The callback gets (0, total), then (n, total)
        /// per chunk, then (-1, 0) once all chunks are written.
        /// </summary>
        public void FlashFirmware(FirmwareFile firmware, progressCallback progress)
        {
            if (! _serial.IsOpen)
                throw new Exception(Localized.String("Could not open serial port"));

            // If the device does not acknowledge, the port stays at its current rate and the rest
            // of the sequence runs at that speed.
            SwitchBaudrate(115200);

            MassErase();

            Password();

            ProgramFirmware(firmware, progress);

            if (progress != null)
                progress(-1, 0);

            // Need delay before setting clock or next firmware won't start. Could be factors of BSL clock setting
            Thread.Sleep(2000);

            SetClock();

            // Maybe different issue, but sometimes first flash doesn't have propper brown out reset of power. Could be unsetting excess bits in BORCTL
            Thread.Sleep(250);

            SendBOR();
        }

        /// <summary>
        /// The change-rate command is sent at the current speed, and the local port switches only
        /// after the acknowledge byte, so both ends change together. The buffers are flushed
        /// because bytes left over from the old rate would be garbage at the new one.
        /// </summary>
        public void SwitchBaudrate(int speed)
        {
            byte baudSpeed = BAUD430_9600;

            switch (speed)
            {
            case 4800:
                baudSpeed = BAUD430_4800;
                break;
            case 9600:
                baudSpeed = BAUD430_9600;
                break;
            case 19200:
                baudSpeed = BAUD430_19200;
                break;
            case 38400:
                baudSpeed = BAUD430_38400;
                break;
            case 57600:
                baudSpeed = BAUD430_57600;
                break;
            case 115200:
                baudSpeed = BAUD430_115200;
                break;
            }

            List<Byte> txPacket = new List<Byte>();

            txPacket.Add(CHANGE_BAUD_RATE);
            txPacket.Add(baudSpeed);

            // Change baud rate if ACK'd
            if (BSL_SendPacket(txPacket.ToArray()) == FLASH_ACK)
            {
                _serial.BaudRate = speed;
                _serial.DiscardInBuffer();
                _serial.DiscardOutBuffer();
            }
        }

        /// <summary>
        /// Reads the version reply but discards it; nothing is returned and a failure does not
        /// throw.
        /// </summary>
        public void BSLVersion()
        {
            List<Byte> txPacket = new List<Byte>();
            Byte[] rxPacket = null;

            txPacket.Add(TX_BSL_VERSION);

            if (BSL_SendPacket(txPacket.ToArray()) == FLASH_ACK)
            {
                BSL_ReceivePacket(out rxPacket);
            }
        }

        /// <summary>
        /// Success needs three checks in order: the acknowledge byte, a well-framed reply, and a
        /// status byte of zero at index 1. Anything else, including a timeout, throws.
        /// </summary>
        public void MassErase()
        {
            List<Byte> txPacket = new List<Byte>();
            Byte[] rxPacket = null;

            txPacket.Add(MASS_ERASE);

            if (BSL_SendPacket(txPacket.ToArray()) == FLASH_ACK)
            {
                if (BSL_ReceivePacket(out rxPacket) == FLASH_ACK)
                {
                    if (rxPacket.Length > 1 && rxPacket[1] == SUCCESSFUL_OPERATION)
                    {
                        return;
                    }
                }
            }
            
            throw new Exception(Localized.String("Mass Erase Failed"));
        }

        /// <summary>
        /// The address goes out low byte first in three bytes, e.g. 0x1900 becomes 0x00, 0x19,
        /// 0x00; the reply is checked the same way as in MassErase.
        /// </summary>
        public void EraseSegment(long address)
        {
            List<Byte> txPacket = new List<Byte>();
            Byte[] rxPacket = null;

            txPacket.Add(ERASE_SEGMENT);
            txPacket.Add((Byte)((address >> 0) & 0xff));
            txPacket.Add((Byte)((address >> 8) & 0xff));
            txPacket.Add((Byte)((address >> 16) & 0xff));

            if (BSL_SendPacket(txPacket.ToArray()) == FLASH_ACK)
            {
                if (BSL_ReceivePacket(out rxPacket) == FLASH_ACK)
                {
                    if (rxPacket.Length > 1 && rxPacket[1] == SUCCESSFUL_OPERATION)
                    {
                        return;
                    }
                }
            }

            throw new Exception(Localized.String("Erase Segment Failed"));
        }

        /// <summary>
        /// The password is 32 bytes of 0xFF; FlashFirmware sends it right after MassErase, and any
        /// failure throws.
        /// </summary>
        public void Password()
        {
            List<Byte> txPacket = new List<Byte>();
            Byte[] rxPacket = null;

            txPacket.Add(RX_PASSWORD);

            for (int i = 0; i < 32; i++)
                txPacket.Add(0xff);

            if (BSL_SendPacket(txPacket.ToArray()) == FLASH_ACK)
            {
                if (BSL_ReceivePacket(out rxPacket) == FLASH_ACK)
                {
                    if (rxPacket.Length > 1 && rxPacket[1] == SUCCESSFUL_OPERATION)
                    {
                        return;
                    }
                }
            }

            throw new Exception(Localized.String("Password Failed"));
        }

        /// <summary>
        /// Requests length bytes from address, sending three address bytes and two length bytes,
        /// each low byte first. On success buffer holds the reply minus its leading type byte. On
        /// any failure buffer stays null and nothing is thrown, so callers must check it as
        /// SetClock does.
        /// </summary>
        public void DumpSegment(long address, int length, out Byte[] buffer)
        {
            buffer = null;
            List<Byte> txPacket = new List<Byte>();
            Byte[] rxPacket = null;

            txPacket.Add(TX_DATA_BLOCK);
            txPacket.Add((Byte)((address >> 0) & 0xff));
            txPacket.Add((Byte)((address >> 8) & 0xff));
            txPacket.Add((Byte)((address >> 16) & 0xff));
            txPacket.Add((Byte)((length >> 0) & 0xff));
            txPacket.Add((Byte)((length >> 8) & 0xff));

            if (BSL_SendPacket(txPacket.ToArray()) == FLASH_ACK)
            {
                if (BSL_ReceivePacket(out rxPacket) == FLASH_ACK)
                {
                    if (rxPacket.Length > 1 && rxPacket[0] == BSL_DATA_REPLY)
                    {
                        buffer = new byte[rxPacket.Length - 1];
                        Array.Copy(rxPacket, 1, buffer, 0, rxPacket.Length - 1);
                    }
                }
            }
        }

        /// <summary>
        /// Read-erase-write of information segment B: the 128 bytes are dumped, the segment erased,
        /// the first eight bytes replaced with the time one second ahead, and the whole segment
        /// written back, so bytes 8 to 127 keep their old values. If the dump fails or comes back
        /// short, nothing is erased or written.
        /// </summary>
        public void SetClock()
        {
            byte[] segment;

            DumpSegment(INFOB_START, INFO_BYTES, out segment);

            if (segment != null && segment.Length == INFO_BYTES)
            {
                EraseSegment(INFOB_START);

                DateTimeOffset now = DateTimeOffset.Now.AddSeconds(1);

                int year = now.Year;

                segment[0] = (byte)now.Second;
                segment[1] = (byte)now.Minute;
                segment[2] = (byte)now.Hour;
                segment[3] = 0; // Day of week
                segment[4] = (byte)now.Day;
                segment[5] = (byte)now.Month;
                // The year spans bytes 6 and 7, low byte first.
                segment[6] = (byte)((year >> 0) & 0xff);
                segment[7] = (byte)((year >> 8) & 0xff);

                // An empty path gives an empty FirmwareFile that only carries this one 128-byte
                // block, which fits in a single fast-write packet. The address is INFOB_START, a
                // long constant, which matters because ChunkDataBlocks unboxes it as long.
                FirmwareFile f = new FirmwareFile(string.Empty);
                Dictionary<string, object> seg = new Dictionary<string, object>();
                seg["address"] = INFOB_START;
                seg["data"] = segment;
                f.DataBlocks.Add(seg);
                ProgramFirmwareFast(f);
            }
        }

        public void SendBOR()
        {
            // Trick device to power cycle self
            FirmwareFile f = new FirmwareFile(string.Empty);
            Dictionary<string, object> seg = new Dictionary<string, object>();
            // Must stay a long: ChunkDataBlocks unboxes the address as long and would throw on a
            // boxed int.
            long address1 = 0x120;
            byte[] data1 = { 0x04, 0xa5 };
            seg["address"] = address1;
            seg["data"] = data1;
            f.DataBlocks.Add(seg);
            // Goes through the fast write path, so only the acknowledge byte is checked for these
            // two bytes at 0x120.
            ProgramFirmwareFast(f);
        }

        // For large flashes, i.e. 40Kbyte, 200 ea 240 byte packets
        // At 19200 speed => 208.3125 ms/packet => 200 packets = 41663ms = 41.663 sec => 4.17Kbytes/sec
        // At 38400 speed => 104.15625 ms/packet => 200 packets = 20831ms = 20.83 sec => 8.36Kbytes/sec
        // At 57600 speed => 69.44792 ms/packet => 200 packets = 13889.58333ms = 13.89 sec => 16.8 Kbytes/sec
        // At 115200 speed => 34.72396 ms/packet => 200 packets = 6944.791667ms = 6.94 sec => 23.65 Kbytes/sec
        // Thus, higher baud rates are really necessary for short 6 second flash cycle rate

        public void ProgramFirmware(FirmwareFile firmware, progressCallback progress)
        {
            // Each chunk becomes one packet: the command, address low, middle and high, then up to
            // 240 data bytes. For example, a chunk at 0x8000 sends 0x10, 0x00, 0x80, 0x00 and then
            // its data. Every packet must be acknowledged and answered with status zero; otherwise
            // the method throws and leaves earlier chunks already written.
            List<Dictionary<string, object>> dataBlocks = firmware.ChunkDataBlocks(MAX_CHUNK_SIZE);

            if (dataBlocks.Count > 0)
            {
                int completed = 0;
                // Progress counts chunks, not bytes, and the total is the chunk count after
                // splitting.
                if (progress != null)
                    progress(0, dataBlocks.Count);

                foreach (Dictionary<string, object> dataBlock in dataBlocks)
                {
                    long address = (long)dataBlock["address"];
                    byte[] data = (byte[])dataBlock["data"];

                    List<Byte> txPacket = new List<Byte>();
                    Byte[] rxPacket = null;

                    txPacket.Add(RX_DATA_BLOCK);
                    txPacket.Add((Byte)((address >> 0)  & 0xff));
                    txPacket.Add((Byte)((address >> 8)  & 0xff));
                    txPacket.Add((Byte)((address >> 16) & 0xff));
                    txPacket.AddRange(data);

                    if (BSL_SendPacket(txPacket.ToArray()) == FLASH_ACK)
                    {
                        if (BSL_ReceivePacket(out rxPacket) == FLASH_ACK)
                        {
                            if (rxPacket.Length > 1 && rxPacket[1] == SUCCESSFUL_OPERATION)
                            {
                                if (progress != null)
                                    progress(++completed, dataBlocks.Count);
                                continue;
                            }
                        }
                    }

                    throw new Exception(Localized.String("Flash Failed"));
                }
            }
            else
            {
                // An empty firmware file ends here, as does one LoadFile could not read, since it
                // leaves DataBlocks empty.
                throw new Exception(Localized.String("No data to flash"));
            }
        }

        /// <summary>
        /// Uses the same packet layout as ProgramFirmware but with the fast-write command. Only the
        /// acknowledge byte is checked, no reply packet is read and no progress is reported;
        /// SetClock and SendBOR use it for their small writes.
        /// </summary>
        public void ProgramFirmwareFast(FirmwareFile firmware)
        {
            List<Dictionary<string, object>> dataBlocks = firmware.ChunkDataBlocks(MAX_CHUNK_SIZE);

            if (dataBlocks.Count > 0)
            {
                foreach (Dictionary<string, object> dataBlock in dataBlocks)
                {
                    long address = (long)dataBlock["address"];
                    byte[] data = (byte[])dataBlock["data"];

                    List<Byte> txPacket = new List<Byte>();

                    txPacket.Add(RX_DATA_BLOCK_FAST);
                    txPacket.Add((Byte)((address >> 0) & 0xff));
                    txPacket.Add((Byte)((address >> 8) & 0xff));
                    txPacket.Add((Byte)((address >> 16) & 0xff));
                    txPacket.AddRange(data);

                    if (BSL_SendPacket(txPacket.ToArray()) == FLASH_ACK)
                    {
                        continue;
                    }

                    throw new Exception(Localized.String("Flash Failed"));
                }
            }
            else
            {
                throw new Exception(Localized.String("No data to flash"));
            }
        }

        /// <summary>
        /// Reads one framed reply: a header byte, a two-byte little-endian length, that many
        /// payload bytes, then CRC low and high over the payload alone. Any timeout, bad header or
        /// CRC mismatch is caught. The buffers are then flushed and TIMEOUT_ERROR is returned with
        /// packet left null, which is why callers test the return value before indexing the packet.
        /// </summary>
        private int BSL_ReceivePacket(out Byte[] packet)
        {
            packet = null;

            try
            {
                List<Byte> byteList = new List<Byte>();

                Byte b = (Byte)_serial.ReadByte();
                if (b != BSL_HEADER)
                    throw new Exception("Bad Header");

                BSLCrc crc = new BSLCrc(0xffff);

                // E.g. length bytes 0x02, 0x00 give byteCount 2, enough for a type byte plus a
                // status byte.
                int byteCount = _serial.ReadByte();
                byteCount += (_serial.ReadByte() & 0xFF) << 8;

                for (int i = 0; i < byteCount; i++)
                {
                    b = (Byte)_serial.ReadByte();
                    byteList.Add(b);
                    crc.input(b);
                }

                b = (Byte)_serial.ReadByte();
                if (b != crc.lowByte())
                    throw new Exception("CRC Failed");

                b = (Byte)_serial.ReadByte();
                if (b != crc.highByte())
                    throw new Exception("CRC Failed");

                packet = byteList.ToArray();

                return FLASH_ACK;
            }
            catch
            {
            }
            
            _serial.DiscardInBuffer();
            _serial.DiscardOutBuffer();

            return TIMEOUT_ERROR;
        }

        /// <summary>
        /// Sends the frame as 0x80, the payload length low and high, the payload, then CRC low and
        /// high over the payload only. A mass erase, for example, sends 0x80, 0x01, 0x00, 0x15 and
        /// two CRC bytes. Returns the single byte the device answers with, or TIMEOUT_ERROR if none
        /// arrives within the read limit.
        /// </summary>
        private int BSL_SendPacket(Byte[] packet)
        {
            // Note CRC needs to match Microchip CRC='0x0000' order BSL-Command-Line.doc - Flash requires its own CRC,S19=0xFFFF, via IAR
            BSLCrc crc = new BSLCrc(0xffff);

            crc.inputArray(packet);

            Byte[] head = new Byte[3];
            head[0] = BSL_HEADER;
            head[1] = (Byte)((packet.Length >> 0) & 0xff);
            head[2] = (Byte)((packet.Length >> 8) & 0xff);

            Byte[] tail = new Byte[2];
            tail[0] = crc.lowByte();
            tail[1] = crc.highByte();

            _serial.Write(head, 0, head.Length);
            _serial.Write(packet, 0, packet.Length);
            _serial.Write(tail, 0, tail.Length);

            try
            {
                Byte[] response = new Byte[1];
                // Only one byte is read here; any framed reply that follows stays buffered for
                // BSL_ReceivePacket.
                _serial.Read(response, 0, response.Length);
                return response[0];
            }
            catch
            {
            }

            return TIMEOUT_ERROR;
        }
    }

    /// <summary>
    /// Byte-wise CRC-16-CCITT update (polynomial 0x1021) with the seed given to the constructor,
    /// used for frames in both directions.
    /// </summary>
    public class BSLCrc
    {
        /// <summary>
        /// Bits above 16 build up from the left shifts but are never read: input masks after
        /// shifting down by 8, and highByte and lowByte take only bits 0 to 15.
        /// </summary>
        private int crc = 0xffff;

        public BSLCrc(int init)
        {
            crc = init;
        }

        public void inputArray(byte[] data)
        {
            foreach (Byte b in data)
                input(b);
        }

        public void input(byte data)
        {
            // tmp is the top CRC byte XORed with the data byte, then folded with its own upper
            // nibble; the three shifted copies apply the polynomial without a lookup table.
            int tmp = (crc >> 8 ^ data) & 0xff;
            tmp = tmp ^ (tmp >> 4);
            crc = (((crc << 8) ^ (tmp << 12)) ^ (tmp << 5)) ^ tmp;
        }

        public byte highByte()
        {
            return (byte)((crc >> 8) & 0xff);
        }

        public byte lowByte()
        {
            return (byte)(crc & 0xff);
        }
    }
}
