namespace CANInterfaces
{
    /// <summary>
    /// One CAN frame: its identifier and up to eight data bytes.
    /// </summary>
    public class Message
    {
        public uint Id { get; set; }
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// A CAN adapter. Open returns null when the adapter was opened, else the reason it was not;
    /// Read returns null when no frame came within the timeout.
    /// </summary>
    public interface ICANDevice
    {
        string Open(string path);
        Message Read(int timeoutMs);
        bool Write(Message message);
        void Close();
    }
}
