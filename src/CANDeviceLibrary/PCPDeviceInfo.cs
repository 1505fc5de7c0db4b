namespace CANDeviceLibrary
{
    public class Phaser_Types
    {
        /// <summary>
        /// The device's memory spaces; the value is the ext byte of the wire protocol.
        /// </summary>
        public enum ext
        {
            RAM = 0,
            Flash = 1,
            FPGA = 2,
            EEPROM = 3,
            Info = 4,
            ErrorLog = 5,
            DTC = 6,
            Control = 7
        }
    }

    public class PCPDeviceInfo
    {
        public int SerialNumber { get; set; }
        public int HardwareVersion { get; set; }
        public int BootloaderVersion { get; set; }
        public int FPGAType { get; set; }
        // {major, minor}
        public int[] FirmwareVersion { get; set; }
        public int[] FPGAVersion { get; set; }
        public int[] CalibrationVersion { get; set; }
        public uint Type { get; set; }
    }
}
