using System;
using System.Threading.Tasks;
using CANInterfaces;

namespace CANDeviceLibrary.Interfaces
{
    /// <summary>
    /// The device on the other end of a CAN adapter. A refused or unanswered request is reported
    /// through the message callback given to Initialize, and the call returns false, null or "".
    /// </summary>
    public interface IPCPDevice
    {
        uint Mask { get; set; }
        uint TxAddress { get; set; }
        uint RxAddress { get; set; }
        int Timeout { get; set; }
        bool IsConnected { get; set; }

        string Initialize(string path, ICANDevice canDevice, Action<string> message);
        Task<string> InitializeAsync(string path, ICANDevice canDevice, Action<string> message);
        Task<Message> Read(int timeout);
        bool Write(ref Message frame);

        Task<byte[]> Request(byte command, params byte[] parameters);
        Task<bool> SetMTA(Phaser_Types.ext ext, int address, bool encrypted);
        Task<byte[]> Upload(Phaser_Types.ext ext, int address, int count);
        Task<bool> Download(Phaser_Types.ext ext, int address, byte[] data, bool verify, bool encrypted = false);

        Task<PCPDeviceInfo> GetDeviceInformation();
        Task<bool> WriteSerialNumber(int serialNumber);
        Task<bool> WriteDeviceType(string deviceType);
        Task<bool> ClearDTCs();
        Task<string> UploadIntList(Phaser_Types.ext ext, int address, int count);
        Task<string> ReadandClearErrorLog(Action<int> progress);
        bool EnterBootloader();
        bool TerminateBus(bool on);
        void Release();
    }
}
