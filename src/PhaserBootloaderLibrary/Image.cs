using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PhaserBootloaderLibrary
{
    /// <summary>
    /// The contents of one part, blank bytes being 0xFF. Bytes 0 to 11 are the app header: the
    /// length of the data after it, the 32-bit sum of that data and the image type, each a
    /// little-endian uint32.
    /// </summary>
    public class Image
    {
        public const int HeaderSize = 12;

        private readonly int type;

        public Image(IFlash flash, int type)
        {
            this.Flash = flash;
            this.type = type;
            this.Data = new byte[flash.Size];
            Array.Fill(this.Data, (byte)0xFF);
        }

        public IFlash Flash { get; }
        public byte[] Data { get; }

        /// <summary>
        /// Reads Intel HEX (data, end of file and extended linear address records). Returns false
        /// on a bad line, checksum or address.
        /// </summary>
        public bool Parse(StreamReader reader)
        {
            var result = true;
            var upper = 0;
            var done = false;
            string line;
            while (result && !done && (line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "")
                    continue;
                var record = Regex.IsMatch(line, "^:([0-9A-Fa-f]{2}){5,}$") ? Convert.FromHexString(line.Substring(1)) : null;
                result = record != null && record.Length == record[0] + 5 && record.Sum(b => b) % 256 == 0;
                if (result)
                {
                    var address = upper + (record[1] << 8 | record[2]);
                    if (record[3] == 0x00 && address + record[0] <= Data.Length)
                        Array.Copy(record, 4, Data, address, record[0]);
                    else if (record[3] == 0x01)
                        done = true;
                    else if (record[3] == 0x04 && record[0] == 2)
                        upper = (record[4] << 8 | record[5]) << 16;
                    else
                        result = false;
                }
            }
            return result;
        }

        public void FillAppHeader()
        {
            var length = Math.Max(0, Array.FindLastIndex(Data, b => b != 0xFF) + 1 - HeaderSize);
            var sum = Data.Skip(HeaderSize).Take(length).Aggregate(0u, (total, b) => total + b);
            BitConverter.GetBytes((uint)length).CopyTo(Data, 0);
            BitConverter.GetBytes(sum).CopyTo(Data, 4);
            BitConverter.GetBytes((uint)type).CopyTo(Data, 8);
        }

        /// <summary>
        /// Writes Intel HEX, bytesPerRecord bytes a record, leaving out records that are all 0xFF
        /// unless includeBlank.
        /// </summary>
        public bool SaveToFile(Stream stream, bool includeBlank, int bytesPerRecord)
        {
            var text = new StringBuilder();
            var upper = 0;
            for (var address = 0; address < Data.Length; address += bytesPerRecord)
            {
                var data = Data[address..Math.Min(Data.Length, address + bytesPerRecord)];
                if (!includeBlank && data.All(b => b == 0xFF))
                    continue;
                if (address >> 16 != upper)
                {
                    upper = address >> 16;
                    AppendRecord(text, 0, 0x04, new byte[] { (byte)(upper >> 8), (byte)upper });
                }
                AppendRecord(text, address, 0x00, data);
            }
            AppendRecord(text, 0, 0x01, new byte[0]);
            var bytes = Encoding.ASCII.GetBytes(text.ToString());
            stream.Write(bytes, 0, bytes.Length);
            return true;
        }

        private static void AppendRecord(StringBuilder text, int address, byte recordType, byte[] data)
        {
            var record = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, recordType }.Concat(data).ToArray();
            text.Append(':').Append(Convert.ToHexString(record)).Append(((byte)-record.Sum(b => b)).ToString("X2")).AppendLine();
        }
    }
}
