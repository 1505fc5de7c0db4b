/*
 * Works through IPCPDevice only. Upload fills an Image from a whole part. The three Program
 * methods all go through Write: ProgramFPGA always erases, and only ProgramEEProm can validate.
 * Write takes the data length from bytes 0 to 3 of the image, so the header must be filled, as
 * FillAppHeader does, before any Program call. Otherwise the byte range written is wrong.
 */
using System;
using System.Threading.Tasks;
using CANDeviceLibrary;
using CANDeviceLibrary.Interfaces;

namespace PhaserBootloaderLibrary
{
    /// <summary>
    /// Reads and programs the device's parts. FlashType 'E' is the EEPROM space, 'F' the FPGA
    /// space and any other the microcontroller's flash.
    /// </summary>
    public class PhaserBootloader
    {
        private readonly IPCPDevice device;
        private readonly bool calBLModeOff;

        public PhaserBootloader(IPCPDevice device, bool calBLModeOff)
        {
            this.device = device;
            this.calBLModeOff = calBLModeOff;
        }

        /// <summary>
        /// Connects in calibration bootloader mode (1), or in mode 0 when calBLModeOff.
        /// </summary>
        public async Task<bool> PingDevice()
        {
            // A refused or unanswered request gives null, so false.
            return await device.Request(PCPDevice.CONNECT, (byte)(calBLModeOff ? 0 : 1)) != null;
        }

        public async Task<bool> Upload(Image image)
        {
            var result = false;
            // The read is as long as Image.Data, so CopyTo fills the buffer exactly.
            var data = await device.Upload(Space(image.Flash), 0, image.Flash.Size);
            if (data != null)
            {
                data.CopyTo(image.Data, 0);
                result = true;
            }
            return result;
        }

        public Task<bool> Program(Image image, bool verify, bool useSalsa20, Action<int> progress, Action<string> message, bool erase, int offset)
        {
            return Write(image, verify, useSalsa20, progress, message, erase, false, offset);
        }

        public Task<bool> ProgramFPGA(Image image, bool verify, bool useSalsa20, Action<int> progress, Action<string> message, int offset)
        {
            return Write(image, verify, useSalsa20, progress, message, true, false, offset);
        }

        public Task<bool> ProgramEEProm(Image image, bool verify, bool useSalsa20, Action<int> progress, Action<string> message, bool erase, bool validate, int offset)
        {
            return Write(image, verify, useSalsa20, progress, message, erase, validate, offset);
        }

        public Task ResetFPGA()
        {
            return device.Download(Phaser_Types.ext.Control, 2, new byte[] { 1 }, false);
        }

        /// <summary>
        /// Writes the bytes from offset to the end of the header's data; with validate, compares
        /// the device's sum of the data with the header's.
        /// </summary>
        private async Task<bool> Write(Image image, bool verify, bool useSalsa20, Action<int> progress, Action<string> message, bool erase, bool validate, int offset)
        {
            var space = Space(image.Flash);
            var length = BitConverter.ToInt32(image.Data, 0);
            // Without erase, the Request is skipped and result starts as true.
            var result = !erase || await device.Request(PCPDevice.CLEAR_MEMORY, (byte)space) != null;
            if (result)
                result = await device.Download(space, offset, image.Data[offset..(Image.HeaderSize + length)], verify, useSalsa20);
            if (result && validate)
            {
                // Asks the device for the sum of length bytes starting after the header, the same
                // bytes that FillAppHeader adds up into header bytes 4 to 7.
                var sum = await device.SetMTA(space, Image.HeaderSize, false) ? await device.Request(PCPDevice.BUILD_CHKSUM, BitConverter.GetBytes(length)) : null;
                result = sum != null && BitConverter.ToUInt32(sum, 0) == BitConverter.ToUInt32(image.Data, 4);
                if (sum != null && !result)
                    message?.Invoke("The device's checksum does not match the image header.");
            }
            if (result)
                progress?.Invoke(100);
            return result;
        }

        private static Phaser_Types.ext Space(IFlash flash)
        {
            return flash.FlashType == 'E' ? Phaser_Types.ext.EEPROM : flash.FlashType == 'F' ? Phaser_Types.ext.FPGA : Phaser_Types.ext.Flash;
        }
    }
}
