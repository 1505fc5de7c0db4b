/*
 * Builds every operation on Request, which frames a command with a wrapping counter, writes it and
 * waits for the matching response until Timeout runs out. SetMTA points the device at a space and
 * address, and Upload and Download then move data in steps of at most five bytes, relying on the
 * device to move that address on by each step. Device information, serial number, type, error log
 * and control bytes are Upload or Download calls at fixed offsets. Initialize must run first,
 * since it sets the adapter and the message callback that every other call uses.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CANDeviceLibrary.Interfaces;
using CANInterfaces;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace CANDeviceLibrary
{
    /// <summary>
    /// Speaks the device's request/response protocol over a CAN adapter. A request goes out on
    /// TxAddress as [command, counter, p0 .. p5]; its response comes on RxAddress as
    /// [0xFF, status, counter, d0 .. d4].
    /// </summary>
    public class PCPDevice : IPCPDevice
    {
        public const byte CONNECT = 0x01;
        public const byte SET_MTA = 0x02;
        public const byte DNLOAD = 0x03;
        public const byte UPLOAD = 0x04;
        public const byte CLEAR_MEMORY = 0x05;
        public const byte BUILD_CHKSUM = 0x06;

        private ICANDevice device;
        private Action<string> message;
        /// <summary>
        /// A byte that wraps from 255 to 0. Each request carries a new value, so a late response to
        /// an earlier request is not taken for the current one.
        /// </summary>
        private byte counter;

        public uint Mask { get; set; }
        public uint TxAddress { get; set; }
        public uint RxAddress { get; set; }
        public int Timeout { get; set; }
        public bool IsConnected { get; set; }

        public string Initialize(string path, ICANDevice canDevice, Action<string> message)
        {
            this.device = canDevice;
            this.message = message;
            // The adapter returns null when it opened, otherwise the reason it did not.
            return canDevice.Open(path);
        }

        public Task<string> InitializeAsync(string path, ICANDevice canDevice, Action<string> message)
        {
            return Task.Run(() => Initialize(path, canDevice, message));
        }

        public async Task<Message> Read(int timeout)
        {
            // The adapter's Read blocks, so it runs on the thread pool to keep the await from
            // holding the caller.
            var result = await Task.Run(() => device.Read(timeout));
            if (result == null)
                message?.Invoke("CAN read timed out");
            return result;
        }

        public bool Write(ref Message frame)
        {
            return device.Write(frame);
        }

        /// <summary>
        /// Sends one request and returns the response's data bytes d0 .. d4, or null when the
        /// device refused the request or no response came within Timeout.
        /// </summary>
        public async Task<byte[]> Request(byte command, params byte[] parameters)
        {
            byte[] result = null;
            var request = new Message { Id = TxAddress, Data = new byte[8] };
            request.Data[0] = command;
            // The device echoes this value in response byte 2, which the wait loop below checks.
            request.Data[1] = ++counter;
            // More than six parameters do not fit after the command and counter bytes, and CopyTo
            // throws.
            parameters.CopyTo(request.Data, 2);
            Write(ref request);

            // With Timeout 100, a read started 30 ms in gets 70 ms. Math.Max passes 0 once the
            // deadline has passed, so the wait never exceeds Timeout by a whole read.
            var deadline = Environment.TickCount64 + Timeout;
            Message response;
            do
                response = await Read((int)Math.Max(0, deadline - Environment.TickCount64));
            while (response != null && !((response.Id & Mask) == (RxAddress & Mask) && response.Data.Length == 8 && response.Data[2] == request.Data[1]));

            // Byte 1 is the status. Any nonzero value is a refusal that is reported and gives a
            // null result, even when data bytes are present.
            if (response != null && response.Data[1] != 0)
            {
                var status = response.Data[1];
                message?.Invoke(string.Format("Request 0x{0:X2} refused: {1}", command,
                    status == 0x30 ? "unknown command" : status == 0x32 ? "out of range" : "status 0x" + status.ToString("X2")));
            }
            else if (response != null)
                result = response.Data[3..];
            return result;
        }

        public async Task<bool> SetMTA(Phaser_Types.ext ext, int address, bool encrypted)
        {
            // Six bytes: space, encryption flag and the address in BitConverter's byte order. They
            // fill p0 to p5 exactly.
            var parameters = new byte[] { (byte)ext, (byte)(encrypted ? 1 : 0) }.Concat(BitConverter.GetBytes(address));
            return await Request(SET_MTA, parameters.ToArray()) != null;
        }

        public async Task<byte[]> Upload(Phaser_Types.ext ext, int address, int count)
        {
            // The address is set only once. For count 12, the loop asks for 5, 5 and then 2 bytes.
            // A null reply sets result to null, which stops the loop and is returned.
            var result = await SetMTA(ext, address, false) ? new byte[count] : null;
            for (var done = 0; result != null && done < count; done += 5)
            {
                var n = Math.Min(5, count - done);
                var data = await Request(UPLOAD, (byte)n);
                if (data == null)
                    result = null;
                else
                    Array.Copy(data, 0, result, done, n);
            }
            return result;
        }

        /// <summary>
        /// Writes data at address, encrypted with Salsa20 when asked; with verify, reads it back
        /// and compares it with data.
        /// </summary>
        public async Task<bool> Download(Phaser_Types.ext ext, int address, byte[] data, bool verify, bool encrypted = false)
        {
            // Only the bytes sent are encrypted. The device is told through SetMTA to decrypt
            // them, so the read-back below is compared with the plain data.
            var sent = encrypted ? Salsa20(data, address) : data;
            var result = await SetMTA(ext, address, encrypted);
            for (var done = 0; result && done < data.Length; done += 5)
            {
                var n = Math.Min(5, data.Length - done);
                // Each frame carries the count and then up to five bytes, six parameters in all.
                result = await Request(DNLOAD, new[] { (byte)n }.Concat(sent[done..(done + n)]).ToArray()) != null;
            }
            if (result && verify)
            {
                // Upload issues its own SetMTA, so reading starts again at address rather than
                // where the writes ended.
                var readBack = await Upload(ext, address, data.Length);
                result = readBack != null && readBack.SequenceEqual(data);
                if (readBack != null && !result)
                    message?.Invoke(string.Format("Verify failed in {0} at 0x{1:X}", ext, address));
            }
            return result;
        }

        /// <summary>
        /// The keystream starts at address 0 of the space, so the bytes for address come after
        /// address bytes of it.
        /// </summary>
        private static byte[] Salsa20(byte[] data, int address)
        {
            var engine = new Salsa20Engine();
            var key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            engine.Init(true, new ParametersWithIV(new KeyParameter(key), new byte[8]));
            // For address 0x100 and 4 bytes, the buffer is 0x104 bytes, the whole buffer is run
            // through the engine, and only the last 4 bytes are kept. Memory and work grow with
            // the address.
            var stream = new byte[address + data.Length];
            data.CopyTo(stream, address);
            engine.ProcessBytes(stream, 0, stream.Length, stream, 0);
            return stream[address..];
        }

        public async Task<PCPDeviceInfo> GetDeviceInformation()
        {
            PCPDeviceInfo result = null;
            // Bytes 0 to 3 and 4 to 7 are read as little-endian numbers where the platform is
            // little-endian. Bytes 17 to 19 are read but not used.
            var info = await Upload(Phaser_Types.ext.Info, 0, 20);
            if (info != null)
            {
                result = new PCPDeviceInfo
                {
                    SerialNumber = BitConverter.ToInt32(info, 0),
                    Type = BitConverter.ToUInt32(info, 4),
                    HardwareVersion = info[8],
                    BootloaderVersion = info[9],
                    FirmwareVersion = new int[] { info[10], info[11] },
                    FPGAVersion = new int[] { info[12], info[13] },
                    CalibrationVersion = new int[] { info[14], info[15] },
                    FPGAType = info[16]
                };
            }
            return result;
        }

        public Task<bool> WriteSerialNumber(int serialNumber)
        {
            // Writes the same four bytes that GetDeviceInformation reads as SerialNumber.
            return Download(Phaser_Types.ext.Info, 0, BitConverter.GetBytes(serialNumber), false);
        }

        public async Task<bool> WriteDeviceType(string deviceType)
        {
            var result = false;
            // NumberStyles.None accepts digits only. A sign, spaces or a value above uint.MaxValue
            // fails to parse and is reported.
            if (uint.TryParse(deviceType, NumberStyles.None, CultureInfo.InvariantCulture, out var sku))
                result = await Download(Phaser_Types.ext.Info, 4, BitConverter.GetBytes(sku), false);
            else
                message?.Invoke("The device Sku must be a decimal number: " + deviceType);
            return result;
        }

        public async Task<bool> ClearDTCs()
        {
            // The parameter is the number of the space to clear.
            return await Request(CLEAR_MEMORY, (byte)Phaser_Types.ext.DTC) != null;
        }

        /// <summary>
        /// Returns the bytes as "0x01 0x02 ..", the form that a download's data takes.
        /// </summary>
        public async Task<string> UploadIntList(Phaser_Types.ext ext, int address, int count)
        {
            var data = await Upload(ext, address, count);
            // A failed upload gives "" rather than null.
            return data == null ? "" : string.Join(" ", data.Select(b => "0x" + b.ToString("X2")));
        }

        /// <summary>
        /// The log is ASCII text ending at the first 0x00.
        /// </summary>
        public async Task<string> ReadandClearErrorLog(Action<int> progress)
        {
            var result = "";
            var log = await Upload(Phaser_Types.ext.ErrorLog, 0, 1024);
            // The log is cleared only after it has been read. If the clear is refused, "" is
            // returned even though the read worked.
            if (log != null && await Request(CLEAR_MEMORY, (byte)Phaser_Types.ext.ErrorLog) != null)
            {
                // With no zero byte, all 1024 bytes are taken as text.
                var end = Array.IndexOf(log, (byte)0);
                result = Encoding.ASCII.GetString(log, 0, end < 0 ? log.Length : end);
                progress?.Invoke(100);
            }
            return result;
        }

        public bool EnterBootloader()
        {
            // Writes 1 to Control byte 0 and blocks the calling thread until the download
            // completes.
            return Download(Phaser_Types.ext.Control, 0, new byte[] { 1 }, false).Result;
        }

        public bool TerminateBus(bool on)
        {
            // Writes 1 or 0 to Control byte 1, waiting synchronously like EnterBootloader.
            return Download(Phaser_Types.ext.Control, 1, new byte[] { (byte)(on ? 1 : 0) }, false).Result;
        }

        public void Release()
        {
            // Before Initialize, device is null and nothing happens.
            device?.Close();
        }
    }
}
