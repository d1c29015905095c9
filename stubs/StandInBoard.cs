// Stand-in for an MSP430 F5xx board held in its bootstrap loader (BSL), for the tests only: no
// device is rebuilt, just a 1 MiB memory and the BSL UART protocol as BSLComm speaks it, read and
// written on the master side of the pseudo-terminal that stands for the serial line.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using BurnShotMaxx;

namespace Stubs
{
    public class StandInBoard : IDisposable
    {
        public byte[] Memory = new byte[0x100000];
        private readonly int _fd;
        private readonly Thread _thread;
        private volatile bool _stop;
        private bool _locked = true;

        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buf, IntPtr count);

        public StandInBoard(int masterFd)
        {
            Array.Fill(Memory, (byte)0xff);
            _fd = masterFd;
            _thread = new Thread(Run) { IsBackground = true };
            _thread.Start();
        }

        public void Dispose()
        {
            // Stops once the serial port is closed and the master side reads no more.
            _stop = true;
            _thread.Join();
        }

        private int ReadByte()
        {
            byte[] b = new byte[1];
            while ((long)read(_fd, b, (IntPtr)1) != 1)
            {
                if (_stop)
                    throw new OperationCanceledException();
                Thread.Sleep(10);
            }
            return b[0];
        }

        private void Run()
        {
            try
            {
                while (true)
                {
                    if (ReadByte() != 0x80)
                        continue;
                    byte[] payload = new byte[ReadByte() | ReadByte() << 8];
                    for (int i = 0; i < payload.Length; i++)
                        payload[i] = (byte)ReadByte();

                    BSLCrc crc = new BSLCrc(0xffff);
                    crc.inputArray(payload);
                    bool crcGood = ReadByte() == crc.lowByte();
                    crcGood &= ReadByte() == crc.highByte();
                    if (!crcGood)
                    {
                        Send(new byte[] { 0x52 });
                        continue;
                    }

                    List<byte> answer = new List<byte> { 0x00 };
                    byte[] reply = Execute(payload);
                    if (reply != null)
                    {
                        crc = new BSLCrc(0xffff);
                        crc.inputArray(reply);
                        answer.AddRange(new byte[] { 0x80, (byte)reply.Length, (byte)(reply.Length >> 8) });
                        answer.AddRange(reply);
                        answer.AddRange(new byte[] { crc.lowByte(), crc.highByte() });
                    }
                    Send(answer.ToArray());
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void Send(byte[] bytes)
        {
            write(_fd, bytes, (IntPtr)bytes.Length);
        }

        private static byte[] Message(byte status)
        {
            return new byte[] { 0x3b, status };
        }

        private byte[] Execute(byte[] payload)
        {
            byte command = payload[0];
            int address = payload.Length >= 4 ? payload[1] | payload[2] << 8 | payload[3] << 16 : 0;
            switch (command)
            {
            case 0x52:
                return null;
            case 0x15:
                Array.Fill(Memory, (byte)0xff, 0x4400, Memory.Length - 0x4400);
                return Message(0x00);
            case 0x11:
                bool equal = payload.AsSpan(1).SequenceEqual(Memory.AsSpan(0xffe0, 32));
                // A wrong password only keeps the board locked here, whereas the real F5xx BSL
                // starts a mass erase on an incorrect password.
                _locked &= !equal;
                return Message(equal ? (byte)0x00 : (byte)0x05);
            }

            if (_locked)
                return Message(0x04);

            switch (command)
            {
            case 0x10:
            case 0x1b:
                for (int i = 4; i < payload.Length; i++)
                    Memory[address + i - 4] &= payload[i];
                return command == 0x10 ? Message(0x00) : null;
            case 0x18:
                byte[] data = new byte[1 + (payload[4] | payload[5] << 8)];
                data[0] = 0x3a;
                Array.Copy(Memory, address, data, 1, data.Length - 1);
                return data;
            case 0x12:
                int size = address >= 0x1800 && address < 0x1a00 ? 128 : 512;
                Array.Fill(Memory, (byte)0xff, address & ~(size - 1), size);
                return Message(0x00);
            }
            return Message(0x07);
        }
    }
}
