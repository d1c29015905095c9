/*
 * Holds firmware as a list of address-and-bytes blocks, either parsed from an address-tagged hex
 * text file or filled in directly by callers, and splits those blocks into packet-sized chunks.
 * Each block is a dictionary whose "address" key holds a boxed long and whose "data" key holds a
 * byte array; ChunkDataBlocks and the writers in BSLComm cast to exactly those types. LoadFile
 * adds blocks in file order without merging neighbours, and ChunkDataBlocks returns new
 * dictionaries without changing DataBlocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace BurnShotMaxx
{
    class FirmwareFile
    {
        public List<Dictionary<string, Object>> DataBlocks { get; set; }

        /// <summary>
        /// An empty path skips loading and gives an empty container for callers to fill. A path
        /// that cannot be read also leaves DataBlocks empty, because LoadFile swallows the error.
        /// </summary>
        public FirmwareFile(string path)
        {
            DataBlocks = new List<Dictionary<string, Object>>();

            if (path.Length>0)
                LoadFile(path);
        }

        #region TI_TXT coding
        public void LoadFile(string path)
        {
            try
            {
                StreamReader reader = new StreamReader(path);
                string line = reader.ReadLine();

                // -1 means no valid address; data lines read in that state, before the first '@'
                // or after an unparseable one, are dropped.
                long lastAddress = -1;
                List<byte> lastData = new List<byte>();

                while (line != null)
                {
                    line = line.Replace("\r", "");
                    line = line.Replace("\n", "");

                    if (line.Length > 0)
                    {
                        // Lower-casing lets 'Q' end the file as well; hex parsing accepts either
                        // case.
                        line = line.ToLowerInvariant();

                        // Start of new address page
                        if (line[0] == '@')
                        {
                            // If had previous data blocks store them
                            if (lastAddress >= 0 && lastData.Count > 0)
                            {
                                Dictionary<string, Object> seg = new Dictionary<string, Object>();
                                seg["address"] = lastAddress;
                                seg["data"] = lastData.ToArray();
                                DataBlocks.Add(seg);
                                lastData = new List<byte>();
                                lastAddress = -1;
                            }

                            // A failed parse such as '@zz' leaves lastAddress at -1, so the lines
                            // after it are ignored until the next valid '@'.
                            try
                            {
                                // Parse address lines until success, no defaulting to anything
                                if (!long.TryParse(line.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out lastAddress)) 
                                {
                                    lastAddress = -1;
                                }
                            }
                            catch
                            {
                                lastAddress = -1;
                            }
                        }
                        // Last line
                        else if (line[0] == 'q')
                        {
                            // A 'q' with nothing pending stops reading without adding a block.
                            if (!(lastAddress >= 0 && lastData.Count > 0))
                                break;

                            Dictionary<string, Object> seg = new Dictionary<string, Object>();
                            seg["address"] = lastAddress;
                            seg["data"] = lastData.ToArray();
                            DataBlocks.Add(seg);

                            lastData = new List<byte>();
                            lastAddress = -1;
                            break;
                        }
                        else
                        {
                            if (lastAddress >= 0)
                            {
                                // Tokens shorter than two characters, such as the empty ones from
                                // double spaces, are skipped. A token that is not a one-byte hex
                                // value, such as '1ff', is ignored rather than failing the load.
                                string[] hexBytes = line.Split(' ');
                                foreach (string hexByte in hexBytes)
                                {
                                    if (hexByte.Length >= 2)
                                    {
                                        try
                                        {
                                            byte b;
                                            if (byte.TryParse(hexByte, NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out b))
                                                lastData.Add(b);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The end of the file stores the pending block as a "q" line would.
                    line = reader.ReadLine() ?? "q";
                }

                reader.Close();
            }
            catch
            {
                // Could not read the file
            }
        }
        #endregion

        /// <summary>
        /// Splits every block into pieces of at most maxByteSize bytes, each addressed where its
        /// bytes start. For example, 500 bytes at 0x8000 with a limit of 240 give 240 bytes at
        /// 0x8000, 240 at 0x80F0 and 20 at 0x81E0. A zero-length block yields no chunk.
        /// </summary>
        public List<Dictionary<string, object>> ChunkDataBlocks(int maxByteSize)
        {
            List<Dictionary<string, object>> chunkedBlocks = new List<Dictionary<string, object>>();

            foreach (Dictionary<string, Object> dataBlock in DataBlocks)
            {
                long address = (long)dataBlock["address"];
                byte[] data = (byte[])dataBlock["data"];

                int dataLen = data.Length;
                int dataIdx = 0;

                while (dataLen > maxByteSize)
                {
                    byte[] buf = new byte[maxByteSize];
                    Array.Copy(data, dataIdx, buf, 0, maxByteSize);

                    Dictionary<string, object> seg = new Dictionary<string, object>();
                    seg["address"] = address;
                    seg["data"] = buf;
                    chunkedBlocks.Add(seg);

                    dataLen -= maxByteSize;
                    dataIdx += maxByteSize;
                    address += maxByteSize;
                }

                if (dataLen > 0)
                {
                    byte[] buf = new byte[dataLen];
                    Array.Copy(data, dataIdx, buf, 0, dataLen);

                    Dictionary<string, object> seg = new Dictionary<string, object>();
                    seg["address"] = address;
                    seg["data"] = buf;
                    chunkedBlocks.Add(seg);
                }
            }

            return chunkedBlocks;
        }
    }
}
